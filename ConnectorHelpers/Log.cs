/*
 * Wraps NLog: Init replaces the global configuration with a single file target, and Write maps the
 * integer levels from Const onto NLog levels.
 */
using NLog;
using NLog.Config;
using NLog.Targets;

namespace ConnectorHelpers {
    public static class Log {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Replaces any existing NLog configuration. Messages written before it go wherever NLog
        /// was configured otherwise.
        /// </summary>
        public static void Init(string FileName) {
            var config = new LoggingConfiguration();

            var fileTarget = new FileTarget();
            config.AddTarget("file", fileTarget);

            fileTarget.FileName = FileName;
            // Each entry is a bracketed timestamp, the bracketed level, then the message.
            fileTarget.Layout = "[${longdate}][${level}] ${message}";

            // Matches every logger name and passes everything from Debug upward to the file.
            var rule = new LoggingRule("*", LogLevel.Debug, fileTarget);
            config.LoggingRules.Add(rule);

            LogManager.Configuration = config;
        }

        public static void Write(string text, int level = Const.LOGGER_LEVEL_INFO) {
            // Null or empty text is dropped without logging.
            if (string.IsNullOrEmpty(text)) {
                return;
            }

            LogLevel logLevel;
            switch (level) {
                case Const.LOGGER_LEVEL_DEBUG:
                    logLevel = LogLevel.Debug;
                    break;
                case Const.LOGGER_LEVEL_INFO:
                    logLevel = LogLevel.Info;
                    break;
                case Const.LOGGER_LEVEL_WARNING:
                    logLevel = LogLevel.Warn;
                    break;
                case Const.LOGGER_LEVEL_ERROR:
                    logLevel = LogLevel.Error;
                    break;
                case Const.LOGGER_LEVEL_FATAL_ERROR:
                    logLevel = LogLevel.Fatal;
                    break;
                // Any unknown number, for example 7, is logged as Info.
                default:
                    logLevel = LogLevel.Info;
                    break;
            }

            logger.Log(logLevel, text);
        }
    }
}
