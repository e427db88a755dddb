/*
 * Declares the payment service's contract. It covers session control over a set of allowed payment
 * types, queries per device and per type, access to the counters, and events that carry the
 * PaymentType and device id of the device they concern, so that one subscriber can tell the
 * devices apart. Status changes, by contrast, carry only a PaymentStatus for the service as a
 * whole.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using draveza.model.Payment;
using draveza.service.payment.device;

namespace Services
{
    public delegate void PaymentMoneyInsertedHandler(PaymentType paymentType, string deviceId, decimal amount);

    public delegate void PaymentStatusChangedHandler(PaymentStatus status);

    public delegate void PaymentMessageReceivedHandler(PaymentType paymentType, string deviceId, string message);

    public delegate void PaymentRefusedHandler(PaymentType paymentType, string deviceId, int status);

    public delegate void PaymentRefundHandler(PaymentType paymentType, string deviceId, decimal amount);

    /// <summary>
    /// The payment service as the gRPC adapter, the hosted initializer and the counters see it.
    /// </summary>
    public interface IPaymentService
    {
        /// <summary>
        /// Devices are reached through the IPaymentDevice contract, the one that
        /// PayterPvpPaymentDevice exports.
        /// </summary>
        List<IPaymentDevice> PaymentDevicePlugins { get; }

        /// <summary>Set by DisableCounterForOneSession until the next session opens: the counters count nothing.</summary>
        bool CounterDisabledForOneSession { get; }

        event PaymentMoneyInsertedHandler MoneyInsertedEvent;
        event PaymentStatusChangedHandler StatusChangedEvent;
        event PaymentMessageReceivedHandler MessageReceivedEvent;
        event PaymentRefusedHandler PaymentRefusedEvent;
        event PaymentRefundHandler PaymentRefundEvent;

        Task<bool> InitializeAsync();
        /// <summary>
        /// Opening and resuming take the same pair: an amount and the payment types allowed for
        /// that session.
        /// </summary>
        Task<bool> OpenSessionAsync(decimal amount, IReadOnlyCollection<PaymentType> paymentTypes);
        Task<bool> CloseSessionAsync();
        Task<bool> SuspendSessionAsync();
        Task<bool> ForceOneInitializationAsync(PaymentType paymentType);
        Task<bool> ResumeSessionAsync(decimal amount, IReadOnlyCollection<PaymentType> paymentTypes);
        Task<bool> RefundAsync(decimal amount);
        Task<bool> IsAvailableAsync();
        decimal GetInsertedAmount();
        IList<DeviceData> GetConfiguredPaymentDevices();
        Task<List<PaymentType>> GetAvailablePaymentDevices();
        void SetLanguage(string language);
        void SendInfo(string info);
        bool IsInternetNeeded(PaymentType paymentType);
        /// <summary>
        /// The out parameters come first and the payment type last. The limits are asked for one
        /// payment type.
        /// </summary>
        void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount, PaymentType type);
        PaymentStatus GetStatus();
        Task<bool> AskIfTicketMissing(IReadOnlyCollection<PaymentType> paymentTypes);
        Task<IList<PaymentDevices>> GetDevicesInfo();
        Task<decimal> GetTotalCounterValueAsync();
        Task<decimal> GetCounterValueAsync(PaymentType paymentType);
        Task<bool> SetCounterValueAsync(PaymentType paymentType, decimal value);
        Task<bool> DisableCounterForOneSession();
        Task<bool> CanRefund();
        Task<bool> CanSessionBeClosed();
    }
}
