using System;

namespace LaunchPortal.ViewModels
{
    /// <summary>
    /// View model of the subscription-ended notice. The window binds nothing of it yet; it holds the
    /// program and the close callback it is given.
    /// </summary>
    public class SubscriptionEndedViewModel : ViewModelBase
    {
        private readonly IApplicationHandler _application;
        private readonly Action _requestClose;

        public SubscriptionEndedViewModel(IApplicationHandler appHandler, Action closeRequest)
        {
            _application = appHandler;
            _requestClose = closeRequest;
        }
    }
}
