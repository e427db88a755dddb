/*
 * Implements IPaymentDevice for a card terminal, exported for MEF composition, by driving an MDB
 * object over a serial MarshallProtocol link. InitializeAsync reads JSON configuration, sets up
 * and purges LogFile, and builds the MDB. The other public methods check m_Initialized, the
 * reported PaymentDeviceStatus and the terminal's CurrentState and VendState, then run the
 * blocking work on a pool thread. The intended sequence is Open, which starts a session and a
 * sale, then a vend result that fires MoneyInserted or PaymentRefused and moves to Suspended or
 * Error, then Refund, Resume or Close. Amounts are decimals in currency units at the interface and
 * whole hundredths held in uint internally.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.Composition;
using System.Timers;
using Elvotor.Util;

using draveza.toolkit;

using payment_device_nayaxmarshall;

namespace draveza.service.payment.device
{
    [Export(typeof(IPaymentDevice))]
    public class NayaxMarshallPaymentDevice : IPaymentDevice
    {
        private const string m_ConfigFileName = "payment-device-nayaxmarshall.json";
        private const string ModuleName = "NayaxMarshallPaymentDevice";
        private const string m_ModuleID = "NayaxMarshall";
        private const PaymentType m_ModuleType = PaymentType.CreditCard;
        private const bool m_ModuleStandalone = true;
        private const bool m_ModuleInternetNeeded = false;

        private enum eSessionState
        {
            KO,
            IDLE,
            Cashing,
            InhibateInProgress,
            WaitingForRefund,
            Refunding,
            SpecialTreatment,
        }
        private bool m_Initialized = false;

        /// <summary>
        /// Amount reported by GetInsertedAmount, in currency units. It is set to the full session
        /// amount on a successful vend result, reduced by refundAsync, and cleared by open, resume,
        /// cancel and close.
        /// </summary>
        private decimal m_currentAmount = 0;
        /// <summary>
        /// Raised by suspendAsync and closeAsync before they cancel a vend. While it is set,
        /// mMdb_OnVendResult still fires its events but leaves m_currentStatus alone.
        /// </summary>
        private bool m_goToSuspendedOrClosed = false;

        /// <summary>
        /// Requested sale amount in hundredths, taken from OpenAsync or ResumeAsync.
        /// </summary>
        private uint m_SessionAmount = 0;
        /// <summary>
        /// Refund in hundredths. RefundAsync only lets through 0 or the whole session amount.
        /// </summary>
        private uint m_RefundAmount = 0;

        private NayaxMarshallParam m_cbparam;

        /// <summary>
        /// Null until initAsync builds it, and null again after terminateAsync.
        /// </summary>
        private MDB m_mdb = null;


        public NayaxMarshallPaymentDevice()
        {
            m_Initialized = false;
        }

        /// <summary>
        /// Blocks the finalizer thread until terminateAsync has run on a pool thread.
        /// </summary>
        ~NayaxMarshallPaymentDevice()
        {
            TerminateAsync().Wait();
        }

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        public bool CanSessionBeClosed { get; } = false;
        public bool CanRefund { get; } = true;
        public bool IsCounted { get; } = true;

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
        /// The configuration holds hundredths, so MinAmount 150 becomes 1.50. Before initialization
        /// both values are 0.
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

        /// <summary>
        /// Changed only together with a NotifyStatusChangedEvent call, so listeners see each
        /// transition.
        /// </summary>
        private PaymentDeviceStatus m_currentStatus = PaymentDeviceStatus.Closed;
        public PaymentDeviceStatus GetStatus()
        {
            return m_currentStatus;
        }

        public ReceiptTicketMode GetReceiptTicketMode()
        {
            ReceiptTicketMode defaultValue = ReceiptTicketMode.Optional;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetReceiptTicketMode() returned " + defaultValue.ToString());

            return defaultValue;
        }

        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetLanguage() set to " + language);
            this.m_currentLanguage = language;
        }

        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SendInfo() info=" + info);
            return;
        }

        private Mutex m_InhibateCashingMutex = new Mutex();

        /// <summary>
        /// Writes to the console because LogFile still has its default level, NONE, until initAsync
        /// applies the configured settings.
        /// </summary>
        public async Task<bool> InitializeAsync()
        {
            Console.WriteLine("InitializeAsync() NOTICE");
            return await Task.Run(() => initAsync());
        }

        public async Task<bool> TerminateAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TerminateAsync()");
            return await Task.Run((() => terminateAsync()));
        }

        public async Task<bool> IsAvailable()
        {
            bool bOK = true;
            if (!m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable() no, not initialized");
                bOK = false;
            }

            // m_Initialized is tested first, so m_mdb is not read before initAsync has set it. The
            // comparison follows the declaration order of MDB.eCurrentState: any state declared
            // before Disabled means unavailable.
            if (bOK && m_mdb.CurrentState < MDB.eCurrentState.Disabled)
            {
                bOK = false;
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName,
                    "IsAvailable() no, current terminal state is" + m_mdb.CurrentState.ToString());
            }

            return await Task.FromResult(bOK);
        }

        public async Task<bool> OpenAsync(decimal amount)
        {
            bool bOK = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "OpenAsync Amount=" + amount.ToString());

            if (bOK)
            {
                if (!m_Initialized)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR payment device not initialized");
                    bOK = false;
                }
            }

            // check initial state
            if (bOK)
            {
                if (m_mdb.CurrentState != MDB.eCurrentState.Disabled)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "OpenAsync() ERROR terminal not Disabled");
                    bOK = false;
                }
            }

            // The amount is converted to hundredths by truncation, so 12.345 becomes 1234.
            if (bOK)
            {
                // cast amount
                m_SessionAmount = (uint)(amount * 100);

                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                // Opened is set and announced before the terminal is asked to start. Listeners may
                // therefore see Opened and then Error if openAsync cannot start the session.
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                // True means the session started and the sale was sent. The payment outcome
                // arrives later through mMdb_OnVendResult.
                return await Task.Run(() => openAsync());
            }

            // Any failed check returns false without contacting the terminal or changing status.
            return await Task.FromResult(false);
        }

        public async Task<bool> RefundAsync(decimal amount)
        {
            bool bOK = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "RefundAsync Amount=" + amount.ToString());

            if (bOK)
            {
                if (!m_Initialized)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR payment device not initialized");
                    bOK = false;
                }
            }

            if (bOK)
            {
                // Suspended with the terminal in Vend/WaitingProductDelivery is the state left by
                // a successful vend result.
                if (m_currentStatus != PaymentDeviceStatus.Suspended)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                    bOK = false;
                }
            }

            if (bOK)
            {
                if (m_mdb.CurrentState != MDB.eCurrentState.Vend || m_mdb.VendState != MDB.eVendState.WaitingProductDelivery)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR terminal not in Vend state");
                    bOK = false;
                }
            }

            if (bOK)
            {
                // An amount of 0 passes, and any positive amount must equal the collected amount
                // exactly. With 5.00 collected, 5.00 passes and 2.00 is rejected. So
                // m_RefundAmount becomes either 0 or m_SessionAmount.
                if (amount > 0 && amount != m_currentAmount)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR can't make a partial refund or refund more than session amount");
                    bOK = false;
                }

            }

            if (bOK)
            {
                // cast amount
                m_RefundAmount = (uint)(amount * 100);
                return await Task.Run(() => refundAsync());
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR failed");
            return await Task.FromResult(false);
        }

        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            bool bOK = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ResumeAsync Amount=" + newAmount.ToString());

            if (bOK)
            {
                if (!m_Initialized)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR payment device not initialized");
                    bOK = false;
                }
            }

            // avoid calling resume before suspended is effective
            // usefull for partial payment
            if (bOK)
            {
                if (m_currentStatus != PaymentDeviceStatus.Suspended)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RefundAsync() ERROR we should be suspended");
                    bOK = false;
                }
            }

            // check initial state
            if (bOK)
            {
                if (m_mdb.CurrentState != MDB.eCurrentState.Disabled)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR terminal not Disabled");
                    bOK = false;
                }
            }

            if (bOK)
            {
                // The terminal must be Disabled, and the amount must be zero, which holds after
                // cancelAsync or a full refund. Only then can a new sale start from Suspended.
                if (m_currentAmount != 0)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR current amount != 0, we can't enable a new payment");
                    bOK = false;
                }
            }

            if (bOK)
            {
                // cast amount
                m_SessionAmount = (uint)(newAmount * 100);

                m_currentAmount = 0;
                m_goToSuspendedOrClosed = false;
                // Same restart sequence as OpenAsync, with the new amount.
                m_currentStatus = PaymentDeviceStatus.Opened;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Opened);
                return await Task.Run(() => openAsync());
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ResumeAsync() ERROR failed");
            return await Task.FromResult(false);
        }

        public async Task<bool> CloseAsync() // should go to Closed state
        {
            bool bOK = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "CloseAsync()");

            // check current state
            if (bOK && !m_Initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "CloseAsync() ERROR payment device not initialized");
            }

            // closeAsync runs in every case, and what it does depends on m_currentStatus.
            return await Task.Run(() => closeAsync());

        }

        public async Task<bool> SuspendAsync() // Should not "close" the session but wait for money inserted
        {

            bool bOK = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync()");

            // check state
            if (bOK)
            {
                if (!m_Initialized)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR not initialized");
                    bOK = false;
                }
            }

            if (bOK)
            {
                // Only an open session can be suspended, so a second call after Suspended returns
                // false.
                if (m_currentStatus != PaymentDeviceStatus.Opened)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed, we are not in Opened state. currentState=" + m_currentStatus.ToString());
                    bOK = false;
                }
            }

            if (bOK)
            {
                // Only a vend in progress needs cancelling and waiting. In any other terminal
                // state the status becomes Suspended and nothing is sent to the terminal.
                if (m_mdb.CurrentState == MDB.eCurrentState.Vend)
                {
                    if (m_mdb.VendState == MDB.eVendState.VendInProgress)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE payment still in progress, wait for it");
                        // suspendAsync can block for the whole of cancelAsync's wait loop, so it
                        // runs on a pool thread.
                        return await Task.Run(() => suspendAsync());
                    }

                }

                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SuspendAsync() NOTICE no payment in progress, go suspended");
                m_currentStatus = PaymentDeviceStatus.Suspended;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);

                return await Task.FromResult(true);
            }

            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SuspendAsync() ERROR failed");
            return await Task.FromResult(false);
        }



        // initialize module for payment - called once (singleton)
        private bool initAsync()
        {
            // Read parameters
            if (!ReadParams())
            {
                return false;
            }

            // configure log file
            LogFile.LogFileName = "payment-device-nayaxmarshall";
            // Replaces the default log name and applies the configured directory and level.
            // Messages logged before this point go to the defaults.
            LogFile.LogFilePath = m_cbparam.LogFilePath;
            LogFile.LogLevel = m_cbparam.LogLevel;
            Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel.ToString());

            // With LogKeepDays 7, the cutoff is seven days before now, so files dated that day or
            // earlier are deleted.
            LogFile.PurgeLogs(DateTime.Now.AddDays(0 - (long)m_cbparam.LogKeepDays));

            // The version line uses ERROR so it is written at ERROR, WARNING, NOTICE or DEBUG.
            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, Assembly.GetExecutingAssembly().GetName()?.ToString() + " Version " + Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            try
            {
                // If constructing the MDB or its protocol throws, initAsync returns false and
                // m_Initialized stays false.
                m_mdb = new MDB(m_cbparam);
                m_mdb.marshallProto = new MarshallProtocol(m_cbparam.CommPort, m_cbparam.CommSpeed);
                m_mdb.OnMediaInserted += mMdb_OnMediaInserted;
                m_mdb.OnVendResult += mMdb_OnVendResult;

            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "initAsync() ERROR failed to init CBThread. Error=" + e.Message);
                return false;
            }


            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "initAsync() DONE");
            // Set last, so the public methods reject calls until the MDB and its event handlers
            // are in place.
            m_Initialized = true;
            return true;
        }

        private bool openAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "openAsync() start");

            // The sale is sent only once the session has started. A failed start sets Error,
            // which closeAsync later clears with TermineSession.
            bool sessionStarted = m_mdb.DemarreSession();
            if (sessionStarted)
            {
                m_mdb.EffectueVente(m_SessionAmount);
            }

            if (!sessionStarted)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "DoAutorisation() failed, cancel current session");
                m_currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                return false;
            }

            return true;
        }

        private bool suspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");

            // if/when vending is done, session should be suspended
            m_goToSuspendedOrClosed = true;

            // m_goToSuspendedOrClosed is raised above, before cancelling. A vend result that
            // arrives while cancelAsync waits then only fires its money or refusal event and
            // cannot override Suspended.
            cancelAsync();

            // Set after cancelAsync returns, whatever the terminal's final state.
            m_currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);

            return true;
        }

        private bool cancelAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync()");

            // A vend still being authorised is cancelled. A vend awaiting delivery confirmation is
            // reported as failed through ValideVente(false), which is the call refundAsync makes
            // for a full refund.
            if (m_mdb.CurrentState == MDB.eCurrentState.Vend && m_mdb.VendState == MDB.eVendState.VendInProgress)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync() send Vend cancel");
                m_mdb.VendCancel();
            }

            if (m_mdb.CurrentState == MDB.eCurrentState.Vend && m_mdb.VendState == MDB.eVendState.WaitingProductDelivery)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "cancelAsync() send Vend failure");
                m_mdb.ValideVente(false);
            }

            // Calls AttendFinVente up to 30 times while the terminal stays in Vend. After 30 calls
            // the timeout is logged and the session is still terminated below.
            int i = 0;
            while(m_mdb.CurrentState == MDB.eCurrentState.Vend && i < 30)
            {
                m_mdb.AttendFinVente(1000);
                i++;
            }
            if (i == 30)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Sortie AttendFinVente en timeout. Issue du paiement indéterminée! - force le refus");    
            }

            // With these fixed values, every cancel leaves m_currentAmount at 0, which lets
            // ResumeAsync accept a device suspended through suspendAsync.
            int ret_code = 0;
            uint Amount = 0;
            if (ret_code == 0)
            {
                decimal amt = (decimal)Amount;
                m_currentAmount = amt / 100;
            }

            // Ends the terminal session on every path, including after a timeout.
            m_mdb.TermineSession();

            return true;
        }

        private bool closeAsync()
        {
            bool bOK = false;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "closeAsync() currentStatus=" + m_currentStatus.ToString());

            // Only Opened, Suspended and Error are closed. Any other status returns false and
            // leaves the terminal as it is.
            switch (m_currentStatus)
            {
                case PaymentDeviceStatus.Opened:

                    // The flag is raised before cancelling so a late vend result cannot move the
                    // status away from the Closed set below.
                    m_goToSuspendedOrClosed = true;
                    cancelAsync();

                    // should not happen
                    if (m_currentAmount > 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() session amount not null, refund automatically");
                        m_mdb.ValideVente(false);
                    }

                    m_SessionAmount = 0;
                    m_currentAmount = 0;

                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);

                    bOK = true;
                    break;

                case PaymentDeviceStatus.Suspended:

                    // Lancer Remboursement 
                    if (    m_SessionAmount > 0
                        &&  m_mdb.CurrentState == MDB.eCurrentState.Vend
                        &&  m_mdb.VendState == MDB.eVendState.WaitingProductDelivery)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR terminal is waiting for product delivery. Record to 0 before closing session");
                        bool ret_valid = m_mdb.ValideVente(false);
                        if (!ret_valid)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR record 0 failed with err " + ret_valid.ToString());
                        }
                    }
                    
                    // close session
                    m_mdb.TermineSession();

                    m_SessionAmount = 0;
                    m_currentAmount = 0;              
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);

                    bOK = true;

                    break;

                // Reached after a refused vend or a failed session start, where no money is held,
                // so only the session is ended.
                case PaymentDeviceStatus.Error:

                    // no mean to cancel, since money has been refused
                    m_SessionAmount = 0;
                    m_currentAmount = 0;

                    m_mdb.TermineSession();
                    
                    m_currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(PaymentDeviceStatus.Closed);

                    bOK = true;
                    break;

                // Covers Closed and any other status: returns false and sends nothing to the
                // terminal.
                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "closeAsync() ERROR TODO status=" + m_currentStatus.ToString());
                    break;

            }
            return bOK;
        }

        /// <summary>
        /// Both null checks make a second call harmless. Clearing m_Initialized makes the public
        /// methods reject calls afterwards.
        /// </summary>
        private bool terminateAsync()
        {
            //clean mutex
            if (m_InhibateCashingMutex != null)
            {
                m_InhibateCashingMutex.Dispose();
                m_InhibateCashingMutex = null;
            }

            // clean MDB object
            if (m_mdb != null)
            {
                m_mdb.Dispose();
                m_mdb = null;
            }

            m_Initialized = false;

            return true;
        }

        // refund current amount
        private bool refundAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() refundAmount=" + m_RefundAmount.ToString());

 
            // record refundAmount !>0 means refund refundAmount
            // record 0 means complete refund

            bool complete_refund;
            // Session 500 with refund 500 passes false to ValideVente and leaves m_currentAmount
            // at 0. Refund 0 passes true and leaves 5.00.
            if (m_RefundAmount == m_SessionAmount)
            {
                complete_refund = false;
            } else
            {
                complete_refund = true;
            }

            if (m_mdb.ValideVente(complete_refund))
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "refundAsync() NOTICE record done");
                // RefundAsync limits m_RefundAmount to 0 or m_SessionAmount, so this uint
                // subtraction cannot go below zero.
                decimal amt = (decimal)(m_SessionAmount - m_RefundAmount);
                m_currentAmount = amt / 100;
                m_RefundAmount = 0;
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "refundAsync() ERROR record failed");
                // On failure, m_currentAmount and m_RefundAmount keep their values.
                return false;
            }

            return true;

        }

        // get required parameters
        private bool ReadParams()
        {
            try
            {
                // The file is located through ProjectInformations under the "payment" service. Any
                // exception while reading or parsing it returns false, and initAsync stops.
                string jsonConfig = ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);
                m_cbparam = NayaxMarshallParam.LoadParam(jsonConfig);
                return true;
            }
            catch (Exception e)
            {
                // Also written to the console, since LogFile is not configured yet when this runs.
                Console.WriteLine("Failed to load configuration with exception " + e.Message);
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + e.Message);
            }

            return false;
        }


        /// <summary>
        /// Only logs; the inserted flag is not used.
        /// </summary>
        private void mMdb_OnMediaInserted(bool inserted)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "mMdb_OnMediaInserted");
        }

        private void mMdb_OnVendResult(bool result)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "mMdb_OnVendResult result=" + result.ToString());

            // just check state
            if (m_currentStatus == PaymentDeviceStatus.Opened)
            {
                if (result == true)
                {
                    // Hundredths back to currency units: 1234 becomes 12.34.
                    m_currentAmount = m_SessionAmount;
                    m_currentAmount = m_currentAmount / 100;

                    // common case
                    if (!m_goToSuspendedOrClosed)
                    {
                        // MoneyInserted fires before the status moves to Suspended, so handlers
                        // see the amount while the status is still Opened.
                        NotifyMoneyInsertedEvent(m_SessionAmount);
                        m_currentStatus = PaymentDeviceStatus.Suspended;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Suspended);
                    }
                    else  // should not happen since device is already done with payment
                    {
                        NotifyMoneyInsertedEvent(m_SessionAmount);
                    }
                }
                else
                {
                    // The refusal is reported with status -1. The status becomes Error only when
                    // no suspend or close is under way.
                    NotifyPaymentRefusedEvent(-1);

                    // common case
                    if (!m_goToSuspendedOrClosed)
                    {
                        m_currentStatus = PaymentDeviceStatus.Error;
                        NotifyStatusChangedEvent(PaymentDeviceStatus.Error);
                    }
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "mMdb_OnVendResult state != cashing, no treatment");
            }

        }

        private void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyStatusChangedEvent() status=" + newStatus.ToString());
            // Handlers run synchronously on the calling thread, which may be the MDB's vend-result
            // callback.
            if (StatusChangedEvent != null)
                StatusChangedEvent(this, newStatus);
        }

        private void NotifyPaymentRefusedEvent(int status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentRefusedEvent() status=" + status.ToString());
            if (PaymentRefusedEvent != null)
                PaymentRefusedEvent(this, status);
        }

        private void NotifyPaymentDataMessageEvent(string message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDataMessageEvent() message=" + message);
            if (MessageReceivedEvent != null)
                MessageReceivedEvent(this, message);
        }

        /// <summary>
        /// Converts hundredths to currency units, so 1234 becomes 12.34. The log line shows the raw
        /// hundredths.
        /// </summary>
        private void NotifyMoneyInsertedEvent(uint amount)
        {
            decimal decAmount = amount;
            decAmount = decAmount / 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());
            if (MoneyInsertedEvent != null)
                MoneyInsertedEvent(this, decAmount);
        }

        private void NotifyPrintReceipt(string receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);
            if (PrintReceiptEvent != null)
                PrintReceiptEvent(this, receipt);
        }



        private string m_currentLanguage = "fr";

    }
}
