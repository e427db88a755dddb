/*
 * Connects a banknote reader to the IPaymentDevice contract, exported through MEF, by driving a
 * PollThread that owns the serial link and reports each credit. InitializeAsync must succeed
 * first: it loads the JSON configuration and starts the poll thread. OpenAsync and ResumeAsync set
 * a target in hundredths and unlock the reader. M_device_MoneyInserted adds each credit and locks
 * the reader once the target is reached, while SuspendAsync, CloseAsync and TerminateAsync lock,
 * reset or dispose it. Status, inserted amount and target are plain fields shared by the caller's
 * calls, the Task.Run workers and the credit callback, and each status change is pushed through
 * StatusChangedEvent.
 */
using draveza.service.payment.device;
using draveza.toolkit;
using Elvotor.Util;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace payment_device_notereader_cctalk
{
    /// <summary>
    /// Note reader payment device class
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class PaymentDeviceNoteReaderCCTalk : IPaymentDevice
    {
        /// <summary>
        /// File name that ReadParams resolves through ProjectInformations under the "payment"
        /// service configuration.
        /// </summary>
        private const string m_ConfigFileName = "payment-device-notereader-cctalk.json";

        private const String ModuleName = "NoteReaderPaymentDevice";
        private const String m_ModuleID = "NoteReaderCCTalk";
        private const PaymentType m_ModuleType = PaymentType.Bill;

        private const bool m_ModuleStandalone = false;
        private const bool m_ModuleInternetNeeded = false;

        /// <summary>
        /// Set only after the configuration has loaded and the PollThread exists, and cleared by
        /// terminateAsync. Most public calls refuse to act while it is false.
        /// </summary>
        private bool m_Initialized;

        /// <summary>
        /// Amount inserted in the current session, in currency units, because each credit in
        /// hundredths is divided by 100. It is zeroed on open and close but kept across suspend and
        /// resume, so a resumed session still counts the earlier notes.
        /// </summary>
        private decimal m_currentAmount;
        /// <summary>
        /// Raised while a suspend or close is locking the reader. A credit that arrives meanwhile
        /// is still counted, but it does not trigger the target check's own lock and switch to
        /// Suspended. It is cleared on every open and resume.
        /// </summary>
        private bool m_goToSuspendedOrClosed;
        /// <summary>
        /// Session target in hundredths: OpenAsync(12.50) stores 1250.
        /// </summary>
        private uint m_SessionAmount;

        private Param m_param;
        /// <summary>
        /// Created in initAsync and disposed and nulled in terminateAsync, which is why IsAvailable
        /// checks it for null.
        /// </summary>
        private PollThread m_device;

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        // Can refund is false as this payment device only accept given amount even if more money is inserted
        /// <summary>
        /// Indicate if the device can issue refund
        /// </summary>
        public bool CanRefund { get; }

        /// <summary>
        /// Indicate if the device can count a session amount
        /// </summary>
        public bool IsCounted { get; } = true;

        /// <summary>
        /// Indicate if the device can close a session
        /// </summary>
        public bool CanSessionBeClosed { get; } = true;

        /// <summary>
        /// Moves from Closed to Opened on open, from Opened to Suspended on suspend or target
        /// reached, back to Opened on resume, to Error when unlocking fails, and to Closed on
        /// close.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";

        /// <summary>
        /// Default constructor
        /// </summary>
        public PaymentDeviceNoteReaderCCTalk()
        {
            m_Initialized = false;
        }

        /// <summary>
        /// Destructor of PaymentDeviceNoteReaderCCTalk class
        /// </summary>
        ~PaymentDeviceNoteReaderCCTalk()
        {
            // Runs the same teardown as TerminateAsync and blocks the finalizer thread until
            // PollThread.Dispose has joined its thread or given up after a minute.
            TerminateAsync().Wait();
        }

        /// <summary>
        /// return the payment type (prepaid, postpaid, cash, pso...)
        /// </summary>
        /// <returns></returns>
        public PaymentType GetPaymentType()
        {
            return m_ModuleType;
        }

        /// <summary>
        /// return unic payment device type id
        /// </summary>
        /// <returns></returns>
        public string GetId()
        {
            return m_ModuleID;
        }

        /// <summary>
        /// Return true if network is needed, else return false
        /// </summary>
        /// <returns></returns>
        public bool IsInternetNeeded()
        {
            return m_ModuleInternetNeeded;
        }

        /// <summary>
        /// return true if the module can work without the other ITF modules
        /// </summary>
        /// <returns></returns>
        public bool IsStandalone()
        {
            return m_ModuleStandalone;
        }

        /// <summary>
        /// Return min and max amount accepted by device
        /// </summary>
        /// <param name="minAmount">minimum amount to be collected</param>
        /// <param name="maxAmount">maximum amount to be collected</param>
        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // m_param is only filled by a successful initialization, so both limits are reported
            // as 0 before that.
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0;
                maxAmount = 0;
                return;
            }

            // The configured limits are divided by 100, so a MinAmount of 500 is returned as 5.00.
            minAmount = m_param.@global.MinAmount;
            minAmount /= 100;
            maxAmount = m_param.@global.MaxAmount;
            maxAmount /= 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() returned min=" + minAmount.ToString() + " max=" + maxAmount.ToString());
        }

        /// <summary>
        /// Return the currently inserted amount, usefull for reconciliation if activated
        /// </summary>
        /// <returns></returns>
        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount.ToString());
            return m_currentAmount;
        }

        /// <summary>
        /// Returns the current status of the device.
        /// </summary>
        /// <returns></returns>
        public PaymentDeviceStatus GetStatus()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetStatus() returned " + m_currentStatus.ToString());
            return m_currentStatus;
        }

        /// <summary>
        /// returns if the module supports receipt ticket printing
        /// </summary>
        /// <returns></returns>
        public ReceiptTicketMode GetReceiptTicketMode()
        {
            return ReceiptTicketMode.Optional;
        }

        /// <summary>
        /// Set the language to display message
        /// </summary>
        /// <param name="language">language to be set coded as in information configuration file
        /// lang_cd in device --> id
        /// fr-fl							FR
        /// de                                      DE
        /// en-gb							GB
        /// </param>
        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);
            m_currentLanguage = language;
        }

        /// <summary>
        /// send to device info like image path
        /// </summary>
        /// <param name="info"></param>
        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
        }

        /// <summary>
        /// Initialize the payment device
        /// </summary>
        /// <returns></returns>
        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            // The result is true once the configuration has loaded and the PollThread has been
            // created. It does not mean the reader is ready; IsAvailable reports that later.
            return await Task.Run(initAsync);
        }

        /// <summary>
        /// Initiate close of device
        /// </summary>
        /// <returns></returns>
        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");
            return await Task.Run(terminateAsync);
        }

        /// <summary>
        /// Return true if the payment method is available
        /// </summary>
        Task<bool> IPaymentDevice.IsAvailable()
        {
            bool ret = false;

            // The flag turns true only after a poll pass has run the reader's startup procedure
            // successfully. The first pass starts about five seconds after InitializeAsync, so
            // this returns false until then.
            if (m_Initialized && m_device != null)
            {
                ret = m_device.GetStatus();
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "IsAvailable NOTICE returned " + ret.ToString());
            return Task.FromResult<bool>(ret);
        }

        /// <summary>
        /// Open a session to cash max amount. it's an asynchronous method, use the payment device status to follow up the session opening or closing
        /// </summary>
        /// <param name="amount">return true if session is opened else false</param>
        /// <returns></returns>
        Task<bool> IPaymentDevice.OpenAsync(decimal amount)
        {
            bool ret = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount.ToString());
            // Each check runs only while ret is still true, so m_device is not touched when
            // initialization has not happened.
            if (ret && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR payment device not initialized");
                ret = false;
            }

            if (ret && !m_device.GetStatus())
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR terminal not ready");
                ret = false;
            }

            if (ret)
            {
                // The decimal-to-uint cast drops anything below a hundredth, so 12.345 gives 1234,
                // and a negative amount makes the conversion throw OverflowException.
                m_SessionAmount = (uint)(amount * 100);
                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                // Opened is announced before the reader is unlocked. The returned task only tells
                // whether unlocking worked, and openAsync moves the status to Error if it did not.
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(m_currentStatus);
                return Task.Run(openAsync);
            }
            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Close current opened session
        /// </summary>
        /// <returns>return true if success else false</returns>
        Task<bool> IPaymentDevice.CloseAsync()
        {
            int disabledPort = 1;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");
            // A missing initialization is only logged here; closeAsync still runs and decides from
            // the current status.
            if ((disabledPort != 0) && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
            }
            return Task.Run(closeAsync);
        }

        /// <summary>
        /// Refund a given amount. Not used for this payment device.
        /// </summary>
        /// <param name="amount"></param>
        /// <returns></returns>
        Task<bool> IPaymentDevice.RefundAsync(decimal amount)
        {
            bool ret = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());
            if (ret && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                ret = false;
            }

            // The call succeeds only while suspended and only for a zero or negative amount, and
            // then nothing is paid back. Any positive amount fails.
            if (ret && m_currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                ret = false;
            }

            if (ret && amount > 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR coin acceptor can't refund");
                ret = false;
            }

            if (ret)
            {
                return Task.FromResult<bool>(true);
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Resume a suspended session
        /// </summary>
        /// <param name="newAmount">the new amount to complete payment</param>
        /// <returns>return true if success else false</returns>
        Task<bool> IPaymentDevice.ResumeAsync(decimal newAmount)
        {
            bool ret = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());
            if (ret && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR payment device not initialized");
                ret = false;
            }

            if (ret && m_currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                ret = false;
            }

            if (ret && !m_device.GetStatus())
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR acceptor not ready");
                ret = false;
            }

            // With 15.00 already inserted, resuming with 20 is accepted, while resuming with 15 is
            // refused.
            if (ret && newAmount <= m_currentAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR new amount should be superior to previously cashed one");
                ret = false;
            }

            if (ret)
            {
                // m_currentAmount is left untouched, so with 15.00 inserted and a new target of
                // 2000 the session stays open until 5.00 more arrives.
                m_SessionAmount = (uint)(newAmount * 100);
                m_goToSuspendedOrClosed = false;
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(m_currentStatus);
                return Task.Run(openAsync);
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Suspend payment, can be reused later to complete payment to limit customer wait for abandonned transactions
        /// </summary>
        /// <returns></returns>
        Task<bool> IPaymentDevice.SuspendAsync()
        {
            bool ret = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not initialized");
                ret = false;
            }

            // A session that reached its target has already switched itself to Suspended, so
            // suspending it again fails here.
            if (ret && (m_currentStatus != PaymentDeviceStatus.Opened))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed, we are not in Opened state. currentState=" + m_currentStatus.ToString());
                ret = false;
            }

            if (ret)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                return Task.Run(suspendAsync);
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        private bool initAsync()
        {
            // ReadParams must come first: it fills m_param, which the purge and PollThread need,
            // and sets the log level, path and file name used by every later log line.
            if (!ReadParams())
            {
                return false;
            }

            Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel);
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString() + " Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            // Passes a cutoff LogKeepDays days before the current time to the log purge.
            LogFile.PurgeLogs(DateTime.Now.AddDays(-(long)m_param.@global.LogKeepDays));

            try
            {
                // Constructing PollThread starts its thread at once. Its first poll pass only runs
                // after a five second wait, and the handlers are attached right after
                // construction.
                m_device = new PollThread(m_param);
                m_device.MoneyInserted += M_device_MoneyInserted;
                m_device.Error += M_device_Error;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + e.ToString());
                return false;
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "initAsync() DONE");
            // Set last, so a failed configuration or PollThread creation leaves the device
            // uninitialized.
            m_Initialized = true;
            return true;
        }

        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");
            // Lifting master inhibit lets the reader take notes. On failure the session goes to
            // Error, which CloseAsync resets to Closed.
            if (!m_device.SetMasterInhibit(false))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "openAsync ERROR SetMasterInhibit failed, can't open session");

                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(m_currentStatus);
                return false;
            }

            return true;
        }

        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");

            // Cancel the session, it can be resumed later
            m_goToSuspendedOrClosed = true;
            cancelAsync();
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(m_currentStatus);
            return true;
        }

        /// <summary>
        /// Tries to set master inhibit at most twice, then sleeps 500 ms even if both attempts
        /// failed. The outcome is only logged, and the method returns true in every case.
        /// </summary>
        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");

            //we put the device in master inhibit, we keep the same state (amount under device) for a resume
            for (int i = 0; i < 2; i++)
            {
                if (m_device.SetMasterInhibit(true))
                {
                    break;
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync ERROR can't inhibit the device - try " + (i + 1).ToString() + " !");
                }
            }

            Thread.Sleep(500);
            return true;
        }

        private bool closeAsync()
        {
            bool ret = false;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus.ToString());

            // Only an Opened session is locked first. Suspended and Error sessions are reset
            // without touching the reader. Closed, or any other status, reaches the default branch
            // and returns false.
            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    m_goToSuspendedOrClosed = true;
                    // The status stays Opened while locking, so credits arriving now are still
                    // counted and announced until the reset below.
                    cancelAsync();
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(m_currentStatus);
                    ret = true;
                    break;
                case PaymentDeviceStatus.Suspended:
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(m_currentStatus);
                    ret = true;
                    break;
                case PaymentDeviceStatus.Error:
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(m_currentStatus);
                    ret = true;
                    break;
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR TODO status=" + m_currentStatus.ToString());
                    break;
            }

            return ret;
        }

        private bool terminateAsync()
        {
            if (m_device != null)
            {
                // Dispose signals the poll loop to stop and waits up to a minute for it. Nulling
                // the field makes IsAvailable return false, while m_currentStatus is left as it
                // was.
                m_device.Dispose();
                m_device = null;
            }
            m_Initialized = false;
            return true;
        }

        private void M_device_Error(byte errNumber)
        {
            // Reader errors are only logged; they change neither the status nor the session
            // amounts.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_Error NOTICE errNumber=" + errNumber.ToString());
        }

        private void M_device_MoneyInserted(uint amount)
        {
            // The amount is in hundredths. Trace with a target of 1250: a 1000 credit gives 10.00,
            // which is under 1250, so the session stays open. A further 500 credit gives 15.00,
            // which reaches 1500 and meets the target, so the reader is inhibited and the status
            // goes to Suspended. The extra 2.50 stays counted.
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_MoneyInserted amount=" + amount.ToString());

            // Credits that arrive outside Opened, including any after the target switched the
            // status to Suspended, are logged but neither counted nor announced.
            if (m_currentStatus == PaymentDeviceStatus.Opened)
            {
                decimal value = amount;
                m_currentAmount += (value / 100);
                // Each credit is announced before the target check, so listeners see the note that
                // completes the payment before the status change.
                NotifyMoneyInsertedEvent(amount);

                if (!m_goToSuspendedOrClosed && ((m_currentAmount * 100) >= m_SessionAmount))
                {
                    // enough money --> inhibit and transaction will end
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_MoneyInserted enough money inserted, inhibit");
                    // Makes up to three lock attempts. The status moves to Suspended even if all
                    // three fail.
                    for (int i = 0; i < 3; i++)
                    {
                        if (m_device.SetMasterInhibit(true))
                        {
                            break;
                        }
                        else
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "M_device_MoneyInserted ERROR failed to inhibate device try " + (i + 1).ToString());
                        }
                    }
                    m_currentStatus = PaymentDeviceStatus.Suspended;
                    NotifyStatusChangedEvent(m_currentStatus);
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "M_device_MoneyInserted WARNING we are not in expected opened state. Current is " + m_currentStatus.ToString() + " - no treatment");
            }
        }

        private bool ReadParams()
        {
            // Any exception while locating, loading or checking the configuration is caught and
            // turned into false. CheckParams runs after the log settings are applied, so an
            // exception from it is written to the log file just configured.
            try
            {
                string filePath = ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_param = Param.LoadParam(filePath);
                LogFile.LogLevel = m_param.@global.LogLevel;
                LogFile.LogFilePath = m_param.@global.LogFilePath;
                LogFile.LogFileName = "payment-device-notereader-cctalk";
                m_param.CheckParams();
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed to load configuration with exception " + e.ToString());
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + e.ToString());
            }
            return false;
        }

        private void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChangedEvent() status=" + newStatus.ToString());
            // Handlers run synchronously on the calling thread. That can be the caller's own
            // thread, a Task.Run worker, or the thread that raises the reader's credit callback.
            StatusChangedEvent?.Invoke(this, newStatus);
        }

        private void NotifyPaymentRefusedEvent(int status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentRefusedEvent() status=" + status.ToString());
            PaymentRefusedEvent?.Invoke(this, status);
        }

        private void NotifyPaymentDataMessageEvent(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDataMessageEvent() message=" + message);
            MessageReceivedEvent?.Invoke(this, message);
        }

        private void NotifyMoneyInsertedEvent(uint amount)
        {
            // Converts hundredths to currency units, so 500 is sent to listeners as 5.00, while
            // the log shows the raw 500.
            decimal value = amount;
            value /= 100;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());
            MoneyInsertedEvent?.Invoke(this, value);
        }

        private void NotifyPrintReceipt(string receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);
            PrintReceiptEvent?.Invoke(this, receipt);
        }
    }
}
