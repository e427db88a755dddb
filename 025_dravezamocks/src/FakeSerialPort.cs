/*
 * Simulates a serial port for tests, using a single byte array, Buffer, that holds whatever was
 * last written. Write stores outgoing bytes and WriteAnswer stores a device reply; each one
 * replaces the previous contents. Read and ReadByte then consume bytes from the front. Open,
 * Close, Read and Write raise their own events synchronously, while WriteAnswer raises
 * DataReceived on a thread-pool task.
 */
using System;
using System.IO.Ports;
using System.Threading.Tasks;
using draveza.toolkit.Devices;

namespace draveza.mocks
{
    public class FakeSerialPort : ISerialPort
    {

        public bool CDHolding { get; set; }

        public string PortName { get; set; }

        public bool IsOpen {get;set;}

        /// <summary>
        /// Reports the buffered bytes that have not been read yet.
        /// </summary>
        public int BytesToRead {
            get
            {
                if(Buffer == null)
                {
                    return 0;
                }
                return Buffer.Length;
            } 
        }

        /// <summary>
        /// The property is settable directly, so a test can preload bytes to read; null and empty
        /// both count as nothing available.
        /// </summary>
        public byte[] Buffer {get;set;}

        public delegate void FakeSerialDataRead(object sender);

        public delegate void FakeSerialDataWritten(object sender);
        public delegate void FakeSerialOpen(object sender);

        public delegate void FakeSerialClose(object sender);

        public event SerialDataReceivedEventHandler DataReceived;
        public event FakeSerialDataRead DataRead;
        public event FakeSerialDataWritten DataWritten;
        public event FakeSerialOpen Opened;
        public event FakeSerialClose Closed;



        public int BaudRate {get;set;}

        public Parity Parity {get;set;}

        public StopBits StopBits {get;set;}

        public int DataBits {get;set;}

        public bool RtsEnable {get;set;}

        public bool DtrEnable {get;set;}

        public int ReadBufferSize {get;set;}

        public int WriteBufferSize {get;set;}

        public int ReadTimeout {get;set;}

        public int WriteTimeout {get;set;}

        public Handshake Handshake {get;set;}

        private bool disposedValue;
        public int ReadByte()
        {
            var tmpBuffer = new byte[1];
            Read(tmpBuffer, 0, 1);
            // When Buffer is empty or null, nothing is copied, so the result is 0, the array's
            // default value.
            return tmpBuffer[0];
        }

        public void Open()
        {
            IsOpen = true;
            Opened?.Invoke(this);
        }

        public void Close()
        {
            IsOpen = false;
            Closed?.Invoke(this);
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            if(Buffer != null)
            {
                // Copies from the start of Buffer and removes the copied bytes. With 5 buffered
                // bytes, Read(b, 0, 3) copies the first 3, returns 3, and BytesToRead becomes 2.
                read = Math.Min(Buffer.Length, count);
                Array.Copy(Buffer, 0, buffer, offset, read);
                var rest = new byte[Buffer.Length - read];
                Array.Copy(Buffer, read, rest, 0, rest.Length);
                Buffer = rest;
            }
            // DataRead fires on every call, including one that read nothing.
            DataRead?.Invoke(this);
            return read;
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            WriteToBuffer(buffer, offset, count);
            DataWritten?.Invoke(this);
        }

        public void WriteAnswer(byte[] buffer, int offset, int count)
        {
            WriteToBuffer(buffer, offset, count);
            // DataReceived is raised only when the answer held at least one byte, and its event
            // arguments are null.
            if(BytesToRead > 0)
            {
                InvokeDataReceived(null);
            }
            
        }

        public void InvokeDataReceived(SerialDataReceivedEventArgs e)
        {
            // The handler runs on a thread-pool task, so this method returns before listeners
            // finish, and any exception they throw stays in the unobserved task.
            Task.Run(() => DataReceived?.Invoke(this,e));
        }

        private void WriteToBuffer(byte[] buffer, int offset, int count)
        {
            // The new bytes replace the buffer rather than being appended to it, so unread bytes
            // are discarded. Writing 3 bytes at offset 2 from a 10-byte array stores elements 2 to
            // 4 as the new 3-byte Buffer.
            Buffer = new byte[count];
            Array.Copy(buffer, offset, Buffer, 0, count);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Disposal only records the flag; the port's state, buffer and event subscribers
                // are left as they are.
                disposedValue = true;
            }
        }


        public void Dispose()
        {
            // Ne changez pas ce code. Placez le code de nettoyage dans la méthode 'Dispose(bool disposing)'
            Dispose(true);
            GC.SuppressFinalize(this);
        }
   }
}
