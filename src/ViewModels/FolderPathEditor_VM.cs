/*
 * A view model edits the folder paths held by one static FileLocationManager, which every editor
 * instance shares. It sorts the manager's entries into a base list (SimDesignerSys and
 * UserXMLAssets) and a dependent list. Each list item is a wrapper around one
 * SettingsFileLocation, and the view binds to these wrappers. Commands reset defaults, browse to
 * the settings file or open its folder, and save. Whenever the manager changes or is replaced,
 * BuildLocations must run again, because each wrapper keeps the manager it was built with. When a
 * wrapper opens a folder and the path does not exist as given, it resolves the path against the
 * SimDesignerSys path.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using LaunchPortal.Helpers;
using LaunchPortal.Properties;
using Orientation = System.Windows.Controls.Orientation;
using UnifiedTools;
using System.Collections.ObjectModel;
using UnifiedTranslation;
using Binding = System.Windows.Data.Binding;
using Button = System.Windows.Controls.Button;
using Label = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBox = System.Windows.Controls.TextBox;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;

namespace LaunchPortal.ViewModels
{
    public class FolderPathEditor_ViewModel : Editor_ViewModel
    {
        /// <summary>
        /// Static, so every editor instance and every call that replaces it share one manager. It
        /// is built from a folder under CommonApplicationData and the current UI culture name.
        /// </summary>
        public static FileLocationManager FileLocationManager =
            new FileLocationManager(true, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Laerdal Medical\SimDesigner\sys",System.Threading.Thread.CurrentThread.CurrentUICulture.Name);

        public ObservableCollection<SettingsFileLocationWrapper> BaseLocations { get; set; }


        public ObservableCollection<SettingsFileLocationWrapper> DependentLocations { get; set; }

        public bool CreateSimulationFilesShortcutAtStart { get; set; }

        public Command SetBasePathsToDefaultCommand { get; set; }

        public Command SetDependentPathsToDefaultCommand { get; set; }
        public Command SaveCommand { get; set; }
        public Command BrowseSettingsFilePathCommand { get; set; }

        public Command ExploreSettingsFilePathCommand { get; set; }

        /// <summary>
        /// Field initializers run before the constructor body, so this value is read before the
        /// constructor calls Load.
        /// </summary>
        protected string _settingsPath = FileLocationManager.SettingsLocation;

        public string SettingsPath
        {
            get { return _settingsPath; }
            set
            {
                // Both checks throw plain exceptions that are caught and replaced. Any failure,
                // including a null value or exceptions raised by the Path methods themselves,
                // reaches the caller as a ValidationException with the illegal-path message.
                try
                {
                    if (!Path.IsPathRooted(value))
                    {
                        throw new Exception();
                    }

                    if (!Directory.Exists(Path.GetDirectoryName(value)))
                    {
                        throw new Exception();
                    }
                }
                catch (Exception e)
                {
                    throw new ValidationException(Resources.Validation_IllegalPath);
                }

                // If a file already exists at the path, the user is asked whether to load it.
                // Otherwise a new settings location is created at that path.
                if (File.Exists(value))
                {
                    if (MessageBox.Show(
                        Resources.MB_Text_LoadNewFolderPaths,
                        Resources.MB_Title_LoadNewFolderPaths, MessageBoxButton.OKCancel)
                        == MessageBoxResult.OK)
                    {
                        // The location is set on the current instance, and then the static manager
                        // is replaced. BuildLocations then rebuilds every wrapper from the new
                        // instance.
                        FileLocationManager.SettingsLocation = value;
                        FileLocationManager = new FileLocationManager(true,
                           Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                            + @"\Laerdal Medical\SimDesigner\sys", System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
                        BuildLocations();
                    }
                    else
                    {
                        // On Cancel the settings location and the shown path stay as they were.
                        OnPropertyChanged("SettingsPath");
                        return;
                    }
                }
                else
                {
                    FileLocationManager.CreateSettingsLocation(value);
                }

                // The field and the change notification are only reached on the create path or on
                // an OK answer.
                _settingsPath = value;
                OnPropertyChanged("SettingsPath");
                // The command is recreated and announced so the bound control asks
                // CanExploreSettingsFilePath again for the new path.
                ExploreSettingsFilePathCommand = new Command(CanExploreSettingsFilePath, OnExploreSettingsFilePath);
                OnPropertyChanged("ExploreSettingsFilePathCommand");
            }
        }

        public FolderPathEditor_ViewModel()
        {

            Name = Resources.DisplayName_PathEditor;

            BaseLocations = new ObservableCollection<SettingsFileLocationWrapper>();
            DependentLocations = new ObservableCollection<SettingsFileLocationWrapper>();

            Width = 1000;
            Height = 768;

            // Loading happens once per construction, before the first build, so the lists reflect
            // stored settings.
            FileLocationManager.Load();

            BuildLocations();
        }

        /// <summary>
        /// Clears and refills both collections in place, so bound views keep the same collection
        /// objects. All five commands are reassigned on every rebuild.
        /// </summary>
        protected void BuildLocations()
        {
            BaseLocations.Clear();
            DependentLocations.Clear();

            foreach (SettingsFileLocation fl in FileLocationManager.FileLocations)
            {
                // For example, an entry whose FileLocation is SimDesignerSys goes to
                // BaseLocations, while every other enum value except UserXMLAssets goes to
                // DependentLocations.
                if (fl.FileLocation != FileLocationEnum.SimDesignerSys &&
                    fl.FileLocation != FileLocationEnum.UserXMLAssets)
                {
                    DependentLocations.Add(new SettingsFileLocationWrapper(fl, FileLocationManager));
                }
                else
                {
                    BaseLocations.Add(new SettingsFileLocationWrapper(fl, FileLocationManager));
                }
            }

            CreateSimulationFilesShortcutAtStart = FileLocationManager.CreateShortcutsIfMissing;

            SetBasePathsToDefaultCommand = new Command(CanDefaultBaseLocations, OnDefaultBaseLocations);
            SetDependentPathsToDefaultCommand = new Command(CanDefaultDependentLocations, OnDefaultDependentLocations);
            SaveCommand = new Command(CanSave, OnSave);

            BrowseSettingsFilePathCommand = new Command(CanBrowseSettingsFilePath, OnBrowseSettingsFilePath);
            ExploreSettingsFilePathCommand = new Command(CanExploreSettingsFilePath, OnExploreSettingsFilePath);
        }

        /// <summary>
        /// True only when the parent directory of SettingsPath exists. An exception, such as one
        /// from invalid path characters, is logged and gives false.
        /// </summary>
        protected bool CanExploreSettingsFilePath()
        {
            try
            {
                var dirPath = Path.GetDirectoryName(SettingsPath);

                if (Directory.Exists(dirPath))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            return false;
        }

        protected void OnExploreSettingsFilePath(object o)
        {
            try
            {
                var dirPath = Path.GetDirectoryName(SettingsPath);

                if (Directory.Exists(dirPath))
                {
                    // Starting a process on a directory path opens that folder in the shell.
                    Process.Start(dirPath);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        protected bool CanBrowseSettingsFilePath()
        {
            return true;
        }

        /// <summary>
        /// The dialog is prefilled from the current settings path. The chosen file is assigned
        /// through the SettingsPath setter, so validation, the load prompt or file creation all
        /// apply, and a ValidationException leaves this command unhandled.
        /// </summary>
        protected void OnBrowseSettingsFilePath(object o)
        {
            var fileDialog = new OpenFileDialog();

            fileDialog.FileName = SettingsPath;
            fileDialog.InitialDirectory = Path.GetDirectoryName(SettingsPath);
            fileDialog.DefaultExt = ".xml";

            if (fileDialog.ShowDialog() == DialogResult.OK)
            {
                SettingsPath = fileDialog.FileName;
            }
            
        }

        protected bool CanSave()
        {
            return true;
        }

        /// <summary>
        /// The shortcut flag is copied into the manager before Save, so it is written along with
        /// the paths. The paths are checked only after saving, so a save happens even when the
        /// check fails.
        /// </summary>
        protected void OnSave(object o)
        {
            using (new WaitCursor())
            {
                FileLocationManager.CreateShortcutsIfMissing = CreateSimulationFilesShortcutAtStart;

                FileLocationManager.Save();

                // See if any of the paths do not exist, and warn the user.

                var nonExistantPaths = FileLocationManager.VerifyPaths();

                // For example, two missing paths give a message made of the resource text followed
                // by two lines, each indented by three spaces. The message is logged and shown,
                // and the window stays open.
                if (nonExistantPaths.Count > 0)
                {
                    string message = Resources.FailedPathVerification;

                    foreach (var path in nonExistantPaths)
                    {
                        message += Environment.NewLine + "   " + path;
                    }

                    Log.Error(message);

                    // Dispatcher.Invoke shows the box on the UI thread and waits for it to close.
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => MessageBox.Show(message,Resources.FailedPathVerification_Title)));
                }
                else
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(
                        new Action(() =>
                            MessageBox.Show(Resources.FolderPathsSaved_Text,
                                Resources.FolderPathsSaved_Title)));
                    // The window closes only when every path passed the check and after the
                    // confirmation has been dismissed.
                    Window.Close();
                }
            }
        }

        protected bool CanDefaultBaseLocations()
        {
            return true;
        }

        protected void OnDefaultBaseLocations(object o)
        {
            // Nullify the default settings file path so that it can be recalculated.
            FileLocationManager.SettingsLocation = null;

            // The recalculated value is written straight to the field, which skips the setter's
            // validation, prompt and file creation. The notification then refreshes the shown
            // path.
            _settingsPath = FileLocationManager.SettingsLocation;
            OnPropertyChanged("SettingsPath");

            FileLocationManager.SetBasePathDefault();
            // The rebuild shows the defaulted base paths and replaces the wrappers.
            BuildLocations();
        }

        protected bool CanDefaultDependentLocations()
        {
            return true;
        }

        protected void OnDefaultDependentLocations(object o)
        {
            FileLocationManager.SetDependentPathDefaults();
            // The rebuild is needed for the new dependent defaults to appear in the bound lists.
            BuildLocations();
        }

        /// <summary>
        /// Indexer to retreive a file location, by file location enumeration, given as a string to facilitate data binding.
        /// </summary>
        /// <param name="id">File location enumeration, given as a string, e.g. SimDesignerSys</param>
        /// <returns></returns>
        public SettingsFileLocationWrapper this[string id]
        {
            // The key is compared with the enum's ToString, so "UserXMLAssets" matches that
            // member. Each call returns a new wrapper that is not one of the items in the
            // collections. With no match, it returns null.
            get
            {
                foreach (var fl in FileLocationManager.FileLocations)
                {
                    if (fl.FileLocation.ToString() == id)
                    {
                        return new SettingsFileLocationWrapper(fl, FileLocationManager);
                    }
                }
                return null;
            }
        }

        public override void OnShow()
        {
            base.OnShow();
            // The manager is reloaded and the lists rebuilt every time the editor is shown.
            FileLocationManager.Reload();
            BuildLocations();
        }
    }

    /// <summary>
    /// Represents a FileLocation for binding to a textbox
    /// </summary>
    public class SettingsFileLocationWrapper : ViewModelBase
    {
        /// <summary>
        /// The wrapped entry. Path reads from it and writes to it directly.
        /// </summary>
        private SettingsFileLocation fileLocation;
        /// <summary>
        /// The manager passed in at creation, used for expanding, contracting and looking up paths.
        /// </summary>
        private FileLocationManager fileLocationManager;
        private string displayName;

        public Command ClickCommand { get; set; }
        public Command ExploreCommand { get; set; }

        public SettingsFileLocationWrapper(SettingsFileLocation fileLocation, FileLocationManager aFileLocationManager)
        {
            this.fileLocation = fileLocation;
            this.fileLocationManager = aFileLocationManager;

            ClickCommand = new Command(CanClick, OnClick);
            ExploreCommand = new Command(CanExplore, OnExplore);
        }

        /// <summary>
        /// The enum value both selects translation keys and identifies the entry.
        /// </summary>
        public FileLocationEnum FileLocation => fileLocation.FileLocation;

        protected bool CanClick()
        {
            return true;
        }

        protected void OnClick(object o)
        {
            Browse();
        }

        /// <summary>
        /// True only when the expanded path, including the fallback to SimDesignerSys, is an
        /// existing directory. Exceptions are logged and give false.
        /// </summary>
        protected bool CanExplore()
        {
            try
            {
                var path = GetExpandedPath();
                if (Directory.Exists(path))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e,"Exception");
            }
            return false;
        }

        protected void OnExplore(object o)
        {
            Explore();
        }

        public string DisplayName
        {
            get
            {
                // The translation is cached after the first non-empty result. An empty result is
                // requested again on the next read.
                if (string.IsNullOrEmpty(displayName))
                {
                    displayName = Translator.TranslatePresentation("FileLocationEnumDisplayName_" + FileLocation,
                        System.Threading.Thread.CurrentThread.CurrentUICulture);
                }
                return displayName;
            }
        }

        public string Path
        {
            get
            {
                return fileLocation.Path;
            }

            // After assignment the command is recreated and announced, so the bound explore button
            // asks CanExplore again for the new path.
            set
            {

                try
                {
                    System.IO.Path.IsPathRooted(value);
                }
                catch (Exception e)
                {
                    throw new ValidationException(Resources.Validation_IllegalPath);
                }

                fileLocation.Path = value;
                OnPropertyChanged("Path");
                ExploreCommand = new Command(CanExplore, OnExplore);
                OnPropertyChanged("ExploreCommand");
            }
        }

        public void Browse()
        {
            // The dialog text uses the "FileLocationEnum_" key prefix, while DisplayName uses
            // "FileLocationEnumDisplayName_".
            var description = string.Format(Resources.FolderPathEditor_BrowseForDirectoryFormat, Translator.TranslatePresentation("FileLocationEnum_" + FileLocation,
                    System.Threading.Thread.CurrentThread.CurrentUICulture));

            var fileDialog = new FolderBrowserDialog();
            fileDialog.Description = description;
            // The dialog starts at the path the manager gives for this entry, with true passed as
            // the second argument.
            fileDialog.SelectedPath = fileLocationManager.GetPath(fileLocation.FileLocation, true);
            fileDialog.ShowNewFolderButton = true;


            if (fileDialog.ShowDialog() == DialogResult.OK){
                // The chosen folder is contracted by the manager before it is assigned through the
                // Path setter.
                Path = fileLocationManager.ContractPath(fileDialog.SelectedPath);
            }
        }

        /// <summary>
        /// The stored path is expanded as given first. If that is not an existing directory, the
        /// path is treated as relative to the unexpanded SimDesignerSys path and expanded again.
        /// For example, "Scenarios" becomes the expansion of that path plus a separator and
        /// "Scenarios". The second result is returned even if it also does not exist.
        /// </summary>
        private string GetExpandedPath()
        {
            var expandedPath = fileLocationManager.ExpandPath(Path, false);

            if (!Directory.Exists(expandedPath))
            {
                expandedPath = fileLocationManager.ExpandPath(fileLocationManager.GetUnexpandedPath(FileLocationEnum.SimDesignerSys)
                    + System.IO.Path.DirectorySeparatorChar + Path, false);

            }
            return expandedPath;
        }


        /// <summary>
        /// Opens the resolved folder, or shows the resolved path in a message box when it is
        /// missing. Exceptions are logged and not rethrown.
        /// </summary>
        public void Explore()
        {
            try
            {
                var path = GetExpandedPath();
                if (Directory.Exists(path))
                {
                    Process.Start(path);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(string.Format(Resources.UnableToFindDirectory, path));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Exception");
            }
        }
    }


}
