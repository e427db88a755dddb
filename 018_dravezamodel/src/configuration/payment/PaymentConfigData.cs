using draveza.model.Payment;
using System.Collections.Generic;

namespace draveza.model.configuration.payment
{
    /// <summary>
    /// Class that represents the data for a payment device.
    /// </summary>
    public class PaymentConfigData : DravezaConfigurationModelBase
    {
        /// <summary>
        /// Gets or sets the DeviceId of the paymnt device.
        /// </summary>
        public string DeviceId { get; set; }
        /// <summary>
        /// Gets or sets the type of the payment device.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Gets or sets the list of devices.
        /// </summary>
        public List<DeviceData> Devices { get; set; }
    }
}
