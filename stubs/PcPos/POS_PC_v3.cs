// Stand-in for the POS_PC_v3 PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink and answering in that library's return codes.
using System;
using PcPosStubs;

namespace POS_PC_v3
{
    public class Result
    {
        public int ReturnCode { get; set; }
    }

    public class Transaction
    {
        public class Connection
        {
            public string CommunicationType { get; set; }
            public string POS_IP { get; set; }
            public int POS_PORTtcp { get; set; }
            public string PC_PORT_Name { get; set; }
            public int PC_PORT_BaudRate { get; set; }
            public int POSPC_TCPCOMMU_SocketRecTimeout { get; set; }
        }

        private readonly Connection connection;

        public Transaction(Connection connection)
        {
            this.connection = connection;
        }

        // 100 done, 104 amount invalid, 109 transaction failed, 168 TCP socket failed, 117 port could not be opened.
        public Result Debits_Goods_And_Service(string requestId, string payerId, string accountIndex, string amount,
            string billId, string paymentId, string additionalData)
        {
            bool overTcp = connection.CommunicationType == "TCP/IP";
            string code;
            try
            {
                code = overTcp
                    ? TerminalLink.SaleOverTcp(connection.POS_IP + ":" + connection.POS_PORTtcp, 0, amount, connection.POSPC_TCPCOMMU_SocketRecTimeout)
                    : TerminalLink.SaleOverSerial(connection.PC_PORT_Name, connection.PC_PORT_BaudRate, amount, connection.POSPC_TCPCOMMU_SocketRecTimeout);
            }
            catch (Exception)
            {
                return new Result { ReturnCode = overTcp ? 168 : 117 };
            }
            return new Result { ReturnCode = code == TerminalLink.Approved ? 100 : code == "13" ? 104 : 109 };
        }
    }
}
