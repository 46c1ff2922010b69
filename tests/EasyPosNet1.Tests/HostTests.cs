/*
 * Tests the host program's part. PosHostExample.exe runs as a separate process for helper methods
 * 2 and 3 and for an unknown method. Pos.CreateCopy is checked in this process, with and without
 * CurrentPos.
 */
using System.IO;
using ValdaLor.Classes;
using Xunit;

namespace EasyPosNet1.Tests
{
    // The host program's part, as the example does it.
    [Collection("terminal")]
    public class HostTests
    {
        private readonly TerminalFixture terminal;

        public HostTests(TerminalFixture terminal)
        {
            this.terminal = terminal;
        }

        [Fact]
        public void HelperProcessPaysThroughItsOutputFile()
        {
            // An output file left from an earlier payment: the helper overwrites it in more than one change.
            File.WriteAllText(Path.Combine(Programs.Folder, "pcp0.txt"), "old\n");
            // Each run prints three lines: the method name, the name of device 5 and the result.
            // Method 2 pays 5000 and is approved. Method 3 pays 200000 and is declined for
            // insufficient funds.
            Assert.Equal(new[] { "برنامه کمکی PcPos", "پوز سداد", "تراکنش موفق" },
                Programs.Run("PosHostExample.exe", "2 1 5 T1 1 " + terminal.Address + " \"\" 5000").Trim().Split('\n'));
            Assert.Equal(new[] { "برنامه کمکی وریونت", "پوز سداد", "موجودی کافی نیست" },
                Programs.Run("PosHostExample.exe", "3 1 5 T1 1 " + terminal.Address + " \"\" 200000").Trim().Split('\n'));
            // Method 9 is no send method, so only the end of the output is checked, for the
            // invalid-method message.
            Assert.EndsWith("روش ارسال معتبر نیست", Programs.Run("PosHostExample.exe", "9 1 5 T1 1 " + terminal.Address + " \"\" 5000").Trim());
        }

        [Fact]
        public void CreateCopyTakesTheCurrentPosOrTheGivenOne()
        {
            // With CurrentPos null, CreateCopy still returns a Pos, and its DeviceID is 0.
            Pos.CurrentPos = null;
            Assert.Equal(0, Pos.CreateCopy().DeviceID);
            Pos pos = new Pos(7, "P") { MethodID = 2, PSPID = 1, DeviceID = 5, ConType = 1, IP = "127.0.0.1", Com = "COM1", Terminal = "T1", BankID = 3, Default = 1, Status = true };
            Pos.CurrentPos = pos;
            // Both overloads must return a new object that carries all twelve of pos's listed
            // values.
            foreach (Pos copy in new[] { Pos.CreateCopy(), Pos.CreateCopy(pos) })
            {
                Assert.NotSame(pos, copy);
                Assert.Equal(new object[] { 7, "P", 2, 1, 5, 1, "127.0.0.1", "COM1", "T1", 3, 1, true },
                    new object[] { copy.ID, copy.Name, copy.MethodID, copy.PSPID, copy.DeviceID, copy.ConType, copy.IP, copy.Com, copy.Terminal, copy.BankID, copy.Default, copy.Status });
            }
        }
    }
}
