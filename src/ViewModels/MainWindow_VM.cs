/*
 * Runs the main window of a tile-based launcher. It builds a tree of ApplicationNode tiles from
 * two XML files: a main settings file and a custom file that holds per-user layout overrides and
 * user-added tiles. It also keeps the ScenarioCloudManager sign-in state and sync progress in
 * bindable properties, and runs timers for periodic update checks and background syncs. The
 * constructor sets up the commands and queues three pool work items: resource and path
 * verification followed by startup launches, timers and a tile-building thread; a daily cache
 * clear; and an initial cloud sync. LoadSettings, CreateSettings, MergeSettings and SaveSettings
 * all go through the shared settings field. Worker threads post UI changes through
 * Application.Current.Dispatcher, and the isSigningInProgress and _SyncProcessing flags decide
 * which login controls show and whether Tick does any work.
 */
using Lleap.Common.Logger;
using Lleap.Ui.Base.Helpers;
using LLEAP.ScenarioCloud;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Serialization;
using LaunchPortal.AutoUpdate;
using LaunchPortal.Nodes;
using LaunchPortal.Properties;
using LaunchPortal.Views;
using UnifiedTools;
using UnifiedTools_CS;
using UnifiedTranslation;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using LaunchPortal.News;
using LSH.Common.Logger;

namespace LaunchPortal.ViewModels
{
    /// <summary>
    /// Implements IApplicationHandler, the callback surface the tiles use. NodeNameConverter and
    /// every built ApplicationNode receive this instance, and through it they save, add and remove
    /// tiles, translate names and rebuild the tree.
    /// </summary>
    public class MainWindow_VM : ViewModelBase, IApplicationHandler
    {
        /// <summary>
        /// Event-hub service passed on to every ApplicationNode created here, to the layout
        /// selection window and to the scrollable message box. It is held for the whole lifetime of
        /// the view model.
        /// </summary>
        private readonly LleapEventHubHandlerService _lleapEventHubHandlerService;

        /// <summary>
        /// Window heights under 1000 give the tree one extra column (NUM_EXTRA_COLUMNS_EXPANDED)
        /// instead of none. For example, a height of 900 passes 1 to ChangeColumnSize and a height
        /// of 1080 passes 0.
        /// </summary>
        private const int MIN_HEIGHT_FOR_NORMAL_COLUMNS = 1000;
        private const int NUM_EXTRA_COLUMNS_NORMAL = 0;
        private const int NUM_EXTRA_COLUMNS_EXPANDED = 1;

        protected string _titleText = "";
        /// <summary>
        /// Starts at 100 by 100, so ResizeColumns picks the expanded column count (100 is under
        /// 1000) until the window reports its real size through WindowSize.
        /// </summary>
        protected Size _windowSize = new Size(100, 100);
        protected WindowState _winState;
        /// <summary>
        /// An empty string means nobody is signed in. SwitchUserVisibility tests this field
        /// directly, while the SimStore2020Username property maps the empty string to null.
        /// </summary>
        private string _ss2020username = "";
        private bool _SimStore2020OutOfDisk = false;
        private string _SimStore2020ErrorString = "";
        private string _simStore2020Subscription;
        private int _simStore2020SyncPercent;
        /// <summary>
        /// True while a sign-in, sign-out or user switch is shown as in progress. It hides the
        /// sign-in, sign-out and switch controls, shows the progress text, and makes Tick skip its
        /// work and reset its counters.
        /// </summary>
        private bool isSigningInProgress = false;
        /// <summary>
        /// Static, so every instance shares it. It is set only when a sync starts or is already
        /// running while isSigningInProgress is true, and it is cleared when that sync finishes or
        /// fails. While set, Tick does nothing and ExecuteCustomProtocolURL ignores sync requests.
        /// </summary>
        private static bool _SyncProcessing;
        private string _PreLoginUserName;
        private string _PreLoginName;
        private ObservableCollection<UserListMenuItemModel> _userListMenuItems = new ObservableCollection<UserListMenuItemModel>();


        /// <summary>
        /// Busy flags bound by the window. BuildRootNodeWorker sets IsBuildingTiles, and
        /// VerifyResources sets the two verifying flags and VerificationPath while its checks run.
        /// </summary>
        protected bool _isBuildingTiles = false;
        protected bool _isVerifyingPaths = false;
        protected bool _isVerifyingResources = false;

        protected string _verificationPath = "";

        private bool _editMode = false;

        /// <summary>
        /// Root of the tile tree. The constructor gives it a placeholder root so that WindowSize,
        /// EditMode and the dispatcher work have an object to call before BuildRootNodeWorker swaps
        /// in the real tree.
        /// </summary>
        protected ApplicationNode _rootNode = null;

        private News_ViewModel _news = null;


        /// <summary>
        /// First fires after 5 s. Tick raises its Interval to 10 s on every idle tick, so later
        /// ticks come every 10 s.
        /// </summary>
        private System.Timers.Timer TickTimer;
        /// <summary>
        /// Fires every 5 s. While no user name is shown, it reloads the cloud manager's local data
        /// so that a sign-in recorded there since the last poll appears in the panel.
        /// </summary>
        private System.Timers.Timer UpdateLoginFromLLEAPTimer;

        /// <summary>
        /// The last settings loaded or saved. LoadSettings and SaveSettings assign it, and
        /// Translate, GetSettings, AddNode, RemoveNodeAndChildren, NodesUpdated and the update
        /// checks read it.
        /// </summary>
        private NodeDataStorage settings;


        /// <summary>
        /// Keeps the /showautolaunch start argument from opening the AutoLaunch editor more than
        /// once, since CheckForUpdatesFirstTime is queued again on every tile rebuild.
        /// </summary>
        bool _startupExecutionPerformed = false;

        public string TitleText
        {
            get { return _titleText; }
            set { _titleText = value; OnPropertyChanged("TitleText"); }
        }

        public Size WindowSize
        {
            get { return _windowSize; }
            set
            {
                _windowSize = value;
                // Raises no PropertyChanged of its own. Each size change instead recomputes the
                // extra-column count for the tree: a height of 768 gives 1, and 1200 gives 0.
                ChangeColumnSize(((_windowSize.Height < MIN_HEIGHT_FOR_NORMAL_COLUMNS) ? NUM_EXTRA_COLUMNS_EXPANDED : NUM_EXTRA_COLUMNS_NORMAL));
            }
        }

        public WindowState StartupWindowState
        {
            get { return _winState; }
            set { _winState = value; OnPropertyChanged("StartupWindowState"); }
        }

        public bool DisplayBetaText
        {
            // Derived from BetaText, which only the constructor sets, from the registry's
            // BetaLabel with underscores turned into spaces. Neither property raises a change
            // notice, so bindings read the value set at construction.
            get { return !string.IsNullOrEmpty(BetaText); }
        }

        public string BetaText { get; set; }

        public string SimStore2020Username
        {
            // An empty name maps to null, so bindings see empty and null alike. PreLoginUserName,
            // PreLoginName and SimStore2020Subscription use the same mapping.
            get { return (_ss2020username == "") ? null : _ss2020username; }
            set { _ss2020username = value; OnPropertyChanged("SimStore2020Username"); }
        }

        public bool ShowSimStore2020
        {
            get
            {
                // Always true, so this property never hides the cloud panel.
                return true;
            }
        }

        public bool SimStore2020OutOfDisk
        {
            get
            {
                return _SimStore2020OutOfDisk;
            }
            set
            {
                _SimStore2020OutOfDisk = value;
                OnPropertyChanged("SimStore2020OutOfDisk");
            }
        }

        public string SimStore2020ErrorString
        {
            get
            {
                return _SimStore2020ErrorString;
            }
            set
            {
                _SimStore2020ErrorString = value;
                OnPropertyChanged("SimStore2020ErrorString");
            }
        }

        public string SimStore2020Subscription
        {
            get { return (_simStore2020Subscription == "") ? null : _simStore2020Subscription; }
            set { _simStore2020Subscription = value; OnPropertyChanged("SimStore2020Subscription"); }
        }

        public int SimStore2020SyncPercent
        {
            get { return _simStore2020SyncPercent; }
            set { _simStore2020SyncPercent = value; OnPropertyChanged("SimStore2020SyncPercent"); }
        }
        public ObservableCollection<UserListMenuItemModel> UserListMenuItems
        {
            get { return _userListMenuItems; }
            set
            {
                _userListMenuItems = value;
                OnPropertyChanged("UserListMenuItems");
            }
        }
        /// <summary>
        /// Counts the entries in UserListMenuItems, including the new-user entry that
        /// UpdateUserList appends while an internet connection is found.
        /// </summary>
        public int GetLastLoggedInUserListMenuItemCount
        {
            get { return UserListMenuItems.Count(); }
        }
        /// <summary>
        /// Uses Hidden, not Collapsed, so the layout keeps the space for the control. With nobody
        /// signed in, the switch menu shows only if the list has at least one entry. In both cases
        /// it hides while signing is in progress or a sign-in sync runs.
        /// </summary>
        public Visibility SwitchUserVisibility
        {
            get
            {
                if (String.IsNullOrEmpty(_ss2020username)) // no-one is logged in
                {
                    // do not show switch user bacause no-one is logged in and there are no other listed users
                    return (GetLastLoggedInUserListMenuItemCount > 0
                        && !isSigningInProgress
                        && !_SyncProcessing)
                        ? Visibility.Visible : Visibility.Hidden;
                }
                else
                {
                    //someone is logged in and therefore user should be able to switch to another user
                    return ((!isSigningInProgress && !_SyncProcessing)) ? Visibility.Visible : Visibility.Hidden;
                }
            }
        }
        /// <summary>
        /// The sign-in and sign-out buttons depend on whether SimStore2020Username is empty, so
        /// exactly one of them shows unless signing or a sign-in sync is running. In that case both
        /// are hidden and SigningInProgressVisibility shows the progress text instead.
        /// </summary>
        public Visibility SignInButtonVisibility
        {
            get
            {
                return ((String.IsNullOrEmpty(SimStore2020Username) && !isSigningInProgress && !_SyncProcessing)) ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public Visibility SignOutButtonVisibility
        {
            get
            {
                return (!String.IsNullOrEmpty(SimStore2020Username) && !isSigningInProgress && !_SyncProcessing) ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public Visibility SigningInProgressVisibility
        {
            get
            {
                return (isSigningInProgress) ? Visibility.Visible : Visibility.Hidden;
            }
        }
        public string PreLoginUserName
        {
            get { return (_PreLoginUserName == "") ? null : _PreLoginUserName; }
            set { _PreLoginUserName = value; OnPropertyChanged("PreLoginUserName"); }
        }
        public string PreLoginName
        {
            get { return (_PreLoginName == "") ? null : _PreLoginName; }
            set { _PreLoginName = value; OnPropertyChanged("PreLoginName"); }
        }
        /// <summary>
        /// Handles the cloud manager's SigningInProgress event, subscribed in the constructor. A
        /// null user name falls back to the unknown-user resource before the status text is
        /// formatted, and then all four visibility properties are refreshed from the new flag.
        /// </summary>
        private void MainWindow_VM_SigingInProgress(object sender, SigningInProgressEvntArgs args)
        {
            isSigningInProgress = args.isInProgress;
            var userName = args.UserName ?? Properties.Resources.UserUnknown;
            PreLoginName = string.Format(Properties.Resources.Signing_And_Synching_SC, userName);
            AllLoginOptionPropertyChanged();
        }

        /// <summary>
        /// The visibility getters read fields that raise no notices of their own
        /// (isSigningInProgress, _SyncProcessing and the user list count). Callers therefore invoke
        /// this after changing any of them, and Tick calls it on every tick as a fallback.
        /// </summary>
        public void AllLoginOptionPropertyChanged()
        {
            OnPropertyChanged("SwitchUserVisibility");
            OnPropertyChanged("SignInButtonVisibility");
            OnPropertyChanged("SignOutButtonVisibility");
            OnPropertyChanged("SigningInProgressVisibility");
        }
        /// <summary>
        /// Clears both pre-login texts and the signing flag, but refreshes only
        /// SigningInProgressVisibility. Callers follow it with UpdateSimStore2020GUI or
        /// AllLoginOptionPropertyChanged, which refresh the buttons.
        /// </summary>
        private void ResetSigningProgress()
        {
            PreLoginUserName = string.Empty;
            PreLoginName = string.Empty;
            isSigningInProgress = false;
            OnPropertyChanged("SigningInProgressVisibility");
        }
        /// <summary>
        /// Bound busy indicator. BuildRootNodeWorker sets it to true through the dispatcher before
        /// loading settings and back to false after the new tree is installed.
        /// </summary>
        public bool IsBuildingTiles
        {
            get { return _isBuildingTiles; }
            set { _isBuildingTiles = value; OnPropertyChanged("IsBuildingTiles"); }
        }

        public bool IsVerifyingFolderPaths
        {
            get { return _isVerifyingPaths; }
            set { _isVerifyingPaths = value; OnPropertyChanged("IsVerifyingFolderPaths"); }
        }

        public bool IsVerifyingResources
        {
            get { return _isVerifyingResources; }
            set { _isVerifyingResources = value; OnPropertyChanged("IsVerifyingResources"); }
        }

        /// <summary>
        /// Shows the folder or file the location manager is working on during VerifyResources. It
        /// is emptied after each verification phase.
        /// </summary>
        public string VerificationPath
        {
            get { return _verificationPath; }
            set { _verificationPath = value; OnPropertyChanged("VerificationPath"); }
        }

        public bool EditMode
        {
            get
            {
                return _editMode;
            }
            set
            {
                // After the flag is stored, the change is pushed to RootNode, the columns are
                // recomputed, the tree is re-sorted and RootNode is raised again so the bound
                // tiles redraw in the new mode.
                _editMode = value; OnPropertyChanged("EditMode");

                RootNode.EditMode = EditMode;
                ResizeColumns();
                RootNode.Sort();
                OnPropertyChanged("RootNode");
            }
        }

        /// <summary>
        /// Static, and each get builds a new Command. The about window opens as a modal dialog, so
        /// the call blocks until it closes.
        /// </summary>
        public static ICommand AboutCommand
        {
            get
            {
                return new Command(() =>
                {
                    return true;
                },
                (o) =>
                {
                    AboutWindow w = new AboutWindow();
                    w.ShowDialog();
                });
            }
        }

        /// <summary>
        /// Assigned once in the constructor. The setters exist for binding, and nothing else in
        /// this class replaces them.
        /// </summary>
        public ICommand ToggleEditCommand { get; set; }
        public ICommand EditRegistrationCommand { get; set; }
        public ICommand SelectLayoutCommand { get; set; }
        public ICommand RemoteSupportOptionsCommand { get; set; }
        public ICommand ConfigPluginsCommand { get; set; }

        public ICommand SignInOutCommand { get; set; }
        public ICommand SwitchUserSelectedCommand { get; set; }

        public ApplicationNode RootNode
        {
            get { return _rootNode; }
            set { _rootNode = value; OnPropertyChanged("RootNode"); }
        }

        public String LSHVersionTooltip
        {
            get
            {
                // Reads the installation again on every get. The tooltip joins the product name, "
                // v" and the version, so version 7.1 gives "<name> v7.1".
                InstallationProductInfo info = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SimulationHome);

                return info.ProductName + " v" + (info.Version);
            }
        }

        public bool IsIAInstalled
        {
            get
            {
                // Looked up on every read, with no caching, so a change in the installation shows
                // on the next binding refresh.
                return InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.InstructorApplication).Installed;
            }
        }

        public News_ViewModel News
        {
            get { return _news; }
            set
            {
                // The update checks assign this from pool threads, so its PropertyChanged is
                // raised on whichever thread runs the check.
                _news = value;
                OnPropertyChanged("News");
            }
        }

        /// <summary>
        /// Order matters here. The cloud event is subscribed and the user list built first. Missing
        /// product language selections are written to the registry before the translator picks a
        /// culture, and the commands exist before the window binds. Verification, settings, tiles,
        /// cache clearing and the first sync then run in pool work items, so the constructor
        /// returns without waiting for them.
        /// </summary>
        public MainWindow_VM(LleapEventHubHandlerService lleapEventHubHandlerService)
        {
            LSH.Common.Logger.Log.Info("Starting LSH");
            _lleapEventHubHandlerService = lleapEventHubHandlerService;
            // Placeholder root so that setters such as WindowSize and EditMode have a tree to call
            // into before BuildRootNodeWorker installs the real one.
            _rootNode = new ApplicationNode("RootNode", _lleapEventHubHandlerService);

            // SignInOutCommand and the initial sync work item below capture ss2020 and use it
            // instead of calling Get() again.
            ScenarioCloudManager ss2020 = ScenarioCloudManager.Get();
            ScenarioCloudManager.Get().SigningInProgress += MainWindow_VM_SigingInProgress;
            initializeUserList();
            InstallationProductInfo simulationHomeInfo = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SimulationHome);

            // A null BetaLabel leaves BetaText null and DisplayBetaText false. A label "Beta_2"
            // becomes "Beta 2".
            BetaText = simulationHomeInfo.GetProductRegistryEntry("BetaLabel");
            if (BetaText != null)
                BetaText = BetaText.Replace("_", " ");

            // Workaround to get a valid language code for the products that support manual language selection
            foreach (var enumValue in Enum.GetValues(typeof(InstallationManager.InstallationEnum)))
            {
                // Every InstallationEnum value is visited. Products not installed, and products
                // with no Languages subkeys, are skipped.
                InstallationProductInfo info = InstallationManager.Instance.GetInstallation((InstallationManager.InstallationEnum)enumValue);
                if (info.Installed)
                {
                    var subkeys = info.GetProductRegistrySubKeys("Languages");
                    if (subkeys != null)
                    {
                        foreach (var subkey in subkeys)
                        {
                            // Each subkey under Languages holds a Selected and a Supported value.
                            // Only an empty Selected is filled in here, so an existing choice is
                            // never overwritten.
                            var selected = info.GetProductRegistryEntry(Path.Combine("Languages", subkey), "Selected");
                            var supportedLanguages = info.GetProductRegistryEntry(Path.Combine("Languages", subkey), "Supported");

                            if (String.IsNullOrEmpty(selected))
                            {
                                Log.Info("No language selected for " + info.ProductName);
                                CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;

                                Log.Info("Current culture " + ci.Name);
                                String language = "en";
                                // Maps the current culture to a code. Any Portuguese culture gives
                                // "pt-BR", any Chinese culture gives "zh-CN", exactly en-US keeps
                                // "en-US", and every other culture uses its lower-case two-letter
                                // code. For example, de-AT gives "de" and en-GB gives "en".
                                switch (ci.TwoLetterISOLanguageName.ToLower())
                                {
                                    case "pt":
                                        language = "pt-BR";
                                        break;

                                    case "zh":
                                        language = "zh-CN";
                                        break;
                                    default:
                                        if (ci.ToString() == "en-US")
                                            language = "en-US";
                                        else
                                            language = ci.TwoLetterISOLanguageName.ToLower();
                                        break;
                                }

                                // The chosen code is checked against the product's Supported
                                // value. A code not found there falls back to "en" before it is
                                // written back as Selected.
                                if (!supportedLanguages.Contains(language))
                                {
                                    Log.Info("'" + language + "' not supported, fallback to 'en'");
                                    language = "en";
                                }
                                Log.Info("Setting language to " + language);
                                info.SetProductRegistryEntry(Path.Combine("Languages", subkey), "Selected", language);
                            }
                        }
                    }
                }
            }

            // Passes null as the first argument and the full process command line as the second,
            // so the wanted culture comes from the start arguments.
            Translator.SetWantedCultureFromStartArgs(null, Environment.GetCommandLineArgs());


            // Title without a version. BuildRootNodeWorker later replaces it with the title plus a
            // version suffix.
            TitleText = Properties.Resources.TitleText;

            // Static hook: the converter resolves node names through this handler, so the most
            // recently constructed view model is the one it uses.
            NodeNameConverter.ApplicationHandler = this;


            ToggleEditCommand = new Command(() => { return true; }, delegate (object o)
            {
                // Toggling goes through the EditMode setter, so each press also re-sorts and
                // resizes the tree.
                EditMode = !EditMode;
            });


            RemoteSupportOptionsCommand = new Command(() => { return true; }, (o) =>
            {
                // Hands the remote-support resource string to Process.Start, which lets the shell
                // open it.
                Process.Start(Properties.Resources.URL_REMOTESUPPORTOPTIONS);
            });

            ConfigPluginsCommand = new Command(() => { return true; }, delegate (object o)
            {
                // Queued at ApplicationIdle, so the launch runs only after pending UI work has
                // been processed. The executable path, the "configplugins" argument and the final
                // true go to LaunchManager as given.
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Launch
                    LaunchManager.Launch(InstallationManager.InstallationEnum.InstructorApplication, "InstructorApplication\\InstructorApplication.exe", "configplugins", true);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            });

            // Three cases. Signed out and offline shows a message and changes nothing. Signed in
            // logs out synchronously on the calling thread and refreshes the panel. Signed out and
            // online logs in: on success it starts a sync whose completion clears the signing
            // state, and on failure it clears that state at once.
            SignInOutCommand = new Command(() => { return true; }, delegate (object o)
            {
                if (!ss2020.IsLoggedIn && !ss2020.CheckForInternetConnection())
                {
                    var w = new CustomMessageBox(
                        Properties.Resources.NoInternetInfo,
                        Properties.Resources.NoInternetTitle,
                        MessageBoxButton.OK);
                    w.ShowDialog();
                }
                else if (ss2020.IsLoggedIn)
                {
                    // show signing out string
                    isSigningInProgress = true;
                    // PreLoginUserName keeps the current display name, so the progress text names
                    // the user being signed out while Logout runs.
                    PreLoginName = Properties.Resources.Signing_Out_SC;
                    PreLoginUserName = SimStore2020Username;
                    AllLoginOptionPropertyChanged();

                    ss2020.Logout();
                    ResetSigningProgress();
                    UpdateSimStore2020GUI();
                }
                else
                {
                    // show signing in string
                    isSigningInProgress = true;
                    PreLoginName = Properties.Resources.Signing_In_SC;
                    PreLoginUserName = Properties.Resources.Signing_Dots_SC;
                    AllLoginOptionPropertyChanged();


                    // On success the signing flag stays set. SyncSimStore2020 sees
                    // isSigningInProgress and sets _SyncProcessing, and its completion handler
                    // resets both flags through ResetSigningProgress.
                    if (ss2020.Login())
                    {
                        SyncSimStore2020();
                    }
                    else
                    {
                        ResetSigningProgress();
                        UpdateSimStore2020GUI();
                    }
                }
            });

            SwitchUserSelectedCommand = new Command(() => { return true; }, delegate (object o)
            {
                // Anything that is not a UserListMenuItemModel, null included, is ignored with no
                // state change.
                var selectedUser = o as UserListMenuItemModel;
                if (selectedUser != null)
                {
                    isSigningInProgress = true;
                    // The new-user entry is recognised by its display text matching the resource,
                    // not by an ID. For a listed user, the progress text is formatted with the
                    // current name and the selected name.
                    if (selectedUser.UserName != Properties.Resources.SwitchUser_NewUser_SC)
                    {
                        PreLoginName = string.Format(Properties.Resources.SwitchUser_Logged_In_SC, SimStore2020Username, selectedUser.UserName);
                    }
                    else
                    {
                        PreLoginName = Properties.Resources.Signing_In_SC;
                        PreLoginUserName = Properties.Resources.Signing_Dots_SC;
                    }
                    AllLoginOptionPropertyChanged();
                    // CbSwitchUser blocks until the switch and any follow-up finish. Notices are
                    // raised before the call so the progress shows, and again after it so the
                    // controls reflect the final state.
                    CbSwitchUser(selectedUser.UserName, selectedUser.UserId);
                    AllLoginOptionPropertyChanged();
                }
            });

            SelectLayoutCommand = new Command(() => { return true; }, delegate (object o)
            {
                // Edit mode is turned off before the layout dialog opens, going through the setter
                // so the tree is re-sorted and resized first.
                if (EditMode)
                {
                    EditMode = !EditMode;
                }

                SelectLayoutWindow wnd = new SelectLayoutWindow(this, _lleapEventHubHandlerService);
                wnd.ShowDialog();
            });

            // A plain substring test on the whole command line, so "/autolaunch" anywhere in it
            // counts. The worker below may still switch to Maximized depending on the saved
            // startup settings.
            if (Environment.CommandLine.Contains("/autolaunch"))
            {
                StartupWindowState = System.Windows.WindowState.Minimized;
            }
            else
            {
                StartupWindowState = System.Windows.WindowState.Maximized;
            }

            // Dispatcher.CurrentDispatcher on a pool thread is that thread's own dispatcher, so
            // every CurrentDispatcher.Invoke in this work item runs its delegate synchronously on
            // the worker thread. The start-up launches are invoked on the UI thread instead, as
            // the tile clicks need it.
            ThreadPool.QueueUserWorkItem((o) =>
            {
                // Runs first on this worker, so resources and folder paths are in place before any
                // settings file is read. If the overwrite prompt appears, the worker waits until
                // the user answers it.
                VerifyResources();

                // This load decides only the window state and the startup launches.
                // BuildRootNodeWorker loads the settings again for the tiles.
                NodeDataStorage storage = LoadSettings();
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    if (storage != null && storage.StartupSettings != null)
                    {
                        // An /autolaunch start stays minimized only when the saved startup
                        // settings ask for it. Otherwise the earlier Minimized choice is replaced
                        // by Maximized.
                        if (Environment.CommandLine.Contains("/autolaunch") && !storage.StartupSettings.LaunchLSHMinimized)
                        {
                            Log.Info("Not set to be minimized, so maximizing it");
                            this.StartupWindowState = System.Windows.WindowState.Maximized;
                        }
                    }


                    // Startup launches happen only on /autolaunch starts. Each node marked
                    // LaunchAtStartup is wrapped in a temporary ApplicationNode and clicked on the
                    // UI thread if that node reports itself visible.
                    if (storage != null && storage.Nodes != null && Environment.CommandLine.Contains("/autolaunch"))
                    {
                        Log.Info("Looking for nodes to launch at start");
                        foreach (NodeData data in storage.Nodes)
                        {
                            if (data.LaunchOnStartup == NodeData.LaunchOnStartupEnum.LaunchAtStartup)
                            {
                                Log.Info("Launch at start: " + data.DisplayName);
                                ApplicationNode node = new ApplicationNode(data, this, _lleapEventHubHandlerService);
                                if (node.GetIsVisible())
                                {
                                    // For IDs starting with "PM_", " autolaunch:" is appended to
                                    // the text of the first argument option in this loaded copy.
                                    // LoadSettings rebuilds those argument lists on its next call.
                                    if (data.ID.StartsWith("PM_") && data.ExecutableArguments.Count > 0)
                                    {
                                        data.ExecutableArguments[0].Arguments += " autolaunch:";
                                    }
                                    Log.Info("Click the tile");
                                    node.Click(null);
                                }
                            }
                        }
                    }
                }));
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
                {
                    VerificationPath = "";
                }));
                // The timers are created only after verification and the startup launches, so Tick
                // cannot run during VerifyResources. Their Elapsed events arrive on pool threads
                // and each handler marshals its own UI work.
                TickTimer = new System.Timers.Timer(5000);
                TickTimer.Elapsed += TickTimer_Elapsed;
                TickTimer.Enabled = true;
                UpdateLoginFromLLEAPTimer = new System.Timers.Timer(5000);
                UpdateLoginFromLLEAPTimer.Elapsed += UpdateLoginFromLLEAPTimer_Elapsed;
                UpdateLoginFromLLEAPTimer.Enabled = true;
                // Tiles are built on a dedicated thread. BuildRootNodeWorker marshals its UI
                // changes through the dispatcher and then queues the first update check.
                Thread buildRootThread = new Thread(new ParameterizedThreadStart(BuildRootNodeWorker));
                buildRootThread.Start();
            });

            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    // Clears cache folders at most once a day, and only when the viewer product is
                    // installed. For example, after a clear at 09:00 the next start passes this
                    // test only after 09:00 the following day.
                    if (InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SimViewer).Installed &&
                        DateTime.Now - Settings.Default.IECacheClearDate > new TimeSpan(1, 0, 0, 0))
                    {
                        // Both the IE and Low\IE folders under the user's InternetCache folder are
                        // cleared. A folder that does not exist is skipped.
                        string basePath = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                        string IEPath = Path.Combine(basePath, "IE");
                        if (Directory.Exists(IEPath))
                            DirectoryDelete(IEPath);

                        string path = Path.Combine(basePath, "Low\\IE");
                        if (Directory.Exists(path))
                            DirectoryDelete(path);

                        // The clear time is stored in user Settings and saved only after both
                        // clears return. An exception skips the save and is logged below, so the
                        // next start tries again.
                        Settings.Default.IECacheClearDate = DateTime.Now;
                        Settings.Default.Save();
                    }
                }
                catch (Exception ex)
                {
                    LSH.Common.Logger.Log.Error(ex, "");
                }
            });

            // This outer try covers only queueing the work item. Failures inside the item are
            // caught and logged by the handlers within it.
            try
            {
                ThreadPool.QueueUserWorkItem((o) =>
                {
                    try
                    {
                        // Shows the stored cloud state at once. A signed-in user is then checked
                        // with EnsureLoggedIn and synced, and a failure there is logged without
                        // stopping the check below.
                        UpdateSimStore2020GUI();
                        if (ss2020.IsLoggedIn)
                        {
                            try
                            {
                                ss2020.EnsureLoggedIn();
                                SyncSimStore2020();
                            }
                            catch (Exception ex)
                            {
                                LSH.Common.Logger.Log.Error(ex, "");
                            }
                        }
                        // CheckNagWindows receives SyncSimStore2020 as a callback that takes a
                        // progress action and a done action, matching its optional parameters.
                        ss2020.CheckNagWindows(new Action<Action<int>, Action>(this.SyncSimStore2020));
                    }
                    catch (Exception ex)
                    {
                        LSH.Common.Logger.Log.Error(ex, "");
                    }
                });
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex, "");
            }
        }

        /// <summary>
        /// Removes the user from the cloud manager's list and from the menu, then refreshes the
        /// visibility, since an empty list hides the switch menu when nobody is signed in.
        /// </summary>
        public void DeleteSelectedUser(UserListMenuItemModel deleteItem)
        {
            ScenarioCloudManager.Get().DeleteUser(deleteItem.UserId);
            UserListMenuItems.Remove(deleteItem);
            AllLoginOptionPropertyChanged();
        }

        /// <summary>
        /// Works from result codes. The new-user entry switches with an empty LoginData. A listed
        /// user is found by ID in the backup list, and an ID not found leaves the code at
        /// LOGIN_FAIL. A PENDING result is resolved by SwitchUserData. Success refreshes and syncs,
        /// offline success refreshes without syncing, failure only clears the signing state, and
        /// any other code changes nothing here.
        /// </summary>
        public void CbSwitchUser(string UserName, string UserID)
        {
            int switchSuccess = PublicConstants.SWITCHUSER_LOGIN_FAIL;
            if (UserName == Properties.Resources.SwitchUser_NewUser_SC)
            {
                // Task.Run with .Result blocks the caller until the async switch completes.
                // Running the lambda on the pool keeps the awaited continuation off the calling
                // thread's synchronization context.
                switchSuccess = Task.Run(async () => await ScenarioCloudManager.Get().SwitchLoginUser(new LoginData())).Result;
            }
            else
            {
                var users = ScenarioCloudManager.Get().GetBackupUserList();
                foreach (LoginData User in users)
                {
                    if (User.UserID == UserID)
                    {
                        switchSuccess = Task.Run(async () => await ScenarioCloudManager.Get().SwitchLoginUser(User)).Result;
                        break;
                    }
                }
            }
            
            if(switchSuccess == PublicConstants.SWITCHUSER_LOGIN_PENDING)
            {
                switchSuccess = ScenarioCloudManager.Get().SwitchUserData();
            }

            if (switchSuccess == PublicConstants.SWITCHUSER_LOGIN_SUCCESS)
            {
                UpdateSimStore2020GUI();

                // The sync's completion handler clears the signing state that
                // SwitchUserSelectedCommand set, so it is not reset here.
                SyncSimStore2020();
            }
            else if (switchSuccess == PublicConstants.OFFLINE_SWITCHUSER_SUCCESS)
            {
                if (isSigningInProgress)
                {
                    // Offline success clears the signing state here, because no sync runs to do
                    // it.
                    ResetSigningProgress();
                }
                UpdateSimStore2020GUI();
            }
            else if (switchSuccess == PublicConstants.SWITCHUSER_LOGIN_FAIL)
            {
                ResetSigningProgress();
            }
        }

        public void initializeUserList()
        {
            var ss2020 = ScenarioCloudManager.Get();
            // The menu starts as an empty collection, so it is valid before UpdateUserList
            // replaces it.
            UserListMenuItems = new ObservableCollection<UserListMenuItemModel>();
            if (ss2020.IsLoggedIn)
            {
                UpdateUserList();
            }
            else
            {
                UpdateUserList(true);
            }
        }
        /// <summary>
        /// Builds the switch-user menu from the backup list. It skips null entries, the current
        /// user, users with no display name and users who need credentials, and it keeps one entry
        /// per ID. For example, backups A, B, A with B signed in give just A. The collection is
        /// replaced rather than edited, so one notice rebinds the menu.
        /// </summary>
        public void UpdateUserList(bool init = false)
        {
            var ss2020 = ScenarioCloudManager.Get();

            var newUserListMenuItems = new List<UserListMenuItemModel>();
            // last loggedin users
            foreach (LoginData User in ss2020.GetBackupUserList())
            {
                if ((User != null) && (ss2020.GetUserID() != User.UserID) && !String.IsNullOrEmpty(User.UserDisplayName) && !User.NeedCredential)
                {
                    // Check in existing userlist and add to the list if user not already present
                    if (newUserListMenuItems.FindAll(o => o.UserId == User.UserID).ToList().Count() == 0)
                    { 
                        newUserListMenuItems.Add(new UserListMenuItemModel(true, User.UserID, User.UserDisplayName));
                    }
                }
            }
            // The new-user entry goes last and only when an internet connection is found, so
            // offline it can only switch between remembered users.
            if (ss2020.CheckForInternetConnection())
            {
                newUserListMenuItems.Add(new UserListMenuItemModel(false, string.Empty, Properties.Resources.SwitchUser_NewUser_SC));
            }
            UserListMenuItems = new ObservableCollection<UserListMenuItemModel>(newUserListMenuItems.ToList());
        }

        /// <summary>
        /// Starts a background cloud sync only when no sync is reporting progress (SyncPercent ==
        /// 0), a user is logged in or being switched, and no sign-in sync is running. When this
        /// call starts nothing, only its done callback is called.
        /// </summary>
        public void SyncSimStore2020(Action<int> progress = null, Action doneCallback = null)
        {
            bool started = false;
            try
            {
                // A nonzero SyncSimStore2020 percent means a sync is already reporting progress.
                // In that case only the signing flag is promoted to _SyncProcessing, so the panel
                // waits for that sync. A negative percent starts nothing and sets nothing.
                if (SimStore2020SyncPercent == 0)
                {
                    var ss2020 = ScenarioCloudManager.Get();
                    if ((ss2020.IsLoggedIn || ss2020.IsSwitchingInProgress))
                    {
                        if (!_SyncProcessing)
                        {
                            // Created unstarted so that _SyncProcessing can be set below before
                            // the body has any chance to run and clear it.
                            var syncTask = new Task(() =>
                            {
                                try
                                {
                                    SyncResult res;
                                    // IsLoggedIn is read again after EnsureLoggedIn. If it is now
                                    // false, the else branch clears the flags and refreshes the
                                    // panel without syncing.
                                    ss2020.EnsureLoggedIn();
                                    if (ss2020.IsLoggedIn)
                                    {
                                        // Sync blocks this task and reports progress through the
                                        // callback. A callback whose TotalProgressPercent equals
                                        // the current SimStore2020SyncPercent posts nothing. A
                                        // changed value posts an update of the percent, the
                                        // caller's progress action and the store tile's status
                                        // link.
                                        res = ss2020.Sync((o) =>
                                        {
                                            try
                                            {
                                                if (SimStore2020SyncPercent != o.TotalProgressPercent)
                                                {
                                                    Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                                                    {
                                                        SimStore2020SyncPercent = o.TotalProgressPercent;

                                                        if (progress != null)
                                                        {
                                                            progress(SimStore2020SyncPercent);
                                                        }
                                                        ApplicationNode node = this.RootNode.FindNode("SimStoreDotCom");
                                                        if (node != null)
                                                        {
                                                            // The store tile's last link is its sync status
                                                            // line. Its display text is replaced with the
                                                            // percentage format, and its link target, the Value,
                                                            // is kept.
                                                            node.Links[node.Links.Count - 1] = new KeyValuePair<string, string>(string.Format(Properties.Resources.SimStore2020SynchingFormat, o.TotalProgressPercent), node.Links[node.Links.Count - 1].Value);
                                                            node.OnPropertyChanged("Links");
                                                        }
                                                    }), System.Windows.Threading.DispatcherPriority.Send);
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                LSH.Common.Logger.Log.Error(ex, "");
                                            }
                                        });
                                        // Completion is posted at Send priority. It restores the
                                        // username, clears the progress, both flags and both tick
                                        // counters, and recomputes the error text before a full
                                        // panel refresh.
                                        Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                                        {
                                            try
                                            {
                                                SimStore2020Username = ss2020.IsLoggedIn ? ss2020.GetUserDisplayName() : "";
                                                // Out-of-disk is flagged only when it is the sole
                                                // error. A result of [OutOfDiskSpace] sets it, while
                                                // [OutOfDiskSpace, another error] does not.
                                                SimStore2020OutOfDisk = res.Errors.Count == 1 && res.Errors[0].ID == SyncErrorID.OutOfDiskSpace;
                                                SimStore2020SyncPercent = 0;
                                                ResetSigningProgress();
                                                _SyncProcessing = false;
                                                // Zeroing both counters restarts the one-minute
                                                // auto-sync interval and the four-hour update-check
                                                // interval from this completion.
                                                _tickTime = 0;
                                                _simStore2020Time = 0;
                                                SimStore2020ErrorString = "";
                                                var remainingDays = ss2020.GetSubscriptionRemainingDays();
                                                if (ss2020.IsLoggedIn)
                                                {
                                                    var remaingDaysOffline = ss2020.GetOfflineRemainingDays();
                                                    // The offline warning takes priority over expiry.
                                                    // Under 10 days left offline shows the counted
                                                    // message, for example with 3, and a negative count
                                                    // shows the uncounted must-go-online text. Expiry
                                                    // shows only when the remaining days are at most 0
                                                    // and the subscription is reported invalid.
                                                    if (remaingDaysOffline != null && remaingDaysOffline < 10)
                                                    {
                                                        this.SimStore2020ErrorString = (remaingDaysOffline >= 0) ? string.Format(Properties.Resources.SimStore2020_MustGoOnlineFormat, remaingDaysOffline) : Properties.Resources.SimStore2020_MustGoOnline;
                                                    }
                                                    else if (remainingDays != null && remainingDays <= 0 && !ss2020.IsSubscriptionValid())
                                                    {
                                                        this.SimStore2020ErrorString = Properties.Resources.SimStore2020_SubExpired;
                                                    }
                                                }
                                                UpdateSimStore2020GUI();
                                            }
                                            catch (Exception ex)
                                            {
                                                LSH.Common.Logger.Log.Error(ex, "");
                                            }
                                        }), System.Windows.Threading.DispatcherPriority.Send);
                                    }
                                    else
                                    {
                                        _SyncProcessing = false;
                                        ResetSigningProgress();
                                        this.UpdateSimStore2020GUI();
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LSH.Common.Logger.Log.Error(ex, "Error when synchronizing SimStore2020 from LSH");
                                    _SyncProcessing = false;
                                    ResetSigningProgress();
                                    this.UpdateSimStore2020GUI();
                                }
                                // Runs on the task thread after success or failure. On success the
                                // completion work above is only posted, so this callback may run
                                // before it executes.
                                if (doneCallback != null)
                                {
                                    doneCallback();
                                }
                            });

                            // Only a sign-in or user-switch flow marks _SyncProcessing. Syncs
                            // started by Tick, the startup item or the protocol URL leave it
                            // false, so they do not hide the login controls.
                            if (isSigningInProgress)
                                _SyncProcessing = true;
                            syncTask.Start();
                            started = true;
                        }
                    }
                }
                else if (SimStore2020SyncPercent > 0)
                {
                    if (isSigningInProgress)
                        _SyncProcessing = true;
                }
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex, "Exception while syncing");
            }
            // Makes the callback fire exactly once: from the task when one started, or here
            // otherwise, including after an exception before the start.
            if (!started && doneCallback != null)
            {
                doneCallback();
            }
        }

        /// <summary>
        /// Only Get() runs on the caller's thread. The rest is posted to the UI thread at Send
        /// priority. A signed-in user shows the current name and subscription, a switch in progress
        /// shows the previous user's, and otherwise every panel field is cleared. Exceptions from
        /// getting the manager or posting are swallowed.
        /// </summary>
        private void UpdateSimStore2020GUI()
        {
            ScenarioCloudManager ss2020;
            try
            {
                ss2020 = ScenarioCloudManager.Get();
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    if (ss2020.IsLoggedIn)
                    {
                        SimStore2020Username = ss2020.GetUserDisplayName();
                        SimStore2020Subscription = ss2020.GetSubscriptionDisplayText();
                    }
                    else if (ss2020.IsSwitchingInProgress)
                    {
                        SimStore2020Username = ss2020.GetPreviousUserDisplayName();
                        SimStore2020Subscription = ss2020.GetPreviousSubscriptionDisplayText();
                    }
                    else
                    {
                        SimStore2020Username = "";
                        SimStore2020Subscription = null;
                        SimStore2020SyncPercent = 0;
                        SimStore2020ErrorString = "";
                        SimStore2020OutOfDisk = false;
                    }

                    ApplicationNode node = this.RootNode.FindNode("SimStoreDotCom");
                    if (node != null)
                    {
                        // When the manager has never synced, the text is the "never" resource if
                        // signed in or the "not signed in" resource otherwise. Otherwise the time
                        // is formatted as day, abbreviated month and two-digit year with a 12-hour
                        // clock and AM/PM marker, using the current culture.
                        string textLastSynced = (ss2020.LastSynched == DateTime.MinValue) ? (ss2020.IsLoggedIn ? Properties.Resources.SimStore2020_Synched_Never : Properties.Resources.SimStore2020_NotSignedIn) : ss2020.LastSynched.ToString("dd-MMM-yy hh:mm:ss tt");
                        node.Links[node.Links.Count - 1] = new KeyValuePair<string, string>(string.Format(Properties.Resources.SimStore2020LastSynchedFormat, textLastSynced), node.Links[node.Links.Count - 1].Value);
                        node.OnPropertyChanged("Links");
                    }

                    AllLoginOptionPropertyChanged();
                }), System.Windows.Threading.DispatcherPriority.Send);
            }
            catch { }
        }

        /// <summary>
        /// Walks the tree breadth-first with a growing list instead of recursion and deletes every
        /// file it finds. A file that cannot be deleted is skipped silently, and only files are
        /// deleted while the directories stay in place.
        /// </summary>
        private void DirectoryDelete(string path)
        {
            List<string> folders = new List<string>();
            folders.Add(path);

            // The list grows during the loop, so Count is read again on each pass. A root with two
            // subfolders and no deeper ones ends after three passes.
            for (int i = 0; i < folders.Count; i++)
            {
                string folder = folders[i];

                if (Directory.Exists(folder))
                {
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    foreach (string subfolder in Directory.GetDirectories(folder))
                    {
                        folders.Add(subfolder);
                    }
                }
            }

        }

        /// <summary>
        /// With no argument it loads the main file and may discard an old version. With a path it
        /// loads that file and skips the version check. The custom file is read from its fixed name
        /// whenever it exists and is merged in. Then the monitor layout menus and per-ID tile
        /// details are filled in and external definitions merged, and the result is stored in
        /// settings and returned.
        /// </summary>
        public NodeDataStorage LoadSettings(string specificFile = null)
        {
            bool mainSettings = (specificFile == null);
            NodeDataStorage storage = null;
            NodeDataStorage customStorage = null;
            string oldLayout = "";
            if (specificFile == null)
            {
                specificFile = this.GetFilename();
            }
            try
            {
                if (File.Exists(specificFile))
                {
                    using FileStream reader = File.OpenRead(specificFile);
                    XmlSerializer fileSerializer = new XmlSerializer(typeof(NodeDataStorage));
                    storage = (NodeDataStorage)fileSerializer.Deserialize(reader);
                    // Removes the first node with ID SimManagerDotCom. The break is required
                    // because changing a List during foreach throws on the next step.
                    foreach (NodeData node in storage.Nodes)
                    {
                        if (node.ID.Equals("SimManagerDotCom"))
                        {
                            storage.Nodes.Remove(node);
                            break;
                        }
                    }
                    reader.Close();

                    if (mainSettings && storage != null)
                    {
                        // A missing, empty or older Version backs the file up as .bak, remembers
                        // its layout ID and drops the data so that CreateSettings rebuilds it. For
                        // example, a stored "1.5" below ExpectedVersion triggers this. A version
                        // string that cannot be parsed throws into the catch below.
                        if (storage.Version == null || storage.Version == "" || new Version(storage.Version) < NodeDataStorage.ExpectedVersion)
                        {
                            File.Copy(this.GetFilename(), this.GetFilename() + ".bak", true);
                            oldLayout = storage.LayoutID;
                            storage = null;
                        }
                    }
                }

                if (File.Exists(this.GetCustomFilename()))
                {
                    using FileStream readerCustom = File.OpenRead(this.GetCustomFilename());
                    XmlSerializer fileSerializer = new XmlSerializer(typeof(NodeDataStorage));
                    customStorage = (NodeDataStorage)fileSerializer.Deserialize(readerCustom);
                    readerCustom.Close();
                }
            }
            catch (Exception E)
            {
                // Any failure reading or parsing either file shows a message, is logged and
                // rebuilds the defaults with nothing merged. customStorage may already have been
                // read or may still be null.
                System.Windows.MessageBox.Show(Properties.Resources.FailedToLoadSettings);
                Log.Error("Exception: " + E.ToString());
                storage = CreateSettings();
            }

            if (customStorage == null)
            {
                customStorage = new NodeDataStorage();
            }
            if (storage == null)
            {
                // Reached when the main file is missing or was discarded as too old. The custom
                // file's nodes are merged during creation, and both files are rewritten.
                storage = CreateSettings(customStorage, true);
            }

            // After a version discard, the old layout is applied again by matching its title
            // through a layout view model, with custom settings kept (ClearCustomSettings false).
            // A title that matches no layout is ignored.
            if(!string.IsNullOrEmpty(oldLayout))
            {
                SelectLayoutWindow_ViewModel vm = new SelectLayoutWindow_ViewModel(this, () => { });
                vm.ClearCustomSettings = false;
                foreach (LayoutItem item in vm.Layouts)
                {
                    if (item.Title == oldLayout)
                    {
                        vm.SelectedLayout = item;
                        vm.ApplyLayout();
                        break;
                    }
                }
            }

            // Merge and check the custom file settings

            if (storage != null && customStorage != null)
                this.MergeSettings(ref storage, customStorage);

            // Each monitor menu starts with a default entry that carries its mode argument. Layout
            // files found below are appended after it.
            List<NodeData.ArgumentOption> normallayouts = new List<NodeData.ArgumentOption>();
            normallayouts.Add(new NodeData.ArgumentOption(Properties.Resources.DefaultLayout, "PMMode:PM"));

            List<NodeData.ArgumentOption> defiblayouts = new List<NodeData.ArgumentOption>();
            defiblayouts.Add(new NodeData.ArgumentOption(Properties.Resources.DefaultLayout, "PMMode:ManualDefib"));

            List<NodeData.ArgumentOption> aedlayouts = new List<NodeData.ArgumentOption>();
            aedlayouts.Add(new NodeData.ArgumentOption(Properties.Resources.DefaultLayout, "PMMode:AED"));

            List<NodeData.ArgumentOption> efmlayouts = new List<NodeData.ArgumentOption>();
            efmlayouts.Add(new NodeData.ArgumentOption(Properties.Resources.DefaultLayout, "EFMMode:Select"));

            try
            {
                string pathtodir = FolderPathEditor_ViewModel.FileLocationManager.GetPathWithoutCategory(FileLocationEnum.MonitorLayoutFile);
                // Sorts each .monlt file by the text it contains, tested in this order: AED, then
                // defib, then EFM or EFM split, otherwise normal. The argument wraps the full path
                // as LayoutFile["path"], so a file containing WaveformDefibLayout joins the defib
                // menu. An unreadable file is logged and skipped, and an unreadable directory
                // skips them all.
                foreach (string s in Directory.GetFiles(pathtodir, "*.monlt"))
                {
                    try
                    {
                        string content = File.ReadAllText(s);
                        if (content.Contains("WaveformAEDLayout"))
                        {
                            aedlayouts.Add(new NodeData.ArgumentOption(Path.GetFileNameWithoutExtension(s), " LayoutFile[\"" + s + "\"] "));
                        }
                        else if (content.Contains("WaveformDefibLayout"))
                        {
                            defiblayouts.Add(new NodeData.ArgumentOption(Path.GetFileNameWithoutExtension(s), " LayoutFile[\"" + s + "\"] "));
                        }
                        else if (content.Contains("WaveformEFMLayout"))
                        {
                            efmlayouts.Add(new NodeData.ArgumentOption(Path.GetFileNameWithoutExtension(s), " LayoutFile[\"" + s + "\"] "));
                        }
                        else if (content.Contains("WaveformEFMSplitLayout"))
                        {
                            efmlayouts.Add(new NodeData.ArgumentOption(Path.GetFileNameWithoutExtension(s), " LayoutFile[\"" + s + "\"] "));
                        }
                        else
                        {
                            normallayouts.Add(new NodeData.ArgumentOption(Path.GetFileNameWithoutExtension(s), " LayoutFile[\"" + s + "\"] "));
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error reading monitor layout file");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating menu links to monitor layout files");
            }

            // Each node is first initialized with the codeword map. Fields set below for specific
            // IDs are overwritten on every load, so values stored in the files for those fields
            // never take effect.
            foreach (NodeData node in storage.Nodes)
            {
                node.Initialize(storage.CodewordsMap);

                if (node.ID == "PM_NORMAL")
                {
                    node.ExecutableArguments = normallayouts;
                }
                if (node.ID == "PM_DEFIB")
                {
                    node.ExecutableArguments = defiblayouts;
                }
                if (node.ID == "PM_AED")
                {
                    node.ExecutableArguments = aedlayouts;
                }
                // This if starts a new chain, so PM_NORMAL, PM_DEFIB and PM_AED also run through
                // the else-if list below, which matches none of them.
                if (node.ID == "PM_EFM")
                {
                    node.ExecutableArguments = efmlayouts;
                }
                else if (node.ID == "SimStoreDotCom")
                {
                    // Sets the store tile's image, target, name and single sync link here. That
                    // link is the last one, which UpdateSimStore2020GUI and the sync progress
                    // rewrite. Its target uses the scenario-cloud scheme that
                    // ExecuteCustomProtocolURL handles.
                    ScenarioCloudManager ss2020 = ScenarioCloudManager.Get();
                    node.Image = "Image_SimStore2020DotCom.png";
                    node.ExecutablePath = Properties.Resources.URL_SCENARIO_CLOUD_MAINPAGE;
                    node.ExecutableLinks = new List<NodeData.ArgumentOption>();
                    node.ExecutableLinks.Add(new NodeData.ArgumentOption(string.Format(Properties.Resources.SimStore2020LastSynchedFormat, (ss2020.LastSynched == DateTime.MinValue) ? (ss2020.IsLoggedIn ? Properties.Resources.SimStore2020_Synched_Never : Properties.Resources.SimStore2020_NotSignedIn) : ss2020.LastSynched.ToString("dd-MMM-yy hh:mm:ss tt")), "zalrevelscenariocloud://sync"));
                    node.ExecutableLinksLayout = NodeData.ExecutableLinksLayoutEnum.BottomBorderless;
                    node.DisplayName = Properties.Resources.DisplayName_SimStore2020DotCom;
                }
                else if (node.ID == "SonoSimHelp")
                {
                    node.ExecutableLinks = new List<NodeData.ArgumentOption>();
                    SonoSimInstallationProductInfo sonosim = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SonoSim) as SonoSimInstallationProductInfo;
                    // If the installation info is not of the expected type, continue skips the
                    // rest of this node and leaves ExecutableLinks empty.
                    if (sonosim == null)
                        continue;
                    node.ExecutableLinks.Add(new NodeData.ArgumentOption("Product Tour", sonosim.GetToolString("--play-video --video=ProductInfo/SonoSimZalrevel_Product_Tour.webm")));
                    node.ExecutableLinks.Add(new NodeData.ArgumentOption("User Guide", "http://content.sonosim.com/Documents/ProductInfo/SonoSimZalrevel_User_Guide.pdf"));
                    node.ExecutableLinks.Add(new NodeData.ArgumentOption("FAQs", "http://content.sonosim.com/Documents/ProductInfo/SonoSimZalrevel_FAQ.pdf"));
                }
                else if (node.ID == "SonoSim")
                {
                    SonoSimInstallationProductInfo sonosim = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SonoSim) as SonoSimInstallationProductInfo;
                    // If the installation info is not of the expected type, the node keeps
                    // whatever path and arguments it was loaded with.
                    if (sonosim == null)
                        continue;
                    node.ExecutablePath = sonosim.MainExecutable;
                    node.ExecutableArguments = new List<NodeData.ArgumentOption>();
                    node.ExecutableArguments.Add(new NodeData.ArgumentOption("", "--launch"));
                }
                else if (node.ID == "Help")
                {
                    // The help menu has a documentation entry with empty arguments, two log
                    // collectors given by relative paths (one prefixed tryelevate@), and a
                    // link-box collector that is added only for a newer installed update tool.
                    List<NodeData.ArgumentOption> args = new List<NodeData.ArgumentOption>();
                    args.Add(new NodeData.ArgumentOption("Help documentation", ""));
                    args.Add(new NodeData.ArgumentOption("Collect client log files", "relative://tryelevate@" + Path.Combine("ClientLogCollect", "LLEAPLogView.exe")));
                    args.Add(new NodeData.ArgumentOption("Collect 3G simulator log files", "relative://" + Path.Combine("LogCollect", "3GSimulatorLogCollect.exe")));

                    try
                    {
                        InstallationProductInfo manikinUpdateInfo = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.ManikinUpdate);
                        // Versions compare component by component, so 6.3.0.3142 qualifies and
                        // 6.3.0.3141 does not. A version string that cannot be parsed is logged
                        // and the entry is left out.
                        if (manikinUpdateInfo.Installed && new Version(manikinUpdateInfo.Version) > new Version(6, 3, 0, 3141))
                        {
                            args.Add(new NodeData.ArgumentOption("Collect Link Box log files", "absolute://" + Path.Combine(manikinUpdateInfo.InstallPath, "ZalrevelManikinUpdate.exe /collectLinkBoxLogs")));
                        }

                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Problem reading SFNW version: " + ex.ToString());
                    }

                    node.ExecutableArguments = args;
                    // DisableMultipleInstances is set for Help and for the six other IDs below.
                    node.DisableMultipleInstances = true;
                }
                else if (node.ID == "SimViewer")
                {
                    node.DisableMultipleInstances = true;
                }
                else if (node.ID == "Language")
                {
                    node.DisableMultipleInstances = true;
                } 
                else if (node.ID == "LicenseManager")
                {
                    node.DisableMultipleInstances = true;
                } 
                else if (node.ID == "SoundRecorder")
                {
                    node.DisableMultipleInstances = true;
                } 
                else if (node.ID == "ManikinUpdate")
                {
                    node.DisableMultipleInstances = true;
                } 
                else if (node.ID == "ProfileEditor")
                {
                    node.DisableMultipleInstances = true;
                }
            }

            // External definitions are merged after the per-ID edits, and the result becomes the
            // shared settings returned to the caller.
            storage.MergeExternalAppDefinitions();

            settings = storage;
            return storage;
        }

        /// <summary>
        /// For each custom node, a match by ID with an empty DisplayName copies only the layout
        /// fields (order, zoom, columns, rows, startup launch) onto the main node. A match with a
        /// DisplayName changes nothing. For example, a light entry with ID SimViewer and SortOrder
        /// 35 moves SimViewer to 35.
        /// </summary>
        protected void MergeSettings(ref NodeDataStorage storage, NodeDataStorage customStorage)
        {
            foreach (NodeData customNode in customStorage.Nodes)
            {
                bool found = false;
                foreach (NodeData node in storage.Nodes)
                {
                    if (node.ID.Equals(customNode.ID))
                    {
                        found = true;

                        if (!string.IsNullOrEmpty(customNode.DisplayName))
                            break;

                        node.SortOrder = customNode.SortOrder;
                        node.ChildZoom = customNode.ChildZoom;
                        node.Columns = customNode.Columns;
                        node.Rows = customNode.Rows;
                        node.LaunchOnStartup = customNode.LaunchOnStartup;
                        break;
                    }
                }

                // An unmatched custom node is added only when its DisplayName is set. Light
                // layout-only entries (read back with an empty DisplayName) whose ID no longer
                // exists are dropped.
                if (!found && !string.IsNullOrEmpty(customNode.DisplayName))
                {
                    storage.Nodes.Add(customNode);
                    customNode.IsCustom = true;
                }
            }
        }

        /// <summary>
        /// Builds the default tiles, upgrades them from any existing main file, merges the custom
        /// nodes, replaces the monitor placeholder and saves both files when save is true. The
        /// built storage is returned even when saving fails.
        /// </summary>
        public NodeDataStorage CreateSettings(NodeDataStorage customStorage = null, bool save = true)
        {
            NodeDataStorage storage = null;

            // check if global storage file is different than local user data path file, if so copy global file
            var exePath = System.Windows.Forms.Application.ExecutablePath;
            var exeDir = Path.GetDirectoryName(exePath);

            var globalStorageFile = Path.Combine(exeDir, "Zalrevel Simulation Home.xml");
            var localStorageFile = this.GetFilename();

            // Seeds the per-user file from the copy next to the executable only when the user has
            // none. The upgrade step below then reads that copy as the existing file.
            if(File.Exists(globalStorageFile) && !File.Exists(localStorageFile))
            {
                File.Copy(globalStorageFile, localStorageFile, true);
            }

            storage = new NodeDataStorage(NodeDataStorage.ExpectedVersion);
            storage.StartupSettings.LaunchLSHMinimized = false;
            storage.StartupSettings.LaunchLSHAtStartup = false;

            // Four categories hang under RootNode, and every other tile names one of them as its
            // ParentID. The position in this list sets the default sort order.
            List<NodeData> nodes = new List<NodeData>() {
                new NodeData("Simulate", "RootNode", null, "DisplayName_Simulate", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.Executable, null, null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("Design", "RootNode", null, "DisplayName_Design", null, new List<InstallationManager.InstallationEnum>(){ InstallationManager.InstallationEnum.SimDesigner, InstallationManager.InstallationEnum.SimViewer }, NodeData.VersionSourceEnum.Installation, "SimDesigner\\SimDesigner.exe", null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("Setup", "RootNode", null, "DisplayName_Setup", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.Executable, null, null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("Explore", "RootNode", null, "DisplayName_Explore", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.Executable, null, null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("UIA", "Simulate", "Image_Main.png", "DisplayName_UIA", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.InstructorApplication}, NodeData.VersionSourceEnum.Installation, "InstructorApplication\\InstructorApplication.exe", null, ApplicationNodeTypeEnum.DoubleSize, "", NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup, true),
                new NodeData("SonoSim", "Simulate", "Image_SonoSim.png", "DisplayName_SonoSim", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.SonoSim}, NodeData.VersionSourceEnum.Installation, "SonoSimulator\\SonoSimLauncher.exe", null, ApplicationNodeTypeEnum.DoubleSize, "", NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("PM_NORMAL", "Simulate", "Image_PatientMonitor.png", "DisplayName_PatientMonitor", null, InstallationManager.InstallationEnum.PatientMonitor, NodeData.VersionSourceEnum.Installation, "PatientMonitorApplication\\PatientMonitorApplication.exe", null, NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("PM_DEFIB", "Simulate", "Image_DefibMonitor.png", "DisplayName_DefibMonitor", null, InstallationManager.InstallationEnum.PatientMonitor, NodeData.VersionSourceEnum.Installation, "PatientMonitorApplication\\PatientMonitorApplication.exe", null, NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("PM_EFM", "Simulate", "Image_EFMPatientMonitor.png", "DisplayName_EFMMonitor", null, InstallationManager.InstallationEnum.PatientMonitor, NodeData.VersionSourceEnum.Installation, "PatientMonitorApplication\\PatientMonitorApplication.exe", null, NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("PM_AED", "Simulate", "Image_AEDMonitor.png", "DisplayName_AEDMonitor", null, InstallationManager.InstallationEnum.PatientMonitor, NodeData.VersionSourceEnum.Installation, "PatientMonitorApplication\\PatientMonitorApplication.exe", null, NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("VCA", "Simulate", "Image_VCA.png", "DisplayName_VCA", null, InstallationManager.InstallationEnum.InstructorApplication, NodeData.VersionSourceEnum.Installation, "AuxiliaryTools\\VoiceConferenceApplication\\dontshow.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("Help", "Simulate", "Image_DocumentationNode.png", "DisplayName_Help", null, InstallationManager.InstallationEnum.SFNW, NodeData.VersionSourceEnum.Installation, "DocumentationViewer.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("Updates", "Simulate", "Image_UpdatesNode.png", "DisplayName_Updates", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.None, null, null, ApplicationNodeTypeEnum.Updates, "UpdatesEditor", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SonoSimCaseLegend", "Simulate", "Image_SonoSimCaseLegend.png", "DisplayName_SonoSimCaseLegend", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.SonoSim}, NodeData.VersionSourceEnum.None, "sonosim://case-legend", null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SonoSimHelp", "Simulate", "Image_SonoSimHelp.png", "DisplayName_Help", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.SonoSim}, NodeData.VersionSourceEnum.None, "http://www.sonosim.com", null, ApplicationNodeTypeEnum.WideButton, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("SimDesigner", "Design", "Image_SimDesigner_small.png", "DisplayName_SimDesigner", null, new List<InstallationManager.InstallationEnum>(){ InstallationManager.InstallationEnum.SimDesigner }, NodeData.VersionSourceEnum.Installation, "SimDesigner\\SimDesigner.exe", null, ApplicationNodeTypeEnum.RecentDocLauncher, ".scx,.thx", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SimViewer", "Design", "Image_SessionViewer_small.png", "DisplayName_SimViewer", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.SimViewer}, NodeData.VersionSourceEnum.Installation, "SimViewer.exe", null, ApplicationNodeTypeEnum.RecentDocLauncher, ".ssx", NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup),
                new NodeData("TrendEditor", "Design", "Image_TrendEditor.png", "DisplayName_TrendEditor", null, InstallationManager.InstallationEnum.SimDesigner, NodeData.VersionSourceEnum.Installation, "TrendEditor\\TrendEditor.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SoundRecorder", "Design", "Image_SoundRecorder.png","DisplayName_SoundRecorder", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.PatientMonitor, InstallationManager.InstallationEnum.InstructorApplication}, NodeData.VersionSourceEnum.Installation, "SimPadAudioEditor\\SimPad Audio Editor.exe", new List<NodeData.ArgumentOption>(){ new NodeData.ArgumentOption("SimPadAudioEditor", "lleap")}, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SoundRecorderNative", "Design", "Image_SoundRecorder.png", "DisplayName_SoundRecorder", null, InstallationManager.InstallationEnum.SimDesigner, NodeData.VersionSourceEnum.Installation, "ignoreThisTile.exe", new List<NodeData.ArgumentOption>(){ new NodeData.ArgumentOption("SoundRecorder", "/file outputfile.wav")}, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("CommonActionEditor", "Design", "Image_CommonActionEditor.png", "DisplayName_CommonActionEditor", null, InstallationManager.InstallationEnum.InstructorApplication, NodeData.VersionSourceEnum.Installation, "AuxiliaryTools\\CommonActionEditor\\CommonLearnerEventsEditor.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),


                new NodeData("LicenseManager", "Setup", "Image_LicensesNode.png", "DisplayName_LicenseManager", null, InstallationManager.InstallationEnum.SimManager, NodeData.VersionSourceEnum.Installation, "LicenseManager.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("ManikinUpdate",  "Setup", "Image_ManikinUpdateNode.png","DisplayName_ManikinUpdate", null, InstallationManager.InstallationEnum.ManikinUpdate, NodeData.VersionSourceEnum.Installation, "ZalrevelManikinUpdate.exe", new List<NodeData.ArgumentOption>(){ new NodeData.ArgumentOption("Start normally", ""), new NodeData.ArgumentOption("Start with 3G legacy control", "/legacyEnabled"), new NodeData.ArgumentOption("Update with .spu file", "/allowcustomspu") }, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("Language", "Setup", "Image_LanguageNode.png", "DisplayName_Language", null, InstallationManager.InstallationEnum.UnifiedTools, NodeData.VersionSourceEnum.Installation, "LanguageSelector.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("ProfileEditor", "Setup", "Image_ProfileEditorNode.png", "DisplayName_ProfileEditor", null, InstallationManager.InstallationEnum.InstructorApplication, NodeData.VersionSourceEnum.Installation, "AuxiliaryTools\\ProfileEditor\\ProfileEditor.exe", null, NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("PathEditor", "Setup", "Image_PathEditor.png","DisplayName_PathEditor", null, new List<InstallationManager.InstallationEnum>(){ InstallationManager.InstallationEnum.SimDesigner, InstallationManager.InstallationEnum.InstructorApplication }, NodeData.VersionSourceEnum.None, null, null, ApplicationNodeTypeEnum.Editor, "FolderPathEditor", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("AutoLaunch", "Setup", "Image_AutoLaunch.png","DisplayName_AutoLaunch", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate,}, NodeData.VersionSourceEnum.None, null, null, ApplicationNodeTypeEnum.Editor, "AutoLaunchEditor", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),

                new NodeData("SonoSimDotCom", "Explore", "Image_SonoSimDotCom.png", "DisplayName_SonoSimDotCom", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.SonoSim}, NodeData.VersionSourceEnum.None, Properties.Resources.URL_SONOSIM_MAINPAGE, null, ApplicationNodeTypeEnum.WideButton, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("ZalrevelDotCom", "Explore", "Image_ZalrevelDotCom.png", "DisplayName_ZalrevelDotCom", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.None, Properties.Resources.URL_ZALREVEL_MAINPAGE, null, ApplicationNodeTypeEnum.WideButton, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SimStoreDotCom", "Explore", "Image_SimStoreDotCom.png", "DisplayName_SimStoreDotCom", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.PatientMonitor, InstallationManager.InstallationEnum.InstructorApplication}, NodeData.VersionSourceEnum.None, "<REPLACED_BY_CODE>", null, ApplicationNodeTypeEnum.WideButton, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("SimulationUserNetworkForumDotCom", "Explore", "Image_SimulationUserNetworkDotCom.png", "DisplayName_SimulationUserNetworkForumDotCom", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.Simulate}, NodeData.VersionSourceEnum.None, "ignoreThisTile.exe", null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed),
                new NodeData("LLEAP Tutorials", "Explore", "Image_URL.png", "DisplayName_LLEAPTutorials", null, new List<InstallationManager.InstallationEnum>(){InstallationManager.InstallationEnum.InstructorApplication}, NodeData.VersionSourceEnum.None, Properties.Resources.URL_LLEAP_TUTORIALS, null, ApplicationNodeTypeEnum.None, "", NodeData.LaunchOnStartupEnum.LaunchAtStartupNotAllowed)
            };

            storage.Nodes = nodes;

            // Categories get two columns. Every node's SortOrder is ten times its index, so the
            // fifth entry gets 40, leaving gaps of ten between neighbours.
            for (int i = 0; i < storage.Nodes.Count; i++)
            {
                if (storage.Nodes[i].ParentID.Equals("RootNode"))
                {
                    storage.Nodes[i].Columns = 2.0d;
                }

                storage.Nodes[i].SortOrder = i * 10;

                //Hack
                if (storage.Nodes[i].ID == "EFMPatientMonitor")
                {
                    storage.Nodes[i].EnabledProductVersion = new List<SpecificProductVersion>() { new SpecificProductVersion(InstallationManager.InstallationEnum.PatientMonitor) };
                    storage.Nodes[i].DeniedProductVersion = new List<SpecificProductVersion>() { new SpecificProductVersion(InstallationManager.InstallationEnum.InstructorApplication) };
                }
            }

            // If the version number of the settings file is lower than current version, add the LaunchAtStartupAllowed values for alle application types
            try
            {
                if (File.Exists(GetFilename()))
                {
                    using FileStream reader = File.OpenRead(GetFilename());
                    XmlSerializer fileSerializer = new XmlSerializer(typeof(NodeDataStorage));
                    NodeDataStorage existingstorage = (NodeDataStorage)fileSerializer.Deserialize(reader);
                    // A null or malformed Version throws into the catch, which logs it and skips
                    // the upgrade. Files below major version 2 replace the custom storage with the
                    // upgraded defaults, so their custom entries are not merged.
                    Version version = new Version(existingstorage.Version);
                    // Fix so all new nodes are added (will force recreation of custom settings file without inherited values)
                    storage.UpgradeFromPreviousFile(existingstorage);
                    if (version.Major < 2)
                    {
                        customStorage = storage;
                    }
                    reader.Close();
                }
            }
            catch (Exception E)
            {
                Log.Error(E.ToString());
            }

            storage.MergeExternalAppDefinitions();

            try
            {
                if (customStorage != null)
                    MergeSettings(ref storage, customStorage);

                for (int i = 0; i < storage.Nodes.Count; i++)
                {
                    NodeData node = storage.Nodes[i];

                    // remove PatientMonitor placeholder and add different tiles instead
                    // sortOrder will be based on PatientMonitor placeholder
                    if (node.ID == "PatientMonitor")
                    {
                        int sortorder = node.SortOrder;
                        // Decrementing i keeps the loop on the node that moved into this slot. PM_
                        // tiles are renumbered from the placeholder's order in list order, so a
                        // placeholder at 60 puts PM_NORMAL, PM_DEFIB, PM_EFM and PM_AED at 61 to
                        // 64.
                        storage.Nodes.RemoveAt(i);
                        i--;
                        var j = 1;
                        foreach(var n in storage.Nodes)
                        {
                            if(n.ID.StartsWith("PM_"))
                            {
                                n.SortOrder = sortorder + j;
                                j++;
                            }
                        }
                    }
                }

                if (save)
                {
                    //Save so that file is created the first time, and so that UI-only parameters are saved
                    SaveSettings(storage);
                }
            }
            catch (Exception E)
            {
                // A failure while merging or saving shows a message and is logged, but the built
                // storage is still returned.
                System.Windows.MessageBox.Show(Properties.Resources.FailedToSaveSettings);
                Log.Error("Failed to save settings: " + E.ToString());
            }

            return storage;
        }

        /// <summary>
        /// Looks the key up in the translations for the current UI culture name, such as "de-DE".
        /// With no settings, no translations, or an empty result, the key itself is returned.
        /// </summary>
        public string Translate(string key)
        {
            if (settings != null && settings.Translations != null)
            {
                string ret = settings.GetTranslations(System.Threading.Thread.CurrentThread.CurrentUICulture.ToString()).GetTranslation(key);
                if (String.IsNullOrEmpty(ret))
                    return key;
                return ret;
            }
            return key;
        }

        public NodeDataStorage GetSettings()
        {
            // Loads on first use. LoadSettings assigns the settings field itself, so its return
            // value is not needed here.
            if (settings == null)
                LoadSettings();
            return settings;
        }

        /// <summary>
        /// Writes two files. The main file gets every savable non-custom node in full. The custom
        /// file gets each savable custom node in full plus a light copy of every other savable
        /// node. Nodes with CanBeSaved false are written to neither.
        /// </summary>
        public void SaveSettings(NodeDataStorage storage)
        {
            storage.StartupSettings.EnforceSettings();

            settings = storage;

            storage.StoreLLEAPMenuItems();

            XmlSerializer serializer = new XmlSerializer(typeof(NodeDataStorage));

            // Round-trips the storage through XML in memory to get a separate copy of every
            // non-node setting. Its node list is then replaced, so the live storage keeps all its
            // nodes.
            MemoryStream mem = new MemoryStream();
            serializer.Serialize(mem, storage);
            mem.Position = 0;
            NodeDataStorage tmp = (NodeDataStorage)serializer.Deserialize(mem);
            tmp.Nodes = new List<NodeData>();

            // Remove unneccessary nodes from main file
            foreach (NodeData node in storage.Nodes)
            {
                if (!node.IsCustom && node.CanBeSaved)
                {
                    tmp.Nodes.Add(node);
                }
            }

            // File.CreateText overwrites the main file. An exception during writing propagates to
            // the caller, which CreateSettings catches and NodesUpdated does not.
            StreamWriter writer = File.CreateText(GetFilename());
            serializer.Serialize(writer, tmp);
            writer.Close();

            // Create a new list for the custom file
            NodeDataStorage customStorage = new NodeDataStorage();

            // Remove unneccessary values from the nodes placed in custom file
            foreach (NodeData node in storage.Nodes)
            {
                if (node.CanBeSaved)
                {
                    if (node.IsCustom)
                    {
                        customStorage.Nodes.Add(node);
                    }
                    else
                    {
                        // The null DisplayName is what MergeSettings reads as a layout-only entry
                        // on the next load. Only the layout fields, the menu flag and the startup
                        // choice are kept.
                        NodeData lightNode = new NodeData();
                        lightNode.DisplayName = null;
                        lightNode.ID = node.ID;
                        lightNode.SortOrder = node.SortOrder;
                        lightNode.ChildZoom = node.ChildZoom;
                        lightNode.Columns = node.Columns;
                        lightNode.Rows = node.Rows;
                        lightNode.IsLLEAPMenuItem = node.IsLLEAPMenuItem;
                        lightNode.LaunchOnStartup = node.LaunchOnStartup;
                        customStorage.Nodes.Add(lightNode);
                    }
                }
            }

            writer = File.CreateText(GetCustomFilename());
            serializer.Serialize(writer, customStorage);
            writer.Close();
        }

        public void RebuildVersions()
        {
            // Delegates to the tree, which refreshes the versions of its tiles without reloading
            // settings.
            RootNode.RebuildVersions();
        }

        public void RebuildTiles()
        {
            // Runs on the caller's thread and blocks while the settings are reloaded and the tiles
            // rebuilt. It also queues another first-time update check.
            BuildRootNodeWorker(null);
        }

        public void ForceUpdatesCheck()
        {
            // Shows the checking state on the UI thread, runs the update check and the news
            // refresh on the caller's thread, then shows the results. Each Invoke blocks until the
            // UI has done its part.
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(DisplayCheckingForUpdates));
            AutoUpdateManager.Get().CheckForUpdates(settings.UpdateSettings, true, false);
            this.News = NewsManager.UpdateNews();
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(ShowAvailableUpdates));
        }

        public void NodesUpdated()
        {
            // Saves both settings files, recomputes the columns and rebinds RootNode, with the
            // wait cursor shown in the meantime.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            SaveSettings(settings);

            ResizeColumns();

            OnPropertyChanged("RootNode");

            Mouse.OverrideCursor = null;
        }

        public ApplicationNode GetRootNode()
        {
            return RootNode;
        }

        public ApplicationNode AddNode(string categoryDisplayName)
        {
            // Finds the category by display name and returns null if none matches. The new node is
            // added to both settings and the tree but not saved here.
            ApplicationNode category = RootNode.FindNodeName(categoryDisplayName);
            if (category == null)
                return null;
            // Create new application node for added program
            ApplicationNode node = new ApplicationNode(new NodeData(), this, _lleapEventHubHandlerService);
            node.Parent = category;
            node.NodeData.ParentID = category.NodeData.ID;
            // A fresh GUID makes the ID unique, and IsCustom makes SaveSettings write the node in
            // full to the custom file.
            node.NodeData.ID = Guid.NewGuid().ToString();
            node.NodeData.IsCustom = true;
            node.NodeData.CanBeSaved = true;
            // The sort order follows the second-to-last sorted child. With sorted orders 10, 20
            // and 30, the new node gets 30. With one child or none, it keeps its default order.
            if (category.ChildNodes.Count > 1)
            {
                NodeData last = category.SortedChildNodes.ElementAt(category.ChildNodes.Count - 2).NodeData;
                node.NodeData.SortOrder = last.SortOrder + 10;
            }
            settings.Nodes.Add(node.NodeData);
            category.ChildNodes.Add(node);
            
            return node;
        }

        public void RemoveNode(ApplicationNode node)
        {
            RemoveNodeAndChildren(node);
            NodesUpdated();
        }

        /// <summary>
        /// Only custom nodes are removed, so a non-custom node and its subtree are left alone. The
        /// children are copied to a list first because the recursion removes them from
        /// node.ChildNodes during the walk.
        /// </summary>
        private void RemoveNodeAndChildren(ApplicationNode node)
        {
            if (node.NodeData.IsCustom)
            {
                List<ApplicationNode> list = new List<ApplicationNode>();

                foreach (ApplicationNode child in node.ChildNodes)
                {
                    list.Add(child);
                }

                foreach (ApplicationNode child in list)
                {
                    RemoveNodeAndChildren(child);
                }

                // The node leaves both the settings list and its parent, and the parent is
                // re-sorted before the menu entry is removed.
                settings.Nodes.Remove(node.NodeData);
                node.Parent.ChildNodes.Remove(node);
                node.Parent.Sort();

                node.NodeData.RemoveLLEAPMenuItem();
            }
        }

        public void Minimize()
        {
            StartupWindowState = WindowState.Minimized;
        }

        public void Maximize()
        {
            try
            {
                StartupWindowState = WindowState.Maximized;
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Only the scenario-cloud scheme is handled, compared case-insensitively, and only while
        /// signed in and no sign-in sync runs. The tile shows 0% at once, before the sync posts
        /// real progress. The SonoSim case legend opens the document the SonoSim installation names.
        /// Other URLs are ignored.
        /// </summary>
        public void ExecuteCustomProtocolURL(string URL)
        {
            var ss2020 = ScenarioCloudManager.Get();

            // The case legend is handled before the login check, so it works signed out. A missing
            // or differently typed installation passes null to LaunchHttp.
            if (URL.StartsWith("sonosim://case-legend", StringComparison.InvariantCultureIgnoreCase))
            {
                LaunchManager.LaunchHttp((InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SonoSim) as SonoSimInstallationProductInfo)?.GetCaseLegendsURL());
                return;
            }

            // Only the scheme prefix is examined, so anything after it, such as "sync", makes no
            // difference.
            if (URL.StartsWith("zalrevelscenariocloud://", StringComparison.InvariantCultureIgnoreCase) && ss2020.IsLoggedIn && !_SyncProcessing)
            {
                Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    ApplicationNode node = this.RootNode.FindNode("SimStoreDotCom");
                    if (node != null)
                    {
                        node.Links[node.Links.Count - 1] = new KeyValuePair<string, string>(string.Format(Properties.Resources.SimStore2020SynchingFormat, 0), node.Links[node.Links.Count - 1].Value);
                        node.OnPropertyChanged("Links");
                    }
                }), System.Windows.Threading.DispatcherPriority.Send);

                SyncSimStore2020();
            }
        }

        private void TickTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Runs on a timer pool thread. Invoke blocks it until Tick finishes on the UI
                // thread, and any exception there is logged here.
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(Tick));
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex.ToString());
            }
        }

        private void UpdateLoginFromLLEAPTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Polls only while no name is shown. It reloads the local cloud data, sets the
                // name from this timer thread and posts a full panel refresh.
                if (string.IsNullOrEmpty(SimStore2020Username))
                {
                    var ss2020 = ScenarioCloudManager.Get();
                    ss2020.ReloadLocalData();
                    SimStore2020Username = (ss2020.IsLoggedIn) ? ss2020.GetUserDisplayName() : "";
                    UpdateSimStore2020GUI();
                }
            }
            catch (Exception err)
            {
                LSH.Common.Logger.Log.Error(err.ToString());
            }
        }

        /// <summary>
        /// Milliseconds added up by Tick: _tickTime counts toward the four-hour update check and
        /// _simStore2020Time toward the one-minute sync. Both are reset while signing or a sign-in
        /// sync is running, and when a sync completes.
        /// </summary>
        private double _tickTime = 0;
        private double _simStore2020Time = 0;
        /// <summary>
        /// Each idle tick adds the current interval and then raises it to 10 s, so the first tick
        /// counts 5000 ms and later ones 10000 ms. The sync test needs more than 60,000 ms, which
        /// first happens on the seventh tick (5 + 6 × 10 = 65 s). It syncs only when signed in and
        /// no InstructorApplication process is running.
        /// </summary>
        private void Tick()
        {
            try
            {
                if (!isSigningInProgress && !_SyncProcessing)
                {
                    // S2020
                    RootNode.Tick();

                    _tickTime += TickTimer.Interval;
                    _simStore2020Time += TickTimer.Interval;

                    TickTimer.Interval = 10000;

                    if (_tickTime > (1000 * 60 * 60 * 4))
                    {
                        // Queued to the pool so that the update check and news download do not run
                        // on the UI thread that Tick runs on. It first passes at 14,405,000 ms,
                        // just over four hours.
                        ThreadPool.QueueUserWorkItem(CheckForUpdates, null);
                        _tickTime = 0;
                    }
                    if (_simStore2020Time > (1000 * 60))
                    {
                        _simStore2020Time = 0;
                        if (ScenarioCloudManager.Get().IsLoggedIn && Process.GetProcessesByName("InstructorApplication").Length == 0)
                        {
                            SyncSimStore2020();
                        }
                    }
                }
                else
                {
                    _tickTime = 0;
                    _simStore2020Time = 0;
                }
                AllLoginOptionPropertyChanged();
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex, "Tick Exception");
            }
        }

        public string GetFilename()
        {
            // Creates the storage folder on demand, so every call may touch the disk. Both file
            // names sit in the same folder, taken from the location manager.
            var path = FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.LSHFileStorage);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return Path.Combine(path, "Zalrevel Simulation Home.xml");
        }

        public string GetCustomFilename()
        {
            var path = FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.LSHFileStorage);
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);
            return Path.Combine(path, "Zalrevel Simulation Home.custom.xml");
        }

        /// <summary>
        /// Runs on its own thread at startup and on the caller's thread from RebuildTiles. Each
        /// call sets TitleText to the resource title with a version suffix.
        /// </summary>
        private void BuildRootNodeWorker(object o)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // This assembly's file version is used in the title only when the home installation is
            // not reported as installed.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(assembly.Location);

            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    if (InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SimulationHome).Installed)
                        TitleText = Properties.Resources.TitleText + " - v " + InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SimulationHome).Version;
                    else
                        TitleText = Properties.Resources.TitleText + " - v " + fvi.FileVersion;

                }));
            }

            try
            {
                if (Application.Current != null)
                {
                    Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        IsBuildingTiles = true;
                        // Runs inside the UI-thread Invoke, so this sleep pauses the dispatcher
                        // for 100 ms.
                        Thread.Sleep(100);
                    }));
                }

                Log.Info("Building root node");
                // Loading and building run on the calling thread. Only the RootNode swap and the
                // busy flag are set on the UI thread.
                NodeDataStorage storage = LoadSettings();

                ApplicationNode newRootNode = BuildNodes(storage);

                if (Application.Current != null)
                {
                    if (Application.Current.Dispatcher != null)
                    {
                        Application.Current.Dispatcher.Invoke(new System.Action(() =>
                        {
                            try
                            {
                                // The new tree replaces the old one whole. It is then sorted and
                                // sized for the current window height before the busy flag clears.
                                RootNode = newRootNode;
                                RootNode.Sort();
                                ResizeColumns();
                                IsBuildingTiles = false;
                            }
                            catch (Exception e)
                            {
                                LSH.Common.Logger.Log.Error(e.ToString());
                            }
                        }));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error building root node: " + e.ToString());
                if (e.InnerException != null)
                {
                    Log.Error(e.InnerException.ToString());
                }

                // Any failure shows the full exception text in a message box after logging it and
                // any inner exception.
                System.Windows.MessageBox.Show(e.ToString());
            }
            // Queued after both success and failure. CheckForUpdatesFirstTime also handles the
            // /showautolaunch start argument.
            ThreadPool.QueueUserWorkItem(CheckForUpdatesFirstTime, null);
        }

        /// <summary>
        /// Works in two passes. First every NodeData becomes a node of its type, parked under the
        /// new root. Then each node is moved under the node whose ID equals its ParentID, and a
        /// missing parent or node is logged and leaves that node where it is. After that,
        /// double-size overlaps are resolved and empty categories removed.
        /// </summary>
        public ApplicationNode BuildNodes(NodeDataStorage storage)
        {
            ApplicationNode newRootNode = new ApplicationNode("RootNode", _lleapEventHubHandlerService);
            newRootNode.ApplicationHandler = this;

            foreach (NodeData node in storage.Nodes)
            {
                ApplicationNode parentNode = newRootNode;

                Log.Info("Building " + node.DisplayName);
                ApplicationNode newApplicationNode;
                switch (node.ApplicationNodeType)
                {
                    case ApplicationNodeTypeEnum.RecentDocLauncher:
                        newApplicationNode = new RecentDocLauncherApplicationNode(node, this, _lleapEventHubHandlerService);
                        break;

                    case ApplicationNodeTypeEnum.Updates:
                        newApplicationNode = new UpdateNode(node, this, _lleapEventHubHandlerService);
                        break;

                    case ApplicationNodeTypeEnum.Editor:
                        newApplicationNode = new EditorNode(node, this, _lleapEventHubHandlerService);
                        break;
                    default:
                        newApplicationNode = new ApplicationNode(node, this, _lleapEventHubHandlerService);
                        break;
                }

                parentNode.ChildNodes.Add(newApplicationNode);
                newApplicationNode.Parent = parentNode;
            }

            foreach (NodeData node in storage.Nodes)
            {
                try
                {
                    ApplicationNode newParent = newRootNode;

                    // A null ParentID keeps the node at the root.
                    if (node.ParentID != null)
                        newParent = newRootNode.FindNode(node.ParentID);

                    if (newParent == null)
                        throw new Exception("Parent not found");

                    ApplicationNode applicationNode = newRootNode.FindNode(node.ID);

                    if (applicationNode == null)
                        throw new Exception("Node not found");

                    applicationNode.Parent = newParent;

                    // The node is removed from the root list and added to its parent. A node whose
                    // parent is the root itself is removed and added back at the end.
                    newRootNode.ChildNodes.Remove(applicationNode);
                    applicationNode.Parent.ChildNodes.Add(applicationNode);
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error while building nodes");
                }
            }

            // Look for overlapping double size icons
            ApplicationNode merger = null;
            bool foundOverlaps = false;
            int mostLeft = Int32.MaxValue;
            // Within a category, the first visible 2x2 double-size tile stays as it is. Each later
            // one is shrunk to 1x1 and, if it sorts before merger (the first such tile in any
            // category), is pushed behind it by adding merger's order. For example, merger at 40
            // and a later tile at 30 gives 70.
            foreach (var child in newRootNode.ChildNodes)
            {
                bool hasFirstDouble = false;
                foreach (var childchild in child.ChildNodes)
                {
                    if (childchild.GetIsVisible() && childchild.NodeData.ApplicationNodeType == ApplicationNodeTypeEnum.DoubleSize && childchild.NodeData.Rows == 2 && childchild.NodeData.Columns == 2)
                    {
                        if (hasFirstDouble)
                        {
                            // Found a second double size, merge Patient Monitor to single size (1x1) as default

                            if ((childchild.NodeData.Rows == 2 && childchild.NodeData.Columns == 2) || childchild.NodeData.ID == "PatientMonitor")
                            {
                                childchild.NodeData.Rows = 1;
                                childchild.NodeData.Columns = 1;
                                if (childchild.NodeData.ID == "PatientMonitor")
                                {
                                    // Reached for PatientMonitor only when it is itself a visible
                                    // 2x2 double after the first. It ends up two columns wide and
                                    // one row high.
                                    childchild.NodeData.Columns = 2;
                                }
                            }
                            foundOverlaps = true;

                            if (childchild.NodeData.SortOrder < merger.NodeData.SortOrder)
                            {
                                // PatientMonitor wants to be in front of the double icon Simulate UI, add a fix to the other parts (at least if the assumption that there should only be one double size icon per category is correct)
                                childchild.NodeData.SortOrder += merger.NodeData.SortOrder;
                            }
                        }
                        hasFirstDouble = true;

                        if (merger == null)
                        {
                            merger = childchild;
                        }
                    } else if(childchild.NodeData.ID == "PatientMonitor" & hasFirstDouble)
                    {
                        childchild.NodeData.Columns = 2;
                    }
                    // mostLeft ends as the smallest SortOrder among the visible tiles of every
                    // category.
                    if(childchild.GetIsVisible() && childchild.NodeData.SortOrder < mostLeft)
                    {
                        mostLeft = childchild.NodeData.SortOrder;
                    }
                }
            }

            // change the sortorder to be the leftmost one of the icons.
            if (merger != null & foundOverlaps)
            {
                // With an overlap, merger moves to one below the smallest order, for example 19
                // when the lowest visible tile is at 20, so it sorts first.
                merger.NodeData.SortOrder = mostLeft-1;
            }

            //Cleanup: remove empty categories
            if (newRootNode.ChildNodes != null)
            {
                try
                {
                    // Empty categories are collected first and removed afterwards, because
                    // removing inside the foreach would throw.
                    List<ApplicationNode> categoriesWithNoChildren = new List<ApplicationNode>();
                    foreach (ApplicationNode category in newRootNode.ChildNodes)
                    {
                        if (category.ChildNodes == null || category.ChildNodes.Count == 0)
                        {
                            categoriesWithNoChildren.Add(category);
                        }
                    }

                    foreach (ApplicationNode cat in categoriesWithNoChildren)
                    {
                        newRootNode.ChildNodes.Remove(cat);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Error cleaning up emtpy categories");
                }
            }

            return newRootNode;
        }

        protected void CheckForUpdatesFirstTime(object o)
        {
            // Runs on a pool thread. The Invoke calls block it while the UI shows the checking
            // state and later the results, and the news refresh and the check itself run on this
            // thread.
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(DisplayCheckingForUpdates));
            this.News = NewsManager.UpdateNews();
            // settings was filled by the LoadSettings call in BuildRootNodeWorker before this item
            // was queued.
            AutoUpdateManager.Get().CheckForUpdates(settings.UpdateSettings, false, true);
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(ShowAvailableUpdates));
            // The /showautolaunch test ignores case. The editor opens at most once, and only if
            // the AutoLaunch node exists and is an EditorNode.
            if(!_startupExecutionPerformed && Environment.CommandLine.ToLower().Contains("/showautolaunch"))
            {
                EditorNode autoLaunchNode = this.RootNode.FindNode("AutoLaunch") as EditorNode;
                if(autoLaunchNode != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        _startupExecutionPerformed = true;
                        autoLaunchNode.Click(null);
                    }));
                }
            }
        }

        protected void CheckForUpdates(object o)
        {
            // Queued from Tick roughly every four hours. It repeats the first-time steps with the
            // single-argument check and without the start-argument handling.
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(DisplayCheckingForUpdates));
            this.News = NewsManager.UpdateNews();
            AutoUpdateManager.Get().CheckForUpdates(settings.UpdateSettings);
            System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(ShowAvailableUpdates));
        }

        protected void DisplayCheckingForUpdates()
        {
            // Must run on the UI thread, as both callers invoke it through the dispatcher. Errors
            // go only to the console.
            try
            {
                ApplicationNode node = RootNode.FindNode("Updates");
                if (node != null)
                {
                    UpdateNode updateNode = node as UpdateNode;
                    if (updateNode != null)
                        updateNode.DisplayCheckingForUpdates();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
        }

        protected void ShowAvailableUpdates()
        {
            // Same UI-thread rule and console-only error handling as DisplayCheckingForUpdates.
            try
            {
                ApplicationNode node = RootNode.FindNode("Updates");
                if (node != null)
                {
                    UpdateNode updateNode = node as UpdateNode;
                    if (updateNode != null)
                        updateNode.UpdateAvailableUpdates();
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e);
            }
        }

        public void ChangeColumnSize(int extraCols)
        {
            RootNode.ChangeColumnSize(extraCols, 1);
        }

        private void ResizeColumns()
        {
            // Applies the same height rule as the WindowSize setter, for callers that change the
            // tree rather than the window.
            ChangeColumnSize(((_windowSize.Height < MIN_HEIGHT_FOR_NORMAL_COLUMNS) ? NUM_EXTRA_COLUMNS_EXPANDED : NUM_EXTRA_COLUMNS_NORMAL));
        }

        #region Remote Management Side Channel

        /// <summary>
        /// Depth-first search in child order that returns the first selected node, which may be a
        /// category, or null.
        /// </summary>
        static ApplicationNode FindSelected(ApplicationNode node)
        {
            if (node.IsSelected)
            {
                return node;
            }
            else
            {
                foreach (ApplicationNode child in node.ChildNodes)
                {
                    ApplicationNode selected = FindSelected(child);
                    if (selected != null) return selected;
                }
            }
            return null;
        }

        /// <summary>
        /// Only visible leaves can be hit. The bounds are inclusive on all four edges, so a point
        /// on an edge shared by two tiles hits the one reached first in child order.
        /// </summary>
        static ApplicationNode FindHitNode(ApplicationNode node, Point loc)
        {
            if (node.ChildNodes == null || node.ChildNodes.Count == 0)
            {
                if (node.GetIsVisible())
                {
                    if ((loc.X >= node.Location.X) &&
                        (loc.X <= node.Location.X + node.Width) &&
                        (loc.Y >= node.Location.Y) &&
                        (loc.Y <= node.Location.Y + node.Height))
                    {
                        return node;
                    }
                }
            }
            else
            {
                foreach (ApplicationNode child in node.ChildNodes)
                {
                    ApplicationNode hit = FindHitNode(child, loc);
                    if (hit != null) return hit;
                }
            }
            return null;
        }

        /// <summary>
        /// Follows the first child at every level, so for a non-null node it always returns a leaf,
        /// even a hidden one.
        /// </summary>
        static ApplicationNode FindFirstLeaf(ApplicationNode node)
        {
            if (node.ChildNodes == null || node.ChildNodes.Count == 0)
            {
                return node;
            }
            foreach (ApplicationNode child in node.ChildNodes)
            {
                ApplicationNode leaf = FindFirstLeaf(child);
                if (leaf != null) return leaf;
            }
            return null;
        }

        /// <summary>
        /// Probes from the selected tile (or the first leaf) in steps of a third of its size, up to
        /// 20 steps, and selects the first other visible leaf hit. Example: a 300-wide tile at X
        /// 100 moving right probes X 200, 300, 400 and so on. Point is a struct, so probe is a copy
        /// and current.Location is unchanged.
        /// </summary>
        void MoveSelection(int xdir, int ydir)
        {
            ApplicationNode current = FindSelected(RootNode);
            if (current == null)
            {
                // With nothing selected, the first leaf is the starting point, even if it is
                // hidden.
                current = FindFirstLeaf(RootNode);
            }
            Point probe = current.Location;
            for (int i = 0; i < 20; ++i)
            {
                // The cast truncates toward zero on every step. A 100-high tile moving up from Y
                // 50 probes 16 and then -17.
                probe.X = (int)(probe.X + xdir * current.Width / 3.0);
                probe.Y = (int)(probe.Y + ydir * current.Height / 3.0);
                ApplicationNode hit = FindHitNode(this.RootNode, probe);
                if (hit != null && hit != current)
                {
                    // Stops at the first hit. If no other leaf is hit within 20 steps, the
                    // selection is unchanged.
                    hit.IsSelected = true;
                    break;
                }
            }
        }

        public void MoveSelectionUp() { MoveSelection(0, -1); }
        public void MoveSelectionDown() { MoveSelection(0, 1); }
        public void MoveSelectionRight() { MoveSelection(1, 0); }
        public void MoveSelectionLeft() { MoveSelection(-1, 0); }
        public void ClickSelected()
        {
            // Clicks the first selected node in tree order, if there is one.
            ApplicationNode selected = FindSelected(RootNode);
            if (selected != null)
            {
                selected.Click(null);
            }
        }

        #endregion Remote Management Side Channel
        /// <summary>
        /// Runs on the startup pool thread. It copies resources, asking first if any would be
        /// replaced or deleted, then verifies the folder paths, showing the path being worked on in
        /// both phases. Bad paths are listed in a message box, and the location settings are then
        /// saved.
        /// </summary>
        private void VerifyResources()
        {
            Log.Info("Verifying resources");
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                IsVerifyingResources = true;
            }));

            // The handler posts each path the location manager reports to VerificationPath, until
            // the checks below are done.
            System.Action<string> showPath = (s) =>
            {
                Log.Info("Path: " + s);
                System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action<string>((str) =>
                {
                    VerificationPath = str;
                }), s);
            };
            FolderPathEditor_ViewModel.FileLocationManager.WorkingPathEvent += showPath;

            try
            {
                // CreateDirectories returns the planned copy operations. Only replacements and
                // deletions need consent. For example, a.xml replaced and b.xml deleted are listed
                // as "a.xml" and "b.xml" followed by the removed marker.
                var operations = FolderPathEditor_ViewModel.FileLocationManager.CreateDirectories();
                var alteredList = operations.Where(op => op.Operation == CopyOperation.OperationResult.Replace || op.Operation == CopyOperation.OperationResult.Delete)
                    .Select(item => Path.GetFileName(item.Target) + ((item.Operation == CopyOperation.OperationResult.Delete) ? Properties.Resources.FileRemovedMarker : string.Empty))
                    .ToList<string>();
                if(alteredList.Count > 0)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() =>
                    {
                        try
                        {
                            
                            bool? hasDiscardedChanges = LaunchPortal.Views.MessageBoxWithScrollableContent.ShowDialog(
                                Properties.Resources.Warning_ShouldResourcesBeOverwrittenWithUpdatedVersionsTitle,
                                Properties.Resources.Warning_ShouldResourcesBeOverwrittenWithUpdatedVersions1,
                                string.Join("\n", alteredList),
                                _lleapEventHubHandlerService);
                            // Only an explicit true runs the copies. False or null runs none of
                            // them, including plain new-file copies in the same list.
                            if (hasDiscardedChanges == true)
                            {
                                ResourceCopy.ExecuteCopyOperations(operations);
                            }
                        }
                        catch (Exception ex)
                        {
                            LSH.Common.Logger.Log.Error(ex, "Exception");
                        }
                    }));
                }
                else
                {
                    // With nothing to replace or delete, every operation runs without asking, on
                    // this pool thread.
                    ResourceCopy.ExecuteCopyOperations(operations);
                }
            }
            catch (Exception ex)
            {
                LSH.Common.Logger.Log.Error(ex, "Exception");
            }

            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                IsVerifyingResources = false;
            }));
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                VerificationPath = "";
            }));
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                IsVerifyingFolderPaths = true;
            }));

            Log.Info("Verifying paths");
            List<string> badPaths = FolderPathEditor_ViewModel.FileLocationManager.VerifyPaths();
            // Detached after VerifyPaths, so that phase's reports still reach VerificationPath,
            // and later location-manager events no longer post here.
            FolderPathEditor_ViewModel.FileLocationManager.WorkingPathEvent -= showPath;

            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                IsVerifyingFolderPaths = false;
            }));
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(new System.Action(() =>
            {
                VerificationPath = "";
            }));

            if (badPaths.Count > 0)
            {
                string msg = Properties.Resources.FailedPathVerification;
                foreach (string s in badPaths)
                {
                    msg += Environment.NewLine + "   " + s;
                }
                Log.Error(msg);

                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    // Owned by the main window, so the box shows in front of it. The Invoke blocks
                    // this worker until the box is closed.
                    System.Windows.MessageBox.Show(Application.Current.MainWindow, msg, Properties.Resources.FailedPathVerification_Title);
                }));

                try
                {
                    // Saves the location settings after reporting the bad paths. A failure to save
                    // is logged only.
                    FolderPathEditor_ViewModel.FileLocationManager.Save();
                }
                catch (Exception e)
                {
                    Log.Error("Failed to save FileLocations.xml: " + e.ToString());
                }
            }
        }
    }
}
