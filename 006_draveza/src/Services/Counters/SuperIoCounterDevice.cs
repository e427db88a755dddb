/*
 * Feeds a cash counter through ISuperIoClient with the same scheme as the script-driven counter.
 * Counted insertions become whole steps of size AmountBase. Refundable devices are buffered per
 * session until the Closed status, and fractions carry between pushes through per-type totals kept
 * in memory. Handlers are subscribed even when the client reports it is unreachable, and
 * availability is asked of the client on each call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using draveza.service.client;
using draveza.service.payment.configuration.CounterDevice;
using draveza.service.payment.device;
using draveza.service.payment.Infrastructure.Logging;
using draveza.services.client;

using Microsoft.Extensions.Logging;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Services.Counters
{
    public class SuperIoCounterDevice : ICounterDevice
    {
	    private readonly ISuperIoClient _superIoClient;
	    private readonly ILogger<SuperIoCounterDevice> _logger;
	    private readonly ICounterDeviceConfigurationParser _configurationParser;
	    
	    private readonly IPaymentService _paymentService;
	    private readonly decimal _amountBase;

	    public bool CounterDisabled { get; init; }

	    private readonly TypedCounters _currentSessionCounters = new TypedCounters();

	    private readonly TypedCounters _memoryCounters = new TypedCounters();

	    public CounterType CounterType { get; init;} = CounterType.SuperIo;

	    public SuperIoCounterDevice(ILogger<SuperIoCounterDevice> logger, ICounterDeviceConfigurationParser configurationParser, IPaymentService paymentService, ISuperIoClient superIoClient)
	    {
		    _superIoClient = superIoClient;
		    _logger = logger;
		    _configurationParser = configurationParser;
		    _paymentService = paymentService;

		    // A zero AmountBase becomes 1, keeping the step divisions defined.
		    _amountBase =
			    _configurationParser.Configuration.AmountBase == 0
				    ? 1 : _configurationParser.Configuration.AmountBase;
		    
		    CounterDisabled = _configurationParser.Configuration.DisableCounterDevice;
	    }
	    
	    public async Task<bool> InitializeAsync()
	    {
		    _logger.LogVelbetroCounterInitialization();

		    try
		    {
			    // A false reply is only logged: handlers are still subscribed and false is
			    // returned, which the factory does not treat as a failure. An exception skips
			    // subscription entirely.
			    var result = await _superIoClient.IsAvailable();

			    if (!result)
			    {
				    _logger.LogCannotConnectVelbetroService();
			    }

				_paymentService.MoneyInsertedEvent -= OnMoneyInserted;
				_paymentService.MoneyInsertedEvent += OnMoneyInserted;

				_paymentService.StatusChangedEvent -= OnStatusChanged;
				_paymentService.StatusChangedEvent += OnStatusChanged;
				
				_paymentService.PaymentRefundEvent -= OnPaymentRefund;
				_paymentService.PaymentRefundEvent += OnPaymentRefund;
				
			    return result;
		    }
		    catch
		    {
			    return false;
		    }
	    }

	    public async Task<bool> IsAvailable()
	    {
		    var result = true;
		    // A disabled counter reports available without contacting the client.
		    if (!CounterDisabled)
		    {
			    result = await _superIoClient.IsAvailable();
		    }

		    return result;
	    }

	    private async Task<bool> AddAmountToCounter(PaymentType type, decimal amount)
	    {
		    _logger.LogAddingAmountForType(amount, type);

		    var previousAmount = _memoryCounters.GetAmount(type);
		    // Steps for this amount; for example, AmountBase 5 and an amount of 12 gives 2.4.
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
			    result = await IncrementDeviceCounter(previousAmount / _amountBase, amountToAdd);

			    // Stored in money units, not steps, so the next call divides it again by
			    // AmountBase.
			    var newCounterAmount = previousAmount + amount;

			    _memoryCounters.SetAmount(type, newCounterAmount);
		    }

		    return result;
	    }

	    private async Task<bool> IncrementDeviceCounter(decimal previousAmount, decimal amountToAdd)
	    {
		    // With AmountBase 5, a previous total of 12 and a new amount of 4: 0.8 gives 0 whole
		    // steps and 0.8, the previous 2.4 leaves 0.4, and the fractions sum to 1.2. So 1 step
		    // is sent, matching floor(16/5)=3 minus the 2 already sent.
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

		    // The step count is cast to int for the client call; true is returned whenever the
		    // call completes without throwing.
		    await _superIoClient.IncrementCashCounterAsync((int)amountToIncrement);

		    return true;
	    }
	    
	    private void OnPaymentRefund(PaymentType paymentType, string deviceId, decimal amount)
	    {
		    try
		    {
			    var device = _paymentService.PaymentDevicePlugins.Find(p=> p.GetPaymentType().Equals(paymentType) && p.GetId() == deviceId);

			    // Only refundable counted devices have pending amounts, so only they are reduced,
			    // and never below zero.
			    if (device?.CanRefund ?? false)
			    {
				    if(device?.IsCounted ?? false)
				    {
					    _currentSessionCounters.SetAmount(paymentType, Math.Max(_currentSessionCounters.GetAmount(paymentType) - amount, 0));
				    }
			    }
		    }
		    catch (Exception e)
		    {
			    _logger.LogGenericError("Physical OnMoneyInserted error : ", e);
		    }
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
				    // Non-refundable devices are pushed straight away; refundable ones wait for
				    // Closed.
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

				    // Each nonzero pending amount is pushed and then reset to zero, so a repeated
				    // Closed event sends nothing new.
				    foreach (var counter in _currentSessionCounters.Counters)
				    {
					    if (counter.Amount == 0)
					    {
						    continue;
					    }
						
					    await AddAmountToCounter(counter.Type, counter.Amount);
						
					    counter.Amount = 0;
				    }
			    }
		    }
		    catch (Exception e)
		    {
			    _logger.LogGenericError("Physical OnMoneyInserted error : ", e);
		    }
	    }
    }
}
