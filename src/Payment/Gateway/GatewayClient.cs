/*
 * Builds a length-prefixed request from the stored payment settings and sends it to a terminal
 * over either TCP or a serial port, then reports the reply through a callback. Callers set values
 * through the setters, register handlers with AddResponseReceived and call Send, which rebuilds
 * the field table, frames it into bytes and dispatches by connection mode. Replies arrive on
 * another thread, either the serial port's event thread or a new thread for TCP, and are stored in
 * the shared Response before handlers run. Errors during sending are reported through the same
 * handlers with the exception message as the raw response.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValdaLor.Classes;

namespace Payment.Gateway
{
    internal partial class GatewayClient
    {
        // Fields
        private Dictionary<string, string> requestFields;
        private SerialPort serialPort;
        private TcpClient tcpClient;
        /// <summary>
        /// Holds the bytes framed by the latest Send and is read by SendSerial or SendTcp right
        /// after.
        /// </summary>
        private byte[] requestBytes;
        private ResponseHandler responseReceived;
        private string host;
        private string userId;
        private string deviceKey;
        private string password;
        private string merchantId;
        private string orderNumber;
        private string amount;
        private string currency;
        private string returnUrl;
        private string extraParams;
        private string optionalParams;
        private string portName;
        private string ipAddress;
        private int tcpPort;
        private ConnectionMode connectionMode;
        private string lastRequest;
        /// <summary>
        /// A single instance whose RawResponse is overwritten by each reply or error, so handlers
        /// should copy the text if they need to keep it.
        /// </summary>
        private readonly Response response;

        public void AddResponseReceived(ResponseHandler handler)
        {
            // Combine makes the delegate multicast, so every added handler runs for each response,
            // in the order added.
            responseReceived = (ResponseHandler)Delegate.Combine(responseReceived, handler);
        }

        public void RemoveResponseReceived(ResponseHandler handler)
        {
            responseReceived = (ResponseHandler)Delegate.Remove(responseReceived, handler);
        }

        public string GetHost() { return host; }
        public void SetHost(string value) { host = value; }
        public string GetUserId() { return userId; }
        public void SetUserId(string value) { userId = value; }
        public string GetDeviceKey() { return deviceKey; }
        public void SetDeviceKey(string value) { deviceKey = value; }
        public string GetPassword() { return password; }
        public void SetPassword(string value) { password = value; }
        public string GetMerchantId() { return merchantId; }
        public void SetMerchantId(string value) { merchantId = value; }
        public string GetOrderNumber() { return orderNumber; }
        public void SetOrderNumber(string value) { orderNumber = value; }
        public string GetAmount() { return amount; }
        public void SetAmount(string value) { amount = value; }
        public string GetCurrency() { return currency; }
        public void SetCurrency(string value) { currency = value; }
        public string GetReturnUrl() { return returnUrl; }
        public void SetReturnUrl(string value) { returnUrl = value; }
        public string GetExtraParams() { return extraParams; }
        public void SetExtraParams(string value) { extraParams = value; }
        public string GetOptionalParams() { return optionalParams; }
        public void SetOptionalParams(string value) { optionalParams = value; }
        public string GetPortName() { return portName; }
        public void SetPortName(string value) { portName = value; }
        public string GetIpAddress() { return ipAddress; }
        public void SetIpAddress(string value) { ipAddress = value; }
        public int GetTcpPort() { return tcpPort; }
        public void SetTcpPort(int value) { tcpPort = value; }
        public ConnectionMode GetConnectionMode() { return connectionMode; }
        public void SetConnectionMode(ConnectionMode value) { connectionMode = value; }
        public string GetLastRequest() { return lastRequest; }
        /// <summary>
        /// Private so that only BuildRequest records the last framed text; the stored value
        /// excludes the outer four-digit length prefix.
        /// </summary>
        private void SetLastRequest(string value) { lastRequest = value; }
        public Response GetResponse() { return response; }

        // Constructor
        public GatewayClient()
        {
            this.requestFields = new Dictionary<string, string>();
            this.response = new Response();
            // Defaults used until callers override them; TCP port and serial port name have no
            // default here.
            this.SetIpAddress("192.168.88.1");
            this.SetDeviceKey("1000");
        }

        // Methods
        private void BuildRequestFields()
        {
            requestFields.Clear();
            // Each key is a two-character tag; BuildRequest later drops entries whose value is
            // null or empty, so unset settings and the empty "10" entry are left out of the
            // request.
            requestFields.Add("01", this.GetDeviceKey());
            requestFields.Add("02", this.GetHost());
            requestFields.Add("03", this.GetUserId());
            requestFields.Add("04", this.GetPassword());
            requestFields.Add("05", this.GetMerchantId());
            requestFields.Add("06", this.GetOrderNumber());
            requestFields.Add("07", this.GetAmount());
            requestFields.Add("08", this.GetCurrency());
            requestFields.Add("09", this.GetReturnUrl());
            requestFields.Add("10", "");
            requestFields.Add("97", "08");
        }

        private byte[] BuildRequest()
        {
            string text = "";
            foreach (KeyValuePair<string, string> pair in requestFields)
            {
                // Each field is written as its tag, its value length padded to three digits, then
                // the value. For example amount "1500" under tag "07" becomes "070041500". PadLeft
                // never truncates, so a length of 1000 or more takes four digits.
                if (!string.IsNullOrEmpty(pair.Value))
                {
                    text = text + pair.Key.PadLeft(2, ' ') + pair.Value.Length.ToString().PadLeft(3, '0') + pair.Value;
                }
            }
            if (!string.IsNullOrEmpty(GetExtraParams()))
            {
                // Normalising "\r" to "\n" lets both line-ending styles split cleanly; "\r\n"
                // yields empty lines, which the pair check below skips. The normalised text is
                // written back to the stored setting.
                SetExtraParams(GetExtraParams().Replace("\r", "\n"));
                string[] lines = GetExtraParams().Split('\n');
                foreach (string line in lines)
                {
                    string entry = "";
                    string[] pair = line.Split('=');
                    // Only lines with exactly one "=" are used; lines with none or several are
                    // skipped.
                    if (pair.Length == 2)
                    {
                        // ConvertFromUtf32 gives a one-character string that PadLeft pads with a
                        // leading space to fill the two-character tag slot. The name and value are
                        // each written with a three-digit length, so "a=b" gives a 12-character
                        // entry, which the next line wraps with its own tag and "012".
                        entry = entry + char.ConvertFromUtf32(31).PadLeft(2, ' ') + pair[0].Length.ToString().PadLeft(3, '0') + pair[0] + char.ConvertFromUtf32(32).PadLeft(2, ' ') + pair[1].Length.ToString().PadLeft(3, '0') + pair[1];
                        text = text + char.ConvertFromUtf32(43).PadLeft(2, ' ') + entry.Length.ToString().PadLeft(3, '0') + entry;
                    }
                }
            }
            if (!string.IsNullOrEmpty(GetOptionalParams()))
            {
                SetOptionalParams(GetOptionalParams().Replace("\r", "\n"));
                string[] lines = GetOptionalParams().Split('\n');
                foreach (string line in lines)
                {
                    string entry = "";
                    string[] pair = line.Split('=');
                    if (pair.Length == 2)
                    {
                        // PadLeft only pads strings shorter than two characters, so these longer
                        // tag names are written whole.
                        entry = entry + "Basket_entry".PadLeft(2, ' ') + pair[0].Length.ToString().PadLeft(3, '0') + pair[0] + "Basket_price".PadLeft(2, ' ') + pair[1].Length.ToString().PadLeft(3, '0') + pair[1];
                        text = text + "PE".PadLeft(2, ' ') + entry.Length.ToString().PadLeft(3, '0') + entry;
                    }
                }
            }
            // Wraps all fields in an "EF" block with a three-digit length, then prefixes the total
            // with four digits. Continuing the example, text "070041500" (9 chars) gives
            // "EF009070041500" (14 chars) and the bytes of "0014EF009070041500".
            string text2 = "EF".PadLeft(2, ' ') + text.Length.ToString().PadLeft(3, '0') + text;
            Console.WriteLine(text2);
            this.SetLastRequest(text2);
            return Encoding.GetEncoding(1256).GetBytes(text2.Length.ToString().PadLeft(4, '0') + text2);
        }

        public void Send()
        { 
            BuildRequestFields();
            requestBytes = BuildRequest();
            // Any mode other than Ethernet goes to the serial path.
            if (GetConnectionMode() == ConnectionMode.Ethernet)
            {
               SendTcp();
            }
            else
            {
               SendSerial();
            }
        }

        private void SendSerial()
        {
            try
            {
                // The port is created and the data handler attached only once; later sends close
                // and reopen the same object so the handler is never attached twice.
                if (serialPort == null)
                {
                    serialPort = new SerialPort(GetPortName(), 19200);
                    serialPort.DataReceived += OnSerialDataReceived;
                    serialPort.RtsEnable = false;
                    serialPort.DtrEnable = false;
                    // Twelve-second read timeout in milliseconds, set only when the port is first
                    // created.
                    serialPort.ReadTimeout = 12000;
                }
                else
                {
                    serialPort.Close();
                }
                serialPort.Open();
                // Discarding both buffers after opening keeps stale bytes from an earlier exchange
                // out of this reply.
                serialPort.DiscardInBuffer();
                serialPort.DiscardOutBuffer();
                serialPort.Write(requestBytes, 0, requestBytes.Length);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception: " + exception.Message);
                serialPort?.Close();
                GetResponse().RawResponse = exception.Message;
                // Errors are reported synchronously on the caller's thread, unlike real replies.
                RaiseResponseReceived(GetResponse().RawResponse);
            }
        }

        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string s = "";
            // Accumulates text until the four-digit length prefix is present, then until the
            // prefix plus that many characters have arrived; with "0014..." it waits for 18
            // characters. int.Parse throws if the prefix is not numeric.
            while (s.Length < 4)
            {
                s += serialPort.ReadExisting();
            }
            int num = int.Parse(s.Substring(0, 4));
            while (s.Length < num + 4)
            {
                s += serialPort.ReadExisting();
            }
            Console.WriteLine("serialPort.DataReceived: " + s);
            GetResponse().RawResponse = s;
            RaiseResponseReceived(GetResponse().RawResponse);
            // The port is closed after handlers run, so the next SendSerial reopens it.
            serialPort.Close();
        }

        private void RaiseResponseReceived(string rawResponse)
        {
            // With no handlers registered the response is still kept in Response but nobody is
            // told.
            if (responseReceived == null)
            {
                return;
            }
            responseReceived(rawResponse);
        }

        private void SendTcp()
        {
            try
            {
                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
                // Any earlier connection is closed first, and a new connection is opened for every
                // send.
                tcpClient = new TcpClient(this.GetIpAddress(), this.GetTcpPort());
                NetworkStream stream = tcpClient.GetStream();
                stream.Write(requestBytes, 0, requestBytes.Length);
                // The reply is read on a separate thread so Send returns right after writing.
                new Thread(() => ReadTcpResponse(stream)).Start();
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception: " + exception.Message);
                tcpClient?.Close();
                GetResponse().RawResponse = exception.Message;
                RaiseResponseReceived(GetResponse().RawResponse);
            }
        }

        private void ReadTcpResponse(NetworkStream stream)
        {
            byte[] buffer = new byte[500];
            int count = stream.Read(buffer, 0, 500);
            string s = Encoding.ASCII.GetString(buffer, 0, count);
            int num;
            // As on the serial port, the reply starts with the 4-digit length of what follows: read all of it.
            while (count > 0 && (s.Length < 4 || (int.TryParse(s.Substring(0, 4), out num) && s.Length < num + 4)))
            {
                count = stream.Read(buffer, 0, 500);
                s += Encoding.ASCII.GetString(buffer, 0, count);
            }
            GetResponse().RawResponse = s;
            RaiseResponseReceived(GetResponse().RawResponse);
            // Closes the connection held in the field after handlers have run.
            tcpClient.Close();
        }

        public bool TestConnection()
        {
            try
            {
                // Opens a throwaway connection, leaving the fields used by Send untouched; an
                // unknown mode or any exception yields false.
                if (this.GetConnectionMode() == ConnectionMode.Ethernet)
                {
                    TcpClient client = new TcpClient(this.GetIpAddress(), this.GetTcpPort());
                    if (client.Connected)
                    {
                        client.Close();
                        return true;
                    }
                }
                else if (this.GetConnectionMode() == ConnectionMode.COMPort)
                {
                    SerialPort port = new SerialPort(this.GetPortName(), 19200);
                    port.Open();
                    if (port.IsOpen)
                    {
                        port.Close();
                        return true;
                    }
                }
                return false;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception: " + exception.Message);
                return false;
            }
        }

        // Delegate
        public delegate void ResponseHandler(string response);
    }
}
