/*
 * Decides whether a node's row is shown, checking in this order. An external application that may
 * launch at startup is always visible. Any other node needs an installers list and must allow
 * launch at startup. After that, any valid denied version hides the node, any valid enabled
 * version shows it, and otherwise it is visible only if one of its installers is installed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using LaunchPortal.Nodes;
using UnifiedTools;
using static UnifiedTools.InstallationManager;

namespace LaunchPortal.ViewModels
{
    public class LaunchNodeVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is NodeData data && data.IsExternalApplication && data.LaunchOnStartup != NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
            {
                return Visibility.Visible;
            }

            // A node without an Installers list is hidden even if it has valid enabled versions,
            // because this check comes first.
            if (!(value is NodeData nodeData) || nodeData.Installers == null || nodeData.LaunchOnStartup == NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
            {
                return Visibility.Collapsed;
            }

            // Denied versions are checked before enabled ones, so a node with a valid version in
            // both lists is hidden.
            if (nodeData.DeniedProductVersion != null)
            {
                foreach (var specificProductVersion in nodeData.DeniedProductVersion)
                {
                    if (specificProductVersion.IsValid())
                    {
                        return Visibility.Collapsed;
                    }
                }
            }

            if (nodeData.EnabledProductVersion != null)
            {
                foreach (var specificProductVersion in nodeData.EnabledProductVersion)
                {
                    if (specificProductVersion.IsValid())
                    {
                        return Visibility.Visible;
                    }
                }
            }

            foreach (var installer in nodeData.Installers)
            {
                if (InstallationManager.Instance.GetInstallation(installer).Installed)
                {
                    return Visibility.Visible;
                }
            }

            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter only works one way, from node to visibility.
            throw new NotImplementedException();
        }
    }
}
