/*
 * Runs a card-payment terminal through a small state machine on one background polling thread,
 * while caller threads start and end each payment. DoAutorisation stores the amount, sets Cashing
 * and wakes the thread, which calls StartTransaction on the terminal client. If the client's
 * delivery-box callback arrives during that call, the payment is reported done and the state moves
 * to WaitingProductDelivery. In that state DoRecordSynchronous confirms the final amount, and the
 * thread reports the record result once StartTransaction returns. Every state change goes through
 * setCurrentState, which pulses the event the WaitFor methods block on and raises StatusChange.
 */
using System;
using System.IO;
using System.Threading;
using Elvotor.Util;

namespace payment_device_ccvinsync
{
    class CBThread : IDisposable
    {
        #region Delegates

        public delegate void DisplayMessageHandler(string message);

        public delegate void InsertedCardHandler(bool inserted);

        /// <summary>
        /// Status is 0 when the delivery box signalled success, otherwise the terminal client's
        /// returned code cast to int; amount is the authorised amount.
        /// </summary>
        public delegate void PaymentDoneHandler(int status, uint amount);

        /// <summary>
        /// Status is the code StartTransaction returned, cast to int, with Aborted turned into None
        /// when the record amount is 0; amount is m_RecordAmount, which stays 0 if no record was
        /// requested.
        /// </summary>
        public delegate void RecordDoneHandler(int Status, uint amount);

        public delegate void StatusChangeHandler(eTerminalState newState);

        public delegate void TicketHandler(MIDARIAInterface.MIDARIATicketType typeTicket, string texteTicket);

        #endregion

        #region Attributes

        private const string ModuleName = "CBThread";

        public event InsertedCardHandler InsertedCard;

        public event StatusChangeHandler StatusChange;

        public event PaymentDoneHandler PaymentDone;

        public event RecordDoneHandler RecordDone;

        public event TicketHandler Ticket;

        public event DisplayMessageHandler DisplayMessage;

        /// <summary>
        /// Poll timeouts in milliseconds for the thread's WaitAny: 60000 (one minute) once the
        /// terminal is up, 300000 (five minutes) after a failed start-up; DoAutorisation's signal
        /// wakes the thread sooner.
        /// </summary>
        private const int PollOkInterval = 60000;
        private const int PollNokInterval = 300000;

        /// <summary>
        /// Auto-reset and set on every state change, so each Set releases a single WaitOne and the
        /// WaitFor methods must re-check the state after waking.
        /// </summary>
        private AutoResetEvent m_stateChangeEvent = new AutoResetEvent(false);

        /// <summary>
        /// Manual-reset so it stays set once Dispose signals it, and the thread still sees it on a
        /// later WaitAny even if the signal event wins one.
        /// </summary>
        private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);

        /// <summary>
        /// Set by DoAutorisation so the thread starts the transaction at once instead of at the
        /// next poll timeout.
        /// </summary>
        private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);

        private MIDARIAInSyncParam m_param;

        private MIDARIAInterface m_MIDARIAClient;

        /// <summary>
        /// Read and written by the polling thread, the public methods and the client callbacks; it
        /// starts as NotInitialised, the enum's zero value.
        /// </summary>
        private eTerminalState m_currentState;

        private Thread m_threadHandle;

        /// <summary>
        /// Passed to StartTransaction cast to int, so only amounts up to int.MaxValue go through
        /// unchanged.
        /// </summary>
        private uint m_AutorisationAmount;

        private uint m_RecordAmount;

        private string m_currency = "CHF";

        /// <summary>
        /// -1 means no outcome yet; DoAutorisation resets both statuses to -1 before each payment.
        /// </summary>
        private int m_AutorisationStatus = -1;

        private int m_RecordStatus = -1;

        /// <summary>
        /// Copied into the terminal client just before each StartTransaction, so a change applies
        /// from the next authorisation on.
        /// </summary>
        private string m_currentLanguage = "fr";

        #endregion

        #region States

        /// <summary>
        /// The shown code moves NotInitialised to Disconnected to Idle at start-up, then Idle to
        /// Cashing for each payment and back to Idle, either directly or through
        /// WaitingProductDelivery.
        /// </summary>
        public enum eTerminalState
        {
            NotInitialised = 0,

            Disconnected = 1,

            Busy = 2,

            Idle = 3,

            Cashing = 4,

            WaitingProductDelivery = 5
        }

        #endregion

        //==========================================================

        #region Constructor

        public CBThread(MIDARIAInSyncParam param)
        {
            m_param = param;
            // Polling runs from construction; the first wait lasts 5 s before the client is built.
            m_threadHandle = new Thread(ThreadPollingMain);
            m_threadHandle.Start();
        }

        #endregion

        #region Destructor and Dispose

        /// <summary>
        /// Runs the same shutdown, including the join of up to 30 s, when the object is collected
        /// without Dispose having been called.
        /// </summary>
        ~CBThread()
        {
            Dispose();
        }

        /// <summary>
        /// Signals the thread and joins it for up to 30 s; on timeout it returns before disposing
        /// the events, so the thread still running keeps valid handles and a later call can retry.
        /// After a full run the thread field and the events are null, so a second call skips every
        /// step.
        /// </summary>
        public void Dispose()
        {
            // First, kill state thread
            if (m_threadHandle != null)
            {
                // Signal thread to quit
                m_endThreadEvent.Set();

                // Wait for thread to quit with 30 sec timeout
                if (!m_threadHandle.Join(30000))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Waiting for thread end timeout, handles left to the thread");
                    return;
                }

                // Release thread
                m_threadHandle = null;
            }

            // Cleanup
            if (m_endThreadEvent != null)
            {
                // Events are released only after the join succeeds, since the thread waits on the
                // first two.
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

        #endregion

        #region Properties

        public eTerminalState CurrentState
        {
            get { return m_currentState; }
        }

        public uint AutorisationAmount
        {
            get { return m_AutorisationAmount; }
        }


        /// <summary>
        /// -1 until the payment ends, 0 after the delivery box, otherwise the client's code as int;
        /// it is written before the state change, so a caller woken by WaitForAutorisationEnd reads
        /// the final value.
        /// </summary>
        public int AutorisationStatus
        {
            get { return m_AutorisationStatus; }
        }

        public string CurrentLanguage
        {
            set { m_currentLanguage = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Accepted only in Idle with the thread alive. It returns as soon as the request is
        /// queued; the outcome arrives through PaymentDone, StatusChange or WaitForAutorisationEnd.
        /// The currency is passed to the client as given.
        /// </summary>
        public bool DoAutorisation(uint amount, string currency)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount + " currency=" + currency);
            if (m_currentState != eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState);
                return false;
            }

            // Check thread running
            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, status thread not running");
                return false;
            }

            m_currency = currency;
            m_AutorisationAmount = amount;
            m_AutorisationStatus = -1;
            m_RecordAmount = 0;
            m_RecordStatus = -1;

            // State is set before the signal: if the thread woke first it would still see Idle,
            // consume the auto-reset signal, and start the transaction only at the next poll
            // timeout.
            setCurrentState(eTerminalState.Cashing);

            // Signal thread
            m_signalThreadEvent.Set();

            return true;
        }

        /// <summary>
        /// Accepted only in WaitingProductDelivery. It sends the final amount and blocks up to 15 s
        /// until the polling thread leaves that state. It returns m_RecordStatus, which the code
        /// treats as success when 0, or -1 for a wrong state, a stopped thread or a timeout.
        /// </summary>
        public int DoRecordSynchronous(uint amount)
        {
            int status = -1;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous amount=" + amount);
            if (m_currentState != eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                   "DoRecordSynchronous() error, expected state IDLE, currently " + m_currentState);
                return -1;
            }

            // Check record <= autorisation
            if (amount > m_AutorisationAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                   "DoRecordSynchronous() error, record amount " + amount + " > autorisation amount " + m_AutorisationAmount);
                // The amount is clamped, not rejected: with 500 authorised, a request for 700
                // records 500.
                amount = m_AutorisationAmount;
            }

            // Check thread running
            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, status thread not running");
                return -1;
            }

            m_RecordAmount = amount;
            m_RecordStatus = -1;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount);
            m_MIDARIAClient.ConfirmPayment(m_RecordAmount);
            // WaitForRecordEnd returns true at once if the state has already left
            // WaitingProductDelivery; the thread writes m_RecordStatus before changing state, so
            // the value read next is its final one.
            if (!WaitForRecordEnd(15000))
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() ERROR timeout waiting for record end");
            else
            {
                status = m_RecordStatus;
                if (status == 0)
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous() NOTICE Record successful");
                else
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() ERROR Record failed with err " + status);
            }

            return status;
        }

        /// <summary>
        /// Returns true at once outside Cashing. Otherwise it waits on the state event for the time
        /// left and re-checks the state after each wake: with 10000 ms and a wake after 3000 ms
        /// while still Cashing, the next wait is about 7000 ms. A Set left over from an earlier
        /// change only causes one extra loop.
        /// </summary>
        public bool WaitForAutorisationEnd(int timeoutMs)
        {
            if (m_currentState != eTerminalState.Cashing)
                return true;

            // TickCount64 is a 64-bit millisecond count, so the deadline does not wrap; because
            // timeoutMs is an int, dt stays within int range for WaitOne.
            long endTime = Environment.TickCount64 + timeoutMs;

            while (Environment.TickCount64 <= endTime)
            {
                var dt = endTime - Environment.TickCount64;
                // A remaining time of 0 becomes 1 ms, so the last pass still waits briefly.
                if (dt <= 0)
                    dt = 1;

                if (m_stateChangeEvent.WaitOne((int)dt))
                {

                    if (m_currentState != eTerminalState.Cashing)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForAutorisationEnd() succeeded, state=" + m_currentState);
                        return true;
                    }
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForAutorisationEnd() timed-out");
            return false;
        }

        /// <summary>
        /// Same deadline loop as WaitForAutorisationEnd, ending when the state leaves
        /// WaitingProductDelivery; both share one auto-reset event, so one Set wakes only one of
        /// them.
        /// </summary>
        public bool WaitForRecordEnd(int timeoutMs)
        {
            if (m_currentState != eTerminalState.WaitingProductDelivery)
                return true;

            long endTime = Environment.TickCount64 + timeoutMs;

            while (Environment.TickCount64 <= endTime)
            {
                long dt = endTime - Environment.TickCount64;
                if (dt <= 0)
                    dt = 1;

                if (m_stateChangeEvent.WaitOne((int)dt))
                {

                    if (m_currentState != eTerminalState.WaitingProductDelivery)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForRecordEnd() succeeded, state=" + m_currentState);
                        return true;
                    }
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForRecordEnd() timed-out");
            return false;
        }

        /// <summary>
        /// Allowed only in Cashing, while the polling thread is normally inside StartTransaction.
        /// It does not change the state itself; the thread sets Idle when StartTransaction returns
        /// a non-None code while still in Cashing.
        /// </summary>
        public bool CancelAutorisation()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");

            if (m_currentState != eTerminalState.Cashing)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                   "CancelAutorisation() error, expected state Cashing, currently " + m_currentState);
                return false;
            }

            MIDARIAInterface.MIDARIAItfErrorCode status = m_MIDARIAClient.CancelTransaction();
            if (status == MIDARIAInterface.MIDARIAItfErrorCode.None)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Cancel() suceeded");
                return true;
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() failed with err " + status);
                return false;
            }
        }

        #endregion

        #region Timer

        /// <summary>
        /// Each pass waits for the signal, the end event or the poll timeout, then handles
        /// NotInitialised, Disconnected and Cashing in that order as separate checks, so one pass
        /// can go from NotInitialised to Idle. For example, the first pass, after 5 s, builds the
        /// client, reaches Disconnected, gets 0 from StartupProcedure and ends in Idle with a 60 s
        /// interval.
        /// </summary>
        private void ThreadPollingMain()
        {
            int status;
            // WaitAny returns the lowest signalled index, so if both events are set the signal is
            // served first, and the still-set manual end event stops the loop on the next pass.
            WaitHandle[] waitHandleList = { m_signalThreadEvent, m_endThreadEvent };

            int pollInterval = 5000;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");

            while (true)
            {
                if (WaitHandle.WaitAny(waitHandleList, pollInterval) == 1)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
                    break;
                }

                // Create MIDARIA interface
                if (m_currentState == eTerminalState.NotInitialised)
                {
                    // Create client interface
                    status = 0;
                    // The client is created, and its three callbacks subscribed, only while the
                    // field is null.
                    if (m_MIDARIAClient == null)
                    {
                        // The client's own log goes to a file in the global log folder; the four
                        // ports are passed in the order 0a, 1a, 0b, 1b.
                        m_MIDARIAClient = new MIDARIAInterface(m_param.terminal.IpAddress, m_param.terminal.Port0a, m_param.terminal.Port1a, m_param.terminal.Port0b, m_param.terminal.Port1b, Path.Combine(m_param.global.LogFilePath, "Log_MIDARIA.log"), m_param.terminal.MIDARIALogLevel);
                        m_MIDARIAClient.Ticket += m_MIDARIAClient_OnTicket;
                        m_MIDARIAClient.DeliveryBox += m_MIDARIAClient_OnDeliveryBox;
                        m_MIDARIAClient.DisplayMessage += M_MIDARIAClient_DisplayMessage;
                        status = 0;
                    }

                    if (status == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Build MIDARIA client succeeded, go to disconnected state");
                        setCurrentState(eTerminalState.Disconnected);
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Build MIDARIA client failed with err " + status);
                        pollInterval = PollOkInterval;
                    }
                }

                // Disconnected state => try to reconnect
                if (m_currentState == eTerminalState.Disconnected)
                {
                    // Silent start-up procedure
                    status = StartupProcedure();

                    // Check result
                    if (status == 0)
                    {
                        setCurrentState(eTerminalState.Idle);
                        pollInterval = PollOkInterval;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() failed, terminal still disconnected");
                        pollInterval = PollNokInterval;
                    }
                }

                // Cashing state => check autorisation end
                if (m_currentState == eTerminalState.Cashing)
                {
                    m_MIDARIAClient.m_Language = m_currentLanguage;
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Language set to " + m_currentLanguage);

                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start autorisation amount=" + m_AutorisationAmount + " currency=" + m_currency);

                    // The delivery-box callback may change the state while this call runs, which
                    // is why the state is read again afterwards.
                    MIDARIAInterface.MIDARIAItfErrorCode midariaStatus = m_MIDARIAClient.StartTransaction((int)m_AutorisationAmount, m_currency);

                    // A ReprintLastTicket result gets one retry: a 2 s pause, a reprint request,
                    // another 2 s pause, then StartTransaction again, whose result is used
                    // whatever it is.
                    if (midariaStatus == MIDARIAInterface.MIDARIAItfErrorCode.ReprintLastTicket)
                    {
                        Thread.Sleep(2000);
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() ReprintLastTicket required");
                        m_MIDARIAClient.ReprintLastTicket();
                        Thread.Sleep(2000);

                        midariaStatus = m_MIDARIAClient.StartTransaction((int)m_AutorisationAmount, m_currency);
                    }

                    if (midariaStatus == MIDARIAInterface.MIDARIAItfErrorCode.None)
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
                    else
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed with err " + midariaStatus);

                    status = (int)midariaStatus;

                    // Remark: delivery box event may have been received in between
                    // If still in cashing state, transiton to idle
                    if (m_currentState == eTerminalState.Cashing)
                    {
                        // Still in Cashing means no delivery box came. The payment ends here
                        // either way, with the returned code as the status.
                        if (midariaStatus != MIDARIAInterface.MIDARIAItfErrorCode.None)
                        {
                            // Status is stored before the state change, so a caller woken by
                            // WaitForAutorisationEnd, or a PaymentDone handler reading
                            // AutorisationStatus, sees the final value.
                            m_AutorisationStatus = status;

                            setCurrentState(eTerminalState.Idle);
                            NotifyPaymentDone(status, m_AutorisationAmount);
                        }
                        else
                        {
                            // Reached when StartTransaction returns None with no delivery box; the
                            // payment is still closed as Idle, and PaymentDone carries the None
                            // code.
                            LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ThreadPollingMain Autorisation() WARNING, received OK and current state != Cashing, =" + m_currentState);
                            m_AutorisationStatus = status;

                            setCurrentState(eTerminalState.Idle);
                            NotifyPaymentDone(status, m_AutorisationAmount);
                        }

                    }
                    else if (m_currentState == eTerminalState.WaitingProductDelivery)
                    {
                        // Record the transaction now, while user is gathering the product
                        if (midariaStatus == MIDARIAInterface.MIDARIAItfErrorCode.None)
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain NOTICE Autorisation() done, Record succeeded");
                        else
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain NOTICE Autorisation() done, Record failed with err " + midariaStatus);

                        // Heuristics disgusting but must fix PAX bugs
                        if (m_RecordAmount == 0 && midariaStatus == MIDARIAInterface.MIDARIAItfErrorCode.Aborted)
                        {
                            // m_RecordAmount is 0 when DoRecordSynchronous recorded 0 or was never
                            // called, since DoAutorisation resets it.
                            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                               "ThreadPollingMain() NOTICE Recorded 0, received Aborted, consider OK");
                            midariaStatus = MIDARIAInterface.MIDARIAItfErrorCode.None;
                        }

                        // Status is stored first so that DoRecordSynchronous, woken by the change
                        // to Idle, returns it.
                        m_RecordStatus = (int)midariaStatus;
                        // Copied before the state change because handlers run synchronously and
                        // could start a new DoAutorisation that resets m_RecordAmount to 0.
                        uint recordAmount = m_RecordAmount;

                        setCurrentState(eTerminalState.Idle);
                        NotifyRecordDone((int)midariaStatus, recordAmount);
                    }
                    else
                    {
                        // Reached if the state is neither Cashing nor WaitingProductDelivery after
                        // the call; it is only logged, and neither PaymentDone nor RecordDone is
                        // raised.
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain Autorisation() returned status=" + midariaStatus + " currentState=" + m_currentState);
                    }
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
        }


        private void M_MIDARIAClient_DisplayMessage(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NOTICE midariaClient_DisplayMessage() message=" + message);
            NotifyDisplayMessage(message);
        }


        /// <summary>
        /// Only in Cashing does it mark the authorisation as 0, move to WaitingProductDelivery and
        /// raise PaymentDone(0), which releases WaitForAutorisationEnd while StartTransaction is
        /// still running. In any other state the callback is only logged.
        /// </summary>
        private void m_MIDARIAClient_OnDeliveryBox()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OnDeliveryBox()");
            if (m_currentState == eTerminalState.Cashing)
            {
                m_AutorisationStatus = 0;

                setCurrentState(eTerminalState.WaitingProductDelivery);
                NotifyPaymentDone(0, m_AutorisationAmount);
            }
            else
            {
                // Should never happen
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OnDeliveryBox() ERROR current state = " + m_currentState +
                   ", expected Cashing");
            }
        }

        private void m_MIDARIAClient_OnTicket(MIDARIAInterface.MIDARIATicketType TypeTicket, String texteTicket)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_MIDARIAClient_OnTicket() NOTICE TypeTicket=" + TypeTicket);
            NotifyTicket(TypeTicket, texteTicket);
        }

        #endregion

        //==========================================================

        #region Private Methods

        private void setCurrentState(eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName,
                "New terminal state: " + newState + ", previously was" + m_currentState);
            // Assigned before the event is set, so a woken waiter already sees the new state;
            // StatusChange handlers then run synchronously on whichever thread made the change.
            m_currentState = newState;

            // Null after Dispose, in which case only the signalling is skipped.
            if (m_stateChangeEvent != null)
            {
                m_stateChangeEvent.Set();
            }

            NotifyStatusChange(newState);
        }

        private int StartupProcedure()
        {
            // Returns 0 unconditionally, so the Disconnected branch always moves to Idle on its
            // first pass.
            return 0;
        }

        #endregion

        #region Events to upper layers

        private void NotifyInsertedCard(bool inserted)
        {
            if (InsertedCard != null)
            {
                InsertedCard(inserted);
            }
        }

        /// <summary>
        /// Each Notify method invokes its event synchronously on the calling thread and does
        /// nothing when no handler is subscribed.
        /// </summary>
        private void NotifyStatusChange(eTerminalState newState)
        {
            if (StatusChange != null)
            {
                StatusChange(newState);
            }
        }

        private void NotifyPaymentDone(int status, uint amount)
        {

            if (PaymentDone != null)
            {
                PaymentDone(status, amount);
            }
        }

        private void NotifyRecordDone(int status, uint amount)
        {
            if (RecordDone != null)
            {
                RecordDone(status, amount);
            }
        }


        private void NotifyTicket(MIDARIAInterface.MIDARIATicketType ticketType, string ticketText)
        {
            if (Ticket != null)
            {
                Ticket(ticketType, ticketText);
            }
        }

        private void NotifyDisplayMessage(string message)
        {
            if (DisplayMessage != null)
            {
                DisplayMessage(message);
            }
        }

        #endregion
    }
}
