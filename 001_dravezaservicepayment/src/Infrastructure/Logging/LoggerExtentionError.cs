/*
 * Provides one source-generated ILogger extension that logs an exception at Error level, using the
 * caller's text as the whole message.
 */
using System;
using Microsoft.Extensions.Logging;

namespace draveza.service.payment.Infrastructure.Logging
{
    internal static partial class LoggerExtentionError
    {
        [LoggerMessage(
            EventId = 1900,
            Level = LogLevel.Error,
            Message = "{complement}")]
        public static partial void LogGenericError(this ILogger logger, string complement, Exception ex);
    }
}
