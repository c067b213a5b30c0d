// Stand-in for the maker's logger Lleap.Common.Logger (outside code that can't be had): writes
// through Serilog to the file its configuration names.
using System;
using Lleap.Common.Logger.Models;
using Serilog;
using Serilog.Events;

namespace Lleap.Common.Logger
{
    public interface ILogger
    {
        Configuration Config { get; }
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Debug(string message, Exception exception);
        void Info(string message, Exception exception);
        void Warn(string message, Exception exception);
        void Error(string message, Exception exception);
    }

    public static class LoggerFactory
    {
        /// <summary>Builds a file logger and makes it Serilog's shared logger as well.</summary>
        public static ILogger Logger(Configuration config)
        {
            var serilog = new LoggerConfiguration()
                .MinimumLevel.Is(config.MinimumLevel)
                .WriteTo.File(config.CompleteLoggingFilePath, shared: true)
                .CreateLogger();
            Log.Logger = serilog;
            return new SerilogLogger(config, serilog);
        }

        private class SerilogLogger : ILogger
        {
            private readonly Serilog.ILogger _log;

            public SerilogLogger(Configuration config, Serilog.ILogger log)
            {
                Config = config;
                _log = log;
            }

            public Configuration Config { get; }

            private void Write(LogEventLevel level, Exception exception, string format, object[] args)
            {
                var text = args == null || args.Length == 0 ? format : string.Format(format, args);
                _log.Write(level, exception, "{Message:l}", text);
            }

            public void Debug(string format, params object[] args) => Write(LogEventLevel.Debug, null, format, args);
            public void Info(string format, params object[] args) => Write(LogEventLevel.Information, null, format, args);
            public void Warn(string format, params object[] args) => Write(LogEventLevel.Warning, null, format, args);
            public void Error(string format, params object[] args) => Write(LogEventLevel.Error, null, format, args);
            public void Debug(string message, Exception exception) => Write(LogEventLevel.Debug, exception, message, null);
            public void Info(string message, Exception exception) => Write(LogEventLevel.Information, exception, message, null);
            public void Warn(string message, Exception exception) => Write(LogEventLevel.Warning, exception, message, null);
            public void Error(string message, Exception exception) => Write(LogEventLevel.Error, exception, message, null);
        }
    }
}
