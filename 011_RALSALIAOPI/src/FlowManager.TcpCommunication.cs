/*
 * Builds device responses for the flow manager and moves length-framed messages over two TCP
 * channels to a terminal. Channel 0 is an outgoing client connection to the terminal's address on
 * the first port. Channel 1 is accepted by a listener on the second port, bound on all local
 * interfaces. Every frame is a 4-byte big-endian length followed by the payload; the send methods
 * write this format and the wait methods parse it. InitializeChannels must run before any send or
 * wait, because those use the client and listener it creates. The status field records the last
 * step reached and is exposed to callers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace RALSALIA.OPI
{
    public partial class FlowManager
    {
        /// <summary>
        /// Maps the outcome in EventArgs onto a DeviceResponse that echoes the request's
        /// workstation ID, request ID and request type. The result texts are
        /// ServiceResponseOverallResult names taken through ToString, so success is written as
        /// "Success". On success, the input type decides which input value slot is filled: number,
        /// string or boolean. A failed EventArgs gives Failure for both the overall result and the
        /// output result, with no input part.
        /// </summary>
        private RALSALIA.OPI.Message.DeviceResponse GetDeviceResponse(RALSALIA.OPI.Message.DeviceRequest DeviceRequest
                                                                    , FlowManagerEventArgs EventArgs)
        {

            RALSALIA.OPI.Message.DeviceResponse deviceResponse = null;

            if (EventArgs.Success)
            {
                // None fills only the output target and its result, and leaves every input field
                // null.
                if (EventArgs.DeviceResponseInputType == RALSALIA.OPI.Message.DeviceResponseInputType.None)
                {
                    deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                        DeviceRequest.WorkstationID
                        , DeviceRequest.RequestID
                        , DeviceRequest.RequestType
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.OutDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , null, null, null, null, null);
                }
                else if (EventArgs.DeviceResponseInputType == RALSALIA.OPI.Message.DeviceResponseInputType.Failure)
                {
                    // The overall result and the output result stay Success; only the input result
                    // is Failure.
                    deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                        DeviceRequest.WorkstationID
                        , DeviceRequest.RequestID
                        , DeviceRequest.RequestType
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.OutDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.InDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Failure.ToString()
                        , null, null, null);
                }
                else if (EventArgs.DeviceResponseInputType == RALSALIA.OPI.Message.DeviceResponseInputType.Number)
                {
                    // The number goes in the first of the three value slots as its ToString text;
                    // the string and boolean slots stay null.
                    deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                        DeviceRequest.WorkstationID
                        , DeviceRequest.RequestID
                        , DeviceRequest.RequestType
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.OutDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.InDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , EventArgs.DeviceResponseInNumber.ToString()
                        , null, null);
                }
                else if (EventArgs.DeviceResponseInputType == RALSALIA.OPI.Message.DeviceResponseInputType.String)
                {
                    // The string is passed unchanged in the middle value slot.
                    deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                        DeviceRequest.WorkstationID
                        , DeviceRequest.RequestID
                        , DeviceRequest.RequestType
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.OutDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.InDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , null
                        , EventArgs.DeviceResponseInString
                        , null);
                }
                else if (EventArgs.DeviceResponseInputType == RALSALIA.OPI.Message.DeviceResponseInputType.Boolean)
                {
                    // bool.ToString gives "True" or "False", and ToLower turns these into "true"
                    // or "false".
                    deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                        DeviceRequest.WorkstationID
                        , DeviceRequest.RequestID
                        , DeviceRequest.RequestType
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.OutDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , DeviceRequest.InDeviceTarget
                        , RALSALIA.OPI.Message.ServiceResponseOverallResult.Success.ToString()
                        , null, null
                        , EventArgs.DeviceResponseInBoolean.ToString().ToLower());
                }
            }
            else
            {
                deviceResponse = new RALSALIA.OPI.Message.DeviceResponse(
                    DeviceRequest.WorkstationID
                    , DeviceRequest.RequestID
                    , DeviceRequest.RequestType
                    , RALSALIA.OPI.Message.ServiceResponseOverallResult.Failure.ToString()
                    , DeviceRequest.OutDeviceTarget
                    , RALSALIA.OPI.Message.ServiceResponseOverallResult.Failure.ToString()
                    , null, null, null, null, null);
            }
            // An input type with no branch above, such as Multiple, reaches this return with null.
            return deviceResponse;
        }

        /// <summary>
        /// Tolerates a null TCPComm and swallows any exception from closing, so cleanup never
        /// throws to the caller.
        /// </summary>
        private void CloseCommunicationChannel(TCPCommunication TCPComm)
        {
            if (TCPComm != null)
            {
                try { TCPComm.CloseChannels(); }
                catch {}
            }
        }
    }
    /// <summary>
    /// Owns the terminal connection pair, the channel 1 listener and the status. Its methods block
    /// the calling thread with polling and sleeps.
    /// </summary>
    class TCPCommunication
    {
        /// <summary>
        /// Steps in their numeric order. Only the send and wait methods and InitializeChannels
        /// change the status, and a failed send sets Error.
        /// </summary>
        public enum TCPCommunicationStatus
        {
            Idle = 0, ChannelsReady = 1, Channel0RequestSent = 2, Channel1RequestReceived = 3, Channel1ResponseSent = 4, Channel0ResponseReceived = 5, Error = 6
        };

        private IPAddress m_IPAddress;
        private int m_IPPort0;
        private int m_IPPort1;
        /// <summary>
        /// Created anew by each InitializeChannels call.
        /// </summary>
        private System.Net.Sockets.TcpClient m_Channel0;
        /// <summary>
        /// Replaced by each connection accepted in WaitDataFromChannels, and shut down after
        /// SendDataToChannel1 writes to it.
        /// </summary>
        private System.Net.Sockets.TcpClient m_Channel1;
        /// <summary>
        /// Created by InitializeChannels; WaitDataFromChannels polls it with Pending.
        /// </summary>
        private TcpListener m_Listener1;
        private TCPCommunicationStatus m_TCPCommunicationStatus;
        private EventPad m_EP;

        public TCPCommunication(string TerminalIPAddress, int IPPort0, int IPPort1, EventPad EP)
        {
            // IPAddress.Parse throws on text that is not an IPv4 or IPv6 address, before any field
            // is set. No socket is opened in the constructor.
            m_IPAddress = IPAddress.Parse(TerminalIPAddress);
            m_IPPort0 = IPPort0;
            m_IPPort1 = IPPort1;
            m_EP = EP;
            m_EP.WriteEvent(EventPad.EventType.Info, "Set status to idle", true, 0);
            m_TCPCommunicationStatus = TCPCommunicationStatus.Idle;
        }

        /// <summary>
        /// Runs the same close steps as CloseChannels when the object is collected. Each step has
        /// its own empty catch, so a null field or a socket that is already closed does not skip
        /// the later steps.
        /// </summary>
        ~TCPCommunication()
        {
            try { m_EP.WriteEvent(EventPad.EventType.Info, "Destroying TCPCommunication", true, 0); }
            catch {};
            try { m_Listener1.Stop(); }
            catch {};
            try 
            { 
                if (m_Channel0.Client.Connected)
                { 
                    m_Channel0.Client.Shutdown(SocketShutdown.Both);
                    m_Channel0.Client.Close();
                    m_Channel0.Close();
                }
            }
            catch {};
            try
            {
                if (m_Channel1.Client.Connected)
                {
                    m_Channel1.Client.Shutdown(SocketShutdown.Both);
                    m_Channel1.Client.Close();
                    m_Channel1.Close();
                }
            }
            catch {};
        }

        public TCPCommunicationStatus CommunicationStatus
        {
            get
            {
                return m_TCPCommunicationStatus;
            }
        }

        public System.Net.Sockets.TcpClient Channel0
        {
            get
            {
                return m_Channel0;
            }
        }

        public System.Net.Sockets.TcpClient Channel1
        {
            get
            {
                return m_Channel1;
            }
        }

        public bool InitializeChannels()
        {
            m_Channel0 = new System.Net.Sockets.TcpClient();
            // Connect blocks until the terminal accepts or an exception is thrown. Nothing catches
            // that exception here, so the method either returns true or throws.
            m_Channel0.Connect(m_IPAddress, m_IPPort0);
            m_EP.WriteEvent(EventPad.EventType.Info, "Client connected", true, 0);
            // Stopping a listener from an earlier call frees the channel 1 port before a new
            // listener binds to it.
            if (m_Listener1 != null)
            {
                try { m_Listener1.Stop(); }
                catch {};
            }
            m_Listener1 = new TcpListener(System.Net.IPAddress.Parse("0.0.0.0"), m_IPPort1);
            m_Listener1.Start();
            m_EP.WriteEvent(EventPad.EventType.Info, "Listener ready", true, 0);
            m_EP.WriteEvent(EventPad.EventType.Info, "Set status to channels ready", true, 0);
            m_TCPCommunicationStatus = TCPCommunicationStatus.ChannelsReady;
            return true;
        }

        /// <summary>
        /// Prefixes the payload with its length as four bytes, most significant byte first. For
        /// example, a 300-byte payload gets 0, 0, 1, 44, because 300 / 256 = 1 and 300 % 256 = 44.
        /// The wait methods decode this same byte order.
        /// </summary>
        public bool SendDataToChannel0(byte[] Data)
        {
            int l_MessageLength = Data.Length;
            byte l_Header0 = (byte)(l_MessageLength / (256*256*256));
            byte l_Header1 = (byte)((l_MessageLength / (256 * 256)) % 256);
            byte l_Header2 = (byte)((l_MessageLength / 256) % 256);
            byte l_Header3 = (byte)(l_MessageLength % 256);
            List<byte> l_MessageToSend = new List<byte>();
            l_MessageToSend.Add(l_Header0);
            l_MessageToSend.Add(l_Header1);
            l_MessageToSend.Add(l_Header2);
            l_MessageToSend.Add(l_Header3);
            l_MessageToSend.AddRange(Data);
            NetworkStream l_NetworkStream = m_Channel0.GetStream();
            try
            {
                // A write that does not finish within 1000 ms throws, lands in the catch below,
                // and sets the status to Error.
                l_NetworkStream.WriteTimeout = 1000;
                l_NetworkStream.Write(l_MessageToSend.ToArray(), 0, l_MessageToSend.Count);
                l_NetworkStream.Flush();
                m_EP.WriteEvent(EventPad.EventType.Info, "Data sent (channel 0)", true, 1);
                // Logs the whole frame, header bytes included, decoded with the platform default
                // encoding.
                m_EP.WriteEvent(EventPad.EventType.Info, System.Text.Encoding.Default.GetString(l_MessageToSend.ToArray()), false, 1);
                m_EP.WriteEvent(EventPad.EventType.Info, "Set status to channel 0 request sent", true, 0);
                m_TCPCommunicationStatus = TCPCommunicationStatus.Channel0RequestSent;
                System.Threading.Thread.Sleep(50);
                return true;
            }
            catch
            {
                m_EP.WriteEvent(EventPad.EventType.Error, "Data not sent (channel 0)", true, 2);
                m_EP.WriteEvent(EventPad.EventType.Info, "Set status to error", true, 0);
                m_TCPCommunicationStatus = TCPCommunicationStatus.Error;
                System.Threading.Thread.Sleep(500);
                return false;
            }
        }

        /// <summary>
        /// Uses the same framing as SendDataToChannel0 but writes to the connection last accepted
        /// on channel 1. After a successful write that connection is shut down, so each accepted
        /// connection carries one request and one response.
        /// </summary>
        public bool SendDataToChannel1(byte[] Data)
        {
            int l_MessageLength = Data.Length;
            byte l_Header0 = (byte)(l_MessageLength / (256 * 256 * 256));
            byte l_Header1 = (byte)((l_MessageLength / (256 * 256)) % 256);
            byte l_Header2 = (byte)((l_MessageLength / 256) % 256);
            byte l_Header3 = (byte)(l_MessageLength % 256);
            List<byte> l_MessageToSend = new List<byte>();
            l_MessageToSend.Add(l_Header0);
            l_MessageToSend.Add(l_Header1);
            l_MessageToSend.Add(l_Header2);
            l_MessageToSend.Add(l_Header3);
            l_MessageToSend.AddRange(Data);
            NetworkStream l_NetworkStream = m_Channel1.GetStream();
            try
            {
                l_NetworkStream.WriteTimeout = 1000;
                l_NetworkStream.Write(l_MessageToSend.ToArray(), 0, l_MessageToSend.Count);
                l_NetworkStream.Flush();
                m_EP.WriteEvent(EventPad.EventType.Info, "Data sent (channel 1)", true, 1);
                m_EP.WriteEvent(EventPad.EventType.Info, System.Text.Encoding.Default.GetString(l_MessageToSend.ToArray()), false, 1);
                m_EP.WriteEvent(EventPad.EventType.Info, "Set status to channel 1 response sent", true, 0);
                m_TCPCommunicationStatus = TCPCommunicationStatus.Channel1ResponseSent;
                System.Threading.Thread.Sleep(50);
                if (m_Channel1.Client.Connected)
                {
                    m_EP.WriteEvent(EventPad.EventType.Info, "Closing channel 1", true, 0);
                    m_Channel1.Client.Shutdown(SocketShutdown.Both);
                    m_Channel1.Client.Close();
                    m_Channel1.Close();
                }
                return true;
            }
            catch
            {
                m_EP.WriteEvent(EventPad.EventType.Error, "Data not sent (channel 1)", true, 2);
                m_EP.WriteEvent(EventPad.EventType.Info, "Set status to error", true, 0);
                m_TCPCommunicationStatus = TCPCommunicationStatus.Error;
                System.Threading.Thread.Sleep(500);
                return false;
            }
        }

        /// <summary>
        /// Polls both channels for about one second and returns the first complete payload, or
        /// null. Each pass accepts a pending channel 1 connection and reads from it; with none
        /// pending, it tries channel 0, which returns at once when idle. The one-second limit is
        /// checked only between passes. A frame that has started to arrive, or an accepted
        /// connection that stays silent, can therefore keep a single pass running for several
        /// seconds.
        /// </summary>
        public byte[] WaitDataFromChannels()
        {
            long l_Start = System.DateTime.Now.Ticks;
            byte[] l_DataReceived;
            m_EP.WriteEvent(EventPad.EventType.Info, "Wait data from channels", true, 0);
            // DateTime ticks are 100 ns each, so TicksPerSecond is 10,000,000.
            while ((System.DateTime.Now.Ticks - l_Start) < TimeSpan.TicksPerSecond * 1)  // 1 second timeout
            {
                m_EP.WriteEvent(EventPad.EventType.Info, "Listening channel 1", true, 0);
                if (m_Listener1.Pending())  // connection pending on channel 1
                {
                    m_Channel1 = m_Listener1.AcceptTcpClient();
                    m_EP.WriteEvent(EventPad.EventType.Info, "Connection accepted (channel 1)", true, 1);
                    l_DataReceived = WaitDataFromChannel1();
                    // If the accepted connection yields no frame, the loop sleeps 50 ms and polls
                    // again while time remains.
                    if (l_DataReceived != null)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Set status to channel 1 request received", true, 0);
                        m_TCPCommunicationStatus = TCPCommunicationStatus.Channel1RequestReceived;
                        return l_DataReceived;
                    }
                }
                else    // no connection pending on channel 1
                {
                    l_DataReceived = WaitDataFromChannel0();
                    if (l_DataReceived != null)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Set status to channel 0 response Received", true, 0);
                        m_TCPCommunicationStatus = TCPCommunicationStatus.Channel0ResponseReceived;
                        return l_DataReceived;
                    }
                    m_EP.WriteEvent(EventPad.EventType.Info, "No data received (channel 0)", true, 1);
                }
                m_EP.WriteEvent(EventPad.EventType.Info, "Thread.Sleep(50)", true, 0);
                System.Threading.Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// Reads one length-prefixed frame from channel 0 by polling DataAvailable every 50 ms.
        /// l_ByteRead first counts header bytes. Once all 4 have arrived it is reset to count
        /// payload bytes, and l_IsHeaderRead switches from 0 to the payload length. Returns the
        /// payload without its header, or null when the channel is not connected, the length is
        /// negative or the polls run out.
        /// </summary>
        private byte[] WaitDataFromChannel0()
        {
            byte[] l_Header = new byte[ 4 ];
            byte[] l_Message = null;
            System.IO.MemoryStream l_Buffer = null;
            if (!m_Channel0.Connected)
            {
                m_EP.WriteEvent(EventPad.EventType.Warning, "Channel 0 not connected", true, 2);
                return null;
            }
            m_EP.WriteEvent(EventPad.EventType.Info, "Wait data from channel 0", true, 0);
            NetworkStream l_NetworkStream = m_Channel0.GetStream();
            int l_IsHeaderRead = 0;
            int l_ByteRead = 0;
            // A single empty poll before any frame byte ends the wait. An idle channel 0 therefore
            // returns at once, without sleeping, and the outer loop gets back to checking channel
            // 1.
            int l_TimeOut = 1 ;
            while (true)
            {
                if (l_NetworkStream.DataAvailable)
                {
                    if (l_IsHeaderRead == 0)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Read header from channel 0", true, 0);
                        // Asks only for the header bytes still missing, so a header split across
                        // packets is completed on later passes.
                        l_ByteRead += l_NetworkStream.Read(l_Header, l_ByteRead, 4 - l_ByteRead);
                        l_TimeOut = 100;
                        m_EP.WriteEvent(EventPad.EventType.Info, "Byte read (channel 0) = " + l_ByteRead.ToString(), true, 0);
                        if (l_ByteRead == 4)
                        {
                            // Big-endian decode: bytes 0, 0, 1, 44 give 44 + 1 * 256 = 300. A
                            // first byte of 128 or more overflows int into a negative value, which
                            // the next check rejects. A length of 0 leaves l_IsHeaderRead at 0, so
                            // the following bytes are read as a new header.
                            l_IsHeaderRead = l_Header[3] + l_Header[2] * 256 + l_Header[1] * 256 * 256 + l_Header[0] * 256 * 256 * 256;
                            if (l_IsHeaderRead < 0)
                            {
                                m_EP.WriteEvent(EventPad.EventType.Warning, "Invalid message length (channel 0)", true, 2);
                                return null;
                            }
                            l_Buffer = new System.IO.MemoryStream();
                            l_ByteRead = 0;
                        }
                    }
                    else
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Read message from channel 0", true, 0);
                        // Each read is capped at 4096 bytes and never asks past the end of the
                        // frame, so bytes of a following frame stay in the stream. For example, a
                        // 10000-byte payload takes at least three reads, such as 4096, 4096 and
                        // 1808.
                        byte[] l_Chunk = new byte[Math.Min(l_IsHeaderRead - l_ByteRead, 4096)];
                        // Read can return fewer bytes than requested; only l_Count bytes are
                        // stored and counted.
                        int l_Count = l_NetworkStream.Read(l_Chunk, 0, l_Chunk.Length);
                        l_Buffer.Write(l_Chunk, 0, l_Count);
                        l_ByteRead += l_Count;
                        m_EP.WriteEvent(EventPad.EventType.Info, "Byte read (channel 0) = " + l_ByteRead.ToString(), true, 0);
                        if (l_ByteRead == l_IsHeaderRead)
                        {
                            l_Message = l_Buffer.ToArray();
                            m_EP.WriteEvent(EventPad.EventType.Info, "Message received (channel 0)", true, 1);
                            m_EP.WriteEvent(EventPad.EventType.Info, System.Text.Encoding.Default.GetString(l_Header) + System.Text.Encoding.Default.GetString(l_Message), false, 1);
                            return l_Message;
                        }
                        // Once frame data flows, up to 100 empty polls of 50 ms, about 5 s, are
                        // allowed between chunks. Header reads also reset this counter.
                        l_TimeOut = 100;
                    }
                }
                else
                {
                    m_EP.WriteEvent(EventPad.EventType.Info, "Byte read = 0", true, 0);
                    m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication l_TimeOut = " + l_TimeOut.ToString(), true, 1);
                    l_TimeOut--;
                    if (l_TimeOut == 0)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "WaitDataFromChannel0 -> no data", true, 1);
                        return null;
                    }
                }
                m_EP.WriteEvent(EventPad.EventType.Info, "Thread.Sleep(50)", true, 0);
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Uses the same framing and polling as WaitDataFromChannel0, but allows up to 100 empty
        /// polls of 50 ms, about 5 s, before the first byte arrives. Unlike channel 0, reading the
        /// header does not reset this counter.
        /// </summary>
        private byte[] WaitDataFromChannel1()
        {
            byte[] l_Header = new byte[4];
            byte[] l_Message = null;
            System.IO.MemoryStream l_Buffer = null;
            if (!m_Channel1.Connected)
            {
                m_EP.WriteEvent(EventPad.EventType.Warning, "Channel 1 not connected", true, 2);
                return null;
            }
            m_EP.WriteEvent(EventPad.EventType.Info, "Wait data from channel 1", true, 0);
            NetworkStream l_NetworkStream = m_Channel1.GetStream();
            int l_IsHeaderRead = 0;
            int l_ByteRead = 0;
            int l_TimeOut = 100;    // about 5 s
            while (true)
            {
                if (l_NetworkStream.DataAvailable)
                {
                    if (l_IsHeaderRead == 0)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Read header from channel 1", true, 0);
                        l_ByteRead += l_NetworkStream.Read(l_Header, l_ByteRead, 4 - l_ByteRead);
                        m_EP.WriteEvent(EventPad.EventType.Info, "Byte read (channel 1) = " + l_ByteRead.ToString(), true, 0);
                        if (l_ByteRead == 4)
                        {
                            l_IsHeaderRead = l_Header[3] + l_Header[2] * 256 + l_Header[1] * 256 * 256 + l_Header[0] * 256 * 256 * 256;
                            if (l_IsHeaderRead < 0)
                            {
                                m_EP.WriteEvent(EventPad.EventType.Warning, "Invalid message length (channel 1)", true, 2);
                                return null;
                            }
                            l_Buffer = new System.IO.MemoryStream();
                            l_ByteRead = 0;
                        }
                    }
                    else
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "Read message from channel 1", true, 0);
                        byte[] l_Chunk = new byte[Math.Min(l_IsHeaderRead - l_ByteRead, 4096)];
                        int l_Count = l_NetworkStream.Read(l_Chunk, 0, l_Chunk.Length);
                        l_Buffer.Write(l_Chunk, 0, l_Count);
                        l_ByteRead += l_Count;
                        m_EP.WriteEvent(EventPad.EventType.Info, "Byte read (channel 1) = " + l_ByteRead.ToString(), true, 0);
                        if (l_ByteRead == l_IsHeaderRead)
                        {
                            l_Message = l_Buffer.ToArray();
                            m_EP.WriteEvent(EventPad.EventType.Info, "Message received (channel 1)", true, 1);
                            m_EP.WriteEvent(EventPad.EventType.Info, System.Text.Encoding.Default.GetString(l_Header) + System.Text.Encoding.Default.GetString(l_Message), false, 1);
                            // Remove trailing data
                            while (l_NetworkStream.DataAvailable)
                            {
                                // Discards only bytes that have already arrived; anything that
                                // lands after DataAvailable turns false stays in the stream.
                                l_NetworkStream.ReadByte();
                            }
                            return l_Message;
                        }
                        // Each chunk of payload data restores the allowance to 100 empty polls.
                        l_TimeOut = 100;
                    }
                }
                else
                {
                    m_EP.WriteEvent(EventPad.EventType.Info, "Byte read = 0", true, 0);
                    m_EP.WriteEvent(EventPad.EventType.Info, "TCPCommunication l_TimeOut = " + l_TimeOut.ToString(), true, 1);
                    l_TimeOut--;
                    if (l_TimeOut <= 0)
                    {
                        m_EP.WriteEvent(EventPad.EventType.Info, "WaitDataFromChannel1 - no data", true, 1);
                        return null;
                    }
                }
                m_EP.WriteEvent(EventPad.EventType.Info, "Thread.Sleep(50)", true, 0);
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Stops the listener and shuts down each channel that is still connected. Each step has
        /// its own empty catch, so a null field, such as a channel 1 that was never accepted, does
        /// not stop the remaining steps.
        /// </summary>
        public void CloseChannels()
        {
            m_EP.WriteEvent(EventPad.EventType.Info, "Closing communication channels", true, 0);
            try { m_Listener1.Stop(); }
            catch {};
            try
            {
                if (m_Channel0.Client.Connected)
                {
                    m_Channel0.Client.Shutdown(SocketShutdown.Both);
                    m_Channel0.Client.Close();
                    m_Channel0.Close();
                }
            }
            catch {};
            try
            {
                if (m_Channel1.Client.Connected)
                {
                    m_Channel1.Client.Shutdown(SocketShutdown.Both);
                    m_Channel1.Client.Close();
                    m_Channel1.Close();
                }
            }
            catch {};
        }
    }
    /// <summary>
    /// Signature for handlers that receive a FlowManagerEventArgs from the flow manager.
    /// </summary>
    public delegate void FlowManagerEventHandler(object sender, FlowManagerEventArgs e);
}
