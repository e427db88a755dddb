using NLog;
using NLog.Config;

namespace draveza.toolkit.configuration
{
    /// <summary>
    /// Static helpers that resolve folder keywords in configured paths and apply a log level at
    /// runtime.
    /// </summary>
    public class ConfigurationHelper
    {
        private static readonly string DRAVEZA_DATA_KEYWORD = "{DravezaData}";
        private static readonly string DRAVEZA_APP_KEYWORD = "{DravezaApp}";
        private static readonly string DRAVEZA_SERVICE_APP_KEYWORD = "{DravezaServiceApp}";
        private static readonly string DRAVEZA_STATIC_KEYWORD = "{DravezaStatic}";
        private static readonly string SERVICE_CONFIG_KEYWORD = "{ServiceConfig}";
        private static readonly string DRAVEZA_TOOL_KEYWORD = "{DravezaTool}";
        private static readonly string DRAVEZA_STATIC_CONFIG_FOLDER_KEYWORD = "{DravezaServiceStaticConfigFolder}";

        /// <summary>
        /// Replaces the folder keywords (such as {DravezaData} and {DravezaApp}) used in json config by their paths.
        /// </summary>
        /// <param name="path">Path to parse</param>
        /// <param name="projectInformations">Use to get right folder</param>
        /// <param name="serviceName">Use by service config to get right folder</param>
        /// <returns>Path parsed</returns>
        public static string ParsePath(string path, IProjectInformations projectInformations, string serviceName = "")
        {
            // Plain case-sensitive text replacement, and unknown keywords stay in the result. For
            // example, "{DravezaData}/logs" with data folder "/opt/draveza/data" gives
            // "/opt/draveza/data/logs".
            string result = path.Replace(DRAVEZA_DATA_KEYWORD, projectInformations.GetDataFolder());
            result = result.Replace(DRAVEZA_APP_KEYWORD, projectInformations.GetAppFolder());
            result = result.Replace(DRAVEZA_STATIC_KEYWORD, projectInformations.GetStaticFolder());
            result = result.Replace(DRAVEZA_TOOL_KEYWORD, projectInformations.GetToolsPath());

            // Without a service name, the three service keywords are left literally in the path.
            if (!string.IsNullOrEmpty(serviceName))
            {
                result = result.Replace(SERVICE_CONFIG_KEYWORD, projectInformations.GetServiceConfigurationFolder(serviceName));
                result = result.Replace(DRAVEZA_SERVICE_APP_KEYWORD, projectInformations.GetServiceAppFolder(serviceName));
                result = result.Replace(DRAVEZA_STATIC_CONFIG_FOLDER_KEYWORD, projectInformations.GetServiceStaticConfigurationFolder(serviceName));
            }

         return result;
        }
        
        /// <summary>
        /// Allow to set nlog configuration from config.
        /// </summary>
        /// <param name="logLevel">Log level.</param>
        public static void ConfigureNLogLogger(LogLevel logLevel)
        {
            // Without a loaded NLog configuration, nothing changes and the level is silently not
            // applied.
            if (LogManager.Configuration != null &&
                LogManager.Configuration.LoggingRules != null)
            {
                foreach (LoggingRule loggingRule in LogManager.Configuration.LoggingRules)
                {
                    // Each rule logs from logLevel up to Fatal. For example, Warn enables Warn,
                    // Error and Fatal.
                    loggingRule.SetLoggingLevels(logLevel, LogLevel.Fatal);
                }

                LogManager.GlobalThreshold = logLevel;
                // Applies the new rules to loggers that already exist, not only to ones created
                // later.
                LogManager.ReconfigExistingLoggers();
            }
        }

        /// <summary>
        /// The NLog level of a Microsoft.Extensions.Logging level.
        /// </summary>
        public static LogLevel ConvertMicrosoftLogLevel(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            switch (logLevel)
            {
                case Microsoft.Extensions.Logging.LogLevel.Trace: return LogLevel.Trace;
                case Microsoft.Extensions.Logging.LogLevel.Debug: return LogLevel.Debug;
                case Microsoft.Extensions.Logging.LogLevel.Information: return LogLevel.Info;
                case Microsoft.Extensions.Logging.LogLevel.Warning: return LogLevel.Warn;
                case Microsoft.Extensions.Logging.LogLevel.Error: return LogLevel.Error;
                case Microsoft.Extensions.Logging.LogLevel.Critical: return LogLevel.Fatal;
                default: return LogLevel.Off;
            }
        }
    }
}
