// Stand-in for the maker's Lleap.Ui.Base window base class (outside code that can't be had):
// a Window that reports each click of its controls to the event hub.
using System.Windows;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;

namespace Lleap.Ui.Base.Bases.Windows
{
    public class LleapBaseWindow : Window
    {
        protected readonly LleapEventHubHandlerService EventHubService;

        public LleapBaseWindow() : this(null)
        {
        }

        public LleapBaseWindow(LleapEventHubHandlerService lleapEventHubHandlerService)
        {
            EventHubService = lleapEventHubHandlerService ?? LleapEventHubHandlerService.Instance();
        }

        public void LocalClickEventHandler(object sender, RoutedEventArgs e)
        {
            EventHubService.SendClickEvent(GetType().Name, (sender as FrameworkElement)?.Name ?? sender?.GetType().Name);
        }
    }
}
