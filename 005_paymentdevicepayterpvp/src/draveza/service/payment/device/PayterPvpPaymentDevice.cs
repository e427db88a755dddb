/*
 * Drives a card terminal through CBThread as a payment device plug-in and keeps a session status
 * that the payment service can read and also receives through StatusChangedEvent. InitializeAsync
 * must run first: it loads the JSON configuration, points LogFile at its settings and builds the
 * CBThread whose events call back into this class. Opening a session sets Opened and starts an
 * authorisation for the amount in cents. The terminal's PaymentDone result then moves the session
 * to Suspended with the authorised amount, or to Error when the payment is refused. From Suspended
 * the service can capture less with RefundAsync, start again with ResumeAsync when nothing is
 * held, or close, which releases a held authorisation with a record of 0. The public calls, the
 * thread-pool work they start and the terminal callbacks share plain fields, and
 * m_goToSuspendedOrClosed tells the PaymentDone callback whether it may change the status itself.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.Reflection;
using Elvotor.Util;
using draveza.toolkit;
using payment_device_payterpvp;

namespace draveza.service.payment.device
{
    /// <summary>
    /// MEF export of the Payter PVP card terminal, written after the other card plug-ins
    /// (VelleMexPaymentDevice, MIDARIAInSyncPaymentDevice): it authorises the session amount on
    /// open, captures what is kept on refund and releases the rest with a record of 0 on close.
    /// Amounts are decimal currency units towards the service and uint cents towards CBThread.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class PayterPvpPaymentDevice : IPaymentDevice
    {
        /// <summary>
        /// Resolved by ProjectInformations under the "payment" service configuration in ReadParams.
        /// </summary>
        private const string m_ConfigFileName = "payment-device-payterpvp.json";
        private const string ModuleName = "PayterPvpPaymentDevice";
        /// <summary>
        /// Identifier returned by GetId, which tells this device apart from other IPaymentDevice
        /// exports.
        /// </summary>
        private const string m_ModuleID = "PayterPVP";
        private const PaymentType m_ModuleType = PaymentType.CreditCard;
        private const bool m_ModuleStandalone = true;
        private const bool m_ModuleInternetNeeded = true;

        /// <summary>
        /// Set only at the end of a successful initAsync and cleared by terminateAsync. Every
        /// public session call checks it before touching m_cb, which is null until then.
        /// </summary>
        private bool m_Initialized = false;
        /// <summary>
        /// Amount held or captured in decimal currency units, such as 12.50 for 1250 cents.
        /// ResumeAsync refuses to start while this is not 0.
        /// </summary>
        private decimal m_currentAmount = 0;
        /// <summary>
        /// True while suspendAsync or closeAsync cancel an authorisation, so that m_cb_PaymentDone
        /// records the amount but leaves the status to them. OpenAsync and ResumeAsync clear it.
        /// </summary>
        private bool m_goToSuspendedOrClosed = false;
        /// <summary>
        /// Amount requested for the session in cents. It is passed to DoAutorisation and is the
        /// upper bound for a refund.
        /// </summary>
        private uint m_SessionAmount = 0;
        /// <summary>
        /// Refund in cents, set by RefundAsync just before refundAsync reads it and cleared once
        /// the record succeeds.
        /// </summary>
        private uint m_RefundAmount = 0;
        private Param m_cbparam = null;
        private CBThread m_cb = null;
        /// <summary>
        /// Status reported to the service. Sessions go from Closed to Opened, then to Suspended or
        /// Error, and back to Closed through closeAsync.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        public bool CanRefund { get; } = true;
        public bool IsCounted { get; } = true;
        public bool CanSessionBeClosed { get; } = true;

        public PayterPvpPaymentDevice()
        {
            m_Initialized = false;
        }

        ~PayterPvpPaymentDevice()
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

        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0;
                maxAmount = 0;
                return;
            }
            // The configuration holds cents.
            minAmount = m_cbparam.global.MinAmount;
            // A configured MinAmount of 150 becomes 1.50. The division is in decimal, so no cents
            // are lost.
            minAmount /= 100;
            maxAmount = m_cbparam.global.MaxAmount;
            maxAmount /= 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() returned min=" + minAmount.ToString() + " max=" + maxAmount.ToString());
        }

        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount.ToString());
            return m_currentAmount;
        }

        public PaymentDeviceStatus GetStatus()
        {
            return m_currentStatus;
        }

        public ReceiptTicketMode GetReceiptTicketMode()
        {
            ReceiptTicketMode mode = ReceiptTicketMode.Optional;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetReceiptTicketMode() returned " + mode.ToString());
            return mode;
        }

        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);
            m_currentLanguage = language;
        }

        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
        }

        /// <summary>
        /// The blocking work of initAsync runs on the thread pool, and the task result is
        /// initAsync's return value.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            return await Task.Run<bool>(() => initAsync());
        }

        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");
            return await Task.Run<bool>(() => terminateAsync());
        }

        public async Task<bool> IsAvailable()
        {
            bool result = true;
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, not initialized");
                result = false;
            }
            // The && keeps m_cb from being read when initialization has not run. The device counts
            // as available only while the terminal is Idle.
            if (result && m_cb.CurrentState != CBThread.eTerminalState.Idle)
            {
                result = false;
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "IsAvailable() no, current terminal state is " + m_cb.CurrentState.ToString());
            }
            return await Task.FromResult<bool>(result);
        }

        /// <summary>
        /// The checks run in order, and each runs only if the ones before it passed. A failure
        /// returns false without changing any state.
        /// </summary>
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
                // Converting decimal to uint truncates toward zero, so 12.345 gives 1234 cents. A
                // negative amount, or one too large for uint, throws OverflowException.
                m_SessionAmount = (uint)(amount * 100);
                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                // Opened is set and announced before the authorisation starts. If it cannot start,
                // openAsync moves the status to Error.
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                // The result only says whether DoAutorisation accepted the request. The captured
                // amount is set afterwards by m_cb_PaymentDone or cancelAsync.
                return await Task.Run<bool>(() => openAsync());
            }
            return await Task.FromResult<bool>(false);
        }

        /// <summary>
        /// A refund needs a Suspended session whose authorisation is still waiting for product
        /// delivery on the terminal.
        /// </summary>
        public async Task<bool> RefundAsync(decimal amount)
        {
            bool result = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());
            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                result = false;
            }
            if (result && m_currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                result = false;
            }
            if (result && m_cb.CurrentState != CBThread.eTerminalState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR terminal not WaitingProductDelivery");
                result = false;
            }
            // Checked before the subtraction in refundAsync, which cannot then go below zero.
            if (result && amount * 100 > m_SessionAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR can't refund more than session amount");
                result = false;
            }
            if (result)
            {
                // Truncated to cents like the session amount: a refund of 1.50 stores 150.
                m_RefundAmount = (uint)(amount * 100);
                return await Task.Run<bool>(() => refundAsync());
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
            return await Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Starts a fresh authorisation in the same session, for example after a suspend that ended
        /// with nothing authorised.
        /// </summary>
        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            bool result = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());
            if (result && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR payment device not initialized");
                result = false;
            }
            if (result && m_currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR we should be suspended");
                result = false;
            }
            if (result && m_cb.CurrentState != CBThread.eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR terminal not IDLE");
                result = false;
            }
            // A new authorisation starts only when nothing is held on the card.
            if (result && m_currentAmount != 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR current amount != 0, we can't enable a new payment");
                result = false;
            }
            if (result)
            {
                // The new amount replaces the previous session amount. A resume with 8.00
                // authorises 800 cents, whatever the earlier value was.
                m_SessionAmount = (uint)(newAmount * 100);
                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                return await Task.Run<bool>(() => openAsync());
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
            return await Task.FromResult<bool>(false);
        }

        /// <summary>
        /// The session is closed from whatever state it is in at the moment of the call.
        /// </summary>
        public async Task<bool> CloseAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
            }
            // Not being initialized does not stop the call. While the status is still Closed,
            // closeAsync takes its default branch and returns false without touching m_cb.
            return await Task.Run<bool>(() => closeAsync());
        }

        /// <summary>
        /// Only an Opened session can be suspended. A completed payment reaches Suspended through
        /// m_cb_PaymentDone instead.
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
                // A running authorisation is cancelled and its result awaited first.
                if (m_cb.CurrentState == CBThread.eTerminalState.Cashing)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                    return await Task.Run<bool>(() => suspendAsync());
                }
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE no payment in progress, go suspended");
                // With no authorisation running, nothing is held, so the status changes directly.
                m_currentStatus = PaymentDeviceStatus.Suspended;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                return await Task.FromResult<bool>(true);
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return await Task.FromResult<bool>(false);
        }

        /// <summary>
        /// Returns false instead of throwing. On failure m_cbparam keeps its previous value, which
        /// is null on a first call.
        /// </summary>
        private bool ReadParams()
        {
            try
            {
                string configPath = ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_cbparam = Param.LoadParam(configPath);
                return true;
            }
            catch (Exception ex)
            {
                // LogFile is pointed at the configured path only after this load succeeds, so the
                // failure is also written to the console.
                Console.WriteLine("Failed to load configuration with exception " + ex.Message);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + ex.Message);
            }
            return false;
        }

        private bool initAsync()
        {
            if (!ReadParams())
            {
                return false;
            }

            // Logging settings come from the configuration just loaded, so they take effect only
            // after ReadParams.
            LogFile.LogFileName = "payment-device-payterpvp";
            LogFile.LogFilePath = m_cbparam.global.LogFilePath;
            LogFile.LogLevel = m_cbparam.global.LogLevel;
            Console.WriteLine("Log file set to " + LogFile.LogFilePath + " level is " + LogFile.LogLevel.ToString());
            // Removes logs older than LogKeepDays days before now. With 30, anything older than 30
            // days is purged.
            LogFile.PurgeLogs(DateTime.Now.AddDays(-m_cbparam.global.LogKeepDays));
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString() + " Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            try
            {
                // The parameters are validated before CBThread is built from them. An exception
                // from either step fails initialization and leaves m_Initialized false.
                m_cbparam.CheckParams();
                m_cb = new CBThread(m_cbparam);
                m_cb.StatusChange += m_cb_StatusChange;
                m_cb.InsertedCard += m_cb_InsertedCard;
                m_cb.PaymentDone += m_cb_PaymentDone;
                m_cb.RecordDone += m_cb_RecordDone;
                m_cb.Display += m_cb_DisplayMessage;
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + ex.Message);
                return false;
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "initAsync() DONE");
            m_Initialized = true;
            return true;
        }

        /// <summary>
        /// Runs on the thread pool for both OpenAsync and ResumeAsync, with m_SessionAmount already
        /// set in cents.
        /// </summary>
        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");
            if (!m_cb.DoAutorisation(m_SessionAmount))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, cancel current session");
                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs only when the terminal was Cashing. The status stays Opened until cancelAsync
        /// returns, so a PaymentDone that arrives during the cancel still records its amount.
        /// </summary>
        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");
            // A PaymentDone raised by the cancel must not move the status itself.
            m_goToSuspendedOrClosed = true;
            // Suspended is set next whatever cancelAsync returns.
            cancelAsync();
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
            return true;
        }

        /// <summary>
        /// Asks the terminal to cancel the authorisation, then blocks until it ends, so the caller
        /// sees a settled m_currentAmount.
        /// </summary>
        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");
            m_cb.CancelAutorisation();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync() NOTICE cashing in progress, wait result");
            // The wait is 3 * 60 * 1000 = 180000 ms, three minutes. On timeout, false is returned
            // and m_currentAmount is left unchanged.
            if (!m_cb.WaitForAutorisationEnd(3 * 60 * 1000))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync() ERROR timeout waiting for payment end");
                return false;
            }
            // The authorisation may have succeeded before the cancel reached the terminal.
            if (m_cb.AutorisationStatus == 0)
            {
                // An AutorisationStatus of 0 means authorised, as the status passed to
                // m_cb_PaymentDone does. An AutorisationAmount of 1250 cents becomes 12.50.
                decimal amountDecimal = m_cb.AutorisationAmount;
                m_currentAmount = amountDecimal / 100;
            }
            return true;
        }

        /// <summary>
        /// Each known status ends at Closed with both amounts reset to 0. Only that path returns
        /// true.
        /// </summary>
        private bool closeAsync()
        {
            bool result = false;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus.ToString());
            // For Opened, m_goToSuspendedOrClosed is set before cancelAsync so that a PaymentDone
            // during the cancel updates m_currentAmount, which the check below then reads, without
            // moving the status.
            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();
                    // Authorised before the cancel took effect: a record of 0 captures none of it.
                    if (m_currentAmount > 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() session amount not null, refund automatically");
                        m_cb.DoRecordSynchronous(0);
                    }
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    result = true;
                    break;

                case PaymentDeviceStatus.Suspended:
                    // An authorisation still waiting for product delivery is released with a record of 0.
                    if (m_SessionAmount > 0 && m_cb.CurrentState == CBThread.eTerminalState.WaitingProductDelivery)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR terminal is waiting for product delivery. Record to 0 before closing session");
                        // A failed record is only logged, and the session is still closed below.
                        int iRecordResult = m_cb.DoRecordSynchronous(0);
                        if (iRecordResult != 0)
                        {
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
                    // Refused, or the authorisation could not start: nothing is held on the terminal.
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    result = true;
                    break;

                // Closed, for example a second close in a row, falls here. Nothing changes and
                // false is returned.
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR status=" + m_currentStatus.ToString());
                    break;
            }
            return result;
        }

        /// <summary>
        /// Can be called more than once: m_cb is disposed once and then set to null. Afterwards
        /// every initialized check fails until InitializeAsync runs again.
        /// </summary>
        private bool terminateAsync()
        {
            if (m_cb != null)
            {
                m_cb.Dispose();
                m_cb = null;
            }
            m_Initialized = false;
            return true;
        }

        /// <summary>
        /// Runs only after RefundAsync has checked that m_RefundAmount does not exceed
        /// m_SessionAmount.
        /// </summary>
        private bool refundAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() refundAmount=" + m_RefundAmount.ToString());
            // A refund captures less: a session of 500 with a refund of 150 records 350.
            int iRecordResult = m_cb.DoRecordSynchronous(m_SessionAmount - m_RefundAmount);
            if (iRecordResult == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() NOTICE record done");
                // What stays captured becomes m_currentAmount in currency units: 500 - 150 = 350
                // cents gives 3.50.
                decimal tmpDecimal = m_SessionAmount - m_RefundAmount;
                m_currentAmount = tmpDecimal / 100;
                m_RefundAmount = 0;
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "refundAsync() ERROR record failed with err " + iRecordResult.ToString());
                // On failure m_RefundAmount and m_currentAmount keep their values, and the status
                // stays Suspended.
                return false;
            }
            return true;
        }

        /// <summary>
        /// The terminal text is forwarded to the service. The display duration is only logged.
        /// </summary>
        private void m_cb_DisplayMessage(string message, uint displayDurationMs)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_DisplayMessage() message=" + message + " duration=(Ms)" + displayDurationMs.ToString());
            NotifyPaymentDataMessageEvent(message);
        }

        /// <summary>
        /// A record's result is only logged here. refundAsync and closeAsync use the value that
        /// DoRecordSynchronous returns.
        /// </summary>
        private void m_cb_RecordDone(int Status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RecordDone() status=" + Status.ToString() + " amount=" + amount.ToString());
        }

        /// <summary>
        /// Status 0 is a successful authorisation, and any other value is the refusal code
        /// forwarded through PaymentRefusedEvent. The amount is in cents.
        /// </summary>
        private void m_cb_PaymentDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_PaymentDone status=" + status.ToString() + " amount=" + amount.ToString() + " m_currentStatus=" + m_currentStatus.ToString());
            // Outside Opened, a payment result changes nothing, for example one that arrives after
            // the session was closed.
            if (m_currentStatus == PaymentDeviceStatus.Opened)
            {
                if (status == 0)
                {
                    // An amount of 1250 cents gives 12.50 here and in MoneyInsertedEvent.
                    decimal amountDecimal = amount;
                    m_currentAmount = amountDecimal / 100;
                    NotifyMoneyInsertedEvent(amount);
                    // During a suspend or close, the caller sets the status itself.
                    if (!m_goToSuspendedOrClosed)
                    {
                        m_currentStatus = PaymentDeviceStatus.Suspended;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    }
                }
                else
                {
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

        private void m_cb_InsertedCard(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_InsertedCard inserted=" + inserted.ToString());
        }

        private void m_cb_StatusChange(CBThread.eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_StatusChange() current status=" + m_currentStatus.ToString() + " new terminal state=" + newState.ToString());
        }

        /// <summary>
        /// Event handlers run synchronously on the calling thread, which may be a thread-pool task
        /// or a CBThread callback. With no subscriber, nothing happens.
        /// </summary>
        private void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChangedEvent() status=" + newStatus.ToString());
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

        /// <summary>
        /// Takes cents from the terminal and raises MoneyInsertedEvent in currency units: 350
        /// becomes 3.50.
        /// </summary>
        private void NotifyMoneyInsertedEvent(uint amount)
        {
            decimal amountDecimal = amount;
            amountDecimal /= 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());
            MoneyInsertedEvent?.Invoke(this, amountDecimal);
        }
    }
}
