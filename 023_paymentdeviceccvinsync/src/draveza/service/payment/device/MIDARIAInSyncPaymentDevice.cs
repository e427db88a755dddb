using System;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using Elvotor.Util;
using payment_device_ccvinsync;
using System.Text.Json;
using System.Reflection;
using draveza.toolkit;
using System.IO;

namespace draveza.service.payment.device
{
    /// <summary>
    /// MEF export, so the host finds this class as an IPaymentDevice. Amounts are decimal currency
    /// units towards the checkout and uint cents towards CBThread.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class MIDARIAInSyncPaymentDevice : IPaymentDevice
    {
        // *** CONSTANTS STAFF *** 

        private const string m_ConfigFileName = "payment-device-ccvinsync.json";
        
        private const string ModuleName = "MIDARIAInsyncPaymentDevice";

        private const string m_ModuleID = "MIDARIAInSync";     // unique string identifier, must match the module name, can not be modified ! 
        private const PaymentType m_ModuleType = PaymentType.CreditCard;    // creditcard, cash, mobile, etc...
        private const bool m_ModuleStandalone = true;      // can decide status by itself and not under control of checkout
        private const bool m_ModuleInternetNeeded = true;  // internet connection is mandatory for the plugin
        private bool m_Initialized = false;
        /// <summary>
        /// Authorised amount in currency units, returned by GetInsertedAmount; zero means nothing
        /// is held on the card for this session.
        /// </summary>
        private decimal m_currentAmount = 0;
        /// <summary>
        /// Set true when a suspend or close cancels the authorisation, so a PaymentDone caused by
        /// that cancel reports money without moving the status itself.
        /// </summary>
        private bool m_goToSuspendedOrClosed = false;

        private uint m_SessionAmount = 0;        // montant en cents en cours de règlement, non définitif (accumulation paiement puis un record en fin pour les cashs)
        /// <summary>
        /// Refund request in cents, kept only until refundAsync has recorded the reduced capture.
        /// </summary>
        private uint m_RefundAmount = 0;

        private System.ComponentModel.AsyncOperation m_asyncPost;
        private MIDARIAInSyncParam m_cbparam = null;
        private CBThread m_cb = null;

        // EVENT implementation
        public event MoneyInsertedHandler? MoneyInsertedEvent;
        public event MessageReceivedHandler? MessageReceivedEvent;
        public event StatusChangedHandler? StatusChangedEvent;
        public event PaymentRefusedHandler? PaymentRefusedEvent;
        public event PrintReceiptHandler? PrintReceiptEvent;

        /// <summary>
        /// False until the configuration is loaded.
        /// </summary>
        public bool CanSessionBeClosed { get { return m_cbparam?.terminal.CanSessionBeClosed ?? false; } }

        public bool CanRefund { get; } = true;

        public bool IsCounted { get; } = true;

        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private String m_currentLanguage = "fr";
        private Mutex m_InhibateCashingMutex = new Mutex();

        // State machine status 
        private enum eSessionState
        {
            KO,                    // some errors occured in init -> can't use this payment device
            IDLE,                  // no session opened
            Cashing,               // new credit card transaction
            InhibateInProgress,    // session canceled are in progress
            WaitingForRefund,      // some money was processed (at least 10c) but no product given in return
                                   // customer can ask for refund
                                   // timer activated to cancel order if customer abort selection and does not ask for refund
            Refunding,              // refunding in progress
            SpecialTreatment,        // special case, we have to check status before inhibate
        }

        public MIDARIAInSyncPaymentDevice()
        {
            m_Initialized = false;
        }

        ~MIDARIAInSyncPaymentDevice()
        {
            // Blocks until terminateAsync has released the mutex and the terminal thread.
            TerminateAsync().Wait();
        }

        /// <summary>
        /// Get the payment device type
        /// </summary>
        public PaymentType GetPaymentType()
        {
            return m_ModuleType;
        }

        /// <summary>
        /// get the id of the module
        /// </summary>
        public string GetId()
        {
            return m_ModuleID;
        }

        /// <summary>
        /// Is internet connection needed to activate and use this module ?
        /// </summary>
        public bool IsInternetNeeded()
        {
            return m_ModuleInternetNeeded;
        }

        /// <summary>
        /// Can this module decides status changes by itself ?
        /// </summary>
        public bool IsStandalone()
        {
            return m_ModuleStandalone;
        }

        /// <summary>
        /// Get min and max amount to pay
        /// </summary>
        /// <param name="minAmount">minimum amount that can be managed, -1 if unlimited</param>
        /// <param name="maxAmount">max amount that can be managed, -1 if unlimited</param>
        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // Before initAsync has loaded the configuration, both limits are reported as 0.
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0;
                maxAmount = 0;
                return;
            }

            uint minAmountInCents;
            uint maxAmountInCents;

            minAmountInCents = m_cbparam.global.MinAmount;
            maxAmountInCents = m_cbparam.global.MaxAmount;

            // The configuration holds cents, so 250 gives 2.50.
            minAmount = minAmountInCents;
            minAmount /= 100;
            maxAmount = maxAmountInCents;
            maxAmount /= 100;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() returned min=" + minAmount.ToString() + " max=" + maxAmount.ToString());
        }

        /// <summary>
        /// Get currently inserted amount
        /// </summary>
        public decimal GetInsertedAmount()
        {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount.ToString());
                return m_currentAmount;
        }

        /// <summary>
        /// Get current status
        /// </summary>
        public PaymentDeviceStatus GetStatus()
        {
            return  m_currentStatus;
        }

        /// <summary>
        /// Get the type of ticket needed by this module
        /// if printer is not ready and mandatory (cash paiement), we can cancel the transaction
        /// </summary>
        public ReceiptTicketMode GetReceiptTicketMode()
        {
            ReceiptTicketMode mode = ReceiptTicketMode.Optional;  // Ticket are printed by customer profil

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetReceiptTicketMode() returned " + mode.ToString());

            return mode;
        }


        /// <summary>
        /// Set interface language
        /// Call this method before session opening !
        /// </summary>
        /// <param name="language"></param>
        public void SetLanguage(String language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);

            m_currentLanguage = language;
        }

        /// <summary>
        /// send a generic info
        /// </summary>
        /// <param name="info"></param>
        public void SendInfo(String info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);

            
        }

        /// <summary>
        /// Initialize payment device, asynchronous call
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            // Launch initializing thread to not block caller
            return await Task.Run<bool>(() => initAsync());
        }

        /// <summary>
        /// Terminate payment device, asynchronous call
        /// </summary>
        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");

 
            // Launch terminate thread to not block caller
            return await Task.Run<bool>(() => terminateAsync());
        }

        /// <summary>
        /// Is device available, asynchronous call
        /// </summary>
        public async Task<bool> IsAvailable()
        {
            bool result = true;

            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, not initialized");
                result = false;
            }
            
            // Only an Idle terminal counts as available; m_cb is read only after initialisation
            // succeeded.
            if (result && m_cb.CurrentState != CBThread.eTerminalState.Idle)
            {
                result = false;
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "IsAvailable() no, current terminal state is" + m_cb.CurrentState.ToString());
            }

            return await Task.FromResult<bool>(result);
        }

        /// <summary>
        /// Start a new session, asynchronous
        /// </summary>
        /// <param name="amount">amount of the transaction to start</param>
        public async Task<bool> OpenAsync(decimal amount)
        {
            bool result = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount.ToString());

            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR payment device not initialized");
                result = false;
            }

            if (result && m_cb.CurrentState != CBThread.eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR terminal not IDLE");
                result = false;
            }

            if (result)
            {
                // Converted to cents and truncated, so 12.345 gives 1234. The cast throws
                // OverflowException for a negative amount or one above uint range, faulting the
                // task before any status change.
                m_SessionAmount = (uint)(amount * 100);

                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;

                m_cb.CurrentLanguage = m_currentLanguage;

                // Opened is reported before the terminal starts the authorisation. If
                // DoAutorisation fails, openAsync moves the status to Error.
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);

                // Launch opening thread
                return await Task.Run<bool>(() => openAsync());
            }

            return await Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Refund amount, asynchronous
        /// </summary>
        /// <param name="amount">amount of refund (maybe more than inserted money !)</param>
        public async Task<bool> RefundAsync(decimal amount)
        {
            bool result = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());

            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                result = false;
            }

            // A refund needs a successful authorisation first: status Suspended and the terminal
            // waiting for product delivery.
            if (result && (m_currentStatus != PaymentDeviceStatus.Suspended))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                result = false;
            }

            if (result && m_cb.CurrentState != CBThread.eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR terminal not WaitingProductDelivery");
                result = false;
            }

            // Compared in decimal before the cast, so session minus refund in refundAsync never
            // goes below zero.
            if (result && amount * 100 > m_SessionAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR can'refund more than session amount");
                result = false;
            }

            if (result)
            {
                // For example 1.50 gives 150 cents.
                m_RefundAmount = (uint)(amount * 100);

                // Launch opening thread
                return await Task.Run<bool>(() => refundAsync());
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
                return await Task.FromResult<bool>(false);
            }
        }

        /// <summary>
        /// Resume a suspended session
        /// </summary>
        /// <param name="newAmount">amount after resume (real amount could be increased or decreased !)</param>
        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            bool result = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());

            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR payment device not initialized");
                result = false;
            }

            if (result && (m_currentStatus != PaymentDeviceStatus.Suspended))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                result = false;
            }

            if (result && m_cb.CurrentState != CBThread.eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR terminal not IDLE");
                result = false;
            }

            // A non-zero amount means an authorisation is still held; a new one starts only once
            // nothing is authorised.
            if (result && m_currentAmount != 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR current amount != 0, we can't enable a new payment");
                result = false;
            }


            if (result)
            {
                // The new amount replaces the previous session amount and may be higher or lower.
                m_SessionAmount = (uint)(newAmount * 100);

                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;

                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);

                // Launch opening thread
                return await Task.Run<bool>(() => openAsync());
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
                return await Task.FromResult<bool>(false);
            }
        }

        /// <summary>
        /// Close current session, asynchronous
        /// </summary>
        public async Task<bool> CloseAsync()
        {
            bool result = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");

            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
                result = false;
            }

            // Launch closing thread
            return await Task.Run<bool>(() => closeAsync());
        }

        /// <summary>
        /// Suspend session without cancel current transaction
        /// </summary>
        public async Task<bool> SuspendAsync()
        {
            bool result = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");

            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not initialized");
                result = false;
            }

            if (result && m_currentStatus != PaymentDeviceStatus.Opened)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed, we are not in Opened state. currentState=" + m_currentStatus.ToString());
                result = false;
            }

            if (result)
            {
                // Check status
                if (m_cb.CurrentState == CBThread.eTerminalState.Cashing)
                {
                    // An authorisation is still running on the terminal. suspendAsync cancels it
                    // and waits for its result before reporting Suspended.
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                    return await Task.Run<bool>(() => suspendAsync());
                }
                else
                {
                    // go suspended state
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE no payment in progress, go suspended");
                    // Nothing is running on the terminal, so the status changes at once.
                    m_currentStatus = PaymentDeviceStatus.Suspended;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    return await Task.FromResult<bool>(true);
                }
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return await Task.FromResult<bool>(false);
        }


        // *** Pseudo asynchronous but not public functions ***

        /// <summary>
        /// Initialize payment device (pseudo async)
        /// </summary>
        private bool initAsync()
        {
            // Runs before the log path and level are set below. Unless a level was set earlier the
            // default is NONE, so ReadParams errors reach only the console.
            if (!ReadParams())
            {
                return false;
            }

            LogFile.LogFileName = "payment-device-ccvinsync";
            LogFile.LogFilePath = m_cbparam.global.LogFilePath;
            LogFile.LogLevel = m_cbparam.global.LogLevel;
            Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel.ToString());
            // Logged at ERROR so the assembly version appears at every level except NONE.
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString() + " Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            // Purge runs after path and name are set, so it scans the configured folder. Daily
            // logs go after 120 days, journals after 365.
            LogFile.PurgeLogs(DateTime.Now.AddDays(-120));

            // define the ecr journal folder
            EJournalMIDARIA.LogFilePath = m_cbparam.global.LogFilePath;
            EJournalMIDARIA.LogFileName = "EJournalMIDARIA";
            EJournalMIDARIA.PurgeLogs(DateTime.Now.AddDays(-365));

            // Initialize CB module
            try
            {
                // Handlers are attached before m_Initialized is set, so no public call reaches the
                // terminal before its events are wired.
                m_cb = new CBThread(m_cbparam);
                m_cb.StatusChange += new CBThread.StatusChangeHandler(m_cb_StatusChange);
                m_cb.InsertedCard += new CBThread.InsertedCardHandler(m_cb_InsertedCard);
                m_cb.PaymentDone += new CBThread.PaymentDoneHandler(m_cb_PaymentDone);
                m_cb.RecordDone += new CBThread.RecordDoneHandler(m_cb_RecordDone);
                m_cb.Ticket += new CBThread.TicketHandler(m_cb_Ticket);
                m_cb.DisplayMessage += new CBThread.DisplayMessageHandler(m_cb_DisplayMessage);
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + ex.Message);
                return false;
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "initAsync() DONE");

            // Set last: every public method rejects calls until here.
            m_Initialized = true;

            return true;
        }

        /// <summary>
        /// Open a session (pseudo async)
        /// </summary>
        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");

            // Start MIDARIA transaction for on going session amount
            if (!m_cb.DoAutorisation(m_SessionAmount, m_cbparam.global.Currency))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, cancel current session");

                // A session whose authorisation could not start goes to Error, which closeAsync
                // handles without contacting the terminal.
                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Suspend session (pseudo async)
        /// </summary>
        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");

            // we can receive a payment done after this state change (when cancel is done)
            // we have to remember that status was suspended when cancel is done
            m_goToSuspendedOrClosed = true;

            // cancel current card transaction
            cancelAsync();
 
            // Reported after cancelAsync returns, whether it got the result or timed out.
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);

            return true;
        }

        /// <summary>
        /// Cancel current transaction (pseudo async)
        /// </summary>
        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");

            // Cancelling only requests the end; the outcome arrives later, hence the wait below.
            m_cb.CancelAutorisation();

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync() NOTICE cashing in progress, wait result");
            // Waits up to 3 * 60 * 1000 = 180000 ms. On timeout m_currentAmount keeps its previous
            // value.
            if (!m_cb.WaitForAutorisationEnd(3 * 60 * 1000))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync() ERROR timeout waiting for payment end");
                return false;
            }

            // Get autorisation status
            int status = m_cb.AutorisationStatus;
            uint amount = m_cb.AutorisationAmount;
            // Status 0 means the amount was authorised despite the cancel, for example 1234 cents
            // gives 12.34. Any other status leaves m_currentAmount unchanged.
            if (status == 0) 
            {
                decimal amountDecimal = (decimal)amount;
                m_currentAmount = (amountDecimal / 100);
            }

            return true;
        }

        /// <summary>
        /// Close current session (pseudo async)
        /// </summary>
        private bool closeAsync()
        {
            bool result = false;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus.ToString());

            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    // Set before cancelling so the PaymentDone triggered by the cancel does not
                    // switch to Suspended or Payment while closing.
                    m_goToSuspendedOrClosed = true; 
                    cancelAsync();
                    // Money was authorised before the cancel took effect; recording 0 captures
                    // none of it.
                    if (m_currentAmount > 0)
                    {
                        // we have to run record 0
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() session amount not null, refund automatically");
                        m_cb.DoRecordSynchronous(0);
                    }
                    // Amounts are cleared and Closed is reported even when the cancel timed out.
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    result = true;
                    break;

                case PaymentDeviceStatus.Suspended:
                    // A record 0 is needed only when an authorisation is still waiting for product
                    // delivery.
                    if (m_SessionAmount > 0 && m_cb.CurrentState == CBThread.eTerminalState.WaitingProductDelivery)
                    {
                        // Force a record with 0 if closed before record is done
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR terminal is waiting for product delivery. Record to 0 before closing session");
                        int iRecordResult = m_cb.DoRecordSynchronous(0);
                        // A failed record is only logged; the session is closed anyway.
                        if (iRecordResult != 0) {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR record 0 failed with err " + iRecordResult.ToString());
                        }
                    }
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    result = true;
                    break;

                case PaymentDeviceStatus.Error:
                    // Error is set only when the authorisation was refused or could not start,
                    // so nothing is pending on the terminal.
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    result = true;
                    break;

                // Closed or any other status: nothing changes and false is returned.
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR TODO status=" + m_currentStatus.ToString());
                    break;
            }

            return result;
        }

        /// <summary>
        /// Terminate payment device (pseudo async)
        /// </summary>
        private bool terminateAsync()
        {
            // Releases the terminal thread and clears m_Initialized, so later calls are rejected
            // until InitializeAsync runs again.
            if (m_InhibateCashingMutex != null)
            {
                m_InhibateCashingMutex.Dispose();
                m_InhibateCashingMutex = null;
            }

            if (m_cb != null)
            {
                m_cb.Dispose();
                m_cb = null;
            }

            if (m_asyncPost != null)
            {
                m_asyncPost = null;
            }

            m_Initialized = false;

            return true;
        }

        /// <summary>
        /// Refund partially amount (pseudo async)
        /// </summary>
        private bool refundAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() refundAmount=" + m_RefundAmount.ToString());

            // A partial refund is made by capturing less. Session 500 cents with refund 150
            // records 350, and m_currentAmount becomes 3.50.
            int iRecordResult = m_cb.DoRecordSynchronous(m_SessionAmount - m_RefundAmount);
            if (iRecordResult == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() NOTICE record done");
                Decimal tmpDecimal = (m_SessionAmount - m_RefundAmount);
                m_currentAmount = (tmpDecimal / 100);
                m_RefundAmount = 0;
            }
            else
            {
                // On failure m_currentAmount and m_RefundAmount are kept, and the method
                // returns false.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "refundAsync() ERROR record failed with err " + iRecordResult.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read configuration file
        /// </summary>
        private bool ReadParams()
        {
            try
            {
                // The file is looked up for service "payment" by its fixed name. On any exception
                // m_cbparam stays as it was and initialisation fails.
                string configPath = ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_cbparam = MIDARIAInSyncParam.LoadParam(configPath);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to load configuration with exception " + ex.Message);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Get printer status (receipt ticket)
        /// false for not ready, true for ready
        /// </summary>
        private bool GetPrinterStatus()
        {
            return false;
        }

        /// <summary>
        /// Print ticket
        /// </summary>
        private bool PrintTicket(string fileName)
        {
            return true;
        }

        // *** Implementation of midaria events ***

        /// <summary>
        /// Implement display message callback event
        /// </summary>
        /// <param name="message">message to show</param>
        private void m_cb_DisplayMessage(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_DisplayMessage() message=" + message);

            NotifyPaymentDataMessageEvent(message);
        }

        /// <summary>
        /// Implement ticket callback event
        /// </summary>
        /// <param name="typeTicket">type of ticket</param>
        /// <param name="texteTicket">ticket content</param>
        private void m_cb_Ticket(MIDARIAInterface.MIDARIATicketType typeTicket, string texteTicket)
        {
            string fileName;

            switch (typeTicket)
            {
                case MIDARIAInterface.MIDARIATicketType.CustomerReceipt:
                    fileName = "CustomerReceipt";
                    break;
                case MIDARIAInterface.MIDARIATicketType.MerchantReceipt:
                    fileName = "MerchantReceipt";
                    break;
                default:
                    fileName = "TicketOther";
                    break;
            }

            // Receipts are saved under TicketPath as type_timestamp.txt, whether or not the
            // checkout prints them.
            fileName = Path.Combine(m_cbparam.global.TicketPath, fileName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");

            try
            {
                // A failed save is logged and does not stop the customer receipt from being
                // forwarded.
                File.WriteAllText(fileName, texteTicket);
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Error recording ticket type " 
                    + typeTicket.ToString() + " to " + fileName + " failed with err " + ex.Message.ToString());
            }

            // Only the customer receipt goes to the checkout; merchant and other tickets are only
            // saved to file.
            if (typeTicket == MIDARIAInterface.MIDARIATicketType.CustomerReceipt)
            {
                try
                {
                    // Exceptions from checkout handlers are caught here so they do not propagate
                    // back into the CBThread callback.
                    NotifyPrintReceipt(texteTicket);
                }
                catch (Exception ex)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "m_cb_Ticket() ERROR NotifyPrintReceipt failed with exception " + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Implement record done callback event
        /// </summary>
        /// <param name="Status">status of the Autorisation</param>
        /// <param name="amount">amount co capture in cents</param>
        private void m_cb_RecordDone(int Status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RecordDone() status=" + Status.ToString() + " amount=" + amount.ToString());
        }

        /// <summary>
        /// Implement payment done callback event
        /// </summary>
        /// <param name="status">status of the Autorisation</param>
        /// <param name="amount">amount to capture in cents</param>
        private void m_cb_PaymentDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_PaymentDone status=" + status.ToString() + " amount=" + amount.ToString()
                + " m_currentStatus=" + m_currentStatus.ToString());

            // Results apply only while Opened; in any other status they are just logged.
            if (m_currentStatus == PaymentDeviceStatus.Opened)
            {
                // Status 0 is a successful authorisation; amount is in cents.
                if (status == 0)
                {
                    decimal amountDecimal = (decimal)amount;
                    m_currentAmount = amountDecimal / 100;

                    // Normal end of payment: money is reported, then Suspended so the customer can
                    // choose while the authorisation is held.
                    if (!m_goToSuspendedOrClosed)
                    {
                        NotifyMoneyInsertedEvent(amount);
                        // we can go to waiting for customer chosing drink state
                        m_currentStatus = PaymentDeviceStatus.Suspended;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    }
                    else
                    {
                        // go to suspended only if selection is ok
                        NotifyMoneyInsertedEvent(amount);
                    }
                }
                else
                {
                    // A refusal is always reported. The status moves to Error only when no
                    // suspend or close is under way, since those set the status themselves.
                    NotifyPaymentRefusedEvent(status);
 
                    if (!m_goToSuspendedOrClosed)
                    {
                        m_currentStatus = PaymentDeviceStatus.Error;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                    }
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "m_cb_PaymentDone state != cashing, no treatment");
            }
        }
		/// <summary>
        /// Implement AttachCard callback event
        /// </summary>
        private void m_cb_InsertedCard(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_InsertedCard inserted=" + inserted.ToString());

        }

        /// <summary>
        /// Implement status changed callback event
        /// </summary>
        /// <param name="newState">new state</param>
        private void m_cb_StatusChange(CBThread.eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_StatusChange() current status=" + m_currentStatus.ToString()
                + " new terminal state=" + newState.ToString());

        }

        /// <summary>
        /// Notify status changed event
        /// </summary>
        /// <param name="newStatus">new status</param>
        private void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChangedEvent() status=" + newStatus.ToString());

            // Handlers run synchronously on whichever thread raised the change.
            if (StatusChangedEvent != null)
            { 
                StatusChangedEvent(this, newStatus);
            }
        }


        /// <summary>
        /// Notify payment refused event
        /// </summary>
        /// <param name="status">reason of notification</param>
        private void NotifyPaymentRefusedEvent(int status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentRefusedEvent() status=" + status.ToString());

            if (PaymentRefusedEvent != null)
            {
                PaymentRefusedEvent(this, status);
            }
        }

        /// <summary>
        /// Notify payment data message event
        /// </summary>
        /// <param name="message">message to show</param>
        private void NotifyPaymentDataMessageEvent(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDataMessageEvent() message=" + message);

            if (MessageReceivedEvent != null)
            {
                MessageReceivedEvent(this, message);
            }
        }

        /// <summary>
        /// Notify money inserted event
        /// </summary>
        /// <param name="amount">amount inserted in cents</param>
        private void NotifyMoneyInsertedEvent(uint amount)
        {
            // Cents to currency units, so 1234 becomes 12.34; the log line shows cents.
            decimal amountDecimal = amount;

            amountDecimal /= 100;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());

            if (MoneyInsertedEvent != null)
            {
                MoneyInsertedEvent(this, amountDecimal);
            }
        }

        /// <summary>
        /// Notify print receipt event
        /// </summary>
        /// <param name="receipt">receipt content</param>
        private void NotifyPrintReceipt(String receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);

            if (PrintReceiptEvent != null)
            {
                PrintReceiptEvent(this, receipt);
            }
        }
    }
}
