/*
 * Builds the updates editor. It sorts every product update, patch and SimPadLinkbox update into
 * four bound lists (available, ignored, downloading, downloaded) and moves rows between them as
 * each row raises its events. UpdateAvailableUpdates rebuilds the lists from AutoUpdateManager and
 * reuses earlier row objects by title, so a download in progress keeps its row. Every list change
 * ends in UpdateProperties, which holds other products back behind the LaunchPortal row, reorders
 * the lists and raises change notifications. Row events are handed to the WPF dispatcher before
 * any list changes. The products installation wizard drives the same rows through delegates set in
 * the constructor, and the editor passes progress, start, stop and install on through its own
 * events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Lleap.Common.Abstractions;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using LaunchPortal.AutoUpdate;
using LaunchPortal.Nodes;
using LaunchPortal.Views;
using UnifiedTools;
using UnifiedTools_CS;

namespace LaunchPortal.ViewModels
{
    /// <summary>
    /// Init must run before the Show* properties or the list handlers are used: it calls
    /// UpdateAvailableUpdates, which is the only code that creates the four collections, so until
    /// then they are null.
    /// </summary>
    public class UpdatesEditor_ViewModel : Editor_ViewModel
    {
        #region Events

        /// <summary>
        /// Raised with the two long values that a row reports in its progress event, passed on
        /// unchanged.
        /// </summary>
        public event Action<long, long> ProgressChanged;
        /// <summary>
        /// Raised when a download reports an error and when a download finishes.
        /// </summary>
        public event Action DownloadStopped;
        public event Action DownloadStarted;
        public event Action<bool> ApplicationInstalled; // bool: isFirstInstall
        /// <summary>
        /// Raised by the force-check button; the editor runs no check itself, so whatever a
        /// subscriber does is the whole check.
        /// </summary>
        public event Action RequestUpdateCheck;

        #endregion

        #region Members

        private readonly LleapEventHubHandlerService _lleapEventHubHandlerService;

        private bool _canCheckAgain;
        private bool _isInstalling;
        protected bool _lookingForUpdates;

        /// <summary>
        /// Hold the settings view model and window of the latest config click; each click creates
        /// new ones and overwrites these.
        /// </summary>
        private UpdatesConfig_ViewModel _configModel;
        private EditorWindow _configWindow;

        #endregion

        #region Properties

        /// <summary>
        /// UpdateAvailableUpdates replaces the four lists with new instances instead of clearing
        /// them, and the setters raise nothing, so views see the new instances only through the
        /// notifications that UpdateProperties raises.
        /// </summary>
        public ObservableCollection<AutoUpdate_ViewModel> AvailableUpdates { get; set; }

        public ObservableCollection<AutoUpdate_ViewModel> IgnoredUpdates { get; set; }

        public ObservableCollection<AutoUpdate_ViewModel> DownloadingUpdates { get; set; }

        public ObservableCollection<AutoUpdate_ViewModel> DownloadedUpdates { get; set; }

        public int TabIndex { get; set; }

        /// <summary>
        /// The products installation wizard of the second tab; it downloads and installs through
        /// this editor's rows.
        /// </summary>
        public ProductsInstallation_ViewModel ProductsInstallationData { get; }
        
        /// <summary>
        /// Set in the constructor from the /firstbootmessage switch; the message is the text the
        /// command after that switch prints.
        /// </summary>
        public bool ShowFirstBootMessage { get; set; }
        public string FirstBootMessage { get; set; }

        public bool CanCheckAgain
        {
            get => _canCheckAgain;
            set
            {
                _canCheckAgain = value;
                OnPropertyChanged(() => CanCheckAgain);
            }
        }

        /// <summary>
        /// True when either list has rows, so the section stays visible when every update has been
        /// ignored. Like the other Show* flags, it is re-read only when UpdateProperties raises its
        /// name.
        /// </summary>
        public bool ShowAvailableUpdates => AvailableUpdates.Count > 0 || IgnoredUpdates.Count > 0;

        /// <summary>
        /// True only when all four lists are empty.
        /// </summary>
        public bool ShowNoAvailableUpdates => AvailableUpdates.Count == 0 && IgnoredUpdates.Count == 0 && DownloadedUpdates.Count == 0 && DownloadingUpdates.Count == 0;

        public bool ShowIgnoredUpdates => IgnoredUpdates.Count > 0;

        public bool ShowDownloadingUpdates => DownloadingUpdates.Count > 0;

        public bool ShowDownloadedUpdates => DownloadedUpdates.Count > 0;

        public bool IsInstalling
        {
            get => _isInstalling;
            set
            {
                _isInstalling = value; 
                OnPropertyChanged(()=>IsInstalling);
            }
        }

        /// <summary>
        /// Both commands can always execute, because their can-execute methods return true.
        /// </summary>
        public Command ConfigCommand { get; set; }
        public Command ForceCheckCommand { get; set; }

        public bool LookingForUpdates
        {
            set
            {
                _lookingForUpdates = value;
                OnPropertyChanged("LookingForUpdates");
            }
            get { return _lookingForUpdates; }
        }
            
        
        #endregion

        #region Constructor

        /// <summary>
        /// Reads the first-boot switch, sizes the window, builds the commands and wires the
        /// wizard's delegates. An exception anywhere in this body is shown in a message box and not
        /// rethrown, so members after the failing step stay unset; ProductsInstallationData may
        /// then be null, which is why later code reaches it with ?.
        /// </summary>
        public UpdatesEditor_ViewModel()
        {
            //Instances
            _lleapEventHubHandlerService = LleapEventHubHandlerService.Instance();

            //Code
            try
            {
                ShowFirstBootMessage = false;
                // GetCommandLineArgs puts the program path at index 0, so the scan also looks at
                // that entry.
                string[] args = Environment.GetCommandLineArgs();
                for (int i = 0; i < args.Length; i++)
                {
                    // Only the first /firstbootmessage that has another argument after it is
                    // handled, and the break below ends the scan. String.Equals compares
                    // ordinally, so the switch is case-sensitive.
                    if (args[i].Equals("/firstbootmessage") && i + 1 < args.Length)
                    {
                        ShowFirstBootMessage = true;
                        // Reads the argument after the switch as the command; a switch with no
                        // argument after it is passed over.
                        string command = args[i + 1].Trim();
                        // The command runs through cmd.exe /C, hidden and with its output
                        // redirected, which requires UseShellExecute false. The sysnative path
                        // reaches the 64-bit system folder from a 32-bit process.
                        try
                        {
                            using Process p = Process.Start(new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + "\\sysnative\\cmd.exe")
                            {
                                Arguments = "/C " + command,
                                CreateNoWindow = true,
                                WindowStyle = ProcessWindowStyle.Hidden,
                                RedirectStandardOutput = true,
                                UseShellExecute = false
                            });
                            if (p != null)
                            {
                                // ReadToEnd blocks the constructor until the command closes its
                                // output.
                                FirstBootMessage = p.StandardOutput.ReadToEnd().Trim();
                                if (FirstBootMessage.IndexOf(Environment.NewLine) >= 0)
                                {
                                    // Keeps the text from the first line break onward, the break
                                    // included. For example, output "Title\r\nBody" becomes
                                    // "\r\nBody"; output of a single line is kept whole.
                                    FirstBootMessage = FirstBootMessage.Substring(FirstBootMessage.IndexOf(Environment.NewLine));
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // If starting or reading the command fails, the error is only logged:
                            // ShowFirstBootMessage stays true and FirstBootMessage stays null.
                            Log.Error(e.ToString());
                        }
                        break;
                    }
                }

                TabIndex = 0;

                Name = Properties.Resources.UpdatesEditor_Title;
                // The default is 1280 by 700, and the width is cut to the primary screen's width
                // read through Windows Forms. If that read fails, the failure is logged and the
                // default width stays.
                Width = 1280;
                Height = 700;
                try
                {
                    if (System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width < Width)
                    {
                        Width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception");
                }

                LookingForUpdates = false;

                // Commands
                ConfigCommand = new Command(CanConfigClick, OnConfigClick);
                ForceCheckCommand = new Command(CanForceCheckClick, OnForceCheckClick);

                // The wizard's abort and clear both map to RemoveProductDownload, so aborting a
                // download and choosing the local version take the same path.
                ProductsInstallationData = new ProductsInstallation_ViewModel
                {
                    AddDownloadAction = AddProductDownload,
                    InstallAction = InstallProduct,
                    AbortDownloadAction = RemoveProductDownload,
                    ClearDownloadAction = RemoveProductDownload,
                    CloseWindowAction = Close
                };
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Runs after construction. It reads the LaunchPortal product's registry entries, and when
        /// AutoUpdateCode names a valid behaviour, that value and the beta location override the
        /// stored update settings. It then decides whether checking is allowed and builds the
        /// lists.
        /// </summary>
        public override void Init(IApplicationHandler aHandler, string iconName)
        {
            base.Init(aHandler, iconName);

            DateTime from = DateTime.Now;
            DateTime to = DateTime.Now;
            Log.Info("Access rights time: " + (int)(to - from).TotalMilliseconds + " ms");
            InstallationProductInfo simsHomeInfo = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.LaunchPortal);
            // AutoUpdateBetaLocation becomes BetaSelection only when AutoUpdateCode is present and
            // parses; otherwise it is read and not used.
            var simsHomeBeta = simsHomeInfo.GetProductRegistryEntry("AutoUpdateBetaLocation");
            var autoUpdateSetting = simsHomeInfo.GetProductRegistryEntry("AutoUpdateCode");
            if (!string.IsNullOrEmpty(autoUpdateSetting))
            {
                UpdaterHelper.UpdaterManager.BetaBehaviourEnum behaviour = UpdaterHelper.UpdaterManager.BetaBehaviourEnum.Normal;
                // Enum.TryParse here is case-sensitive and also accepts numeric strings. A value
                // that doesn't parse leaves the settings untouched.
                if (Enum.TryParse(autoUpdateSetting, out behaviour))
                {
                    Handler.GetSettings().UpdateSettings.BetaBehaviour = behaviour; 
                    Handler.GetSettings().UpdateSettings.BetaSelection = simsHomeBeta;

                    // DownloadDisabled and Ignore both mark updates as disabled by the admin, and
                    // only DownloadDisabled writes a log line. A registry value of Normal leaves
                    // any earlier DisabledBy as it was.
                    if (Handler.GetSettings().UpdateSettings.BetaBehaviour == UpdaterHelper.UpdaterManager.BetaBehaviourEnum.DownloadDisabled)
                    {
                        Handler.GetSettings().UpdateSettings.DisabledBy = DisabledByEnum.ByAdmin;
                        Log.Info("Download disabled due to being forced by admin (registry)");
                    }
                    else if (Handler.GetSettings().UpdateSettings.BetaBehaviour == UpdaterHelper.UpdaterManager.BetaBehaviourEnum.Ignore)
                    {
                        Handler.GetSettings().UpdateSettings.DisabledBy = DisabledByEnum.ByAdmin;
                    }
                }
            }

            // Checking stays possible when nothing has disabled updates, or when the behaviour is
            // Ignore, even though Ignore has just set DisabledBy to ByAdmin. For example,
            // DownloadDisabled gives false, Ignore gives true, and Normal gives true only if
            // DisabledBy is None.
            CanCheckAgain = Handler.GetSettings().UpdateSettings.DisabledBy == DisabledByEnum.None || Handler.GetSettings().UpdateSettings.BetaBehaviour == UpdaterHelper.UpdaterManager.BetaBehaviourEnum.Ignore;

            UpdateAvailableUpdates();
        }

        public override void OnShow()
        {
            // The wizard starts at its first page, or resumes an interrupted install.
            ProductsInstallationData?.AutoShown();
        }

        #endregion

        #region Button Commands

        protected bool CanConfigClick()
        {
            return true;
        }

        protected bool CanForceCheckClick()
        {
            return true;
        }

        protected void OnConfigClick(object o)
        {
            _configModel = new UpdatesConfig_ViewModel(Handler);
            _configWindow = new EditorWindow(_lleapEventHubHandlerService);
            _configWindow.DataContext = _configModel;
            _configWindow.Width = _configModel.Width;
            _configWindow.Height = _configModel.Height;
            _configModel.Window = _configWindow;
            _configModel.OnShow();
            _configWindow.Show();
        }

        /// <summary>
        /// The wait cursor covers only the time the RequestUpdateCheck handlers take to return;
        /// work they start elsewhere finishes after the cursor is restored.
        /// </summary>
        protected void OnForceCheckClick(object o)
        {
            Cursor c = Window.Cursor;
            Window.Cursor = Cursors.Wait;
            if (RequestUpdateCheck != null)
            {
                RequestUpdateCheck();
            }
            Window.Cursor = c;
        }

        #endregion

        #region Manage Updates

        /// <summary>
        /// Rebuilds all four lists from the manager's product updaters, then the valid patches,
        /// then the SimPadLinkbox updates. Earlier row objects are reused by title, so their
        /// handlers, progress and place in a download carry over. Called from Init and after every
        /// install.
        /// </summary>
        public void UpdateAvailableUpdates()
        {
            LookingForUpdates = false;
            IsInstalling = false;

            // Indexes every current row by Title. When two lists hold the same title, the later
            // one in this order wins, with downloaded rows last.
            Dictionary<string, AutoUpdate_ViewModel> existingModels = new Dictionary<string, AutoUpdate_ViewModel>();
            if (AvailableUpdates != null)
            {
                foreach (var model in AvailableUpdates)
                {
                    existingModels[model.Title] = model;
                }
            }

            if (IgnoredUpdates != null)
            {
                foreach (var model in IgnoredUpdates)
                {
                    existingModels[model.Title] = model;
                }
            }

            if (DownloadingUpdates != null)
            {
                foreach (var model in DownloadingUpdates)
                {
                    existingModels[model.Title] = model;
                }
            }

            if (DownloadedUpdates != null)
            {
                foreach (var model in DownloadedUpdates)
                {
                    existingModels[model.Title] = model;
                }
            }

            // From here on, the old rows are reachable only through existingModels; any old row
            // not chosen again drops out of every list.
            AvailableUpdates = new ObservableCollection<AutoUpdate_ViewModel>();
            IgnoredUpdates = new ObservableCollection<AutoUpdate_ViewModel>();
            DownloadingUpdates = new ObservableCollection<AutoUpdate_ViewModel>();
            DownloadedUpdates = new ObservableCollection<AutoUpdate_ViewModel>();

            foreach (var updaterPair in AutoUpdateManager.Get().Updaters)
            {
                try
                {
                    var installationEnum = updaterPair.Key;
                    var info = InstallationManager.Instance.GetInstallation(installationEnum);

                    UpdaterHelper.Updater updater = updaterPair.Value;
                    UpdaterHelper.Downloader downloader = null;
                    // A product may have no downloader, and the row then gets null.
                    AutoUpdateManager.Get().Downloaders.TryGetValue(installationEnum, out downloader);

                    // Unlike the downloader, the update manager is indexed directly. Any exception
                    // while building this product's row is logged by the catch below, and that
                    // product gets no row.
                    UpdaterHelper.UpdaterManager manager = AutoUpdateManager.Get().UpdateManagers[installationEnum];

                    // The icon name is built from the key: a key X gives "Icon_X.png".
                    var model = CreateUpdateModel(null, installationEnum,
                        info, manager, updater, downloader, "Icon_" + installationEnum + ".png");

                    if (existingModels.ContainsKey(model.Title))
                    {
                        // The old model is reused only when info and both versions are unchanged,
                        // and it can still download or install, or is downloading. Otherwise the
                        // freshly built model replaces it.
                        if (existingModels[model.Title].Info == model.Info &&
                            existingModels[model.Title].AvailableVersion == model.AvailableVersion &&
                            existingModels[model.Title].CurrentVersion == model.CurrentVersion)
                        {
                            if (existingModels[model.Title].AllowDownload == true ||
                                existingModels[model.Title].AllowInstall == true ||
                                existingModels[model.Title].ShowProgress == true)
                            {
                                model = existingModels[model.Title];
                            }
                        }
                    }

                    AddUpdateModel(model);
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }

            foreach (var patch in AutoUpdateManager.Get().PatchContainer.Updates.Patches)
            {
                try
                {
                    // Only patches passing IsValid(true, true) get rows. A patch row is reused
                    // whenever its title matches, without the info and version checks that product
                    // rows get.
                    if (patch.IsValid(true, true))
                    {
                        UpdaterHelper.Downloader downloader = null;
                        UpdaterHelper.Updater updater = null;
                        // The patch's downloader and updater are looked up by patch name, and
                        // either one may stay null.
                        AutoUpdateManager.Get().PatchContainer.PatchDownloaders.TryGetValue(patch.PatchName, out downloader);
                        AutoUpdateManager.Get().PatchContainer.PatchUpdaters.TryGetValue(patch.PatchName, out updater);
                        var model = CreateUpdateModel(patch, patch.PatchName, null, null, updater, downloader);

                        if (existingModels.ContainsKey(model.Title))
                        {
                            model = existingModels[model.Title];
                        }

                        AddUpdateModel(model);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }

            }


            // A SimPadLinkbox row is reused when title, info and both versions match; unlike
            // product rows, its download, install and progress state are not checked.
            foreach (var model in CreateUpdateModel(AutoUpdateManager.Get().SimPadLinkboxUpdaters.Updates))
            {
                try
                {
                    if (existingModels.ContainsKey(model.Title) && existingModels[model.Title].Info == model.Info &&
                        existingModels[model.Title].AvailableVersion == model.AvailableVersion &&
                        existingModels[model.Title].CurrentVersion == model.CurrentVersion)
                    {
                        AddUpdateModel(existingModels[model.Title]);
                    }
                    else
                    {
                        AddUpdateModel(model);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }


            // Each row still downloading after the rebuild keeps its product's sub-installer rows
            // disabled, the same way DoDownloadEvent does when a download starts.
            foreach (var model in DownloadingUpdates)
            {
                try
                {
                    EnableSubInstallerDownload(model, false);
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }

            UpdateProperties();
        }

        /// <summary>
        /// Runs after every list change. It first sets DownloadEnabled and status text through the
        /// LaunchPortal check, then reorders the lists, then raises notifications for the computed
        /// Show* flags and for the list properties, whose instances may have been replaced.
        /// </summary>
        private void UpdateProperties()
        {
            DisableInstallersIfHomeIsAvailable();

            SortAvailable();
            
            OnPropertyChanged("ShowNoAvailableUpdates");
            OnPropertyChanged("ShowDownloadedUpdates");
            OnPropertyChanged("ShowAvailableUpdates");
            OnPropertyChanged("ShowDownloadingUpdates");
            OnPropertyChanged("ShowIgnoredUpdates");

            OnPropertyChanged("AvailableUpdates");
            OnPropertyChanged("IgnoredUpdates");
            OnPropertyChanged("DownloadingUpdates");
            OnPropertyChanged("DownloadedUpdates");
            OnPropertyChanged("LookingForUpdates");
        }

        /// <summary>
        /// Folds all given SimPadLinkbox updates into one group row titled from resources, taking
        /// description and versions from the first update and summing the sizes; sizes 10 and 15
        /// give GetSizeString(25). A CurrentVersion of "0.0" is shown as no version. Empty input
        /// gives an empty list.
        /// </summary>
        private List<AutoUpdate_ViewModel> CreateGroupedModel(IEnumerable<SimPadLinkboxUpdate> updates)
        {
            List<AutoUpdate_ViewModel> ret = new List<AutoUpdate_ViewModel>();
         
            var first = updates.FirstOrDefault();
            if (first != null)
            {
                var model = new AutoUpdateGroup_ViewModel(Properties.Resources.SimPadLinkboxUpdateGroupTitle, first.Description, updates)
                {
                    IconName = SimPadLinkboxUpdate.ICON_NAME,
                    Size = AutoUpdateManager.Get().GetSizeString(updates.Sum(item => item.Size)),
                    Info = first.Description,
                    CurrentVersion = first.CurrentVersion == "0.0" ? null : first.CurrentVersion,
                    AvailableVersion = first.Version,
                };
                ret.Add(model);
            }

            return ret;
        }

        /// <summary>
        /// Returns one group row when every update has the same Version, and otherwise one row per
        /// non-null update, then wires every returned row to this editor's handlers. An empty input
        /// returns before any wiring.
        /// </summary>
        private IEnumerable<AutoUpdate_ViewModel> CreateUpdateModel(IEnumerable<SimPadLinkboxUpdate> updates)
        {
            List<AutoUpdate_ViewModel> ret = new List<AutoUpdate_ViewModel>();

            if (!updates.Any())
                return ret;

            var firstVersion = updates.FirstOrDefault()?.Version;
            // A single update always passes this All check, so it always becomes a group row.
            if (updates.All(item => item.Version == firstVersion))
            {
                ret = CreateGroupedModel(updates);
            }
            else
            {
                foreach (var update in updates)
                {
                    if (update != null)
                    {
                        var model = new AutoUpdate_ViewModel(update.DisplayName, update.Description)
                        {
                            IconName = SimPadLinkboxUpdate.ICON_NAME,
                            Size = AutoUpdateManager.Get().GetSizeString(update.Size),
                            Info = update.Description,
                            CurrentVersion = update.CurrentVersion == "0.0" ? null : update.CurrentVersion,
                            AvailableVersion = update.Version,
                        };

                        // The target path comes from "SimPadLinkBox_" plus the update type, the
                        // URL and the version. The download delegate passes the update to the
                        // row's DownloadCommand. The install delegate installs from that target,
                        // launches SFNW, and calls model_InstallEvent itself so the check that
                        // follows an install still runs.
                        string target = AutoUpdateManager.Get().GetTargetFile("SimPadLinkBox_" + update.Type, update.URL, update.Version);
                        model.SetCustomDownloadAndInstall(model.Title, target, update.URL, update.CurrentVersion == "0.0" ? null : update.CurrentVersion, update.Version,
                            o =>
                            {
                                model.DownloadCommand(update);
                            },
                            o =>
                            {
                                SimPadLinkboxUpdate.Install(target, update.Type, update.Version);
                                SimPadLinkboxUpdate.LaunchSFNW();
                                
                                model_InstallEvent(model);
                            });
                        ret.Add(model);
                    }
                }
            }
            
            foreach (var model in ret)
            {
                model.DownloadEvent += model_DownloadEvent;
                model.IgnoreEvent += model_IgnoreEvent;
                model.InstallEvent += model_InstallEvent;
                model.PreInstallEvent += model_PreInstallEvent;
                model.DownloadedEvent += model_DownloadedEvent;
                model.RemovedEvent += model_RemovedEvent;
                model.DownloadErrorEvent += model_DownloadErrorEvent;
                model.ProgressChangedEvent += model_ProgressChangedEvent;
                // UpdateVisibility runs after the wiring, so the row's flags are set before
                // AddUpdateModel reads them to pick a list.
                model.UpdateVisibility();
            }

            return ret;
        }

        /// <summary>
        /// Product, patch and wizard rows are all built here, so each is wired to the same eight
        /// handlers. Patch rows pass null for info and manager, and wizard rows pass null for the
        /// updater and downloader as well.
        /// </summary>
        private AutoUpdate_ViewModel CreateUpdateModel(PatchProductInfo patchInfo, string installationEnum, InstallationProductInfo info, UpdaterHelper.UpdaterManager manager, UpdaterHelper.Updater updater, UpdaterHelper.Downloader downloader, string iconName = "")
        {
            var model = new AutoUpdate_ViewModel(patchInfo, installationEnum, info, manager, updater, downloader, iconName);
            model.DownloadEvent += model_DownloadEvent;
            model.IgnoreEvent += model_IgnoreEvent;
            model.InstallEvent += model_InstallEvent;
            model.PreInstallEvent += model_PreInstallEvent;
            model.DownloadedEvent += model_DownloadedEvent;
            model.RemovedEvent += model_RemovedEvent;
            model.DownloadErrorEvent += model_DownloadErrorEvent;
            model.ProgressChangedEvent += model_ProgressChangedEvent;
            return model;
        }

        /// <summary>
        /// Picks a single list from the row's flags, and the first match wins. A row that can
        /// install goes to downloaded; one that can download or has a custom button and can be
        /// ignored goes to available; one that can download or has a custom button but can't be
        /// ignored goes to ignored; otherwise a row showing progress goes to downloading. A row
        /// matching none of these lands in no list but still gets StartUpdateIfAllowed.
        /// </summary>
        private void AddUpdateModel(AutoUpdate_ViewModel model)
        {
            if (model.AllowInstall)
            {
                DownloadedUpdates.Add(model);
            }
            else if ((model.AllowDownload && model.AllowIgnore) || (model.AllowCustomButton && model.AllowIgnore))
            {
                AvailableUpdates.Add(model);
            }
            else if (model.AllowDownload || model.AllowCustomButton)
            {
                IgnoredUpdates.Add(model);
            }
            else if (model.ShowProgress)
            {
                DownloadingUpdates.Add(model);
            }
            // This runs once per row, so a rebuild sorts and notifies once for each row it adds.
            UpdateProperties();
            
            model.StartUpdateIfAllowed();
        }

        /// <summary>
        /// Every progress report also raises DownloadStarted, so a subscriber sees it many times
        /// during one download. The reporting row itself is not passed on.
        /// </summary>
        void model_ProgressChangedEvent(AutoUpdate_ViewModel arg1, long arg2, long arg3)
        {
            if (DownloadStarted != null)
            {
                DownloadStarted();
            }
            if (ProgressChanged != null)
            {
                ProgressChanged(arg2, arg3);
            }
        }

        /// <summary>
        /// Only DownloadStopped is raised: the row stays in its list and the error text is dropped.
        /// </summary>
        void model_DownloadErrorEvent(AutoUpdate_ViewModel arg1, string arg2)
        {
            if (DownloadStopped != null)
            {
                DownloadStopped();
            }
        }

        /// <summary>
        /// Invoke blocks the raising thread until the change has run on the UI dispatcher, where
        /// the bound collections must be changed.
        /// </summary>
        void model_DownloadedEvent(AutoUpdate_ViewModel obj)
        {
            Application.Current.Dispatcher.Invoke(new Action<AutoUpdate_ViewModel>(DoDownloadedEvent), obj);
        }

        /// <summary>
        /// Re-enables this product's sub-installer rows, moves the row to downloaded, and raises
        /// DownloadStopped. If the wizard is downloading a product with the same name as this row's
        /// title, the wizard is told the download has finished.
        /// </summary>
        private void DoDownloadedEvent(AutoUpdate_ViewModel obj)
        {
            EnableSubInstallerDownload(obj, true);

            RemoveModel(obj);
            obj.UpdateVisibility();
            DownloadedUpdates.Add(obj);
            UpdateProperties();
            if (DownloadStopped != null)
            {
                DownloadStopped();
            }

            // The wizard's product is matched to the row by comparing Name with Title.
            var product = ProductsInstallationData?.DownloadingProducts.FirstOrDefault(p => p.Name == obj.Title);
            if (product != null)
            {
                ProductsInstallationData.ProductDownloadFinished(product, obj);
            }
        }

        void model_RemovedEvent(AutoUpdate_ViewModel obj)
        {
            Application.Current.Dispatcher.Invoke(new Action<AutoUpdate_ViewModel>(DoRemovedEvent), obj);
        }

        /// <summary>
        /// Re-enables the product's sub-installer rows and moves the row back to available.
        /// </summary>
        private void DoRemovedEvent(AutoUpdate_ViewModel obj)
        {
            EnableSubInstallerDownload(obj, true);

            RemoveModel(obj);
            obj.UpdateVisibility();
            this.AvailableUpdates.Add(obj);
            UpdateProperties();

            // A fresh-install row is taken off again after UpdateProperties has already run for
            // it, so it ends up in no list.
            if (obj.IsUpdateFreshInstall())
            {
                AvailableUpdates.Remove(obj);
            }
            
        }

        /// <summary>
        /// IsInstalling is set here and cleared by DoInstallEvent or by the next
        /// UpdateAvailableUpdates.
        /// </summary>
        void model_PreInstallEvent(AutoUpdate_ViewModel obj)
        {
            IsInstalling = true;
        }

        void model_InstallEvent(AutoUpdate_ViewModel obj)
        {
            Application.Current.Dispatcher.Invoke(new Action<AutoUpdate_ViewModel>(DoInstallEvent), obj);
        }

        /// <summary>
        /// Re-reads the installations, runs a new update check with the stored settings, rebuilds
        /// every list, and then raises ApplicationInstalled with whether the row was a fresh
        /// install. The wait cursor covers the check and the rebuild.
        /// </summary>
        private void DoInstallEvent(AutoUpdate_ViewModel obj)
        {
            IsInstalling = false;

            //Do extra check after install
            Log.Info("DoInstallEvent - check for updates");
            NodeDataStorage storage = Handler.GetSettings();
            var cursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            InstallationManager.Instance.Initialize();
            
            AutoUpdateManager.Get().CheckForUpdates(storage.UpdateSettings, true, false);
            UpdateAvailableUpdates();
            Mouse.OverrideCursor = cursor;
            if (ApplicationInstalled != null)
            {
                ApplicationInstalled(obj.IsUpdateFreshInstall());
            }
        }
        
        void model_IgnoreEvent(AutoUpdate_ViewModel obj)
        {
            Application.Current.Dispatcher.Invoke(new Action<AutoUpdate_ViewModel>(DoIgnoreEvent), obj);
        }

        /// <summary>
        /// Works like DoRemovedEvent but moves the row to ignored. A fresh-install row is then
        /// dropped from ignored and so sits in no list.
        /// </summary>
        private void DoIgnoreEvent(AutoUpdate_ViewModel obj)
        {
            EnableSubInstallerDownload(obj, true);

            RemoveModel(obj);
            obj.UpdateVisibility();
            IgnoredUpdates.Add(obj);
            SortAvailable();
            UpdateProperties();

            if (obj.IsUpdateFreshInstall())
            {
                IgnoredUpdates.Remove(obj);
            }
        }

        void model_DownloadEvent(AutoUpdate_ViewModel obj)
        {
            Application.Current.Dispatcher.Invoke(new Action<AutoUpdate_ViewModel>(DoDownloadEvent), obj);
        }

        /// <summary>
        /// Disables this product's sub-installer rows while it downloads, moves the row to
        /// downloading, and raises DownloadStarted.
        /// </summary>
        private void DoDownloadEvent(AutoUpdate_ViewModel obj)
        {
            EnableSubInstallerDownload(obj, false);

            RemoveModel(obj);
            obj.UpdateVisibility();
            DownloadingUpdates.Add(obj);
            UpdateProperties();
            if (DownloadStarted != null)
            {
                DownloadStarted();
            }
        }

        /// <summary>
        /// Takes the row out of every list that holds it. Since UpdateProperties runs here and
        /// again after the caller adds the row, each move notifies twice.
        /// </summary>
        private void RemoveModel(AutoUpdate_ViewModel obj)
        {
            if (DownloadedUpdates.Contains(obj))
            {
                DownloadedUpdates.Remove(obj);
            }
            if (DownloadingUpdates.Contains(obj))
            {
                DownloadingUpdates.Remove(obj);
            }
            if (AvailableUpdates.Contains(obj))
            {
                AvailableUpdates.Remove(obj);
            }
            if (IgnoredUpdates.Contains(obj))
            {
                IgnoredUpdates.Remove(obj);
            }
            UpdateProperties();
        }

        /// <summary>
        /// Orders each list by Title with string.CompareTo, which uses the current culture; a pair
        /// where either title is null compares equal. After that, only small updates move. Example
        /// for available: sorted [A, B small, C small and LaunchPortal] becomes [A, C, B] once B is
        /// moved, then [C, A, B] once C is moved. Small ignored rows are moved to the end.
        /// </summary>
        private void SortAvailable()
        {
            //Sort alphabetical
            ObservableCollectionHelper.Sort(AvailableUpdates, (a, b) => (a.Title != null && b.Title != null
                ? a.Title.CompareTo(b.Title)
                : 0) );

            //Sort alphabetical
            ObservableCollectionHelper.Sort(IgnoredUpdates, (a, b) => (a.Title != null && b.Title != null
                ? a.Title.CompareTo(b.Title)
                : 0) );

            //Sort alphabetical
            ObservableCollectionHelper.Sort(DownloadedUpdates, (a, b) => (a.Title != null && b.Title != null
                ? a.Title.CompareTo(b.Title)
                : 0) );

            //Sort alphabetical
            ObservableCollectionHelper.Sort(DownloadingUpdates, (a, b) => (a.Title != null && b.Title != null
                ? a.Title.CompareTo(b.Title)
                : 0) );

            var simsHomeName = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.LaunchPortal).ProductName;

            List<AutoUpdate_ViewModel> remove = new List<AutoUpdate_ViewModel>();

            // Sims Home (LaunchPortal) first, everything else last
            foreach (var model in AvailableUpdates)
            {
                if (model.IsSmallUpdate())
                {
                    remove.Add(model);
                }
            }

            foreach (var model in remove)
            {
                AvailableUpdates.Remove(model);
                // When the LaunchPortal row is the only one left, Add and Insert(0) give the same
                // result, so the count check doesn't change the order.
                if (model.InstallationProductInfo.ProductName.Equals(simsHomeName) && AvailableUpdates.Count > 0)
                {
                    AvailableUpdates.Insert(0, model);
                }
                else
                {
                    AvailableUpdates.Add(model);
                }
            }

            remove = new List<AutoUpdate_ViewModel>();

            foreach (var model in IgnoredUpdates)
            {
                if (model.IsSmallUpdate())
                {
                    remove.Add(model);
                }
            }

            foreach (var model in remove)
            {
                IgnoredUpdates.Remove(model);
                IgnoredUpdates.Add(model);
            }
        }

        /// <summary>
        /// homeAvailable is true when any list holds a LaunchPortal row that can be ignored or
        /// installed. Every non-LaunchPortal row is then disabled with the waiting-for-home text. A
        /// DisableUpdates registry value of "true", in any case, disables every row with the
        /// disabled text, LaunchPortal included. When neither holds, only rows still showing the
        /// waiting-for-home text are re-enabled, so a row waiting for a download stays disabled.
        /// </summary>
        private void DisableInstallersIfHomeIsAvailable()
        {
            //Check if Simulation Home is available
            List<AutoUpdate_ViewModel> entireList = new List<AutoUpdate_ViewModel>();

            foreach (var model in AvailableUpdates)
            {
                entireList.Add(model);
            }
            foreach (var model in DownloadingUpdates)
            {
                entireList.Add(model);
            }
            foreach (var model in IgnoredUpdates)
            {
                entireList.Add(model);
            }
            foreach (var model in DownloadedUpdates)
            {
                entireList.Add(model);
            }

            bool homeAvailable = false;

            var simsHomeName = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.LaunchPortal).ProductName;

            foreach (var model in entireList)
            {
                if (model.InstallationProductInfo != null &&
                    model.InstallationProductInfo.ProductName.Equals(simsHomeName) &&
                    (model.AllowIgnore || model.AllowInstall))
                {
                    homeAvailable = true;
                    break;
                }
            }

            // check if we are forbidden to update this instance
            bool forbidden = false;
            try
            {
                // The key is opened for reading only. Any exception while opening or reading it is
                // logged, and forbidden stays false.
                using (IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(@"SOFTWARE\Zalrevel Medical\Zalrevel Simulation Home",
                    false))
                {
                    // An absent value reads as the default "", which is not "true".
                    var disableUpdates = key.GetValue("DisableUpdates", "").ToString();
                    if (disableUpdates != null && disableUpdates.ToLower() == "true")
                    {
                        forbidden = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception");
            }

            foreach (var model in entireList)
            {
                if (model.InstallationProductInfo == null ||
                    !model.InstallationProductInfo.ProductName.Equals(simsHomeName) ||
                    forbidden)
                {
                    // The disabled text takes priority over waiting-for-home.
                    if (forbidden)
                    {
                        model.DownloadEnabled = false;
                        model.ButtonStatusText = Properties.Resources.ButtonStatusText_UpdatesDisabled;
                    }
                    else if (homeAvailable)
                    {
                        model.DownloadEnabled = false;
                        model.ButtonStatusText = Properties.Resources.ButtonStatusText_WaitingForHome;
                    } 
                    else if (model.ButtonStatusText.Equals(Properties.Resources.ButtonStatusText_WaitingForHome))
                    {
                        model.DownloadEnabled = true;
                        model.ButtonStatusText = "";
                    }
                }
            }
        }

        /// <summary>
        /// Finds the available and ignored rows whose product name matches one of the given row's
        /// sub-installers and sets whether they can download. Disabled rows get the
        /// waiting-for-download text, and enabled rows get empty text. A row without installation
        /// info, such as a patch or wizard row, returns at once.
        /// </summary>
        private void EnableSubInstallerDownload(AutoUpdate_ViewModel model, bool enable)
        {
            List<AutoUpdate_ViewModel> entireList = new List<AutoUpdate_ViewModel>();
            
            if (model.InstallationProductInfo == null)
            {
                return;
            }

            foreach (var curr in AvailableUpdates)
            {
                if (model.InstallationProductInfo.SubInstallers != null)
                {
                    foreach (var installation in model.InstallationProductInfo.SubInstallers)
                    {
                        if (curr.InstallationProductInfo != null &&
                            InstallationManager.Instance.GetInstallation(installation).ProductName.Equals(
                                curr.InstallationProductInfo.ProductName))
                        {
                            entireList.Add(curr); 
                        }
                    }
                }
            }
            foreach (var curr in IgnoredUpdates)
            {
                if (model.InstallationProductInfo.SubInstallers != null)
                {
                    foreach (var installation in model.InstallationProductInfo.SubInstallers)
                    {
                        if (curr.InstallationProductInfo != null &&
                            InstallationManager.Instance.GetInstallation(installation).ProductName.Equals(
                                curr.InstallationProductInfo.ProductName))
                        {
                            entireList.Add(curr);
                        }
                    }
                }
            }

            foreach (var curr in entireList)
            {
                curr.DownloadEnabled = enable;

                if (!enable)
                {
                    curr.ButtonStatusText =
                        Properties.Resources.ButtonStatusText_WaitingForDownload;
                }
                else
                {
                    curr.ButtonStatusText = "";
                }
            }
        }

        /// <summary>
        /// The wizard's download of a product: a row made from the product's definition (as for a
        /// patch) that downloads like the other rows. A row already downloaded lets the wizard go on.
        /// </summary>
        private AutoUpdate_ViewModel AddProductDownload(ProductInstaller_ViewModel product)
        {
            // Downloading rows are searched before downloaded ones, and the match is on title
            // against the product name.
            var model = DownloadingUpdates.Concat(DownloadedUpdates).FirstOrDefault(m => m.Title == product.Name);
            if (model == null)
            {
                // The new row is built from the product definition, started with
                // DownloadCommand(null), and not added to any list here.
                model = CreateUpdateModel(product.Definition, product.Name, null, null, null, null, product.IconName);
                model.DownloadCommand(null);
            }
            else if (DownloadedUpdates.Contains(model))
            {
                ProductsInstallationData.ProductDownloadFinished(product, model);
            }
            return model;
        }

        /// <summary>
        /// The wizard's abort of a download, and its clearing of a download when the local version
        /// is chosen: the download stops, leaves the wizard's downloading list, and its row and
        /// files are removed.
        /// </summary>
        private void RemoveProductDownload(ProductInstaller_ViewModel product)
        {
            ProductsInstallationData.DownloadingProducts.RemoveAll(p => p.Name == product.Name);
            // The manager's downloader is keyed by product name, and it is closed only if one
            // exists.
            if (AutoUpdateManager.Get().Downloaders.TryGetValue(product.Name, out var downloader))
            {
                downloader.Close();
            }
            // ToList copies the matches first, so the loop doesn't enumerate the lists while each
            // remove command runs.
            foreach (var model in DownloadingUpdates.Concat(DownloadedUpdates).Where(m => m.Title == product.Name).ToList())
            {
                model.ClickRemoveCommand.Execute(null);
            }
        }

        /// <summary>
        /// The wizard's install of a product: the downloaded file, or else the local installer in the
        /// product's folder (the file named in the download address, otherwise the local version
        /// file), whose procedure is kept until the install succeeds.
        /// </summary>
        private void InstallProduct(ProductInstaller_ViewModel product)
        {
            // Each install builds a fresh row from the definition; it is not taken from any list.
            var model = CreateUpdateModel(product.Definition, product.Name, null, null, null, null, product.IconName);
            var procedure = product.Definition.InstallationProcedure;
            // The local fallback is used only when the row's target file is missing and the
            // procedure names a folder. Example: with a DownloadURL ending in setup.exe and folder
            // F, it tries F\setup.exe, and if that file is missing, F plus LocalVersionFile.
            if (!File.Exists(model.TargetFile ?? "") && procedure?.FolderPath != null)
            {
                string local = Path.Combine(procedure.FolderPath, Path.GetFileName(product.Definition.DownloadURL ?? ""));
                if (!File.Exists(local))
                {
                    local = Path.Combine(procedure.FolderPath, product.Definition.LocalVersionFile);
                }
                model.SetCustomDownloadAndInstall(product.Name, local, null, null, product.LocalVersion, null, null);
                Updater.InstallationProcedureRunner.StoreProcedure(product.Name, procedure);
            }
            // The row's LastInstallationResult is copied to the product after InstallCommand
            // returns.
            model.InstallCommand(null);
            product.LastInstallationResult = model.LastInstallationResult;
        }

        #endregion

        private static class ObservableCollectionHelper
        {
            /// <summary>
            /// Sorts the collection in place by moving its items, so the bound lists follow.
            /// </summary>
            public static void Sort<T>(ObservableCollection<T> collection, Comparison<T> comparison)
            {
                List<T> sorted = collection.ToList();
                sorted.Sort(comparison);
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Each item is moved into place from the front. Example: [C, A, B] sorts to
                    // [A, B, C]; A moves from 1 to 0, giving [A, C, B], then B moves from 2 to 1,
                    // giving [A, B, C], and C is already in place.
                    int oldIndex = collection.IndexOf(sorted[i]);
                    if (oldIndex != i)
                    {
                        collection.Move(oldIndex, i);
                    }
                }
            }
        }
    }
}
