using Elvotor.Util;
using System;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Text;
using System.Runtime.InteropServices;
using Timer = System.Timers.Timer;

namespace payment_device_vellemex
{
    /// <summary>
    /// Frames each message as a 4-byte big-endian length followed by that many UTF-8 bytes.
    /// Incoming bytes collect in m_recvBuffer until a whole frame is present. A partial frame is
    /// dropped if no more data arrives within RECV_TIMEOUT_MS.
    /// </summary>
    class CTcpClientComm : IDisposable
    {
        private const string ModuleName = "CTcpClientComm";
        private const UInt32 RECV_BUFFER_SIZE = 4096;
        /// <summary>
        /// Each new partial chunk restarts this deadline, so a slow frame survives as long as every
        /// gap stays under 2 s.
        /// </summary>
        private const UInt32 RECV_TIMEOUT_MS = 2000; /* deadline waiting for more data on partial response */

        public delegate void MessageReceivedHandler(String message);
        public event MessageReceivedHandler MessageReceived;
        public delegate void ClientDisconnectedHandler();
        public event ClientDisconnectedHandler ClientDisconnected;

        TcpClient m_client;
        Mutex m_mutex;
        /// <summary>
        /// Starts at RECV_BUFFER_SIZE and may grow when one chunk holds the tail of one frame plus
        /// the next. A frame announcing more than RECV_BUFFER_SIZE - 4 bytes is still rejected.
        /// </summary>
        byte[] m_recvBuffer;
        /// <summary>
        /// Number of valid bytes at the start of m_recvBuffer; it is only changed while m_mutex is
        /// held.
        /// </summary>
        int m_recvBufferLen;
        Timer m_recvTimer;

        public CTcpClientComm()
        {
            m_client = null;
            m_mutex = new Mutex();
            m_recvBuffer = new byte[RECV_BUFFER_SIZE];
            m_recvBufferLen = 0;
            m_recvTimer = null;
        }

        ~CTcpClientComm()
        {
            // Dispose may run twice, here and explicitly, which the null checks in Disconnect and
            // Dispose allow.
            Dispose();
        }

        public void Dispose()
        {
            Disconnect();
            m_recvBuffer = null;
            if (m_mutex != null)
            {
                m_mutex.Close();
                m_mutex.Dispose();
                m_mutex = null;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the host is unreachable. On success the first
        /// asynchronous read is already pending, so the events can fire on another thread from here
        /// on.
        /// </summary>
        public bool Connect(String host, UInt16 port)
        {
            try
            {
                m_client = new TcpClient(host, port);

                SetTCPKeepAlive(m_client, 10000, 1000);

                /* setup callback to get data */
                ReadContext readContext = new ReadContext();
                // The read chunk size is unrelated to frame size; TreatReceivedData reassembles
                // frames spread over several chunks.
                readContext.readBytes = new byte[1024];
                readContext.localStream = m_client.GetStream();
                readContext.localStream.BeginRead(readContext.readBytes, 0, readContext.readBytes.Length, new AsyncCallback(onDataReceived), readContext);

                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "Connect(" + host + ":" + port + ") succeeded\n");
                return true;
            }
            catch (Exception e)
            {
                /* connection impossible */
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Connect(" + host + ":" + port + ") failed with except " + e.Message);
                return false;
            }
        }

        public void Disconnect()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "Disconnect()");

            if (m_recvTimer != null)
            {
                m_recvTimer.Dispose();
                m_recvTimer = null;
            }

            if (m_client != null)
            {
                m_client.Close();
                m_client = null;
            }
        }

        /// <summary>
        /// The prefix counts UTF-8 bytes, not characters: "é" is sent as 00 00 00 02 C3 A9. Any
        /// failure, including no connection, is logged and returns false.
        /// </summary>
        public bool Send(String message)
        {
            try
            {
                Byte[] writeBytes = Encoding.UTF8.GetBytes(message);

                /* add the 4 byte length at the start */
                Byte[] lenBytes = BitConverter.GetBytes(writeBytes.Length);
                // BitConverter uses machine byte order, so little-endian hosts reverse it to get
                // big-endian: 300 is sent as 00 00 01 2C.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(lenBytes);
                }

                /* create the final buffer to be transmitted */
                Byte[] txBytes = new Byte[4 + writeBytes.Length];
                Array.Copy(lenBytes, 0, txBytes, 0, 4);
                Array.Copy(writeBytes, 0, txBytes, 4, writeBytes.Length);

                /* send it */
                m_client.GetStream().Write(txBytes, 0, txBytes.Length);

                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Send() succeeded, message=" + message);
                return true;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Send(" + message + ") failed with except " + e.Message);
                return false;
            }
        }

        #region private methods

        /// <summary>
        /// Appends a chunk, delivers every complete frame in order, then moves the remainder to the
        /// front. With fewer than 4 bytes msgLen is 0, so the loop exits until more data comes.
        /// Returns false only for an oversized header, after which all buffered bytes are gone.
        /// </summary>
        private bool TreatReceivedData(byte[] recvBytes, int offset, int length)
        {
            UInt32 msgLen = 0;
            byte[] peekBytes;

            // Shares the buffer with the timer callback, which clears it from another thread.
            m_mutex.WaitOne();

            /* append bytes at the end of the buffer (grow it if a chunk holds the end of a message plus the next one) */
            if (m_recvBufferLen + length > m_recvBuffer.Length)
            {
                // Grows to exactly the needed size and is never shrunk back.
                Array.Resize(ref m_recvBuffer, m_recvBufferLen + length);
            }
            Array.Copy(recvBytes, offset, m_recvBuffer, m_recvBufferLen, length);
            m_recvBufferLen += length;
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatReceivedData() current buffer is " + LogFile.BufferToString(m_recvBuffer, 0, m_recvBufferLen));
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatReceivedData() current buffer is " + Encoding.ASCII.GetString(m_recvBuffer, 0, m_recvBufferLen));

            /* try analysing all messages that are in the buffer */
            while (true)
            {
                /* is there enough data in the buffer to check the message length, 4 bytes ? */
                if (m_recvBufferLen >= 4)
                {
                    /* read those 4 bytes (messages is encoded with big endian => reverse on little endian platform) */
                    peekBytes = new byte[4];
                    Array.Copy(m_recvBuffer, peekBytes, 4);
                    if (BitConverter.IsLittleEndian)
                    {
                        Array.Reverse(peekBytes);
                    }

                    /* determine the total length of the buffer to decode */
                    msgLen = BitConverter.ToUInt32(peekBytes, 0);
                    LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatReceivedData() message len is " + msgLen + " bytes");

                    /* a message that cannot fit in the receive buffer is dropped along with the buffered data */
                    if (msgLen > RECV_BUFFER_SIZE - 4)
                    {
                        // With RECV_BUFFER_SIZE 4096 the largest accepted payload is 4092 bytes.
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatReceivedData() message len " + msgLen + " exceeds buffer size " + RECV_BUFFER_SIZE + ", clear receive buffer");
                        m_recvBufferLen = 0;
                        if (m_recvTimer != null)
                        {
                            m_recvTimer.Enabled = false;
                            m_recvTimer.Close();
                            m_recvTimer.Dispose();
                            m_recvTimer = null;
                        }
                        m_mutex.ReleaseMutex();
                        return false;
                    }
                }
                else
                {
                    /* don't have the 4-bytes header, exit */
                    msgLen = 0;
                }

                /* is the received buffer long enough to contain message + 4 bytes header */
                if (m_recvBufferLen < (msgLen + 4))
                {
                    /* exit */
                    break;
                }

                /* full message received, kill timer */
                if (m_recvTimer != null)
                {
                    // Stopped once a frame is complete; if bytes remain after the loop, a new
                    // timer is created below.
                    m_recvTimer.Enabled = false;
                    m_recvTimer.Close();
                    m_recvTimer.Dispose();
                    m_recvTimer = null;
                }

                /* decode the payload as UTF8 - DRAVEZA always uses utf-8 */
                String message = Encoding.UTF8.GetString(m_recvBuffer, 4, (int)msgLen);
                // The handler called next runs on the read thread with m_mutex held. The timer
                // callback blocks until it returns, and the next chunk is not read before then.
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatReceivedData() decoding succeeded. Length=" + msgLen + " message=" + message);

                /* notify synchronously (the calls to decoding message will trigger the processing of the request) */
                NotifyMessage(message);

                /* remove that message from buffer. If the message was the last one in buffer then simply clear up the buffer */
                if (m_recvBufferLen == (4 + msgLen))
                {
                    m_recvBufferLen = 0;
                    LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatReceivedData() no more data to analyse, exit");
                    m_mutex.ReleaseMutex();
                    return true;
                }

                /* else move down the "remaining" buffer at the top and mark it as bigger ... helps for "merged messages" */
                Array.Copy(m_recvBuffer, msgLen + 4, m_recvBuffer, 0, m_recvBufferLen - (msgLen + 4));
                m_recvBufferLen -= (int)msgLen + 4;

            }

            /* if there is remaining byte in the buffer, create a timer to clear it after x seconds */
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatReceivedData() not enough data received. " + m_recvBufferLen + "/" + (msgLen + 4));
            // Stop then Start on each partial chunk makes the deadline count from the latest data,
            // not the first.
            if (m_recvTimer == null)
            {
                /* initialize a timer event for in RECV_TIMEOUT_MS */
                m_recvTimer = new Timer();
                m_recvTimer.Interval = RECV_TIMEOUT_MS;
                // Fires once; the callback disposes it, and the next partial chunk creates a new
                // one.
                m_recvTimer.AutoReset = false;
                m_recvTimer.Elapsed += m_recvTimer_Elapsed;
                m_recvTimer.Start();
            }
            else
            {
                m_recvTimer.Stop();
                m_recvTimer.Start();
            }

            m_mutex.ReleaseMutex();

            return true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Dropping the partial frame makes the next bytes be parsed
        /// as a fresh header.
        /// </summary>
        void m_recvTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "m_recvTimer_Elapsed()");

            m_mutex.WaitOne();

            /* clear up the buffer - effectively treat the timer as a cancellation */
            m_recvBufferLen = 0;
            if (m_recvTimer != null)
            {
                m_recvTimer.Close();
                m_recvTimer.Dispose();
                m_recvTimer = null;
            }
            m_mutex.ReleaseMutex();

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "recvTimer_Elapsed(), clear receive buffer\n");
        }

        private void SetTCPKeepAlive(TcpClient client, uint keepAliveTimeMs, uint retryIntervalMs)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                /* on mac/linux socket extensions supports TCP_KEEPIDLE and TCP_KEEPINTVL settings */
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true); /* TCP_KEEPIDLE */
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 10); /* TCP_KEEPINTVL */
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1); /* interval TCP_KEEPINTVL*/
                client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 10); /* retries TCP_KEEPCNT*/

            }
        }

        /// <summary>
        /// Completion of BeginRead. It re-arms itself after each chunk, so only one read is
        /// outstanding and chunks are handled in arrival order. Zero bytes means the peer closed;
        /// bytesRead also stays 0 when EndRead throws.
        /// </summary>
        private void onDataReceived(IAsyncResult result)
        {
            bool needDisconnect = false;
            int bytesRead = 0;
            ReadContext readContext = (ReadContext)result.AsyncState;

            /* Finish asynchronous read into readBuffer and return number of bytes read. */
            try
            {
                bytesRead = readContext.localStream.EndRead(result);
            }
            catch (Exception e)
            {
                /* couldn't read data -> interpret as disconnected */
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "onDataReceived() exception " + e.Message + ", connection was probably closed");
                needDisconnect = true;
            }

            /* analyse received data - couldn't watch client.HasData because we are within a callback and it has been auto-consumed */
            if (bytesRead > 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "onDataReceived() read " + bytesRead + " bytes");

                /* append data to buffer and analyse it */
                TreatReceivedData(readContext.readBytes, 0, bytesRead);
            }
            else
            {
                /* interpret as no bytes read and close connection */
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "onDataReceived() failed, probably disconnected\n");
                needDisconnect = true;
            }

            /* restart listening for any new data */
            if (!needDisconnect)
            {
                try
                {
                    readContext.localStream.BeginRead(readContext.readBytes, 0, readContext.readBytes.Length, new AsyncCallback(onDataReceived), readContext);
                }
                catch (Exception e)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "onDataReceived() failed to start reading again, with err " + e.Message);
                    needDisconnect = true;
                }
            }

            /* clear local context */
            if (needDisconnect)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "onDataReceived() ERROR, closing connection");

                /* here we should perform clean deletion of the client object */
                try
                {
                    if (m_recvTimer != null)
                    {
                        m_recvTimer.Dispose();
                        m_recvTimer = null;
                    }

                    if (readContext.localStream != null)
                    {
                        readContext.localStream.Close();
                        readContext.localStream.Dispose();
                        readContext.localStream = null;
                    }

                    if (m_client != null)
                    {
                        m_client.Close();
                        m_client = null;
                    }
                }
                catch (Exception e)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "onDataReceived() WARNING failed to terminate connection with err " + e.Message);
                }
                finally
                {
                    // In finally so listeners hear of the disconnect even if closing the stream or
                    // client throws.
                    NotifyClientDisconnected();
                }
            }
        }

        private void NotifyMessage(String message)
        {
            if (MessageReceived != null)
            {
                MessageReceived(message);
            }
        }

        private void NotifyClientDisconnected()
        {
            if (ClientDisconnected != null)
            {
                ClientDisconnected();
            }
        }
        #endregion private methods

        #region private classes

        /// <summary>
        /// Carries the stream and read buffer from BeginRead to the callback through AsyncState.
        /// </summary>
        private class ReadContext
        {
            public NetworkStream localStream;
            public byte[] readBytes;
        }

        #endregion private classes
    }
}
