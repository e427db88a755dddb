/*
 * Holds one card session's state between the host's calls and the CBThread callbacks.
 * InitializeAsync loads the JSON parameters, sets up the log and wires the terminal's events; on a
 * fresh object every session call returns false until it has succeeded. OpenAsync or ResumeAsync
 * start an authorisation, whose result comes back through m_cb_PaymentDone, which records the
 * amount and moves the status to Suspended or Error. SuspendAsync and CloseAsync cancel a running
 * authorisation, and RefundAsync records a lower final amount. The status, taken amount, session
 * amount and suspend-or-close flag are shared between these calls and the callbacks.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Threading.Tasks;
using Elvotor.Util;
using payment_device_ixdara;

namespace draveza.service.payment.device
{
    /// <summary>
    /// Exported through MEF as an IPaymentDevice: it drives the Ixdara terminal through CBThread, one card
    /// session at a time, as the other card plug-ins drive theirs. Amounts go to the terminal in hundredths.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class IxdaraPaymentDevice : IPaymentDevice
    {
        /// <summary>
        /// Read from {configuration}/services/payment/, the payment service's folder.
        /// </summary>
        private const string m_ConfigFileName = "payment-device-ixdara.json";
        private const string ModuleName = "IxdaraPaymentDevice";
        private const string m_ModuleID = "Ixdara";

        private bool m_Initialized;
        public bool CanRefund { get; } = true;
        public bool IsCounted { get; } = true;
        public bool CanSessionBeClosed { get; } = true;
        /// <summary>
        /// Changed only through SetStatus, which also raises StatusChangedEvent.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";
        /// <summary>
        /// What the terminal reports as taken in this session, in currency units: the terminal's
        /// hundredths divided by 100.
        /// </summary>
        private decimal m_currentAmount;
        /// <summary>
        /// Set by SuspendAsync and CloseAsync before they cancel, so a PaymentDone that arrives
        /// during the cancel leaves the final status to them.
        /// </summary>
        private bool m_goToSuspendedOrClosed;
        /// <summary>
        /// The requested amount in hundredths; 12.34 is stored as 1234.
        /// </summary>
        private uint m_SessionAmount;
        private IxdaraParam m_param;
        private CBThread m_cb;

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        public PaymentType GetPaymentType() => PaymentType.CreditCard;
        public string GetId() => m_ModuleID;
        public bool IsInternetNeeded() => true;
        public bool IsStandalone() => true;
        public decimal GetInsertedAmount() => m_currentAmount;
        public PaymentDeviceStatus GetStatus() => m_currentStatus;
        public ReceiptTicketMode GetReceiptTicketMode() => ReceiptTicketMode.Optional;
        public void SetLanguage(string language) => m_currentLanguage = language;

        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
        }

        /// <summary>
        /// The first contract whose signature is valid, or -1.
        /// </summary>
        private int MerchantAccount => m_param == null ? -1 : Array.FindIndex(m_param.merchantParams ?? Array.Empty<IxdaraMerchantParam>(), m => m.ActiveFlag);

        /// <summary>
        /// Both bounds stay 0 until initialization succeeds, and also while no contract is active.
        /// The contract's bounds are in hundredths, so a MinAmount of 150 gives 1.50.
        /// </summary>
        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            minAmount = 0;
            maxAmount = 0;
            int account = MerchantAccount;
            if (m_Initialized && account >= 0)
            {
                minAmount = (decimal)m_param.merchantParams[account].MinAmount / 100;
                maxAmount = (decimal)m_param.merchantParams[account].MaxAmount / 100;
            }
        }

        public async Task<bool> InitializeAsync()
        {
            return await Task.Run(() =>
            {
                // The log is named and placed first; its level is only known after LoadParam, so the
                // contract check inside LoadParam reaches the console alone.
                LogFile.LogFileName = "payment-device-ixdara";
                // Instance, not a container, supplies the folders here, so the log goes to
                // {static}/logs under whichever root Instance holds.
                LogFile.LogFilePath = draveza.toolkit.ProjectInformations.Instance.GetLogFolder();
                try
                {
                    // Any failure while loading the parameters or building CBThread returns false
                    // and leaves m_Initialized false.
                    m_param = IxdaraParam.LoadParam(draveza.toolkit.ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName));
                    LogFile.LogLevel = m_param.global.LogLevel;
                    // The cutoff is now minus LogKeepDays; with 30, it lies thirty days back.
                    LogFile.PurgeLogs(DateTime.Now.AddDays(-m_param.global.LogKeepDays));
                    m_cb = new CBThread(m_param);
                    m_cb.StatusChange += state => LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "terminal state=" + state);
                    m_cb.PaymentDone += m_cb_PaymentDone;
                    m_cb.RecordDone += (status, amount) => LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RecordDone() status=" + status + " amount=" + amount);
                    m_cb.Ticket += m_cb_Ticket;
                    m_cb.DisplayMessage += message => MessageReceivedEvent?.Invoke(this, message);
                }
                catch (Exception e)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "InitializeAsync() ERROR " + e.Message);
                    return false;
                }
                m_Initialized = true;
                return true;
            });
        }

        /// <summary>
        /// Usable even when initialization never ran or failed, because m_cb is only disposed when
        /// set. The session status is left as it was.
        /// </summary>
        public async Task<bool> TerminateAsync()
        {
            return await Task.Run(() =>
            {
                m_cb?.Dispose();
                m_cb = null;
                m_Initialized = false;
                return true;
            });
        }

        public Task<bool> IsAvailable()
        {
            // m_Initialized is checked first, so m_cb is never read before InitializeAsync has
            // built it. Only an Idle terminal counts as available.
            bool available = m_Initialized && m_cb.CurrentState == CBThread.eTerminalState.Idle;
            if (!available)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, " + (m_Initialized ? "terminal state is " + m_cb.CurrentState : "not initialized"));
            }
            return Task.FromResult(available);
        }

        /// <summary>
        /// Only the terminal's state is checked here, not m_currentStatus.
        /// </summary>
        public async Task<bool> OpenAsync(decimal amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount);
            if (!await IsAvailable())
            {
                return false;
            }
            return await StartAutorisation(amount);
        }

        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount);
            // A new authorisation only when the suspended session took no money.
            if (m_currentStatus != PaymentDeviceStatus.Suspended || m_currentAmount != 0 || !await IsAvailable())
            {
                return false;
            }
            return await StartAutorisation(newAmount);
        }

        private async Task<bool> StartAutorisation(decimal amount)
        {
            // The cast drops fractions of a hundredth: 12.345 becomes 1234.
            m_SessionAmount = (uint)(amount * 100);
            m_currentAmount = 0;
            m_goToSuspendedOrClosed = false;
            // Opened is set and announced before the terminal is asked, so a PaymentDone that
            // arrives quickly passes the Opened check in m_cb_PaymentDone.
            SetStatus(PaymentDeviceStatus.Opened);
            return await Task.Run(() =>
            {
                // False from DoAutorisation ends the session in Error; true leaves the outcome to
                // m_cb_PaymentDone.
                if (!m_cb.DoAutorisation(m_SessionAmount, (byte)MerchantAccount, m_currentLanguage))
                {
                    SetStatus(PaymentDeviceStatus.Error);
                    return false;
                }
                return true;
            });
        }

        public async Task<bool> SuspendAsync()
        {
            if (!m_Initialized || m_currentStatus != PaymentDeviceStatus.Opened)
            {
                return false;
            }
            return await Task.Run(() =>
            {
                // The flag is set before Cancel, and Suspended is set afterwards whatever the
                // cancel reports.
                m_goToSuspendedOrClosed = true;
                Cancel();
                SetStatus(PaymentDeviceStatus.Suspended);
                return true;
            });
        }

        public async Task<bool> CloseAsync()
        {
            return await Task.Run(() =>
            {
                // Any status not listed, Closed included, returns false and changes nothing.
                switch (m_currentStatus)
                {
                    case PaymentDeviceStatus.Opened:
                        m_goToSuspendedOrClosed = true;
                        Cancel();
                        // An authorisation that went through anyway is recorded at 0.
                        if (m_currentAmount > 0)
                        {
                            m_cb.DoRecordSynchronous(0);
                        }
                        break;
                    case PaymentDeviceStatus.Suspended:
                        // A suspended session is recorded at 0, so the customer pays nothing, but
                        // only when an amount was asked and the terminal still waits for delivery.
                        if (m_SessionAmount > 0 && m_cb.CurrentState == CBThread.eTerminalState.WaitingProductDelivery)
                        {
                            m_cb.DoRecordSynchronous(0);
                        }
                        break;
                    case PaymentDeviceStatus.Error:
                        break;
                    default:
                        return false;
                }
                // Both amounts are cleared whatever the terminal did, so GetInsertedAmount reads 0
                // after a close.
                m_SessionAmount = 0;
                m_currentAmount = 0;
                SetStatus(PaymentDeviceStatus.Closed);
                return true;
            });
        }

        public async Task<bool> RefundAsync(decimal amount)
        {
            // Refused unless the session is suspended with the terminal waiting for delivery, and
            // unless the refund fits within the session amount.
            if (!m_Initialized || m_currentStatus != PaymentDeviceStatus.Suspended
                || m_cb.CurrentState != CBThread.eTerminalState.WaitingProductDelivery || amount * 100 > m_SessionAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR refused, amount=" + amount);
                return false;
            }
            // Worked case: a 10.00 session is 1000; refunding 2.50 keeps 750, and on success
            // GetInsertedAmount becomes 7.50.
            uint kept = m_SessionAmount - (uint)(amount * 100);
            return await Task.Run(() =>
            {
                // The record keeps the part the customer pays.
                int status = m_cb.DoRecordSynchronous(kept);
                if (status == 0)
                {
                    m_currentAmount = (decimal)kept / 100;
                }
                return status == 0;
            });
        }

        private void Cancel()
        {
            // The three checks run in order: the cancel must be accepted, the authorisation must
            // end within AutorisationTimeoutMs, and it must end with status 0. Only then does its
            // amount replace m_currentAmount; otherwise the amount is left as it was.
            if (m_cb.CancelAutorisation() && m_cb.WaitForAutorisationEnd(m_param.global.AutorisationTimeoutMs) && m_cb.AutorisationStatus == 0)
            {
                m_currentAmount = (decimal)m_cb.AutorisationAmount / 100;
            }
        }

        private void m_cb_PaymentDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PaymentDone status=" + status + " amount=" + amount);
            // Callbacks outside an open session, such as one after a close, are logged and
            // otherwise dropped.
            if (m_currentStatus != PaymentDeviceStatus.Opened)
            {
                return;
            }
            // Status 0 is taken as success. The amount arrives in hundredths, so 1234 becomes
            // 12.34 before MoneyInsertedEvent is raised.
            if (status == 0)
            {
                m_currentAmount = (decimal)amount / 100;
                MoneyInsertedEvent?.Invoke(this, m_currentAmount);
                if (!m_goToSuspendedOrClosed)
                {
                    SetStatus(PaymentDeviceStatus.Suspended);
                }
            }
            else
            {
                PaymentRefusedEvent?.Invoke(this, status);
                if (!m_goToSuspendedOrClosed)
                {
                    SetStatus(PaymentDeviceStatus.Error);
                }
            }
        }

        private void m_cb_Ticket(IxdaraClient.eTypeTicket typeTicket, string texteTicket)
        {
            try
            {
                // The file name has one-second resolution and the folder comes from the
                // parameters. A failed write is only logged, and PrintReceiptEvent is raised
                // either way.
                File.WriteAllText(Path.Combine(m_param.global.TicketPath, "CustomerReceipt_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt"), texteTicket);
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Ticket() ERROR saving failed " + e.Message);
            }
            PrintReceiptEvent?.Invoke(this, texteTicket);
        }

        private void SetStatus(PaymentDeviceStatus status)
        {
            m_currentStatus = status;
            StatusChangedEvent?.Invoke(this, status);
        }
    }
}
