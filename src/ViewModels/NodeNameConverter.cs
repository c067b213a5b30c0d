/*
 * Turns a node's name key into display text for a binding. It looks in the application's resources
 * first, then asks the static ApplicationHandler to translate, and finally falls back to the key
 * itself. Line breaks are flattened to spaces so the text stays on one line.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LaunchPortal.ViewModels
{
    public class NodeNameConverter : IValueConverter
    {
        public static IApplicationHandler ApplicationHandler { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string valStr)
            {
                string res = Properties.Resources.ResourceManager.GetString(valStr);
                if (res == null && ApplicationHandler != null)
                {
                    res = ApplicationHandler.Translate(valStr);
                }

                if (res == null)
                {
                    res = valStr;
                }

                // Environment.NewLine is replaced first so that a pair like "\r\n" becomes one
                // space; for example, "A\r\nB" gives "A B".
                res = res.Replace(Environment.NewLine, " ").Replace("\n", " ");
                return res;
            }

            // Any value that is not a string gives null.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
