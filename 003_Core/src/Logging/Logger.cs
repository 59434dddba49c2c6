/*
 * Process-wide static logging front end over one Microsoft.Extensions.Logging ILogger. Initialize
 * must run before any Log call, because the logger field starts null and every Log overload
 * dereferences it.
 */
using System;
using Common.Annotations;
using Microsoft.Extensions.Logging;

namespace Core.Logging
{
    public static class Logger
    {
        private static ILogger _logger;
        /// <summary>
        /// Never assigned, so every entry uses the default event id. It is also passed as the state
        /// argument, which the formatter lambdas ignore.
        /// </summary>
        private static readonly EventId EvId;


        public static void Initialize([NotNull] ILogger loggerInstance)
        {
            _logger = loggerInstance ?? throw new ArgumentNullException(nameof(loggerInstance));
        }

        public static void Log(string message, LogLevel logLevel = LogLevel.Information)
        {
            _logger.Log(logLevel, EvId, EvId, null, (o, exception) => message);
        }

        public static void Log(Exception ex, LogLevel logLevel = LogLevel.Critical)
        {
            _logger.Log(logLevel, EvId, EvId, null, (o, exception) => ex.ToString());
        }

        /// <summary>
        /// Puts the message first and the full exception text, stack trace included, on the next
        /// line.
        /// </summary>
        public static void Log(Exception ex, string message, LogLevel logLevel = LogLevel.Critical)
        {
            _logger.Log(logLevel, EvId, EvId, null,
                (o, exception) => message + Environment.NewLine + ex.ToString());
        }
    }
}
