/*
 * Payment status values from None through Error, serialized to JSON by member name.
 */
using System.Text.Json.Serialization;

namespace draveza.model.Payment
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum EPaymentStatus
    {
        None,
        Initialized,
        Opened,
        Closed,
        Suspended,
        Error
    }
}
