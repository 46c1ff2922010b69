// Stand-in for the PcPosClassLibrary PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink.
using System;
using System.Globalization;
using PcPosStubs;

namespace PcPosClassLibrary
{
    public class RecievedData
    {
        public bool HasError { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class PCPOS
    {
        private readonly string ip;
        private readonly int port;
        private readonly string comPort;

        public PCPOS(int port, string ip)
        {
            this.port = port;
            this.ip = ip;
        }

        public PCPOS(string comPort)
        {
            this.comPort = comPort;
        }

        // Null when no answer came from the terminal.
        public RecievedData SyncSale(long amount)
        {
            string text = amount.ToString(CultureInfo.InvariantCulture);
            string code;
            try
            {
                code = comPort == null
                    ? TerminalLink.SaleOverTcp(ip + ":" + port, 0, text, 60000)
                    : TerminalLink.SaleOverSerial(comPort, 115200, text, 60000);
            }
            catch (Exception)
            {
                return null;
            }
            bool hasError = code != TerminalLink.Approved;
            return new RecievedData { HasError = hasError, ErrorMessage = hasError ? TerminalLink.Describe(code) : "" };
        }

        // Each sale closes its own connection: nothing stays open.
        public void Close()
        {
        }
    }
}
