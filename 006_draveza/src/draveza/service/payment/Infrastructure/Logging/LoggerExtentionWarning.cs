/*
 * Declares warning-level log calls as ILogger extension methods, each generated from its
 * LoggerMessage attribute into a method that checks whether Warning is enabled before it formats
 * anything. Event ids run from 800 to 817 in declaration order, one per method, so a new entry
 * takes the next free id. Placeholders bind to parameters by name, and PaymentStatus and
 * PaymentType values from the device namespace are passed as structured arguments rather than
 * preformatted text.
 */
using Microsoft.Extensions.Logging;
using draveza.service.payment.device;

namespace draveza.service.payment.Infrastructure.Logging;

internal static partial class LoggerExtentionWarning
{
    /// <summary>
    /// This method takes no arguments, so the generator emits a fixed message; 801, 802, 803, 805,
    /// 807 and 809 are built the same way.
    /// </summary>
    [LoggerMessage(
        EventId = 800,
        Level = LogLevel.Warning,
        Message = "Cannot Initialize velbetro, velbetro service might not be up")]
    public static partial void LogCannotInitializeVelbetro(this ILogger logger);

    [LoggerMessage(
        EventId = 801,
        Level = LogLevel.Warning,
        Message = "Cannot connect to velbetro service")]
    public static partial void LogCannotConnectVelbetroService(this ILogger logger);

    [LoggerMessage(
        EventId = 802,
        Level = LogLevel.Warning,
        Message = "velbetroCounter's amountToIncrement=0, not asking for counter to increment 0 and returning true")]
    public static partial void LogVelbetroCounterNoAskingToIncrement(this ILogger logger);
    /// <summary>
    /// This method only records the fallback that its message names; it takes no value and does not
    /// replace anything itself.
    /// </summary>
    [LoggerMessage(
        EventId = 803,
        Level = LogLevel.Warning,
        Message = "Amount base should not be 0. Using 1 instead")]
    public static partial void LogAmountBaseShouldNotBe0(this ILogger logger);
    /// <summary>
    /// Two PaymentStatus values are logged, the required one and the one actually found, each bound
    /// by name to {requiredStatus} and {status}.
    /// </summary>
    [LoggerMessage(
        EventId = 804,
        Level = LogLevel.Warning,
        Message = "Cannot react to close session, Forcing finishing counting : status should be {requiredStatus} : status = {status}")]
    public static partial void LogConnotReactToCloseSession(this ILogger logger, PaymentStatus requiredStatus, PaymentStatus status);
    [LoggerMessage(
        EventId = 805,
        Level = LogLevel.Warning,
        Message = "OpenSession - Closing already in progress => can't OpenSession")]
    public static partial void LogOpenSessionClosingAlreadyInProgress(this ILogger logger);
    /// <summary>
    /// The amount is a decimal and the id a string; 810 and 813 use the same parameter pair, in the
    /// same order, for resume and refund failures.
    /// </summary>
    [LoggerMessage(
        EventId = 806,
        Level = LogLevel.Warning,
        Message = "Cannot open session of {amount} to device : {id}")]
    public static partial void LogOpenSessionCannotOpenSession(this ILogger logger, decimal amount, string id);
    [LoggerMessage(
        EventId = 807,
        Level = LogLevel.Warning,
        Message = "CloseSession - Closing already in progress => ignore")]
    public static partial void LogCloseSessionClosingAlreadyInProgress(this ILogger logger);
    [LoggerMessage(
        EventId = 808,
        Level = LogLevel.Warning,
        Message = "Cannot close device : {id}")]
    public static partial void LogCloseSessionCannotCloseDevice(this ILogger logger, string id);
    [LoggerMessage(
        EventId = 809,
        Level = LogLevel.Warning,
        Message = "Cannot close counter device")]
    public static partial void LogCloseSessionCannotCloseCounterDevice(this ILogger logger);
    [LoggerMessage(
        EventId = 810,
        Level = LogLevel.Warning,
        Message = "Cannot resume session of {amount} to device : {id}")]
    public static partial void LogResumeSessionCannotResume(this ILogger logger, decimal amount, string id);
    /// <summary>
    /// This entry logs at Warning level whatever finalResult is, so a true result still appears as
    /// a warning alongside the current status.
    /// </summary>
    [LoggerMessage(
        EventId = 811,
        Level = LogLevel.Warning,
        Message = "ResumeSession final result = {finalResult}, Status = {currentStatus}")]
    public static partial void LogResumeSessionFinalResult(this ILogger logger, bool finalResult, PaymentStatus currentStatus);
    /// <summary>
    /// 812 carries only the device id, while 813 also records the amount.
    /// </summary>
    [LoggerMessage(
        EventId = 812,
        Level = LogLevel.Warning,
        Message = "Device {id} cannot refund !")]
    public static partial void LogRefundDeviceCannotRefund(this ILogger logger, string id);
    [LoggerMessage(
        EventId = 813,
        Level = LogLevel.Warning,
        Message = "Cannot refund of {amount} to device : {id}")]
    public static partial void LogRefundDeviceCannotRefundWith(this ILogger logger, decimal amount, string id);
    /// <summary>
    /// 814 to 816 share the (id, paymentType) shape, so the device id and its PaymentType become
    /// separate structured fields.
    /// </summary>
    [LoggerMessage(
        EventId = 814,
        Level = LogLevel.Warning,
        Message = "Payment device needs ticket printer that is not available : {id}, {paymentType}")]
    public static partial void LogGetAvailablePaymentDeviceNeedsTicketPrinter(this ILogger logger, string id, PaymentType paymentType);
    [LoggerMessage(
        EventId = 815,
        Level = LogLevel.Warning,
        Message = "Can't use this device that needs a ticket printer: {id}, {paymentType}")]
    public static partial void LogGetAvailablePaymentCanTUseThisDevice(this ILogger logger, string id, PaymentType paymentType);
    [LoggerMessage(
        EventId = 816,
        Level = LogLevel.Warning,
        Message = "Payment device needs internet and no connection available : {id}, {paymentType}")]
    public static partial void LogGetAvailablePaymentNeedsINternetAndConnection(this ILogger logger, string id, PaymentType paymentType);
    [LoggerMessage(
        EventId = 817,
        Level = LogLevel.Warning,
        Message = "Cannot suspend device : {id}")]
    public static partial void LogSuspendInternalCannotSuspendDevice(this ILogger logger, string id);
}
