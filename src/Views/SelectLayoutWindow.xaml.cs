/*
 * Window with no handlers of its own. Its view model receives the app handler and an action that
 * closes this window, and becomes the binding source.
 */
using System.Windows;

using LaunchPortal.ViewModels;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;
using Path = System.IO.Path;

namespace LaunchPortal.Views
{
    public partial class SelectLayoutWindow : LleapBaseWindow
    {
        protected SelectLayoutWindow_ViewModel _viewModel;

        private IApplicationHandler _application;

        public SelectLayoutWindow(IApplicationHandler appHandler, LleapEventHubHandlerService lleapEventHubHandlerService) : base(lleapEventHubHandlerService)
        {
            InitializeComponent();

            this._application = appHandler;
            this._viewModel = new SelectLayoutWindow_ViewModel(appHandler, () => Close());
            this.DataContext = this._viewModel;
        }       
    }
}
