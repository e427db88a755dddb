/*
 * Keeps a coin acceptor reachable over a serial port from a dedicated background thread and
 * forwards its credits and errors as events. The thread waits on two wait handles with a timeout.
 * The end event stops it; any other wake-up reopens the port if needed, builds a CoinAcceptor,
 * runs its startup procedure and then polls buffered events. A failure drops the port and acceptor
 * so the next pass starts again from scratch, and m_currentState, read through GetStatus, says
 * whether the device is ready. SetMasterInhibit is called from other threads against the same
 * CoinAcceptor, and Dispose stops the thread and closes the port.
 */
using System;
using payment_device_nayaxmarshall;
using System.Threading;
using System.IO.Ports;
using Elvotor.Util;

namespace payment_device_coinacceptor_cctalk
{
    class PollThread : IDisposable
    {
        private const string ModuleName = "CBThread";
        /// <summary>
        /// Polling period while the device is ready.
        /// </summary>
        private const int PollOkInterval = 500; // en ms
        /// <summary>
        /// This retry delay is set only when a ready device is lost. Failures before the first
        /// success keep the 5000 ms start delay.
        /// </summary>
        private const int PollNokInterval = 5 * 60 * 1000;  // in ms (5 minutes)
        private Param m_param;
        private Rs232Itf m_rs232;
        private CoinAcceptor m_coinAcceptor;
        private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);    // signal requesting thread to exit
        /// <summary>
        /// Index 0 of the wait array: setting it wakes the loop for one pass without waiting for
        /// the timeout.
        /// </summary>
        private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);
        private Thread m_threadHandle;
        /// <summary>
        /// Written only by the poll thread. It is true from a successful startup procedure until
        /// the next failure.
        /// </summary>
        private bool m_currentState;    // false = nok, true = ok

        public delegate void MoneyInsertedHandler(UInt32 amount); // signal nouvel argent déposé
        public delegate void ErrorHandler(byte errNumber); // signal error payment event

        public event MoneyInsertedHandler MoneyInserted;    // signal nouvel argent déposé
        public event ErrorHandler Error;    // signal error payment event

        public bool GetStatus()
        {
            return m_currentState;
        }

        public PollThread(Param param)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PollThread NOTICE");

            m_param = param;
            // The thread starts inside the constructor, so polling can begin before the caller has
            // attached handlers.
            m_threadHandle = new Thread(new ThreadStart(ThreadPollingMain));
            m_threadHandle.Start();
        }

        ~PollThread()
        {
            Dispose();
        }

        public void Dispose()
        {
            // destroy background thread
            if (m_threadHandle != null)
            {
                // Wakes WaitAny on index 1, so the loop breaks at its next wait. A pass that is
                // already talking to the device finishes first.
                m_endThreadEvent.Set();
                // On timeout the wait handles and the port are left to the still running thread.
                if (!m_threadHandle.Join(60000))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Dispose() ERROR Waiting for thread end timeout");
                    return;
                }
                m_threadHandle = null;
            }

            // cleanup members
            if (m_endThreadEvent != null) { m_endThreadEvent.Dispose(); m_endThreadEvent = null; }
            if (m_signalThreadEvent != null) { m_signalThreadEvent.Dispose(); m_signalThreadEvent = null; }
            // The poll thread has ended by this point, so the port is closed without racing a
            // poll.
            if (m_coinAcceptor != null) { m_coinAcceptor = null; }
            if (m_rs232 != null) { m_rs232.Close(); m_rs232 = null; }
        }

        // inhibit = true => disable
        // inhibit = false => enable
        public bool SetMasterInhibit(bool value)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetMasterInhibit NOTICE value=" + value);

            try
            {
                // m_coinAcceptor is null whenever the link is down, so the call throws and false
                // is returned.
                return m_coinAcceptor.SetMasterInhibit(value);
            }
            catch(Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetMasterInhibit ERROR failed with exception" + e.Message);
                return false;
            }
        }

        // poiling thread
        private void ThreadPollingMain()
        {
            int iRes = 0;
            WaitHandle[] waitEvent = new WaitHandle[2];
            waitEvent[0] = m_signalThreadEvent;
            waitEvent[1] = m_endThreadEvent;
            // The first connection attempt happens 5 seconds after start rather than immediately.
            int timeout = 5000; // first connection tried shortly after CBThread creation

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE start");

            for(;;)
            {
                // WaitAny returns 0 for the signal event, 1 for the end event or WaitTimeout. Only
                // 1 ends the loop.
                if (WaitHandle.WaitAny(waitEvent, timeout) == 1)    // index 1 is the endThreadEvent in waitHandleArray
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE Exit thread event set, exiting");
                    break; // m_endThreadEvent true => exit thread
                }

                iRes = 0;

                // previous instance is null or in error => free everything
                if (m_rs232 == null || m_rs232.GetStatus() != Rs232Itf.Rs232ErrorCode.OK)
                {
                    if (m_rs232 != null)
                    {
                        m_coinAcceptor = null;
                        m_currentState = false;
                        m_rs232.Close();
                    }

                    // open RS232 connection
                    m_rs232 = new Rs232Itf();
                    // Opens the configured port at the configured baud rate with no parity, 8 data
                    // bits and one stop bit. A failure skips the rest of this pass.
                    if (m_rs232.Open(m_param.coinAcceptor.PortName, (int)m_param.coinAcceptor.BaudRate, System.IO.Ports.Parity.None, 8, StopBits.One) != Rs232Itf.Rs232ErrorCode.OK)
                        iRes = -1;
                }

                // p_CCTalk is destroyed/recretaed at each rs232 lost connection
                if (iRes == 0 && m_coinAcceptor == null)
                {
                    // Open coin acceptor
                    m_coinAcceptor = new CoinAcceptor(m_rs232, m_param.coinAcceptor);
                    // A new CoinAcceptor is built for each new port, so its handlers are attached
                    // again each time.
                    m_coinAcceptor.Credit += M_coinAcceptor_Credit;
                    m_coinAcceptor.Error += M_coinAcceptor_Error;
                }

                // Try to configure coinAcceptor
                if (iRes == 0 && !m_currentState)
                {
                    // Startup runs only while the device is not ready. On failure both objects are
                    // dropped, so the next pass reopens the port.
                    if (m_coinAcceptor.StartupProcedure())
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE StartupProcedure succeeded, device ready");
                        iRes = 0;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain ERROR StartupProcedure failed");
                        iRes = -1;

                        // force free-ing of objects since configuration failed
                        m_coinAcceptor = null;
                        m_rs232.Close();
                        m_rs232 = null;
                    }

                }
                // poll the coin acceptor
                else if (iRes == 0 && m_currentState)
                {
                    // A false result from polling counts as a lost connection.
                    if (m_coinAcceptor.ReadBufferEvents() == false)
                        iRes = -1;
                }

                // update our state
                if (iRes == 0 && !m_currentState)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE device is re-connected");
                    // The 500 ms period starts only after the first successful startup.
                    m_currentState = true;
                    timeout = PollOkInterval;  // first connection succeded
                }
                else if (iRes != 0)
                {
                    // Only a ready device that loses contact switches to the 5-minute retry. A
                    // device unplugged after startup is retried every 5 minutes, while one that
                    // never started is retried every 5 seconds.
                    if (m_currentState)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain ERROR device is disconnected");
                        m_currentState = false;
                        timeout = PollNokInterval;
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain ERROR force close rs232 device");
                        m_coinAcceptor = null;
                        m_rs232.Close();
                        m_rs232 = null;
                    }
                }
                
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
        }

        private void M_coinAcceptor_Error(byte errNumber)
        {
            Error?.Invoke(errNumber);
        }

        /// <summary>
        /// Credits in hundredths are passed on unchanged, on the thread the CoinAcceptor raises
        /// them from.
        /// </summary>
        private void M_coinAcceptor_Credit(UInt32 value)
        {
            MoneyInserted?.Invoke(value);
        }

        private void NotifyMoneyInserted(UInt32 amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInserted amount = " + amount);
            MoneyInserted?.Invoke(amount);
        }

        private void NotifyError(byte errCode)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyError code=" + errCode);
            Error?.Invoke(errCode);
        }
    }
}
