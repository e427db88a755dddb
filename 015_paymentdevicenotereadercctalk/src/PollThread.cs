/*
 * Runs a dedicated thread that keeps a serial port and a NoteReader connected and relays the
 * reader's credits and errors to its owner. Each pass of the loop wakes on a timeout or an event.
 * It reopens the port and reruns the reader's startup procedure whenever either is missing or has
 * failed, and otherwise asks the reader to read its buffered events. The connection flag the loop
 * keeps is what GetStatus returns. SetMasterInhibit is called from other threads against whatever
 * reader the loop currently holds.
 */
using Elvotor.Util;
using payment_device_nayaxmarshall;
using System;
using System.IO.Ports;
using System.Threading;

namespace payment_device_notereader_cctalk
{
    /// <summary>
    /// Main thread wich poll the serial port regularly
    /// </summary>
    internal class PollThread : IDisposable
    {
        private const String ModuleName = "CBThread";

        /// <summary>
        /// Wait between passes once the reader is connected; a loss of connection switches to the
        /// five minute PollNokInterval.
        /// </summary>
        private const int PollOkInterval = 500;         // ms
        private const int PollNokInterval = 300000;     // 5 minutes

        // Prams
        private Param m_param = null;

        // internal datas
        private Rs232Itf m_rs232 = null;
        private NoteReader m_noteReader = null;
        /// <summary>
        /// True only between a successful startup procedure and the next detected failure; other
        /// threads read it through GetStatus.
        /// </summary>
        private bool m_currentState = false;

        /// <summary>
        /// Setting this event ends the loop; it sits at index 1 of the wait array.
        /// </summary>
        private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);
        private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);

        private Thread m_threadHandle = null;

        public delegate void ErrorHandler(byte errNumber);
        public delegate void MoneyInsertedHandler(uint amount);

        public event MoneyInsertedHandler MoneyInserted;
        public event ErrorHandler Error;

        public bool GetStatus()
        {
            return m_currentState;
        }

        public NoteReader.eReaderState GetReaderState()
        {
            if (m_noteReader != null)
            {
                return m_noteReader.GetState();
            }

            return NoteReader.eReaderState.Disconnected;
        }

        public PollThread(Param param)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PollThread NOTICE");

            m_param = param;
            // The thread starts inside the constructor, so polling begins as soon as the object
            // exists.
            m_threadHandle = new Thread(ThreadPollingMain);
            m_threadHandle.Start();
        }

        ~PollThread()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (m_threadHandle != null)
            {
                m_endThreadEvent.Set();
                // On a join timeout the method returns before releasing the events, reader and
                // port, and m_threadHandle stays set, so a later call such as the finalizer's
                // repeats the join.
                if (m_threadHandle.Join(60000) == false)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Dispose() ERROR Waiting for thread end timeout");
                    return;
                }
                m_threadHandle = null;
            }

            if (m_endThreadEvent != null)
            {
                m_endThreadEvent.Dispose();
                m_endThreadEvent = null;
            }

            if (m_signalThreadEvent != null)
            {
                m_signalThreadEvent.Dispose();
                m_signalThreadEvent = null;
            }

            if (m_noteReader != null)
            {
                m_noteReader = null;
            }

            if (m_rs232 != null)
            {
                m_rs232.Close();
                m_rs232 = null;
            }
        }

        public bool SetMasterInhibit(bool value)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetMasterInhibit NOTICE value=" + value.ToString());

            try
            {
                // While disconnected m_noteReader can be null. The exception this raises is caught
                // and returned as false, like any other failure.
                return m_noteReader.SetMasterInhibit(value);
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetMasterInhibit ERROR failed with exception" + e.Message);
                return false;
            }
        }

        private void ThreadPollingMain()
        {
            int ret = 0;
            WaitHandle[] eventArray = { m_signalThreadEvent, m_endThreadEvent };
            // Interval before the first pass, kept until the first successful startup.
            int waitTime = 5000;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE start");

            while (true)
            {
                // WaitAny returns 1 only for the end event; a timeout or the signal event runs a
                // poll pass.
                if (EventWaitHandle.WaitAny(eventArray, waitTime) == 1)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE Exit thread event set, exiting");
                    break;
                }

                ret = 0;

                // test the COM port
                if ((m_rs232 == null) || (m_rs232.GetStatus() != Rs232Itf.Rs232ErrorCode.OK))
                {
                    if (m_rs232 != null)
                    {
                        m_rs232.Close();
                    }
                    m_noteReader = null;
                    m_currentState = false;

                    m_rs232 = new Rs232Itf();
                    // Opens the port with 8 data bits, no parity and one stop bit, taking the port
                    // name and baud rate from the configuration.
                    if (m_rs232.Open(m_param.noteReader.PortName, (int)m_param.noteReader.BaudRate, Parity.None, 8, StopBits.One) != Rs232Itf.Rs232ErrorCode.OK)
                    {
                        ret = -1;
                    }
                }

                // Test the acceptor
                if ((ret == 0) && (m_noteReader == null))
                {
                    m_noteReader = new NoteReader(m_rs232, m_param.noteReader);
                    m_noteReader.Credit += M_noteReader_Credit;
                    m_noteReader.Error += M_noteReader_Error;
                    m_noteReader.CreditError += M_noteReader_CreditError;
                    m_noteReader.NoteWaiting += M_noteReader_NoteWaiting;
                }

                if (ret == 0)
                {
                    if (!m_currentState)
                    {
                        // Until connected, each pass retries the startup procedure. A failure
                        // drops both reader and port, so the next pass reopens the port from
                        // scratch.
                        if (m_noteReader.StartupProcedure())
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE StartupProcedure succeeded, device ready");
                            ret = 0;
                        }
                        else
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain ERROR StartupProcedure failed");
                            ret = -1;
                            m_noteReader = null;

                            m_rs232.Close();
                            m_rs232 = null;
                        }
                    }
                    else
                    {
                        if (!m_noteReader.ReadBufferEvents())
                        {
                            ret = -1;
                        }
                    }
                }

                // A failure while not yet connected leaves the interval unchanged, so startup
                // retries keep whatever interval was last set.
                if ((ret == 0) && (!m_currentState))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE device is re-connected");
                    m_currentState = true;
                    waitTime = PollOkInterval;
                }
                else if (ret != 0)
                {
                    // Only a failure that finds the flag still true switches to the five minute
                    // interval. A port failure has already cleared the flag at the top of the
                    // pass, so in that case the interval stays as it was.
                    if (m_currentState)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain ERROR device is disconnected");
                        m_currentState = false;
                        waitTime = PollNokInterval;
                        m_noteReader = null;

                        m_rs232.Close();
                        m_rs232 = null;
                    }
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
        }

        private void M_noteReader_NoteWaiting(uint value)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_noteReader_NoteWaiting() value=" + value.ToString());
            // Every waiting note is accepted; its value is only logged.
            m_noteReader.AcceptNote(true);
        }

        private void M_noteReader_CreditError(int errCode)
        {
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "M_noteReader_CreditError() errCode=" + errCode.ToString());
            // The int code is narrowed to a byte, which by default keeps only its low 8 bits, so
            // 300 becomes 44.
            Error?.Invoke((byte)errCode);
        }

        private void M_noteReader_Error(byte errNumber)
        {
            Error?.Invoke(errNumber);
        }

        private void M_noteReader_Credit(uint value)
        {
            MoneyInserted?.Invoke(value);
        }

        private void NotifyMoneyInserted(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInserted amount = " + amount.ToString());
            MoneyInserted?.Invoke(amount);
        }

        private void NotifyError(byte errCode)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyError code=" + errCode.ToString());
            Error?.Invoke(errCode);
        }
    }
}
