/*
 * Payment kinds, with Free fixed at 0 and the rest numbered 1 to 6 in order, serialized by name.
 */
using System.Text.Json.Serialization;

namespace draveza.model.Payment
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum EPaymentType
    {
        Free=0,
        Coin,
        Bill,
        CreditCard,
        QrCode,
        Online,
        Test
    }
}
