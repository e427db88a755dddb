/*
 * Declares the error-level log entries of the payment service, with event ids 901 to 906, as
 * ILogger extension methods whose bodies come from the logging source generator.
 */
using System;

using Microsoft.Extensions.Logging;

using draveza.service.payment.device;

namespace draveza.service.payment.Infrastructure.Logging
{
    internal static partial class LoggerExtentionError
    {

        /// <summary>
        /// The Exception parameter has no placeholder, so the generator hands it to the logger as
        /// the entry's exception and the text is only the caller's complement.
        /// </summary>
        [LoggerMessage(EventId = 901, Level = LogLevel.Error, Message = "{complement}")]
        public static partial void LogGenericError(this ILogger logger, string complement, Exception exception);

        /// <summary>
        /// Only the exception's message string is logged here, with no exception object, so no
        /// stack trace is attached.
        /// </summary>
        [LoggerMessage(EventId = 902, Level = LogLevel.Error, Message = "Exception raised during CloseSessionInternal see details => {message}")]
        public static partial void LogErrorDuringCloseSession(this ILogger logger, string message);

        [LoggerMessage(EventId = 903, Level = LogLevel.Error, Message = "Payment not suspended before refund")]
        public static partial void LogRefundPaymentNotSuspendedBeforeRefound(this ILogger logger);

        [LoggerMessage(EventId = 904, Level = LogLevel.Error, Message = "Error when initializing device {id}")]
        public static partial void LogErrorWhenInitializingDevice(this ILogger logger, string id, Exception exception);

        [LoggerMessage(EventId = 905, Level = LogLevel.Error, Message = "PaymentDeviceOnMoneyInsertedEvent : timed out for SuspendSessionAsync")]
        public static partial void LogPaymentInsetedEventTimedOut(this ILogger logger);

        [LoggerMessage(EventId = 906, Level = LogLevel.Error, Message = "## Request : {methodeName} in error ")]
        public static partial void LogRequestError(this ILogger logger, string methodeName);

    }
}
