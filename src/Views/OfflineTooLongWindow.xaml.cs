/*
 * Dialog offering to reconnect after too long offline. Connect starts SyncSimStore2020 on the app
 * handler, streams progress text into the view model and, when the sync completes, checks the
 * cloud login. The window closes on success or on Not Now. The view model also receives a close
 * action.
 */
using System.Windows;

using LaunchPortal.ViewModels;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using Lleap.Ui.Base.Bases.Windows;
using Lleap.Ui.Base.Helpers;
using LLEAP.ScenarioCloud;
using System;

namespace LaunchPortal.Views
{
    public partial class OfflineTooLongWindow : LleapBaseWindow
    {
        private IApplicationHandler _application;

        protected OfflineTooLongViewModel _viewModel;

        public OfflineTooLongWindow(IApplicationHandler appHandler, LleapEventHubHandlerService lleapEventHubHandlerService)
            : base(lleapEventHubHandlerService)
        {
            InitializeComponent();

            this._application = appHandler;
            
            this._viewModel = new OfflineTooLongViewModel(appHandler, () => Close());
            this.DataContext = this._viewModel;
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears old progress and marks the attempt busy, so a retry starts fresh.
                this._viewModel.SyncProgress = null;
                this._viewModel.ConnectInProgress = true;

                this._application.SyncSimStore2020(
                   o => this._viewModel.SyncProgress = o.ToString(),
                   () =>
                   {
                      var cloudManager = ScenarioCloudManager.Get();
                      // The completion callback updates the view model and closes the window
                      // through the Dispatcher, so this work runs on the UI thread whichever
                      // thread calls it.
                      Dispatcher.Invoke(new System.Action(() => {
                            // Success needs a login and no remaining offline days. For example,
                            // logged in with 3 days left counts as failure, and the window stays
                            // open.
                            this._viewModel.ConnectSuccess = cloudManager.IsLoggedIn && !cloudManager.GetOfflineRemainingDays().HasValue;
                            this._viewModel.ConnectInProgress = false;
                            if (this._viewModel.ConnectSuccess)
                                Close();

                      }));
                   });
            }
            catch
            {
                // Resets the view model to not busy and not connected.
                this._viewModel.ConnectInProgress = false;
                this._viewModel.ConnectSuccess = false;
            }            
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
