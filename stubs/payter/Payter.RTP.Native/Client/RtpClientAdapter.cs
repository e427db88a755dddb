// Stand-in for the Payter vendor SDK client (namespace Payter.RTP.Native.Client): RtpClientAdapter.Connect, the only
// client member 005's CBThread calls, and the ITerminal it hands to the pool.
//
// The real SDK's wire protocol is unknown, so this stand-in speaks a plain line protocol over TCP with the simulated
// terminal (stubs/payter/terminal). One line per message, TLV data as hex:
//   SDK -> terminal: STATUS | TXN <hex> | CANCEL | CLEAR <type> <hex>
//   terminal -> SDK: STATUS <state> | CLEARED <cents> | CLEARFAIL <reason>      (answers)
//                    PAY <PaymentStatusType> | EMV <EmvTxnStatusType> <hex>      (events, raised on the pool)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Payter.RTP.Native.Client
{
    public class RtpClientAdapter
    {
        private readonly RtpTerminalPool m_pool;

        public RtpClientAdapter(RtpTerminalPool pool)
        {
            m_pool = pool;
        }

        /// <summary>
        /// Connects to the terminal at ep and raises ConnectionEvent(Connect) before returning. Throws when the
        /// terminal cannot be reached within timeoutMs.
        /// </summary>
        public void Connect(IPEndPoint ep, int timeoutMs)
        {
            TcpClient client = new TcpClient(ep.AddressFamily);
            if (!client.ConnectAsync(ep.Address, ep.Port).Wait(timeoutMs))
            {
                client.Dispose();
                throw new TimeoutException("No terminal answered at " + ep + " within " + timeoutMs + " ms");
            }
            RtpTerminal terminal = new RtpTerminal(m_pool, client);
            m_pool.RaiseConnection(terminal, ConnectEventType.Connect);
            terminal.StartReading();
        }
    }

    internal class RtpTerminal : ITerminal
    {
        private const int StatusTimeoutMs = 5000;

        private readonly RtpTerminalPool m_pool;
        private readonly TcpClient m_client;
        private readonly StreamReader m_reader;
        private readonly StreamWriter m_writer;
        private readonly BlockingCollection<string> m_answers = new BlockingCollection<string>();
        private readonly object m_requestLock = new object();

        public RtpTerminal(RtpTerminalPool pool, TcpClient client)
        {
            m_pool = pool;
            m_client = client;
            NetworkStream stream = client.GetStream();
            m_reader = new StreamReader(stream, Encoding.ASCII);
            m_writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\n" };
        }

        public void StartReading()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "Payter terminal reader" }.Start();
        }

        public string GetStatus()
        {
            string answer = Request("STATUS", StatusTimeoutMs);
            return answer != null && answer.StartsWith("STATUS ") ? answer.Substring(7) : "";
        }

        public void EmvTransaction(byte[] txnData)
        {
            Send("TXN " + Convert.ToHexString(txnData));
        }

        public void EmvCancel()
        {
            Send("CANCEL");
        }

        public void EmvClearing(int clearingType, byte[] tlv, int timeoutMs)
        {
            string answer = Request("CLEAR " + clearingType + " " + Convert.ToHexString(tlv), timeoutMs);
            if (answer == null)
                throw new TimeoutException("Clearing not answered within " + timeoutMs + " ms");
            if (!answer.StartsWith("CLEARED "))
                throw new InvalidOperationException("Clearing refused by the terminal: " + answer);
        }

        private void Send(string line)
        {
            lock (m_writer)
            {
                m_writer.WriteLine(line);
            }
        }

        /// <summary>Sends line and waits for the terminal's answer; null after timeoutMs.</summary>
        private string Request(string line, int timeoutMs)
        {
            lock (m_requestLock)
            {
                while (m_answers.TryTake(out _)) { }
                Send(line);
                return m_answers.TryTake(out string answer, timeoutMs) ? answer : null;
            }
        }

        private void ReadLoop()
        {
            try
            {
                string line;
                while ((line = m_reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(' ');
                    if (parts[0] == "PAY")
                        m_pool.RaisePay(this, Enum.Parse<PaymentStatusType>(parts[1]));
                    else if (parts[0] == "EMV")
                        m_pool.RaiseEmv(this, Enum.Parse<EmvTxnStatusType>(parts[1]), Convert.FromHexString(parts[2]));
                    else
                        m_answers.Add(line);
                }
            }
            catch (Exception)
            {
            }
            m_client.Dispose();
            m_pool.RaiseConnection(this, ConnectEventType.Disconnect);
        }
    }
}
