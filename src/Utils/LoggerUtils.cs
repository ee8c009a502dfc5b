using System;
using NLog;
using NLog.Layouts;
using NLog.Config;
using NLog.Targets;

namespace Util.SybeVo.Utils
{
    /// <summary>
    /// Utility class for logging actions in NLog.
    /// </summary>
    public static class LoggerUtils
    {
        /// <summary>
        /// Logger instance.
        /// </summary>
        private static Logger _logger;

        /// <summary>
        /// Path to log file.
        /// </summary>
        private static string _logFile = "SybeVo.log";

        /// <summary>
        /// Setup log file path.
        /// </summary>
        public static void SetupLogger()
        {
            var config = new LoggingConfiguration();

            // The relative FileName resolves against the program's folder. DeleteOldFileOnStartup
            // means each run replaces the previous log.
            var logFile = new FileTarget
            {
                FileName = _logFile,
                DeleteOldFileOnStartup = true,
                Layout = "${longdate}|${level:uppercase=true}|${message:withexception=true}"
            };

            config.AddTarget("file", logFile);
            config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, logFile));

            LogManager.Configuration = config;

            // Nothing can be logged before this runs, because _logger is still null and every Log
            // method would throw.
            _logger = LogManager.GetLogger("filelog");
        }

        /// <summary>
        /// Logs an informational message to trace file.
        /// </summary>
        /// <param name="message">Information message.</param>
        public static void LogInfo(string message)
        {
            _logger.Info(message);
        }

        /// <summary>
        /// Logs an error message to trace file.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="ex">Exception.</param>
        public static void LogError(string message, Exception ex)
        {
            _logger.Error(ex, message);
        }

        /// <summary>
        /// Logs an error message to trace file.
        /// </summary>
        /// <param name="message">Error message.</param>
        public static void LogError(string message)
        {
            _logger.Error(message);
        }
    }
}
