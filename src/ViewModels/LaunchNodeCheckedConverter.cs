/*
 * Maps a node's LaunchOnStartup value to a checkbox state and back. Only LaunchAtStartup shows as
 * checked. Unchecking writes DoNotLaunchAtStartup, so any other value shows as unchecked.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using LaunchPortal.Nodes;

namespace LaunchPortal.ViewModels
{
    public class LaunchNodeCheckedConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
#pragma warning disable CS0252 // Typumwandlung möglicherweise beabsichtigt (Referenzgleichheit); Erwägen Sie die Verwendung von „is“
            // The unboxing cast throws if the value is null or not of this enum type.
            return (NodeData.LaunchOnStartupEnum)value == NodeData.LaunchOnStartupEnum.LaunchAtStartup;
#pragma warning restore CS0252 // Typumwandlung möglicherweise beabsichtigt (Referenzgleichheit); Erwägen Sie die Verwendung von „is“
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isChecked = (bool)value;
            return isChecked ? NodeData.LaunchOnStartupEnum.LaunchAtStartup : NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup;
        }
    }
}
