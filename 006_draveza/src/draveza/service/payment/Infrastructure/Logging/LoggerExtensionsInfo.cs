/*
 * Declares the payment service's structured log messages as extension methods on ILogger, so a
 * caller writes logger.LogRefundAmount(amount) instead of building text itself. Each attribute
 * ties one event id and message template to a partial method, and Microsoft.Extensions.Logging's
 * LoggerMessage source generation supplies the method bodies. The messages trace payment
 * initialization, opening, closing, suspending and resuming sessions, refunds, inserted amounts,
 * receipts, and the GPIO, physical and digital counters. The methods share no state; each call
 * only hands its arguments to the logger as named template values.
 */
using System.Device.Gpio;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.Infrastructure.Logging
{
    internal static partial class LoggerExtensionsInfo
    {
        /// <summary>
        /// Every message here logs at Information level, and the ids run from 300 to 365 with no
        /// repeats. The id, not the text, tells entries apart when two templates read the same. A
        /// bool argument such as result appears in the text as True or False.
        /// </summary>
        [LoggerMessage(300, LogLevel.Information, "Payment initialization result = {result}")]
        public static partial void LogInitializingPayment(this ILogger logger, bool result);

        /// <summary>
        /// Each placeholder has to match a parameter name for the method to build. Renaming amount
        /// without also changing {amount} breaks that match.
        /// </summary>
        [LoggerMessage(301, LogLevel.Information, "incrementing counter with {amount}")]
        public static partial void LogIncrementingCounterWith(this ILogger logger, decimal amount);

        /// <summary>
        /// Takes no arguments, so the template has no placeholders. Its text reports that the
        /// amount to add is zero and the counter is left unchanged.
        /// </summary>
        [LoggerMessage(302, LogLevel.Information, "Counter AmountToAdd =0, ingoring counter incrementation")]
        public static partial void LogAddAmountToAddIgnoringCounter(this ILogger logger);

        /// <summary>
        /// mode is the System.Device.Gpio PinMode enum and is written by its member name. For
        /// example, pin 17 with PinMode.Input logs "Opening GPIO Counter device on pin 17 in mode
        /// Input".
        /// </summary>
        [LoggerMessage(303, LogLevel.Information, "Opening GPIO Counter device on pin {pinNumber} in mode {mode}")]
        public static partial void LogOpeningGPIOCounterDeviceOnPin(this ILogger logger, int pinNumber, PinMode mode);

        /// <summary>
        /// Has the same text as event 306, so only the event id, 304 or 306, shows which call site
        /// wrote the entry.
        /// </summary>
        [LoggerMessage(304, LogLevel.Information, "Adding {amount} to counter device")]
        public static partial void LogAddingAmountToCounterDevice(this ILogger logger, decimal amount);

        [LoggerMessage(305, LogLevel.Information, "VelbetroCounterDevice - Initialization...")]
        public static partial void LogVelbetroCounterInitialization(this ILogger logger);

        /// <summary>
        /// The placeholder {Amount} is capitalized while the parameter is amount. It still binds
        /// because the generator matches placeholder and parameter names without regard to case.
        /// </summary>
        [LoggerMessage(306, LogLevel.Information, "Adding {Amount} to counter device")]
        public static partial void LogAddingAmountToCounter(this ILogger logger, decimal amount);

        /// <summary>
        /// typedCounter arrives as a finished string, so the caller formats the counters before
        /// this call.
        /// </summary>
        [LoggerMessage(307, LogLevel.Information, "Current counters : {typedCounter}")]
        public static partial void LogCurrentCountersTyped(this ILogger logger, string typedCounter);

        [LoggerMessage(308, LogLevel.Information, "Getting devices info...")]
        public static partial void LogGettingDevice(this ILogger logger);

        /// <summary>
        /// Follows event 308: the first entry marks the start, and this one carries the device
        /// description that the caller passes as a single string.
        /// </summary>
        [LoggerMessage(309, LogLevel.Information, "devices payment info : {device}")]
        public static partial void LogGettingDeviceWith(this ILogger logger, string device);

        /// <summary>
        /// Events 310, 311 and 313 take no arguments, and their texts mark the skip, start and end
        /// of payment initialization.
        /// </summary>
        [LoggerMessage(310, LogLevel.Information, "Already initialized")]
        public static partial void LogPaymentAlredyInitialized(this ILogger logger);

        [LoggerMessage(311, LogLevel.Information, "Initializing payment...")]
        public static partial void LogPaymentInitializing(this ILogger logger);

        /// <summary>
        /// The name device is resolved through the enclosing namespaces, and the plugin's
        /// PaymentType value is written in the text as its ToString result.
        /// </summary>
        [LoggerMessage(312, LogLevel.Information, "Plugin loaded : {plugin}")]
        public static partial void LogLoadedPlugin(this ILogger logger, device.PaymentType plugin);

        [LoggerMessage(313, LogLevel.Information, "Initializing payment done")]
        public static partial void LogInitializingPaymentDone(this ILogger logger);

        [LoggerMessage(314, LogLevel.Information, "OpenSession Amount = {amount}")]
        public static partial void LogOpenSessionAmount(this ILogger logger, decimal amount);

        [LoggerMessage(315, LogLevel.Information, "Payment type = {paymentType}")]
        public static partial void LogOpenSessionPaymentType(this ILogger logger, device.PaymentType paymentType);

        /// <summary>
        /// The rejected amount is logged as passed. For example, -5 logs "Trying to open negative
        /// amount session of = -5".
        /// </summary>
        [LoggerMessage(316, LogLevel.Information, "Trying to open negative amount session of = {amount}")]
        public static partial void LogOpenSessionTryingToOpenNegativeAmount(this ILogger logger, decimal amount);

        /// <summary>
        /// This text always prints False and only the status varies, whereas event 323 takes both
        /// the result and the status as arguments.
        /// </summary>
        [LoggerMessage(317, LogLevel.Information, "OpenSession final result = False, Status = {currentStatus}")]
        public static partial void LogOpenSessionFinalResultWithStatus(this ILogger logger,
            device.PaymentStatus currentStatus);

        [LoggerMessage(318, LogLevel.Information, "Counter open session = {counterOpened}")]
        public static partial void LogCounterOpenSession(this ILogger logger, bool counterOpened);

        [LoggerMessage(319, LogLevel.Information, "Open device = {id}")]
        public static partial void LogOpenSessionOpenDeviceId(this ILogger logger, string id);

        [LoggerMessage(320, LogLevel.Information, "Open succeeded on {id}")]
        public static partial void LogOpenSessionOpenDeviceIdSucceeeded(this ILogger logger, string id);

        [LoggerMessage(321, LogLevel.Information, "finalResult is {finalResult}")]
        public static partial void LogOpenSessionOpenFinalResult(this ILogger logger, bool finalResult);

        /// <summary>
        /// The ids skip from 321 to 323; this class declares no event 322.
        /// </summary>
        [LoggerMessage(323, LogLevel.Information, "OpenSession final result = {finalResult}, Status = {currentStatus}")]
        public static partial void LogOpenSessionOpenFinalResultWithStatus(this ILogger logger, bool finalResult,
            device.PaymentStatus currentStatus);

        /// <summary>
        /// Events 324 to 329 follow the close path: the status before closing, each device's close
        /// and result, the counter device's close and result, and then the final result with the
        /// status.
        /// </summary>
        [LoggerMessage(324, LogLevel.Information, "CloseSession - Current status = {currentStatus}")]
        public static partial void LogCloseSessionOpenCurrentStatus(this ILogger logger,
            device.PaymentStatus currentStatus);

        [LoggerMessage(325, LogLevel.Information, "CloseSession on device = {id}")]
        public static partial void LogCloseSessionOnDevice(this ILogger logger, string id);

        /// <summary>
        /// The same device id appears in events 325 and 326, so the two entries for one device can
        /// be paired by id.
        /// </summary>
        [LoggerMessage(326, LogLevel.Information, "CloseSession on device = {id} - Result = {currentResult}")]
        public static partial void LogCloseSessionOnDeviceResult(this ILogger logger, string id, bool currentResult);

        [LoggerMessage(327, LogLevel.Information, "Closing counter device")]
        public static partial void LogCloseSessionClosingCounterDevice(this ILogger logger);

        /// <summary>
        /// {Result} binds to result in the same case-insensitive way as {Amount} at event 306.
        /// </summary>
        [LoggerMessage(328, LogLevel.Information, "Closing counter device result : {Result}")]
        public static partial void LogCloseSessionClosingCounterDeviceResult(this ILogger logger, bool result);


        [LoggerMessage(329, LogLevel.Information, "CloseSession final result = {finalResult}, Status = {currentStatus}")]
        public static partial void LogCloseSessionFinalResult(this ILogger logger, bool finalResult,
            device.PaymentStatus currentStatus);

        [LoggerMessage(330, LogLevel.Information, "ResumeSession - Current status = {currentStatus}")]
        public static partial void LogResumeSessionCurrentStatus(this ILogger logger,
            device.PaymentStatus currentStatus);

        [LoggerMessage(331, LogLevel.Information, "ResumeSession Amount = {amount}")]
        public static partial void LogResumeSessionAmount(this ILogger logger, decimal amount);

        /// <summary>
        /// Counterpart of event 316 for resume; the negative amount is logged as given.
        /// </summary>
        [LoggerMessage(332, LogLevel.Information, "Trying to resume negatif amount session of = {amount}")]
        public static partial void LogResumeSessionNegatifAmount(this ILogger logger, decimal amount);

        /// <summary>
        /// Has the same text as event 315, so id 333 is what marks an entry from the resume path.
        /// </summary>
        [LoggerMessage(333, LogLevel.Information, "Payment type = {paymentType}")]
        public static partial void LogResumeSessionPaymentType(this ILogger logger, device.PaymentType paymentType);

        /// <summary>
        /// No arguments: the text records that the payment was not suspended before the resume and
        /// is being suspended.
        /// </summary>
        [LoggerMessage(334, LogLevel.Information, "Payment not suspended before resume. Suspend it")]
        public static partial void LogPaymentNotSuspended(this ILogger logger);

        [LoggerMessage(335, LogLevel.Information, "Refund - Current status = {currentStatus}")]
        public static partial void LogRefundCurrentStatus(this ILogger logger, device.PaymentStatus currentStatus);

        [LoggerMessage(336, LogLevel.Information, "Refund Amount = {amount}")]
        public static partial void LogRefundAmount(this ILogger logger, decimal amount);

        [LoggerMessage(337, LogLevel.Information, "GetInsertedAmount - amount = {amount}, Status = {currentStatus}")]
        public static partial void LogInsertAmountAmount(this ILogger logger, decimal amount,
            device.PaymentStatus currentStatus);

        /// <summary>
        /// not is a free string placed before "available". For example, passing "not", "A1" and a
        /// payment type logs "Payment device not available : A1, " followed by the type's text.
        /// Whatever the caller passes for the other case decides that wording.
        /// </summary>
        [LoggerMessage(338, LogLevel.Information, "Payment device {not} available : {id}, {paymentType}")]
        public static partial void LogGetAvailablePaymentAvailable(this ILogger logger, string not, string id,
            device.PaymentType paymentType);

        [LoggerMessage(339, LogLevel.Information, "Set language to devices to : {language}")]
        public static partial void LogSetLanguage(this ILogger logger, string language);

        [LoggerMessage(340, LogLevel.Information, "Send info to devices to : {info}")]
        public static partial void LogSendInfoToDevice(this ILogger logger, string info);

        [LoggerMessage(341, LogLevel.Information, "IsInternetNeeded : {paymentType}")]
        public static partial void LogIsInternetNeededPaymentType(this ILogger logger, device.PaymentType paymentType);

        [LoggerMessage(342, LogLevel.Information, "IsInternetNeeded : {paymentType} = {needed}")]
        public static partial void LogIsInternetNeededPaymentTypeNeeded(this ILogger logger,
            device.PaymentType paymentType, bool needed);

        [LoggerMessage(343, LogLevel.Information, "Disabling counter for next or current session")]
        public static partial void LogDisablingCounter(this ILogger logger);

        /// <summary>
        /// Events 344 to 347 cover re-initializing one device. Their texts mix French and English,
        /// so log searches must use the exact wording.
        /// </summary>
        [LoggerMessage(344, LogLevel.Information, "InitializeOnePayment dans le service paiement")]
        public static partial void LogInitializeOnePayment(this ILogger logger);

        [LoggerMessage(345, LogLevel.Information, "device found start reinitialisation : {id}")]
        public static partial void LogInitializeOneDeviceFound(this ILogger logger, string id);

        [LoggerMessage(346, LogLevel.Information, "device not found in PaymentDevicePlugin")]
        public static partial void LogInitializeOneDevice(this ILogger logger);

        [LoggerMessage(347, LogLevel.Information, "paiement initialise: {deviceResult}")]
        public static partial void LogPaiementInitialized(this ILogger logger, bool deviceResult);

        /// <summary>
        /// Logged for each insertion, with the device id and the amount of that one insertion.
        /// </summary>
        [LoggerMessage(348, LogLevel.Information, "Device money insertion: Id = {id} - Amount = {amount}")]
        public static partial void LogPaiementInsetedEvent(this ILogger logger, string id, decimal amount);

        /// <summary>
        /// The inserted amount and the total are joined by a slash. For example, 12 and 10 log
        /// "Amount inserted = 12/10".
        /// </summary>
        [LoggerMessage(349, LogLevel.Information, "Total amount reached, suspend all devices - Amount inserted = {insertedAmount}/{totalAmount}")]
        public static partial void LogPaiementInsetedEventToalAmountReached(this ILogger logger, decimal insertedAmount, decimal totalAmount);

        /// <summary>
        /// receiptText is written into the entry whole, so the entry grows with the receipt.
        /// </summary>
        [LoggerMessage(350, LogLevel.Information, "Bank receipt from {id}: {receiptText}")]
        public static partial void LogPaymentOnPrintReceiptEvent(this ILogger logger, string id, string receiptText);

        [LoggerMessage(351, LogLevel.Information, "Print receipt from {id}")]
        public static partial void LogPaymentOnPrintReceiptEventWithDevice(this ILogger logger, string id);

        /// <summary>
        /// Events 352 and 353 log the status before a suspend and the result after it; both texts
        /// say SuspendSession.
        /// </summary>
        [LoggerMessage(352, LogLevel.Information, "SuspendSession - Current status = {currentStatus}")]
        public static partial void LogSuspendInernalCurrentStatus(this ILogger logger,
            device.PaymentStatus currentStatus);

        [LoggerMessage(353, LogLevel.Information, "SuspendSession final result = {finalResult}, Status = {currentStatus}")]
        public static partial void LogSuspendInernalFinalResult(this ILogger logger, bool finalResult,
            device.PaymentStatus currentStatus);

        /// <summary>
        /// After this entry the ids skip 355 and 356 and resume at 357.
        /// </summary>
        [LoggerMessage(354, LogLevel.Information, "New payment status: {currentStatus}")]
        public static partial void LogUpdateStatusNewPaymentStatus(this ILogger logger, device.PaymentStatus currentStatus);

        [LoggerMessage(357, LogLevel.Information, "Digital counter initialized")]
        public static partial void LogDigitalCounterInitialized(this ILogger logger);

        [LoggerMessage(358, LogLevel.Information, "Digital counter money inserted, amount : {amount} , payment type : {paymentType}, device id : {deviceId}")]
        public static partial void LogDigitalCounterMoneyInserted(this ILogger logger, decimal amount, device.PaymentType paymentType, string deviceId);

        /// <summary>
        /// Records both the coin amount and the running total that the caller passes in. This class
        /// neither computes nor keeps the total.
        /// </summary>
        [LoggerMessage(359, LogLevel.Information, "Digital counter payment coin set amount : {amount} and save total counter {totalCounter}")]
        public static partial void LogDigitalCounterSetCoin(this ILogger logger, decimal amount, decimal totalCounter);

        [LoggerMessage(360, LogLevel.Information, "Digital counter closed status changed save value with total amout : {totalCounter}")]
        public static partial void LogDigitalCounterClosedStatus(this ILogger logger, decimal totalCounter);

        /// <summary>
        /// Logs the total read from the file, so it can be compared with the totals in events 359
        /// and 360.
        /// </summary>
        [LoggerMessage(361, LogLevel.Information, "Digital counter value from file : {totalCounter}")]
        public static partial void LogDigitalCounterValueFromFile(this ILogger logger, decimal totalCounter);

        [LoggerMessage(362, LogLevel.Information, "Physical counter initialized")]
        public static partial void LogPhysicalCounterInitialized(this ILogger logger);

        [LoggerMessage(363, LogLevel.Information, "Physical counter money inserted, amount : {amount} , payment type : {paymentType}, device id : {deviceId}")]
        public static partial void LogPhysicalCounterMoneyInserted(this ILogger logger, decimal amount, device.PaymentType paymentType, string deviceId);

        /// <summary>
        /// Unlike the digital variant at event 359, this takes no total, only the amount to push.
        /// </summary>
        [LoggerMessage(364, LogLevel.Information, "Physical counter payment coin set amount : {amount} to push")]
        public static partial void LogPhysicalCounterSetCoin(this ILogger logger, decimal amount);

        /// <summary>
        /// Mirrors event 360 for the physical counter and logs the total the caller passes when the
        /// status changes to closed.
        /// </summary>
        [LoggerMessage(365, LogLevel.Information, "Physical counter closed status changed save value with total amout : {totalCounter}")]
        public static partial void LogPhysicalCounterClosedStatus(this ILogger logger, decimal totalCounter);
    }
}
