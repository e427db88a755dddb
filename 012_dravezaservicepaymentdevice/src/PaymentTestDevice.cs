/*
 * Simulates a payment device, exported through MEF as an IPaymentDevice, that settles each session
 * after a configurable delay. Opening or resuming stores the requested amount, sets Status and
 * starts InsertMoney as a background task. That task may reload the JSON configuration, sleeps,
 * then either raises MoneyInsertedEvent with the full session amount or switches to Error and
 * raises PaymentRefusedEvent. Close and suspend only change Status, which the pending task checks
 * after its delay.
 */
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using draveza.toolkit;
using Microsoft.Extensions.Logging;
using NLog;

namespace draveza.service.payment.device
{

    [Export(typeof(IPaymentDevice))]
    public class PaymentTestDevice : IPaymentDevice
    {
        /// <summary>
        /// Resolved inside the project's payment service configuration folder, both in
        /// InitializeAsync and in UpdateFromConfiguration.
        /// </summary>
        private static readonly string CONFIG_FILE_NAME = "payment-device-test.json";
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IProjectInformations _projectInformation = ProjectInformations.Instance;
        private PaymentDeviceStatus _status;
        public bool CanSessionBeClosed { get; set; } = true;
        public bool CanRefund { get; set; }

        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;

        private TestDeviceConfigurationParser _configuration;

        public TestDeviceConfigurationParser Configuration
        {
            get
            {
                // Built lazily on first access with its own console logger at Trace level; the
                // setter lets a caller inject a parser instead.
                if (_configuration == null)
                {
                    using var loggerFactory = LoggerFactory.Create(loggingBuilder =>
                        loggingBuilder
                            .SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace)
                            .AddConsole());
                    var vendingConfigurationLogger = loggerFactory.CreateLogger<TestDeviceConfigurationParser>();
                    _configuration = new TestDeviceConfigurationParser(vendingConfigurationLogger);
                }

                return _configuration;
            }
            set => _configuration = value;
        }

        private decimal SessionAmount { get; set; }
        public bool IsCounted { get; set; }
        private decimal InsertedAmount { get; set; }

        /// <summary>
        /// Every assignment, even of an unchanged value, raises StatusChangedEvent, so listeners
        /// see each transition, including Error set by InsertMoney.
        /// </summary>
        private PaymentDeviceStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                StatusChangedEvent?.Invoke(this, Status);
            }
        }


        public Task<bool> IsAvailable() => Task.FromResult(true);

        public async Task<bool> InitializeAsync()
        {
            Status = PaymentDeviceStatus.Closed;
            // A failed open is only logged: initialization still returns true and the getters fall
            // back to their defaults.
            if (!Configuration.Open(_projectInformation.GetServiceConfigurationFile("payment", CONFIG_FILE_NAME)))
                _logger.Warn("Cannot open config file : {ConfigFile}", CONFIG_FILE_NAME);
            return await Task.FromResult(true);
        }

        public async Task<bool> TerminateAsync() => await Task.FromResult(true);

        public async Task<bool> OpenAsync(decimal amount)
        {
            SessionAmount = amount;
            Status = PaymentDeviceStatus.Opened;
            // Not awaited, so OpenAsync returns at once while the insert runs on the thread pool.
            Task.Run(InsertMoney);
            return await Task.FromResult(true);
        }

        public async Task<bool> CloseAsync()
        {
            SessionAmount = 0.0M;
            Status = PaymentDeviceStatus.Closed;
            return await Task.FromResult(true);
        }

        public async Task<bool> SuspendAsync()
        {
            Status = PaymentDeviceStatus.Suspended;
            return await Task.FromResult(true);
        }

        public async Task<bool> ResumeAsync(decimal newAmount)
        {
            SessionAmount = newAmount;
            Status = PaymentDeviceStatus.Opened;

            // Each resume starts a fresh insert that reports the new amount.
            Task.Run(InsertMoney);

            return await Task.FromResult(true);
        }

        public async Task<bool> RefundAsync(decimal newAmount)
        {
            // Only overwrites the amount reported by GetInsertedAmount; no event is raised.
            InsertedAmount = newAmount;
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Falls back to Coin when no configuration has been loaded.
        /// </summary>
        public PaymentType GetPaymentType() => Configuration.Configuration?.TypeToReturn ?? PaymentType.Coin;

        public decimal GetInsertedAmount() => InsertedAmount;


        public string GetId() => "Test";

        public PaymentDeviceStatus GetStatus() => Status;

        public bool IsStandalone() => true;

        public bool IsInternetNeeded() => Configuration.Configuration?.InternetNeeded ?? false;

        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            minAmount = 0.0M;
            // int.MaxValue converts implicitly to decimal, giving an upper bound of 2147483647.
            maxAmount = int.MaxValue;
        }

        public void SetLanguage(string language) { }

        public void SendInfo(string info)
        {
        }

        public ReceiptTicketMode GetReceiptTicketMode() => ReceiptTicketMode.Mandatory;

        private void InsertMoney()
        {
            // These defaults, 3000 ms and success, apply only when no configuration is loaded.
            var timeToInsert = 3000;
            var result = true;
            UpdateFromConfiguration();
            if (Configuration?.Configuration is not null)
            {
                timeToInsert = Configuration.Configuration.TimeMsToInsert;
                result = Configuration.Configuration.Result;
            }

            // The whole session amount counts as inserted before the delay starts, e.g.
            // OpenAsync(5.50M) makes GetInsertedAmount return 5.50 during the wait.
            InsertedAmount = SessionAmount;

            // Blocks the pool thread for the whole delay; the status check below is the only thing
            // that sees a close or suspend.
            System.Threading.Thread.Sleep(timeToInsert);
            _logger.Debug(
                "Test device trying to insert {Amount}/{SessionAmount} in {Time}ms with result {Result}. Current status : {Status}",
                InsertedAmount, SessionAmount, timeToInsert, result, Status);
            // A close or suspend during the delay changes Status away from Opened, so that
            // insertion ends without raising any event.
            if (Status != PaymentDeviceStatus.Opened) return;

            if (result)
            {
                MoneyInsertedEvent?.Invoke(this, InsertedAmount);
            }
            else
            {
                // Status is set before the refusal event, so handlers already observe Error.
                Status = PaymentDeviceStatus.Error;
                PaymentRefusedEvent?.Invoke(this, 11);
            }
        }

        private void UpdateFromConfiguration()
        {
            // Reloads only when a configuration is already present and its UpdateFromConfigFile
            // flag is set, so edits to the file apply before each insert.
            if (Configuration.Configuration is null || !Configuration.Configuration.UpdateFromConfigFile) return;

            if (!Configuration.Open(_projectInformation.GetServiceConfigurationFile("payment", CONFIG_FILE_NAME)))
            {
                _logger.Warn("Cannot open config file : {ConfigFile}", CONFIG_FILE_NAME);
                return;
            }

            // Only these three flags are copied onto the device; TypeToReturn and InternetNeeded
            // are read from the configuration on every call instead.
            IsCounted = Configuration.Configuration.IsCounted;
            CanRefund = Configuration.Configuration.CanRefund;
            CanSessionBeClosed = Configuration.Configuration.CanBeClosed;
        }
    }
}
