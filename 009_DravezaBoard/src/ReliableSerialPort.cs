/*
 * Reads a serial port by keeping one asynchronous BeginRead pending on BaseStream, rather than
 * using the base class's DataReceived event. Each completed read is copied into an array of
 * exactly the bytes returned and raised through ComDataReceived, and then the next read is
 * started. Open clears _isClosing and starts this loop. Close sets the flag, waits on _arClosing
 * for the pending read's callback to see it, and closes the base port.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace Draveza.Board
{
    class ReliableSerialPort : SerialPort
    {
        public delegate void DataReceivedEventHandler(byte[] data);
        public event DataReceivedEventHandler ComDataReceived;

        /// <summary>
        /// Read by the read callback on its own thread. Once the flag is true, the callback stops
        /// re-arming the read.
        /// </summary>
        private bool _isClosing;

        /// <summary>
        /// Set by the read callback when it finds _isClosing true, so Close knows the loop has
        /// ended.
        /// </summary>
        private AutoResetEvent _arClosing = new AutoResetEvent(false);

        public ReliableSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base()
        {
            //initialize the base class
            this.PortName = portName;
            this.BaudRate = baudRate;
            this.DataBits = dataBits;
            this.Parity = parity;
            this.StopBits = stopBits;
            this.Handshake = Handshake.None;
            this.DtrEnable = true;
            this.NewLine = Environment.NewLine;
            this.ReceivedBytesThreshold = 1024;
        }

        new public void Open()
        {
            // Cleared before opening so the first callback keeps reading after a previous Close.
            _isClosing = false;
            base.Open();
            ContinuousRead();
        }

        new public void Close()
        {
            _isClosing = true;
            // Waits up to 2000 ms for a callback to notice the flag. A callback only runs when a
            // read completes, so on an idle line this wait can time out.
            _arClosing.WaitOne(2000);

            // Closing the base port ends the pending read, and its callback then signals the
            // second wait.
            base.Close();

            _arClosing.WaitOne(2000);
            // Reset so that a leftover signal cannot satisfy the waits of a later Close
            // immediately.
            _arClosing.Reset();
        }

        void ContinuousRead()
        {
            try
            {
                // One buffer serves every read. The next read starts only after the received bytes
                // have been copied out of it.
                byte[] buffer = new byte[4096];
                // Declared before it is assigned so the callback can call itself to start the next
                // read.
                Action kickoffRead = null;

                kickoffRead = delegate ()
                {
                    BaseStream.BeginRead(buffer, 0, buffer.Length, delegate (IAsyncResult ar)
                    {
                        try {
                            if (_isClosing)
                            {
                                _arClosing.Set();
                                return;
                            }

                            // Copies exactly the count EndRead reports. For example, 5 bytes give
                            // a 5-byte array, and the rest of the 4096-byte buffer is ignored.
                            int actualLength = BaseStream.EndRead(ar);
                            byte[] received = new byte[actualLength];

                            Buffer.BlockCopy(buffer, 0, received, 0, actualLength);

                            // Subscribers run on the callback thread before the next read is
                            // started, so the parsing in DravezaBoardProtocol delays further
                            // reads.
                            OnDataReceived(received);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"OptimizedSerialPort exception ! {ex}");
                        }

                        try
                        {
                            // The read is re-armed even after an exception above. Only the closing
                            // flag ends the loop.
                            kickoffRead?.Invoke();
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"OptimizedSerialPort exception ! {ex}");
                        }

                    }, null);
                };

                kickoffRead?.Invoke();
            }
            catch (Exception) { }
        }

        protected virtual void OnDataReceived(byte[] data)
        {
            ComDataReceived?.Invoke(data);
        }

    }

}
