// Stand-in for the maker's logger configuration model (outside code that can't be had): reads the
// "Logger:*" appSettings.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using Serilog.Events;

namespace Lleap.Common.Logger.Models
{
    public class Configuration
    {
        public Configuration(NameValueCollection settings)
        {
            var folder = settings["Logger:LogLocation"] ?? Path.GetTempPath();
            var name = settings["Logger:FileName"] ?? (Assembly.GetEntryAssembly()?.GetName().Name ?? "LaunchPortal") + ".log";
            CompleteLoggingFilePath = Path.Combine(folder, name);
            MinimumLevel = Enum.TryParse(settings["Logger:MinimumLevel"], true, out LogEventLevel level) ? level : LogEventLevel.Information;
        }

        public string CompleteLoggingFilePath { get; }

        public LogEventLevel MinimumLevel { get; }
    }
}
