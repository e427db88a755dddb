/*
 * Drives a payment terminal through IxdaraClient from one background polling thread, while the
 * host application calls in from its own threads. Public calls check the state, store amounts,
 * language and merchant account in fields, switch m_currentState and signal m_signalThreadEvent.
 * The polling thread then acts on whatever state it finds: it initialises the client, runs the
 * startup sequence, polls while Idle, performs authorisations and record confirmations, and
 * replays transactions saved as Transac_*.xml under TicketPath. StatusChange is raised on the
 * thread that changes the state, and PaymentDone and RecordDone on the polling thread. A
 * successful authorisation is saved to disk first and deleted once its record succeeds, so an
 * unconfirmed payment can be retried later.
 */
using System;
using System.Threading;
using Elvotor.Util;
using System.IO;

namespace payment_device_ixdara
{
    /// <summary>
    /// Owns the polling thread, which keeps the object reachable while it runs, so only an explicit
    /// Dispose ends it.
    /// </summary>
    class CBThread : IDisposable
    {
        /// <summary>
        /// Tag passed to every LogFile.WriteLine call so the log lines can be told apart.
        /// </summary>
        private const string ModuleName = "CBThread";
        /// <summary>
        /// One minute in milliseconds (1 × 60 × 1000 = 60000). It is the wait between polls while
        /// the terminal answers, the wait after a failed Initialize, and the Join timeout in
        /// Dispose.
        /// </summary>
        private const int PollOkInterval = 1 * 60 * 1000;
        /// <summary>
        /// Five minutes in milliseconds (300000), the wait between reconnection attempts while the
        /// terminal is not answering.
        /// </summary>
        private const int PollNokInterval = 5 * 60 * 1000;

        // Input data
        private IxdaraParam m_param;

        /// <summary>
        /// Created lazily by the polling thread on its first NotInitialised pass and kept for the
        /// object's lifetime. Until then it is null, so members that use it only work after
        /// initialisation has started.
        /// </summary>
        private IxdaraClient m_client;

        /// <summary>
        /// The polling thread moves through NotInitialised, Disconnected and Idle on its own.
        /// Callers only make two moves: Idle to Cashing through DoAutorisation, and
        /// WaitingProductDelivery to ConfirmProductDelivery through DoRecord.
        /// </summary>
        public enum eTerminalState
        {
            NotInitialised,
            Disconnected,
            Busy, // Disabled state, or State cannot be determined
            Idle, // Active/inactive, ready to start a Payment
            Cashing, // Active, payment in progress
            WaitingProductDelivery, // Active, autorisation done, waiting to print the ticket, then call record_confirm
            ConfirmProductDelivery, // Active, APM has called record_confirm, waiting for terminal to finish
            SpecialTreatment, // Executing a special operation like code repriorisation
        }
        /// <summary>
        /// Read without a lock from several threads. Only setCurrentStateIf turns a check and its
        /// update into one step.
        /// </summary>
        private eTerminalState m_currentState;
        /// <summary>
        /// Guards the compare-and-set in setCurrentStateIf only. setCurrentState writes without
        /// taking it.
        /// </summary>
        private readonly object m_stateLock = new object();
        private Thread m_threadHandle;
        /// <summary>
        /// Set through the out parameter of m_client.Autorisation, and later used by Record and for
        /// the Transac_ file name.
        /// </summary>
        private IxdaraTransaction m_currentTransac;

        //Autorisation parameters
        private uint m_AutorisationAmount;

        //record parameters
        private uint m_RecordAmount;

        //language setting
        private string m_language;

        /// <summary>
        /// Auto-reset and set on every state change. WaitForAutorisationEnd consumes it, so one
        /// signal wakes one wait.
        /// </summary>
        AutoResetEvent m_stateChangeEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset, so once Dispose sets it, it stays set until the thread sees it.
        /// </summary>
        ManualResetEvent m_endThreadEvent = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset wake-up for the polling thread. Without it, a new request would wait for the
        /// current poll timeout, up to five minutes.
        /// </summary>
        AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false);

        /// <summary>
        /// Starts at -1. StartupProcedure replaces it with the first active account before the
        /// thread reaches Idle, where it is used as an index.
        /// </summary>
        int m_MerchantAccountNumber = -1;

        /// <summary>
        /// Compared against DateTime.Now on each Idle pass. Reaching it forces a reconnection
        /// sequence.
        /// </summary>
        DateTime m_NextMaintenanceDateTime;

        // Text to display
        string m_TextToDisplay;
        // Flag to force display of text
        bool m_ForceDisplayUpdate;

        #region Custom constructor and Dispose functions
        /// <summary>
        /// The thread starts straight away. Its first wait lasts up to 5 seconds before it tries to
        /// initialise the client.
        /// </summary>
        public CBThread(IxdaraParam param)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CBThread()");

            m_param = param;

            //Create the state thread (and try to connect shall we say)
            m_threadHandle = new Thread(ThreadPollingMain);
            m_threadHandle.Start();

            // Start next maintainance proceedure calculation
            m_NextMaintenanceDateTime = CalculateNextMaintenance(param.global.MaintenanceTimeStart, param.global.MaintenanceTimeStop);
        }
        /// <summary>
        /// Runs only once the object is unreachable. While the polling thread is alive that does
        /// not happen, so it cannot replace an explicit Dispose.
        /// </summary>
        ~CBThread()
        {
            Dispose();
        }
        public void Dispose()
        {
            if (m_threadHandle != null)
            {
                // Try to stop thread
                m_endThreadEvent.Set();
                // Join waits up to PollOkInterval (60 s). The thread may be blocked inside a long
                // terminal call, and it only checks m_endThreadEvent between passes.
                if (m_threadHandle.Join(PollOkInterval) == false)
                {
                    // This should never happen !
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Dispose() ERROR Waiting for thread end timeout");
                    // The thread still uses the wait handles, so they are kept until it has ended.
                    return;
                }
                // Clearing the handle also makes DoAutorisation and DoRecord refuse new requests.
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
        #endregion
        #region Propety Getters
        public eTerminalState CurrentState => m_currentState;
        public uint AutorisationAmount => m_AutorisationAmount;
        /// <summary>
        /// Returns -1 when reading the transaction throws, for instance while no transaction has
        /// been stored yet.
        /// </summary>
        public int AutorisationStatus
        {
            get
            {
                try
                {
                    return m_currentTransac.autorisation_status;
                }
                catch
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "AutorisationStatus() failed");
                    return -1;
                }
            }
        }
        /// <summary>
        /// Requires m_client, which exists only after the polling thread's first initialisation
        /// attempt.
        /// </summary>
        public IxdaraClient.eTerminalModel TerminalModel => m_client.GetTerminalModel();
        #endregion
        #region Public functions
        public delegate void InsertedCardHandler(bool inserted);
        public event InsertedCardHandler InsertedCard;

        public delegate void StatusChangeHandler(eTerminalState newState);
        public event StatusChangeHandler StatusChange;

        /// <summary>
        /// Async request of a new autorisation
        /// </summary>
        /// <param name="amount">Autorisation amount</param>
        /// <returns>True threatment started, False error not in the Idle state</returns>
        public bool DoAutorisation(uint amount, byte merchantAccountNumber, string language)
        {
            // The first state check below is a quick rejection. The compare-and-set further down
            // is what actually guards against a concurrent change by the polling thread.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount.ToString() + " merchantAccount=" + merchantAccountNumber.ToString());

            // Check that the engine isn't already busy
            if (m_currentState != eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState.ToString());
                return false;
            }

            // Check if the status thread is started
            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, status thread not running");
                return false;
            }

            // Check if the specified merchant account is valid
            bool ok = false;
            // An index outside merchantParams throws, and the empty catch treats that like an
            // inactive account. An inactive or missing account makes the call return false.
            try
            {
                if (m_param.merchantParams[merchantAccountNumber].ActiveFlag) ok = true;
            }
            catch
            {
            }
            if (ok == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, merchant account is inactive");
                return false;
            }

            // Update parameters
            m_AutorisationAmount = amount;
            // Resetting the record amount here keeps a value from an earlier payment from being
            // used by this one.
            m_RecordAmount = 0;
            // These fields are written before the state switch so that the polling thread sees
            // them once it observes Cashing.
            m_MerchantAccountNumber = merchantAccountNumber;
            m_language = language;

            // The polling thread can leave Idle between the earlier check and this line, for
            // example on a failed display or on maintenance. The atomic switch makes sure Cashing
            // is only entered from Idle.
            if (setCurrentStateIf(eTerminalState.Idle, eTerminalState.Cashing) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState.ToString());
                return false;
            }
            // Wakes the polling thread at once, so the authorisation starts without waiting for
            // the poll timeout.
            m_signalThreadEvent.Set();
            return true;
        }

        public delegate void TicketHandler(IxdaraClient.eTypeTicket typeTicket, string texteTicket);
        public event TicketHandler Ticket;

        public delegate void PaymentDoneHandler(int status, uint amount);
        public event PaymentDoneHandler PaymentDone;

        /// <summary>
        /// Async request to do the record_confirm
        /// </summary>
        /// <param name="Amount">Payment amount</param>
        public bool DoRecord(uint amount)
        {
            // Asynchronous counterpart of DoRecordSynchronous. The polling thread performs the
            // record and reports it through RecordDone.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount.ToString());

            // Check the state
            if (m_currentState != eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, expected state IDLE, currently " + m_currentState.ToString());
                return false;
            }

            // Check value of amount, if incorrect val then false replace by Autorisation
            if (amount > m_AutorisationAmount)
            {
                // The record amount is clamped to the authorised amount instead of being rejected.
                // For example, authorised 500 and requested 700 gives a record of 500.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
                amount = m_AutorisationAmount;
            }

            // Check if the status thread is started
            if (m_threadHandle == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, status thread not running");
                return false;
            }

            // Update record amount
            m_RecordAmount = amount;

            //Prepare the setting to receive the orders
            setCurrentState(eTerminalState.ConfirmProductDelivery);
            // The state was switched before this signal, so the woken thread finds
            // ConfirmProductDelivery and runs m_client.Record.
            m_signalThreadEvent.Set();
            return true;
        }

        /// <summary>
        /// Runs Record on the caller's thread and returns its status, or -1 when the state is not
        /// WaitingProductDelivery. The polling thread has no block for WaitingProductDelivery, so
        /// it does not touch the transaction meanwhile. RecordDone is not raised here.
        /// </summary>
        public int DoRecordSynchronous(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount.ToString());

            // Check the state
            if (m_currentState != eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, expected state IDLE, currently " + m_currentState.ToString());
                return -1;
            }

            // Check value of amount, if incorrect val then false replace by Autorisation
            if (amount > m_AutorisationAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, record amount " + amount.ToString() + " > autorisation amount " + m_AutorisationAmount.ToString());
                amount = m_AutorisationAmount;
            }

            // Update record amount
            m_RecordAmount = amount;
            
            //Start the record
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount.ToString());
            int status;
            // The third argument is true here, while TreatPendingTransactions passes false for
            // replays.
            status = m_client.Record(m_RecordAmount, m_currentTransac, true);
            if (status == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");

                // Delete file kept for reference
                string f = Path.Combine(m_param.global.TicketPath, "Transac_" + m_currentTransac.reference + ".xml");
                // The file was written after the authorisation succeeded, and removing it stops
                // TreatPendingTransactions from replaying a transaction that is already recorded.
                if (File.Exists(f)) File.Delete(f);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status.ToString());

                // Save transaction to file, for later record_confirm
                m_currentTransac.SaveToFile(Path.Combine(m_param.global.TicketPath, "Transac_" + m_currentTransac.reference + ".xml"));
            }

            // Return to Idle Mode
            setCurrentState(eTerminalState.Idle);
            // The terminal call runs on the caller's thread, after the state has already returned
            // to Idle.
            m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);

            return status;
        }

        public delegate void RecordDoneHandler(int Status, uint amount);
        public event RecordDoneHandler RecordDone;


        /// <summary>
        /// Returns true immediately if the state is not Cashing, so it cannot tell "never started"
        /// from "already finished".
        /// </summary>
        public bool WaitForAutorisationEnd(int timeoutMs)
        {
            if (m_currentState != eTerminalState.Cashing)
            {
                // Not started or already completed
                return true;
            }
            // Uses an absolute deadline on the 64-bit tick count. Spurious wake-ups, caused by
            // other state changes or stale signals, do not extend the total wait. With timeoutMs
            // 30000 it gives up about 30 s after the call.
            long endTimeMs = Environment.TickCount64 + timeoutMs;
            while (Environment.TickCount64 <= endTimeMs)
            {

                Int64 remains = endTimeMs - Environment.TickCount64;
                // The remaining time is read again after the loop test and can fall to zero or
                // below. A value of -1 passed to WaitOne would mean waiting forever, so it is
                // clamped to 1 ms.
                if (remains <= 0)
                {
                    remains = 1;
                }
                // The auto-reset event can hold a signal from an earlier transition, so the state
                // is checked as well. A wake-up while still in Cashing just loops.
                if ((m_stateChangeEvent.WaitOne((int)remains) == true) && (m_currentState != eTerminalState.Cashing))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForAutorisationEnd() succeeded, state=" + m_currentState.ToString());
                    return true;
                }
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForAutorisationEnd() timed-out");
            return false;
        }

        /// <summary>
        /// Runs on the caller's thread while the polling thread is usually blocked inside
        /// Autorisation. The state change to Idle or WaitingProductDelivery still comes from the
        /// polling thread once that call returns.
        /// </summary>
        public bool CancelAutorisation()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");

            // Check the state
            if (m_currentState != eTerminalState.Cashing)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() error, expected state Cashing, currently " + m_currentState.ToString());
                return false;
            }

            int r = m_client.Cancel();
            if (r == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Cancel() suceeded");
                return true;
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() failed with err " + r.ToString());
            return false;
        }

        public void SetMerchantAccountNumber(byte number)
        {
            // The parameter is a byte, so this single upper-bound check covers every invalid
            // value.
            if (number < m_param.merchantParams.Length)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetMerchantAccountNumber() " + number.ToString());
                // StartupProcedure resets this to the first active account on every reconnection,
                // so the value chosen here lasts only until the next startup sequence.
                m_MerchantAccountNumber = number;
                // Refresh Welcome message if we are iddle
                if (m_currentState == eTerminalState.Idle)
                {
                    // Goes through DisplayText, so the terminal is addressed from the polling
                    // thread and not from the caller's thread.
                    DisplayText(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetMerchantAccountNumber() ERROR, does not exists");
            }
        }
        #endregion
        #region PollingThread
        private void ThreadPollingMain()
        {
            int status;
            // The order of the handles matters. WaitAny returns the lowest signalled index, so a
            // pending request (0) is handled in one more pass before the exit request (1) is seen.
            WaitHandle[] events = new WaitHandle[2] { m_signalThreadEvent, m_endThreadEvent };
            // The initial 5 s gives a quick first connection attempt. The value is later replaced
            // by PollOkInterval or PollNokInterval depending on the terminal's health.
            int eventTimeout = 5000;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");
            // A timeout is treated like a signal and runs a full pass. The state blocks below are
            // tested in sequence against the current state, so one pass can go from NotInitialised
            // through Disconnected to Idle, or from Cashing straight on to the next test.
            while (true)
            {

                // Wait for exit or start of transaction
                if (WaitHandle.WaitAny(events, eventTimeout) == 1)
                {
                    // m_endThreadEvent received, exit now
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
                    break;
                }

                // Open Communication pipe and check the sate
                if (m_currentState == eTerminalState.NotInitialised)
                {
                    // The client is created only once. A failed Initialize later reuses the same
                    // instance and its event subscriptions instead of subscribing again.
                    if (m_client == null)
                    {
                        try
                        {
                            m_client = new IxdaraClient(m_param);
                            m_client.DisplayMessageEvent += m_client_DisplayMessageEvent;
                            m_client.TicketEvent += m_client_TicketEvent;
                            m_client.CardInsertedEvent += m_client_CardInsertedEvent;
                        }
                        catch (Exception err)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR failed to create client with exception " + err.Message);
                        }
                    }
                    if (m_client != null)
                    {
                        // Only a status of 0 moves on to Disconnected. A failed construction is
                        // reported as -1.
                        status = m_client.Initialize();
                    }
                    else
                    {
                        status = -1;
                    }
                    if (status == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Initialize() succeeded");
                        // Switch to Disconnected status
                        setCurrentState(eTerminalState.Disconnected);
                    }
                    else
                    {
                        // Stays in NotInitialised, and the whole sequence runs again after one
                        // minute.
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Initialize() failed with err " + status.ToString());

                        // We failed, try again later..
                        eventTimeout = PollOkInterval;
                    }
                }

                //Create and start the connection pipe
                if (m_currentState == eTerminalState.Disconnected)
                {
                    // Send SetEcr, OpenSession and SoftReset
                    status = StartupProcedure();
                    // A zero status means the session, soft reset and welcome message all worked.
                    // Any non-zero status keeps the state Disconnected and retries every five
                    // minutes.
                    if (status == 0)
                    {
                        // Connected
                        setCurrentState(eTerminalState.Idle);
                        eventTimeout = PollOkInterval;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() failed, terminal still disconnected");
                        eventTimeout = PollNokInterval;
                    }
                }

                //Poll the station
                if (m_currentState == eTerminalState.Idle)
                {
                    //Display the welcome message to ensure terminal is up and running
                    status = m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);

                    // If failed, disable state machine till sucess and report status
                    if (status != 0)
                    {
                        // The welcome message sent on every Idle pass doubles as a liveness check
                        // of the terminal.
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SoftReset() failed with err " + status.ToString() + " - terminal disconnected");
                        // This is a conditional switch, so it does not overwrite Cashing if
                        // DoAutorisation took the Idle state in the meantime.
                        setCurrentStateIf(eTerminalState.Idle, eTerminalState.Disconnected);
                        eventTimeout = PollNokInterval;
                    }

                    // Check forced update of display
                    if (m_ForceDisplayUpdate == true)
                    {
                        // This runs after the welcome message, so text queued by DisplayText
                        // replaces it. The flag is cleared only here, so text queued while not
                        // Idle waits for the next Idle pass.
                        m_client.DisplayMessage(m_TextToDisplay);
                        m_ForceDisplayUpdate = false;
                    }

                    // Check time, and perform maintenance
                    if (DateTime.Compare(m_NextMaintenanceDateTime, DateTime.Now) < 1)
                    {
                        // Compare < 1 means the maintenance time is now or earlier. Going to
                        // Disconnected makes the next pass run the StartupProcedure sequence
                        // again.
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Automatic terminal maintenance reached");
                        // Switch to Disconnected to perform the correct sequence
                        if (setCurrentStateIf(eTerminalState.Idle, eTerminalState.Disconnected))
                        {
                            // Next date should be after next run date == automatically calculated
                            m_NextMaintenanceDateTime = CalculateNextMaintenance(m_param.global.MaintenanceTimeStart, m_param.global.MaintenanceTimeStop);
                        }
                    }

                    // look for pending transactions
                    TreatPendingTransactions();
                }

                //Initiate the cashing procedure
                if (m_currentState == eTerminalState.Cashing)
                {
                    // Check if merchant account info is valid
                    bool ok = false;
                    try
                    {
                        if (m_param.merchantParams[m_MerchantAccountNumber].ActiveFlag) ok = true;
                    }
                    catch
                    {
                    }
                    if (ok == false)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Start autorisation ERROR, merchant account is invalid");
                        status = -1;
                    }
                    else
                    {
                        status = 0;
                    }

                    // Start statue operation
                    if (status == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start autorisation amount=" + m_AutorisationAmount.ToString());
                        // m_currentTransac is replaced by the out parameter even when the call
                        // fails.
                        status = m_client.Autorisation(m_AutorisationAmount, m_language, m_param.merchantParams[m_MerchantAccountNumber], out m_currentTransac);
                    }
                    // The amount is copied before the state returns to Idle or
                    // WaitingProductDelivery. Once Idle, a caller may start a new DoAutorisation
                    // that overwrites the field before PaymentDone is raised.
                    uint autorisationAmount = m_AutorisationAmount;
                    // Anaylse result
                    if (status == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");

                        // Save transaction to file, in case record fails
                        string fname = Path.Combine(m_param.global.TicketPath, "Transac_" + m_currentTransac.reference + ".xml");
                        // The file is saved before the state changes, so if the record never
                        // happens or fails, TreatPendingTransactions can still find the
                        // authorisation.
                        m_currentTransac.SaveToFile(fname);

                        // Switch to waiting product delivery/ticket printing
                        setCurrentState(eTerminalState.WaitingProductDelivery);
                        // On success the terminal shows the account's wait message until DoRecord
                        // or DoRecordSynchronous moves on.
                        m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WaitMsg);
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed with err " + status.ToString());

                        // Return to Idle
                        setCurrentState(eTerminalState.Idle);
                        // PaymentDone below carries either the client's error status or -1 for an
                        // invalid account, together with the requested amount.
                        m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);
                    }

                    // Send event payment completed
                    NotifyPaymentDone(status, autorisationAmount);
                }

                //Initiate the record_confirm procedure
                if (m_currentState == eTerminalState.ConfirmProductDelivery)
                {
                    //Start the record_confirm
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount.ToString());
                    // Same handling as DoRecordSynchronous: the file is deleted on success and
                    // saved again on failure for a later replay.
                    status = m_client.Record(m_RecordAmount, m_currentTransac, true);
                    if (status == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");

                        // Delete file kept for reference
                        string f = Path.Combine(m_param.global.TicketPath, "Transac_" + m_currentTransac.reference + ".xml");
                        if (File.Exists(f)) File.Delete(f);
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status.ToString());

                        // Save transaction to file, for later record_confirm
                        m_currentTransac.SaveToFile(Path.Combine(m_param.global.TicketPath, "Transac_" + m_currentTransac.reference + ".xml"));
                    }

                    // Return to Idle Mode
                    uint recordAmount = m_RecordAmount;
                    // The amount is copied before the state returns to Idle for the same reason as
                    // the authorisation amount: a new request could overwrite the field before the
                    // event is raised.
                    setCurrentState(eTerminalState.Idle);
                    // RecordDone is raised with status 0 whatever Record returned.
                    NotifyRecordDone(0, recordAmount);
                    m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);
                }
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
        }

        /// <summary>
        /// These three handlers are subscribed once, when the client is created, and pass the
        /// client's events on to this class's subscribers.
        /// </summary>
        private void m_client_TicketEvent(IxdaraClient.eTypeTicket typeTicket, string texteTicket)
        {
            // Forward event
            NotifyTicket(typeTicket, texteTicket);
        }
        private void m_client_DisplayMessageEvent(string message)
        {
            // Forward event
            NotifyDisplayMessage(message);
        }
        private void m_client_CardInsertedEvent(bool inserted)
        {
            // Forward event
            NotifyInsertedCard(inserted);
        }
        /// <summary>
        /// This is an unconditional write without the lock. Callers use it where no competing
        /// change can legally happen, or where the result must win.
        /// </summary>
        private void setCurrentState(eTerminalState newState)
        {
            // Logs the old and the new state before overwriting m_currentState.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState.ToString() + ", previously was" + m_currentState.ToString());
            m_currentState = newState;
            // The null check is needed because Dispose may already have released the event.
            if (m_stateChangeEvent != null) m_stateChangeEvent.Set();
            // Subscribers run synchronously on the thread that changed the state, which can be the
            // polling thread or a caller's thread.
            NotifyStatusChange(newState);
        }
        /// <summary>
        /// This is an atomic compare-and-set. It returns false, without any side effect, when the
        /// state is not the expected one.
        /// </summary>
        private bool setCurrentStateIf(eTerminalState expected, eTerminalState newState)
        {
            lock (m_stateLock)
            {
                // The state is checked and updated inside the same lock, so two threads cannot
                // both move out of the same state.
                if (m_currentState != expected) return false;
                m_currentState = newState;
            }
            // Logging and notifications run after the lock is released, so StatusChange handlers
            // never run while the lock is held.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState.ToString() + ", previously was" + expected.ToString());
            if (m_stateChangeEvent != null) m_stateChangeEvent.Set();
            NotifyStatusChange(newState);
            return true;
        }
        private int StartupProcedure()
        {
            // Execute the startup commands OpenSession, SoftReset and welcome message display
            int status;

            // Search for the first available merchant account
            bool found = false;
            byte i = 0;
            // Picks the lowest-indexed active account. With accounts [inactive, active, active]
            // the index becomes 1.
            for (i = 0; i < m_param.merchantParams.Length; i++)
            {
                if (m_param.merchantParams[i].ActiveFlag == true)
                {
                    found = true;
                    break;
                }
            }
            // Accounts
            if (found == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() failed, no merchant account available");
                return -1;
            }
            // This overrides any account set earlier through SetMerchantAccountNumber.
            m_MerchantAccountNumber = i;

            // Open Session
            status = m_client.OpenSession(m_param.merchantParams[i].NumIlot, m_param.merchantParams[i].IdStation);
            // An OpenSession failure is logged and then ignored. SoftReset and the welcome message
            // decide the result.
            if (status != 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() OpenSession() failed with err " + status.ToString());
                // This is not a fatal error
                status = 0;
            }

            // Soft Reset
            if (status == 0)
            {
                status = m_client.SoftReset();
            }

            // Display Welcome Msg
            if (status == 0)
            {
                status = m_client.DisplayMessage(m_param.merchantParams[m_MerchantAccountNumber].WelcomeMsg);
            }

            // Returns 0, or the first non-zero status from SoftReset or DisplayMessage.
            return status;
        }
        /// <summary>
        /// Called on every Idle pass. It replays the record of each saved transaction that is
        /// ToBeConfirmed and due, and saves it again with a later date when the replay fails.
        /// </summary>
        private void TreatPendingTransactions()
        {
            try
            {
                // The pattern matches the Transac_<reference>.xml files written after
                // authorisation and after failed records.
                string[] files = Directory.GetFiles(m_param.global.TicketPath, "Transac_*.xml");
                foreach (string file in files)
                {
                    // Files that load as null are skipped and left in place.
                    IxdaraTransaction transac = IxdaraTransaction.LoadFromFile(file);
                    if (transac != null)
                    {
                        if (transac.currentState == IxdaraTransaction.eTransacState.ToBeConfirmed)
                        {
                            // The next record date must be now or earlier before the replay is
                            // attempted.
                            if (DateTime.Compare(transac.next_record_date, DateTime.Now) < 1)
                            {
                                // We should record_confirm, we can send before printing
                                if (setCurrentStateIf(eTerminalState.Idle, eTerminalState.SpecialTreatment) == false) return;
                                // The state is switched to SpecialTreatment first, which makes
                                // DoAutorisation refuse new payments while this call runs. If the
                                // state is no longer Idle, the remaining files wait for the next
                                // pass.
                                int status = m_client.Record(transac.record_amount, transac, false);

                                if (status == 0)
                                {
                                    // Record_confirm Successful
                                    // We do not have a print job, just drop it
                                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Transaction ref " + transac.reference + " recorded ok!");
                                    // Only a successful replay removes the file. A failure
                                    // rewrites it with a new date and counter.
                                    File.Delete(file);
                                }
                                else
                                {
                                    // Record_confirm Failed with error
                                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Transaction ref " + transac.reference + " record failed with err " + status.ToString());

                                    // Count record_confirm attempts, and change next record scheduling
                                    transac.record_counter++;
                                    // Retry delays by failure count: 1 gives 5 min, 2 gives 10
                                    // min, 3 gives 20 min, 4 to 10 give 60 min, 11 to 29 give one
                                    // day, and 30 or more give one year. For example, a fourth
                                    // failure retries an hour later.
                                    if (transac.record_counter == 1)
                                    {
                                        // retry in 5 mn
                                        transac.next_record_date = DateTime.Now.AddMinutes(5);
                                    }
                                    else if (transac.record_counter == 2)
                                    {
                                        // Retry in 10mn
                                        transac.next_record_date = DateTime.Now.AddMinutes(10);
                                    }
                                    else if (transac.record_counter == 3)
                                    {
                                        // Retry in 20mn
                                        transac.next_record_date = DateTime.Now.AddMinutes(20);
                                    }
                                    else if (transac.record_counter <= 10)
                                    {
                                        // Retry in 60mn
                                        transac.next_record_date = DateTime.Now.AddMinutes(60);
                                    }
                                    else if (transac.record_counter < 30)
                                    {
                                        // Retry once a day
                                        transac.next_record_date = DateTime.Now.AddDays(1);
                                    }
                                    else
                                    {
                                        // Failed, no more retries for this one
                                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatPendingTransactions() ERROR, failed > 30 times, do not try again!");
                                        // Pushing the date a year ahead keeps the file on disk but
                                        // out of the retries.
                                        transac.next_record_date = DateTime.Now.AddYears(1);
                                    }
                                    transac.SaveToFile(file);
                                }
                                // The state returns to Idle after each replayed file, so a
                                // caller's DoAutorisation can get in between two files.
                                setCurrentState(eTerminalState.Idle);
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // One catch covers the whole scan. An exception stops processing of the remaining
                // files until the next Idle pass.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatPendingTransactions() failed with err " + err.Message);
            }
        }
        /// <summary>
        /// Each time string is read as two hour digits at positions 0 and 1 and two minute digits
        /// at positions 3 and 4; the character at position 2 is not checked. Both times are placed
        /// on today's date, and the first that lies more than five minutes ahead is used, with
        /// time1 tested first. Example: at 14:00 with "02:30" and "15:00", 02:30 is not after 14:05
        /// but 15:00 is, so 15:00 is returned.
        /// </summary>
        private DateTime CalculateNextMaintenance(string time1, string time2)
        {
            // The five-minute margin avoids scheduling a maintenance that is due right away, such
            // as one computed just after the previous maintenance.
            DateTime minDate = DateTime.Now.AddMinutes(5);
            DateTime date1, date2, date;
            try
            {
                // Strings that are too short, null or not numeric throw here and lead to the
                // catch.
                date1 = DateTime.ParseExact(DateTime.Now.ToString("yyyyMMdd") + time1.Substring(0, 2) + time1.Substring(3, 2) + "00", "yyyyMMddHHmmss", null);
                date2 = DateTime.ParseExact(DateTime.Now.ToString("yyyyMMdd") + time2.Substring(0, 2) + time2.Substring(3, 2) + "00", "yyyyMMddHHmmss", null);
                // Because time1 is tested first, it is used whenever it is still ahead, even if
                // time2 is sooner. When both have passed, time1 on the next day is used.
                if (DateTime.Compare(date1, minDate) > 0)
                {
                    // date1 is > to min, we use it
                    date = date1;
                }
                else if (DateTime.Compare(date2, minDate) > 0)
                {
                    // date2 is > to min, we use it
                    date = date2;
                }
                else
                {
                    // Both are already gone for today, use tomorrow date1
                    date = date1.AddDays(1);
                }
            }
            catch
            {
                // Fallback for unreadable time strings: the next maintenance comes twelve hours
                // from now.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CalculateNextMaintenance failed, return +12hours");
                date = DateTime.Now.AddHours(12);
            }
            return date;
        }

        /// <summary>
        /// Queues text for the terminal instead of sending it. The polling thread shows it on its
        /// next Idle pass, which is woken at once by the signal.
        /// </summary>
        private void DisplayText(string message)
        {
            m_TextToDisplay = message;
            m_ForceDisplayUpdate = true;
            m_signalThreadEvent.Set();
        }
        #endregion
        #region Event "notification" methods
        public delegate void DisplayMessageHandler(string message);
        public event DisplayMessageHandler DisplayMessage;

        private void NotifyInsertedCard(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyInsertedCard(" + inserted.ToString() + ")");
            // With no subscribers the Notify methods only log. Handlers run synchronously on the
            // calling thread.
            if (InsertedCard != null) InsertedCard(inserted);
        }
        private void NotifyStatusChange(eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChange(" + newState.ToString() + ")");
            if (StatusChange != null) StatusChange(newState);
        }
        /// <summary>
        /// Called only from the polling thread after an authorisation attempt, whether it succeeded
        /// or not.
        /// </summary>
        private void NotifyPaymentDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDone(" + status.ToString() + ", " + amount.ToString() + ")");
            if (PaymentDone != null) PaymentDone(status, amount);
        }
        private void NotifyRecordDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyRecordDone(" + status.ToString() + ", " + amount.ToString() + ")");
            if (RecordDone != null) RecordDone(status, amount);
        }
        /// <summary>
        /// The full ticket text is written to the log.
        /// </summary>
        private void NotifyTicket(IxdaraClient.eTypeTicket ticketType, string ticketText)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyTicket(" + ticketType.ToString() + ", " + ticketText + ")");
            if (Ticket != null) Ticket(ticketType, ticketText);
        }
        private void NotifyDisplayMessage(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyDisplayMessage(" + message + ")");
            if (DisplayMessage != null) DisplayMessage(message);
        }
        #endregion
    }
}
