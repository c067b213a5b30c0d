// Stand-in for the maker's Lleap.Ui.Base user control base class (outside code that can't be had):
// a UserControl that reports each click of its controls to the event hub.
using System.Windows;
using System.Windows.Controls;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace Lleap.Ui.Base.Bases.UserControls
{
    public class LleapBaseSpecialIotUserControl : UserControl
    {
        public void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            LleapEventHubHandlerService.Instance().SendClickEvent(GetType().Name, (sender as FrameworkElement)?.Name ?? sender?.GetType().Name);
        }
    }
}
