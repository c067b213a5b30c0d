// Stand-in for the maker's configuration store Lleap.Common.Configs (outside code that can't be had):
// builds the shared configuration interfaces from the application's appSettings, with defaults.
using System;
using System.Configuration;
using System.IO;
using Lleap.Common.Configs.SharedConfigurations;

namespace Lleap.Common.Configs
{
    public class ConfigStore
    {
        private readonly Action<string> _log;

        public ConfigStore(Action<string> log = null)
        {
            _log = log;
        }

        public T Build<T>() where T : class
        {
            object config = null;
            if (typeof(T) == typeof(ITimeouts))
                config = new Timeouts { WebRequestTimeoutMs = int.TryParse(Read("Timeouts:WebRequestTimeoutMs"), out var ms) ? ms : 10000 };
            else if (typeof(T) == typeof(IBaseFolders))
                config = new BaseFolders { LogFolder = Read("BaseFolders:LogFolder") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalrevel Medical", "Logs") };
            if (config == null)
                throw new NotSupportedException("No configuration for " + typeof(T).Name);
            _log?.Invoke("Configuration built: " + typeof(T).Name);
            return (T)config;
        }

        private static string Read(string key) => ConfigurationManager.AppSettings[key];

        private class Timeouts : ITimeouts
        {
            public int WebRequestTimeoutMs { get; set; }
        }

        private class BaseFolders : IBaseFolders
        {
            public string LogFolder { get; set; }
        }
    }
}
