/*
 * Enumerations for hardware status, driver kind, machine kind and door state, all written to and
 * read from JSON as member names through the System.Text.Json string enum converter.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace draveza.model
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum HardwareStatus
    {
        Unknown,
        Free,
        Busy,
        Error
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DriverType
    {
        Rs485,
        Relay,
        Fake,
        Velbetro,
        VelbetroMulti,
        Electrolux
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MachineType
    {
        /// <summary>
        /// Each EnumMember value equals its member name, so the JSON text is the same name either
        /// way.
        /// </summary>
        [EnumMember(Value ="Washer")]
        Washer,
        [EnumMember(Value = "Dryer")]
        Dryer,
        [EnumMember(Value = "Other")]
        Other
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DoorState
    {
        /// <summary>
        /// Open is 0 and Closed is 1, and Unknown lies outside that pair at -1.
        /// </summary>
        Unknown = -1,
        Open = 0,
        Closed = 1
    }
}
