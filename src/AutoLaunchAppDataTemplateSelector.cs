/*
 * Chooses the radio-button template for Node_ViewModel items whose IsPMType is true and the
 * checkbox template for other nodes, looked up by key from the container's resources. Any other
 * item, or a container that is not a FrameworkElement, gets null.
 */
using System.Windows;
using System.Windows.Controls;

namespace LaunchPortal
{
    public class AutoLaunchAppDataTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var element = container as FrameworkElement;
            if ((element != null) && (item != null) && item is ViewModels.Node_ViewModel)
            {
                if ((item as ViewModels.Node_ViewModel).IsPMType)
                {
                    return element.FindResource("AutoLaunchAppRadioButtonTemplate") as DataTemplate;
                }

                return element.FindResource("AutoLaunchAppCheckBoxTemplate") as DataTemplate;
            }

            return null;
        }
    }
}
