using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace draveza.model
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum TimeIncrementType
    {
        /// <summary>
        /// JsonStringEnumConverter ignores EnumMember; the member names give the same text anyway.
        /// </summary>
        [EnumMember(Value = "Pulse")]
        Pulse, // Machine is in pulse
        [EnumMember(Value = "Coin")]
        Coin // Machine is in Coin (aka time) mode
    }
}
