using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace EasyPosNet1.Tests
{
    // EasyPosNet1.exe pays through each device against the stand-in terminal.
    [Collection("terminal")]
    public class PaymentTests
    {
        private readonly TerminalFixture terminal;

        public PaymentTests(TerminalFixture terminal)
        {
            this.terminal = terminal;
        }

        /// <summary>
        /// Each row pays 5000, which is approved, and 200000, which is declined. The expected texts
        /// differ by device because each device words its outcome in its own way.
        /// </summary>
        [Theory]
        [InlineData(1, 1, "تراکنش موفق", "موجودی کافی نیست")]
        [InlineData(2, 1, "تراکنش موفق", "موجودی کافی نیست")]
        [InlineData(3, 1, "تراکنش موفق", "تراکنش ناموفق بود")]
        [InlineData(3, 3, "تراکنش موفق", "تراکنش ناموفق بود")]
        [InlineData(4, 1, "تراکنش موفق", "موجودی کافی نیست")]
        [InlineData(4, 3, "تراکنش موفق", "موجودی کافی نیست")]
        [InlineData(5, 1, "تراکنش موفق", "موجودی کافی نیست")]
        [InlineData(6, 1, "تراکنش با موفقیت انجام شد", "موجودی کافی نیست")]
        [InlineData(7, 1, "تراکنش تایید شده", "عملیات با شکست روبور شده است")]
        [InlineData(8, 1, "تراکنش موفق", "خطای تراکنش")]
        public void PaysOverLanApprovedWithinBalanceDeclinedOverIt(int device, int conType, string approved, string declined)
        {
            Assert.Equal(approved, Programs.Pay(device, conType, terminal.Address, "\"\"", "5000"));
            Assert.Equal(declined, Programs.Pay(device, conType, terminal.Address, "\"\"", "200000"));
        }

        [Theory]
        [InlineData(1, "اتصال به پوز برقرار است", "اتصال به پوز برقرار نیست")]
        [InlineData(4, "پوز متصل است", "پوز متصل نیست")]
        public void AmountMinusOneIsTheConnectionTest(int device, string connected, string notConnected)
        {
            // An amount of -1 makes devices 1 and 4 test the connection instead of paying. A port
            // that nothing listens on gives the not-connected text.
            Assert.Equal(connected, Programs.Pay(device, 1, terminal.Address, "\"\"", "-1"));
            Assert.Equal(notConnected, Programs.Pay(device, 1, "127.0.0.1:" + Programs.ClosedPort(), "\"\"", "-1"));
        }

        [Fact]
        public void Device4ReportsATerminalItCannotReach()
        {
            // For device 4, the refused connection surfaces as the socket's own message, not a
            // Persian text.
            Assert.Equal("connection refused", Programs.Pay(4, 1, "127.0.0.1:" + Programs.ClosedPort(), "\"\"", "5000"));
        }

        [Fact]
        public async Task Device7ReportsAConnectionTheTerminalDrops()
        {
            // Port 0 takes a free port. The listener plays a terminal that reads the request and
            // then drops the connection.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Pay runs on another task because the accept below blocks this thread until the
            // program connects.
            Task<string> result = Task.Run(() => Programs.Pay(7, 1, "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, "\"\"", "5000"));
            using (Socket client = listener.AcceptSocket())
            {
                client.Receive(new byte[1024]);
                // A linger of zero seconds makes the close send a reset instead of a normal close.
                // Device 7 therefore sees "connection reset by peer" rather than an empty answer.
                client.LingerState = new LingerOption(true, 0);
            }
            Assert.Equal("connection reset by peer", await result);
            listener.Stop();
        }

        [Theory]
        [InlineData(4, "COM9", "no such file or directory")]
        [InlineData(7, "COM9", "تراکنش ارتباط با دستگاه ناموفق بود")]
        [InlineData(8, "COM9", "خطای ارتباط")]
        public void ComPortThatIsNotThereReportsTheDevicesFailure(int device, string com, string failure)
        {
            // ConType 2 is serial: the IP argument is empty, and COM9 is the name taken as absent.
            // Device 4 reports the system error, while devices 7 and 8 report their own texts.
            Assert.Equal(failure, Programs.Pay(device, 2, "\"\"", com, "5000"));
        }
    }

    public class CommandLineTests
    {
        [Fact]
        public void WrongArgumentsAreReported()
        {
            // Three arguments are too few. The second call gives the full count but has x where a
            // number goes, which gives the bad-input message instead.
            Assert.Contains("همه پارامترها مقدار دهی نشده اند.", Programs.Run("EasyPosNet1.exe", "1 3 T1"));
            Assert.Contains("ورودی ها مشکل دارند", Programs.Run("EasyPosNet1.exe", "x 3 T1 3 127.0.0.1 \"\" 5000 out.txt"));
        }

        [Fact]
        public void PC28580WithNoTerminalWritesTheConnectionFailure()
        {
            // Device 3 over ConType 3 must write the connection-failure advice when nothing
            // listens on the port.
            Assert.Equal("ارتباط با پوز برقرار نشد؛ روشن بودن دستگاه و نشانی آن را بررسی کنید",
                Programs.Pay(3, 3, "127.0.0.1:" + Programs.ClosedPort(), "\"\"", "5000"));
        }
    }
}
