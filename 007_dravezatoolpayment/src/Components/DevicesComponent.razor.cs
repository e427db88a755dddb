/*
 * Keeps the payment devices listed in the payment service configuration and copies live client
 * state onto them. OnInitialized builds Devices from the parsed configuration and hooks the shared
 * binding events. When the gRPC link turns alive, OnAliveChange hooks the client's status, money,
 * message and refusal events and loads each device's limits. When the link drops, every device is
 * marked unavailable. Client callbacks find a device by Id and request a re-render through
 * InvokeAsync. The selection is stored in BindedData, so other components see the same choice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using draveza.model.Payment;
using draveza.service.client;
using draveza.service.payment.configuration;
using draveza.tool.payment.configuration;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using draveza.toolkit;
using draveza.model.configuration.payment;
using System.Threading.Tasks;

namespace draveza.tool.payment.Components
{
	public class DevicesBase : ComponentBase
	{
		public ObservableCollection<PaymentDevice> SelectedDevices
		{
			get { return BindedData.SelectedDevices; }
			set { BindedData.SelectedDevices = value; }
		}
		public List<PaymentDevice> Devices { get; private set; } = new List<PaymentDevice>();

		public EPaymentType ConfiguredDevice { get; set; }

		[Inject]
		private IPaymentClient PaymentClient { get; set; }
		[Inject]
		private IBindedData BindedData { get; set; }
		[Inject]
		private ILogger<DevicesBase> Logger { get; set; }
		[Inject]
		private IProjectInformations ProjectInformation { get; set; }
		[Inject]
		private IPaymentConfigurationParser PaymentConfigurationParser { get; set; }

		public delegate void OnMoneyInsertedHandler(EPaymentType paymentType, string deviceId, decimal amount);

		/// <summary>
		/// Every client handler is removed before any is added. This means repeated alive signals
		/// never stack duplicate subscriptions, and a false signal leaves all four events detached.
		/// </summary>
		public async void OnAliveChange(bool isAlive)
		{
			PaymentClient.OnStatusChangedEvent -= OnStatusChange;
			PaymentClient.OnMoneyInsertedEvent -= OnMoneyInserted;
			PaymentClient.OnMessageReceivedEvent -= OnDeviceMessageReceived;
			PaymentClient.OnPaymentRefusedEvent -= OnDevicePaymentRefused;
			if (isAlive)
			{
				// Called directly once, before subscribing, so the status and each device's
				// availability are set without waiting for a change event.
				OnStatusChange(EPaymentStatus.Initialized);
				PaymentClient.OnStatusChangedEvent += OnStatusChange;
				PaymentClient.OnMoneyInsertedEvent += OnMoneyInserted;
				PaymentClient.OnMessageReceivedEvent += OnDeviceMessageReceived;
				PaymentClient.OnPaymentRefusedEvent += OnDevicePaymentRefused;
				// Limits are fetched one device at a time. Devices must already be filled by
				// OnInitialized, or this loop does nothing.
				foreach (PaymentDevice device in Devices)
				{
					await UpdateDeviceInfo(device);
				}
				await InvokeAsync(StateHasChanged);
			}
			else
			{
                foreach (PaymentDevice device in Devices)
                {
                    device.IsAvailable = false;
                }
            }
		}

        /// <summary>
        /// Selection rules: a Monaie-type (CreditCard) device is only ever alone. Any other non-Especes
        /// (non-Coin) types may be combined, but never with Especes. Especes joins only an empty selection. Returns
        /// true only when the device was added, never on removal.
        /// </summary>
        public bool OnDeviceSelect(PaymentDevice device)
        {
            bool res = false;
            // Devices are matched by Id, so picking a device that is already selected removes it
            // whatever its type, and the method returns false.
            PaymentDevice toRemove = SelectedDevices.FirstOrDefault(d => d.Id == device.Id);
            if (toRemove == null)
            {
            	// A CreditCard device is accepted only into an empty selection. With anything
            	// selected, the call returns false and changes nothing.
            	if (device.Type == EPaymentType.CreditCard)
            	{
                    if (SelectedDevices.Count == 0)
                    {
	            		SelectedDevices.Add(device);
	            		res=true;
	            	}
            	}
            	else
            	{
	            	if (!SelectedDevices.Any(d => d.Type == EPaymentType.CreditCard))
	            	{
	            		// Non-Coin devices stack with each other: two such devices picked in turn
	            		// are both added. They are refused once a Coin device is present.
	            		if (IsMonaie(device))
	            		{
	            			bool hasEspece = SelectedDevices.Any(x => x.Type == EPaymentType.Coin);
		            		if (!hasEspece)
		            		{
		            			SelectedDevices.Add(device);
		            			res=true;
							}
	            		}
	            		else
	            		{
	            			// Past the CreditCard check, a Coin device is refused beside any
	            			// non-Coin device, and the count check also refuses a second Coin
	            			// device.
	            			bool onlyMonaie = SelectedDevices.Any(x => IsMonaie(x))  ;
		            		if (!onlyMonaie)
		            		{
		            			if (SelectedDevices.Count == 0)
		            			{
			            			SelectedDevices.Add(device);
			            			res = true;
								}
							}
	            		}
	            	}
	            }
            }
            else
            {
                SelectedDevices.Remove(toRemove);
            }
            // Set whether the device was added, refused or removed, so LastSelectedDevice is
            // simply the most recent device passed in.
            BindedData.LastSelectedDevice = device;
            return res;
        }

        /// <summary>
        /// Every type except Coin counts here, CreditCard included.
        /// </summary>
        private bool IsMonaie(PaymentDevice device)
        {
            return device.Type != EPaymentType.Coin;
        }

		protected override void OnInitialized()
		{
            Devices = new List<PaymentDevice>();
			BindedData.OnGrpcAliveChange -= OnAliveChange;
			BindedData.OnGrpcAliveChange += OnAliveChange;
			BindedData.OnPaymentStatusChange -= OnBindedStatusChange;
			BindedData.OnPaymentStatusChange += OnBindedStatusChange;
            string file = ProjectInformation.GetServiceConfigurationFile("payment");
            // A failed open is only logged, and no device is listed.
            if (!PaymentConfigurationParser.Open(file))
            {
                Logger.LogCritical("Cannot open payment configuration at {ConfigurationFile}", file);
                return;
            }
            // A null configuration or device list yields no devices instead of an exception. Each
            // entry is wrapped in a PaymentDevice that holds it as ConfigDevice.
            foreach (DeviceData modelDevice in PaymentConfigurationParser.Configuration?.Devices ?? Enumerable.Empty<DeviceData>())
            {
                PaymentDevice paymentDevice = new PaymentDevice()
                {
                    ConfigDevice = modelDevice,
                };
                Devices.Add(paymentDevice);
            }
		}

		/// <summary>
		/// Availability is recomputed on every status change: a device is available only if its
		/// Type is in the client's list, and a null list marks all devices unavailable.
		/// </summary>
		private async void OnStatusChange(EPaymentStatus status)
		{
			BindedData.PaymentStatus = status;
			List<EPaymentType> availablePayments = await PaymentClient.GetAvailablePaymentDevices();
			foreach (PaymentDevice device in Devices)
			{
				if (availablePayments != null)
				{
					EPaymentType type = device.Type;
					device.IsAvailable = availablePayments.Contains(type);
				}
				else
				{
					device.IsAvailable = false;
				}
			}
			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// Entering Opened starts a new count, so every device's inserted amount goes back to zero.
		/// </summary>
		private void OnBindedStatusChange(EPaymentStatus status)
		{
			if (status == EPaymentStatus.Opened)
			{
				foreach (PaymentDevice device in Devices)
				{
					device.AmountInserted = 0;
				}
			}
		}

		/// <summary>
		/// Unknown ids are ignored. The amount replaces AmountInserted rather than adding to it, so
		/// 2 then 5 leaves 5.
		/// </summary>
		private async void OnMoneyInserted(EPaymentType paymentType, string deviceId, decimal amount)
		{
			PaymentDevice toUpdate = Devices.FirstOrDefault(d => d.Id.Equals(deviceId));
			if (toUpdate != null)
			{
				toUpdate.AmountInserted = amount;
				await InvokeAsync(StateHasChanged);
			}
		}

		private async Task UpdateDeviceInfo(PaymentDevice paymentDevice)
		{
			(decimal min, decimal max) = await PaymentClient.GetMinMaxAmount(paymentDevice.Type);
			paymentDevice.MinAmount = min;
			paymentDevice.MaxAmount = max;
			paymentDevice.IsInternetNeeded = await PaymentClient.IsInternetNeeded(paymentDevice.Type);
		}

		/// <summary>
		/// A new message clears the refused flag, so a refusal shown earlier is hidden by the next
		/// message for that device.
		/// </summary>
		public void OnDeviceMessageReceived(EPaymentType paymentType, string deviceId, string message)
		{
			PaymentDevice toUpdate = Devices.FirstOrDefault(d => d.Id.Equals(deviceId));
			if (toUpdate != null)
			{
				toUpdate.Message = message; 
				toUpdate.PaymentRefused = false;
				InvokeAsync(StateHasChanged);
			}
		}

		/// <summary>
		/// The flag stays set until a message arrives for the same device, and the device's current
		/// message text is kept.
		/// </summary>
		public void OnDevicePaymentRefused(EPaymentType paymentType, string deviceId)
		{
			PaymentDevice toUpdate = Devices.FirstOrDefault(d => d.Id.Equals(deviceId));
			if (toUpdate != null)
			{
				toUpdate.PaymentRefused = true;
				InvokeAsync(StateHasChanged);
			}
		}
	}
}
