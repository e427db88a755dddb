/*
 * Runs one card payment session on a Valina terminal behind IPaymentDevice, with CBThread doing
 * the terminal work. InitializeAsync loads the configuration and creates CBThread. OpenAsync or
 * ResumeAsync starts an authorisation, and its result arrives in m_cb_PaymentDone, which moves the
 * status from Opened to Suspended or Error. While Suspended, RefundAsync records the final amount;
 * CloseAsync cancels or releases whatever is still held and resets the session. The status,
 * m_currentAmount and m_SessionAmount are shared by the public calls, the tasks they start and the
 * CBThread callbacks.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using draveza.toolkit;
using Elvotor;
using Elvotor.Util;
using payment_device_valina;

namespace draveza.service.payment.device
{
    /// <summary>
    /// Card payment through a Valina terminal, exported for the payment service. It wraps CBThread:
    /// the card is authorised at open, the final amount is recorded at refund (session amount minus
    /// what is given back), and the authorisation is released by a record of 0 at close. Amounts
    /// are decimal currency units towards the service and uint cents towards CBThread.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class ValinaPaymentDevice : IPaymentDevice
    {
        private const string m_ConfigFileName = "payment-device-valina.json";
        private const string ModuleName = "ValinaPaymentDevice";
        private const string m_ModuleID = "Valina";     // must match a DeviceId of the payment configuration
        private const PaymentType m_ModuleType = PaymentType.CreditCard;
        private const bool m_ModuleStandalone = true;
        private const bool m_ModuleInternetNeeded = true;  // the terminal authorises on line

        private bool m_Initialized = false;
        /// <summary>
        /// Authorised (then recorded) amount in currency units, returned by GetInsertedAmount.
        /// </summary>
        private decimal m_currentAmount = 0;
        /// <summary>
        /// Set when a suspend or close cancels the authorisation, so the PaymentDone that follows
        /// does not move the status itself.
        /// </summary>
        private bool m_goToSuspendedOrClosed = false;
        /// <summary>
        /// Set from the amount asked at open or resume. RefundAsync checks refunds against it and
        /// records it minus m_RefundAmount.
        /// </summary>
        private uint m_SessionAmount = 0;   // cents
        private uint m_RefundAmount = 0;    // cents

        private ValinaParam? m_cbparam = null;
        private CBThread? m_cb = null;

        /// <summary>
        /// Error stands for "authorisation refused or not started, nothing held on the card", as in the
        /// other card plug-ins; CloseSession brings the service back from it.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";

        public event MoneyInsertedHandler? MoneyInsertedEvent;
        public event MessageReceivedHandler? MessageReceivedEvent;
        public event StatusChangedHandler? StatusChangedEvent;
        public event PaymentRefusedHandler? PaymentRefusedEvent;
        public event PrintReceiptHandler? PrintReceiptEvent;

        /// <summary>
        /// False until initialisation has loaded the configuration.
        /// </summary>
        public bool CanSessionBeClosed { get { return m_cbparam?.terminal.CanSessionBeClosed ?? false; } }
        public bool CanRefund { get; } = true;
        public bool IsCounted { get; } = true;

        /// <summary>
        /// Waits for TerminateAsync so that the CBThread is disposed when the object is finalised.
        /// </summary>
        ~ValinaPaymentDevice()
        {
            TerminateAsync().Wait();
        }

        public PaymentType GetPaymentType() { return m_ModuleType; }
        public string GetId() { return m_ModuleID; }
        public bool IsInternetNeeded() { return m_ModuleInternetNeeded; }
        public bool IsStandalone() { return m_ModuleStandalone; }
        public PaymentDeviceStatus GetStatus() { return m_currentStatus; }

        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount.ToString());
            return m_currentAmount;
        }

        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // Both values stay 0 when the device is uninitialised, because no configuration has
            // been loaded.
            minAmount = 0;
            maxAmount = 0;
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                return;
            }
            // The configuration holds cents.
            minAmount = m_cbparam!.global.MinAmount / 100m;
            // Example: a MaxAmount of 15000 gives 150.00. Dividing by 100m keeps the result
            // decimal, so 1 cent stays 0.01.
            maxAmount = m_cbparam.global.MaxAmount / 100m;
        }

        /// <summary>
        /// The terminal prints nothing itself; its customer receipt is handed on through
        /// PrintReceiptEvent and the customer is asked.
        /// </summary>
        public ReceiptTicketMode GetReceiptTicketMode()
        {
            return ReceiptTicketMode.AskCustomer;
        }

        /// <summary>
        /// Stored only: the Valina terminal chooses its own language.
        /// </summary>
        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);
            m_currentLanguage = language;
        }

        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
        }

        public async Task<bool> InitializeAsync()
        {
            // Task.Run moves the configuration load and the CBThread creation off the caller's
            // thread.
            return await Task.Run<bool>(() => initAsync());
        }

        public async Task<bool> TerminateAsync()
        {
            return await Task.Run<bool>(() => terminateAsync());
        }

        public Task<bool> IsAvailable()
        {
            // m_Initialized is tested first, so m_cb is not read when uninitialised or after
            // terminateAsync has set it to null.
            bool result = m_Initialized && m_cb!.CurrentState == CBThread.eTerminalState.Idle;
            if (!result)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, initialized=" + m_Initialized.ToString()
                    + " terminal state=" + (m_cb?.CurrentState.ToString() ?? "none"));
            }
            return Task.FromResult(result);
        }

        public async Task<bool> OpenAsync(decimal amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount.ToString());

            // Only one authorisation runs at a time: the terminal must be Idle.
            if (!m_Initialized || m_cb!.CurrentState != CBThread.eTerminalState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR not initialized or terminal not IDLE");
                return false;
            }
            return await startPayment(amount);
        }

        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());

            // A new authorisation starts only once nothing is held on the card.
            if (!m_Initialized || m_currentStatus != PaymentDeviceStatus.Suspended
                || m_cb!.CurrentState != CBThread.eTerminalState.Idle || m_currentAmount != 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR not suspended, terminal not IDLE or amount held");
                return false;
            }
            return await startPayment(newAmount);
        }

        public async Task<bool> SuspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");

            // Suspending is accepted only from Opened; Suspended, Error and Closed are refused.
            if (!m_Initialized || m_currentStatus != PaymentDeviceStatus.Opened)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not in Opened state, currentState=" + m_currentStatus.ToString());
                return false;
            }

            // While the terminal is Cashing, the authorisation has not ended. The flag is set
            // before the cancel so that m_cb_PaymentDone leaves the status alone, and Suspended is
            // set here after the wait instead.
            if (m_cb!.CurrentState == CBThread.eTerminalState.Cashing)
            {
                // The running authorisation is cancelled and its result awaited.
                return await Task.Run<bool>(() =>
                {
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();
                    setStatus(PaymentDeviceStatus.Suspended);
                    return true;
                });
            }

            // Any other terminal state needs no cancel; only the status changes.
            setStatus(PaymentDeviceStatus.Suspended);
            return true;
        }

        /// <summary>
        /// Records the session amount minus the amount given back (possibly 0): this is where the
        /// card is actually debited.
        /// </summary>
        public async Task<bool> RefundAsync(decimal amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());

            // WaitingProductDelivery means an authorisation is held. Example: a session of 1000
            // cents (10.00) accepts any refund up to 10.00, while 10.01 gives 1001 > 1000 and is
            // refused.
            if (!m_Initialized || m_currentStatus != PaymentDeviceStatus.Suspended
                || m_cb!.CurrentState != CBThread.eTerminalState.WaitingProductDelivery || amount * 100 > m_SessionAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR not suspended, no authorisation held or refund above session amount");
                return false;
            }

            // The decimal-to-uint cast drops any fraction of a cent: 2.505 becomes 250.
            m_RefundAmount = (uint)(amount * 100);
            return await Task.Run<bool>(() =>
            {
                // Example: a session of 1000 with a refund of 250 records 750 cents, so the card
                // is debited 7.50 and m_currentAmount becomes 7.50. A full refund of 10.00 records
                // 0.
                int iRecordResult = m_cb.DoRecordSynchronous(m_SessionAmount - m_RefundAmount);
                // A non-zero result is treated as failure, and m_currentAmount keeps the
                // authorised amount.
                if (iRecordResult != 0)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "refundAsync() ERROR record failed with err " + iRecordResult.ToString());
                    return false;
                }
                m_currentAmount = (m_SessionAmount - m_RefundAmount) / 100m;
                m_RefundAmount = 0;
                return true;
            });
        }

        public async Task<bool> CloseAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync() currentStatus=" + m_currentStatus.ToString());

            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
                return false;
            }
            return await Task.Run<bool>(() => closeAsync());
        }

        private async Task<bool> startPayment(decimal amount)
        {
            // Example: 12.34 becomes 1234 cents. The amount and the flag are reset before Opened
            // is announced, so a status listener calling GetInsertedAmount sees 0 and not the
            // previous session's amount.
            m_SessionAmount = (uint)(amount * 100);
            m_currentAmount = 0;
            m_goToSuspendedOrClosed = false;
            setStatus(PaymentDeviceStatus.Opened);

            return await Task.Run<bool>(() =>
            {
                // DoAutorisation reports only whether the request could be made; the outcome is
                // handled in m_cb_PaymentDone.
                if (!m_cb!.DoAutorisation(m_SessionAmount))
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, cancel current session");
                    setStatus(PaymentDeviceStatus.Error);
                    return false;
                }
                return true;
            });
        }

        private bool initAsync()
        {
            try
            {
                m_cbparam = ValinaParam.LoadParam(ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName));
            }
            catch (Exception ex)
            {
                // LogFile is not configured yet, so this failure goes to the console.
                Console.WriteLine("Failed to load configuration with exception " + ex.Message);
                return false;
            }

            LogFile.LogFileName = "payment-device-valina";
            LogFile.LogFilePath = m_cbparam.global.LogFilePath;
            LogFile.LogLevel = m_cbparam.global.LogLevel;
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString());
            // Log files older than LogKeepDays days are purged at each initialisation.
            LogFile.PurgeLogs(DateTime.Now.AddDays(-m_cbparam.global.LogKeepDays));

            try
            {
                // Tickets are saved there.
                Directory.CreateDirectory(m_cbparam.global.TicketPath);
                // The handlers are attached before m_Initialized is set, so no session can start
                // before the callbacks are in place.
                m_cb = new CBThread(m_cbparam);
                m_cb.StatusChange += m_cb_StatusChange;
                m_cb.InsertedCard += m_cb_InsertedCard;
                m_cb.PaymentDone += m_cb_PaymentDone;
                m_cb.RecordDone += m_cb_RecordDone;
                m_cb.Ticket += m_cb_Ticket;
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + ex.Message);
                return false;
            }

            // Set only when both the configuration and CBThread succeeded; the session operations
            // check it before touching m_cb.
            m_Initialized = true;
            return true;
        }

        private bool terminateAsync()
        {
            if (m_cb != null)
            {
                m_cb.Dispose();
                m_cb = null;
            }
            // With the flag cleared, the session operations refuse to work until InitializeAsync
            // succeeds again.
            m_Initialized = false;
            return true;
        }

        /// <summary>
        /// Cancels the running authorisation and waits up to 3 minutes for its result. An amount
        /// authorised despite the cancel is kept in m_currentAmount.
        /// </summary>
        private bool cancelAsync()
        {
            m_cb!.CancelAutorisation();
            // 3 × 60 × 1000 = 180000 ms. On a timeout, m_currentAmount is left unchanged.
            if (!m_cb.WaitForAutorisationEnd(3 * 60 * 1000))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync() ERROR timeout waiting for payment end");
                return false;
            }
            // Status 0 is success, as in m_cb_PaymentDone. AutorisationAmount is in cents, so 1234
            // gives 12.34.
            if (m_cb.AutorisationStatus == 0)
            {
                m_currentAmount = m_cb.AutorisationAmount / 100m;
            }
            return true;
        }

        private bool closeAsync()
        {
            switch (m_currentStatus)
            {
                // The flag keeps the PaymentDone of the cancelled authorisation from setting
                // Suspended or Error before Closed.
                case PaymentDeviceStatus.Opened:
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();
                    // Money authorised before the cancel took effect is released.
                    if (m_currentAmount > 0)
                    {
                        m_cb!.DoRecordSynchronous(0);
                    }
                    break;

                case PaymentDeviceStatus.Suspended:
                    // Closed before the record was done: the authorisation is released.
                    if (m_SessionAmount > 0 && m_cb!.CurrentState == CBThread.eTerminalState.WaitingProductDelivery)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() terminal is waiting for product delivery. Record 0 before closing session");
                        int iRecordResult = m_cb.DoRecordSynchronous(0);
                        // A failed release is only logged; the session still closes and the
                        // amounts are reset.
                        if (iRecordResult != 0)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR record 0 failed with err " + iRecordResult.ToString());
                        }
                    }
                    break;

                // In Error nothing is held on the card, so only the reset below is needed.
                case PaymentDeviceStatus.Error:
                    break;

                // Closed, or any other status: there is nothing to close, and returning false
                // leaves the amounts and the status untouched.
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR status=" + m_currentStatus.ToString());
                    return false;
            }

            // Zeroing both amounts lets the next ResumeAsync pass its held-amount check and makes
            // GetInsertedAmount report 0.
            m_SessionAmount = 0;
            m_currentAmount = 0;
            setStatus(PaymentDeviceStatus.Closed);
            return true;
        }

        private void m_cb_PaymentDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_PaymentDone status=" + status.ToString() + " amount=" + amount.ToString()
                + " m_currentStatus=" + m_currentStatus.ToString());

            // A result that arrives once the status is no longer Opened is only logged.
            if (m_currentStatus != PaymentDeviceStatus.Opened)
            {
                return;
            }

            // Status 0 is an accepted authorisation; amount is in cents, so 2500 gives 25.00.
            // MoneyInsertedEvent fires even during a cancel, so the service learns of an amount
            // that was held anyway.
            if (status == 0)
            {
                m_currentAmount = amount / 100m;
                MoneyInsertedEvent?.Invoke(this, m_currentAmount);
                // The authorisation is held while the customer is served.
                if (!m_goToSuspendedOrClosed)
                {
                    setStatus(PaymentDeviceStatus.Suspended);
                }
            }
            else
            {
                // Any other status is passed on to the service as the refusal code.
                PaymentRefusedEvent?.Invoke(this, status);
                if (!m_goToSuspendedOrClosed)
                {
                    setStatus(PaymentDeviceStatus.Error);
                }
            }
        }

        private void m_cb_RecordDone(int status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RecordDone() status=" + status.ToString() + " amount=" + amount.ToString());
        }

        private void m_cb_InsertedCard(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_InsertedCard inserted=" + inserted.ToString());
        }

        private void m_cb_StatusChange(CBThread.eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_StatusChange() new terminal state=" + newState.ToString());
        }

        /// <summary>
        /// Every ticket is saved under TicketPath; the customer receipt also goes to the service.
        /// </summary>
        private void m_cb_Ticket(ComValinaNet.eComValinaTypeTicket typeTicket, string texteTicket)
        {
            // Example: a customer receipt is saved as CustomerReceipt_ followed by the local time
            // to the millisecond and .txt.
            string fileName = typeTicket switch
            {
                ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT => "CustomerReceipt",
                ComValinaNet.eComValinaTypeTicket.MERCHANT_RECEIPT => "MerchantReceipt",
                // By type, so that the EMV and NFC clearing tickets fetched together keep apart.
                _ => typeTicket.ToString(),
            };
            fileName = Path.Combine(m_cbparam!.global.TicketPath, fileName + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".txt");
            try
            {
                // A failed write is only logged; the customer receipt is still handed on below.
                File.WriteAllText(fileName, texteTicket);
            }
            catch (Exception ex)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Error recording ticket type " + typeTicket.ToString() + " to " + fileName + " failed with err " + ex.Message);
            }

            if (typeTicket == ComValinaNet.eComValinaTypeTicket.CUSTOMER_RECEIPT)
            {
                try
                {
                    // Exceptions from the service's handler are caught so they do not propagate
                    // into CBThread's ticket callback.
                    PrintReceiptEvent?.Invoke(this, texteTicket);
                }
                catch (Exception ex)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "m_cb_Ticket() ERROR PrintReceiptEvent failed with exception " + ex.ToString());
                }
            }
        }

        private void setStatus(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "status=" + newStatus.ToString());
            // The status is stored before the event is raised, so a handler that calls GetStatus
            // sees the new value.
            m_currentStatus = newStatus;
            StatusChangedEvent?.Invoke(this, newStatus);
        }
    }
}
