using draveza.model.Payment;

namespace draveza.tool.payment.Model
{
    /// <summary>
    /// A configured device, with what the service last told about it.
    /// </summary>
    public class PaymentDevice
    {
        public DeviceData ConfigDevice { get; set; }
        public string Id => ConfigDevice.DeviceId;
        public EPaymentType Type => ConfigDevice.Type;
        public bool IsAvailable { get; set; }
        public decimal AmountInserted { get; set; }
        public decimal MinAmount { get; set; }
        public decimal MaxAmount { get; set; }
        public bool IsInternetNeeded { get; set; }
        public string Message { get; set; }
        public bool PaymentRefused { get; set; }
    }
}
