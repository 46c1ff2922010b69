/*
 * Drives payment terminals of several kinds from one configured record. PosSend checks the
 * connection settings and picks a route by DeviceID, MethodID and ConType. The route is a device
 * library on a worker thread, a helper program that writes an output file, or a request file whose
 * reply a watcher waits for. The routes report through ReturnResult, which stops the one-minute
 * timeout timer and raises ResultReceived with trimmed text. The static CurrentPos, counters and
 * lists are shared by all instances, while each instance owns its own clients, watchers and timer,
 * so a result can arrive on a worker, watcher or UI thread.
 */
using POS_PC_v3;
using Sadad.PcPos.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Payment.Gateway;
using PosTerminalClient;
using Support;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using PosInterface;
using Newtonsoft.Json;
using VPCPOS;
using System.Linq;

namespace ValdaLor.Classes
{
    /// <summary>
    /// Holds one terminal's settings and a client for each supported device library, and passes
    /// itself to PCPos as the object that library calls back.
    /// </summary>
    public class Pos : ITransactionDoneHandler
    {
        public int ID;
        public string Name;
        public int PSPID;
        public int DeviceID;
        public int BankID;
        public string Terminal;
        public string Acceptor;
        public string IP;
        public string Com;
        /// <summary>
        /// PosSend treats 1 and 3 as needing IP and 2 and 4 as needing Com; the device routes read
        /// 1 as LAN and 2 as serial.
        /// </summary>
        public int ConType;
        /// <summary>
        /// Only read for devices other than 3 and 4: 1 uses the device library, 2 and 3 run a
        /// helper program, and any other value reports an error text.
        /// </summary>
        public int MethodID;
        public int Default;
        public bool Status;
        /// <summary>
        /// Name of the file the helper program writes its result to; PosSend sets it for each send
        /// and W_Changed reads it back.
        /// </summary>
        public string OutputFile;

        /// <summary>
        /// Static rolling indexes from 0 to 9 that give each helper-program send its own output
        /// file name; all Pos instances share them.
        /// </summary>
        static int PCPoSID = 0;
        static int VeriunetID = 0;

        PcPosFactory pcPosFactory;
        /// <summary>
        /// Sendto17000 replaces this on every send so that it listens on the port taken from IP.
        /// </summary>
        PCPos mPOS17000;

        /// <summary>
        /// Client for device 4 over LAN or COM; its replies come back through MessageToPos.
        /// </summary>
        GatewayClient myMADAPos;
        /// <summary>
        /// Timeout guard: the process, GatewayClient and request-file routes start it, ReturnResult
        /// stops it, and if it ticks first Timer_Tick reports a timeout text.
        /// </summary>
        System.Windows.Forms.Timer timer;
        /// <summary>
        /// Watches the program directory for the helper program's output file; each helper-program
        /// send replaces it.
        /// </summary>
        FileSystemWatcher w;
        /// <summary>
        /// Watches outputDir for the reply to a request file written by RequestFileWorker.
        /// </summary>
        FileSystemWatcher resultWatcher;
        /// <summary>
        /// RequestFileWorker writes request files under baseDir and watches outputDir for the
        /// reply.
        /// </summary>
        private string baseDir = Streams.GetString(-230882726 ^ 158018869 ^ -78236923);
        private string outputDir = Streams.GetString(unchecked(-544310934 + -1609044239) ^ 2141615339);

        public delegate void ResultReceivedHandler(string res);
        /// <summary>
        /// Raised from ReturnResult on whichever thread produced the result, so a UI subscriber has
        /// to marshal back to its own thread.
        /// </summary>
        public event ResultReceivedHandler ResultReceived;

        public static bool HasInitPos = false;
        public static Pos CurrentPos;
        public static string[] MethodList = new string[] {
            Streams.GetString(-2056897651 ^ -2056910197),
            Streams.GetString(-911809716 << 6 ^ 1773724196),
            Streams.GetString((1188345144 + -128940582) ^ 1059392090),
        };
        /// <summary>
        /// The IDs 1 to 8 match the DeviceID cases handled in SendToPOSByPlugin.
        /// </summary>
        public static PosDevice[] PosDeviceList = new PosDevice[]
        {
            new PosDevice( 1, Streams.GetString(123960446 ^ 123948306) ),
            new PosDevice( 2, Streams.GetString(229109818 ^ 229097894) ),
            new PosDevice( 3, Streams.GetString(1024733281 ^ 1024721315) ),
            new PosDevice( 4, Streams.GetString(-120117336 ^ -120121784) ),
            new PosDevice( 5, Streams.GetString(596724997 ^ 596737815) ),
            new PosDevice( 6, Streams.GetString(unchecked(965226815 + 1306281608) ^ -2023471737) ),
            new PosDevice( 7, Streams.GetString(-885032977 ^ -885045863) ),
            new PosDevice( 8, Streams.GetString(-458180584 ^ -458192254) ),
        };

        public Pos() : this(0, "") { }
        /// <summary>
        /// Builds every device client up front so that any route can run without further setup.
        /// </summary>
        public Pos(int id, string name)
        {
            ID = id;
            Name = name;

            timer = new System.Windows.Forms.Timer();
            // 60000 ms: a timed send with no answer within one minute is reported as timed out.
            timer.Interval = 60000;
            timer.Tick += Timer_Tick;

            this.pcPosFactory = new PcPosFactory();
            // Results from the device 1 route arrive through this event, not from the worker
            // thread.
            this.pcPosFactory.PosResultReceived += PassPosResultMessage;

            // Listens on the default port 17000 from the start, with this object as its handler.
            this.mPOS17000 = new PCPos(17000);
            this.mPOS17000.ListenPos(this);

            this.myMADAPos = new GatewayClient();
            this.myMADAPos.AddResponseReceived(new GatewayClient.ResponseHandler(MessageToPos));
        }

        /// <summary>
        /// Builds a new Pos with CurrentPos's settings. The copy has its own timer, watchers and
        /// device clients, so sending on it leaves CurrentPos alone. Acceptor and OutputFile are
        /// not copied.
        /// </summary>
        public static Pos CreateCopy()
        {
            // With no current terminal, the copy is a blank Pos with ID 0 and an empty name.
            if (CurrentPos == null)
            {
                return new Pos();
            }

            return new Pos()
            {
                ID = CurrentPos.ID,
                Name = CurrentPos.Name,
                MethodID = CurrentPos.MethodID,
                PSPID = CurrentPos.PSPID,
                DeviceID = CurrentPos.DeviceID,
                ConType = CurrentPos.ConType,
                IP = CurrentPos.IP,
                Com = CurrentPos.Com,
                Terminal = CurrentPos.Terminal,
                BankID = CurrentPos.BankID,
                Default = CurrentPos.Default,
                Status = CurrentPos.Status
            };
        }

        /// <summary>
        /// Same copy made from a given Pos; pos must not be null, or reading its fields throws
        /// NullReferenceException.
        /// </summary>
        public static Pos CreateCopy(Pos pos)
        {
            return new Pos()
            {
                ID = pos.ID,
                Name = pos.Name,
                MethodID = pos.MethodID,
                PSPID = pos.PSPID,
                DeviceID = pos.DeviceID,
                ConType = pos.ConType,
                IP = pos.IP,
                Com = pos.Com,
                Terminal = pos.Terminal,
                BankID = pos.BankID,
                Default = pos.Default,
                Status = pos.Status
            };
        }

        /// <summary>
        /// Stopping the timer first keeps a late tick from reporting a timeout after a real answer.
        /// When nothing is subscribed, the result is dropped.
        /// </summary>
        private void ReturnResult(string result)
        {
            timer.Stop();
            if (ResultReceived != null)
            {
                // A null or empty result passes on as an empty string, so GetResultText never
                // receives null.
                if (String.IsNullOrEmpty(result))
                {
                    ResultReceived("");
                }
                else
                {
                    ResultReceived(GetResultText(result));
                }
            }
        }

        /// <summary>
        /// Lowercases the text. If it holds the first marker, it keeps the text from five
        /// characters past the marker's start up to the second marker; otherwise it keeps the whole
        /// text. For example, a marker found at index 10 makes the kept part start at index 15.
        /// </summary>
        private string GetResultText(string result)
        {
            result = result.ToLower();

            int index = result.IndexOf(Streams.GetString(-559778097 ^ -559781321));
            if (index >= 0)
            {
                result = result.Substring(index + 5);
                int end = result.IndexOf(Streams.GetString(1938642395 ^ 1938639069));
                if (end >= 0)
                {
                    result = result.Substring(0, end);
                }
            }

            // Trim runs in both cases, so surrounding spaces and line ends never reach
            // subscribers.
            return result.Trim();
        }

        /// <summary>
        /// Runs on the UI thread one minute after a timed route started without an answer;
        /// ReturnResult then stops the timer, so the timeout is reported once.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            ReturnResult(Streams.GetString(-692314142 ^ -692321554));
        }

        /// <summary>
        /// Validates the connection settings, then starts one send. The result always comes later
        /// through ResultReceived, never as a return value. A price at or below -1 asks for a
        /// connection test.
        /// </summary>
        public void PosSend(double price)
        {
            // LAN kinds need an address; without one, an error text is reported and nothing is
            // sent.
            if (ConType == 1 || ConType == 3)
            {
                if (String.IsNullOrEmpty(IP))
                {
                    ReturnResult(Streams.GetString(1024733281 ^ 1024732481));
                    return;
                }

            }
            else if (ConType == 2 || ConType == 4)
            {
                if (String.IsNullOrEmpty(Com))
                {
                    ReturnResult(Streams.GetString(~-1800496925 ^ 1800501848));
                    return;
                }

                // Even with Com set, a COM device cannot be reached on a machine that has no
                // serial ports.
                if (SerialPort.GetPortNames().Length == 0)
                {
                    ReturnResult(Streams.GetString(-1136629944 ^ -1136625118));
                    return;
                }
            }
            else
            {
                // Any ConType outside 1 to 4 is rejected here, so the later switches only see 1 to
                // 4.
                ReturnResult(Streams.GetString(-230882726 ^ 158018869 ^ -78236983));
                return;
            }

            // Device 1, and device 4 over LAN or COM, test the connection themselves; the others try a sale.
            if (price <= -1 && DeviceID != 1 && (DeviceID != 4 || ConType > 2))
            {
                // For example, price -1 on device 2 becomes a sale of 10000. Device 1, or device 4
                // with ConType 1 or 2, keeps -1, and its worker runs a test instead.
                price = 10000;
            }

            // Devices 3 and 4 always use the library route, whatever MethodID says.
            int func = DeviceID == 3 || DeviceID == 4 ? 1 : MethodID;

            switch (func)
            {
                case 1:
                    {
                        SendToPOSByPlugin(price);
                        break;
                    }

                case 2:
                    {
                        // The counter wraps: with PCPoSID at 9, this send uses index 9 and the
                        // next uses 0, so output names rotate through ten indexes.
                        OutputFile = string.Format(Streams.GetString(-89216542 ^ -188390015 ^ 241947065), PCPoSID);
                        PCPoSID = (PCPoSID + 1) % 10;
                        // The program name comes from Streams.GetString; methods 2 and 3 share
                        // SendByProcess and W_Changed.
                        SendByProcess(price, Streams.GetString(-749442539 ^ -749439001));
                        break;
                    }

                case 3:
                    {
                        OutputFile = string.Format(Streams.GetString(1571086868 ^ 1571093504), VeriunetID);
                        VeriunetID = (VeriunetID + 1) % 10;
                        SendByProcess(price, Streams.GetString(-458180584 ^ -458185164));
                        break;
                    }

                default:
                    {
                        ReturnResult(Streams.GetString(-1623384179 ^ -1623391805));
                        break;
                    }
            }
        }

        /// <summary>
        /// Dispatches on DeviceID to that device's send method; devices 3 and 4 are split further
        /// by ConType.
        /// </summary>
        private void SendToPOSByPlugin(double price)
        {
            switch (DeviceID)
            {
                case 1:
                    {
                        SendToAds(price);
                        break;
                    }

                case 2:
                    {
                        Sendto17000(price);
                        break;
                    }

                // Device 3 uses the POS_PC_v3 library over LAN or COM, and a raw socket request
                // for ConType 3.
                case 3:
                    {
                        if (ConType == 1 || ConType == 2)
                        {
                            SendToVeriunet(price);
                        }
                        else if (ConType == 3)
                        {
                            SendToPC28580(price);
                        }

                        break;
                    }

                // Device 4 uses GatewayClient over LAN or COM, and the request-file exchange for
                // ConType 3 and 4.
                case 4:
                    {
                        if (ConType == 1 || ConType == 2)
                        {
                            SendToPCPOS(price);
                        }
                        else if (ConType == 3 || ConType == 4)
                        {
                            SendToMada(price);
                        }

                        break;
                    }

                case 5:
                    {
                        SendToSadad(price);
                        break;
                    }

                case 6:
                    {
                        SendToPcPOS(price);
                        break;
                    }

                case 7:
                    {
                        SendToWP1120(price);
                        break;
                    }

                case 8:
                    {
                        SendToVPCPOS(price);
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs a helper program with the terminal settings and the price as arguments, then waits
        /// for it to write OutputFile, which W_Changed reads.
        /// </summary>
        private void SendByProcess(double price, string program)
        {
            // An empty Terminal, IP or Com gets a fixed filler from Streams.GetString so that each
            // argument has a value. This changes the fields themselves, so later sends keep the
            // filler.
            Terminal = Terminal + (String.IsNullOrEmpty(Terminal) ? Streams.GetString((-439142133 + 1152041428) ^ 712899231) : "");
            IP = IP + (String.IsNullOrEmpty(IP) ? Streams.GetString(-230882726 ^ 158018869 ^ -78237905) : "");
            Com = Com + (String.IsNullOrEmpty(Com) ? Streams.GetString(-424657008 ^ -424656944) : "");

            // The watcher is set up before the program starts so that an early write is not
            // missed. It watches only the output file's name in the program directory.
            w = new FileSystemWatcher
            {
                Path = Path.GetDirectoryName(Application.ExecutablePath),
                Filter = Path.GetFileName(OutputFile),
                EnableRaisingEvents = true
            };
            w.Changed += W_Changed;

            Process process = new Process();
            // The format takes eight values in this order: PSPID, DeviceID, Terminal, ConType, IP,
            // Com, price and OutputFile. The program runs without a shell or a console window.
            process.StartInfo = new ProcessStartInfo()
            {
                FileName = program,
                Arguments = string.Format(Streams.GetString(739417590 ^ 739410806),
                    PSPID,
                    DeviceID,
                    Terminal,
                    ConType,
                    IP,
                    Com,
                    price.ToString(),
                    OutputFile),
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Started before Start so that a program that runs but never writes still ends in a
            // timeout. If Start throws, ReturnResult stops the timer and passes on the exception
            // message.
            timer.Start();
            try
            {
                process.Start();
            }
            catch (Exception e)
            {
                ReturnResult(e.Message);
                return;
            }
        }

        /// <summary>
        /// Runs on a watcher thread and can fire several times while the helper writes; each call
        /// reads the whole file again.
        /// </summary>
        private void W_Changed(object sender, FileSystemEventArgs e)
        {
            string res = "";
            try
            {
                StreamReader rd = new StreamReader(OutputFile);
                res = rd.ReadToEnd();
                rd.Close();
            }
            catch (Exception)
            {
                // Not to be read now (the helper still writing it, or it is taken already): res stays "".
            }

            // The helper ends its result with a line end: a text without one waits for the next change,
            // and the first whole result is the only one.
            lock (w)
            {
                if (!res.EndsWith("\n") || !w.EnableRaisingEvents)
                {
                    return;
                }
                // Clearing EnableRaisingEvents inside the lock turns the check and the switch-off
                // into one step, so two concurrent events cannot both report.
                w.EnableRaisingEvents = false;
            }

            timer.Stop();
            // Removes every occurrence of a fixed text from the result before reporting it.
            ReturnResult(res.Replace(Streams.GetString(-1329276134 << 3 ^ -2044274120), ""));

            try
            {
                // The file is removed after the report so that a later send with the same index
                // starts without it; a failed delete is ignored.
                File.Delete(OutputFile);
            } catch { }
        }

        /// <summary>
        /// Splits on ':' when IP holds the marker text; otherwise the address comes back whole.
        /// Every caller passes IP itself. For example, "pos:17000" splits into {"pos", "17000"},
        /// and callers read a length above 1 as having a port.
        /// </summary>
        private string[] GetIPPort(string address)
        {
            return IP.Contains(Streams.GetString(-1824772695 ^ -1824771221)) ? address.Split(':') : new string[] { address };
        }

        /// <summary>
        /// Device 1: sets the link on the factory, initializes it, then runs the purchase or the
        /// test on a new thread; the outcome comes back through PosResultReceived.
        /// </summary>
        private void SendToAds(double price)
        {
            PurchaseWorker worker = new PurchaseWorker();
            worker.Amount = price;
            worker.Owner = this;

            if (ConType == 1)
            {
                pcPosFactory.SetLan(IP);
            }
            else if (ConType == 2)
            {
                pcPosFactory.SetCom(Com);
            }

            pcPosFactory.Initialization(ResponseLanguage.Persian, 3, AsyncType.Async);

            new Thread(worker.RunPurchase).Start();
        }

        /// <summary>
        /// Only the response description of the factory's result is passed on.
        /// </summary>
        private void PassPosResultMessage(SSP1126.PcPos.Infrastructure.PosResult value)
        {
            ReturnResult(value.ResponseDescription);
        }

        /// <summary>
        /// Device 2: rebuilds the PCPos client on the port from IP, or 17000 by default, and
        /// registers this object again before connecting. A non-numeric port makes int.Parse throw
        /// FormatException.
        /// </summary>
        private void Sendto17000(double price)
        {
            string[] addr = GetIPPort(IP);
            if (addr.Length > 1)
            {
                mPOS17000 = new PCPos(int.Parse(addr[1]));
            }
            else
            {
                mPOS17000 = new PCPos(17000);
            }
            mPOS17000.ListenPos(this);

            if (ConType == 1)
            {
                mPOS17000.InitLAN(addr[0]);
            }
            else if (ConType == 2)
            {
                mPOS17000.InitSerial(Com, 115200);
            }

            // The price goes in as double.ToString text in the current culture. This call only
            // starts the payment; this object, passed last, is what receives the answer.
            mPOS17000.DoASyncPayment(price.ToString(), "", "", DateTime.Now, this);
        }

        public void OnFinish(string message)
        {
            ReturnResult(Streams.GetString(-1420880532 >> 3 ^ -177603483) + message);
        }

        /// <summary>
        /// Points the client at the requesting address, starts a payment with the received data in
        /// the amount position, then reports the address and the data.
        /// </summary>
        public void OnPosInquiryRequest(string data, string ip)
        {
            mPOS17000.InitLAN(ip);
            mPOS17000.DoASyncPayment(data, "", Streams.GetString(-1842743676 ^ -1842747292), DateTime.Now, this);

            ReturnResult(Streams.GetString(739417590 ^ 739410714) + ip + Streams.GetString(-1788719964 ^ -1788718186) + data);
        }

        /// <summary>
        /// Answers a title request with a length limit of 3 to 6 characters.
        /// </summary>
        public PosInquiryTitleResponseModel OnTitleRequest()
        {
            return new PosInquiryTitleResponseModel
            {
                Title = Streams.GetString(1549253821 << 4 ^ -981740394),
                MinimumCharacter = 3,
                MaximumCharacter = 6
            };
        }

        public void OnTransactionDone(TransactionResult result)
        {
            // The null-conditional call means a null result reports the prefix alone.
            ReturnResult(Streams.GetString(2045883614 ^ 2045881274) + result?.ToString());
        }

        /// <summary>
        /// Device 3 with ConType 3: a raw TCP request on its own thread.
        /// </summary>
        private void SendToPC28580(double price)
        {
            SocketRequestWorker worker = new SocketRequestWorker();
            worker.Owner = this;
            worker.Amount = price;

            new Thread(worker.RunRequest).Start();
        }

        private void SendToVeriunet(double price)
        {
            DebitWorker worker = new DebitWorker();
            worker.Owner = this;
            worker.Amount = price;

            new Thread(worker.RunDebit).Start();
        }

        /// <summary>
        /// Turns a return code into a message. Unparsable text, such as an empty code, gives one
        /// fixed text. 100 gives the success text that the device 8 route also uses for code 0.
        /// Listed codes give their paired text, and any other number gives a fallback.
        /// </summary>
        private string GetReturnCodeText(string returnCode)
        {
            int code;
            if (!Int32.TryParse(returnCode, out code))
            {
                return Streams.GetString((1041707441 + -724232347) ^ 317475040);
            }

            if (code == 100)
            {
                return Streams.GetString(-723737178 ^ -723731928);
            }

            // codes and texts are parallel arrays of 51 entries each: 101 to 134 take indexes 0 to
            // 33, 161 to 176 take 34 to 49, and 200 takes 50. A new code needs its text at the
            // same index.
            int[] codes = new int[] {
                101, 102, 103, 104, 105, 106, 107, 108, 109, 110,
                111, 112, 113, 114, 115, 116, 117, 118, 119, 120,
                121, 122, 123, 124, 125, 126, 127, 128, 129, 130,
                131, 132, 133, 134, 161, 162, 163, 164, 165, 166,
                167, 168, 169, 170, 171, 172, 173, 174, 175, 176,
                200
            };

            string[] texts = new string[]
            {
                Streams.GetString(-14269763 ^ 890486698 ^ -902438223), Streams.GetString(1898552663 ^ 1898545829),
                Streams.GetString(1435222188 - 36894346 ^ 1398336074), Streams.GetString(-1988972985 + 1726209553 ^ -262755170), Streams.GetString(-156901057 - 191836020 ^ -348745487),
                Streams.GetString(-1031661043 ^ -1031652467), Streams.GetString(1028094434 ^ 1028085782),
                Streams.GetString(-721241115 ^ -721249895), Streams.GetString(1171748574 ^ 1171740132),
                Streams.GetString(-749442539 ^ -749450819), Streams.GetString(1905222272 + -61754990 ^ 1843476466), Streams.GetString(-749442539 ^ -749449715),
                Streams.GetString(389989174 ^ 389998502), Streams.GetString(-14269763 ^ 890486698 ^ -902440499), Streams.GetString(-1391021366 ^ -2083228130 ^ 784523764),
                Streams.GetString(895782183 >> 4 ^ 55994856), Streams.GetString(-486970099 ^ -486979475),
                Streams.GetString(2144540004 ^ 2144547058), Streams.GetString(-400449096 ^ 879658853 ^ -598801625), Streams.GetString(1571086868 ^ 1571079250),
                Streams.GetString(-1438805116 ^ -1438796526), Streams.GetString(101831615 ^ 101840055), Streams.GetString(-1032423998 ^ -1032432986),
                Streams.GetString(153536792 << 5 ^ 618202310), Streams.GetString(~-854436206 ^ 854425965), Streams.GetString(-1444810016 ^ -1444816176),
                Streams.GetString(596724997 ^ 596731303), Streams.GetString(-1421452678 << 1 ^ 1452056034), Streams.GetString(-1411125140 ^ 578783783 ^ -1986243811), Streams.GetString(~-854436206 ^ 854425797),
                Streams.GetString(-692314142 ^ -692308464), Streams.GetString(-1031661043 ^ -1031655369), Streams.GetString(1816752188 ^ -995503030 ^ -1461678344),
                Streams.GetString(1317482719 ^ 1317477331), Streams.GetString(unchecked(1807245593 - -1251379887) ^ -1236352872), Streams.GetString(2038782495 ^ 2038788513),
                Streams.GetString(-458180584 ^ -458189822), Streams.GetString(173550481 << 5 ^ 1258643008), Streams.GetString(1496764126 ^ 1496769038),
                Streams.GetString(-1548629818 << 2 ^ -1899557344), Streams.GetString(1898552663 ^ 1898557649), Streams.GetString(-1623384179 ^ -1623379537),
                Streams.GetString(~-2032412128 ^ 2032405433), Streams.GetString(2017961737 ^ 2017954249), Streams.GetString(-1988972985 + 1726209553 ^ -262757564),
                Streams.GetString(-400449096 ^ 879658853 ^ -598799987), Streams.GetString(895782183 >> 4 ^ 55994190), Streams.GetString(1041707441 + -724232347 ^ 317482702),
                Streams.GetString(173550481 << 5 ^ 1258635792), Streams.GetString(389989174 ^ 390001504), Streams.GetString(-143119105 ^ -143123359),
            };

            // Linear search: code 161 matches at index 34 and returns texts[34], while 135 matches
            // nothing and falls through to the fallback.
            for (int i = 0; i < codes.Length; i++)
            {
                if (codes[i] == code)
                {
                    return texts[i];
                }
            }
            return Streams.GetString(-1391021366 ^ -2083228130 ^ 784528492);
        }

        /// <summary>
        /// Device 4 over LAN or COM: configures the GatewayClient, then sends or tests on a worker
        /// thread; the reply to a sent payment comes back through MessageToPos.
        /// </summary>
        private void SendToPCPOS(double price)
        {
            ConnectionWorker worker = new ConnectionWorker();
            worker.Amount = price;
            worker.Owner = this;

            timer.Start();

            if (ConType == 1)
            {
                myMADAPos.SetConnectionMode(GatewayClient.ConnectionMode.Ethernet);
                string[] addr = GetIPPort(IP);
                if (addr.Length > 1)
                {
                    myMADAPos.SetIpAddress(addr[0]);
                    myMADAPos.SetTcpPort(int.Parse(addr[1]));
                }
                else
                {
                    myMADAPos.SetIpAddress(addr[0]);
                    // Without a port in IP, the client uses 1362.
                    myMADAPos.SetTcpPort(1362);
                }
            }
            else if (ConType == 2)
            {
                myMADAPos.SetConnectionMode(GatewayClient.ConnectionMode.COMPort);
                myMADAPos.SetPortName(Com);
            }

            // The amount goes in as text through SetHost before the worker calls Send.
            myMADAPos.SetHost(worker.Amount.ToString());

            new Thread(worker.RunConnectionCheck).Start();
        }

        /// <summary>
        /// Reads the reply file that appears in outputDir. If it holds the marker text, a fixed
        /// message is reported; otherwise the text before the end marker is reported, or all of it
        /// when that marker is missing.
        /// </summary>
        private void ResultWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            timer.Stop();
            try
            {
                StreamReader rd = new StreamReader(e.FullPath);
                string res = rd.ReadToEnd();
                rd.Close();

                if (res.ToLower().Contains(Streams.GetString(-133781737 ^ -133785651)))
                {
                    ReturnResult(Streams.GetString(963138763 ^ 963136325));
                }
                else
                {
                    // Example: with the end marker at index 7, the first seven characters are
                    // reported; with none found, endstr becomes the length and the whole text is
                    // reported.
                    int endstr = res.ToLower().IndexOf(Streams.GetString(338964827 ^ 338952621));
                    if (endstr < 0)
                    {
                        endstr = res.Length;
                    }

                    ReturnResult(res.Substring(0, endstr));
                }
            }
            catch (Exception e2)
            {
                ReturnResult(e2.Message);
            }
            finally
            {
                // The reply file is deleted whatever happened. A failed delete is ignored so it
                // cannot replace the result already reported.
                try
                {
                    File.Delete(e.FullPath);
                } catch { }
            }
        }

        /// <summary>
        /// Device 4 with ConType 3 or 4: the timer starts before the worker writes the request, so
        /// a reply that never comes ends in a timeout.
        /// </summary>
        private void SendToMada(double price)
        {
            RequestFileWorker worker = new RequestFileWorker();
            worker.Owner = this;
            worker.Amount = price;

            timer.Start();
            new Thread(worker.WriteRequestFile).Start();
        }

        /// <summary>
        /// GatewayClient reply handler: when the stored response holds a numeric transaction code,
        /// the text from ResponseText is reported instead of the raw reply.
        /// </summary>
        void MessageToPos(string response)
        {
            int code;
            if (!int.TryParse(myMADAPos.GetResponse().GetTrxnResp(), out code))
            {
                // No response code: the reply, or why none came, is the result.
                ReturnResult(response);
                return;
            }

            ReturnResult(myMADAPos.GetResponse().ResponseText(code));
        }

        /// <summary>
        /// Device 5: a blocking sale on its own thread.
        /// </summary>
        private void SendToSadad(double price)
        {
            SadadSaleWorker worker = new SadadSaleWorker();
            worker.Owner = this;
            worker.Amount = price;

            new Thread(worker.RunSadadSale).Start();
        }

        /// <summary>
        /// Device 6: a blocking PcPosClassLibrary sale on its own thread.
        /// </summary>
        private void SendToPcPOS(double price)
        {
            PcPosLibSaleWorker worker = new PcPosLibSaleWorker();
            worker.Owner = this;
            worker.Amount = price;

            new Thread(worker.RunPcPosLibSale).Start();
        }

        /// <summary>
        /// Device 7: builds the terminal connection on the calling thread and hands it to the
        /// worker. The worker has no Owner, so results come only through OnTerminalResponse.
        /// </summary>
        void SendToWP1120(double price)
        {
            WP1120SaleWorker worker = new WP1120SaleWorker();
            worker.Amount = price;
            worker.Connection = new PosTerminalConnection();

            if (ConType == 1)
            {
                worker.Connection.Transport = PosTerminalConnection.ConnectionKind.Tcpip;
                string[] addr = GetIPPort(IP);
                if (addr.Length > 1)
                {
                    worker.Connection.IpAddress = addr[0];
                    worker.Connection.TcpPort = int.Parse(addr[1]);
                }
                else
                {
                    worker.Connection.IpAddress = addr[0];
                    // Default port 1362 when IP has none.
                    worker.Connection.TcpPort = 1362;
                }
            }
            else if (ConType == 2)
            {
                worker.Connection.Transport = PosTerminalConnection.ConnectionKind.Com;
                worker.Connection.PortName = Com;
            }

            // Set from the amount before the thread starts; the worker replaces it when the amount
            // is negative.
            worker.Connection.Amount = worker.Amount.ToString();
            worker.Connection.AddResponseHandler(new PosTerminalConnection.ResponseHandler(OnTerminalResponse));

            new Thread(worker.RunWP1120Sale).Start();
        }

        private void OnTerminalResponse(string response)
        {
            ReturnResult(response);
        }

        void SendToVPCPOS(double price)
        {
            VpcPosSaleWorker worker = new VpcPosSaleWorker();
            worker.Owner = this;
            worker.Amount = price;

            new Thread(worker.RunVpcPosSale).Start();
        }

        private sealed class PurchaseWorker
        {
            public double Amount;
            public Pos Owner;

            internal void RunPurchase()
            {
                // A negative amount, kept from PosSend's test request, runs ConnectionTest instead
                // of a purchase.
                if (Amount < 0)
                {
                    Owner.pcPosFactory.ConnectionTest();
                    return;
                }

                // The amount is formatted with a fixed format text from Streams.GetString; the
                // other arguments are empty strings, -1 or null.
                Owner.pcPosFactory.PcStarterPurchase(Amount.ToString(Streams.GetString(-1623384179 ^ -1623384539)), "", "", "", "", "", "", -1, null, -1L);
            }
        }

        /// <summary>
        /// Device 3 over a raw socket: sends one ASCII request carrying the amount and reads one
        /// JSON reply.
        /// </summary>
        private sealed class SocketRequestWorker
        {
            public Pos Owner;
            public double Amount;

            internal void RunRequest()
            {
                TcpClient client = null;
                try
                {
                    // This ServicePointManager setting is process-wide and governs later HTTP
                    // requests, not this TcpClient.
                    System.Net.ServicePointManager.Expect100Continue = false;
                    // Only one Read is made, so the reply has to arrive in one piece within these
                    // 10025 bytes.
                    byte[] buffer = new byte[10025];
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    if (addr.Length > 1)
                    {
                        // The TcpClient constructor connects at once and throws if it cannot,
                        // which lands in the catch below; the default port is 1024.
                        client = new TcpClient(addr[0], int.Parse(addr[1]));
                    }
                    else
                    {
                        client = new TcpClient(addr[0], 1024);
                    }

                    // In this case the message box is shown from the worker thread and no result
                    // is reported.
                    if (!client.Connected)
                    {
                        MessageBox.Show(Streams.GetString(-1812403129 ^ -1812406641));
                        return;
                    }

                    NetworkStream stream = client.GetStream();
                    string request = Streams.GetString(389248081 ^ 389236397);
                    request = string.Concat(request, Streams.GetString((-439142133 + 1152041428) ^ 712886779), Amount.ToString());
                    request += Streams.GetString((1188345144 + -128940582) ^ 1059391570);
                    // ASCII encoding turns any non-ASCII character into '?'.
                    byte[] data = Encoding.ASCII.GetBytes(request);
                    stream.Write(data, 0, data.Length);
                    // 180000 ms: the Read waits up to three minutes for the reply.
                    stream.ReadTimeout = 180000;
                    stream.Read(buffer, 0, buffer.Length);

                    // The whole buffer, including the unused zero bytes after the reply, is
                    // decoded as UTF-8 before JSON parsing.
                    Dictionary<string, string> values = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(buffer));
                    string code = "";
                    // Takes the value of one key; if the key is missing, code stays empty and
                    // GetReturnCodeText returns its unparsable-code text.
                    foreach (KeyValuePair<string, string> pair in values)
                    {
                        if (pair.Key == Streams.GetString(-1942822536 << 2 ^ 818656936))
                        {
                            code = pair.Value;
                        }
                    }

                    Owner.ReturnResult(Owner.GetReturnCodeText(code));
                    client.Close();
                }
                catch
                {
                    try
                    {
                        // Any failure, from connecting through parsing, reports one fixed text,
                        // then closes the client if it was created.
                        Owner.ReturnResult(Streams.GetString(-133781737 ^ -133786505));
                        try
                        {
                            client?.Close();
                        }
                        catch { }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Device 3 over LAN or COM through the POS_PC_v3 library, called synchronously on the
        /// worker thread.
        /// </summary>
        private sealed class DebitWorker
        {
            public Pos Owner;
            public double Amount;

            internal void RunDebit()
            {
                POS_PC_v3.Transaction.Connection connection = new POS_PC_v3.Transaction.Connection();
                connection.POSPC_TCPCOMMU_SocketRecTimeout = 60000;
                if (Owner.ConType == 1)
                {
                    connection.CommunicationType = Streams.GetString(895782183 >> 4 ^ 55999738);
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    connection.POS_IP = addr[0];
                    // Port from IP, or 1024 by default; the serial branch uses 9600 baud.
                    connection.POS_PORTtcp = addr.Length > 1 ? int.Parse(addr[1]) : 1024;
                }
                else
                {
                    connection.CommunicationType = Streams.GetString(~1239020097 ^ -1239008890);
                    connection.PC_PORT_Name = Owner.Com;
                    connection.PC_PORT_BaudRate = 9600;
                }

                try
                {
                    // Blocks until the terminal answers. The numeric ReturnCode goes through
                    // GetReturnCodeText, so a code such as 161 gets its paired text.
                    POS_PC_v3.Result result = new POS_PC_v3.Transaction(connection).Debits_Goods_And_Service(Streams.GetString(-663740763 ^ -663740659), "", Streams.GetString(-118778286 ^ -118778704), Amount.ToString(), "", "", "");
                    Owner.ReturnResult(Owner.GetReturnCodeText(result.ReturnCode.ToString()));
                }
                catch (Exception ex)
                {
                    Owner.ReturnResult(ex.Message);
                }
            }
        }

        /// <summary>
        /// Device 4 with ConType 3 or 4: writes a request file under baseDir and watches outputDir
        /// for a reply with the same name.
        /// </summary>
        private sealed class RequestFileWorker
        {
            public Pos Owner;
            public double Amount;

            internal void WriteRequestFile()
            {
                // The name puts the current time, in a fixed format, between a prefix and a
                // suffix; resultWatcher filters on exactly this name.
                string fileName = string.Concat(Streams.GetString(unchecked(-1420285748 - 2058931665) ^ 815754931), DateTime.Now.ToString(Streams.GetString(-1942822536 << 2 ^ 818655668)), Streams.GetString(229109818 ^ 229098572));

                // Created before the request is written so that a reply cannot arrive before
                // anything watches. It replaces any earlier watcher on Owner.
                Owner.resultWatcher = new FileSystemWatcher
                {
                    Path = Owner.outputDir,
                    Filter = Path.GetFileName(fileName),
                    EnableRaisingEvents = true
                };
                Owner.resultWatcher.Changed += Owner.ResultWatcher_Changed;

                // The request starts with the amount. For ConType 3 it then adds LAN fields: the
                // address, plus the port from IP or a fixed default text. Otherwise it adds the
                // COM port.
                string request = string.Concat(Streams.GetString(1898552663 ^ 1898555861), Amount.ToString());
                if (Owner.ConType == 3)
                {
                    request += Streams.GetString(-1711195093 ^ -1711208257);
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    if (addr.Length > 1)
                    {
                        request = string.Concat(request, Streams.GetString(-1032423998 ^ -1032437394), addr[0]);
                        request = string.Concat(request, Streams.GetString(-723737178 ^ -723742436), addr[1]);
                    }
                    else
                    {
                        request = string.Concat(request, Streams.GetString(-1548629818 << 2 ^ -1899554892), Owner.IP);
                        request += Streams.GetString(-1411125140 ^ 578783783 ^ -1986244985);
                    }
                }
                else
                {
                    request += Streams.GetString(-89216542 ^ -188390015 ^ 241956997);
                    request = string.Concat(request, Streams.GetString(2016605655 ^ 2016592083), Owner.Com);
                }

                // The path joins baseDir, a separator text and the file name as plain strings.
                // Closing the writer flushes the whole request to disk.
                StreamWriter writer = new StreamWriter(string.Concat(Owner.baseDir, Streams.GetString(-1411125140 ^ 578783783 ^ -1986244777), fileName));
                writer.Write(request);
                writer.Close();
            }
        }

        /// <summary>
        /// Device 4 over LAN or COM through the GatewayClient that SendToPCPOS already configured.
        /// </summary>
        private sealed class ConnectionWorker
        {
            public double Amount;
            public Pos Owner;

            internal void RunConnectionCheck()
            {
                // A negative amount is a test: TestConnection's result picks one of two fixed
                // texts, and nothing is sent.
                if (Amount < 0)
                {
                    if (Owner.myMADAPos.TestConnection())
                    {
                        Owner.ReturnResult(Streams.GetString(1496764126 ^ 1496775676));
                        return;
                    }

                    Owner.ReturnResult(Streams.GetString((-1988972985 + 1726209553) ^ -262751900));
                    return;
                }

                // A sale sends the configured request; MessageToPos reports the reply, not this
                // method.
                Owner.myMADAPos.Send();
            }
        }

        /// <summary>
        /// Device 5 through PcPosBusiness: LAN uses the port from IP or 8888, and serial uses Com.
        /// </summary>
        private sealed class SadadSaleWorker
        {
            public Pos Owner;
            public double Amount;

            internal void RunSadadSale()
            {
                PcPosBusiness business;
                if (Owner.ConType == 1)
                {
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    business = new PcPosBusiness
                    {
                        Amount = Amount.ToString(),
                        ConnectionType = PcPosConnectionType.Lan,
                        Ip = addr[0],
                        Port = addr.Length > 1 ? int.Parse(addr[1]) : 8888
                    };
                }
                else
                {
                    business = new PcPosBusiness
                    {
                        Amount = Amount.ToString(),
                        ConnectionType = PcPosConnectionType.Serial,
                        ComPortName = Owner.Com
                    };
                }

                try
                {
                    // Blocks until the sale ends. The PcPosStatus text is reported as is, and an
                    // exception's message takes its place on failure.
                    Sadad.PcPos.Core.PosResult result = business.SyncSaleTransaction();
                    Owner.ReturnResult(result.PcPosStatus);
                }
                catch (Exception ex)
                {
                    Owner.ReturnResult(ex.Message);
                }
            }
        }

        /// <summary>
        /// Device 6 through PcPosClassLibrary.PCPOS: LAN uses the port from IP or 7000, and
        /// otherwise Com is used.
        /// </summary>
        private sealed class PcPosLibSaleWorker
        {
            public Pos Owner;
            public double Amount;

            internal void RunPcPosLibSale()
            {
                PcPosClassLibrary.PCPOS pcPos;
                if (Owner.ConType == 1)
                {
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    pcPos = new PcPosClassLibrary.PCPOS(addr.Length > 1 ? int.Parse(addr[1]) : 7000, addr[0]);
                }
                else
                {
                    pcPos = new PcPosClassLibrary.PCPOS(Owner.Com);
                }

                try
                {
                    // The cast to long drops the fraction: an amount of 1500.75 is sent as 1500.
                    PcPosClassLibrary.RecievedData data = pcPos.SyncSale((long)Amount);
                    // A null reply, an error reply and a successful reply each report a different
                    // text; the error case passes ErrorMessage.
                    if (data == null)
                    {
                        Owner.ReturnResult(Streams.GetString(1554312181 ^ 1554308769));
                    }
                    else if (data.HasError)
                    {
                        Owner.ReturnResult(data.ErrorMessage);
                    }
                    else
                    {
                        Owner.ReturnResult(Streams.GetString(unchecked(-544310934 + -1609044239) ^ 2141609409));
                    }

                    // Close runs only when no exception was thrown.
                    pcPos.Close();
                }
                catch (Exception ex)
                {
                    Owner.ReturnResult(ex.Message);
                }
            }
        }

        private sealed class WP1120SaleWorker
        {
            public double Amount;
            public PosTerminalConnection Connection;

            internal void RunWP1120Sale()
            {
                if (Amount < 0)
                {
                    // For a negative amount, the amount text is replaced with a fixed text from
                    // Streams.GetString before sending.
                    Connection.Amount = Streams.GetString(-1623384179 ^ -1623381409);
                    Connection.Send();
                    return;
                }

                Connection.Send();
            }
        }

        /// <summary>
        /// Device 8 through the VPCPOS message classes; SendMessage returns a code that is turned
        /// into a text here.
        /// </summary>
        private sealed class VpcPosSaleWorker
        {
            public Pos Owner;
            public double Amount;

            internal void RunVpcPosSale()
            {
                if (Owner.ConType == 1)
                {
                    string[] addr = Owner.GetIPPort(Owner.IP);
                    clsCommunication communication = new clsCommunication
                    {
                        ConnType = 1,
                        TimeOut = 60,
                        IPAddress = addr[0]
                    };
                    // Port from IP, or 8020 by default; the serial branch uses 115200 baud.
                    communication.IPPort = addr.Length > 1 ? int.Parse(addr[1]) : 8020;
                }
                else
                {
                    clsCommunication communication = new clsCommunication();
                    communication.ConnType = 0;
                    communication.TimeOut = 60;
                    communication.BaundRate = 115200;
                    // Keeps only the digits of Com, so "COM12" gives port number 12. A Com with no
                    // digit makes int.Parse throw FormatException outside the try.
                    communication.PortNumber = int.Parse(new string(Owner.Com.Where(char.IsDigit).ToArray()));
                }

                try
                {
                    // The sale request carries Terminal and the amount text, with a 60-second
                    // cancel timeout.
                    clsMessage message = new clsMessage
                    {
                        CancelTimeout = 60,
                        crequest = new clsrequests
                        {
                            msgTyp = clsMessage.MsgType.Sale,
                            bankId = 1,
                            POSSerialEnable = false,
                            POSSerialData = "",
                            terminalID = Owner.Terminal,
                            amount = Amount.ToString(),
                            printStr = ""
                        }
                    };

                    int code = message.SendMessage(1);
                    // Code 0 reports the same success text that GetReturnCodeText gives for 100.
                    if (code == 0)
                    {
                        Owner.ReturnResult(Streams.GetString(-723737178 ^ -723731928));
                        return;
                    }

                    string text = "";
                    // Fixed texts for codes 1 to 13 and for 50, 51, 55, 57, 98 and 99. Any other
                    // code is reported as a prefix followed by the number; for example, 42 gives
                    // the prefix and "42".
                    switch (code)
                    {
                        case 1:
                            text = Streams.GetString(153536792 << 5 ^ 618206944);
                            break;
                        case 2:
                            text = Streams.GetString(-1466556659 ^ -1466553609);
                            break;
                        case 3:
                            text = Streams.GetString(-1438805116 ^ -1438800496);
                            break;
                        case 4:
                            text = Streams.GetString(-160436444 ^ -160442104);
                            break;
                        case 5:
                            text = Streams.GetString(unchecked(-1420285748 - 2058931665) ^ 815754429);
                            break;
                        case 6:
                            text = Streams.GetString(-1421452678 << 1 ^ 1452049042);
                            break;
                        case 7:
                            text = Streams.GetString(unchecked(1807245593 - -1251379887) ^ -1236345526);
                            break;
                        case 8:
                            text = Streams.GetString(-1329276134 << 3 ^ -2044268938);
                            break;
                        case 9:
                            text = Streams.GetString(~2090895140 ^ -2090906085);
                            break;
                        case 10:
                            text = Streams.GetString(-424657008 ^ -424670900);
                            break;
                        case 11:
                            text = Streams.GetString((-1180511358 + 695021941) ^ -485477885);
                            break;
                        case 12:
                            text = Streams.GetString(1158999970 ^ 1158994104);
                            break;
                        case 13:
                            text = Streams.GetString(-692314142 ^ -692311844);
                            break;
                        case 50:
                            text = Streams.GetString(-1788719964 ^ -1788707846);
                            break;
                        case 51:
                            text = Streams.GetString(-486970099 ^ -486974817);
                            break;
                        case 55:
                            text = Streams.GetString(-486970099 ^ -486974781);
                            break;
                        case 57:
                            text = Streams.GetString(-118778286 ^ -118775368);
                            break;
                        case 98:
                            text = Streams.GetString(-2056897651 ^ -2056911943);
                            break;
                        case 99:
                            text = Streams.GetString(-400449096 ^ 879658853 ^ -598796699);
                            break;
                        default:
                            text = string.Concat(Streams.GetString(-1391021366 ^ -2083228130 ^ 784530562), code.ToString());
                            break;
                    }

                    if (message.IsRecievingData != 1)
                    {
                        message.IsRecievingData = 1;
                    }

                    Owner.ReturnResult(text);
                }
                catch (Exception ex)
                {
                    // Any exception from building or sending the message reports its message text.
                    Owner.ReturnResult(ex.Message);
                }
            }
        }
    }
}
