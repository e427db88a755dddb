/*
 * Drives a payment terminal reached over TCP from one background thread that connects, checks the
 * terminal, polls it while idle, runs an automatic daily clearing, and carries out payments and
 * delivery confirmations. DoAutorisation and DoRecord do not talk to the terminal themselves: they
 * store amounts, move the shared state and wake the thread. The thread then runs the protocol step
 * and reports through the PaymentDone, RecordDone, Ticket, Display and StatusChange events. The
 * expected order is DoAutorisation, then WaitForAutorisationEnd or PaymentDone, then DoRecord or
 * DoRecordSynchronous once the state is WaitingProductDelivery, after which the state returns to
 * Idle. A dropped TCP link resets the state to NotInitialised so that the thread reconnects on a
 * later wake.
 */
using System;
using System.Threading;
using Elvotor.Util;
using System.Net.Sockets;

namespace payment_device_vellemex
{
	/// <summary>
	/// Owns the connection objects and the polling thread; the constructor starts the thread, so
	/// Dispose has to be called to stop it.
	/// </summary>
	class CBThread: IDisposable
	{
		/// <summary>
		/// NotInitialised means there is no TCP link, and Disconnected means linked but the
		/// terminal has not yet answered a pinpad information request. Idle is polled, and Cashing,
		/// WaitingProductDelivery and ConfirmProductDelivery follow one payment in that order.
		/// </summary>
		public enum eTerminalState
		{
			NotInitialised = 0,			// non initialisé
			Disconnected,				// disconnected
			Busy,						// not ready for IDLE polling 
			Idle,						// ready for command (Payment, Refund, Cancel...) 
			Cashing,					// ongoing cash processing 
			WaitingProductDelivery,		// waiting for product delivery 
			ConfirmProductDelivery,		// product delivery confirmed 
		}

		private const string ModuleName = "CBThread";

		// Delegates allowing communication from class thread to Draveza layer (communication thread)
		public delegate void InsertedCardHandler( bool inserted );
		public delegate void StatusChangeHandler( eTerminalState newState );
		public delegate void TicketHandler( VibbekProtocol.eTicketType typeTicket, string texteTicket );
		public delegate void DisplayHandler( string message, uint displayDurationMs );
		public delegate void PaymentDoneHandler( VibbekProtocol.eErrorCode status, uint amount );
		public delegate void RecordDoneHandler( VibbekProtocol.eErrorCode Status,uint amount );

		public event InsertedCardHandler InsertedCard;
		public event StatusChangeHandler StatusChange;
		public event PaymentDoneHandler PaymentDone;
		public event RecordDoneHandler RecordDone;
		public event TicketHandler Ticket;
		public event DisplayHandler Display;

		// Polling interval in isActifProcedure (idle state) or when trying to connect
		private const int PollOkInterval = 60000;     // 1 minute
		/// <summary>
		/// Both intervals are WaitAny timeouts in the thread loop. A signal from DoAutorisation or
		/// DoRecord ends the wait early, so these only pace connection retries, idle polling and
		/// clearing checks.
		/// </summary>
		private const int PollNokInterval = 300000;  // 5 minutes


		// Class variables
		private CBParam m_param;

		/// <summary>
		/// Left at its default value 0, which is NotInitialised, so the thread's first pass tries
		/// to connect. Caller threads and the polling thread both read and write it without a lock.
		/// </summary>
		private eTerminalState m_currentState;
		private Thread m_threadHandle = null;

		// variables for synchronizing with main thread (m_threadHandle)
		private AutoResetEvent m_stateChangeEvent = new AutoResetEvent(false); // signaled when state changes
		/// <summary>
		/// m_stateChangeEvent is auto-reset, so each Set releases at most one waiter. The end event
		/// is manual-reset and stays signaled, so the loop still sees it on a later pass if a
		/// wake-up signal wins WaitAny first.
		/// </summary>
		private ManualResetEvent m_endThreadEvent = new ManualResetEvent(false); // signaled to exit thread
		private AutoResetEvent m_signalThreadEvent = new AutoResetEvent(false); // signaled for thread to wake-up

		private uint m_AutorisationAmount = 0;
		/// <summary>
		/// Status fields start as Failed, so a result read before the thread has finished reads as
		/// a failure.
		/// </summary>
		private VibbekProtocol.eErrorCode m_AutorisationStatus = VibbekProtocol.eErrorCode.Failed;
		private uint m_RecordAmount = 0;
		private VibbekProtocol.eErrorCode m_RecordStatus = VibbekProtocol.eErrorCode.Failed;
		/// <summary>
		/// Receipts are stored here only while Cashing, and are handed on when the full authorised
		/// amount is recorded; DoAutorisation clears both.
		/// </summary>
		private string m_merchantReceipt = null; // saved merchant tisket
		private string m_customerReceipt = null; // received customer ticket

		// VibbekClient attributes
		private CTcpClientComm m_tcpClient;
		private VibbekProtocol m_vibbekProto;

		// Clearing management
		private String m_clearingTime;
		/// <summary>
		/// Absolute local time of the next automatic FinalBalance; it is checked each time the
		/// thread passes through Idle.
		/// </summary>
		private DateTime m_NextClearingDateTime;

		// Constructor
		public CBThread(CBParam param)
		{
			m_param = param;
			// The clearing time of day is drawn once per instance and stays fixed for its
			// lifetime.
			m_clearingTime = ComputeClearingTime();
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CBThread() clearing time set to " + m_clearingTime);
			m_NextClearingDateTime = CalculateNextClearing(m_clearingTime);
			// The thread starts at once; its first pass comes after the 5 s start-up timeout
			// unless a signal arrives first.
			m_threadHandle = new Thread(ThreadPollingMain);
			m_threadHandle.Start();
		}

		// Destructor
		~CBThread()
		{
			// The finalizer runs the same teardown, including the wait for the thread.
			Dispose();
		}

		/// <summary>
		/// Stops the thread before releasing what it uses. If the thread has not ended within 30 s,
		/// the method logs and returns with the connection, protocol and events left in place.
		/// Otherwise the thread has already closed the connection on exit, and the checks below
		/// release whatever remains.
		/// </summary>
		public void Dispose()  
		{
			if (m_threadHandle != null)
			{
				// Tell thread to exit and wait for it
				m_endThreadEvent.Set();
				if (m_threadHandle.Join(30000) == false)
				{
					LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Waiting for thread end timeout, kill it!");
					return;
				}
				m_threadHandle = null;
			}
			if (m_vibbekProto != null)
			{
				m_vibbekProto.Dispose();
				m_vibbekProto = null;
			}
			if (m_tcpClient != null)
			{
				m_tcpClient.Dispose();
				m_tcpClient = null;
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
			// Events are set to null here, which is why setCurrentState checks m_stateChangeEvent
			// before signaling.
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

		// Current payment autorisation amount
		public uint AutorisationAmount
		{
			get { return m_AutorisationAmount; }
		}

		// Current payment autorisation status
		public VibbekProtocol.eErrorCode AutorisationStatus
		{
			get { return m_AutorisationStatus; }
		}

		// Called by Draveza layer, to request amount autorisation from terminal
		// Asynchronous procedure, returned status is immedialte.
		// Method WaitForAutorisationEnd() should be called to get result.
		public bool DoAutorisation(uint amount)
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoAutorisation amount=" + amount.ToString());

			// Only one payment at a time: any state other than Idle, including before the terminal
			// has been initialised, is refused with false.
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

			// Every per-payment field is reset before the state changes, so the thread's Payment
			// call and the later record see only this payment, and receipts from an earlier
			// payment are dropped.
			m_AutorisationAmount = amount;
			m_AutorisationStatus = VibbekProtocol.eErrorCode.Failed;
			m_RecordAmount = 0;
			m_RecordStatus = VibbekProtocol.eErrorCode.Failed;
			m_customerReceipt = null;
			m_merchantReceipt = null;

			// The state must be Cashing before the wake-up, because the thread reads the state
			// after WaitAny returns and runs Payment only in Cashing. This call also sets
			// m_stateChangeEvent and raises StatusChange on the caller's thread.
			setCurrentState(eTerminalState.Cashing); // thread will trigger ad hoc procedure

			m_signalThreadEvent.Set(); // signal thread

			return true;
		}

		// Called by Draveza layer and by StockageManager asynchoronous thread, to record the amount 
		// Asynchronous procedure, returned status is immedialte.
		// Method WaitForRecordEnd() should be called to get result.
		public bool DoRecord(uint amount)
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecord amount=" + amount.ToString());

			// Valid only after a successful authorisation, when the thread has moved the state to
			// WaitingProductDelivery.
			if (m_currentState != eTerminalState.WaitingProductDelivery)
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoRecord() error, expected state IDLE, currently " + m_currentState.ToString());
				return false;
			}

			// Clamps to the authorised amount. For example, 500 authorised and 700 recorded
			// becomes 500, which is then handled as a full confirmation with no AdaptAmount call.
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
			m_RecordStatus = VibbekProtocol.eErrorCode.Failed;

			// The thread picks this state up on its next pass and runs the record branch of
			// ThreadPollingMain.
			setCurrentState(eTerminalState.ConfirmProductDelivery); // thread will trigger ad hoc procedure

			m_signalThreadEvent.Set(); // signal thread

			return true;
		}

		// Called by Draveza layer and by StockageManager asynchoronous thread, to record the amount 
		// This version is a synchronous call corresponding to old Series 15 serial port API.
		// When function returns record is finished.
		public int DoRecordSynchronous(uint amount)
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "DoRecordSynchronous amount=" + amount.ToString());

			// Uses the same three-way record choice as the ConfirmProductDelivery branch of
			// ThreadPollingMain, but runs on the caller's thread without waking the polling
			// thread. It returns -1 on a wrong state, otherwise the protocol status cast to int.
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

			m_RecordAmount = amount;
			VibbekProtocol.eErrorCode status;

			if (m_RecordAmount == m_AutorisationAmount)
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record amount = autorisation amount, nothing to do");
				if(!string.IsNullOrEmpty(m_customerReceipt))
                {
					NotifyTicket(VibbekProtocol.eTicketType.CustomerReceipt, m_customerReceipt);
				}
				if (!string.IsNullOrEmpty(m_merchantReceipt))
				{
					NotifyTicket(VibbekProtocol.eTicketType.MerchantReceipt, m_merchantReceipt);
				}
				status = VibbekProtocol.eErrorCode.Ok;
			}
			else if (m_RecordAmount > 0)
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start AdaptAmount amount=" + m_RecordAmount.ToString());
				status = m_vibbekProto.AdaptAmount(m_RecordAmount, m_param.Currency);
				if (status == VibbekProtocol.eErrorCode.Ok)
				{
					LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "AdaptAmount successful");
				}
				else
				{
					LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AdaptAmount failed with err " + status.ToString());
				}
			}
			else // 0 Record amount
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start Reversal");
				status = m_vibbekProto.Reversal();
				if (status == VibbekProtocol.eErrorCode.Ok)
				{
					LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Reversal successful");
				}
				else
				{
					LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal failed with err " + status.ToString());
				}
			}

			m_RecordStatus = status;
			if (status == VibbekProtocol.eErrorCode.Ok)
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record successful");
			else
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record failed with err " + status.ToString());

			// Idle is set whatever the status, so a failed adapt or reversal still frees the
			// terminal for the next payment; RecordDone is not raised on this path.
			setCurrentState(eTerminalState.Idle);

			return (int)status;
		}

		// Called by Draveza layer and by RecordManager asynchoronous thread, to wait for pending autorisation ending
		// This method should be called only on DoAutorisation is asynchronous call has succeeded
		public bool WaitForAutorisationEnd(int timeoutMs)
        {
			// Returns true at once when no authorisation is pending, including when it finished
			// before the call.
			if (m_currentState != eTerminalState.Cashing)
            {
				return true;
            }

			// Wait for state change from m_stateChangeEvent
			long waitTimeMs = timeoutMs;
			// Absolute deadline; with timeoutMs 60000, each pass waits only for what remains of
			// those 60 s.
			long endTime = System.Environment.TickCount64 + timeoutMs;
			while(System.Environment.TickCount64 <= endTime)
            {
				waitTimeMs = endTime - System.Environment.TickCount64; // remaining time
				// A pass that starts exactly at the deadline computes 0 remaining ms; raising it
				// to 1 ms makes the final check block briefly.
				if (waitTimeMs <= 0)
					waitTimeMs = 1;

				// DoAutorisation's own switch to Cashing also sets this event, so the first wake
				// can arrive with the state still Cashing; the loop then keeps waiting instead of
				// returning.
				if (m_stateChangeEvent.WaitOne((int)waitTimeMs))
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

		// Called by Draveza layer, to cancel current autorisation
		// Asynchronous function, returned status is immedialte.
		public bool CancelAutorisation()
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CancelAutorisation()");

			if (m_currentState != eTerminalState.Cashing)
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CancelAutorisation() error, expected state Cashing, currently " + m_currentState.ToString());
				return false;
			}

			// AbortCardEntry is sent on the caller's thread while the polling thread is normally
			// still inside Payment. This method leaves the state unchanged; the state follows the
			// Payment result that the thread receives.
			VibbekProtocol.eErrorCode status = m_vibbekProto.AbortCardEntry();
			if (status == VibbekProtocol.eErrorCode.Ok)
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Cancel() suceeded");
				return true;
			}
			else
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Cancel() failed with err " + status.ToString());
				return false;
			}
		}

		// Thread procedure
		private void ThreadPollingMain()
		{
			WaitHandle[] handlesArray = new WaitHandle[2];
			handlesArray[0] = m_signalThreadEvent;
			// WaitAny returns the lowest index among signaled handles. When a wake-up and the end
			// request arrive together, one more pass runs first, and the next WaitAny returns 1
			// because the manual-reset end event is still set.
			handlesArray[1] = m_endThreadEvent;  // order is important (lower index have higher priority)

			// The first attempt comes 5 s after start; the branches below set later timeouts.
			int waitTimeMs = 5000; // polling time (reduced at start-up, then 1 min. or 5 min. after failure)

			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() start");

			while (true)
			{
				if (WaitHandle.WaitAny(handlesArray, waitTimeMs) == 1) // exit end thread event
				{
					LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Exit thread event set, exiting");
					break;
				}

				// Disconnected state, try to connect
				if (m_currentState == eTerminalState.NotInitialised)
				{
					// The state checks are separate ifs, not else-ifs, so a single pass can
					// connect, run StartupProcedure and make the first idle poll in sequence.
					try
					{
						m_tcpClient = new CTcpClientComm();
						if (m_tcpClient.Connect(m_param.Host, m_param.Port))
						{
							LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain connection succeeded");
							// A successful TCP connect only reaches Disconnected; the terminal
							// counts as usable once StartupProcedure succeeds.
							setCurrentState(eTerminalState.Disconnected);
							// This handler resets the state to NotInitialised when the link drops,
							// which brings the thread back into this branch.
							m_tcpClient.ClientDisconnected += new CTcpClientComm.ClientDisconnectedHandler(m_tcpClient_ClientDisconnected);
							m_vibbekProto = new VibbekProtocol(m_tcpClient, m_param.TerminalID);
							m_vibbekProto.DisplayMessage += new VibbekProtocol.DisplayMessageHandler(m_vibbekProto_DisplayMessage);
							m_vibbekProto.Ticket += new VibbekProtocol.TicketHandler(m_vibbekProto_Ticket);
						}
						else
						{
							m_tcpClient.Dispose();
							m_tcpClient = null;
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain connection failed");
							// A refused connection is retried after 1 minute, an exception after 5
							// minutes.
							waitTimeMs = PollOkInterval;  // Polling time reset to default
						}
					}
					catch (Exception ex)
					{
						LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() failed with exception " + ex.Message);
						if (m_vibbekProto != null)
						{
							m_vibbekProto.Dispose();
							m_vibbekProto = null;
						}
						if (m_tcpClient != null)
						{
							m_tcpClient.Dispose();
							m_tcpClient = null;
						}
						waitTimeMs = PollNokInterval;
					}
				}

				// Disconnected state (connection established with SoftPOS), try to initialize terminal
				if (m_currentState == eTerminalState.Disconnected)
				{
					// StartupProcedure sends a single pinpad information request, and a reply of
					// Ok makes the terminal Idle.
					if (StartupProcedure() == true)
					{
						setCurrentState(eTerminalState.Idle);
						waitTimeMs = PollOkInterval;
					}
					else
					{
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() StartupProcedure() failed, terminal still disconnected");
						waitTimeMs = PollNokInterval;
					}
				}

				// Idle state, do IDLE polling command
				if (m_currentState == eTerminalState.Idle)
				{
					// Clearing time
					if (DateTime.Compare(m_NextClearingDateTime, DateTime.Now) < 1) // m_NextClearingDateTime should be less than DateTime.Now (to be before)
					{
						// A Compare result below 1 means the clearing moment has been reached or
						// passed. Because the check runs only when the thread wakes in Idle,
						// clearing can start up to one polling interval late.
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Automatic FinalBalance time");

						VibbekProtocol.eErrorCode err = VibbekProtocol.eErrorCode.Failed;
						try
						{
							err = m_vibbekProto.FinalBalance();
						}
						catch (Exception exClearing)
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() FinalBalance failed with exception " + exClearing.Message);
						}
						// On success, CalculateNextClearing yields the same time of day tomorrow,
						// since that time has just passed today.
						if (err == VibbekProtocol.eErrorCode.Ok)
						{
							// compute New next clearing time
							m_NextClearingDateTime = CalculateNextClearing(m_clearingTime);
						}
						else
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() FinalBalance failed, retry in 1 hour");
							// The retry is one hour after the missed slot, not one hour after now.
							// For example, a 02:30 slot that fails when checked at 02:45 is
							// retried at 03:30.
							m_NextClearingDateTime = m_NextClearingDateTime.AddHours(1);
						}
					}

					try
					{
						// Every idle pass polls the terminal. A failure or an exception drops the
						// state to Disconnected, so StartupProcedure must succeed again before new
						// payments are accepted.
						VibbekProtocol.eErrorCode err = m_vibbekProto.PinpadInformationRequest();
						if (err != VibbekProtocol.eErrorCode.Ok)
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR PinpadInformationRequest() failed, terminal disconnected");
							setCurrentState(eTerminalState.Disconnected);
							waitTimeMs = PollNokInterval;  // Wait 5 minutes before next poll
						}
					}
					catch (Exception ex2)
					{
						LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR IDLE poll failed with exception " + ex2.Message);
						setCurrentState(eTerminalState.Disconnected);
						waitTimeMs = PollNokInterval;  // Wait 5 minutes before next poll
					}
				}

				// Cashing state, cashing commands:
				//   - Payment for Sale and Refund
				//   - TicketReprint
				if (m_currentState == eTerminalState.Cashing)
				{
					// Payment blocks this thread until the terminal answers; meanwhile
					// DoAutorisation and DoRecord are refused because the state is Cashing.
					if (m_vibbekProto != null)
					{
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start autorisation amount=" + m_AutorisationAmount.ToString());
						VibbekProtocol.eErrorCode status = m_vibbekProto.Payment(m_AutorisationAmount, m_param.Currency);
						if (status == VibbekProtocol.eErrorCode.Ok)
						{
							LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Autorisation successful");
						}
						else
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation failed with err " + status.ToString());
						}

						m_AutorisationStatus = status;
						// Copied before the state change because, once the state is Idle, a new
						// DoAutorisation on another thread may overwrite the field before
						// PaymentDone is raised.
						uint autorisationAmount = m_AutorisationAmount;
						// If the state changed during Payment, for example to NotInitialised after
						// the link dropped, it is left as it is rather than overwritten.
						if (m_currentState != eTerminalState.Cashing)
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Autorisation ended while state is " + m_currentState.ToString());
						else if (m_AutorisationStatus == VibbekProtocol.eErrorCode.Ok)
							setCurrentState(eTerminalState.WaitingProductDelivery);
						else
							setCurrentState(eTerminalState.Idle);

						// Call delegate registered by Draveza comm layer
						NotifyPaymentDone(status, autorisationAmount);
					}
					else
					{
						LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ThreadPollingMain() ERROR vibbekClient is NULL");
					}
				}

				// handle recording (delevery confirmation)
				// - amount = autorisation amount => do nothing, send payment ticket delayed during payment
				// - amount > 0 => adapt amount
				// - amount = 0 => reversal
				if (m_currentState == eTerminalState.ConfirmProductDelivery)
				{
					VibbekProtocol.eErrorCode status;

					// With 500 authorised: recording 500 hands on the receipts stored during
					// Cashing and reports Ok with no terminal command, 300 sends AdaptAmount(300),
					// and 0 sends Reversal.
					if (m_RecordAmount == m_AutorisationAmount)
					{
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Record amount = autorisation amount, nothing to do");
						if (!string.IsNullOrEmpty(m_customerReceipt))
						{
							NotifyTicket(VibbekProtocol.eTicketType.CustomerReceipt, m_customerReceipt);
						}
						if (!string.IsNullOrEmpty(m_merchantReceipt))
						{
							NotifyTicket(VibbekProtocol.eTicketType.MerchantReceipt, m_merchantReceipt);
						}
						status = VibbekProtocol.eErrorCode.Ok;
					}
					else if (m_RecordAmount > 0)
					{
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start AdaptAmount amount=" + m_RecordAmount.ToString());
						status = m_vibbekProto.AdaptAmount(m_RecordAmount, m_param.Currency);
						if (status == VibbekProtocol.eErrorCode.Ok)
						{
							LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "AdaptAmount successful");
						}
						else
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AdaptAmount failed with err " + status.ToString());
						}
					}
					else // 0 Record amount
					{
						LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Start Reversal");
						status = m_vibbekProto.Reversal();
						if (status == VibbekProtocol.eErrorCode.Ok)
						{
							LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Reversal successful");
						}
						else
						{
							LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Reversal failed with err " + status.ToString());
						}
					}

					m_RecordStatus = status;
					// Copied for the same reason as in the Cashing branch: once Idle, a new
					// DoAutorisation resets m_RecordAmount to 0.
					uint recordAmount = m_RecordAmount;
					if (m_currentState != eTerminalState.ConfirmProductDelivery)
						LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Record ended while state is " + m_currentState.ToString());
					else
						setCurrentState(eTerminalState.Idle);

					// Call delegate registered by Draveza comm layer
					NotifyRecordDone(status, recordAmount);
				}
			}

			// Close connection
			if (m_vibbekProto != null)
			{
				// The thread closes the connection itself on exit, so Dispose normally finds these
				// already null.
				m_vibbekProto.Dispose();
				m_vibbekProto = null;
			}
			if (m_tcpClient != null)
			{
				m_tcpClient.Dispose();
				m_tcpClient = null;
			}

			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ThreadPollingMain() exited");
		}

		/// <summary>
		/// Releases the protocol before the client it wraps, then sets NotInitialised so that the
		/// polling loop reconnects on its next wake.
		/// </summary>
		private void m_tcpClient_ClientDisconnected()
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_tcpClient_ClientDisconnected()");

			if (m_vibbekProto != null)
			{
				m_vibbekProto.Dispose();
				m_vibbekProto = null;
			}
			if(m_tcpClient!=null)
			{
				m_tcpClient.Disconnect();
				m_tcpClient.Dispose();
				m_tcpClient = null;
			}

			setCurrentState(eTerminalState.NotInitialised);
		}

		private void m_vibbekProto_Ticket(VibbekProtocol.eTicketType ticketType, string ticketText)
		{
			// Receipts arriving during Payment are stored instead of forwarded, so they go out
			// only once delivery is confirmed for the full amount. Other ticket types, and
			// receipts arriving in any other state, go straight to the Ticket event.
			if ((m_currentState == eTerminalState.Cashing) && ((ticketType == VibbekProtocol.eTicketType.CustomerReceipt) || (ticketType == VibbekProtocol.eTicketType.MerchantReceipt)))
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "vibbekProto_Ticket store ticket");
				if (ticketType == VibbekProtocol.eTicketType.MerchantReceipt)
					m_merchantReceipt = ticketText;
				if (ticketType == VibbekProtocol.eTicketType.CustomerReceipt)
					m_customerReceipt = ticketText;
			}
            else
            {
				// Call delegate registered by Draveza comm layer
				NotifyTicket(ticketType, ticketText);
			}
		}

		private void m_vibbekProto_DisplayMessage(string message)
		{
			// Every terminal message is shown for a fixed 5000 ms.
			NotifyDisplay(message, 5000);
		}

		private void setCurrentState(eTerminalState newState)
		{
			LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "New terminal state: " + newState.ToString() + ", previously was" + m_currentState.ToString());
			// The new value is assigned before the event is set, so a waiter woken by the event
			// reads the new state.
			m_currentState = newState;
			// signal new state change
			if (m_stateChangeEvent != null)
				m_stateChangeEvent.Set();

			// Call delegate registered by Draveza comm layer
			NotifyStatusChange(newState);
		}

		private bool StartupProcedure()
		{	
			// Any exception counts as failure, which leaves the state Disconnected until the next
			// retry.
			bool rc = false; //terminal still disconnected

			try
			{
				VibbekProtocol.eErrorCode err = m_vibbekProto.PinpadInformationRequest();
				if (err == VibbekProtocol.eErrorCode.Ok)
				{
					rc = true;
				}
			}
			catch (Exception ex2)
			{
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed with exception " + ex2.Message);
			}


			return rc;
		}

		private string ComputeClearingTime()
		{
			int duration = 0;

			// Width of the clearing window in minutes. A stop hour below the start hour wraps past
			// midnight: start 22 and stop 2 gives (24-22)*60 + 2*60 = 240.
			if (m_param.ClearingStopHour > m_param.ClearingStartHour)
			{
				duration = (m_param.ClearingStopHour - m_param.ClearingStartHour) * 60;
			}
			else if (m_param.ClearingStopHour < m_param.ClearingStartHour)
			{
				duration = (24 - m_param.ClearingStartHour) *60;
				duration += (m_param.ClearingStopHour * 60);
			}
			else // ClearingHour same
			{
				LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ComputeClearingTime() NOTICE period open=close, use 60 minutes");
				// Equal hours give a one-hour window starting at the start hour.
				duration = 60;
			}
		
			// Add a random factor to ensure each castle template doesn't clear at same time
			int RandomFactor = (new Random()).Next(0, duration + 1); // random factor on the period
			TimeSpan ClearingOn = new TimeSpan(m_param.ClearingStartHour, 0, 0);
			ClearingOn = ClearingOn.Add(new TimeSpan(0, RandomFactor, 0));
			// TimeSpan.Hours leaves out whole days, so 22:00 plus 150 minutes, which is 1 day and
			// 00:30, gives 00:30. The result is always two-digit hours, a colon and two-digit
			// minutes.
			string ClearingStr = ClearingOn.Hours.ToString("D2") + ":" + ClearingOn.Minutes.ToString("D2");

			return ClearingStr;
		}

		private DateTime CalculateNextClearing(string clearingTime)
        {
			DateTime ClearingDate;
			string TimeStr;

			try
			{
				// Reads the hours from characters 0-1 and the minutes from characters 3-4, and
				// joins them to today's date. A string that is too short or out of range throws
				// and falls back to 23:59 today.
				TimeStr = DateTime.Now.ToString("yyyyMMdd") + clearingTime.Substring(0, 2) + clearingTime.Substring(3, 2) + "00";
				ClearingDate = DateTime.ParseExact(TimeStr, "yyyyMMddHHmmss", null);
			}
			catch
			{
				TimeStr = DateTime.Now.ToString("yyyyMMdd") + "235900"; // set 23:59:00
				LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Failed to calculate next clearing time. Use default value");
				ClearingDate = DateTime.ParseExact(TimeStr, "yyyyMMddHHmmss", null);
            }
			// Calculate the time of next clearing if already passed
			if (DateTime.Compare(ClearingDate,DateTime.Now) < 0)
            {
				// A time already passed today moves to tomorrow; for example, 02:30 computed at
				// 14:00 gives 02:30 the next day.
				ClearingDate = ClearingDate.AddDays(1);
            }

			return ClearingDate;
        }

// Methods implementing the delegates
		private void NotifyInsertedCard(bool inserted)
		{
			// Notify no card inserted to Draveza comm layer for CB read card
			if (InsertedCard != null)
				InsertedCard(inserted);
		}

		/// <summary>
		/// Raised synchronously inside setCurrentState, so handlers run on whichever thread changed
		/// the state, such as the caller of DoAutorisation.
		/// </summary>
		private void NotifyStatusChange(eTerminalState newState)
		{
			// Notify status change to Draveza comm layer
			if (StatusChange != null)
				StatusChange(newState);
		}

		/// <summary>
		/// Raised from the polling thread after Payment returns, for failed payments as well as
		/// successful ones.
		/// </summary>
		private void NotifyPaymentDone(VibbekProtocol.eErrorCode status, uint amount)
		{
			if (PaymentDone != null)
				PaymentDone(status,amount);
		}

		private void NotifyRecordDone(VibbekProtocol.eErrorCode status, uint amount)
        {
			if (RecordDone != null)
				RecordDone(status, amount);
        }

		private void NotifyTicket(VibbekProtocol.eTicketType ticketType, string ticketText)
		{
			if (Ticket != null)
				Ticket(ticketType, ticketText);
		}

		private void NotifyDisplay(string message, uint displayDurationMs)
		{
			if (Display != null)
				Display(message, displayDurationMs);
		}
	}
}
