/*
 * Declares the payment-device contract and its shared vocabulary: payment kinds, device and
 * service status values, receipt modes, and the event delegates devices raise. Each delegate
 * passes the raising device as sender, so one handler can serve several devices. The interface
 * pairs async lifecycle calls returning success flags with synchronous queries. The lifecycle
 * calls are initialize, open with an amount, suspend, resume with a new amount, close, terminate
 * and refund. Five events report inserted money, messages, status changes, refusals and receipt
 * text.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace draveza.service.payment.device
{
    /// <summary>
    /// Serialized as the member name, not the number; the EnumMember values equal the names, so the
    /// text is the same either way.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PaymentType
    {
        /// <summary>
        /// Explicit numbers fix each kind's integer value, so reordering members does not change
        /// it.
        /// </summary>
        [EnumMember(Value = "Free")] Free = 0,
        [EnumMember(Value = "Coin")] Coin = 1,
        [EnumMember(Value = "Bill")] Bill = 2,
        [EnumMember(Value = "CreditCard")] CreditCard = 3,
        [EnumMember(Value = "QrCode")] QrCode = 4,
        [EnumMember(Value = "Online")] Online = 5,
        [EnumMember(Value = "Test")] Test = 6,
    }

    public enum PaymentDeviceStatus
    {
        /// <summary>
        /// None is the zero value, so an unset status field reads as None.
        /// </summary>
        None,
        Opened,
        Closed,
        Suspended,
        Error
    }

    public enum ReceiptTicketMode
    {
        Mandatory,
        AskCustomer,
        Optional
    }

    /// <summary>
    /// Status of the payment service (not of one device). The gRPC ProtoEPaymentStatus has the same
    /// names and numbers, so the two convert by cast.
    /// </summary>
    public enum PaymentStatus
    {
        None,
        Ready,
        Initialized,
        NotReady,
        InProgress,
        InSuspension,
        InError,
        Closed
    }

    public delegate void MoneyInsertedHandler(IPaymentDevice sender, decimal amount);

    public delegate void MessageReceivedHandler(IPaymentDevice sender, string message);

    public delegate void StatusChangedHandler(IPaymentDevice sender, PaymentDeviceStatus status);

    public delegate void PaymentRefusedHandler(IPaymentDevice sender, int status);

    public delegate void PrintReceiptHandler(IPaymentDevice sender, string receiptText);

    public interface IPaymentDevice
    {
        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;
        public bool CanRefund { get; }
        public bool IsCounted { get; }
        public bool CanSessionBeClosed { get; }
        Task<bool> IsAvailable();
        Task<bool> InitializeAsync();
        Task<bool> TerminateAsync();
        Task<bool> OpenAsync(decimal amount);
        Task<bool> CloseAsync();
        Task<bool> SuspendAsync();
        Task<bool> ResumeAsync(decimal newAmount);
        Task<bool> RefundAsync(decimal amount);
        PaymentType GetPaymentType();
        decimal GetInsertedAmount();
        string GetId();
        PaymentDeviceStatus GetStatus();
        bool IsStandalone();
        bool IsInternetNeeded();
        void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount);
        void SetLanguage(string language);
        public void SendInfo(string info);
        public ReceiptTicketMode GetReceiptTicketMode();
    }
}
