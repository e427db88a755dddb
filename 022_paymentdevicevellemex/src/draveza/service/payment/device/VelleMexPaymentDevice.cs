/*
 * Adapts a card terminal driven through CBThread to the IPaymentDevice contract: the caller
 * initializes once, then opens a session for an amount, and can suspend or close it, resume it
 * with a new amount, or refund part of a captured payment before closing. Amounts come in and go
 * out as decimal currency units but are kept as uint hundredths, so 12.50 becomes 1250. The
 * terminal callbacks registered in initAsync and the public methods share m_currentStatus,
 * m_currentAmount and m_goToSuspendedOrClosed. Each status change is pushed through
 * StatusChangedEvent. Customer receipts are saved under the configured ticket path and also raised
 * through PrintReceiptEvent. Until InitializeAsync succeeds, OpenAsync, ResumeAsync, RefundAsync
 * and SuspendAsync only log and return false.
 */
using draveza.toolkit;
using Elvotor.Util;
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using payment_device_vellemex;

namespace draveza.service.payment.device
{
    /// <summary>
    /// Exported through MEF as an IPaymentDevice. It drives one card terminal session at a time,
    /// using the statuses Opened, Suspended, Error and Closed.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class VelleMexPaymentDevice : IPaymentDevice
    {
        /// <summary>
        /// Looked up through ProjectInformations under the "payment" service configuration.
        /// </summary>
        private const string m_ConfigFileName = "payment-device-vellemex.json";
        private const string ModuleName  = "VelleMexPaymentDevice";
        private const string m_ModuleID = "VelleMex";
        /// <summary>
        /// These constants are the fixed answers of GetPaymentType, IsStandalone and
        /// IsInternetNeeded.
        /// </summary>
        private const PaymentType m_ModuleType = PaymentType.CreditCard;
        private const bool m_ModuleStandalone = true;
        private const bool m_ModuleInternetNeeded = true;

        /// <summary>
        /// Becomes true only at the end of initAsync, once the parameters are loaded and CBThread
        /// is built and wired, and terminateAsync clears it. Most public methods check it first so
        /// that m_cb is never used while null.
        /// </summary>
        private bool m_Initialized;
        public bool CanRefund { get; } = true;
        public bool IsCounted { get; } = true;
        public bool CanSessionBeClosed { get; } = true;
        /// <summary>
        /// Starts at Closed. OpenAsync and ResumeAsync set Opened. A successful PaymentDone or
        /// SuspendAsync sets Suspended. A failed authorisation or a refusal sets Error. closeAsync
        /// sets Closed.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        private string m_currentLanguage = "fr";
        /// <summary>
        /// Amount actually captured by the terminal, in currency units. It is set from PaymentDone,
        /// cancelAsync or refundAsync and reset to 0 on open, resume and close.
        /// </summary>
        private decimal m_currentAmount;
        private Mutex m_InhibateCashingMutex = new Mutex();
        /// <summary>
        /// Set by suspendAsync and closeAsync before they cancel, and cleared by OpenAsync and
        /// ResumeAsync. While it is true, m_cb_PaymentDone still reports money but leaves the
        /// status for the caller to set.
        /// </summary>
        private bool m_goToSuspendedOrClosed = false;
        /// <summary>
        /// Requested authorisation amount in hundredths. It also bounds RefundAsync, and it is the
        /// base from which refundAsync subtracts.
        /// </summary>
        private uint m_SessionAmount;
        /// <summary>
        /// Hundredths to give back. RefundAsync sets it, and refundAsync reads it and clears it
        /// only when the record succeeds.
        /// </summary>
        private uint m_RefundAmount;
        private enum eSessionState
        {
            KO = 0
            , IDLE = 1
            , Cashing = 2
            , InhibateInProgress = 3
            , WaitingForRefund = 4
            , Refunding = 5
            , SpecialTreatment = 6
        }
        /// <summary>
        /// Filled by ReadParams. It supplies the min/max amounts in hundredths, the log settings
        /// and the ticket directory.
        /// </summary>
        private CBParam m_cbparam;
        /// <summary>
        /// Null before initAsync and after terminateAsync. It is the only path to the terminal.
        /// </summary>
        private CBThread m_cb;

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        public VelleMexPaymentDevice()
        {
            m_Initialized = false;
        }
        ~VelleMexPaymentDevice()
        {
            // Blocks until terminateAsync has released the terminal and the mutex.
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
            // Before initialization there are no parameters, so both bounds are reported as 0.
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0;
                maxAmount = 0;
                return;
            }
            // The configuration holds hundredths, so a MinAmount of 150 is reported as 1.50.
            minAmount = m_cbparam.MinAmount;
            minAmount = minAmount / 100;
            maxAmount = m_cbparam.MaxAmount;
            maxAmount = maxAmount / 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() returned min=" + minAmount.ToString() + " max=" + maxAmount.ToString());
            return;
        }

        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "GetInsertedAmount() returned " + m_currentAmount.ToString());
            return m_currentAmount;
        }

        public PaymentDeviceStatus GetStatus()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetStatus() returned " + m_currentStatus.ToString());
            return m_currentStatus;
        }

        public ReceiptTicketMode GetReceiptTicketMode()
        {
            ReceiptTicketMode result;
            // Always Optional, whatever the configuration.
            result = ReceiptTicketMode.Optional;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetReceiptTicketMode() returned " + result.ToString());
            return result;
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

        private bool ReadParams()
        {
            // Any failure while resolving or parsing the file is logged, and the method returns
            // false. initAsync then stops before touching log settings or creating CBThread.
            try
            {
                string deviceconfigfilename = draveza.toolkit.ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_cbparam = CBParam.LoadParam(deviceconfigfilename);
                return true;
            }
            catch(Exception e)
            {
                Console.Out.WriteLine("Failed to load configuration with exception " + e.Message);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + e.Message);
            }
            return false;
        }

        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            // Task.Run moves the blocking configuration load and terminal construction off the
            // caller's thread.
            return await Task.Run(() => { return initAsync(); });
        }

        private bool initAsync()
        {
            if (!ReadParams()) {
                return false;
            }

            // Logging is configured only after ReadParams, because path, level and retention come
            // from the loaded parameters.
            LogFile.LogFileName = "payment-device-vellemex";
            LogFile.LogFilePath = m_cbparam.LogFilePath;
            LogFile.LogLevel = m_cbparam.LogLevel;
            Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel.ToString());
            // The purge cutoff is now minus LogKeepDays, so 30 keeps the last thirty days of logs.
            DateTime purgeDateTime = DateTime.Now.AddDays(-m_cbparam.LogKeepDays);
            LogFile.PurgeLogs(purgeDateTime);

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, System.Reflection.Assembly.GetExecutingAssembly().GetName()?.ToString()
                + " Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            try
            {
                // The handlers are attached right after construction. If construction or wiring
                // throws, m_Initialized stays false and the device reports unavailable.
                m_cb = new CBThread(m_cbparam);
                m_cb.StatusChange += m_cb_StatusChange;
                m_cb.InsertedCard += m_cb_InsertedCard;
                m_cb.PaymentDone += m_cb_PaymentDone;
                m_cb.RecordDone += m_cb_RecordDone;
                m_cb.Ticket += m_cb_Ticket;
                m_cb.Display += m_cb_DisplayMessage;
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

        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");
            return await Task.Run(() => { return terminateAsync(); });
        }

        /// <summary>
        /// Each resource is released only if present and then set to null. A second call therefore
        /// finds both null and only clears the flag.
        /// </summary>
        private bool terminateAsync()
        {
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
            m_Initialized = false;
            return true;
        }

        public async Task<bool> IsAvailable()
        {
            bool retval = true;
            // The initialized check comes first so the terminal state is read only when m_cb
            // exists. Available means initialized with the terminal Idle.
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, not initialized");
                retval = false;
            }
            if ((retval) && (m_cb.CurrentState != CBThread.eTerminalState.Idle))
            {
                retval = false;
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "IsAvailable() no, current terminal state is" + m_cb.CurrentState.ToString());
            }
            return await Task.FromResult(retval);
        }

        public async Task<bool> OpenAsync(decimal amount)
        {
            bool retval = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount.ToString());
            // The checks chain through retval, so m_cb is only dereferenced after initialization
            // is confirmed.
            if((retval) && (!m_Initialized))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR payment device not initialized");
                retval = false;
            }
            if((retval) && (m_cb.CurrentState != CBThread.eTerminalState.Idle))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR terminal not IDLE");
                retval = false;
            }
            if(retval)
            {
                // The cast truncates below one hundredth: 12.50 gives 1250, and 12.345 gives 1234.
                m_SessionAmount = (uint)(amount * 100);
                m_currentAmount = 0;
                // Clearing the flag lets the next PaymentDone move the status to Suspended or
                // Error.
                m_goToSuspendedOrClosed = false;
                m_currentStatus = PaymentDeviceStatus.Opened;
                // Opened is announced before the authorisation starts. If DoAutorisation fails,
                // Error follows.
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                // The result only tells whether DoAutorisation succeeded. The captured amount is
                // reported later through m_cb_PaymentDone.
                return await Task.Run(() => { return openAsync(); });
            }
            return false;
        }

        /// <summary>
        /// Shared by OpenAsync and ResumeAsync. On failure the status becomes Error, so the caller
        /// must close before opening again.
        /// </summary>
        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");
            if(!m_cb.DoAutorisation(m_SessionAmount))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, cancel current session");
                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A refund needs a suspended session whose terminal waits for product delivery, which
        /// means a payment was captured but not yet recorded.
        /// </summary>
        public async Task<bool> RefundAsync(decimal amount)
        {
            bool retval = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());
            if(retval && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                retval = false;
            }
            if((retval) && (m_currentStatus != PaymentDeviceStatus.Suspended))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                retval = false;
            }
            if((retval) && (m_cb.CurrentState != CBThread.eTerminalState.WaitingProductDelivery))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR terminal not WaitingProductDelivery");
                retval = false;
            }
            // Compared in hundredths. A refund equal to the session amount passes and leads to
            // recording 0.
            if((retval) && (amount * 100 > m_SessionAmount))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR can'refund more than session amount");
                retval = false;
            }
            if (retval)
            {
                m_RefundAmount = (uint)(amount * 100);
                return await Task.Run(() => { return refundAsync(); });
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Resuming needs Suspended status, an Idle terminal and nothing captured. This is the
        /// state after a suspend with no payment in progress, or after a cancel that ended without
        /// an Ok result.
        /// </summary>
        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            bool retval = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());
            if(retval && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR payment device not initialized");
                retval = false;
            }
            if((retval) && (m_currentStatus != PaymentDeviceStatus.Suspended))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                retval = false;
            }
            if((retval) && (m_cb.CurrentState != CBThread.eTerminalState.Idle))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR terminal not IDLE");
                retval = false;
            }
            if((retval) && (m_currentAmount != 0))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR current amount != 0, we can't enable a new payment");
                retval = false;
            }
            if (retval)
            {
                // The new amount replaces the old one, and the same authorisation path as
                // OpenAsync is reused.
                m_SessionAmount = (uint)(newAmount * 100);
                m_currentAmount = 0;
                m_currentStatus = PaymentDeviceStatus.Opened;
                m_goToSuspendedOrClosed = false;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                return await Task.Run(() => { return openAsync(); });
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Asks the terminal to cancel, then blocks for up to 180000 ms (three minutes) until the
        /// authorisation ends. suspendAsync and closeAsync ignore the return value, so a timeout
        /// still leads to Suspended or Closed.
        /// </summary>
        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");
            m_cb.CancelAutorisation();
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync() NOTICE cashing in progress, wait result");
            
            if(!m_cb.WaitForAutorisationEnd(180000))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "cancelAsync() ERROR timeout waiting for payment end");
                return false;
            }
            VibbekProtocol.eErrorCode status = m_cb.AutorisationStatus;
            uint amount = m_cb.AutorisationAmount;
            // A payment can still complete Ok despite the cancel. The captured amount is then kept
            // so closeAsync can record 0 against it, for example 1250 becomes 12.50.
            if (status == VibbekProtocol.eErrorCode.Ok)
            {
                m_currentAmount = (decimal)amount / 100;
            }

            return true;
        }

        /// <summary>
        /// Terminal display text is forwarded to subscribers. The duration is only logged.
        /// </summary>
        private void m_cb_DisplayMessage(string message, uint displayDurationMs)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_DisplayMessage() message=" + message + " duration=(Ms)" + displayDurationMs.ToString());
            NotifyPaymentDataMessageEvent(message);
        }

        /// <summary>
        /// The file name is a type prefix plus a yyyyMMddHHmmss timestamp, so two tickets of the
        /// same type in the same second share one path, and the later write replaces the earlier
        /// one.
        /// </summary>
        private void m_cb_Ticket(VibbekProtocol.eTicketType typeTicket, string texteTicket)
        {
            string ticketFileName;
            switch(typeTicket)
            {
                case VibbekProtocol.eTicketType.CustomerReceipt:
                    ticketFileName = "CustomerReceipt";
                break;

                case VibbekProtocol.eTicketType.MerchantReceipt:
                    ticketFileName = "MerchantReceipt";
                break;

                default:
                    ticketFileName = "TicketOther";
                break;
            }
            ticketFileName = Path.Combine(m_cbparam.TicketPath, ticketFileName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");
            try
            {
                // A write failure is only logged, so the customer receipt below is still sent for
                // printing.
                File.WriteAllText(ticketFileName, texteTicket);
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Error recording ticket type " + typeTicket.ToString() + " to " + ticketFileName + " failed with err " + e.Message.ToString());
            }

            if(typeTicket == VibbekProtocol.eTicketType.CustomerReceipt)
            {
                // Print now the customer receipt
                try
                {
                    // Subscriber exceptions are caught so they do not reach the terminal callback.
                    NotifyPrintReceipt(texteTicket);
                }
                catch(Exception e)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "m_cb_Ticket() ERROR NotifyPrintReceipt failed with exception " + e.ToString());
                }
            }
        }

        /// <summary>
        /// Only logged. Record outcomes that matter come from the return codes of
        /// DoRecordSynchronous.
        /// </summary>
        private void m_cb_RecordDone(VibbekProtocol.eErrorCode Status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RecordDone() status=" + Status.ToString() + " amount=" + amount.ToString());
        }

        /// <summary>
        /// Converts the terminal amount from hundredths: an Ok result of 1250 sets m_currentAmount
        /// to 12.50, raises MoneyInserted with 12.50 and then moves to Suspended unless a suspend
        /// or close is under way.
        /// </summary>
        private void m_cb_PaymentDone(VibbekProtocol.eErrorCode status, uint amount)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_PaymentDone status=" + status.ToString() + " amount=" + amount.ToString() + " m_currentStatus=" + m_currentStatus.ToString());
            // Terminal results are acted on only while Opened. A result that arrives after the
            // session reached Suspended, Closed or Error is logged and dropped.
            if(m_currentStatus == PaymentDeviceStatus.Opened)
            {
                if(status == VibbekProtocol.eErrorCode.Ok)
                {
                    m_currentAmount = (decimal) amount;
                    m_currentAmount /= 100;
                    if (!m_goToSuspendedOrClosed)
                    {
                        NotifyMoneyInsertedEvent(amount);
                        m_currentStatus = PaymentDeviceStatus.Suspended;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    }
                    else
                    {
                        // en cours de close, on ne reuleve pas le statut
                        NotifyMoneyInsertedEvent(amount);
                    }
                }
                else
                {
                    // The terminal error code reaches subscribers as its integer value.
                    NotifyPaymentRefusedEvent((int) status);
                    // During a suspend or close, a refusal does not set Error, because the
                    // caller is about to set Suspended or Closed.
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
        /// Card insertion is only logged and changes no state.
        /// </summary>
        private void m_cb_InsertedCard(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_InsertedCard inserted=" + inserted.ToString());
        }

        /// <summary>
        /// Terminal state changes are only logged. The methods read m_cb.CurrentState directly when
        /// they need it.
        /// </summary>
        private void m_cb_StatusChange(CBThread.eTerminalState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "m_cb_StatusChange() current status=" + m_currentStatus.ToString() + " new terminal state=" + newState.ToString());
        }

        /// <summary>
        /// Only an Opened session can be suspended. If the terminal is cashing, the cancel and wait
        /// run off-thread; otherwise the status changes at once.
        /// </summary>
        public async Task<bool> SuspendAsync()
        {
            bool retval = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");
            if(retval && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not initialized");
                retval = false;
            }
            if((retval) && (m_currentStatus != PaymentDeviceStatus.Opened))
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed, we are not in Opened state. currentState=" + m_currentStatus.ToString());
                retval = false;
            }
            if(retval)
            {
                if (m_cb.CurrentState == CBThread.eTerminalState.Cashing)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                    return await Task.Run(() => { return suspendAsync(); });
                }
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE no payment in progress, go suspended");
                m_currentStatus = PaymentDeviceStatus.Suspended;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                return await Task.FromResult(true);
            }
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Setting the flag before cancelAsync keeps a late PaymentDone from also announcing
        /// Suspended or Error. Suspended is then announced once, whatever the cancel outcome. If a
        /// payment did complete, m_currentAmount is non-zero, so ResumeAsync refuses and only
        /// refund or close remain.
        /// </summary>
        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");
            m_goToSuspendedOrClosed = true;
            cancelAsync();
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
            return true;
        }

        public async Task<bool> CloseAsync()
        {
            bool retval = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");
            // This check only logs. closeAsync runs in every case, and from Closed it reaches the
            // default branch and returns false.
            if(retval && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
            }
            return await Task.Run(() => { return closeAsync(); });
        }

        private bool closeAsync()
        {
            bool retval = false;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus.ToString());
            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    // This must be set before cancelAsync. Otherwise a PaymentDone raised by the
                    // cancel would move the status to Suspended or Error in the middle of the
                    // close.
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();
                    // A payment captured during the cancel is followed by a record of 0, sent
                    // without waiting, unlike the Suspended branch.
                    if(m_currentAmount > 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() session amount not null, refund automatically");
                        m_cb.DoRecord(0);
                    }
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    retval = true;
                    break;

                case PaymentDeviceStatus.Suspended:
                    // Records 0 only when an amount was requested and the terminal still waits for
                    // product delivery. A non-zero return code is logged, and the session closes
                    // anyway.
                    if((m_SessionAmount > 0) && (m_cb.CurrentState == CBThread.eTerminalState.WaitingProductDelivery))
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR terminal is waiting for product delivery. Record to 0 before closing session");
                        int retCode = m_cb.DoRecordSynchronous(0);
                        if (retCode != 0)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR record 0 failed with err " + retCode.ToString());
                        }
                    }
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    retval = true;
                break;

                // No terminal call is made from Error. The amounts are cleared and the session
                // closes.
                case PaymentDeviceStatus.Error:
                    m_SessionAmount = 0;
                    m_currentAmount = 0;
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);
                    retval = true;
                break;

                default:
                    // Reached when the status is already Closed. Nothing changes, and the method
                    // returns false.
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR TODO status=" + m_currentStatus.ToString());
                break;
            }
            return retval;
        }

        /// <summary>
        /// Records the kept amount, not the refund: a session of 2000 with a refund of 500 records
        /// 1500, and m_currentAmount becomes 15.00. The status stays Suspended. On failure
        /// m_RefundAmount is kept and the method returns false.
        /// </summary>
        private bool refundAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() refundAmount=" + m_RefundAmount.ToString());
            // RefundAsync already rejected refunds above m_SessionAmount, so this uint subtraction
            // stays non-negative.
            int retCode = m_cb.DoRecordSynchronous(m_SessionAmount - m_RefundAmount);
            if (retCode == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() NOTICE record done");
                m_currentAmount = (decimal)(m_SessionAmount - m_RefundAmount) / 100;
                m_RefundAmount = 0;
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "refundAsync() ERROR record failed with err " + retCode.ToString());
                return false;
            }
            return true;
        }

        private bool GetPrinterStatus()
        {
                return false;
        }

        private bool PrintTicket(string fileName)
        {
            return true;
        }

        private void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChangedEvent() status=" + newStatus.ToString());
            // Handlers run synchronously on the calling thread. If nobody is subscribed, nothing
            // happens. Subscriber exceptions are not caught here.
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
        /// Converts hundredths to currency units before raising: 1250 is raised as 12.50, while the
        /// log shows the raw 1250.
        /// </summary>
        private void NotifyMoneyInsertedEvent(uint amount)
        {
            decimal amountDec = (decimal)amount;
            amountDec /= 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());
            MoneyInsertedEvent?.Invoke(this, amountDec);
        }

        private void NotifyPrintReceipt(string receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);
            PrintReceiptEvent?.Invoke(this, receipt);
        }
    }
}
