/*
 * Sends a transaction request to a card terminal over a serial port or TCP and reports the outcome
 * as one text message through a multicast handler. Send picks the transport. Both paths build the
 * ASCII request with BuildMessage, gather reply text in _received, and use ParseResponse with
 * IsIncomplete to tell when a reply is whole. Transaction type 2 is a two-step exchange: a short
 * type-2 message goes first, and the full request follows only after a valid reply whose code is
 * not 99. That follow-up is sent synchronously on TCP and from the one-second timer on serial.
 */
using ValdaLor.Classes;
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace PosTerminalClient
{
    internal class PosTerminalConnection
    {
        private SerialPort _serialPort;
        private Socket _socket;
        /// <summary>
        /// Reply text for the current exchange; cleared before each reply is awaited and after the
        /// first reply of a serial type-2 exchange, appended by both transports and reparsed from
        /// the start each time.
        /// </summary>
        private string _received;
        private ResponseHandler _responseHandler;
        public string MerchantId { get; set; } = "";
        public string PortName { get; set; }
        public string IpAddress { get; set; }
        public int TcpPort { get; set; }
        public string Amount { get; set; }
        public string InvoiceNumber { get; set; } = "";
        public string TerminalNumber { get; set; } = "";
        public int Sequence { get; set; }
        public string Description { get; set; } = "";
        public string Reference { get; set; } = "";
        public string Payload { get; set; } = "";
        public int TransactionType { get; set; } = 1;
        /// <summary>
        /// Windows Forms timer, started only for serial type-2 exchanges; its ticks run on the
        /// thread that created it and need a message loop there.
        /// </summary>
        private Timer _timer = new Timer { Interval = 1000 };
        /// <summary>
        /// Written as two digits in the long request but appended unpadded in the short one.
        /// </summary>
        public int Channel { get; set; } = 1;
        public enum ConnectionKind
        {
            Com = 0,
            Tcpip = 1
        }

        public ConnectionKind Transport { get; set; }
        public string LastError { get; private set; }
        public delegate void ResponseHandler(string response);

        public PosTerminalConnection() => _timer.Tick += OnTimerTick;
        public void Send()
        {
            if (Transport == ConnectionKind.Tcpip)
            {
                SendOverTcp();
            }
            else
            {
                SendOverSerial();
            }
        }

        /// <summary>
        /// The SerialPort is built on the first call and reused afterwards, closed first so Open
        /// does not fail on a port still open; buffers and _received are cleared so old bytes are
        /// not taken for the reply.
        /// </summary>
        private void SendOverSerial()
        {
            try
            {
                if (_serialPort == null)
                {
                    _serialPort = new SerialPort(PortName, 115200, Parity.None, 8, StopBits.One);
                    _serialPort.DataReceived += OnSerialDataReceived;
                    _serialPort.RtsEnable = false;
                    _serialPort.DtrEnable = false;
                    _serialPort.ReadTimeout = 12000;
                }
                else
                {
                    try
                    {
                        _serialPort.Close();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                _serialPort.Open();
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();
                _received = "";
                var bytes = Encoding.ASCII.GetBytes(BuildMessage(TransactionType));
                _serialPort.Write(bytes, 0, bytes.Length);
                // For type 2 only the short message was written; the timer waits for its reply
                // before sending the full request.
                if (TransactionType == 2)
                {
                    _timer.Start();
                }
            }
            catch (Exception)
            {
                // Any failure while opening or writing ends the attempt with a fixed message and
                // closes the port if it was created.
                RaiseResponse("تراکنش ارتباط با دستگاه ناموفق بود");
                _serialPort?.Close();
            }
        }

        private void OnSerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // A reply can arrive over several events, so each one appends and reparses all text
            // gathered so far.
            _received += _serialPort.ReadExisting();
            var novinPosResponse = ParseResponse(_received);
            // The rest of the reply is still to come, or the timer waits for the first reply of type 2.
            if (IsIncomplete(novinPosResponse) || _timer.Enabled)
            {
                return;
            }

            // Text that cannot begin a reply is reported at once, with the message for whatever
            // response code was parsed, 0 if none.
            RaiseResponse(novinPosResponse.ResponseText);
            _serialPort.Close();
        }

        private void SendOverTcp()
        {
            try
            {
                // On the first call _socket is null; the resulting exception is swallowed by the
                // empty catch.
                if (_socket.Connected)
                {
                    _socket.Disconnect(true);
                    _socket.Close();
                }
            }
            catch
            {
                // ignored
            }

            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            var ipEndPoint = new IPEndPoint(IPAddress.Parse(IpAddress), TcpPort);
            try
            {
                if (_socket.Connected)
                {
                    _socket.Disconnect(false);
                }
                _socket.Connect(ipEndPoint);
            }
            catch (Exception)
            {
                RaiseResponse("دستگاه به سیستم متصل نیست");
                return;
            }

            // Type 1 is one request and one reply; a receive timeout surfaces as a SocketException
            // whose message is reported and shown. Any type other than 1 or 2 connects and
            // disconnects without sending or reporting.
            if (TransactionType == 1)
            {
                _socket.Blocking = true;
                _socket.SendTimeout = 1000;
                _socket.ReceiveTimeout = 20000;
                var bytes = Encoding.ASCII.GetBytes(BuildMessage(1));
                _socket.Send(bytes);
                try
                {
                    var novinPosResponse = ReceiveResponse();
                    RaiseResponse(novinPosResponse.ResponseText);
                }
                catch (SocketException ex)
                {
                    RaiseResponse(ex.Message);
                    MessageBox.Show(ex.Message);
                    _socket.Close();
                    return;
                }
            }
            else if (TransactionType == 2)
            {
                _socket.Blocking = true;
                _socket.SendTimeout = 5000;
                _socket.ReceiveTimeout = 20000;
                var bytes = Encoding.ASCII.GetBytes(BuildMessage(2));
                _socket.Send(bytes);
                // The full request is built now but sent only if the first reply parsed and its
                // code is not 99; otherwise the raw reply is shown and the connection dropped.
                bytes = Encoding.ASCII.GetBytes(BuildMessage(1));
                try
                {
                    var novinPosResponse = ReceiveResponse();
                    if (!novinPosResponse.Valid || novinPosResponse.ResponseCode == 99)
                    {
                        RaiseResponse(novinPosResponse.ResponseText);
                        MessageBox.Show(_received);
                        if (_socket.Connected)
                        {
                            _socket.Disconnect(false);
                            _socket.Close();
                        }

                        return;
                    }

                    _socket.Send(bytes);
                    novinPosResponse = ReceiveResponse();
                    RaiseResponse(novinPosResponse.ResponseText);
                }
                catch (SocketException ex)
                {
                    RaiseResponse(ex.Message);
                    _socket.Close();
                    return;
                }
            }

            if (_socket.Connected)
            {
                _socket.Disconnect(false);
                _socket.Close();
            }
        }

        // Receives until the reply is whole, or the terminal closes the connection.
        private NovinPosResponse ReceiveResponse()
        {
            var buffer = new byte[1024];
            _received = "";
            NovinPosResponse novinPosResponse;
            int numBytes;
            do
            {
                // Receive returns 0 when the terminal closes the connection, which ends the loop
                // with whatever parse result the text gives.
                numBytes = _socket.Receive(buffer);
                _received += Encoding.UTF8.GetString(buffer, 0, numBytes);
                novinPosResponse = ParseResponse(_received);
            }
            while (numBytes > 0 && IsIncomplete(novinPosResponse));

            return novinPosResponse;
        }

        // What has come so far is the start of a reply, and the reply is not whole yet.
        private bool IsIncomplete(NovinPosResponse response)
        {
            // Example: "" and "A00" are prefixes of the header, and "A000500" with a cut-off field
            // starts with it, so all wait for more; "XYZ" matches neither and counts as finished,
            // though invalid.
            return !response.Valid && (_received.StartsWith("A000500") || "A000500".StartsWith(_received));
        }

        /// <summary>
        /// Example: with TransactionType 1, Amount "15000", Sequence 0, Channel 1 and all other
        /// text empty, the long form is "A000100515000000000000C00000000000D00 01"; the short form
        /// with an empty Payload is "A0000B001".
        /// </summary>
        private string BuildMessage(int messageType)
        {
            if (messageType == 2)
            {
                if (Transport == ConnectionKind.Com)
                {
                    return "A00" + Payload.Length.ToString("00") + Payload + "B00" + Channel;
                }

                return "A00" + Payload.Length.ToString("00") + Payload + "B00" + Channel;
            }

            // The long form encodes the TransactionType property, not messageType, so the
            // follow-up built with 1 in a type-2 exchange carries 02. Padding never truncates:
            // 1000 or more characters give a four-digit prefix here, and 100 or more a three-digit
            // one in the short form.
            return "A00" + TransactionType.ToString("00") + Amount.Length.ToString("000") + Amount +
                   MerchantId.Length.ToString("000") + MerchantId + InvoiceNumber.Length.ToString("000") +
                   InvoiceNumber + TerminalNumber.Length.ToString("000") + TerminalNumber + "C" + Sequence.ToString("00") +
                   Description.Length.ToString("000") + Description + Reference.Length.ToString("000") + Reference +
                   Payload.Length.ToString("000") + Payload + "D00 " + Channel.ToString("00");
        }

        /// <summary>
        /// Reads the 7-character header, then eight fields each led by a two-digit length: terminal
        /// id, STAN, RNN, batch, response type, response code, PAN, time; text after the last field
        /// is ignored.
        /// </summary>
        private NovinPosResponse ParseResponse(string text)
        {
            var startIndex = 0;
            var novinPosResponse = default(NovinPosResponse);
            // Text too short, or a length that is not a number, throws inside the try and leaves
            // Valid false, keeping the fields read before the failure.
            try
            {
                if (text.Substring(0, 7) != "A000500")
                {
                    novinPosResponse.Valid = false;
                    return novinPosResponse;
                }

                startIndex = 7;
                var num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.TerminalId = text.Substring(startIndex, num);
                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.Stan = text.Substring(startIndex, num);
                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.Rnn = text.Substring(startIndex, num);
                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.BatchNumber = text.Substring(startIndex, num);
                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                // A zero length leaves the field at 0; for example "00" here then "0201" for the
                // code gives ResponseType 0 and ResponseCode 1.
                if (num > 0)
                {
                    novinPosResponse.ResponseType = int.Parse(text.Substring(startIndex, num));
                }

                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                if (num > 0)
                {
                    novinPosResponse.ResponseCode = int.Parse(text.Substring(startIndex, num));
                }

                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.Pan = text.Substring(startIndex, num);
                startIndex += num;
                num = ushort.Parse(text.Substring(startIndex, 2));
                startIndex += 2;
                novinPosResponse.Time = text.Substring(startIndex, num);
                startIndex += num;
                novinPosResponse.Valid = true;
            }
            catch
            {
                novinPosResponse.Valid = false;
            }

            return novinPosResponse;
        }

        /// <summary>
        /// With no handler registered the message is dropped; otherwise handlers run on the
        /// caller's thread for TCP, the serial port's secondary thread for DataReceived, and the
        /// timer's thread for a tick.
        /// </summary>
        private void RaiseResponse(string response)
        {
            if (_responseHandler == null)
            {
                return;
            }

            _responseHandler(response);
        }

        /// <summary>
        /// Polls each second for the first reply of a serial type-2 exchange and keeps ticking
        /// until it parses. Code 99 ends the exchange; otherwise the full request is written, and
        /// with the timer off DataReceived reports the next reply.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            var novinPosResponse = ParseResponse(_received);
            if (!novinPosResponse.Valid)
            {
                return;
            }

            _timer.Stop();
            _received = "";
            if (novinPosResponse.ResponseCode == 99)
            {
                RaiseResponse(novinPosResponse.ResponseText);
                _serialPort.Close();
                return;
            }

            var bytes = Encoding.ASCII.GetBytes(BuildMessage(1));
            _serialPort.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Combines with the list last read and stores it only if the field still holds that list,
        /// retrying otherwise so a concurrent change is not lost; adding a handler twice makes it
        /// run twice.
        /// </summary>
        public void AddResponseHandler(ResponseHandler handler)
        {
            var current = _responseHandler;
            ResponseHandler previous;
            do
            {
                previous = current;
                var value = (ResponseHandler)Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ResponseHandler>(ref _responseHandler, value, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Same retry loop; Delegate.Remove drops the last matching entry, changes nothing when the
        /// handler is absent, and yields null when the last one goes, so RaiseResponse then does
        /// nothing.
        /// </summary>
        public void RemoveResponseHandler(ResponseHandler handler)
        {
            var current = _responseHandler;
            ResponseHandler previous;
            do
            {
                previous = current;
                var value = (ResponseHandler)Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ResponseHandler>(ref _responseHandler, value, previous);
            }
            while (!ReferenceEquals(current, previous));
        }
    }
}
