/*
 * Combines payment-device plugins loaded at run time into one payment session with a single
 * status. InitializeAsync reads the payment configuration, loads plugins from DLLs next to the
 * executing assembly, keeps those that are active and initialize, and subscribes to their events.
 * A session goes through OpenSessionAsync, optionally SuspendSessionAsync, ResumeSessionAsync and
 * RefundAsync, then CloseSessionAsync; each takes one shared async lock and acts on the devices
 * that joined the current session. Every status change goes through one property that also sets
 * the inherited service status and raises StatusChangedEvent. Device events feed back in: inserted
 * money is summed across session devices and suspends the session once the requested amount is
 * reached, and bank receipts are printed and stored through the receipt client.
 */
using System;
using System.Collections.Generic;

namespace Services
{
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Security.Cryptography.X509Certificates;
	using System.Threading;
	using System.Threading.Tasks;
	using Counters;
	using Grpc.Core;
	using draveza.model.Payment;
	using draveza.service;
	using draveza.service.client.receipt;
	using draveza.service.payment;
	using draveza.service.payment.configuration;
	using draveza.service.payment.device;
	using draveza.service.payment.Infrastructure.Logging;
	using draveza.toolkit;
	using Microsoft.Extensions.Logging;
	using NeoSmart.AsyncLock;
	using System.ComponentModel.Composition.Hosting;
	using System.ComponentModel.Composition;
	using Microsoft.Extensions.DependencyInjection;
	using Microsoft.Extensions.Configuration;
	using System.Net;
	using System.Net.Security;

	public class PaymentService : DravezaServiceCore, IPaymentService
	{
		/// <summary>
		/// Used when the configuration has no ConnectivityCheck:Url value, and as the default url
		/// parameter of CheckForInternetConnectionAsync.
		/// </summary>
		private const string DefaultConnectivityCheckUrl = "https://connectivity-check.example";

		/// <summary>
		/// The connectivity-check URL: the setting ConnectivityCheck:Url, else DefaultConnectivityCheckUrl.
		/// </summary>
		private string ConnectivityCheckUrl => _serviceProvider.GetService<IConfiguration>()?["ConnectivityCheck:Url"] ?? DefaultConnectivityCheckUrl;

		/// <summary>
		/// Serializes initialization and the session operations (open, close, suspend, resume,
		/// refund) and the availability check. Device event handlers, the status queries and the
		/// counter methods run without it.
		/// </summary>
		private readonly AsyncLock _lock = new AsyncLock();

		/// <summary>
		/// Backing field for CurrentStatus. Writes go through the property so that every change
		/// also updates ServiceStatus and raises StatusChangedEvent.
		/// </summary>
		private PaymentStatus _currentStatus;

		private readonly IReceiptClient _receipt;
		private readonly IServiceProvider _serviceProvider;
		/// <summary>
		/// Recomputed by UpdateInsertedAmount as the sum of the session devices' amounts. It is not
		/// kept as a running total of events.
		/// </summary>
		private decimal _sessionInsertedAmount;
		/// <summary>
		/// The amount requested by the last successful open or resume. The money-inserted handler
		/// suspends the session once the inserted sum reaches it.
		/// </summary>
		private decimal _sessionTotalAmount;

		/// <summary>
		/// Set only at the end of a fully successful InitializeAsync. Once set, later
		/// InitializeAsync calls return true without doing anything.
		/// </summary>
		private bool _initialized;

		// this resource is for any other calls to wait the close is done before reopening.
		private bool _closingInProgress;

		private readonly ILogger<PaymentService> _logger;
		private readonly IProjectInformations _projectInformation;
		/// <summary>
		/// Builds the Counters list once the devices are ready.
		/// </summary>
		private readonly ICounterFactory _counterFactory;

		// this value is initialized by MEF.
		[ImportMany]
		public List<IPaymentDevice> PaymentDevicePlugins { get; set; }

		/// <summary>
		/// The five events re-raise device events with the device's payment type and id.
		/// StatusChangedEvent is raised on every CurrentStatus assignment, even when the value does
		/// not change.
		/// </summary>
		public event PaymentMoneyInsertedHandler MoneyInsertedEvent;
		public event PaymentStatusChangedHandler StatusChangedEvent;
		public event PaymentMessageReceivedHandler MessageReceivedEvent;
		public event PaymentRefusedHandler PaymentRefusedEvent;
		public event PaymentRefundHandler PaymentRefundEvent;
		
		/// <summary>
		/// Open must succeed before Configuration.Configuration is read for active devices, printer
		/// settings or device info.
		/// </summary>
		private IPaymentConfigurationParser Configuration { get; }

		private PaymentStatus CurrentStatus
		{
			get => _currentStatus;

			// Assigning the same value again still raises StatusChangedEvent. CloseSessionAsync
			// relies on this when it steps through Closed to Ready.
			set
			{
				_currentStatus = value;

				UpdateStatus();
			}
		}

		// this ones must be clear after each session
		private List<IPaymentDevice> SessionPaymentDevicePlugins { get; }

		/// <summary>
		/// Stays null until InitializeAsync reaches its last step. The counter methods therefore
		/// see no counters before then.
		/// </summary>
		private IList<ICounterDevice> Counters { get; set; }
		/// <summary>
		/// Kept after composition so that Dispose can release the plugin parts it created.
		/// </summary>
		private CompositionContainer _mefContainer;

		public PaymentService(IReceiptClient receipt,
							  IPaymentConfigurationParser configuration,
							  IProjectInformations projectInformations,
							  ILogger<PaymentService> logger,
							  ICounterFactory counterFactory,
							  IServiceProvider serviceProvider)
		{
			_serviceProvider = serviceProvider;
			_projectInformation = projectInformations;
			_logger = logger;
			Configuration = configuration;

			SessionPaymentDevicePlugins = new List<IPaymentDevice>();

			// UpdateStatus logs through _logger, so the logger has to be assigned before this
			// first status assignment. No handler can be attached yet, so only ServiceStatus is
			// set here.
			CurrentStatus = PaymentStatus.Ready;

			_receipt = receipt;
			_counterFactory = counterFactory;
		}

		/// <summary>
		/// Returns false on any failed step and leaves the status InError. An exception is logged,
		/// also sets InError, and returns the flag as it stood, which is false on a first attempt.
		/// </summary>
		public async Task<bool> InitializeAsync()
		{
			try
			{
				using (await _lock.LockAsync().ConfigureAwait(false))
				{
					if (!_initialized)
					{
						_initialized = false;

						_logger.LogPaymentInitializing();

						var configurationFile = _projectInformation.GetServiceConfigurationFile("payment");

						if (!Configuration.Open(configurationFile))
						{
							_logger.LogCannotOpenPaymentConfigurationAt(configurationFile);

							CurrentStatus = PaymentStatus.InError;

							return false;
						}

						CurrentStatus = PaymentStatus.Initialized;
						_sessionInsertedAmount = 0.0M;


						// initialize all devices by using MEF
						if (!LoadDevices())
						{
							_logger.LogCannotLoadDevice();

							CurrentStatus = PaymentStatus.InError;

							return false;
						}

						// initialize devices
						if (!await InitializeDevices())
						{
							_logger.LogCannotInitializeDevice();

							CurrentStatus = PaymentStatus.InError;

							return false;
						}

						// set event handlers
						foreach (var paymentDevice in PaymentDevicePlugins)
						{
							// Removing the handlers before adding them keeps one subscription per
							// device, even if the same device instance is met again.
							paymentDevice.StatusChangedEvent -= PaymentDeviceOnStatusChangedEvent;
							paymentDevice.MoneyInsertedEvent -= PaymentDeviceOnMoneyInsertedEvent;
							paymentDevice.MessageReceivedEvent -= PaymentDeviceOnMessageReceivedEvent;
							paymentDevice.PaymentRefusedEvent -= PaymentDeviceOnPaymentRefusedEvent;
							paymentDevice.PrintReceiptEvent -= PaymentDeviceOnPrintReceiptEvent;

							paymentDevice.StatusChangedEvent += PaymentDeviceOnStatusChangedEvent;
							paymentDevice.MoneyInsertedEvent += PaymentDeviceOnMoneyInsertedEvent;
							paymentDevice.MessageReceivedEvent += PaymentDeviceOnMessageReceivedEvent;
							paymentDevice.PaymentRefusedEvent += PaymentDeviceOnPaymentRefusedEvent;
							paymentDevice.PrintReceiptEvent += PaymentDeviceOnPrintReceiptEvent;

							_logger.LogLoadedPlugin(paymentDevice.GetPaymentType());
						}

						CurrentStatus = PaymentStatus.Ready;

						// Counters are created after the status is already Ready. A session opened
						// in that gap would see Counters still null.
						Counters = await _counterFactory.CreateCounterAsync();
						
						_logger.LogInitializingPaymentDone();

						_initialized = true;
					}
				}
			}
			catch (Exception e)
			{
				_logger.LogGenericError("Error in InitializeAsync ", e);

				CurrentStatus = PaymentStatus.InError;
			}

			return _initialized;
		}

		/// <summary>
		/// Opens every loaded device whose payment type was requested. The session succeeds if at
		/// least one device opens, and only the devices that opened join the session. Example: Cash
		/// and Card requested, Cash opens, Card fails; the result is true with InProgress and only
		/// the cash device in the session.
		/// </summary>
		public async Task<bool> OpenSessionAsync(decimal amount, IReadOnlyCollection<PaymentType> paymentTypes)
		{
			var finalResult = false;

			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				_logger.LogOpenSessionAmount(amount);

				foreach (var paymentType in paymentTypes)
				{
					_logger.LogOpenSessionPaymentType(paymentType);
				}

				// The early rejections up to the device selection return false without changing
				// the status.
				if (_closingInProgress)
				{
					_logger.LogOpenSessionClosingAlreadyInProgress();

					return false;
				}

				if (paymentTypes.Count == 0)
				{
					_logger.LogNoPaymentTypeProvided();

					return false;
				}

				if (amount < 0.1m)
				{
					_logger.LogOpenSessionTryingToOpenNegativeAmount(amount);

					return false;
				}

				// The amount must fit the range that every requested type accepts; see
				// GetMinMaxAmountForTypes.
				GetMinMaxAmountForTypes(out var minAmount, out var maxAmount, paymentTypes);

				if (amount < minAmount || amount > maxAmount)
				{
					_logger.LogOpenSessionTryingToOpenSessionWith(minAmount, amount, maxAmount);

					return false;
				}
				
				SessionPaymentDevicePlugins.Clear();
				// Resets the one-session counter opt-out, so DisableCounterForOneSession covers at
				// most the session opened next.
				CounterDisabledForOneSession = false;

				var paymentDevicesToUse = new List<IPaymentDevice>();

				// if the payment mode is multiple, we cannot have a standalone payment device
				foreach (var paymentDevice in PaymentDevicePlugins.Where(paymentDevice => paymentTypes.Contains(paymentDevice.GetPaymentType())))
				{
					// The count is of requested types, not of matching devices. A standalone
					// device requested together with any other type fails the whole open with
					// InError, even if no device exists for the other type.
					if (paymentDevice.IsStandalone() && paymentTypes.Count > 1)
					{
						_logger.LogOpenSessionMultipleStandaloneDevice(paymentDevice.GetId());

						CurrentStatus = PaymentStatus.InError;
						SessionPaymentDevicePlugins.Clear();

						_logger.LogOpenSessionFinalResultWithStatus(CurrentStatus);

						return false;
					}

					paymentDevicesToUse.Add(paymentDevice);
				}

				if (paymentDevicesToUse.Count == 0)
				{
					_logger.LogOpenSessionNoValidPaymentDevice();

					return false;
				}

				foreach (var paymentDevice in paymentDevicesToUse)
				{
					_logger.LogOpenSessionOpenDeviceId(paymentDevice.GetId());

					var result = await paymentDevice.OpenAsync(amount).ConfigureAwait(false);

					if (!result)
					{
						_logger.LogOpenSessionCannotOpenSession(amount, paymentDevice.GetId());
					}
					else
					{
						_logger.LogOpenSessionOpenDeviceIdSucceeeded(paymentDevice.GetId());

						SessionPaymentDevicePlugins.Add(paymentDevice);
					}

					finalResult |= result;
				}

				_logger.LogOpenSessionOpenFinalResult(finalResult);

				if (finalResult)
				{
					CurrentStatus = PaymentStatus.InProgress;
					_sessionInsertedAmount = 0.0m;
					_sessionTotalAmount = amount;
				}
				else
				{
					CurrentStatus = PaymentStatus.InError;
				}

				_logger.LogOpenSessionOpenFinalResultWithStatus(finalResult, CurrentStatus);
			}

			return finalResult;
		}

		/// <summary>
		/// Closes every session device and requires all of them to succeed. On failure the status
		/// becomes InError and the session list is kept, so a later close retries the same devices.
		/// </summary>
		public async Task<bool> CloseSessionAsync()
		{
			var finalResult = true;

			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				_logger.LogCloseSessionOpenCurrentStatus(CurrentStatus);

				if (_closingInProgress)
				{
					_logger.LogCloseSessionClosingAlreadyInProgress();

					return false;
				}

				// set the closing in progress semaphore
				_closingInProgress = true;

				try
				{
					// In Ready this returns true. Any other status not listed here also returns
					// true, and no device is touched.
					if (CurrentStatus == PaymentStatus.InProgress || CurrentStatus == PaymentStatus.InSuspension ||
						CurrentStatus == PaymentStatus.InError)
					{
						foreach (var paymentDevice in SessionPaymentDevicePlugins)
						{
							_logger.LogCloseSessionOnDevice(paymentDevice.GetId());

							var currentResult = await paymentDevice.CloseAsync().ConfigureAwait(false);

							_logger.LogCloseSessionOnDeviceResult(paymentDevice.GetId(), currentResult);

							if (!currentResult)
							{
								_logger.LogCloseSessionCannotCloseDevice(paymentDevice.GetId());
							}

							finalResult &= currentResult;
						}

						if (finalResult)
						{
							// Closed tells the counters that the session ended, then the service is ready again.
							CurrentStatus = PaymentStatus.Closed;
							CurrentStatus = PaymentStatus.Ready;
							SessionPaymentDevicePlugins.Clear();
							_sessionInsertedAmount = 0.0m;
							_sessionTotalAmount = 0.0m;
						}
						else
						{
							CurrentStatus = PaymentStatus.InError;
						}
					}
					else if (CurrentStatus == PaymentStatus.Ready)
					{
						finalResult = true;
					}

					_logger.LogCloseSessionFinalResult(finalResult, CurrentStatus);
				}
				catch (Exception e)
				{
					// The result returned is the value accumulated before the exception.
					_logger.LogGenericError("Error in CloseSessionAsync", e);
				}
				finally
				{
					// Cleared in finally so that a failed close cannot block later opens and
					// closes.
					_closingInProgress = false;
				}
			}

			return finalResult;
		}

		/// <summary>
		/// SuspendInternal does the work; this wrapper only adds the lock.
		/// </summary>
		public async Task<bool> SuspendSessionAsync()
		{
			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				return await SuspendInternal().CfAwait();
			}
		}

		/// <summary>
		/// Runs without the lock, so it can overlap a session operation on the same device.
		/// </summary>
		public async Task<bool> ForceOneInitializationAsync(PaymentType paymentType)
		{
			return await InitializeOneDevice(paymentType).CfAwait();
		}

		/// <summary>
		/// Unlike open, this requires every matching device to resume. Example: Cash and Card
		/// requested, Card fails; the result is false with InError, and Cash stays in the session
		/// list. Devices come from all loaded plugins of the requested types, not only from the
		/// previous session.
		/// </summary>
		public async Task<bool> ResumeSessionAsync(decimal amount, IReadOnlyCollection<PaymentType> paymentTypes)
		{
			var finalResult = true;

			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				_logger.LogResumeSessionCurrentStatus(CurrentStatus);
				_logger.LogResumeSessionAmount(amount);

				foreach (var paymentType in paymentTypes)
				{
					_logger.LogResumeSessionPaymentType(paymentType);
				}

				if (amount < 0.1m)
				{
					_logger.LogResumeSessionNegatifAmount(amount);

					return false;
				}

				GetMinMaxAmountForTypes(out var minAmount, out var maxAmount, paymentTypes);

				if (amount < minAmount || amount > maxAmount)
				{
					_logger.LogResumeSessionTryingToOpenSessionWith(minAmount, amount, maxAmount);

					return false;
				}

				if (CurrentStatus != PaymentStatus.InSuspension)
				{
					_logger.LogPaymentNotSuspended();

					// The lock is already held here, so the unlocked SuspendInternal is called
					// rather than SuspendSessionAsync.
					await SuspendInternal().CfAwait();
				}

				SessionPaymentDevicePlugins.Clear();
				
				foreach (var paymentDevice in PaymentDevicePlugins.Where(paymentDevice => paymentTypes.Contains(paymentDevice.GetPaymentType())))
				{
					var result = await paymentDevice.ResumeAsync(amount).ConfigureAwait(false);

					if (!result)
					{
						_logger.LogResumeSessionCannotResume(amount, paymentDevice.GetId());
					}
					else
					{
						SessionPaymentDevicePlugins.Add(paymentDevice);
					}

					finalResult &= result;
				}

				if (finalResult)
				{
					CurrentStatus = PaymentStatus.InProgress;
					// The inserted amount is not reset, because GetInsertedAmount always sums it
					// again from the devices.
					_sessionTotalAmount = amount;
				}
				else
				{
					CurrentStatus = PaymentStatus.InError;
				}

				_logger.LogResumeSessionFinalResult(finalResult, CurrentStatus);
			}

			return finalResult;
		}

		/// <summary>
		/// Refunds the amount on each session device and needs all of them to succeed. A device
		/// without refund support counts as a failure. The status stays InSuspension whatever the
		/// outcome.
		/// </summary>
		public async Task<bool> RefundAsync(decimal amount)
		{
			var finalResult = true;

			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				_logger.LogRefundCurrentStatus(CurrentStatus);
				_logger.LogRefundAmount(amount);

				if (CurrentStatus != PaymentStatus.InSuspension)
				{
					_logger.LogRefundPaymentNotSuspendedBeforeRefound();

					return false;
				}
				
				foreach (var paymentDevice in SessionPaymentDevicePlugins)
				{
					var result = false;

					if (paymentDevice.CanRefund)
					{
						result = await paymentDevice.RefundAsync(amount).ConfigureAwait(false);
						// Only a refund that was made lowers the counters.
						if (result)
						{
							PaymentRefundEvent?.Invoke(paymentDevice.GetPaymentType(), paymentDevice.GetId(), amount);
						}
					}
					else
					{
						_logger.LogRefundDeviceCannotRefund(paymentDevice.GetId());
					}

					if (!result)
					{
						_logger.LogRefundDeviceCannotRefundWith(amount, paymentDevice.GetId());

					}

					finalResult &= result;
				}
			}

			return finalResult;
		}

		public async Task<bool> IsAvailableAsync()
		{
			return (await GetAvailablePaymentDevices().CfAwait()).Count > 0;
		}
		
		/// <summary>
		/// In Ready no device is asked and 0 is returned. In any other status the sum is rebuilt
		/// from the session devices first.
		/// </summary>
		public decimal GetInsertedAmount()
		{
			if (CurrentStatus == PaymentStatus.Ready)
			{
				return 0.0m;
			}

			UpdateInsertedAmount();

			_logger.LogInsertAmountAmount(_sessionInsertedAmount, CurrentStatus);

			return _sessionInsertedAmount;
		}
		
		public IList<DeviceData> GetConfiguredPaymentDevices() => Configuration.Configuration.Devices;

		/// <summary>
		/// Checks the receipt printer once and internet reachability at most once per call, and
		/// only when some device needs it. A device is left out if it reports itself unavailable,
		/// needs a printed ticket while printing is unavailable, or needs internet that is
		/// unreachable. One entry is added per available device, so two devices of one type give
		/// that type twice.
		/// </summary>
		public async Task<List<PaymentType>> GetAvailablePaymentDevices()
		{
			using (await _lock.LockAsync().ConfigureAwait(false))
			{
				var ticketAvailable = await _receipt.IsPrintingAvailableAsync();

				var internetAvailable = false;
				var internetChecked = false;

				var availablePaymentDevices = new List<PaymentType>();

				foreach (var paymentDevice in PaymentDevicePlugins)
				{
					var available = await paymentDevice.IsAvailable().CfAwait();

					// Only shapes the log text.
					var not = available ? "" : " NOT";
					_logger.LogGetAvailablePaymentAvailable(not, paymentDevice.GetId(), paymentDevice.GetPaymentType());

					if (paymentDevice.GetReceiptTicketMode() == ReceiptTicketMode.Mandatory && !ticketAvailable)
					{
						_logger.LogGetAvailablePaymentDeviceNeedsTicketPrinter(paymentDevice.GetId(), paymentDevice.GetPaymentType());
						_logger.LogGetAvailablePaymentCanTUseThisDevice(paymentDevice.GetId(), paymentDevice.GetPaymentType());
						available = false;
					}

					if (paymentDevice.IsInternetNeeded())
					{
						if (internetChecked == false)
						{
							internetAvailable = await CheckForInternetConnectionAsync(url: ConnectivityCheckUrl);
							internetChecked = true;
						}

						if (!internetAvailable)
						{
							_logger.LogGetAvailablePaymentNeedsINternetAndConnection(paymentDevice.GetId(), paymentDevice.GetPaymentType());
							available = false;
						}
					}

					if (available)
					{
						availablePaymentDevices.Add(paymentDevice.GetPaymentType());
					}
				}

				return availablePaymentDevices;
			}
		}

		public void SetLanguage(string language)
		{
			_logger.LogSetLanguage(language);

			foreach (var paymentDevice in PaymentDevicePlugins)
			{
				paymentDevice.SetLanguage(language);
			}
		}

		public void SendInfo(string info)
		{
			_logger.LogSendInfoToDevice(info);

			foreach (var paymentDevice in PaymentDevicePlugins)
			{
				paymentDevice.SendInfo(info);
			}
		}

		public bool IsInternetNeeded(PaymentType paymentType)
		{
			_logger.LogIsInternetNeededPaymentType(paymentType);

			// For a type with no loaded device, All over an empty list gives true. With several
			// devices of one type, it is true only if all of them need internet.
			var needInternet = PaymentDevicePlugins
				.FindAll(p => p.GetPaymentType() == paymentType)
				.All(p => p.IsInternetNeeded());

			_logger.LogIsInternetNeededPaymentTypeNeeded(paymentType, needInternet);

			return needInternet;
		}

		/// <summary>
		/// Single-type form of GetMinMaxAmountForTypes.
		/// </summary>
		public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount, PaymentType type)
		{
			minAmount = default;
			maxAmount = default;
			GetMinMaxAmountForTypes(out minAmount, out maxAmount, new List<PaymentType>{ type });
		}

		public PaymentStatus GetStatus() => CurrentStatus;

		/// <summary>
		/// Asks about the printer only for the first requested device whose ticket is optional, and
		/// returns true when printing is unavailable. Devices whose ticket is mandatory are not
		/// considered; GetAvailablePaymentDevices already drops them when the printer is
		/// unavailable.
		/// </summary>
		public async Task<bool> AskIfTicketMissing(IReadOnlyCollection<PaymentType> paymentTypes)
		{
			foreach (var paymentDevice in PaymentDevicePlugins)
			{
				if (paymentTypes.Contains(paymentDevice.GetPaymentType()) && paymentDevice.GetReceiptTicketMode() == ReceiptTicketMode.Optional)
				{
					var ticketAvailable = await _receipt.IsPrintingAvailableAsync();
					return !ticketAvailable;
				}
			}

			return false;
		}

		/// <summary>
		/// Lists every configured device, inactive ones included, with Used taken from Active. A
		/// null configuration gives an empty list.
		/// </summary>
		public Task<IList<PaymentDevices>> GetDevicesInfo()
		{
			IList<PaymentDevices> devices = new List<PaymentDevices>();

			foreach (var od in Configuration.Configuration?.Devices ?? new List<DeviceData>())
			{
				var p = new PaymentDevices();
				var r = new List<PaymentDeviceInfo> { new PaymentDeviceInfo { DeviceId = od.DeviceId, Used = od.Active } }; 
				p.DevicesInfo = r;
				p.Name = od.Type.ToString();
				devices.Add(p);
			}

			return Task.FromResult(devices);
		}
		

		/// <summary>
		/// Requires a persistent counter to exist. Otherwise the awaited task is null and the await
		/// throws a NullReferenceException.
		/// </summary>
		public async Task<decimal> GetTotalCounterValueAsync()
		{
			return await GetPersistantCounter()?.GetCounterTotalAmountAsync()!;
		}

		public async Task<decimal> GetCounterValueAsync(PaymentType paymentType)
		{
			return await GetPersistantCounter()?.GetCounterAmountAsync(paymentType)!;
		}

		/// <summary>
		/// Writes the value to every persistent counter and returns true if any write succeeded. It
		/// returns false before InitializeAsync has created Counters.
		/// </summary>
		public async Task<bool> SetCounterValueAsync(PaymentType paymentType, decimal value)
		{
			var result = false;

			if (Counters is not null)
			{
				foreach (var persistentCounter in Counters.Where(c => c is IPersistentCounter).OfType<IPersistentCounter>())
				{
					result |= await persistentCounter.SetCounterAmountAsync(paymentType, value);
				}
			}

			return result;
		}
		
		/// <summary>
		/// True only in InSuspension and only if every session device supports refund. With no
		/// session devices the result stays true.
		/// </summary>
		public Task<bool> CanRefund()
		{
			var result = true;
			if (CurrentStatus != PaymentStatus.InSuspension)
			{
				result = false;
			}
			else
			{
				foreach (var paymentDevice in SessionPaymentDevicePlugins)
				{
					result = result && paymentDevice.CanRefund;
				}
			}

			return Task.FromResult(result);
		}

		/// <summary>
		/// Same rule as CanRefund, but it accepts InProgress as well as InSuspension and checks
		/// each device's CanSessionBeClosed.
		/// </summary>
		public Task<bool> CanSessionBeClosed()
		{
			var result = true;
			if (CurrentStatus != PaymentStatus.InSuspension && CurrentStatus != PaymentStatus.InProgress)
			{
				result = false;
			}
			else
			{
				foreach (var paymentDevice in SessionPaymentDevicePlugins)
				{
					result = result && paymentDevice.CanSessionBeClosed;
				}
			}

			return Task.FromResult(result);
		}

		public bool CounterDisabledForOneSession { get; private set; }

		public Task<bool> DisableCounterForOneSession()
		{
			CounterDisabledForOneSession = true;
			return Task.FromResult(true);
		}


		/// <summary>
		/// Returns the first counter implementing IPersistentCounter, or null when Counters is null
		/// or has none.
		/// </summary>
		private IPersistentCounter GetPersistantCounter() => Counters?.FirstOrDefault(c => c is not null and IPersistentCounter) as IPersistentCounter;

		/// <summary>
		/// Intersects the ranges of the matching devices: the highest minimum and the lowest
		/// maximum. Example: cash 0.5–100 and card 1–50 give 1–50. Ranges 0.1–5 and 10–100 give min
		/// 10 and max 5, so every amount is rejected. With no matching device both stay at 0.1.
		/// </summary>
		private void GetMinMaxAmountForTypes(out decimal minAmount, out decimal maxAmount, IEnumerable<PaymentType> paymentTypes = null)
		{
			decimal localMinAmount = 0.1m;
			decimal localMaxAmount = 0.1m;

			var devices = paymentTypes is null ?
							PaymentDevicePlugins :
							PaymentDevicePlugins.Where(p => paymentTypes.Contains(p.GetPaymentType()));

			var first = true;

			foreach (var paymentDevice in devices)
			{
				paymentDevice.GetMinMaxAmount(out var amin, out var amax);

				if (first)
				{
					localMinAmount = amin;
					localMaxAmount = amax;

					first = false;
				}
				else
				{
					localMaxAmount = Math.Min(localMaxAmount, amax);
					localMinAmount = Math.Max(localMinAmount, amin);
				}
			}

			minAmount = localMinAmount;
			maxAmount = localMaxAmount;

			_logger.LogGetMinAmountFoType(localMinAmount, localMaxAmount);
		}

		/// <summary>
		/// Exports the service provider under the contract name "ServiceProvider" so that plugins
		/// can import it. ComposeParts then fills the [ImportMany] list. This never returns false;
		/// composition errors surface as exceptions in InitializeAsync's catch.
		/// </summary>
		private bool LoadDevices()
		{
			using (var catalog = new DirectoryCatalog(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
													  "payment-device-*.dll"))
			{
				_mefContainer = new CompositionContainer(catalog);
				_mefContainer.ComposeExportedValue<IServiceProvider>("ServiceProvider", _serviceProvider);
				_mefContainer.ComposeParts(this);

				// Remove plugins whose device is not active in the configuration
				var activeDevices = (Configuration.Configuration?.Devices ?? new List<DeviceData>()).Where(d => d.Active).ToList();
				// A plugin is kept only if its id matches a configured device marked Active.
				var missingDevices = this.PaymentDevicePlugins.Where(dp => !activeDevices.Exists(d => d.DeviceId == dp.GetId()));
				PaymentDevicePlugins = PaymentDevicePlugins.Except(missingDevices).ToList();

				return true;
			}
		}

		/// <summary>
		/// Returns true if at least one device initialized. Devices that fail or throw are dropped
		/// for good. Example: three devices, one returns false and one throws; the list keeps one
		/// device and the result is true.
		/// </summary>
		private async Task<bool> InitializeDevices()
		{
			var result = false;

			// initialize devices => this should not return false
			var paymentInitialized = new List<IPaymentDevice>();
			foreach (var paymentDevice in PaymentDevicePlugins)
			{
				try
				{
					var deviceResult = await paymentDevice.InitializeAsync().ConfigureAwait(false);

					result |= deviceResult;

					if (!deviceResult)
					{
						_logger.LogCannotInitializeDeviceId(paymentDevice.GetId());
					}
					else
					{
						paymentInitialized.Add(paymentDevice);
					}
				}
				catch (Exception e)
				{
					_logger.LogErrorWhenInitializingDevice(paymentDevice.GetId(), e);
				}
			}

			PaymentDevicePlugins = paymentInitialized;

			return result;
		}

		/// <summary>
		/// Only the first loaded device of the type is reset. A device dropped during
		/// initialization cannot be reached here. If TerminateAsync fails, the device is not
		/// initialized again and false is returned.
		/// </summary>
		private async Task<bool> InitializeOneDevice(PaymentType paymentType)
		{
			var deviceResult = false;
			
			_logger.LogInitializeOnePayment();

			var paymentDevice =
				PaymentDevicePlugins.Find(a => paymentType.Equals(a.GetPaymentType()));

			if (paymentDevice is not null)
			{
				_logger.LogInitializeOneDeviceFound(paymentDevice.GetId());

				var terminate = await paymentDevice.TerminateAsync().ConfigureAwait(false);

				if(terminate)
					deviceResult = await paymentDevice.InitializeAsync().ConfigureAwait(false);
			}
			else
			{
				_logger.LogInitializeOneDevice();
				deviceResult = false;
			}

			_logger.LogPaiementInitialized(deviceResult);

			return deviceResult;
		}

		private void PaymentDeviceOnMessageReceivedEvent(IPaymentDevice sender, string message)
		{
			MessageReceivedEvent?.Invoke(sender.GetPaymentType(), sender.GetId(), message);
		}

		private void PaymentDeviceOnPaymentRefusedEvent(IPaymentDevice sender, int status)
		{
			PaymentRefusedEvent?.Invoke(sender.GetPaymentType(), sender.GetId(), status);
		}

		/// <summary>
		/// Being async void, callers do not wait for it and its exceptions are not observed by
		/// them. Example: requested total 10, devices report 6 and 5; the sum of 11 reaches the
		/// total and a suspend starts.
		/// </summary>
		private async void PaymentDeviceOnMoneyInsertedEvent(IPaymentDevice sender, decimal amount)
		{
			_logger.LogPaiementInsetedEvent(sender.GetId(), amount);

			UpdateInsertedAmount();

			if (_sessionInsertedAmount >= _sessionTotalAmount)
			{
				_logger.LogPaiementInsetedEventToalAmountReached(_sessionInsertedAmount, _sessionTotalAmount);

				// The wait is capped at 2 s so that the event is still forwarded. The suspend
				// itself is not cancelled and may finish later under the lock. Outside a session
				// the total is 0, so any insertion starts a suspend, and SuspendInternal ignores
				// it unless the status is InProgress or InError.
				var timeout = 2000;
				var task = SuspendSessionAsync();
				if (await Task.WhenAny(task, Task.Delay(timeout)) != task)
				{
					_logger.LogPaymentInsetedEventTimedOut();
				}
			}

			MoneyInsertedEvent?.Invoke(sender.GetPaymentType(), sender.GetId(), amount);
		}

		/// <summary>
		/// Statuses other than Error are ignored. The service goes InError only when every session
		/// device reports Error. With an empty session list the flag stays true, so any device
		/// error sets InError.
		/// </summary>
		private void PaymentDeviceOnStatusChangedEvent(IPaymentDevice sender, PaymentDeviceStatus status)
		{
			if (status == PaymentDeviceStatus.Error)
			{
				// keep the other device or disable this one if one device has an error
				var allStatusAreInError = true;

				foreach (var paymentDevice in SessionPaymentDevicePlugins)
				{
					if (paymentDevice.GetStatus() != PaymentDeviceStatus.Error)
					{
						allStatusAreInError = false;
					}
				}

				if (allStatusAreInError)
				{
					_logger.LogPaymentStatusAreInError();

					CurrentStatus = PaymentStatus.InError;
				}
			}
		}
	
		private void PaymentDeviceOnPrintReceiptEvent(IPaymentDevice sender, string receiptText)
		{
			_logger.LogPaymentOnPrintReceiptEvent(sender.GetId(), receiptText);

			if (!Configuration.Configuration.DisablePrinter)
			{
				_logger.LogPaymentOnPrintReceiptEventWithDevice(sender.GetId());

				var printTask = _receipt?.PrintTextAsync(receiptText);
				// Blocks the device's event thread for up to 60 s. With no receipt client or no answer in time, printed
				// is null and is logged as a failure.
				var printed = printTask?.Wait(60 * 1000) == true ? printTask.Result : (bool?)null;
				if (printed != true)
				{
					_logger.LogPaymentPrintReceiptEventCannotPrintBank(sender.GetId(), printed);
				}
				else
				{
					_logger.LogPaymentPrintReceiptEventBankPrint(sender.GetId(), printed);
				}
			}

			// The receipt is stored even when printing is disabled or fails. It uses the same 60 s
			// wait and the same null-on-no-answer rule as the print.
			var task = _receipt?.AddBankReceipt(receiptText);
			var added = task?.Wait(60000) == true ? task.Result : (bool?)null;
			if (added != true)
			{
				_logger.LogPaymentPrintReceiptEventCannotAddBank(sender.GetId(), added);
			}
			else
			{
				_logger.LogPaymentPrintReceiptEventBankAddResult(sender.GetId(), added);
			}
		}

		/// <summary>
		/// Initialized, NotReady and InError each map to their own service status. Any other
		/// status, such as Ready, InProgress, InSuspension or Closed, maps to Started.
		/// </summary>
		private void UpdateStatus()
		{
			ServiceStatus = _currentStatus switch
			{
				PaymentStatus.Initialized => Draveza.Protos.CustomTypes.EServiceStatus.ReadyToStart,
				PaymentStatus.NotReady => Draveza.Protos.CustomTypes.EServiceStatus.Initializing,
				PaymentStatus.InError => Draveza.Protos.CustomTypes.EServiceStatus.FatalError,
				_ => Draveza.Protos.CustomTypes.EServiceStatus.Started
			};

			_logger.LogUpdateStatusNewPaymentStatus(CurrentStatus);

			StatusChangedEvent?.Invoke(CurrentStatus);
		}

		/// <summary>
		/// With no session devices the amount becomes 0.
		/// </summary>
		private void UpdateInsertedAmount()
		{
			var localInsertedAmount = 0.0m;

			foreach (var paymentDevice in SessionPaymentDevicePlugins)
			{
				localInsertedAmount += paymentDevice.GetInsertedAmount();
			}

			_sessionInsertedAmount = localInsertedAmount;
		}

		/// <summary>
		/// Callers must already hold _lock. It acts only in InProgress or InError, and the session
		/// counts as suspended if any device suspended. With no session devices the result is false
		/// and the status becomes InError. In other statuses it returns true and changes nothing.
		/// </summary>
		private async Task<bool> SuspendInternal()
		{
			_logger.LogSuspendInernalCurrentStatus(CurrentStatus);

			if (CurrentStatus == PaymentStatus.InProgress || CurrentStatus == PaymentStatus.InError)
			{
				var finalResult = false;

				foreach (var paymentDevice in SessionPaymentDevicePlugins)
				{
					var result = await paymentDevice.SuspendAsync().ConfigureAwait(false);

					if (!result)
					{
						_logger.LogSuspendInternalCannotSuspendDevice(paymentDevice.GetId());
					}

					finalResult |= result;
				}

				CurrentStatus = finalResult ? PaymentStatus.InSuspension : PaymentStatus.InError;

				_logger.LogSuspendInernalFinalResult(finalResult, CurrentStatus);

				return finalResult;
			}

			return true;
		}
		
		/// <summary>
		/// A response counts as reachable. HttpWebRequest raises error status codes, DNS and
		/// timeout failures as exceptions, and each of these is logged and gives false.
		/// </summary>
		private async Task<bool> CheckForInternetConnectionAsync(int timeoutMs = 2000, string url = DefaultConnectivityCheckUrl)
		{
			try
			{
				var request = WebRequest.Create(new Uri(url)) as HttpWebRequest;
				request.KeepAlive = false;
				request.Timeout = timeoutMs;

				using (var response = await request.GetResponseAsync().ConfigureAwait(false) as HttpWebResponse)
				{
					return true;
				}
			}
			catch (Exception e)
			{
				_logger.LogCheckInternetFailed(url, timeoutMs, e.ToString());
				return false;
			}
		}

		#region IDisposable Support

		private bool _disposedValue; // To detect redundant calls
		
		/// <summary>
		/// Detaches the handlers so that devices stop calling into this instance, then releases the
		/// MEF parts. base.Dispose runs on every call; the flag guards only this class's own
		/// cleanup.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			if (!_disposedValue)
			{
				if (disposing)
				{
					foreach (var paymentDevice in PaymentDevicePlugins)
					{
						paymentDevice.StatusChangedEvent -= PaymentDeviceOnStatusChangedEvent;
						paymentDevice.MoneyInsertedEvent -= PaymentDeviceOnMoneyInsertedEvent;
						paymentDevice.MessageReceivedEvent -= PaymentDeviceOnMessageReceivedEvent;
						paymentDevice.PaymentRefusedEvent -= PaymentDeviceOnPaymentRefusedEvent;
						paymentDevice.PrintReceiptEvent -= PaymentDeviceOnPrintReceiptEvent;
					}

					_mefContainer?.Dispose();
				}

				_disposedValue = true;
			}
		}

		#endregion
	}
}
