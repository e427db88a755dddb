/*
 * Keeps a software-only running total of money per payment type, saved as encrypted JSON in the
 * file named by the counter configuration. It reacts to the payment service's insertion, status
 * and refund events. Bill and coin insertions are added to the saved counters and written at once.
 * Other payment types build up in a session set, which is folded into the saved counters and
 * written when the status becomes Closed. Reads report saved plus pending amounts. Handlers are
 * subscribed only by InitializeAsync, which is also the only place the file is loaded.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

using draveza.service.payment.configuration.CounterDevice;
using draveza.service.payment.device;
using draveza.service.payment.Infrastructure.Logging;
using draveza.toolkit.Utils;

using Microsoft.Extensions.Logging;

using NeoSmart.AsyncLock;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Services.Counters
{
    public class DigitalCounter : IPersistentCounter
    {
        private readonly ILogger<DigitalCounter> _logger;
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// Serializes initialization, SetCounterAmountAsync and the three handlers so counter
        /// updates and file writes never interleave; SaveCounterValueToFileAsync runs while the
        /// caller holds it and does not take it again.
        /// </summary>
        private readonly AsyncLock _lock = new AsyncLock();
        private readonly ICounterDeviceConfigurationParser _configurationParser;
        
        private bool _initialized;

        public bool CounterDisabled { get; init;}

        public CounterType CounterType { get; init; }

        /// <summary>
        /// Totals already saved to the counter file; replaced wholesale by the file contents on
        /// initialization.
        /// </summary>
        private TypedCounters Counters { get; set; } = new TypedCounters();

        /// <summary>
        /// Pending amounts for payment types other than bill and coin in the open session; they
        /// reach the file only after being folded into Counters on Closed.
        /// </summary>
        private TypedCounters CurrentSessionCounters { get; } = new TypedCounters();

        public DigitalCounter(ILogger<DigitalCounter> logger, IPaymentService paymentService, ICounterDeviceConfigurationParser configurationParser)
        {
            CounterType = CounterType.Numerical;
            CounterDisabled = false;
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            _paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
            _configurationParser = configurationParser;
        }

        public async Task<bool> InitializeAsync()
        {
            using (await _lock.LockAsync())
            {
                // Once initialized, later calls just return true without reloading the file or
                // resubscribing.
                if (!_initialized)
                {
                    Counters = GetCounterValueFromFile();

                    // Removing each handler before adding it keeps a single subscription per
                    // handler even if this block ran again.
                    _paymentService.MoneyInsertedEvent -= OnMoneyInserted;
                    _paymentService.MoneyInsertedEvent += OnMoneyInserted;

                    _paymentService.StatusChangedEvent -= OnStatusChanged;
                    _paymentService.StatusChangedEvent += OnStatusChanged;

                    _paymentService.PaymentRefundEvent -= OnPaymentRefund;
                    _paymentService.PaymentRefundEvent += OnPaymentRefund;

                    _initialized = true;

                    _logger.LogDigitalCounterInitialized();
                }
            }

            return _initialized;
        }

        public async Task<decimal> GetCounterAmountAsync(PaymentType paymentType)
        {
            // Includes the unsaved session amount, e.g. 20 saved plus 5 pending for a type reports
            // 25.
            return await Task.FromResult(Counters.GetAmount(paymentType) + CurrentSessionCounters.GetAmount(paymentType));
        }
        
        public async Task<decimal> GetCounterTotalAmountAsync()
        {
            return await Task.FromResult(Counters.TotalAmount + CurrentSessionCounters.TotalAmount);
        }

        public async Task<bool> IsAvailable()
        {
            return await Task.FromResult(_initialized);
        }

        public async Task<bool> SetCounterAmountAsync(PaymentType paymentType, decimal amount)
        {
            using (await _lock.LockAsync())
            {
                // Overwrites the saved value and drops the pending amount for that type, so later
                // reads report exactly the new value, then persists it.
                Counters.SetAmount(paymentType, amount);

                CurrentSessionCounters.SetAmount(paymentType, 0);

                await SaveCounterValueToFileAsync();
            }
            
            return true;
        }

        private async void OnMoneyInserted(PaymentType paymentType, string deviceId, decimal amount)
        {
            try
            {
                using (await _lock.LockAsync())
                {
                    _logger.LogDigitalCounterMoneyInserted(amount, paymentType, deviceId);

                    // Matches the plugin by both payment type and id; no match gives null, which
                    // the null-conditional below treats as not counted.
                    var device = _paymentService.PaymentDevicePlugins.Find(p => p.GetPaymentType().Equals(paymentType) && p.GetId() == deviceId);

                    // Insertions from an unknown device or a device that is not counted are
                    // ignored, and so is all of a session whose counting is disabled.
                    if (_paymentService.CounterDisabledForOneSession)
                    {
                        _logger.LogCounterDisabledSoNothingCounted();
                    }
                    else if (device?.IsCounted ?? false)
                    {
                        // Bills and coins are committed and saved at once, e.g. 10 saved plus an
                        // inserted 2 stores 12.
                        if (PaymentType.Bill.Equals(paymentType) || PaymentType.Coin.Equals(paymentType))
                        {
                            Counters.SetAmount(paymentType, Counters.GetAmount(paymentType) + amount);

                            _logger.LogDigitalCounterSetCoin(amount, Counters.TotalAmount);

                            await SaveCounterValueToFileAsync();
                        }
                        else
                        {
                            // Other types stay pending, so a refund before the session closes can
                            // still reduce them.
                            CurrentSessionCounters.SetAmount(paymentType, CurrentSessionCounters.GetAmount(paymentType) + amount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("DigitalCounter OnMoneyInserted error :", e);
            }
        }
        
        private async void OnStatusChanged(PaymentStatus status)
        {
            try
            {
                using (await _lock.LockAsync())
                {
                    // Only the Closed status matters; other statuses leave the counters untouched.
                    if (PaymentStatus.Closed.Equals(status))
                    {
                        // Each pending amount is added to the saved value of the same type, e.g.
                        // saved 30 and pending 8 gives 38; the session list is then emptied so the
                        // amount is not added twice.
                        foreach (var sessionCounter in CurrentSessionCounters.Counters)
                        {
                            Counters.SetAmount(sessionCounter.Type, Counters.GetAmount(sessionCounter.Type) + sessionCounter.Amount);
                        }

                        CurrentSessionCounters.Counters.Clear();

                        _logger.LogDigitalCounterClosedStatus(Counters.TotalAmount);

                        await SaveCounterValueToFileAsync();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("DigitalCounter OnStatusChanged error :", e);
            }
        }

        private async void OnPaymentRefund(PaymentType paymentType, string deviceId, decimal amount)
        {
            try
            {
                using (await _lock.LockAsync())
                {
                    // Bill and coin refunds are ignored here because those amounts were committed
                    // on insertion.
                    if(!PaymentType.Bill.Equals(paymentType) && !PaymentType.Coin.Equals(paymentType))
                    {
                        var device = _paymentService.PaymentDevicePlugins.Find(p => p.GetPaymentType().Equals(paymentType) && p.GetId() == deviceId);

                        if((device?.IsCounted ?? false) && !_paymentService.CounterDisabledForOneSession)
                        {
                            // The subtraction has no lower bound; whatever remains, negative or
                            // not, is added to the saved total on Closed.
                            CurrentSessionCounters.SetAmount(paymentType, CurrentSessionCounters.GetAmount(paymentType) - amount);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogGenericError("DigitalCounter OnPaymentRefund error :", e);
            }
        }
        
        private TypedCounters GetCounterValueFromFile()
        {
            var counter = new TypedCounters();
            var path = _configurationParser.Configuration.CounterFilePath;

            Directory.CreateDirectory(Path.GetDirectoryName(_configurationParser.Configuration.CounterFilePath));
            
            if (!File.Exists(path))
            {
                // A missing file is created empty and the counters start at zero; an existing
                // empty file also yields zero.
                File.Create(path).Dispose();
            }
            else
            {
                var encryptedText = File.ReadAllText(path);

                if (!string.IsNullOrEmpty(encryptedText))
                {
                    // The file holds encrypted text, which is decrypted with the shared Encryption
                    // helper before JSON deserialization.
                    counter = JsonSerializer.Deserialize<TypedCounters>(Encryption.Decrypt(encryptedText));
                }
            }
            
            _logger.LogDigitalCounterValueFromFile(counter.TotalAmount);
            
            return counter;
        }

        private async Task SaveCounterValueToFileAsync()
        {
            // Only the saved Counters are written; pending session amounts are never persisted.
            var serialized = JsonSerializer.Serialize(Counters);
            var encryptedText = Encryption.Encrypt(serialized);
            var path = _configurationParser.Configuration.CounterFilePath;

            await File.WriteAllTextAsync(path, encryptedText);
            
            _logger.LogStoringEncryptedCounterValue(encryptedText);
        }
    }
}
