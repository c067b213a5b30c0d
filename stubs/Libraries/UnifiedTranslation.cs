// Stand-in for the maker's UnifiedTranslation library (outside code that can't be had), written from
// the program's calls: the user-interface culture from the start arguments, and translated texts
// looked up in the starting program's own string resources (Properties/Resources).
using System;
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
        /// The text of the key in the starting program's "Properties.Resources" for the culture,
        /// or the key itself when there is none.
        /// </summary>
        public static string TranslatePresentation(string key, CultureInfo culture)
        {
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
