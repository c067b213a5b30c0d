/*
 * Static front end to a shared logger from the Lleap logging library. The logger is built once,
 * when the class is first used, from the application settings, with the log folder replaced by the
 * one from the shared base-folder configuration. Each public overload is routed by level to one of
 * two dispatchers, one for format strings with arguments and one for an exception with a message.
 * Any error raised while writing is sent to Serilog's SelfLog rather than to the caller, so
 * logging calls never throw from the logger itself.
 */
using Lleap.Common.Configs;
using Lleap.Common.Logger;
using Lleap.Common.Logger.Enums;
using Lleap.Common.Logger.Models;
using Serilog.Debugging;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Runtime.CompilerServices;

namespace LaunchPortal
{
    public static class Log
    {
        /// <summary>
        /// Built during type initialization. If GetLoggerConfiguration throws, the first use of Log
        /// raises a TypeInitializationException, and later uses fail the same way.
        /// </summary>
        private static ILogger _logger = LoggerFactory.Logger(GetLoggerConfiguration());

        /// <summary>
        /// Full path of the current log file, as resolved by the logger's configuration.
        /// </summary>
        public static string FilePath => _logger.Config.CompleteLoggingFilePath;

        public static void Info(string format) => SendToLogger(format, new object[0], LoggingLevel.Info);

        public static void Info(string format, params object[] args) => SendToLogger(format, args, LoggingLevel.Info);

        public static void Info(Exception ex, string message) => SendExceptionToLogger(message, ex, LoggingLevel.Info);

        public static void Warning(string format) => SendToLogger(format, new object[0], LoggingLevel.Warning);

        public static void Warning(string format, params object[] args) => SendToLogger(format, args, LoggingLevel.Warning);

        public static void Warning(Exception ex, string message) => SendExceptionToLogger(message, ex, LoggingLevel.Warning);

        public static void Error(string format) => SendToLogger(format, new object[0], LoggingLevel.Error);

        public static void Error(string format, params object[] args) => SendToLogger(format, args, LoggingLevel.Error);

        public static void Error(Exception ex, string message) => SendExceptionToLogger(message, ex, LoggingLevel.Error);

        /// <summary>
        /// The Debug case can be reached only through the default mapping, since no public method
        /// passes Debug. Levels that are not listed are written as Info.
        /// </summary>
        private static void SendToLogger(string format, object[] args, LoggingLevel level)
        {
            try
            {
                switch (level)
                {
                    case LoggingLevel.Debug:
                        _logger.Debug(format, args);
                        break;
                    case LoggingLevel.Warning:
                        _logger.Warn(format, args);
                        break;
                    case LoggingLevel.Info:
                        _logger.Info(format, args);
                        break;
                    case LoggingLevel.Error:
                        _logger.Error(format, args);
                        break;
                    default:
                        _logger.Info(format, args);
                        break;
                }
            }
            catch (Exception ex)
            {
                // SelfLog writes only if Serilog's self-log output has been enabled; otherwise
                // this message is dropped.
                SelfLog.WriteLine(string.Format("Failed to write to log. Original Message: {0}, Args: {1}. Logger Error: {2}", format, args, ex.Message));
            }
        }

        /// <summary>
        /// Same level routing as SendToLogger, except that levels not listed fall back to Error
        /// instead of Info.
        /// </summary>
        private static void SendExceptionToLogger(string message, Exception exception, LoggingLevel level)
        {
            try
            {
                switch (level)
                {
                    case LoggingLevel.Debug:
                        _logger.Debug(message, exception);
                        break;
                    case LoggingLevel.Info:
                        _logger.Info(message, exception);
                        break;
                    case LoggingLevel.Error:
                        _logger.Error(message, exception);
                        break;
                    case LoggingLevel.Warning:
                        _logger.Warn(message, exception);
                        break;
                    default:
                        _logger.Error(message, exception);
                        break;
                }
            }
            catch (Exception ex)
            {
                SelfLog.WriteLine("Failed to write to log. Original Message: " + message + ". Logger Error: " + ex.Message);
            }
        }

        private static Lleap.Common.Logger.Models.Configuration GetLoggerConfiguration()
        {
            // Copies the app settings into a new collection, so the log location can be set
            // without writing to ConfigurationManager's own settings.
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            // Overrides any Logger:LogLocation from the config file with the LogFolder from the
            // shared base-folder configuration.
            settings["Logger:LogLocation"] = new ConfigStore().Build<Lleap.Common.Configs.SharedConfigurations.IBaseFolders>().LogFolder;
            return new Lleap.Common.Logger.Models.Configuration(settings);
        }
    }
}
