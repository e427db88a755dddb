/*
 * Wraps a SerialPort for byte-level reads and writes with timeouts. Open creates and configures
 * the port on first use and opens it. The port's DataReceived event sets an AutoResetEvent that
 * WaitData blocks on until enough bytes are buffered, and ReadData then copies them out. A write
 * that throws closes and drops the port. After that, writes return 0, GetStatus reports
 * ERR_OPEN_PORT, and ReadData sleeps out its timeout until Open is called again.
 */
using System;
using System.IO.Ports;
using System.Threading;

using Elvotor.Util;


namespace payment_device_nayaxmarshall
{
    class Rs232Itf
    {
        private const string ModuleName = "Rs232";

        public enum Rs232ErrorCode
    	{
            OK                  = 0,
            ERR_OPEN_PORT       = 0x100,
            ERR_TIMEOUT         = 0x101
        }

        private SerialPort mPort;

        private AutoResetEvent DataReceivedEvent;

        public Rs232Itf()
        {       
        }

        /// <summary>
        /// Finalizer closes the port if the owner did not.
        /// </summary>
        ~Rs232Itf()
    	{
			Close();
    	}

        /// <summary>
        /// Can be called again. An existing port is kept and only reopened if it is closed, and a
        /// dropped port is rebuilt. Settings are applied only when the port is created, so later
        /// calls with other values do not change them. Open failures are logged and returned as
        /// ERR_OPEN_PORT.
        /// </summary>
        public Rs232ErrorCode Open(string portName, int baudrate, Parity parity, int databits, StopBits stopbits)
    	{
            if (mPort == null)
            {
                DataReceivedEvent = new AutoResetEvent(false);

                mPort = new SerialPort();
                mPort.BaudRate = baudrate;
                mPort.Parity = parity;
                mPort.DataBits = databits;
                mPort.StopBits = stopbits;
                mPort.PortName = portName;
                // Raises DataReceived as soon as one byte is buffered, so even a one-byte answer
                // wakes the waiter.
                mPort.ReceivedBytesThreshold = 1;

                mPort.DataReceived += mPort_DataReceived;
            }

            if (!mPort.IsOpen)
            {
                try
                {
                    mPort.Open();
                }
                catch( Exception e )
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Erreur ouverture port com: " + e.ToString());
                    return Rs232ErrorCode.ERR_OPEN_PORT;
                }
            }

	    	return Rs232ErrorCode.OK;
    	}

        /// <summary>
        /// Runs on the serial port's event thread and only signals; the bytes stay buffered for
        /// ReadData.
        /// </summary>
        void mPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (DataReceivedEvent != null)
            {
                DataReceivedEvent.Set();
            }
        }

        public void Close()
    	{
            if (mPort != null)
            {
                mPort.Close();
                mPort.Dispose();
                mPort = null;
            }

            if (DataReceivedEvent != null)
            {
                DataReceivedEvent.Dispose();
                DataReceivedEvent = null;
            }
        }

        /// <summary>
        /// Reports only whether a port object exists and is open.
        /// </summary>
        public Rs232ErrorCode GetStatus()
        {
            if (mPort == null)
            {
                return Rs232ErrorCode.ERR_OPEN_PORT;
            }

            if (!mPort.IsOpen)
            {
                return Rs232ErrorCode.ERR_OPEN_PORT;
            }

            return Rs232ErrorCode.OK;
        }

        /// <summary>
        /// Returns the requested length on success, and 0 when there is no port or the write
        /// throws. A throw also drops the port, so GetStatus then reports ERR_OPEN_PORT.
        /// </summary>
        public int WriteData(byte[] emitBuf, int offset, int length)
        {
            if (mPort == null)
            {
            	return 0;
            }

            try
            {
                mPort.Write(emitBuf, offset, length);
                return length;

            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,"WriteData() ERROR failed with exception " + e.Message );
                try
                {
                    mPort.Close();
                    mPort.Dispose();
                    mPort = null;

                }
                catch
                {
                }

                return 0;
            }
        }

        /// <summary>
        /// Single-byte form with the same failure handling, returning 1 or 0.
        /// </summary>
        public int WriteData(byte dataByte)
        {
            if (mPort == null)
            {
                return (0);
            }

            try
            {
                byte[] emitBuffer = new byte[1];
                emitBuffer[0] = dataByte;

                mPort.Write(emitBuffer, 0, 1);
                return 1;

            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,"WriteData() ERROR failed with exception " + e.Message);
                try
                {
                    mPort.Close();
                    mPort.Dispose();
                    mPort = null;

                }
                catch
                {
                }

                return 0;
            }
        }

        // Attend la reception de nbBytesToRead données sur le port serial
        // Le timeout est en millisecondes
        public bool WaitData(int nbBytesToRead, uint TimeoutMs)
        {
            // The deadline is fixed before the checks, and the remaining time is recomputed on
            // each pass so that several wake-ups share one overall timeout. For example, when
            // waiting for 4 bytes with 100 ms, two bytes arriving at 30 ms leave a next wait of
            // about 70 ms.
            long timeoutTick = System.Environment.TickCount64 + TimeoutMs;
            bool status = false;

            if (mPort == null)
            {
            	return false;
            }

            if (mPort.IsOpen == false)
            {
            	return false;
            }

            // attente reception data pendant le timeout
            // la boucle while evite de sauter le début du buffer quand plusieurs octets vont arriver 
            while (mPort.BytesToRead < nbBytesToRead && System.Environment.TickCount64 <= timeoutTick)
            {
                TimeoutMs = (uint)(timeoutTick - System.Environment.TickCount64);
                if (!DataReceivedEvent.WaitOne((int)TimeoutMs))
                {
                    break;
                }
            }

            // The result depends only on the buffered count, so bytes that arrive just as the wait
            // ends still count.
            if (mPort.BytesToRead >= nbBytesToRead)
            {
                status = true;
            }
            return status;
        }

        // Lit des données dans le port serial (attend la reception des données)
        // le timeout est en millisecondes.
        public bool ReadData(byte[] recvBuf, int offset, int nbBytesToRead, uint TimeoutMs)
        {
            bool status = false;

            try
            {
                if (mPort == null || !mPort.IsOpen)
                {
                    // No open port (open failed, or dropped after a write error): wait like a
                    // silent line, so that a reader loop does not spin.
                    Thread.Sleep((int)TimeoutMs);
                    return false;
                }

                if (WaitData(nbBytesToRead, TimeoutMs) == true)
                {
                    // Reached only when at least nbBytesToRead bytes are buffered.
                    mPort.Read(recvBuf, offset, nbBytesToRead);
                    status = true;
                }
            }
            catch (Exception e)
            {
                // WriteData, on another thread, may drop the port during the wait.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadData() ERROR failed with exception " + e.Message);
            }

            return status;
        }

        // Efface les derniers octets mis dans le buffer de reception
        //
        public void Flush()
        {
            if (mPort == null)
            {
                return;
            }

            // Discards bytes that were received but not yet read.
            mPort.DiscardInBuffer();
        }

    }
}
