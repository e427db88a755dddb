/*
 * Declares trace-level log calls as ILogger extension methods whose bodies the LoggerMessage
 * source generator writes from each attribute, so callers pass typed arguments instead of building
 * strings. Event ids run from 200 to 203.
 */
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.Infrastructure.Logging;

internal static partial class LoggerExtensionsTrace
{
    /// <summary>
    /// The {cancelled} placeholder binds to the cancelled parameter by name, not by position, so
    /// renaming only one of them makes the declaration and its template disagree.
    /// </summary>
    [LoggerMessage(
        EventId = 200,
        Level = LogLevel.Trace,
        Message = "ListenStatusChanged start : isCancelled {cancelled}")]
    public static partial void LogListenStatusChanged(this ILogger logger, bool cancelled);

    [LoggerMessage(
        EventId = 201,
        Level = LogLevel.Trace,
        Message = "Adding {amount} to counter device on pin {pinNumber}")]
    public static partial void LogAddingAmountToDeviceOnPin(this ILogger logger, decimal amount, int pinNumber);

    [LoggerMessage(
        EventId = 202,
        Level = LogLevel.Trace,
        Message = "ListenStatusChanged : isCancelled {cancelled}")]
    public static partial void LogListenStatusChangedIsCancelled(this ILogger logger, bool cancelled);

    [LoggerMessage(
        EventId = 203,
        Level = LogLevel.Trace,
        Message = "ListenStatusChanged end")]
    public static partial void LogListenStatusChangedEnd(this ILogger logger);
}
