// Stand-in for the card terminal (a device) and for the Mada PC-POS program; not the real thing.
//   PosTerminal.exe <port> [<balance>] [<Mada request folder> <Mada result folder>]
// It listens on 127.0.0.1:<port> (0: a free port) and prints the port it took. Its one rule, on the
// amount of each request: approved when 0 < amount <= balance, declined for insufficient funds when
// amount > balance, declined as an invalid amount otherwise. It answers in the framing the request
// came in: the library stand-ins' "SALE <amount>\n", the WP1120 frame, the PC-POS gateway frame and
// the PC28580 JSON. Given the Mada folders, it answers each request file with a result file too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace PosTerminal
{
    internal static class Program
    {
        private const string Approved = "00";
        private const string InsufficientFunds = "51";
        private const string InvalidAmount = "13";
        private static decimal balance = 1000000;
        private static int sequence;

        private static void Main(string[] args)
        {
            if (args.Length > 1)
            {
                balance = decimal.Parse(args[1], CultureInfo.InvariantCulture);
            }
            if (args.Length > 3)
            {
                Directory.CreateDirectory(args[2]);
                Directory.CreateDirectory(args[3]);
                new Thread(() => AnswerMadaFiles(args[2], args[3])) { IsBackground = true }.Start();
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("PosTerminal listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static string Decide(string amountText)
        {
            decimal amount;
            if (!decimal.TryParse(amountText, NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                return InvalidAmount;
            }
            return amount <= balance ? Approved : InsufficientFunds;
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[4096];
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0)
                {
                    return;
                }
                string request = Encoding.UTF8.GetString(buffer, 0, count);
                Console.WriteLine("request: " + request.Trim());
                byte[] reply = Encoding.UTF8.GetBytes(Answer(request));
                stream.Write(reply, 0, reply.Length);
            }
        }

        private static string Answer(string request)
        {
            if (request.StartsWith("SALE "))
            {
                return Decide(request.Substring(5).Trim()) + "\n";
            }
            if (request.StartsWith("A00"))
            {
                // WP1120: "A00", type (2), amount length (3), amount, ...; the reply as ParseResponse reads it.
                string code = Decide(request.Substring(8, int.Parse(request.Substring(5, 3))));
                int stan = Interlocked.Increment(ref sequence);
                return "A000500" + Field("PosTerminal") + Field(stan.ToString("000000")) + Field(stan.ToString("000000000000"))
                    + Field("001") + Field("1") + Field(code == Approved ? "1" : code) + Field("") + Field(DateTime.Now.ToString("HHmmss"));
            }
            if (request.StartsWith("{"))
            {
                // PC28580: the return codes of the Behpardakht list (100 done, 104 amount invalid, 109 failed).
                string code = Decide(JsonConvert.DeserializeObject<Dictionary<string, string>>(request)["Amount"]);
                string returnCode = code == Approved ? "100" : code == InvalidAmount ? "104" : "109";
                return JsonConvert.SerializeObject(new Dictionary<string, string> { { "ReturnCode", returnCode } });
            }
            if (request.Length > 9 && request.Substring(4, 2) == "EF")
            {
                // PC-POS gateway: 4-digit length, "EF", 3-digit length, fields of key (2), length (3) and value;
                // the amount is in field 02, the reply carries the response code in field 39.
                string amount = "";
                for (int index = 9; index + 5 <= request.Length; index += 5 + int.Parse(request.Substring(index + 2, 3)))
                {
                    if (request.Substring(index, 2) == "02")
                    {
                        amount = request.Substring(index + 5, int.Parse(request.Substring(index + 2, 3)));
                    }
                }
                string body = "02" + amount.Length.ToString("000") + amount + "39002" + Decide(amount);
                string text = "EF" + body.Length.ToString("000") + body;
                return text.Length.ToString("0000") + text;
            }
            return "";
        }

        private static string Field(string value)
        {
            return value.Length.ToString("00") + value;
        }

        // Mada: each request file ("Amount=...", then the connection lines) gets a result file of the same
        // name: "Approved" or the reason it was declined, on the first line.
        private static void AnswerMadaFiles(string requestFolder, string resultFolder)
        {
            while (true)
            {
                foreach (string file in Directory.GetFiles(requestFolder))
                {
                    string request = File.ReadAllText(file);
                    if (!request.StartsWith("Amount=") || !request.Contains("\r\n"))
                    {
                        continue;
                    }
                    File.Delete(file);
                    Console.WriteLine("Mada request: " + request.Replace("\r\n", " "));
                    string code = Decide(request.Substring(7, request.IndexOf("\r\n") - 7));
                    string result = code == Approved ? "Approved" : code == InsufficientFunds ? "موجودی کافی نیست" : "مبلغ نامعتبر است";
                    if (!request.Contains("\r\nType=LAN\r\n"))
                    {
                        // The terminal is reached over LAN only: a serial request finds no device.
                        result = "پورت سریال پوز باز نشد";
                    }
                    File.WriteAllText(Path.Combine(resultFolder, Path.GetFileName(file)), result + "\r\n");
                }
                Thread.Sleep(200);
            }
        }
    }
}
