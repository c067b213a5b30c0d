// Stand-in for the maker's UnifiedTools_CS library (outside code that can't be had), written from the
// program's calls: the XML-serialisable conditions on installed products (product and version
// range, registry values, commands), the codewords of the tile layouts and the action after an
// installation.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using UnifiedTools;

namespace UnifiedTools_CS
{
    public enum PostInstallActionEnum
    {
        NONE,
        DoNothing,
        RestartComputer
    }

    /// <summary>
    /// Holds when the product is installed (Any: no product asked) at a version within
    /// MinVersion..MaxVersion (each optional, both included), every RequiredRegistry value matches
    /// and every RequiredCommand succeeds.
    /// </summary>
    public class SpecificProductVersion
    {
        public SpecificProductVersion()
        {
        }

        public SpecificProductVersion(InstallationManager.InstallationEnum product)
        {
            Product = product;
        }

        public SpecificProductVersion(InstallationManager.InstallationEnum product, string minVersion, string maxVersion,
                                      List<SpecificCommand> requiredCommand, List<SpecificRegistry> requiredRegistry)
        {
            Product = product;
            MinVersion = minVersion;
            MaxVersion = maxVersion;
            RequiredCommand = requiredCommand;
            RequiredRegistry = requiredRegistry;
        }

        public InstallationManager.InstallationEnum Product { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        public List<SpecificCommand> RequiredCommand { get; set; }
        public List<SpecificRegistry> RequiredRegistry { get; set; }

        public bool IsValid()
        {
            if (Product != InstallationManager.InstallationEnum.Any)
            {
                InstallationProductInfo info = InstallationManager.Instance.GetInstallation(Product);
                if (!info.Installed)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(MinVersion) || !string.IsNullOrEmpty(MaxVersion))
                {
                    if (!Version.TryParse(info.Version, out Version installed))
                    {
                        return false;
                    }
                    if (!string.IsNullOrEmpty(MinVersion) && installed < new Version(MinVersion))
                    {
                        return false;
                    }
                    if (!string.IsNullOrEmpty(MaxVersion) && installed > new Version(MaxVersion))
                    {
                        return false;
                    }
                }
            }

            if (RequiredRegistry != null)
            {
                foreach (SpecificRegistry registry in RequiredRegistry)
                {
                    object value = Registry.GetValue(registry.Key, registry.ValueName, registry.DefaultValue) ?? registry.DefaultValue;
                    if (!string.Equals(value?.ToString() ?? "", registry.Value ?? ""))
                    {
                        return false;
                    }
                }
            }

            if (RequiredCommand != null)
            {
                foreach (SpecificCommand command in RequiredCommand)
                {
                    if (!command.Succeeds())
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// A command line that must end with exit code 0 (run through cmd.exe, at most 10 s).
    /// </summary>
    public class SpecificCommand
    {
        public string Command { get; set; }

        internal bool Succeeds()
        {
            if (string.IsNullOrEmpty(Command))
            {
                return true;
            }
            try
            {
                var startInfo = new ProcessStartInfo("cmd.exe", "/C " + Command)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process process = Process.Start(startInfo))
                {
                    if (!process.WaitForExit(10000))
                    {
                        return false;
                    }
                    return process.ExitCode == 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// A registry value (Key is the full name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\...) that must read
    /// Value; a missing key or value reads DefaultValue.
    /// </summary>
    public class SpecificRegistry
    {
        public string Key { get; set; }
        public string ValueName { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }
    }

    /// <summary>
    /// A "{Key}" placeholder of a layout, replaced by Value with its %VARIABLES% expanded.
    /// </summary>
    public class Codeword
    {
        public string Key { get; set; }
        public string Value { get; set; }

        public string GetValue()
        {
            return Environment.ExpandEnvironmentVariables(Value ?? "");
        }
    }
}
