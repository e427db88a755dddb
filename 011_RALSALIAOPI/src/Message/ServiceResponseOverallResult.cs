/*
 * Overall results of a service response. GetDeviceResponse writes Success and Failure through
 * ToString, so the member names become the text that is sent.
 */
namespace RALSALIA.OPI.Message
{
    public enum ServiceResponseOverallResult
    {
        Success,
        Failure,
        DeviceUnavailable,
        TimedOut,
        FormatError,
        ParsingError,
        ValidationError,
        MissingMandatoryData,
        ConnectionError,
        FlowTimedOut,
        Activated,
        AlreadyActivated,
        Deactivated,
        AlreadyDeactivated,
        DayClosed,
        UnknownStatus,
        Busy
    }
}
