/*
 * Holds the bindable state of a dialog: whether a connect attempt is running, whether it
 * succeeded, and a progress text, each setter raising a change notification. The owner passes the
 * close action in through the constructor.
 */
namespace LaunchPortal.ViewModels
{
    using System;
    using System.Linq.Expressions;
    using System.Windows;
    using UnifiedTools;

    public class OfflineTooLongViewModel : ViewModelBase
    {
        private IApplicationHandler _application;

        /// <summary>
        /// Set from the constructor's closeRequest, so the owner decides how the window closes.
        /// </summary>
        public Action RequestClose { get; set; }
        private bool _ConnectInProgress = false;
        /// <summary>
        /// Starts as true, so no failure shows before any attempt has run.
        /// </summary>
        private bool _ConnectSuccess = true;
        private string _SyncProgress;

        public bool ConnectInProgress
        {
            get => this._ConnectInProgress;
            set
            {
                this._ConnectInProgress = value;
                this.OnPropertyChanged(() => this.ConnectInProgress);
            }
        }

        public bool ConnectSuccess
        {
            get => this._ConnectSuccess;
            set
            {
                this._ConnectSuccess = value;
                this.OnPropertyChanged(() => this.ConnectSuccess);
            }
        }

        public string SyncProgress
        {
            get => this._SyncProgress;
            set
            {
                this._SyncProgress = value;
                this.OnPropertyChanged(() => this.SyncProgress);
            }
        }

        public OfflineTooLongViewModel(IApplicationHandler appHandler, Action closeRequest)
        {
            RequestClose = closeRequest;

            this._application = appHandler;
        }
    }
}
