/*
 * Payment device data: a named group of device entries, each with a used flag, and a device record
 * pairing a payment type with active and disabled flags.
 */
using System.Collections.Generic;
using draveza.model.configuration;

namespace draveza.model.Payment
{
    /// <summary>
    /// Structure that represents a datasource item
    /// </summary>
    public class PaymentDevices
    {
        public string Name { get; set; }
        /// <summary>
        /// Starts as an empty list, so entries can be added to a new group without a null check.
        /// </summary>
        public IList<PaymentDeviceInfo> DevicesInfo { get; set; } = new List<PaymentDeviceInfo>();
    }

    public class PaymentDeviceInfo
    {
        /// <summary>
        /// For coin only
        /// </summary>
        public string DeviceId { get; set; }
        public bool Used { get; set; } = false;
    }

    public class DeviceData
    {
        public EPaymentType Type { get; set; }
        public bool Active { get; set; }
        public bool Disabled { get; set; }
        public string DeviceId { get; set; }
    }
}
