/*
 * Connects a coin acceptor to the IPaymentDevice interface and runs one payment session at a time
 * through the states Closed, Opened, Suspended and Error. InitializeAsync loads the JSON
 * configuration and creates a PollThread, which keeps the serial link alive and reports each
 * credited coin back through M_device_MoneyInserted. OpenAsync and ResumeAsync set a target amount
 * and lift master inhibit so coins are taken. Once the inserted total reaches the target, or on
 * SuspendAsync or CloseAsync, the acceptor is inhibited and the status moves on. Amounts are held
 * in hundredths as uint toward the device and in decimal units toward callers, and each status
 * change is raised through StatusChangedEvent.
 */
using draveza.service.payment.device;
using draveza.toolkit;
using Elvotor.Util;
using System;
using System.Threading.Tasks;
using System.Reflection;
using System.ComponentModel.Composition;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// The Export attribute lets a MEF container discover this class as an IPaymentDevice. Session
    /// state lives in the fields below and is changed both by caller threads and by the poll
    /// thread's credit callback.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class PaymentDeviceCoinAcceptorCCTalk : IPaymentDevice
    {
        const string m_ConfigFileName = "payment-device-coinacceptor-cctalk.json";
        private const string ModuleName = "CoinAcceptorPaymentDevice";
        private const string m_ModuleID = "CoinAcceptorCCTalk";
        private const PaymentType m_ModuleType = PaymentType.Coin;
        private const bool m_ModuleStandalone = false;
        private const bool m_ModuleInternetNeeded = false;

        /// <summary>
        /// Set only after initAsync has read the configuration and built the poll thread, and
        /// cleared by terminateAsync. Most public calls refuse to act while it is false.
        /// </summary>
        private bool m_Initialized;
        /// <summary>
        /// Running total for the current session, in decimal units: a credit of 200 adds 2.00. It
        /// is reset on open and close but kept across suspend and resume.
        /// </summary>
        private decimal m_currentAmount;
        /// <summary>
        /// Once true, further credits still add to the total but no longer trigger the automatic
        /// inhibit-and-suspend, so only one suspend starts per Opened period.
        /// </summary>
        private bool m_goToSuspendedOrClosed;
        /// <summary>
        /// Target in hundredths, so 12.50 is stored as 1250. It is compared against m_currentAmount
        /// * 100.
        /// </summary>
        private UInt32 m_SessionAmount;

        private Param m_param;
        /// <summary>
        /// Owns the serial link and its polling thread. It is null before initialization and after
        /// termination.
        /// </summary>
        private PollThread m_device;

        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";

        public PaymentDeviceCoinAcceptorCCTalk()
        {
            m_Initialized = false;
        }

        /// <summary>
        /// Runs termination from the finalizer and blocks until the poll thread has been disposed.
        /// </summary>
        ~PaymentDeviceCoinAcceptorCCTalk() // destructor
        {
            TerminateAsync().Wait();
        }

        public PaymentType GetPaymentType()
        {
            return m_ModuleType;
        }

        public string GetId()
        {
            return m_ModuleID;
        }

        public bool IsInternetNeeded()
        {
            return m_ModuleInternetNeeded;
        }

        public bool IsStandalone()
        {
            return m_ModuleStandalone;
        }

        /// <summary>
        /// Configured amounts are in hundredths and divided by 100, so a MinAmount of 150 is
        /// returned as 1.50. Before initialization both outputs are 0.
        /// </summary>
        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0;
                maxAmount = 0;
                return;
            }

            minAmount = m_param.global.MinAmount;
            minAmount = minAmount / 100;
            maxAmount = m_param.global.MaxAmount;
            maxAmount = maxAmount / 100;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() returned min=" + minAmount
                + " max=" + maxAmount);
        }

        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount);

            return m_currentAmount;
        }

        public PaymentDeviceStatus GetStatus()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetStatus() returned " + m_currentStatus);

            return m_currentStatus;
        }

        public ReceiptTicketMode GetReceiptTicketMode()
        {
            return ReceiptTicketMode.Optional;
        }

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        // @param : language = "fr", "en"...
        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);

            m_currentLanguage = language;
        }

        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
        }

        public bool IsCounted { get; } = true;
        /// <summary>
        /// Has no initializer and no setter, so it stays false, matching RefundAsync, which refuses
        /// any positive amount.
        /// </summary>
        public bool CanRefund { get; }
        public bool CanSessionBeClosed { get; } = true;

        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            // initAsync does blocking file and log work, so it runs on the thread pool. The result
            // is true only if the configuration loaded and the poll thread was created.
            return await Task.Run(() => initAsync()); // run on a background thread and await it
        }

        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");
            // terminateAsync can block while the poll thread is joined, so it also runs on the
            // thread pool.
            return await Task.Run(() => terminateAsync()); // run on a background thread and await it
        }

        Task<bool> IPaymentDevice.IsAvailable()
        {
            bool ret = false;
            // Availability is the poll thread's ready flag: true only after the acceptor's startup
            // procedure succeeded and while polling keeps succeeding.
            if (m_Initialized && m_device != null)
                ret = m_device.GetStatus();
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "IsAvailable NOTICE returned " + ret);
            return Task.FromResult<bool>(ret);
        }

        Task<bool> IPaymentDevice.OpenAsync(decimal amount)
        {
            bool ret = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount);

            // ret gates each check, so m_device is only read once initialization is confirmed, and
            // later checks are skipped after the first failure.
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

            // The status and the Opened notification are set before the inhibit is lifted. If
            // openAsync then fails, the status moves on to Error.
            if (ret)
            {
                // A fraction below a hundredth is truncated, so 12.505 becomes 1250. A negative
                // amount makes the decimal-to-uint cast throw OverflowException.
                m_SessionAmount = (UInt32)(amount * 100);
                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);

                return Task.Run(() => openAsync());
            }

            return Task.FromResult<bool>(false);
        }

        Task<bool> IPaymentDevice.CloseAsync()
        {
            int ret = 1;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");
            // A missing initialization is only logged. closeAsync still runs and, while the status
            // is Closed, returns false from its default branch.
            if (ret != 0 && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
            }

            return Task.Run(() => closeAsync());
        }

        Task<bool> IPaymentDevice.RefundAsync(decimal amount)
        {
            bool ret = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount);

            if (ret && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                ret = false;
            }

            // A refund is only considered between a suspend and a close.
            if (ret && m_currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                ret = false;
            }

            // Any positive amount is refused because the device cannot pay out. Zero in Suspended
            // succeeds without touching the device.
            if (ret && amount > 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR coin acceptor can't refund");
                ret = false;
            }

            if (ret) return Task.FromResult<bool>(true);

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        Task<bool> IPaymentDevice.ResumeAsync(decimal newAmount)
        {
            bool ret = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount);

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

            // Checks the poll thread's ready flag, so a link lost since the suspend blocks the
            // resume.
            if (ret && !m_device.GetStatus())
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR acceptor not ready");
                ret = false;
            }

            // The total inserted so far is kept, so the new target must be larger. With 2.00
            // already inserted, resuming at 5.00 sets the target to 500 and stops once the total
            // reaches 5.00. An equal or smaller target would already be met.
            if (ret && newAmount <= m_currentAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR new amount should be superior to previously cashed one");
                ret = false;
            }

            if (ret)
            {
                m_SessionAmount = (UInt32)(newAmount * 100);
                // Clearing the flag re-arms the automatic inhibit for when the new target is
                // reached.
                m_goToSuspendedOrClosed = false;
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                return Task.Run(() => openAsync());
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        Task<bool> IPaymentDevice.SuspendAsync()
        {
            bool ret = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not initialized");
                ret = false;
            }
            // Only an Opened session can be suspended. suspendAsync blocks for the inhibit and the
            // settling delay, so it runs on the thread pool.
            if (ret && m_currentStatus != PaymentDeviceStatus.Opened)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed, we are not in Opened state. currentState=" + m_currentStatus);
                ret = false;
            }

            if (ret)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                return Task.Run(() => suspendAsync());
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return Task.FromResult<bool>(false);
        }

        /* PRIVATE */

        private bool initAsync()
        {
            // ReadParams must run first, because it sets m_param and the log file location used by
            // everything below.
            if (!ReadParams())
                return false;

            Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel);

            // write version
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString()
                + " Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            // purge old logs
            LogFile.PurgeLogs(DateTime.Now.AddDays(-(long)m_param.global.LogKeepDays));

            // Creating PollThread starts its thread at once, and the handlers are attached right
            // after. m_Initialized is set only if this block succeeds.
            try
            {
                m_device = new PollThread(m_param);
                m_device.MoneyInserted += M_device_MoneyInserted;
                m_device.Error += M_device_Error;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + e.Message);
                return false;
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "initAsync() DONE");
            m_Initialized = true;
            return true;
        }

        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");

            // Passing false lifts master inhibit so the acceptor takes coins. A failure moves the
            // session to Error, which closeAsync can still clear.
            if (!m_device.SetMasterInhibit(false))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "openAsync ERROR SetMasterInhibit failed, can't open session");
                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                return false;
            }

            return true;
        }

        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");

            // Set before inhibiting, so credits that arrive during the settling delay are added
            // without starting a second suspend.
            m_goToSuspendedOrClosed = true;

            cancelAsync();

            // The status changes only after cancelAsync's delay. Coins credited meanwhile still
            // count, because M_device_MoneyInserted requires Opened.
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);

            return true;
        }


        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");

            // Inhibit is tried twice. Failures are only logged; the delay and the true result
            // follow either way.
            if (!m_device.SetMasterInhibit(true))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync ERROR can't inhibit the device - try 1 !");
                if (!m_device.SetMasterInhibit(true))
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync ERROR can't inhibit the device - try 2 !");
            }

            // attente afin de laisser le temps à la pièce roulante d'être sortie
            System.Threading.Thread.Sleep(500);

            return true;
        }


        private bool closeAsync()
        {
            bool ret = false;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus);

            // An Opened session is inhibited first. Suspended and Error sessions only have their
            // amounts reset. Any other status, such as Closed, leaves everything unchanged and
            // returns false.
            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    ret = true;
                    break;

                case PaymentDeviceStatus.Suspended:
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    ret = true;
                    break;

                case PaymentDeviceStatus.Error:
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    ret = true;
                    break;

                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR TODO status=" + m_currentStatus);
                    break;
            }

            return ret;
        }

        private bool terminateAsync()
        {
            // Dispose blocks while the poll thread ends, up to its join timeout. The session
            // status is left as it is.
            if (m_device != null)
            {
                m_device.Dispose();
                m_device = null;
            }
            m_Initialized = false;
            return true;
        }

        private void M_device_Error(byte errNumber)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_Error NOTICE errNumber=" + errNumber);
        }

        private void M_device_MoneyInserted(uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_MoneyInserted amount=" + amount);

            // Credits count only while Opened. A coin reported in any other status is logged and
            // dropped.
            if (m_currentStatus == PaymentDeviceStatus.Opened)
            {
                decimal decAmount = amount;
                // Device credits are in hundredths, so 200 adds 2.00 to the total.
                m_currentAmount = m_currentAmount + (decAmount / 100);

                // on signale l'ajout à l'extérieur dès qu'on est en mode accepteur
                NotifyMoneyInsertedEvent(amount);

                // on verifie si on a le montant attendu
                if (!m_goToSuspendedOrClosed && m_currentAmount * 100 >= m_SessionAmount)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_MoneyInserted enough money inserted, inhibit");

                    // With a 1250 target, credits of 1000, 200 and 100 bring the total to 13.00,
                    // and 1300 >= 1250 triggers the inhibit; the 0.50 excess stays in
                    // m_currentAmount. Up to three attempts stop at the first success, and the
                    // suspend below follows even if all of them fail.
                    for (int i = 0; i < 3; i++)
                    {
                        if (m_device.SetMasterInhibit(true))
                        {
                            break;
                        }

                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "M_device_MoneyInserted ERROR failed to inhibate device try " + (i+1));
                    }

                    // As in suspendAsync, no second suspend starts, and the status changes only
                    // after the settling delay and off this poll thread, so a coin already
                    // rolling is still polled and credited.
                    m_goToSuspendedOrClosed = true;
                    Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(500);
                        m_currentStatus = PaymentDeviceStatus.Suspended;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    });
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "M_device_MoneyInserted WARNING we are not in expected opened state. Current is " + m_currentStatus + " - no treatment");
            }
        }

        private bool ReadParams()
        {
            try
            {
                // The file path comes from the shared project settings for the payment service.
                // The log level and path are applied before CheckParams, so a rejected
                // configuration is still logged to the configured file. Any exception thrown in
                // this block yields false.
                string fileName = ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_param = Param.LoadParam(fileName);
                LogFile.LogLevel = m_param.global.LogLevel;
                LogFile.LogFilePath = m_param.global.LogFilePath;
                LogFile.LogFileName = "payment-device-coinacceptor-cctalk";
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

            // Handlers run synchronously on the calling thread, which may be a caller's thread, a
            // thread-pool task or the thread that raised the credit.
            StatusChangedEvent?.Invoke(this, newStatus);
        }

        private void NotifyPaymentRefusedEvent(int status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentRefusedEvent() status=" + status);

            PaymentRefusedEvent?.Invoke(this, status);
        }

        private void NotifyPaymentDataMessageEvent(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDataMessageEvent() message=" + message);

            MessageReceivedEvent?.Invoke(this, message);
        }

        private void NotifyMoneyInsertedEvent(uint amount)
        {
            // Converts hundredths to decimal units, so 50 is raised as 0.50.
            decimal convert = amount;
            convert = convert / 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount);

            MoneyInsertedEvent?.Invoke(this, convert);
        }

        private void NotifyPrintReceipt(string receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);

            PrintReceiptEvent?.Invoke(this, receipt);
        }
    }
}
