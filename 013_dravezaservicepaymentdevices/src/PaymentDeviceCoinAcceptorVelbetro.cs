/*
 * Drives a coin acceptor, reached through IVelbetroClient, as a payment device with the states
 * Closed, Opened, Suspended and Error. InitializeAsync must succeed first: it loads the JSON
 * config, points the shared LogFile at the configured folder and level, purges old logs and checks
 * that the service is alive. OpenAsync enables the acceptor and subscribes OnCoinInserted. Each
 * coin adds its configured channel value to the inserted total, and once the awaited amount is
 * reached SuspendAsync disables the acceptor. ResumeAsync reopens with a higher target and keeps
 * the total, while CloseAsync disables the acceptor if needed and resets both amounts.
 */
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using draveza.model;
using draveza.service.payment.device;
using draveza.service.client;

namespace draveza.service.payment.devices
{
#pragma warning disable CA1709
    /// <summary>
    /// Exported through MEF. The host must supply a "ServiceProvider" export with IVelbetroClient
    /// registered, or construction throws.
    /// </summary>
    [Export(typeof(IPaymentDevice))]
    public class PaymentDeviceCoinAcceptorVelbetro : IPaymentDevice
    {

        [ImportingConstructor]
        public PaymentDeviceCoinAcceptorVelbetro([Import("ServiceProvider", AllowDefault = false)] IServiceProvider provider)
        {
            // GetRequiredService throws InvalidOperationException when IVelbetroClient is not
            // registered.
            _velbetroClient = provider.GetRequiredService<IVelbetroClient>();
        }

        private Param? _param;
        PaymentDeviceStatus _currentStatus = PaymentDeviceStatus.Closed;
        /// <summary>
        /// Held in currency units, accumulated from each counted coin.
        /// </summary>
        decimal _insertedAmount;
        /// <summary>
        /// Held in cents: awaiting 2.50 stores 250.
        /// </summary>
        decimal _waitedAmount;
        bool _initialized;
        /// <summary>
        /// Set before the acceptor is disabled, so a coin arriving meanwhile is counted without
        /// triggering another SuspendAsync. It is cleared on open and on resume.
        /// </summary>
        bool _goToSuspendedOrClosed;
        private readonly IVelbetroClient _velbetroClient;
        #region interface IPaymentDevice

        #region event
        public event MoneyInsertedHandler? MoneyInsertedEvent;

        public event MessageReceivedHandler? MessageReceivedEvent;

        public event StatusChangedHandler? StatusChangedEvent;

        public event PaymentRefusedHandler? PaymentRefusedEvent;

        public event PrintReceiptHandler? PrintReceiptEvent;
        #endregion

        #region propriety and constant
        public bool CanRefund { get => false; }
        public bool IsCounted { get => true; }
        public bool CanSessionBeClosed { get => true; }

        private const String m_ConfigFileName = "payment-device-coinacceptor-velbetro.json";
        private const String ModuleName = "CoinAcceptorPaymentDevice";
        private const String m_ModuleID = "CoinAcceptorVelbetro";
        private const PaymentType m_ModuleType = PaymentType.Coin;
        private const bool m_ModuleStandalone = false;
        private const bool m_ModuleInternetNeeded = false;
        #endregion

        #region public method

        public async Task<bool> CloseAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"CloseAsync() currentStatus={_currentStatus}");

            bool result = true;

            // From Opened, the acceptor is disabled and unsubscribed. Suspended was already
            // disabled by SuspendAsync, and Error follows a failed enable, so both only reset.
            // Closed falls to the default branch, which only logs and still returns true.
            switch (_currentStatus)
            {
                case PaymentDeviceStatus.Opened:
                    _goToSuspendedOrClosed = true;
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"CloseAsync() Inhibating device");
                    try
                    {
                        // ActivateDevice already catches client exceptions and returns false, so
                        // result reports whether disabling succeeded. The device is closed either
                        // way.
                        result = await ActivateDevice(false);
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"CloseAsync() Device inhibated = {result}");
                    }
                    catch (Exception ex)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"CloseAsync() Can't desactivate device exeption : {ex}");
                    }

                    _velbetroClient.OnCoinInsertionEvent -= OnCoinInserted;
                    // Each branch that closes resets both amounts, so GetInsertedAmount returns 0
                    // afterwards.
                    _waitedAmount = 0.0M;
                    _insertedAmount = 0.0M;
                    _currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(_currentStatus);
                    break;

                case PaymentDeviceStatus.Suspended:
                    _waitedAmount = 0.0M;
                    _insertedAmount = 0.0M;
                    _currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(_currentStatus);
                    break;

                case PaymentDeviceStatus.Error:
                    _waitedAmount = 0.0M;
                    _insertedAmount = 0.0M;
                    _currentStatus = PaymentDeviceStatus.Closed;
                    NotifyStatusChangedEvent(_currentStatus);
                    break;

                default:
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"closeAsync() ERROR Unknown status={_currentStatus}");
                    break;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"CloseAsync() Current status={_currentStatus}");
            return result;
        }

        public string GetId()
        {
            return m_ModuleID;
        }

        public decimal GetInsertedAmount()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, $"GetInsertedAmount() returned {_insertedAmount}");
            return _insertedAmount;
        }

        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // Until initialization succeeds, both bounds are 0.
            if (!_initialized || _param == null)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "GetMinMaxAmount() not initialized");
                minAmount = 0M;
                maxAmount = 0M;
                return;

            }
            // Config values are cents: MinAmount 250 becomes 2.50.
            minAmount = (decimal)_param.global.MinAmount;
            minAmount = minAmount / 100;
            maxAmount = (decimal)_param.global.MaxAmount;
            maxAmount = maxAmount / 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"GetMinMaxAmount() returned min={minAmount} max={maxAmount}");
        }

        public PaymentType GetPaymentType()
        {
            return PaymentType.Coin;
        }

        public ReceiptTicketMode GetReceiptTicketMode()
        {
            return ReceiptTicketMode.Optional;
        }

        public PaymentDeviceStatus GetStatus()
        {
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, $"GetStatus() returned {_currentStatus}");
            return _currentStatus;
        }

        public async Task<bool> InitializeAsync()
        {
            if (_initialized)
            {
                return true;
            }

            // Read config parameters
            if (!ReadParams())
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Can't read configuration file");
                _initialized = false;
                return _initialized;
            }

            // keep log n days
            LogFile.PurgeLogs(DateTime.Now.AddDays(-_param.global.LogKeepDays));



            // check velbetro service alive
            bool connected = false;
            try
            {
                // Any exception counts as not connected. _initialized then stays false, so a later
                // call repeats config loading, purging and this check.
                connected = await _velbetroClient.IsAlive();
            }
            catch (Exception)
            {
                LogFile.WriteLine(LogFile.eLogLevel.FATAL, ModuleName, "error when trying to connect to velbetro service");
            }

            if (!connected)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Can't connect to velbetro service");
                return false;
            }

            System.Console.WriteLine("Log file set to" + LogFile.LogFilePath + " level is " + LogFile.LogLevel.ToString());

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, System.Reflection.Assembly.GetExecutingAssembly().GetName()?.ToString() + " Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());

            _initialized = true;
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, $"InitializeAsync() DONE result = {_initialized}");
            return _initialized;
        }

        public async Task<bool> IsAvailable()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "IsAvailable()");
            bool connected = false;

            try
            {
                // An exception is logged and reported as unavailable.
                connected = await _velbetroClient.IsAvailable();
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"IsAvailable() - Connected = {connected}");
            }
            catch (Exception)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"IsAvailable() - can't check connection = {connected}");
            }
            return connected;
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
        /// Allowed from Closed, Suspended or Error once the device is initialized; an open while
        /// already Opened is refused.
        /// </summary>
        public async Task<bool> OpenAsync(decimal amount)
        {
            bool proceed = true;

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"OpenAsync Amount={amount}");

            if (!_initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"OpenAsync() ERROR payment device not initialized");
                proceed = false;
            }

            if (proceed && _currentStatus == PaymentDeviceStatus.Opened)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"OpenAsync() ERROR already opened");
                proceed = false;
            }

            if (!proceed)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"OpenAsync() ERROR Can't open device - bad initial conditions");
                return false;
            }

            // Unlike in InitializeAsync, an exception from IsAlive here is not caught and reaches
            // the caller.
            bool connected = await _velbetroClient.IsAlive();

            if (!connected)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"OpenAsync() ERROR Can't connect device");
                return false;
            }


            // Cleared before enabling, so the coin that reaches the target can trigger the
            // suspend.
            _goToSuspendedOrClosed = false;
            bool result = await ActivateDevice(true);
            if (result == true)
            {
                // _insertedAmount is not reset here, so after a suspend the earlier coins still
                // count toward the new target.
                _waitedAmount = amount * 100.0M;
                _currentStatus = PaymentDeviceStatus.Opened;

                // Removing the handler first keeps exactly one subscription when reopening.
                // Removing a handler that is not attached does nothing.
                _velbetroClient.OnCoinInsertionEvent -= OnCoinInserted;
                _velbetroClient.OnCoinInsertionEvent += OnCoinInserted;

                NotifyStatusChangedEvent(_currentStatus);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"OpenAsync() ERROR Can't activate device");
                // Error lets CloseAsync reset the device without trying to disable it.
                _currentStatus = PaymentDeviceStatus.Error;
                NotifyStatusChangedEvent(_currentStatus);
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"OpenAsync() activation result = {result}");
            return result;
        }

        /// <summary>
        /// Succeeds only when the device is initialized, Suspended, and amount is 0 or less. Any
        /// positive amount is refused.
        /// </summary>
        public Task<bool> RefundAsync(decimal amount)
        {
            bool proceed = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"RefundAsync Amount={amount}");

            if (!_initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"RefundAsync() ERROR payment device not initialized");
                proceed = false;
            }

            if (proceed && _currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"RefundAsync() ERROR we should be suspended");
                proceed = false;
            }

            if (proceed && amount > 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"RefundAsync() ERROR coin acceptor can't refund");
                proceed = false;
            }

            if (proceed)
            {
                return Task.FromResult(true);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"RefundAsync() ERROR failed");
                return Task.FromResult(false);
            }

        }

        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            bool proceed = true;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"ResumeAsync Amount={newAmount}");

            if (!_initialized)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"ResumeAsync() ERROR payment device not initialized");
                proceed = false;

            }

            if (proceed && _currentStatus != PaymentDeviceStatus.Suspended)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"RefundAsync() ERROR we should be suspended");
                proceed = false;
            }

            // Both sides are in currency units. Example: with 2.00 inserted, newAmount 3.00 passes
            // and leaves 1.00 to insert, while newAmount 2.00 is refused.
            if (proceed && newAmount <= _insertedAmount)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"ResumeAsync() ERROR new amount should be superior to previously cashed one ; newAmount :{newAmount}  ,_insertedAmount : {_insertedAmount} ");
                proceed = false;
            }


            if (proceed)
            {
                // OpenAsync sets the same value again. The Suspended check above ensures its state
                // checks pass, leaving only the IsAlive and enable steps that can fail.
                _waitedAmount = newAmount * 100.0M;
                _goToSuspendedOrClosed = false;


                return await OpenAsync(newAmount);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, $"ResumeAsync() ERROR failed");
                return await Task.FromResult(false);
            }
        }


        public void SendInfo(string info)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"SendInfo() info={info}");
        }

        public void SetLanguage(string language)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"SetLanguage() set to {language}");
        }

        /// <summary>
        /// Runs from any state and always returns true; the result of disabling is not checked. The
        /// flag is set first so coins reported while disabling do not re-enter here.
        /// </summary>
        public async Task<bool> SuspendAsync()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "suspendAsync()");

            _goToSuspendedOrClosed = true;

            await ActivateDevice(false);

            _velbetroClient.OnCoinInsertionEvent -= OnCoinInserted;

            _currentStatus = PaymentDeviceStatus.Suspended;
            NotifyStatusChangedEvent(_currentStatus);

            return true;
        }

        public Task<bool> TerminateAsync()
        {
            // Always throws, so this device cannot be terminated through the interface.
            throw new System.NotSupportedException();
        }
        #endregion

        #endregion

        #region private method

        /// <summary>
        /// LogFile is switched to the configured folder, level and a fixed base name before
        /// CheckParams, so CheckParams' notices land in this device's log. Any exception, such as a
        /// missing file, invalid JSON or an absent section, makes it return false.
        /// </summary>
        bool ReadParams()
        {
            try
            {
                String configFilePath = toolkit.ProjectInformations.Instance.GetServiceConfigurationFile("payment", m_ConfigFileName);

                _param = Param.LoadParam(configFilePath);

                LogFile.LogLevel = _param.global.LogLevel;
                LogFile.LogFilePath = _param.global.LogFilePath;
                LogFile.LogFileName = "payment-device-coinacceptor-velbetro";

                _param.CheckParams();
                return true;

            }
            catch (Exception except)
            {
                System.Console.WriteLine("Failed to load configuration with exception " + except.ToString());
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadParams() ERROR failed with exception " + except.ToString());
            }

            return false;
        }

        /// <summary>
        /// The client raising the event does not wait for the awaited SuspendAsync to finish. Coins
        /// reported while the device is not Opened are logged but not counted.
        /// </summary>
        async void OnCoinInserted(int channel)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"OnCoinInserted channel={channel}");

            if (_currentStatus == PaymentDeviceStatus.Opened)
            {
                // Channels are 1-based: channel 3 reads ChannelValue[2]. After CheckParams the
                // table has 16 entries, so channels 1 to 16 are valid.
                UInt32 toAdd = _param!.coinAcceptor.ChannelValue[channel - 1];
                _insertedAmount += (decimal)toAdd / 100;
                NotifyMoneyInsertedEvent(toAdd);
                // Example: with a target of 200 cents and 1.50 inserted, a 100-cent coin makes
                // 2.50. Since 250 >= 200, the device suspends, and the overpaid 0.50 stays in the
                // total.
                if (!_goToSuspendedOrClosed && _insertedAmount * 100 >= _waitedAmount)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "M_device_MoneyInserted enough money inserted, inhibit");
                    await SuspendAsync();
                }
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "M_device_MoneyInserted WARNING we are not in expected opened state. Current is " + _currentStatus.ToString() + " - no treatment");
            }
        }

        void NotifyStatusChangedEvent(PaymentDeviceStatus newStatus)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"NotifyStatusChangedEvent() new status={newStatus}");
            StatusChangedEvent?.Invoke(this, newStatus);
        }

        void NotifyPaymentRefusedEvent(int status)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, $"NotifyPaymentRefusedEvent() status={status}");
            PaymentRefusedEvent?.Invoke(this, status);
        }

        void NotifyPaymentDataMessageEvent(String message)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyPaymentDataMessageEvent() message=" + message);
            MessageReceivedEvent?.Invoke(this, message);
        }

        /// <summary>
        /// Receivers get currency units: 200 cents is reported as 2.00.
        /// </summary>
        void NotifyMoneyInsertedEvent(UInt32 amount)
        {
            decimal toAdd = (decimal)amount;
            toAdd /= 100;
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "NotifyMoneyInsertedEvent() amount=" + amount.ToString());
            MoneyInsertedEvent?.Invoke(this, toAdd);
        }

        void NotifyPrintReceipt(String receipt)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "PrintReceiptEvent() receipt=" + receipt);
            PrintReceiptEvent?.Invoke(this, receipt);
        }

        /// <summary>
        /// Uses the board type from the config, so _param must already be loaded. Any client
        /// exception yields false.
        /// </summary>
        private async Task<bool> ActivateDevice(bool on)
        {
            bool result = false;
            try
            {
                result = await _velbetroClient.ActivateCoinAcceptor(_param.coinAcceptor.PrimaryBoard, on);
            }
            catch (Exception)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "error in  ActivateDevice");
            }

            return result;
        }
        #endregion
    }
}
