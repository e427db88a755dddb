/*
 * Washer states with numeric codes 0 to 13, serialized by name. Unlike DryerStatus, Free is 1
 * here, and 0 means busy with power-up.
 */
using System.Text.Json.Serialization;

namespace draveza.model
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WasherStatus
    {
        BusyWithPowerUp = 0,
        Free = 1,
        BusyWithWash = 2,
        Paused = 3,
        StopContinueMode = 4,
        DoneAndInError = 5,
        DoneDoorNotOpened = 6,
        DownloadingFirmware = 7,
        Menu = 8,
        BusyRestarting = 9,
        FreeWithError = 10,
        DelayedStart = 11,
        ReadyForPayment = 12,
        PaymentReceived = 13
    }
}
