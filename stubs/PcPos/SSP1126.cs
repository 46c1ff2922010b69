// Stand-in for the SSP1126 PC-POS library (not the provider's code): the members Pos.cs calls,
// talking to the terminal through TerminalLink.
using System;
using System.IO.Ports;
using PcPosStubs;
using SSP1126.PcPos.Infrastructure;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage
    {
        Persian
    }

    public enum AsyncType
    {
        Async
    }

    public class PosResult
    {
        public string ResponseDescription { get; set; }
    }
}

namespace SSP1126.PcPos.BaseClasses
{
    public delegate void PosResultReceivedHandler(PosResult result);

    public class PcPosFactory
    {
        private const int DefaultPort = 8888;
        private string lanAddress;
        private string comPort;
        private int timeoutSeconds = 60;

        public event PosResultReceivedHandler PosResultReceived;

        public void SetLan(string address)
        {
            lanAddress = address;
            comPort = null;
        }

        public void SetCom(string portName)
        {
            comPort = portName;
            lanAddress = null;
        }

        // The stand-in answers in Persian, through PosResultReceived; the number is taken as the timeout in minutes.
        public void Initialization(ResponseLanguage language, int timeoutMinutes, AsyncType asyncType)
        {
            timeoutSeconds = timeoutMinutes * 60;
        }

        public void PcStarterPurchase(string amount, string payerId, string billId, string paymentId, string accountId,
            string description, string printText, int accountIndex, string[] multiplexAccounts, long transactionId)
        {
            PosResult result = new PosResult();
            try
            {
                result.ResponseDescription = TerminalLink.Describe(lanAddress != null
                    ? TerminalLink.SaleOverTcp(lanAddress, DefaultPort, amount, timeoutSeconds * 1000)
                    : TerminalLink.SaleOverSerial(comPort, 115200, amount, timeoutSeconds * 1000));
            }
            catch (Exception ex)
            {
                result.ResponseDescription = "ارتباط با پوز برقرار نشد: " + ex.Message;
            }
            PosResultReceived?.Invoke(result);
        }

        public void ConnectionTest()
        {
            bool connected;
            try
            {
                if (comPort != null)
                {
                    using (SerialPort port = new SerialPort(comPort))
                    {
                        port.Open();
                    }
                }
                else
                {
                    TerminalLink.Connect(lanAddress, DefaultPort).Close();
                }
                connected = true;
            }
            catch (Exception)
            {
                connected = false;
            }
            PosResultReceived?.Invoke(new PosResult
            {
                ResponseDescription = connected ? "اتصال به پوز برقرار است" : "اتصال به پوز برقرار نیست"
            });
        }
    }
}
