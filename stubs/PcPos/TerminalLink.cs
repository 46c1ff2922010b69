// Stand-in: shared by the stand-ins of the providers' PC-POS libraries (not the providers' code).
// It sends a sale to the card terminal in the stand-ins' own plain request, "SALE <amount>\n",
// over TCP or a serial port, and reads the terminal's answer, "<response code>\n":
// 00 approved, 51 insufficient funds, 13 invalid amount.
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace PcPosStubs
{
    internal static class TerminalLink
    {
        public const string Approved = "00";

        public static TcpClient Connect(string address, int defaultPort)
        {
            string[] parts = address.Split(':');
            return new TcpClient(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : defaultPort);
        }

        public static string SaleOverTcp(string address, int defaultPort, string amount, int timeoutMs)
        {
            using (TcpClient client = Connect(address, defaultPort))
            {
                client.ReceiveTimeout = timeoutMs;
                NetworkStream stream = client.GetStream();
                byte[] request = Encoding.ASCII.GetBytes("SALE " + amount + "\n");
                stream.Write(request, 0, request.Length);
                string answer = new StreamReader(stream, Encoding.ASCII).ReadLine();
                if (answer == null)
                {
                    throw new IOException("The terminal closed the connection without an answer.");
                }
                return answer.Trim();
            }
        }

        public static string SaleOverSerial(string portName, int baudRate, string amount, int timeoutMs)
        {
            using (SerialPort port = new SerialPort(portName, baudRate))
            {
                port.ReadTimeout = timeoutMs;
                port.Open();
                port.Write("SALE " + amount + "\n");
                return port.ReadLine().Trim();
            }
        }

        public static string Describe(string code)
        {
            switch (code)
            {
                case Approved:
                    return "تراکنش موفق";
                case "51":
                    return "موجودی کافی نیست";
                case "13":
                    return "مبلغ نامعتبر است";
                default:
                    return "تراکنش ناموفق، کد " + code;
            }
        }
    }
}
