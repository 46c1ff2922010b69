// Stand-in for the VPCPOS PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink and answering in that library's codes.
using System;
using PcPosStubs;

namespace VPCPOS
{
    // The settings are kept for the next clsMessage, as that library does.
    public class clsCommunication
    {
        private static int connType;
        private static int timeOut = 60;
        private static string ipAddress;
        private static int ipPort;
        private static int baundRate;
        private static int portNumber;

        public int ConnType { get { return connType; } set { connType = value; } }
        public int TimeOut { get { return timeOut; } set { timeOut = value; } }
        public string IPAddress { get { return ipAddress; } set { ipAddress = value; } }
        public int IPPort { get { return ipPort; } set { ipPort = value; } }
        public int BaundRate { get { return baundRate; } set { baundRate = value; } }
        public int PortNumber { get { return portNumber; } set { portNumber = value; } }
    }

    public class clsrequests
    {
        public clsMessage.MsgType msgTyp { get; set; }
        public int bankId { get; set; }
        public bool POSSerialEnable { get; set; }
        public string POSSerialData { get; set; }
        public string terminalID { get; set; }
        public string amount { get; set; }
        public string printStr { get; set; }
    }

    public class clsMessage
    {
        public enum MsgType
        {
            Sale
        }

        public int CancelTimeout { get; set; }
        public clsrequests crequest { get; set; }
        public int IsRecievingData { get; set; }

        // 0 received, 1 connection error, 4 error in the returned transaction.
        public int SendMessage(int retries)
        {
            clsCommunication settings = new clsCommunication();
            string code;
            try
            {
                code = settings.ConnType == 1
                    ? TerminalLink.SaleOverTcp(settings.IPAddress + ":" + settings.IPPort, 0, crequest.amount, settings.TimeOut * 1000)
                    : TerminalLink.SaleOverSerial("COM" + settings.PortNumber, settings.BaundRate, crequest.amount, settings.TimeOut * 1000);
            }
            catch (Exception)
            {
                return 1;
            }
            IsRecievingData = 1;
            return code == TerminalLink.Approved ? 0 : 4;
        }
    }
}
