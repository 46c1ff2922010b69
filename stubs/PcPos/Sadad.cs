// Stand-in for Sadad's PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink.
using PcPosStubs;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType
    {
        Lan,
        Serial
    }

    public class PosResult
    {
        public string PcPosStatus { get; set; }
    }

    public class PcPosBusiness
    {
        public string Amount { get; set; }
        public PcPosConnectionType ConnectionType { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        public string ComPortName { get; set; }

        // A terminal that cannot be reached ends in the exception of the connection.
        public PosResult SyncSaleTransaction()
        {
            string code = ConnectionType == PcPosConnectionType.Lan
                ? TerminalLink.SaleOverTcp(Ip + ":" + Port, 0, Amount, 60000)
                : TerminalLink.SaleOverSerial(ComPortName, 115200, Amount, 60000);
            return new PosResult { PcPosStatus = TerminalLink.Describe(code) };
        }
    }
}
