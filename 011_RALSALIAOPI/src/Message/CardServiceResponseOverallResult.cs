/*
 * Lists the overall result values a card service response can report, from Success and Failure to
 * error, timeout and state outcomes.
 */
namespace RALSALIA.OPI.Message
{
    public enum CardServiceResponseOverallResult
    {
        Success,
        Failure,
        PrintLastTicket,
        DeviceUnavailable,
        Aborted,
        TimedOut,
        FormatError,
        ParsingError,
        ValidationError,
        MissingMandatoryData,
        ConnectionError,
        Loggedout,
        FlowTimedOut,
        Busy
    }
}
