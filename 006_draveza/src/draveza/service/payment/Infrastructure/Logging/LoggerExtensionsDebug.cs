/*
 * Defines debug-level log calls for the payment service as ILogger extension methods. They cover
 * counter-device updates, payment status changes, bank receipt printing, request tracing, internet
 * checks and counter start-up. Each partial method is bound by its LoggerMessage attribute to an
 * event id from 100 to 115, the Debug level and a message template whose placeholders are filled
 * from parameters of the same name. Nothing here holds state, so callers may use them on any
 * ILogger in any order.
 */
using System;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.Infrastructure.Logging
{
    internal static partial class LoggerExtensionsDebug
    {
        /// <summary>
        /// The template is built from two joined string literals, which still form one constant
        /// attribute argument; its five placeholders map to the five parameters after the logger.
        /// </summary>
        [LoggerMessage(EventId = 100, Level = LogLevel.Debug, Message = "Adding {amount} to counter device on pin " +
            "{pinNumber} using docker script at {dockerScriptPath} and queue at {pathToQueue} and script at {scriptPath}")]
        public static partial void LogAddingAmountToCounterDeviceWithScript(
            this ILogger logger, decimal amount, int pinNumber, string dockerScriptPath, string pathToQueue, string scriptPath);

        [LoggerMessage(EventId = 101, Level = LogLevel.Debug, Message = "{amount} Added to counter")]
        public static partial void LogAmountAddedToScriptCounter(
            this ILogger logger, decimal amount);

        [LoggerMessage(EventId = 102, Level = LogLevel.Debug, Message = "Do not add to counter on PaymentDeviceOnMoneyInsertedEvent : CanRefund : {canRefund} isCounted : {isCounted}")]
        public static partial void LogDoNotAddToCounterOnInsertedEvent(
            this ILogger logger, bool canRefund, bool isCounted);

        [LoggerMessage(EventId = 103, Level = LogLevel.Debug, Message = "Counter device disabled")]
        public static partial void LogCounterDeviceDisabled(
            this ILogger logger);

        [LoggerMessage(EventId = 104, Level = LogLevel.Debug, Message = "Adding {amount} for {type} to counter device")]
        public static partial void LogAddingAmountForType(
            this ILogger logger, decimal amount, device.PaymentType type);

        [LoggerMessage(EventId = 105, Level = LogLevel.Debug, Message = "Counter disabled so nothing counted")]
        public static partial void LogCounterDisabledSoNothingCounted(
            this ILogger logger);

        [LoggerMessage(EventId = 106, Level = LogLevel.Debug, Message = "Storing encrypted counter value : {text}")]
        public static partial void LogStoringEncryptedCounterValue(
            this ILogger logger, string text);

        /// <summary>
        /// The template names guid before status while the parameters come in the other order;
        /// placeholders are matched to parameters by name, not position, so each value still lands
        /// in its own slot.
        /// </summary>
        [LoggerMessage(EventId = 107, Level = LogLevel.Debug, Message = "Guid = {guid} - Status = {status}")]
        public static partial void LogPaymentListenStatusChangedWith(
            this ILogger logger, device.PaymentStatus status, Guid guid);

        [LoggerMessage(EventId = 108, Level = LogLevel.Debug, Message = "Can't write the message because the request is complete.")]
        public static partial void LogCantWriteTheMessageRequestIsColmplete(
            this ILogger logger);

        [LoggerMessage(EventId = 109, Level = LogLevel.Debug, Message = "Min amount = {min}, Max amount = {max}")]
        public static partial void LogGetMinAmountFoType(
            this ILogger logger, decimal min, decimal max);

        /// <summary>
        /// The result is nullable so a missing outcome can still be logged; this and the next
        /// method share one shape and are told apart by event ids 110 and 111.
        /// </summary>
        [LoggerMessage(EventId = 110, Level = LogLevel.Debug, Message = "Bank receipt print result for {id}: {result}")]
        public static partial void LogPaymentPrintReceiptEventBankPrint(
            this ILogger logger, string id, bool? result);

        [LoggerMessage(EventId = 111, Level = LogLevel.Debug, Message = "Bank receipt add result for {id}: {result}")]
        public static partial void LogPaymentPrintReceiptEventBankAddResult(
            this ILogger logger, string id, bool? result);

        /// <summary>
        /// Pairs with LogRequestEnd through the same methodeName value, so the --&gt; and &lt;--
        /// lines of one request can be matched in a trace.
        /// </summary>
        [LoggerMessage(EventId = 112, Level = LogLevel.Debug, Message = "--> Appel Request : {methodeName}")]
        public static partial void LogRequestBegin(
            this ILogger logger, string methodeName);

        [LoggerMessage(EventId = 113, Level = LogLevel.Debug, Message = "<-- Appel Request succeded : {methodeName}")]
        public static partial void LogRequestEnd(
            this ILogger logger, string methodeName);

        /// <summary>
        /// The placeholders {Url}, {Timeout} and {ExceptionStr} bind to the lower-case parameters
        /// because name matching ignores case. The failure arrives as text, not as an Exception
        /// object.
        /// </summary>
        [LoggerMessage(EventId = 114, Level = LogLevel.Debug, Message = "Cannot connect to {Url} with timeout {Timeout}ms : {ExceptionStr}")]
        public static partial void LogCheckInternetFailed(
            this ILogger logger, string url, int timeout, string exceptionStr);

        /// <summary>
        /// The exception parameter has no placeholder; an Exception parameter is attached to the
        /// log entry as its exception rather than written into the message.
        /// </summary>
        [LoggerMessage(EventId = 115, Level = LogLevel.Debug, Message = "Cannot initilalize counter {CounterName} ")]
        public static partial void LogCounterInitFailed(
            this ILogger logger, string counterName, Exception exception);
    }
}
