/*
 * Drives Pos inside the test process. Every Pos made by NewPos adds its results to one
 * BlockingCollection, and NextResult waits for the next one, so results raised on background
 * threads are read in order. The tests cover the checks made before sending, the calls that device
 * 2's library makes back into Pos, device 3's JSON return codes, and replies that arrive in
 * several writes.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PosInterface;
using ValdaLor.Classes;
using Xunit;

namespace EasyPosNet1.Tests
{
    // Pos in this process: the checks before sending, device 2's library calls and device 3's return codes.
    [Collection("terminal")]
    public class PosTests
    {
        private readonly TerminalFixture terminal;
        /// <summary>
        /// xUnit makes a new instance for each test, so results never carry over from one test to
        /// another.
        /// </summary>
        private readonly BlockingCollection<string> results = new BlockingCollection<string>();

        public PosTests(TerminalFixture terminal)
        {
            this.terminal = terminal;
        }

        private Pos NewPos(int method, int device, int conType, string ip, string com)
        {
            Pos pos = new Pos { MethodID = method, PSPID = 1, DeviceID = device, ConType = conType, IP = ip, Com = com };
            pos.ResultReceived += results.Add;
            return pos;
        }

        private string NextResult()
        {
            string result;
            // The 30000 ms limit fails the test with "no result" instead of hanging when Pos
            // reports nothing.
            Assert.True(results.TryTake(out result, 30000), "no result");
            return result;
        }

        [Theory]
        [InlineData(1, 1, null, null, "آی‌پی پوز مشخص نیست")]
        [InlineData(1, 2, null, null, "پورت پوز مشخص نیست")]
        [InlineData(1, 5, "127.0.0.1", "COM1", "نوع اتصال معتبر نیست")]
        [InlineData(9, 1, "127.0.0.1", null, "روش ارسال معتبر نیست")]
        public void ConnectionIsCheckedBeforeSending(int method, int conType, string ip, string com, string message)
        {
            // Device 5 with a missing IP, a missing COM port, ConType 5 or method 9 must report
            // the problem through ResultReceived.
            NewPos(method, 5, conType, ip, com).PosSend(5000);
            Assert.Equal(message, NextResult());
        }

        [Fact]
        public void Device2LibraryCallsIntoPos()
        {
            // Nothing listens on the closed port, so the library's sale fails and ends through
            // OnFinish. That arrives as a result beginning with the finish prefix.
            Pos pos = NewPos(1, 2, 1, "127.0.0.1:" + Programs.ClosedPort(), null);
            PosInquiryTitleResponseModel title = pos.OnTitleRequest();
            Assert.Equal(new object[] { "شماره فاکتور", 3, 6 }, new object[] { title.Title, title.MinimumCharacter, title.MaximumCharacter });

            pos.PosSend(5000);
            Assert.StartsWith("پایان: ", NextResult());

            pos.OnPosInquiryRequest("5000", terminal.Address);
            Assert.Equal("درخواست استعلام از پایانه " + terminal.Address + " مبلغ: 5000", NextResult());
            Assert.Equal("تراکنش موفق", NextResult());
        }

        // A terminal on a free port that reads one request and answers with the given parts, one write each.
        private string AnswerOnce(int device, int conType, params string[] reply)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // PosSend is called before the accept on the same thread. This works only because
            // PosSend returns before the reply arrives; otherwise nothing would answer it.
            NewPos(1, device, conType, "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, null).PosSend(5000);
            using (TcpClient client = listener.AcceptTcpClient())
            {
                client.GetStream().Read(new byte[1024], 0, 1024);
                foreach (string part in reply)
                {
                    // The 300 ms pause sends each part as a separate write, so Pos must go on
                    // reading until the whole reply has come.
                    Thread.Sleep(300);
                    byte[] bytes = Encoding.ASCII.GetBytes(part);
                    client.GetStream().Write(bytes, 0, bytes.Length);
                }
                string result = NextResult();
                listener.Stop();
                return result;
            }
        }

        [Theory]
        [InlineData("abc", "کد بازگشتی عدد نیست")]
        [InlineData("116", "شناسه پرداخت نامعتبر است")]
        [InlineData("150", "خطای ناشناخته")]
        public void PC28580ReturnCodeIsReadFromTheList(string returnCode, string text)
        {
            // ReturnCode takes three forms: a non-number, a code in the list and a code outside
            // it. Each one maps to its own message.
            Assert.Equal(text, AnswerOnce(3, 3, "{\"ReturnCode\":\"" + returnCode + "\"}"));
        }

        [Theory]
        [InlineData(4, "0012EF007", "3900251", "موجودی کافی نیست")]
        [InlineData(4, "0005E", "F000", "0005ef000")]
        [InlineData(7, "A00050002T1011012013", "0110110006120000", "تراکنش تایید شده")]
        public void ReplyInSeveralPartsIsReadWhole(int device, string first, string rest, string text)
        {
            // Each reply is split into two writes. In the first row, the gateway frame
            // "0012EF0073900251" has 12 characters after its length and carries 51 in field 39, so
            // the result is insufficient funds.
            Assert.Equal(text, AnswerOnce(device, 1, first, rest));
        }
    }
}
