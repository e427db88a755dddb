// Stand-in for a Payter PVP card terminal, reached by the Payter SDK stand-in (stubs/payter/Payter.RTP.Native) over TCP on
// 127.0.0.1, with the line protocol described in Client/RtpClientAdapter.cs there.
// What the "card" does is set by a plain control input (Mode): approve, refuse, wait (no card until cancelled) or payonly
// (the terminal reports only PAY Authorized, without EMV data). Answers are computed from the TLV data it is sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Payter.Terminal
{
    public class PayterTerminal : IDisposable
    {
        public class Clearing
        {
            public uint Sequence;
            public uint Authorised;
            public uint Captured;
            public bool Accepted;
        }

        private const uint AmountAuthorisedTag = 0x9F02;
        private const uint SequenceTag = 0x9F41;
        private const uint ResponseCodeTag = 0x8A;
        private const uint AuthorisationCodeTag = 0x89;
        private const uint CaptureAmountTag = 0xDFCA2D;

        private readonly TcpListener m_listener;
        private readonly object m_lock = new object();
        private readonly Dictionary<uint, uint> m_approved = new Dictionary<uint, uint>();
        private uint m_sequence;
        private bool m_busy;

        /// <summary>approve, refuse, wait or payonly; read when a transaction starts.</summary>
        public volatile string Mode = "approve";
        /// <summary>Every clearing request received, accepted or not.</summary>
        public List<Clearing> Clearings { get; } = new List<Clearing>();
        public int StatusRequests;
        public event Action<string> Log;

        public PayterTerminal(int port)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
                Action<string> send = line => { lock (writer) writer.WriteLine(line); Log?.Invoke("> " + line); };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Log?.Invoke("< " + line);
                        string[] parts = line.Split(' ');
                        switch (parts[0])
                        {
                            case "STATUS":
                                Interlocked.Increment(ref StatusRequests);
                                send("STATUS " + (m_busy ? "Busy" : "Idle"));
                                break;
                            case "TXN":
                                StartTransaction(Decode(parts[1]), send);
                                break;
                            case "CANCEL":
                                lock (m_lock)
                                {
                                    if (!m_busy)
                                        break;
                                    m_busy = false;
                                }
                                send("PAY Canceled");
                                break;
                            case "CLEAR":
                                send(Clear(Decode(parts[2])));
                                break;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private void StartTransaction(Dictionary<uint, byte[]> txn, Action<string> send)
        {
            uint amount = FromBcd(txn[AmountAuthorisedTag]);
            string mode = Mode;
            uint sequence;
            lock (m_lock)
            {
                m_busy = true;
                sequence = ++m_sequence;
            }
            send("PAY WaitingCard");
            if (mode == "wait")
                return;
            // The card is presented a moment later, unless the transaction was cancelled meanwhile.
            Thread.Sleep(300);
            lock (m_lock)
            {
                if (!m_busy)
                    return;
                m_busy = false;
                if (mode == "approve" || mode == "payonly")
                    m_approved[sequence] = amount;
            }
            if (mode == "payonly")
            {
                send("PAY Authorized");
                return;
            }
            bool approve = mode == "approve";
            StringBuilder tlv = new StringBuilder();
            tlv.Append(Tlv(AmountAuthorisedTag, Bcd(amount, 6)));
            tlv.Append(Tlv(SequenceTag, Bcd(sequence, 4)));
            tlv.Append(Tlv(ResponseCodeTag, Encoding.ASCII.GetBytes(approve ? "00" : "05")));
            if (approve)
                tlv.Append(Tlv(AuthorisationCodeTag, Encoding.ASCII.GetBytes(((amount * 7919 + sequence) % 1000000).ToString("D6"))));
            send("EMV " + (approve ? "Approved " : "Declined ") + tlv);
        }

        /// <summary>Captures at most the authorised amount of an approved, not yet cleared transaction.</summary>
        private string Clear(Dictionary<uint, byte[]> tlv)
        {
            Clearing clearing = new Clearing();
            if (tlv.TryGetValue(SequenceTag, out byte[] seq))
                clearing.Sequence = FromBcd(seq);
            if (tlv.TryGetValue(CaptureAmountTag, out byte[] captured))
                clearing.Captured = FromBcd(captured);
            string answer;
            lock (m_lock)
            {
                if (!m_approved.TryGetValue(clearing.Sequence, out clearing.Authorised))
                    answer = "CLEARFAIL no approved transaction " + clearing.Sequence + " to clear";
                else if (captured == null || clearing.Captured > clearing.Authorised)
                    answer = "CLEARFAIL capture amount missing or above " + clearing.Authorised;
                else
                {
                    m_approved.Remove(clearing.Sequence);
                    clearing.Accepted = true;
                    answer = "CLEARED " + clearing.Captured;
                }
                lock (Clearings) Clearings.Add(clearing);
            }
            return answer;
        }

        private static Dictionary<uint, byte[]> Decode(string hex)
        {
            byte[] data = Convert.FromHexString(hex);
            Dictionary<uint, byte[]> result = new Dictionary<uint, byte[]>();
            int i = 0;
            while (i < data.Length)
            {
                uint tag = data[i++];
                if ((tag & 0x1F) == 0x1F)
                {
                    do { tag = (tag << 8) | data[i]; } while ((data[i++] & 0x80) != 0);
                }
                int len = data[i++];
                if ((len & 0x80) != 0)
                {
                    int count = len & 0x7F;
                    len = 0;
                    for (int k = 0; k < count; k++) len = (len << 8) | data[i++];
                }
                result[tag] = data.AsSpan(i, len).ToArray();
                i += len;
            }
            return result;
        }

        private static string Tlv(uint tag, byte[] value)
        {
            string tagHex = tag > 0xFFFF ? tag.ToString("X6") : tag > 0xFF ? tag.ToString("X4") : tag.ToString("X2");
            return tagHex + value.Length.ToString("X2") + Convert.ToHexString(value);
        }

        private static byte[] Bcd(uint value, int length)
        {
            return Convert.FromHexString(value.ToString("D" + (length * 2)));
        }

        private static uint FromBcd(byte[] bcd)
        {
            return uint.Parse(Convert.ToHexString(bcd));
        }
    }
}
