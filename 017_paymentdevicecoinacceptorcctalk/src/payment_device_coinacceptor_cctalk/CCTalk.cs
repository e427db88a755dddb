using System;
using payment_device_nayaxmarshall;
using System.Text;
using System.Threading;
using Elvotor.Util;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// Simple driver for CCTalk devices.
    /// </summary>
    class CCTalk {

        /// <summary>
        /// Name used for log functions.
        /// </summary>
        private const string ModuleName = "CCTalk";

        /// <summary>
        /// Error codes returned by functions.
        /// </summary>
        public enum eErrorCode {
            Ok = 0,                 // Ok
            OpenPort,               // Serial port not opened
            BadParam,               // Bad parameters in function call
            Emit,                   // Failed to send data on serial link
            LoopbackTimeout,        // Timeout waiting loopback
            LoopbackData,           // Bad loopback data
            DataTimeout,            // Timeout waiting reply
            TooMuchData,            // Too much data in recv buffer
            BadCRC,                 // Bad CRC in received data
            BadAdress,              // Bad adress in received data
        }

        /// <summary>
        /// Core commands
        /// http://www.libelium.com/wp-content/uploads/2015/02/cctalk-serial-communication-protocol.pdf
        /// </summary>
        private enum CoreCommands {
            Reset = 1,                  // Reset device.
            ProductCode = 244,          // Returns the product code as ASCII text.
            CategoryId = 245,           // Returns the category ID as ASCII text.
            VendorId = 246,             // Returns the vendor ID as ASCII text.
            SimplePoll = 254,           // Simple poll.
        }

        /// <summary>
        /// Timeout for receive loopback data.
        /// </summary>
        private const uint LoopbackTimeout = 200;

        /// <summary>
        /// Timeout for receive when only one buffer awaited
        /// </summary>
        private const uint TimeoutDataOnce = 200;

        /// <summary>
        /// Timeout for receive when mutiple buffers awaited
        /// </summary>
        private const uint TimeoutDataEach = 10;

        private Rs232Itf m_rs232;
        private byte m_deviceAddr;
        private byte m_controllerAddr;
        private uint m_timeoutCmdMs;

        // Mutex to protect SendCommand as some CCTalk devices do not
        // support parallel calls.
        private Mutex m_mutex;


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="rs232">RS232 interfce</param>
        /// <param name="deviceAddr">CCTalk slave address for the device</param> 
        public CCTalk(Rs232Itf rs232, byte deviceAddr)
        {
            // The host always uses address 1 as its own ccTalk address and waits 250 ms for each
            // reply. Replies are checked against this address.
            m_mutex = new Mutex();
            m_rs232 = rs232;
            m_deviceAddr = deviceAddr;
            m_controllerAddr = 1;
            m_timeoutCmdMs = 250;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~CCTalk()
        {
            // Releases the mutex handle when the object is collected.
            if (m_mutex != null)
            {
                m_mutex.Dispose();
                m_mutex = null;
            }
        }

        /// <summary>
        /// Perform CCTalk Reset (device command 1).
        /// </summary>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode Reset()
        {

            byte[] optionalResponse;
            return SendCommand((byte)CoreCommands.Reset, null, out optionalResponse);

        }

        /// <summary>
        /// Perform CCTalk Simple Poll (device command 254).
        /// </summary>
        /// <remarks>
        /// Command for testing the state of the device
        /// No response data is returned by this command.
        /// </remarks>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode SimplePoll()
        {

            byte[] optionalResponse;
            return SendCommand((byte)CoreCommands.SimplePoll, null, out optionalResponse);

        }

        /// <summary>
        /// Perform CCTalk Get Product Code (device command 244).
        /// </summary>
        /// <param name="productCode">Product code returned by device</param>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode GetProductCode(out string productCode)
        {

            productCode = null;
            byte[] optionalResponse;
            eErrorCode coderet = SendCommand((byte)CoreCommands.ProductCode, null, out optionalResponse);
            if (coderet == eErrorCode.Ok)
            {
                productCode = Encoding.ASCII.GetString(optionalResponse ?? new byte[0]);
            }
            return coderet;

        }

        /// <summary>
        /// Perform CCTalk Get Category ID (device command 245).
        /// </summary>
        /// <param name="categoryId">Category ID returned by device</param>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode GetCategoryId(out string categoryId)
        {

            categoryId = null;
            byte[] optionalResponse;
            eErrorCode coderet = SendCommand((byte)CoreCommands.CategoryId, null, out optionalResponse);
            if (coderet == eErrorCode.Ok)
            {
                categoryId = Encoding.ASCII.GetString(optionalResponse ?? new byte[0]);
            }
            return coderet;

        }

        /// <summary>
        /// Perform CCTalk Get Vendor ID (device command 246).
        /// </summary>
        /// <param name="vendorId">Vendor ID returned by device</param>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode GetVendorId(out string vendorId)
        {

            vendorId = null;
            byte[] optionalResponse;
            eErrorCode coderet = SendCommand((byte)CoreCommands.VendorId, null, out optionalResponse);
            if (coderet == eErrorCode.Ok)
            {
                vendorId = Encoding.ASCII.GetString(optionalResponse ?? new byte[0]);
            }
            return coderet;

        }

        /// <summary>
        /// Perform generic CCTalk command.
        /// </summary>
        /// <param name="cctalkCmd">CCTalk command</param>
        /// <param name="optionalData">Optional data for command</param>
        /// <param name="optionalResponse">Optional data returned by device</param>
        /// <returns>Error code</returns>
        public CCTalk.eErrorCode SendCommand(byte cctalkCmd, byte[] optionalData, out byte[] optionalResponse)
        {

            optionalResponse = null;
            // Only one exchange runs at a time. A second caller blocks until the first gets its
            // reply or error. WaitOne and ReleaseMutex must run on the same thread, because a
            // Mutex is owned by the thread that acquired it.
            m_mutex.WaitOne();
            eErrorCode coderet = SendCommand(m_rs232, m_deviceAddr, m_controllerAddr, cctalkCmd, optionalData, out optionalResponse, m_timeoutCmdMs);
            m_mutex.ReleaseMutex();
            return coderet;

        }

        /// <summary>
        /// Perform CCTalk command, static version
        /// </summary>
        /// <param name="rs232">RS232 interfce</param>
        /// <param name="deviceAddr">Device address</param>
        /// <param name="controllerAddr">Controller address</param>
        /// <param name="cctalkCmd">CCTalk command</param>
        /// <param name="optionalData">Optional data for command</param>
        /// <param name="optionalResponse">Optional data returned by device</param>
        /// <param name="timeoutMs">Timeout for reply</param>
        /// <returns>Error code</returns>
        private static CCTalk.eErrorCode SendCommand(Rs232Itf rs232, byte deviceAddr, byte controllerAddr, 
            byte cctalkCmd, byte[] optionalData, out byte[] optionalResponse, uint timeoutMs)
        {

            optionalResponse = null;

            // Frame layout: destination address, data length, source address, command, data bytes,
            // checksum. The length byte counts data only, so a Reset is 4 bytes plus the checksum.
            byte remainingLen = 0;
            if (optionalData != null)
            {
                // With the 250-byte cap, the 4 header bytes bring the frame to at most 254 bytes.
                // That is within the 255 the raw sender accepts before it appends the checksum.
                if (optionalData.Length > 250)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand ERROR too much data " + optionalData.Length.ToString());
                    return eErrorCode.TooMuchData;
                }
                remainingLen = (byte)optionalData.Length;
            }
            byte[] emitBuffer = new byte[4+remainingLen];
            emitBuffer[0] = deviceAddr;
            emitBuffer[1] = remainingLen;
            emitBuffer[2] = controllerAddr;
            emitBuffer[3] = cctalkCmd;
            if (optionalData != null)
            {
                Array.Copy(optionalData, 0, emitBuffer, 4, remainingLen);
            }
            byte[] recvBuffer;
            eErrorCode err = SendCommand(rs232, emitBuffer, 0, emitBuffer.Length, out recvBuffer, timeoutMs);

            if (err != eErrorCode.Ok) {
                return err;
            }

            // The reply is addressed back to the host, so its destination byte must be the
            // controller address. Any other value fails the exchange with BadAdress.
            if (recvBuffer[0] != controllerAddr) {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand ERROR bad address byte. Read 0x" + recvBuffer[0].ToString("X")
                                  + ", expected "+ controllerAddr.ToString("X"));
                return eErrorCode.BadAdress;
            }

            // Reply data starts after the 4 header bytes. With no data, optionalResponse stays
            // null even on Ok, so callers must handle null on success.
            remainingLen = recvBuffer[1];
            if (remainingLen > 0) {
                optionalResponse = new byte[remainingLen];
                Array.Copy(recvBuffer, 4, optionalResponse, 0, remainingLen);
            }

            return eErrorCode.Ok;
        }

        /// <summary>
        /// Perform raw CCTalk command.
        /// </summary>
        /// <param name="rs232">RS232 interfce</param>
        /// <param name="emitBuffer">Buffer to emit</param>
        /// <param name="offset">Offset of the buffer to emit</param>
        /// <param name="length">Length of the (non CRC) buffer to emit</param>
        /// <param name="recvBuffer">Received buffer</param>
        /// <param name="timeoutMs">Timeout for reply</param>
        /// <returns>Error code</returns>
        private static eErrorCode SendCommand(Rs232Itf rs232, byte[] emitBuffer, int offset, int length, 
            out byte[] recvBuffer, uint timeoutMs)
        {

            recvBuffer = null;
            if (rs232 == null)
            {
                return eErrorCode.OpenPort;
            }
            if (emitBuffer == null)
            {
                return eErrorCode.BadParam;
            }
            if (offset > emitBuffer.Length)
            {
                return eErrorCode.BadParam;
            }
            if (offset + length > emitBuffer.Length)
            {
                return eErrorCode.BadParam;
            }
            if (length > 255)
            {
                return eErrorCode.BadParam;
            }

            // Add checksum
            byte[] emitBufferCrc = new byte[length+1];
            Array.Copy(emitBuffer, offset, emitBufferCrc, 0, length);
            // The checksum covers the copied frame and is appended after it, so the emitted length
            // is one more than the given length.
            emitBufferCrc[length] = ComputeCRC(emitBufferCrc, 0, length);
            length++;

            // Emit and wait for loopback
            eErrorCode err = writeData(rs232, emitBufferCrc, 0, length);
            if (err != eErrorCode.Ok)
            {
                return err;
            }


            // Read data (with timeout), blocking until buffer length is read 
            byte[] recvBufferCrc = new byte[255+1];
            // recvLength goes in as the buffer capacity and comes back as the actual frame length,
            // 5 plus the data length.
            int recvLength = recvBufferCrc.Length;
            err = readData(rs232, recvBufferCrc, 0, ref recvLength, timeoutMs);
            if (err != eErrorCode.Ok)
            {
                return err;
            }
            byte remainingLen = recvBufferCrc[1];

            // The checksum sits right after the data, at index 4 + data length. With 3 data bytes
            // it is at index 7 of an 8-byte frame.
            byte recvCRC = recvBufferCrc[4 + remainingLen];
            // Comparing the recomputed checksum is the same as checking that all bytes of the
            // frame, checksum included, add up to zero modulo 256.
            byte computeCRC = ComputeCRC(recvBufferCrc, 0, remainingLen + 4);
            if (recvCRC != computeCRC)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand ERROR received CRC mismatch, read 0x"
                                  + recvCRC.ToString("X") + ", expected 0x" + computeCRC.ToString("X"));
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendCommand ERROR raw data "
                                  + LogFile.BufferToString(recvBufferCrc, 0, recvLength));
                return eErrorCode.BadCRC;
            }

            // Copy added checksum
            recvBuffer = new byte[recvLength];
            // Only the received frame length is kept, checksum included.
            Array.Copy(recvBufferCrc, recvBuffer, recvLength);

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendCommand DEBUG received "
                              + LogFile.BufferToString(recvBufferCrc, 0, recvLength));

            return eErrorCode.Ok;

        }

        /// <summary>
        /// Perform a write of data to interface.
        /// </summary>
        /// <remarks>
        /// This functions blocks until loopback data on receive.
        /// </remarks>
        /// <param name="rs232">RS232 interfce</param>
        /// <param name="emitBuf">Buffer to send</param>
        /// <param name="offset">Offset of the buffer to emit</param>
        /// <param name="length">Length of the buffer to send</param>
        /// <returns>Error code</returns>
        private static eErrorCode writeData(Rs232Itf rs232, byte[] emitBuf, int offset, int length)
        {

            // 256 bytes holds the largest frame this class emits, which is 255 bytes. The receive
            // side is flushed before sending, so the echo and the reply that follow start at this
            // frame.
            byte[] recvBuf = new byte[256];

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "writeData() DEBUG Send command:"
                              + LogFile.BufferToString(emitBuf, offset, length));

            // Flush all previous received stuff
            rs232.Flush();

            // Emit
            int send = rs232.WriteData(emitBuf, offset, length);
            if (send != length)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "writeData() ERROR failed to write " + length.ToString()
                                  + " bytes, written " + send.ToString() + " - port disconnected ? ");
                return eErrorCode.Emit;
            }

            // Read loopback data
            bool recvOk = rs232.ReadData(recvBuf, 0, length, LoopbackTimeout);
            // Every byte sent comes back on the receive side, so exactly the emitted length is
            // read back before the reply. The echo must match byte for byte, otherwise the
            // exchange fails with LoopbackData.
            if (!recvOk)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "writeData ERROR timeout waiting loopback");
                return eErrorCode.LoopbackTimeout;
            }
            if (!CompareArrays(emitBuf, offset, length, recvBuf, 0, length))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "writeData ERROR sent "
                                  + LogFile.BufferToString(emitBuf, offset, length) + ", received " + LogFile.BufferToString(recvBuf, 0, length));
                return eErrorCode.LoopbackData;
            }

            return eErrorCode.Ok;

        }

        /// <summary>
        /// Perform a read from interface.
        /// </summary>
        /// <remarks>
        /// This functions blocks until having read the wanted
        /// length or an error happens.
        /// </remarks>
        /// <param name="rs232">RS232 interfce</param>
        /// <param name="recvBuf">Receive buffer</param>
        /// <param name="offset">Start of the buffer</param>
        /// <param name="length">Wanted length to receive</param>
        /// <param name="timeoutMs">Timeout in milliseconds</param>
        /// <returns>Error code</returns>
        private static eErrorCode readData(Rs232Itf rs232, byte[] recvBuf, int offset, ref int length, uint timeoutMs)
        {

            // Read 5 bytes (address, length, controler address, command, CRC)
            bool recvOk = rs232.ReadData(recvBuf, offset, 5, timeoutMs);
            // The first 5 bytes are the four header bytes plus either the first data byte or, when
            // there is no data, the checksum. That is why the remaining remainingLen bytes are
            // read at offset 5.
            if (!recvOk)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "readData ERROR timeout waiting reply");
                return eErrorCode.DataTimeout;
            }

            // Read additional data
            byte remainingLen = recvBuf[offset + 1];
            // Rejecting 250 and above keeps 5 + remainingLen within the 256-byte receive buffer.
            if (remainingLen >= 250)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "readData() Too much data: " + remainingLen.ToString() + " bytes");
                return eErrorCode.TooMuchData;
            }
            if (remainingLen > 0)
            {
                // The timeout grows with the awaited size: 10 data bytes allow 200 + 10 × 10 = 300
                // ms.
                recvOk = rs232.ReadData(recvBuf, offset + 5, remainingLen, TimeoutDataOnce + remainingLen * TimeoutDataEach);
                if (!recvOk)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "readData ERROR timeout waiting data");
                    return eErrorCode.DataTimeout;
                }
            }

            length = 5 + remainingLen;

            return eErrorCode.Ok;

        }

        /// <summary>
        /// Compute CCTalk checksum.
        /// </summary>
        /// <param name="buffer">Buffer to compute</param>
        /// <param name="offset">Offset of the buffer</param>
        /// <param name="length">Length of the buffer</param>
        /// <returns>Computed CRC</returns>
        private static byte ComputeCRC(byte[] buffer, int offset, int length)
        {
            // 8-bit checksum: the value that brings the byte sum to zero modulo 256. The byte
            // addition wraps, so for bytes 2, 0, 1, 254 the sum is 1 and the checksum is 255.
            int ii;
            byte crc = 0;

            for (ii = 0; ii < length; ii++)
            {
                crc += buffer[offset + ii];
            }

            // A zero sum needs a zero checksum to keep the total at zero.
            if (crc == 0)
            {
                return 0;
            }

            return (byte)(256 - crc);
        }

        /// <summary>
        /// Compare array
        /// </summary>
        /// <param name="buffer1">Buffer 1</param>
        /// <param name="offset1">Offset of buffer 1</param>
        /// <param name="length1">Length of buffer 1</param>
        /// <param name="buffer2">Buffer 2</param>
        /// <param name="offset2">Offset of buffer 2</param>
        /// <param name="length2">Length of buffer 2</param>
        /// <returns>true if buffer are equal</returns>
        private static bool CompareArrays(byte[] buffer1, int offset1, int length1, byte[] buffer2, int offset2, int length2)
        {
            // Two null arrays count as equal regardless of the lengths. A single null array with a
            // non-zero length throws in the loop and returns false.
            if (buffer1 == null && buffer2 == null) {
                return true;
            }
            if (length1 != length2)
            {
                return false;
            }
            if (length1 == length2 && length1 == 0)
            {
                return true;
            }

            // An index outside either buffer ends up in the catch and yields false instead of an
            // exception.
            try
            {
                for (int ii = 0; ii < length1; ii++)
                {
                    if (buffer1[offset1 + ii] != buffer2[offset2 + ii])
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CompareArrays ERROR failed with exception " + ex.Message);
                return false;
            }
            return true;

        }

    }
}
