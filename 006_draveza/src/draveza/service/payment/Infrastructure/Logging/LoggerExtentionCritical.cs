/*
 * Declares the critical-level log entries of the payment service as partial extension methods on
 * ILogger, whose bodies the Microsoft.Extensions.Logging source generator builds from each
 * LoggerMessage attribute. Each method carries a fixed event id from 401 to 417, so callers log a
 * failure by calling the named method on any logger, and monitoring can match entries by id rather
 * than by text. Parameters are bound to the message placeholders by name, and the device namespace
 * import supplies the PaymentStatus type used by one entry.
 */
using Microsoft.Extensions.Logging;

using draveza.service.payment.device;

namespace draveza.service.payment.Infrastructure.Logging
{
    internal static partial class LoggerExtentionCritical
    {

        /// <summary>
        /// The generated body checks that the Critical level is enabled before formatting, then
        /// writes the message with path substituted for the {path} placeholder.
        /// </summary>
        [LoggerMessage(EventId = 401, Level = LogLevel.Critical, Message = "Error while opening counter device configuration. File path = {path}")]
        public static partial void LogErrorWhileOpeningCounter(this ILogger logger, string path);

        /// <summary>
        /// Takes nothing besides the logger because the template has no placeholders.
        /// </summary>
        [LoggerMessage(EventId = 402, Level = LogLevel.Critical, Message = "Empty path : ScriptCounterDevice probably not initialized or missing fields in configuration")]
        public static partial void LogScriptCounterDeviceNotInitialized(this ILogger logger);

        [LoggerMessage(EventId = 403, Level = LogLevel.Critical, Message = "docker script at {dockerScriptPath}, queue at {pathToQueue} and script at {scriptPath} : one of them is missing !")]
        public static partial void LogDockerScriptMissingAt(this ILogger logger, string dockerScriptPath, string pathToQueue, string scriptPath);

        /// <summary>
        /// Both arguments are PaymentStatus values rendered into the text, so the entry shows the
        /// status required to start counting next to the status actually found.
        /// </summary>
        [LoggerMessage(EventId = 404, Level = LogLevel.Critical, Message = "Cannot beginning to count on session opening : status should be {requiredStatus} : status = {status}. Finishing counting before starting new")]
        public static partial void LogCannotBeginningToCountOnSession(this ILogger logger, PaymentStatus requiredStatus, PaymentStatus status);

        [LoggerMessage(EventId = 405, Level = LogLevel.Critical, Message = "Cannot open payment configuration at {configurationFile}")]
        public static partial void LogCannotOpenPaymentConfigurationAt(this ILogger logger, string configurationFile);

        [LoggerMessage(EventId = 406, Level = LogLevel.Critical, Message = "Cannot load devices => Initialization failed !")]
        public static partial void LogCannotLoadDevice(this ILogger logger);

        [LoggerMessage(EventId = 407, Level = LogLevel.Critical, Message = "Cannot initialize devices => Initialization failed !")]
        public static partial void LogCannotInitializeDevice(this ILogger logger);

        [LoggerMessage(EventId = 408, Level = LogLevel.Critical, Message = "Cannot initialize counter device !")]
        public static partial void LogCannotInitializeCounterDevice(this ILogger logger);

        [LoggerMessage(EventId = 409, Level = LogLevel.Critical, Message = "No payment type provided !")]
        public static partial void LogNoPaymentTypeProvided(this ILogger logger);

        /// <summary>
        /// The three decimals fill {minAmount}, {amount} and {maxAmount} by matching parameter
        /// names, so a parameter and its placeholder must be renamed together.
        /// </summary>
        [LoggerMessage(EventId = 410, Level = LogLevel.Critical, Message = "Trying to open session with an amount that is out of min and max amount : {minAmount} >= {amount} <= {maxAmount}")]
        public static partial void LogOpenSessionTryingToOpenSessionWith(this ILogger logger, decimal minAmount, decimal amount, decimal maxAmount);

        [LoggerMessage(EventId = 411, Level = LogLevel.Critical, Message = "Can't open multiple standalone devices : {id} is standalone")]
        public static partial void LogOpenSessionMultipleStandaloneDevice(this ILogger logger, string id);

        [LoggerMessage(EventId = 412, Level = LogLevel.Critical, Message = "No valid payment device to use !")]
        public static partial void LogOpenSessionNoValidPaymentDevice(this ILogger logger);

        /// <summary>
        /// Same text as event 410, so only the event id 413 tells an out-of-range amount on a
        /// resumed session apart from one raised while opening a session.
        /// </summary>
        [LoggerMessage(EventId = 413, Level = LogLevel.Critical, Message = "Trying to open session with an amount that is out of min and max amount : {minAmount} >= {amount} <= {maxAmount}")]
        public static partial void LogResumeSessionTryingToOpenSessionWith(this ILogger logger, decimal minAmount, decimal amount, decimal maxAmount);

        [LoggerMessage(EventId = 414, Level = LogLevel.Critical, Message = "Cannot initialize device {id}")]
        public static partial void LogCannotInitializeDeviceId(this ILogger logger, string id);

        [LoggerMessage(EventId = 415, Level = LogLevel.Critical, Message = "All device status are in error")]
        public static partial void LogPaymentStatusAreInError(this ILogger logger);

        /// <summary>
        /// result is a nullable bool, so the text can carry a missing outcome as well as true or
        /// false.
        /// </summary>
        [LoggerMessage(EventId = 416, Level = LogLevel.Critical, Message = "Cannot print bank receipt for {id}: {result}")]
        public static partial void LogPaymentPrintReceiptEventCannotPrintBank(this ILogger logger, string id, bool? result);

        [LoggerMessage(EventId = 417, Level = LogLevel.Critical, Message = "Cannot add bank receipt for {id}: {result}")]
        public static partial void LogPaymentPrintReceiptEventCannotAddBank(this ILogger logger, string id, bool? result);
    }
}
