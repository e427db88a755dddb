/*
 * Dryer states with fixed numeric codes, written to and read from JSON by member name because of
 * the string enum converter.
 */
using System.Text.Json.Serialization;

namespace draveza.model
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum DryerStatus
    {
        Free = 0,
        MachineInMenuMode = 200,
        MachineIsRunning = 201,
        IllegalProgramSelected = 202,
        NoError = 210,
        IllegalProgram = 211,
        WrongPaymentMethod = 212,
        NotFree = 213

    }
}
