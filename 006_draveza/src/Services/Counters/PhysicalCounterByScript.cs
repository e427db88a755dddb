/*
 * Drives a hardware counter through an external script. Money from counted payment devices is
 * turned into whole counter steps of size AmountBase and handed to the script at DockerScriptPath,
 * together with the pin, script and queue paths. Insertions from devices that cannot refund are
 * pushed at once. Insertions from refundable devices wait in a session set, are reduced by
 * refunds, and are pushed when the status becomes Closed. Amounts already pushed are tracked per
 * type in memory, so fractional parts carry into later steps.
 */
using System;
using System.IO;
using System.Linq;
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
	public class PhysicalCounterByScript : ICounterDevice
	{
		private readonly int _pin;

		private readonly string _scriptPath;

		private readonly string _dockerPath;

		private readonly string _queuePath;

		private readonly decimal _amountBase;

		private bool _initialized;

		/// <summary>
		/// Pending amounts from refundable devices for the open session, kept at zero or above.
		/// </summary>
		private readonly TypedCounters _currentSessionCounters = new TypedCounters();

		/// <summary>
		/// Money already pushed per payment type since this instance was created; used only to
		/// carry fractions between pushes.
		/// </summary>
		private readonly TypedCounters _memoryCounters = new TypedCounters();

		private readonly IPaymentService _paymentService;

		private readonly AsyncLock _lock = new AsyncLock();

		private readonly ILogger<PhysicalCounterByScript> _logger;

		public bool CounterDisabled { get; init; }

		public CounterType CounterType { get; init; }

		public PhysicalCounterByScript(ILogger<PhysicalCounterByScript> logger, IPaymentService paymentService, ICounterDeviceConfigurationParser configurationParser)
		{
			CounterType = CounterType.Script;
			
			_scriptPath = configurationParser.Configuration.ScriptPath;
			_pin = configurationParser.Configuration.PinNb;
			_dockerPath = configurationParser.Configuration.DockerScriptPath;
			_queuePath = configurationParser.Configuration.QueuePath;
			// A zero AmountBase is treated as 1, so the divisions in AddAmountToCounter never
			// divide by zero.
			_amountBase =
				configurationParser.Configuration.AmountBase == 0
					? 1 : configurationParser.Configuration.AmountBase;
			CounterDisabled = configurationParser.Configuration.DisableCounterDevice;

			_paymentService = paymentService ?? throw new ArgumentNullException(nameof(paymentService));
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		}

		public async Task<bool> InitializeAsync()
		{
			using (await _lock.LockAsync())
			{
				if (!_initialized)
				{
					_paymentService.MoneyInsertedEvent -= OnMoneyInserted;
					_paymentService.MoneyInsertedEvent += OnMoneyInserted;

					_paymentService.StatusChangedEvent -= OnStatusChanged;
					_paymentService.StatusChangedEvent += OnStatusChanged;

					_paymentService.PaymentRefundEvent -= OnPaymentRefund;
					_paymentService.PaymentRefundEvent += OnPaymentRefund;

					// Handlers are subscribed even when a file is missing; the device then reports
					// itself unavailable, but the factory keeps it because nothing is thrown.
					if (File.Exists(_scriptPath) && File.Exists(_dockerPath) && File.Exists(_queuePath))
					{
						_logger.LogPhysicalCounterInitialized();
						_initialized = true;
					}
				}
			}
			
			return _initialized;
		}

		public async Task<bool> IsAvailable()
		{
			return await Task.FromResult(_initialized);
		}

		private async Task<bool> AddAmountToCounter(PaymentType type, decimal amount)
		{
			_logger.LogAddingAmountForType(amount, type);

			var previousAmount = _memoryCounters.GetAmount(type);
			// Counter steps for this amount, possibly fractional: with AmountBase 2, an amount of
			// 3 gives 1.5.
			var amountToAdd = amount / _amountBase;

			bool result;

			if (amountToAdd == 0)
			{
				result = true;

				_logger.LogAddAmountToAddIgnoringCounter();
			}
			else if(CounterDisabled)
			{
				result = true;

				_logger.LogCounterDeviceDisabled();
			}
			else
			{
				// The previous total is also passed in steps so its fraction can combine with this
				// one; _memoryCounters is updated whatever the script reports.
				result = await IncrementDeviceCounter(previousAmount / _amountBase, amountToAdd);

				var newCounterAmount = previousAmount + amount;

				_memoryCounters.SetAmount(type, newCounterAmount);
			}

			return result;
		}

		private async Task<bool> IncrementDeviceCounter(decimal previousAmount, decimal amountToAdd)
		{
			// Sends the whole steps of the new amount, plus one more when the two fractional parts
			// reach a full step. With AmountBase 2, a previous 3 and a new 3: 1.5 gives 1 step and
			// 0.5, the previous 1.5 leaves 0.5, and the fractions sum to 1. So 2 steps are sent,
			// bringing the total to 3 for 6 money units.
			var amountToIncrement = Math.Floor(amountToAdd);
			var decimalValue = amountToAdd - amountToIncrement;
			var previousAmountFloor = Math.Floor(previousAmount);
			var previousDecimalValue = previousAmount - previousAmountFloor;
			var rest = decimalValue + previousDecimalValue;
			var decimalToInt = Math.Floor(rest);

			amountToIncrement += decimalToInt;

			if (amountToIncrement == 0)
			{
				return true;
			}
			
			_logger.LogIncrementingCounterWith(amountToIncrement);

			_logger.LogAddingAmountToCounter(amountToIncrement);

			var result = await ExecuteDockerScript(amountToIncrement, _pin, _scriptPath, _queuePath, _dockerPath);

			return result;
		}

		private async void OnMoneyInserted(PaymentType paymentType, string deviceId, decimal amount)
		{
			try
			{
				_logger.LogPhysicalCounterMoneyInserted(amount, paymentType, deviceId);
				var device = _paymentService.PaymentDevicePlugins.FirstOrDefault(p => p.GetPaymentType().Equals(paymentType) && p.GetId() == deviceId);
				
				if (_paymentService.CounterDisabledForOneSession)
				{
					_logger.LogCounterDisabledSoNothingCounted();
				}
				else if (device?.IsCounted ?? false)
				{
					// Refundable devices are buffered until Closed, so a refund can lower the
					// amount before anything reaches the hardware counter.
					if (device?.CanRefund ?? false)
					{
						_currentSessionCounters.SetAmount(paymentType, _currentSessionCounters.GetAmount(paymentType) + amount);
					}
					else
					{
						await AddAmountToCounter(paymentType, amount);
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogGenericError("Physical OnMoneyInserted error : ", e);
			}
		}
		
		private async void OnStatusChanged(PaymentStatus status)
		{
			try
			{
				if (PaymentStatus.Closed.Equals(status))
				{
					_logger.LogPhysicalCounterClosedStatus(_memoryCounters.TotalAmount);

					foreach (var counter in _currentSessionCounters.Counters)
					{
						if (counter.Amount == 0)
						{
							continue;
						}
						
						await AddAmountToCounter(counter.Type, counter.Amount);
						
						// Reset after the push so a later Closed event does not send the same
						// amount again; the entry itself stays in the list.
						counter.Amount = 0;
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogGenericError("Physical OnMoneyInserted error : ", e);
			}
		}
		
		private void OnPaymentRefund(PaymentType paymentType, string deviceId, decimal amount)
		{
			try
			{
				var device = _paymentService.PaymentDevicePlugins.Find(p=> p.GetPaymentType().Equals(paymentType) && p.GetId() == deviceId);

				if (device?.CanRefund ?? false)
				{
					if(device?.IsCounted ?? false)
					{
						// Clamped at zero, so a refund larger than the pending amount just empties
						// it.
						_currentSessionCounters.SetAmount(paymentType, Math.Max(_currentSessionCounters.GetAmount(paymentType) - amount, 0));
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogGenericError("Physical OnMoneyInserted error : ", e);
			}
		}

		private async Task<bool> ExecuteDockerScript(decimal amountToAdd, int pinNb, string pathToScript, string pathToQueue, string dockerScriptPath)
		{
			bool result = false;

			try
			{
				// Only the script launch runs under the lock, so pushes from overlapping handlers
				// reach the script one at a time.
				using (await _lock.LockAsync())
				{
					_logger.LogAddingAmountToCounterDeviceWithScript(amountToAdd, pinNb, dockerScriptPath, pathToQueue, pathToScript);
					// Arguments are space separated in the order: step count, pin, script path,
					// queue path. Exceptions from the launch are logged and reported as false.
					var param = $"{amountToAdd} {pinNb} {pathToScript} {pathToQueue}";
					result = await FileUtils.LaunchScript(dockerScriptPath, param);
				}
			}
			catch (Exception e)
			{
				_logger.LogGenericError("Error in ExecuteDockerScript", e);
			}

			return result;
		}
	}
}
