// Stand-in for the maker's UnifiedTranslation library (outside code that can't be had), written from
// the program's calls: the user-interface culture from the start arguments, the library's own texts
// of the data folders, and translated texts looked up in the starting program's own string
// resources (Properties/Resources).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;

namespace UnifiedTranslation
{
    public static class Translator
    {
        private const string CultureSwitch = "/culture=";

        /// <summary>
        /// Sets the user-interface culture from a "/culture=NAME" start argument, else from
        /// defaultCulture when given; otherwise the culture stays as it is.
        /// </summary>
        public static void SetWantedCultureFromStartArgs(string defaultCulture, string[] args)
        {
            string wanted = defaultCulture;
            if (args != null)
            {
                foreach (string arg in args)
                {
                    if (arg.StartsWith(CultureSwitch, StringComparison.OrdinalIgnoreCase))
                    {
                        wanted = arg.Substring(CultureSwitch.Length);
                    }
                }
            }
            if (string.IsNullOrEmpty(wanted))
            {
                return;
            }

            CultureInfo culture = CultureInfo.GetCultureInfo(wanted);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }

        /// <summary>
        /// The library's own texts of the data folders, by FileLocationEnum name.
        /// </summary>
        private static readonly Dictionary<string, string> FileLocationTexts = new Dictionary<string, string>
        {
            { "SimDesignerSys", "System files" },
            { "UserXMLAssets", "Simulation files" },
            { "Source", "Source files" },
            { "SimSettingsPath", "Simulation settings" },
            { "MonitorLayoutFile", "Patient monitor layouts" },
            { "AppData", "Application data" },
            { "LSHFileStorage", "Launcher settings" },
        };

        /// <summary>
        /// A data folder's text for "FileLocationEnumDisplayName_NAME" or "FileLocationEnum_NAME";
        /// otherwise the text of the key in the starting program's "Properties.Resources" for the
        /// culture, or the key itself when there is none.
        /// </summary>
        public static string TranslatePresentation(string key, CultureInfo culture)
        {
            foreach (string prefix in new[] { "FileLocationEnumDisplayName_", "FileLocationEnum_" })
            {
                if (key.StartsWith(prefix) && FileLocationTexts.TryGetValue(key.Substring(prefix.Length), out string text))
                {
                    return text;
                }
            }

            Assembly program = Assembly.GetEntryAssembly();
            if (program == null)
            {
                return key;
            }
            try
            {
                var resources = new ResourceManager(program.GetName().Name + ".Properties.Resources", program);
                return resources.GetString(key, culture) ?? key;
            }
            catch (MissingManifestResourceException)
            {
                return key;
            }
        }
    }
}
