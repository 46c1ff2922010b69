// Stand-in for the PosInterface PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink.
using System;
using System.Threading;
using PcPosStubs;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnFinish(string message);
        void OnPosInquiryRequest(string data, string ip);
        PosInquiryTitleResponseModel OnTitleRequest();
        void OnTransactionDone(TransactionResult result);
    }

    public class PosInquiryTitleResponseModel
    {
        public string Title { get; set; }
        public int MinimumCharacter { get; set; }
        public int MaximumCharacter { get; set; }
    }

    public class TransactionResult
    {
        public string Amount { get; set; }
        public string ResponseCode { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return "Amount=" + Amount + ";ResponseCode=" + ResponseCode + ";Desc=" + Description + ";";
        }
    }

    public class PCPos
    {
        private readonly int port;
        private ITransactionDoneHandler listener;
        private string lanAddress;
        private string comPort;
        private int baudRate;

        public PCPos(int port)
        {
            this.port = port;
        }

        // Keeps the handler of the terminal's own requests; the stand-in opens no socket for them.
        public void ListenPos(ITransactionDoneHandler handler)
        {
            listener = handler;
        }

        public void InitLAN(string ip)
        {
            lanAddress = ip;
            comPort = null;
        }

        public void InitSerial(string portName, int baudRate)
        {
            comPort = portName;
            this.baudRate = baudRate;
            lanAddress = null;
        }

        public void DoASyncPayment(string amount, string payerId, string paymentId, DateTime date, ITransactionDoneHandler handler)
        {
            new Thread(() =>
            {
                string code;
                try
                {
                    code = lanAddress != null
                        ? TerminalLink.SaleOverTcp(lanAddress, port, amount, 60000)
                        : TerminalLink.SaleOverSerial(comPort, baudRate, amount, 60000);
                }
                catch (Exception ex)
                {
                    handler.OnFinish(ex.Message);
                    return;
                }
                handler.OnTransactionDone(new TransactionResult { Amount = amount, ResponseCode = code, Description = TerminalLink.Describe(code) });
            }).Start();
        }
    }
}
