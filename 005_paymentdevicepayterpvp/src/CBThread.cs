/*
 * Runs a card-payment terminal through a state machine driven by one background polling thread.
 * The constructor starts ThreadPollingMain, which creates the terminal pool, connects through
 * StartupProcedure, polls status while Idle, starts an EMV transaction in Cashing and clears it in
 * ConfirmProductDelivery. Callers request work with DoAutorisation and DoRecord, which set the
 * shared amount and status fields, move m_currentState and wake the thread through
 * m_signalThreadEvent. Pool callbacks on other threads write the same fields and state, and
 * setCurrentState signals m_stateChangeEvent and raises StatusChange on every transition. The
 * expected call order is DoAutorisation, then waiting for the outcome, then DoRecord or
 * DoRecordSynchronous.
 */
using System;
using System.Threading;
using Payter.RTP.Native;
using Elvotor.Util;
using Payter.RTP.Native.Client;
using System.Net;

namespace payment_device_payterpvp
{
    class CBThread:IDisposable
    {
        private const string ModuleName = "CBThread";
        /// <summary>
        /// Poll interval in ms once the terminal is connected; it is also the timeout passed to
        /// EmvClearing.
        /// </summary>
        private const int PollOkInterval = 60 * 1000;
        /// <summary>
        /// Poll interval after a failed setup, connection or status check, so the thread waits up
        /// to five minutes before retrying unless it is signalled.
        /// </summary>
        private const int PollNokInterval = 5 * 60 * 1000;
        /// <summary>
        /// BER-TLV tag under which the record amount is added, as 6 BCD bytes, before clearing.
        /// </summary>
        private const uint AmountTag = 0xDFCA2D;

        /// <summary>
        /// Set by setCurrentState on each transition and waited on by WaitForAutorisationEnd; being
        /// auto-reset, each Set releases only one waiter.
        /// </summary>
        private AutoResetEvent m_stateChangeEvent = new AutoResetEvent(false);

        public delegate void InsertedCardHandler(bool inserted);
        public delegate void StatusChangeHandler(eTerminalState newState);
        public delegate void PaymentDoneHandler(int status, uint amount);
        public delegate void RecordDoneHandler(int Status, uint amount);
        public delegate void DisplayHandler(string message, uint displayDurationMs);

        public event InsertedCardHandler InsertedCard;
        public event StatusChangeHandler StatusChange;
        public event PaymentDoneHandler PaymentDone;
        public event RecordDoneHandler RecordDone;
        public event DisplayHandler Display;

        private Param m_param;
        /// <summary>
        /// Read and written from the caller's thread, the polling thread and the pool callbacks;
        /// every public Do and Cancel method bases its precondition on it.
        /// </summary>
        private eTerminalState m_currentState;

        private Thread m_threadHandle;
        /// <summary>
        /// Manual-reset, so once Dispose sets it the WaitAny in the loop keeps seeing it until the
        /// thread exits.
        /// </summary>
        private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset wake-up for the loop: a Set from DoAutorisation or DoRecord ends the current
        /// poll wait early, so the new state is handled without waiting out the interval.
        /// </summary>
        private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);

        private uint m_AutorisationAmount = 0;
        /// <summary>
        /// -1 means no result yet, 0 approved and 1 failed, as written by the event handlers and
        /// the Cashing error path.
        /// </summary>
        private int m_AutorisationStatus = -1;

        private uint m_RecordAmount = 0;
        /// <summary>
        /// Same coding as m_AutorisationStatus: -1 pending, 0 cleared, 1 clearing failed.
        /// </summary>
        private int m_RecordStatus = -1;

        /// <summary>
        /// Raw TLV from the Approved EMV event of the current authorisation. Clearing decodes it and
        /// adds the final amount. It is null until that approval arrives.
        /// </summary>
        private byte[] m_PendingTransactionData;

        private RtpTerminalPool m_terminalPool;
        /// <summary>
        /// Set and cleared only by the connection event handler; it stays null until the pool
        /// reports a connection.
        /// </summary>
        private ITerminal m_currentTerminal;

        /// <summary>
        /// Transitions made in this class: NotInitialised to Disconnected once the pool exists,
        /// Disconnected to Idle after connecting, Idle to Cashing, Cashing to
        /// WaitingProductDelivery or Idle, WaitingProductDelivery to ConfirmProductDelivery or
        /// directly to Idle, and any polled failure back to Disconnected.
        /// </summary>
        public enum eTerminalState
        {
            NotInitialised,
            Disconnected,
            Busy,
            Idle,
            Cashing,
            WaitingProductDelivery,
            ConfirmProductDelivery
        };

        /// <summary>
        /// The thread starts in NotInitialised, the enum's default value; since no event is set
        /// yet, its first pass runs only after the initial 5 s WaitAny timeout.
        /// </summary>
        public CBThread(Param param)
        {
            m_param = param;

            m_threadHandle = new Thread(new ThreadStart(ThreadPollingMain));
            m_threadHandle.Start();
        }

        /// <summary>
        /// Dispose runs from the finalizer thread here, so it can block that thread for up to 30 s
        /// during the join.
        /// </summary>
        ~CBThread()
        {
            Dispose();
        }

        /// <summary>
        /// The end event is set before the join so the thread's WaitAny returns index 1 and leaves
        /// its loop. The wait handles are disposed only after the join returns; on a timeout they
        /// are left to the still running thread.
        /// </summary>
        public void Dispose()
        {
            if (m_threadHandle != null)
            {
                m_endThreadEvent.Set();
                if (!m_threadHandle.Join(30000))

                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Waiting for thread end timeout, kill it!");
                    return;
                }
                // Clearing the handle makes DoAutorisation and DoRecord refuse new work and lets a
                // later Dispose skip the join.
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
            if (m_stateChangeEvent != null)
            {
                m_stateChangeEvent.Dispose();
                m_stateChangeEvent = null;
            }
        }

        public eTerminalState CurrentState
        {
            get { return m_currentState; }
        }

        public uint AutorisationAmount
        {
            get { return m_AutorisationAmount; }
        }

        public int AutorisationStatus
        {
            get { return m_AutorisationStatus; }
        }

        /// <summary>
        /// Accepted only in Idle with the thread running. It resets the amount, both statuses and
        /// the stored approval TLV so clearing cannot reuse data from an earlier sale, moves to
        /// Cashing and wakes the thread, which starts the EMV transaction. It returns at once; the
        /// outcome comes through PaymentDone or WaitForAutorisationEnd.
        /// </summary>
        public bool DoAutorisation(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount.ToString());
            
            if (m_currentState != eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState.ToString());
                return false;
            }

            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, status thread not running");
                return false;
            }


            m_AutorisationAmount = amount;
            m_AutorisationStatus = -1;
            m_PendingTransactionData = null;

            m_RecordAmount = 0;
            m_RecordStatus = -1;

            // The state is set before the signal so the woken thread finds Cashing on that pass.
            setCurrentState(eTerminalState.Cashing);
            m_signalThreadEvent.Set();

            return true;
        }

        /// <summary>
        /// Valid only after an approval has moved the state to WaitingProductDelivery. An amount
        /// above the authorised one is capped rather than rejected, e.g. authorised 500 and
        /// requested 650 records 500. The clearing runs on the polling thread, which reports
        /// through RecordDone.
        /// </summary>
        public bool DoRecord(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount.ToString());

            if (m_currentState != eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, expected state IDLE, currently " + m_currentState.ToString());
                return false;
            }

            if (amount > m_AutorisationAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
                amount = m_AutorisationAmount;
            }


            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, status thread not running");
                return false;
            }

            m_RecordAmount = amount;
            m_RecordStatus = -1;

            // State before signal, so the woken thread enters the ConfirmProductDelivery block.
            setCurrentState(eTerminalState.ConfirmProductDelivery);
            m_signalThreadEvent.Set();

            return true;
        }

        /// <summary>
        /// Same checks and capping as DoRecord, but clears on the caller's thread and returns the
        /// status directly: 0 on success, 1 if decoding or clearing throws, -1 when refused before
        /// any attempt. It raises no RecordDone, only StatusChange through the move to Idle.
        /// </summary>
        public int DoRecordSynchronous(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous amount=" + amount.ToString());

            if (m_currentState != eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, expected state IDLE, currently " + m_currentState.ToString());
                return -1;
            }

            if (amount > m_AutorisationAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
                amount = m_AutorisationAmount;
            }


            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, status thread not running");
                return -1;
            }

            m_RecordAmount = amount;
            m_RecordStatus = -1;

            try
            {
                BerTlv amountData = new BerTlv();
                // The approval TLV is the base of the clearing message; when it is null, because
                // the approval came only through PayEvent, the Length access throws and the catch
                // reports status 1.
                amountData.Decode(m_PendingTransactionData, 0, m_PendingTransactionData.Length);
                amountData.AddBcdTag(AmountTag, m_RecordAmount, 6);
                byte[] data = amountData.Encode();
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "After set amount: " + data.Length.ToString() + " bytes");
                // Clearing waits up to PollOkInterval (60 000 ms); any failure throws into the
                // catch.
                m_currentTerminal.EmvClearing(1, data, PollOkInterval);
                m_RecordStatus = 0;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() Record failed with exception " + e.Message);
                // On failure the reported amount falls back to the full authorised amount.
                m_RecordAmount = m_AutorisationAmount;
                m_RecordStatus = 1;
            }

            setCurrentState(eTerminalState.Idle);

            return m_RecordStatus;
        }
        /// <summary>
        /// Returns true at once when not in Cashing, whatever the current state is. Otherwise it
        /// waits on m_stateChangeEvent in slices up to a TickCount64 deadline and rechecks the
        /// state after each wake, because the event fires on every transition. E.g. timeoutMs 20000
        /// at tick 1000 gives deadline 21000; a wake at 5000 while still Cashing waits again for at
        /// most 16000 ms. Returns false once the deadline passes.
        /// </summary>
        public bool WaitForAutorisationEnd(int timeoutMs)
        {
            if (m_currentState != eTerminalState.Cashing)
            {
                /* Already out of Cashing */
                return true;
            }

            long endTimeTicks = Environment.TickCount64 + timeoutMs;

            while (Environment.TickCount64 <= endTimeTicks)
            {
                long waitTime = endTimeTicks - Environment.TickCount64;
                // If the deadline passed between the loop test and here, wait 1 ms instead, since
                // a negative value would make WaitOne wait forever (-1) or throw.
                if (waitTime <= 0)
                    waitTime = 1;
                if (m_stateChangeEvent.WaitOne((int)(waitTime)))
                {
                    if (m_currentState != eTerminalState.Cashing)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForAutorisationEnd() succeeded, state=" + m_currentState.ToString());
                        return true;
                    }
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForAutorisationEnd() timed-out");
            return false;
        }

        /// <summary>
        /// Allowed only in Cashing. It asks the terminal to cancel and returns whether that request
        /// went out without an exception; the state change itself comes later from a terminal
        /// event, which ends the Cashing wait loop on the polling thread.
        /// </summary>
        public bool CancelAutorisation()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");

            if (m_currentState != eTerminalState.Cashing)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() error, expected state Cashing, currently " + m_currentState.ToString());
                return false;
            }

            try
            {
                m_currentTerminal.EmvCancel();
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() AbortPayment failed with exception " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each pass waits for a work signal, the end event or the poll interval, then handles the
        /// current state in a fixed sequence of if blocks. Since they are not else branches, a
        /// state set in one block is handled by the next block in the same pass, e.g.
        /// NotInitialised becomes Disconnected, is connected at once, and Idle is then polled.
        /// </summary>
        private void ThreadPollingMain()
        {
            // Index order matters: WaitAny returns 0 for a work signal and 1 for the end request,
            // which the exit check tests.
            WaitHandle[] endEvents = new WaitHandle[] { m_signalThreadEvent, m_endThreadEvent };
            // Only the first wait uses 5 s; afterwards the interval switches between
            // PollOkInterval and PollNokInterval.
            int payterPollInterval = 5000;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");

            while (true)
            {
                int i = WaitHandle.WaitAny(endEvents, payterPollInterval);
                if (i == 1)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
                    break;
                }

                if (m_currentState == eTerminalState.NotInitialised)
                {
                    try
                    {
                        // The pool is created and its handlers subscribed only while the field is
                        // null; after an exception the field is cleared, so the next attempt
                        // builds a new pool.
                        if (m_terminalPool == null)
                        {
                            m_terminalPool = new RtpTerminalPool();
                            m_terminalPool.ConnectionEvent += M_terminalPool_ConnectionEvent;
                            m_terminalPool.PayEvent += M_terminalPool_PayEvent;
                            m_terminalPool.EmvEvent += M_terminalPool_EmvEvent;
                        }
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() NOTICE connexion succeeded");
                        setCurrentState(eTerminalState.Disconnected);
                    }
                    catch (Exception e)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() failed with exception " + e.Message);
                        if (m_terminalPool != null)
                        {
                            m_terminalPool = null;
                        }
                        // Stays at the long interval until a connection succeeds.
                        payterPollInterval = PollNokInterval;
                    }
                }

                if (m_currentState == eTerminalState.Disconnected)
                {
                    // On success it moves to Idle and pauses 200 ms before the Idle block polls in
                    // this same pass.
                    if (StartupProcedure())
                    {
                        setCurrentState(eTerminalState.Idle);
                        payterPollInterval = PollOkInterval;
                        Thread.Sleep(200);
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() StartupProcedure() failed, terminal still disconnected");
                        payterPollInterval = PollNokInterval;
                    }
                }

                if (m_currentState == eTerminalState.Idle)
                {
                    try
                    {
                        // An empty or null status, whether from a missing terminal or from
                        // GetStatus, counts as disconnected, so a later pass reconnects.
                        string status = "";
                        if(m_currentTerminal != null)
                        {
                            status = m_currentTerminal.GetStatus();
                        }
                        
                        if(String.IsNullOrEmpty(status))
                        {
                                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR status=NOK, reader disconnected");
                                setCurrentState(eTerminalState.Disconnected);
                                payterPollInterval = PollNokInterval;
                        }
                    }
                    catch (Exception e)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR IDLE poll failed with exception " + e.Message);
                        setCurrentState(eTerminalState.Disconnected);
                        payterPollInterval = PollNokInterval;
                    }
                }

                if (m_currentState == eTerminalState.Cashing)
                {
                    try
                    {
                        // Results arrive through PayEvent or EmvEvent on another thread; those
                        // handlers change m_currentState, which is what ends the wait loop below.
                        m_currentTerminal.EmvTransaction(BerTlv.CreateEMVPaymentTxnData(m_AutorisationAmount, null));

                        // 200 steps of 100 ms: the counter reaches 1 after 199 steps (about 19.9
                        // s), EmvCancel is sent once, then the counter stays at 0 and the loop
                        // keeps waiting until an event leaves Cashing.
                        uint cancelTimeout = 200;
                        while (m_currentState == eTerminalState.Cashing)
                        {
                            Thread.Sleep(100);
                            if (cancelTimeout > 0)
                                cancelTimeout--;
                            if (cancelTimeout == 1)
                            {
                                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ThreadPollingMain() Cashing, abort transaction");
                                m_currentTerminal.EmvCancel();
                            }
                        }
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() Cashing done, continue");
                        // Reports the status written by the event handler, e.g. 0 after Approved,
                        // by which time the state is WaitingProductDelivery or Idle.
                        NotifyPaymentDone(m_AutorisationStatus, m_AutorisationAmount);
                    }
                    catch (Exception e)
                    {
                        // After an exception during Cashing the payment fails and the state returns to
                        // Idle, where the next poll checks the terminal.
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() DoPayment failed with exception " + e.Message);                        
                        // The check keeps a result already delivered by an event from being
                        // overwritten when the state has left Cashing.
                        if (m_currentState == eTerminalState.Cashing)
                        {
                            m_AutorisationStatus = 1;
                            setCurrentState(eTerminalState.Idle);
                            NotifyPaymentDone(m_AutorisationStatus, m_AutorisationAmount);
                        }
                    }                    
                }

                // Same clearing as DoRecordSynchronous, but the result is delivered through
                // RecordDone.
                if (m_currentState == eTerminalState.ConfirmProductDelivery)
                {
                    try
                    {
                        BerTlv amountData = new BerTlv();
                        amountData.Decode(m_PendingTransactionData, 0, m_PendingTransactionData.Length);
                        amountData.AddBcdTag(AmountTag, m_RecordAmount, 6);
                        byte[] data = amountData.Encode();
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "After set amount: " + data.Length.ToString() + " bytes");
                        m_currentTerminal.EmvClearing(1, data, PollOkInterval);
                        m_RecordStatus = 0;
                    }
                    catch(Exception e)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() Record failed with exception " + e.Message);
                        m_RecordAmount = m_AutorisationAmount;
                        m_RecordStatus = 1;
                    }

                    // Status and amount are copied before the move to Idle, because StatusChange
                    // handlers may start a new sale, and DoAutorisation resets these fields.
                    int recordStatus = m_RecordStatus;
                    uint recordAmount = m_RecordAmount;
                    setCurrentState(eTerminalState.Idle);
                    NotifyRecordDone(recordStatus, recordAmount);
                }
            }

            // Only the references are dropped; no disconnect call is made here.
            if (m_terminalPool != null)
            {
                m_terminalPool = null;
            }
            if (m_currentTerminal != null)
            {
                m_currentTerminal = null;
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
            
        }

        /// <summary>
        /// Runs on the pool's callback thread. Authorized, Canceled and Refused end Cashing like
        /// the EMV handler, but no TLV is stored, so a later clearing has no base message;
        /// card-presence and pending states change nothing.
        /// </summary>
        private void M_terminalPool_PayEvent(RtpTerminalPool sender, ITerminal terminal, PaymentStatusType status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_terminalPool_PayEvent status=" + status.ToString());
            switch(status)
            {
                case PaymentStatusType.Authorized:
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
                    m_AutorisationStatus = 0;
                    setCurrentState(eTerminalState.WaitingProductDelivery);
                    break;
                case PaymentStatusType.Canceled:
                case PaymentStatusType.Refused:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed");
                    m_AutorisationStatus = 1;
                    setCurrentState(eTerminalState.Idle);
                    break;
                case PaymentStatusType.Pending:
                case PaymentStatusType.RemovedCard:
                case PaymentStatusType.WaitingCard:
                    break;
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "M_terminalPool_PayEvent unhandled status " + status.ToString());
                    break;
            }
        }

        /// <summary>
        /// The TLV is decoded before the switch, so malformed data throws here before any state
        /// change. Approved keeps the raw bytes, not the decoded object, as the base for clearing.
        /// </summary>
        private void M_terminalPool_EmvEvent(RtpTerminalPool sender, ITerminal terminal, EmvTxnStatusType status, byte[] tlv)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_terminalPool_EmvEvent status=" + status.ToString());
            BerTlv tlvData = new BerTlv();
            tlvData.Decode(tlv, 0, tlv.Length);
            switch (status)
            {
                case EmvTxnStatusType.Approved:
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
                    m_PendingTransactionData = tlv;
                    m_AutorisationStatus = 0;                    
                    setCurrentState(eTerminalState.WaitingProductDelivery);
                    break;
                case EmvTxnStatusType.CallYourBank:
                case EmvTxnStatusType.Declined:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed");
                    m_AutorisationStatus = 1;
                    setCurrentState(eTerminalState.Idle);
                    break;
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "M_terminalPool_PayEvent unhandled status " + status.ToString());
                    break;
            }                        
        }

        /// <summary>
        /// Any event other than Connect clears the terminal, so the next Idle poll gets an empty
        /// status and moves to Disconnected.
        /// </summary>
        private void M_terminalPool_ConnectionEvent(RtpTerminalPool sender, ITerminal terminal, ConnectEventType type)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ConnectionEvent() type=" + type.ToString());
            if (type == ConnectEventType.Connect)
            {
                m_currentTerminal = terminal;
              
            }
            else
            {
                m_currentTerminal = null;
            }
        }

        /// <summary>
        /// Runs on whichever thread makes the transition, so StatusChange handlers are called on
        /// the caller's thread, the polling thread or the pool callback thread. The null check
        /// covers calls after Dispose has released the event.
        /// </summary>
        private void setCurrentState(eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState.ToString() + ", previously was" + m_currentState.ToString());
            m_currentState = newState;
            if (m_stateChangeEvent != null)
            {
                m_stateChangeEvent.Set();
            }
            NotifyStatusChange(newState);

        }

        /// <summary>
        /// Builds a client adapter on the existing pool and connects with a 10 s timeout; the
        /// terminal object itself arrives later through ConnectionEvent. Any exception, including
        /// an IP string that does not parse, yields false.
        /// </summary>
        private bool StartupProcedure()
        {
            bool result = false;

            try
            {
                var adapter = new RtpClientAdapter(m_terminalPool);
                adapter.Connect(new IPEndPoint(IPAddress.Parse(m_param.payter.IPaddress), (int)m_param.payter.PortNumber), 10000);
                result = true;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed with exception " + e.Message);                
            }
            return result;
        }

        /// <summary>
        /// Each Notify helper raises its event on the calling thread, and only when a subscriber is
        /// attached.
        /// </summary>
        private void NotifyInsertedCard(bool inserted)
        {
            if (InsertedCard != null)
                InsertedCard(inserted);
        }

        private void NotifyStatusChange(eTerminalState newState)
        {
            if (StatusChange != null)
                StatusChange(newState);
        }

        private void NotifyPaymentDone(int status, uint amount)
        {
            if (PaymentDone != null)
                PaymentDone(status, amount);
        }

        private void NotifyRecordDone(int status, uint amount)
        {
            if (RecordDone != null)
                RecordDone(status, amount);
        }

        private void NotifyDisplay(string message, uint displayDurationMs)
        {
            if (Display != null)
                Display(message, displayDurationMs);
        }

    }
}
