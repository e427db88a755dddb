/*
 * Drives a card payment terminal through the ComValinaBENet library from two worker threads that
 * the constructor starts. The polling thread runs a state machine. It opens the serial port and
 * moves to Idle. When DoAutorisation or DoRecord sets a new state and signals it, the thread runs
 * the authorisation or the record, fetches the customer receipt, raises Ticket when it gets one,
 * and then raises PaymentDone or RecordDone. The status thread reads the terminal's own state
 * every 100 ms and raises InsertedCard. A transaction goes from Idle through DoAutorisation to
 * WaitingProductDelivery, then through DoRecord or DoRecordSynchronous; Dispose sets one end event
 * that stops both threads.
 */
using System;
using System.IO;
using System.Threading;
using Elvotor;
using Elvotor.Util;
using static Elvotor.ComValinaBENet;

namespace payment_device_valinabe
{
    class CBThread : IDisposable
    {
	    #region Delegates

	    /// <summary>
	    /// Raised on the polling thread after each authorisation, with the library's return code (0
	    /// means success) and the amount that was authorised.
	    /// </summary>
	    public delegate void PaymentDoneHandler(int status, uint amount);
	    /// <summary>
	    /// Raised on the polling thread only for the DoRecord path; DoRecordSynchronous returns its
	    /// status instead of raising this.
	    /// </summary>
	    public delegate void RecordDoneHandler(int Status, uint amount);
	    /// <summary>
	    /// Raised on whichever thread calls setCurrentState, so handlers can run on the thread that
	    /// called DoAutorisation or DoRecord as well as on the polling thread.
	    /// </summary>
	    public delegate void StatusChangeHandler(eTerminalState newState);
	    /// <summary>
	    /// Raised on the status thread, only with true, each time the terminal's state changes into
	    /// CARD_INSERTED.
	    /// </summary>
	    public delegate void InsertedCardHandler(bool inserted);
	    public delegate void TicketHandler(eComValinaBETypeTicket typeTicket, string texteTicket);

	    #endregion

	    #region Consts and Enums

	    // Log module name
	    private const string ModuleName = "CBThread";

	    /// <summary>
	    /// WaitingProductDelivery is left only through DoRecord or DoRecordSynchronous; Cashing and
	    /// ConfirmProductDelivery are acted on by the polling thread on its next pass.
	    /// </summary>
	    public enum eTerminalState
	    {
		    NotInitialised		= 0,
		    Disconnected		= 1,
		    Busy				= 2,
		    Idle				= 3,
		    Cashing				= 4,
		    WaitingProductDelivery	= 5,
		    ConfirmProductDelivery	= 6
	    }

	    // Polling interval
	    private const int PollOkInterval	= 60000;	// 1 minute
	    private const int PollNokInterval	= 300000;	// 5 minutes

	    #endregion Consts and Enums

	    #region Fields

	    // Config
	    ValinaBEParam m_param;

	    // State
	    private eTerminalState m_currentState;
	    /// <summary>
	    /// m_currentState starts at the enum default 0, NotInitialised, which makes the polling
	    /// thread open the port on its first pass; every write goes through setCurrentState.
	    /// </summary>
	    public eTerminalState CurrentState => m_currentState;

	    // Thread
        private AutoResetEvent m_stateChangeEvent = new AutoResetEvent(initialState: false);
        /// <summary>
        /// A ManualResetEvent stays set once signalled, so both worker threads see the same end
        /// request; an AutoResetEvent would release only one of them.
        /// </summary>
        private ManualResetEvent m_endThreadEvent = new ManualResetEvent(initialState: false);
        /// <summary>
        /// Auto-reset, so one Set wakes the polling thread for one pass, and several Sets made
        /// before it wakes count as one.
        /// </summary>
        private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(initialState: false);
	    /// <summary>
	    /// Dispose sets this to null once the polling thread has joined; the public Do methods
	    /// treat null as the thread not running and refuse to start.
	    /// </summary>
	    private Thread m_threadHandle;
	    private Thread m_statusThreadHandle;

	    // Autorisation
	    private uint m_AutorisationAmount;
	    private int m_AutorisationStatus = -1;		// -1 = pas de resultat
	    public uint AutorisationAmount => m_AutorisationAmount;
	    public int AutorisationStatus => m_AutorisationStatus;

	    // Record
	    private uint m_RecordAmount;
	    /// <summary>
	    /// Uses the same -1 convention as m_AutorisationStatus; RecordDone carries it and
	    /// DoRecordSynchronous returns it.
	    /// </summary>
	    private int m_RecordStatus = -1;

	    // Events
	    public event InsertedCardHandler InsertedCard;
        public event StatusChangeHandler StatusChange;
        public event PaymentDoneHandler PaymentDone;
        public event RecordDoneHandler RecordDone;
        public event TicketHandler Ticket;

	    #endregion Fields
		
	    #region Constructor/Destructor			

	    /// <summary>
	    /// m_param is assigned before either thread starts, because the polling thread reads it on
	    /// its first pass. Both threads are foreground threads (the Thread default), so they keep
	    /// the process alive until Dispose stops them.
	    /// </summary>
	    public CBThread(ValinaBEParam param)
	    {
            m_param = param;
            m_threadHandle = new Thread(() => {
                // Démarrage du thread de polling
                SafeExectue(() => ThreadPollingMain(), HandlerException);
            });
			m_threadHandle.Start();
            m_statusThreadHandle = new Thread(() => {
                // Démarrage du thread d'interrogation statut
                SafeExectue(() => StatusPollThreadMain(), HandlerException);
            });
			m_statusThreadHandle.Start();
    }
		
	    /// <summary>
	    /// After a completed Dispose every handle is null, so this call does nothing.
	    /// </summary>
	    ~CBThread()
	    {
		    Dispose();
	    }
		
	    /// <summary>
	    /// One Set of the end event stops both threads, since both wait on it. The polling thread
	    /// is joined first, then the status thread, and the events are disposed only after both
	    /// have joined. If a join times out, the method returns at once and leaves that handle set,
	    /// so a later call sets the event and joins again.
	    /// </summary>
	    public void Dispose()
	    {
		    if (m_threadHandle != null)
		    {
			    // Ask thread to end
			    m_endThreadEvent.Set();
			    
			    // Wait for thread to end, at most 30 seconds
			    if (!m_threadHandle.Join(30000))
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Waiting for thread end timeout, kill it!");
				    return;
			    }
			    m_threadHandle = null;
		    }
		    if (m_statusThreadHandle != null)
		    {
			    // Wait for status thread to end - must already be ended because boss thread is ended too
			    if (!m_statusThreadHandle.Join(30000))
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Waiting for status thread end timeout, kill it!");
				    return;
			    }
			    m_statusThreadHandle = null;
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
		
	    #endregion Constructor/Destructor
	    
	    #region Public methods

	    // Start autorisation
	    public bool DoAutorisation(uint amount)
        {
	        // Nothing changes unless the terminal is Idle and the polling thread handle exists.
	        // The authorisation itself runs later on the polling thread, and its result arrives
	        // through PaymentDone.
	        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount);
	        
			// Check state
			if (m_currentState != eTerminalState.Idle)
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, expected state IDLE, currently " + m_currentState);
				return false;
			}
            // Check thread
			if (m_threadHandle == null)
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() error, status thread not running");
				return false;
			}
	        
			// Save parameters
			m_AutorisationAmount = amount;
			// Until the polling thread finishes, AutorisationStatus therefore reads -1 and not the
			// previous transaction's code.
			m_AutorisationStatus = -1;
	        // The state is set to Cashing before the signal because the polling thread decides
	        // what to do from m_currentState, not from the signal itself.
	        m_RecordAmount = 0;
	        m_RecordStatus = -1;
			
			// Change state
			setCurrentState(eTerminalState.Cashing);
			
			// Signal thread
			m_signalThreadEvent.Set();

			return true;
        }

	    // Start record
	    public bool DoRecord(uint amount)
	    {
		    // Only valid after a successful authorisation has reached WaitingProductDelivery; the
		    // polling thread then records and raises RecordDone.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount);
		    
		    // Check state
		    if (m_currentState != eTerminalState.WaitingProductDelivery)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, expected state IDLE, currently " + m_currentState);
			    return false;
		    }
		    // An amount above the authorised one is lowered, not rejected: with 1000 authorised, a
		    // request for 1200 records 1000.
		    if (amount > m_AutorisationAmount)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, record amount " + amount + " > autorisation amount " + m_AutorisationAmount);
			    amount = m_AutorisationAmount;
		    }
		    // Check thread
		    if (m_threadHandle == null)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoPayment() error, status thread not running");
			    return false;
		    }
		    
		    // Save parameters
		    m_RecordAmount = amount;
		    m_RecordStatus = -1;
		    
		    // Change state
		    setCurrentState(eTerminalState.ConfirmProductDelivery);
		    
		    // Signal thread
		    m_signalThreadEvent.Set();

		    return true;
	    }

	    // Start record synchornous, synchrone
	    public int DoRecordSynchronous(uint amount)
	    {
		    // Runs the record on the caller's thread and blocks until Record and the receipt fetch
		    // finish, including any retry sleeps in GetTicket. The polling thread is not
		    // signalled, and it does nothing in WaitingProductDelivery, so it does not start a
		    // second record meanwhile.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous amount=" + amount);
		    
		    // Check state
		    if (m_currentState != eTerminalState.WaitingProductDelivery)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, expected state IDLE, currently " + m_currentState);
			    // -1 here means the call was refused before the terminal was contacted.
			    return -1;
		    }
		    if (amount > m_AutorisationAmount)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, record amount " + amount + " > autorisation amount " + m_AutorisationAmount);
			    amount = m_AutorisationAmount;
		    }
		    // Check thread
		    if (m_threadHandle == null)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecordSynchronous() error, status thread not running");
			    return -1;
		    }
		    
		    // Save parameters
		    m_RecordAmount = amount;
		    m_RecordStatus = -1;
		    
		    // Execution record
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount);
		    int status = ComValinaBENet.Record(m_RecordAmount);
		    if (status == 0)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");
		    }
		    else
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status);
		    }
		    m_RecordStatus = status;

		    string sOutTicket;
		    status = GetTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, out sOutTicket);
		    if (status == 0)
		    {
			    NotifyTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, sOutTicket);
		    }

		    // Change state
		    setCurrentState(eTerminalState.Idle);
		    
		    // The state returns to Idle whatever the record result, so a failed record also ends
		    // the transaction.
		    return m_RecordStatus;		// Return record status
	    }
		
	    // Wait for autorisation ending
	    public bool WaitForAutorisationEnd(int timeoutMs)
	    {
		    // Also returns true when the authorisation has already finished and the state has
		    // moved on.
		    if (m_currentState != eTerminalState.Cashing)
		    {
			    return true;		// We are not transacting
		    }

		    // Every state change sets m_stateChangeEvent, including the switch to Cashing made by
		    // DoAutorisation, so a wake-up alone proves nothing; the loop rechecks the state and
		    // waits again for the time left. With timeoutMs 5000, a leftover signal consumed at 0
		    // ms leads to a second wait of about 5000 ms, and a change to another state at 3000 ms
		    // returns true.
		    long end_tick = Environment.TickCount64 + timeoutMs;
		    while (Environment.TickCount64 <= end_tick)
		    {
			    // Calculate remaining time
			    long rema_ms = end_tick - Environment.TickCount64;
			    // The deadline can pass between the loop test and this subtraction; 0 would make
			    // WaitOne a non-blocking check, and a negative value would mean an infinite wait
			    // or an invalid argument.
			    if (rema_ms <= 0)
			    {
				    rema_ms = 1;
			    }
			    // Wait for status change
			    if (m_stateChangeEvent.WaitOne((int)rema_ms) && m_currentState != eTerminalState.Cashing)
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "WaitForAutorisationEnd() succeeded, state=" + m_currentState);
				    return true;		// Autorisation has ended
			    }
		    }
		    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "WaitForAutorisationEnd() timed-out");
		    return false;
	    }
		
	    // Cancel current autorisation
	    public bool CancelAutorisation()
	    {
		    // Does not change the state itself; the polling thread leaves Cashing only after its
		    // Autorisation call returns.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");
		    
		    // Check state
		    if (m_currentState != eTerminalState.Cashing)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() error, expected state Cashing, currently " + m_currentState);
			    return false;
		    }

		    // Call Cancel function of ComValinaBE
		    int iError = ComValinaBENet.Cancel();
		    if (iError == 0)
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Cancel() suceeded");
			    return true;
		    }
		    else
		    {
			    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() failed with err " + iError);
			    return false;
		    }
	    }
        #endregion Public methods

	    #region Private methods
	    
	    // Polling thread main
	    private void ThreadPollingMain()
	    {
		    // Each pass tests the states one after another rather than as alternatives, so one
		    // pass can go from NotInitialised to Disconnected to Idle, or start an authorisation
		    // on the wake-up that follows DoAutorisation.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");
		    
		    // Wait for a signal or the polling delay, whichever comes first
		    WaitHandle[] arrEvents = {m_signalThreadEvent, m_endThreadEvent};
		    // The first pass runs after 5 s, and later passes use the 60 s or 5 min value set
		    // below. A signal ends any wait early, so a new authorisation or record starts at once
		    // whatever the interval.
		    int poll_delay = 5000;
		    while (true)
		    {
			    // WaitAny returns 0 for the signal, 1 for the end event and WaitHandle.WaitTimeout
			    // on expiry; only 1 leaves the loop, and both other results run a pass.
			    int WaitEventIndex = WaitHandle.WaitAny(arrEvents, poll_delay);
			    if (WaitEventIndex == 1)	// End thread event
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
				    break;
			    }

			    // Initialize communication port if not already
			    if (m_currentState == eTerminalState.NotInitialised)
			    {
				    ComValinaBENet.SetLogFile(m_param.global.LogFilePath + Path.DirectorySeparatorChar + "ComValinaBENet.txt");
				    // LogFile levels NONE..DEBUG (0..5) onto the library's None..Notice (0..3).
				    ComValinaBENet.SetLogLevel((eComValinaBELogLevel)Math.Clamp((int)m_param.global.LogLevel - 1, 0, 3));
				    // On success the same pass carries on into the Disconnected check below.
				    int status = ComValinaBENet.InitializeRs232KISS(m_param.terminal.CommPortDevice, (uint)m_param.terminal.CommPortSpeed);
				    if (status == 0)
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "InitializeRs232KISS() succeeded");
					    setCurrentState(eTerminalState.Disconnected);
				    }
				    else
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "InitializeRs232KISS() failed with err " + status);
					    poll_delay = PollOkInterval;		// Try again in 60 seconds
				    }
			    }
			    // Still not connected
			    if (m_currentState == eTerminalState.Disconnected)
			    {
				    int status = StartupProcedure();
				    if (status == 0)
				    {
					    // Transition to idle state
					    setCurrentState(eTerminalState.Idle);
					    poll_delay = PollOkInterval;		// Check again for last transaction info in 60 seconds
				    } else
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() failed, terminal still disconnected");
					    poll_delay = PollNokInterval;		// Try again in 5 minutes
				    }
			    }
			    // Check for "last transaction" information
			    if (m_currentState == eTerminalState.Idle)
			    {
				    int status = 0;
				    if (status > 0)
					    status = 0;		// Non critical errors
				    // Check the latest transaction information
				    if (status != 0)
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "GetLastTransactionInfo() failed with err " + status + " - terminal disconnected");
					    setCurrentState(eTerminalState.Disconnected);
					    poll_delay = PollNokInterval;		// Try again in 5 minutes
				    }
			    }
			    // Do autorisation
			    if (m_currentState == eTerminalState.Cashing)
			    {
				    // Record the start time as the un-ique id
				    uint actionId = System.Convert.ToUInt32(DateTime.Now.ToString("MMddHHmmss"));
				    
				    // Set product delivery timeout
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() set product delivery timeout to " + m_param.terminal.ProductDeliveryTimeoutSecs);
				    // The timeout is passed as a ushort, so the configured value must stay within
				    // 0 to 65535 seconds.
				    ComValinaBENet.SetProductDeliveryTimeout((ushort)m_param.terminal.ProductDeliveryTimeoutSecs);
				    
				    // Execution autorisation
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start autorisation amount=" + m_AutorisationAmount + "actionId=" + actionId);
				    // actionId is the start time formatted as MMddHHmmss and read as a number, so
				    // it has at most ten digits, up to 1231235959, which fits in a uint. Leading
				    // zeros are dropped, so in January it has nine digits.
				    int status = ComValinaBENet.Autorisation(m_AutorisationAmount, actionId);
				    if (status == 0)
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
				    } else
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed with err " + status);
				    }
				    m_AutorisationStatus = status;

				    string sOutTicket;
				    // The receipt is fetched even when the authorisation failed; Ticket is raised
				    // only if GetTicket returns 0.
				    status = GetTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, out sOutTicket);
				    if (status == 0)
				    {
					    NotifyTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, sOutTicket);
				    }

				    // Copied before the state change because after a failed authorisation the
				    // state is Idle. A StatusChange handler or another thread may then call
				    // DoAutorisation, which overwrites these fields before PaymentDone is raised.
				    int autorisationStatus = m_AutorisationStatus;
				    uint autorisationAmount = m_AutorisationAmount;
				    // Transition to waiting for product delivery state if authosation is successful
				    if (m_AutorisationStatus == 0)
				    {
					    setCurrentState(eTerminalState.WaitingProductDelivery);
				    }
				    else
				    {
					    setCurrentState(eTerminalState.Idle);
				    }
				    
				    // Notify payment done
				    NotifyPaymentDone(autorisationStatus, autorisationAmount);
			    }
			    // Do Record
			    if (m_currentState == eTerminalState.ConfirmProductDelivery)
			    {
				    // Execution record
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start record amount=" + m_RecordAmount);
				    // Uses the amount saved by DoRecord, which is already limited to the
				    // authorised amount.
				    int status = ComValinaBENet.Record(m_RecordAmount);
				    if (status == 0)
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");
				    }
				    else
				    {
					    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status);
				    }
				    m_RecordStatus = status;

				    string sOutTicket;
				    status = GetTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, out sOutTicket);
				    if (status == 0)
				    {
					    NotifyTicket(eComValinaBETypeTicket.CUSTOMER_RECEIPT, sOutTicket);
				    }
				    
				    // Copied before going Idle because a StatusChange handler may call
				    // DoAutorisation, which resets m_RecordStatus and m_RecordAmount before
				    // RecordDone is raised.
				    int recordStatus = m_RecordStatus;
				    uint recordAmount = m_RecordAmount;
				    setCurrentState(eTerminalState.Idle);
				    // Notify record done
				    NotifyRecordDone(recordStatus, recordAmount);
			    }
		    }
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
	    }
	    
	    // Thread polling main statut
	    private void StatusPollThreadMain()
	    {
		    // The wait on the end event doubles as the 100 ms sleep between reads, so Dispose is
		    // noticed at the next wait. Only changes are acted on, and the first reading is
		    // compared with NOT_CONNECTED.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StatusPollThreadMain() start");

		    int poll_delai_ms = 100;
		    eComValinaBEState current_state = eComValinaBEState.NOT_CONNECTED;
		    while (true)
		    {
			    // Check end thread
			    if (m_endThreadEvent.WaitOne(poll_delai_ms))
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
				    break;
			    }
			    
			    // Recup statut
			    eComValinaBEState new_state = ComValinaBENet.GetCurrentState();
			    if (new_state != current_state)
			    {
				    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + new_state  + ", previously was " + current_state);
				    
				    // Signal changement de statut
				    if (new_state == eComValinaBEState.CARD_INSERTED)
				    {
					    // Raised on each transition into CARD_INSERTED; leaving that state raises
					    // nothing.
					    NotifyInsertedCard(true);
				    }
				    // Sauvegarde statut
				    current_state = new_state;
			    }
		    }
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StatusPollThreadMain() exited");
	    }
	    
	    // Set current state
	    private void setCurrentState(eTerminalState newState)
	    {
		    // The wait event is set before the StatusChange handlers run. The null check lets a
		    // state change made after Dispose skip the disposed event.
		    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState  + ", previously was" +  m_currentState);
		    m_currentState = newState;
		    // Signal state change
            if (m_stateChangeEvent != null)
            {
                m_stateChangeEvent.Set();
            }
            // Event send status
		    NotifyStatusChange(newState);
	    }
	    
	    // Procedure de démarrage/récupération du contact carte
	    private int StartupProcedure()
	    {
		    int status = 0;
		    return status;
	    }

        /// <summary>
        /// Retries only on the codes -3 and 6146 and returns at once on success or any other code.
        /// It makes at most three calls and sleeps 3 s, 5 s and then 10 s after each retried
        /// failure, so the worst case blocks the calling thread for 18 s and returns the last error
        /// code.
        /// </summary>
        private int GetTicket(eComValinaBETypeTicket typeTicket, out string OutTicket)
        {
	        int iError = 0;
	        OutTicket = null;
	        // Retry counting on security error
	        for (int iRetries = 0; iRetries < 3; iRetries++)
	        {
		        // Get current ticket
		        iError = ComValinaBENet.GetTicket(typeTicket, out OutTicket);
		        // Check for security error
		        if ((iError == 0) || ((iError != -3) &&
				        (iError != 6146)))
		        {
			        break;
		        }
		        // Delay before retry
		        if (iRetries == 0)
		        {
			        Thread.Sleep(3000);			// 3 secs
		        }
		        else if (iRetries == 1)
		        {
			        Thread.Sleep(5000);			// 5 secs
		        }
		        else
		        {
			        Thread.Sleep(10000);		// 10 secs
		        }
	        }
	        return iError;
        }

	    // Notifications 
	    private void NotifyInsertedCard(bool inserted)
	    {
		    // Handlers run synchronously on the thread that raises the event. An exception from a
		    // handler on a worker thread reaches SafeExectue, which logs it, and that thread then
		    // ends.
		    InsertedCard?.Invoke(inserted);
	    }
	    private void NotifyStatusChange(eTerminalState newState)
	    {
		    StatusChange?.Invoke(newState);
	    }
	    private void NotifyPaymentDone(int status, uint amount)
	    {
		    PaymentDone?.Invoke(status , amount);
	    }
	    private void NotifyRecordDone(int status, uint amount)
	    {
		    RecordDone?.Invoke(status, amount);
	    }
	    private void NotifyTicket(eComValinaBETypeTicket ticketType, string ticketText)
	    {
		    Ticket?.Invoke(ticketType, ticketText);
	    }

	    /// <summary>
	    /// Logs twice: first the message and stack trace, then the full ToString text, which also
	    /// includes any inner exceptions.
	    /// </summary>
	    private static void HandlerException(Exception exception)
        {
	        // Log the struct error
	        LogFile.WriteLine(LogFile.eLogLevel.FATAL, ModuleName, "Error in sub thread: " + exception.Message + " \n " + exception.StackTrace);
	        // Log the full exception
	        LogFile.WriteLine(LogFile.eLogLevel.FATAL, ModuleName, string.Format("Error in sub thread: {0}",  exception));
        }

        /// <summary>
        /// Catches every exception, so a failure in a worker thread does not end the process the
        /// way an unhandled thread exception would. The thread still ends after logging and is not
        /// restarted, so the state machine stops where it was.
        /// </summary>
        private static void SafeExectue(Action action, Action<Exception> handlerException)
        {
	        try
	        {
		        action();
	        }
	        catch(Exception e)
	        {
		        handlerException(e);
	        }
        }
	    #endregion

    }
}
