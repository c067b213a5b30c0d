using LaunchPortal.AutoUpdate;
using LaunchPortal.Helpers;
using LaunchPortal.Properties;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UnifiedTools;
using UnifiedTools_CS;
using UpdaterHelper;

namespace LaunchPortal.ViewModels
{
    using Updater = UpdaterHelper.Updater;
    /// <summary>
    /// Class used to expose AutoUpdate commands and website to a GUI
    /// Updater object is needed to be set(updater.CurrentVersion, updater.customType ...) if not coming from website
    /// </summary>
    public class AutoUpdate_ViewModel : ViewModelBase
    {
        /// <summary>
        /// Download addresses with this prefix are shell commands rather than URLs. DownloadCommand
        /// runs the rest through cmd.exe and uses its output as the address, and InstallCommand may
        /// use the rest as a local file path. The prefix is matched case-insensitively.
        /// </summary>
        private const string CMD_PREFIX = @"cmd://";

        /// <summary>
        /// Event used to relay the fact that the user intends to download the version
        /// </summary>
        public event Action<AutoUpdate_ViewModel> DownloadEvent;

        /// <summary>
        /// Event used to relay the fact that the user intends to ignore the available update
        /// </summary>
        public event Action<AutoUpdate_ViewModel> IgnoreEvent;

        /// <summary>
        /// Event used to relay the fact that the user intends to install
        /// </summary>
        public event Action<AutoUpdate_ViewModel> PreInstallEvent;

        /// <summary>
        /// Event used to relay the fact that the user has finished
        /// </summary>
        public event Action<AutoUpdate_ViewModel> InstallEvent;

        /// <summary>
        /// Event used to relay the fact that the download has finished
        /// </summary>
        public event Action<AutoUpdate_ViewModel> DownloadedEvent;

        /// <summary>
        /// Raised after RemoveCommand has tried to delete the downloaded file, whether or not the
        /// delete succeeded.
        /// </summary>
        public event Action<AutoUpdate_ViewModel> RemovedEvent;

        public event Action<AutoUpdate_ViewModel, string> DownloadErrorEvent;

        /// <summary>
        /// Carries the downloader's position and size, in the same units as DownloadPosition and
        /// DownloadSize.
        /// </summary>
        public event Action<AutoUpdate_ViewModel, long, long> ProgressChangedEvent;

        public InstallationProductInfo InstallationProductInfo
        {
            get { return info; }
        }

        /// <summary>
        /// Get/Set updated product title to be shown to the user
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// Get/Set size to be shown to the user
        /// </summary> 
        public string Size { get; set; }

        /// <summary>
        /// Get/Set current version to be shown to the user
        /// </summary>
        public string CurrentVersion { get; set; }

        /// <summary>
        /// Get/Set available version to be shown to the user
        /// </summary>
        public string AvailableVersion { get; set; }

        /// <summary>
        /// Get/Set info to be shown to the user
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// Get/Set if downloading update is allowed (will show install button instead)
        /// </summary>
        public bool AllowDownload { get; set; }

        /// <summary>
        /// Get/Set if removing an update is allowed. 
        /// This is only possible if a compressed file that needs to be uncompressed and installed was downloaded, since downloading from a website will remove the download when completed.
        /// </summary> 
        public bool AllowRemove { get; set; }

        /// <summary>
        /// Get/Set if ignoring an update is allowed. By ignoring an update the update will not be checked again until a new version is found on the website. Also, the update will be hidden i.e. not shown to the user.
        /// </summary> 
        public bool AllowIgnore { get; set; }

        /// <summary>
        /// Get/Set if installing an update is allowed. Only possible if the file is already downloaded. Requires AllowRemove to be true, because only a compressed file can be installed.
        /// </summary> 
        public bool AllowInstall { get; set; }

        /// <summary>
        /// Get/Set if custom button should be shown
        /// </summary>
        public bool AllowCustomButton { get; set; }

        /// <summary>
        /// Get/Set if progress should be shown to the user. Only possible if update is being downloaded.
        /// </summary>
        public bool ShowProgress { get; set; }

        /// <summary>
        /// Get/Set progress to be shown to the user. Only possible if update is being downloaded (ShowProgress must be true).
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Get/Set progress text to be shown to the user.  Only possible if update is being downloaded (ShowProgress must be true).
        /// </summary>
        public string ProgressText { get; set; }

        /// <summary>
        /// Comes from the updater, a HEAD request or download progress. It stays 0 when none of
        /// them gives a size.
        /// </summary>
        public long DownloadSize { get; set; }

        public long DownloadPosition { get; set; }

        public string CustomButtonText { get; set; }

        /// <summary>
        /// Get/Set text for the info text next to an UpdateItem button 
        /// </summary>
        public string ButtonStatusText { get { return _ButtonStatusText; } set { _ButtonStatusText = value; OnPropertyChanged("ButtonStatusText"); } }

        private string _ButtonStatusText = "";

        private bool _downloadEnabled = true;

        /// <summary>
        /// Get/Set if download button is enabled
        /// </summary> 
        public bool DownloadEnabled { get { return _downloadEnabled; } set { _downloadEnabled = value; ClickDownloadCommand.CanExecuteHasChanged(); } }

        /// <summary>
        /// Get/Set download started
        /// </summary>
        private DateTime _downloadStartTime = DateTime.Now;

        /// <summary>
        /// While DownloadSize is still 0 this is already true, so an unknown size reads as
        /// downloaded. Example: position 0, size 0 gives true; position 0, size 5000 gives false.
        /// </summary>
        public bool IsDownloaded { get { return DownloadPosition >= DownloadSize; } }

        public string TargetFile
        {
            get { return targetFile; }
        }
        /// <summary>
        /// Get/Set icon
        /// </summary>
        public string IconName { get; set; }

        /// <summary>
        /// Command used when user wants to download/install update
        /// </summary> 
        public Command ClickDownloadCommand { get; set; }

        /// <summary>
        /// Command used when user wants to ignore available update
        /// </summary> 
        public Command ClickIgnoreCommand { get; set; }

        /// <summary>
        /// Command used when user wants to install update
        /// </summary> 
        public Command ClickInstallCommand { get; set; }

        /// <summary>
        /// Command used when user wants to remove downloaded update  
        /// </summary>
        public Command ClickRemoveCommand { get; set; }

        /// <summary>
        /// Command used when user clicks on custom button 
        /// </summary>
        public Command ClickCustomButtonCommand { get; set; }

        /// <summary>
        /// Exit code of the last install run. 0 and 3010 count as success. -1 means the product
        /// handled the file itself and reported failure.
        /// </summary>
        public int LastInstallationResult;

        /// <summary>
        /// Constructor
        /// </summary>
        public AutoUpdate_ViewModel()
        {
            // Only the download command can be disabled, through DownloadEnabled. The others are
            // always executable.
            ClickDownloadCommand = new Command(CanClickDownload, DownloadCommand);
            ClickIgnoreCommand = new Command(CanClick, IgnoreCommand);
            ClickInstallCommand = new Command(CanClick, InstallCommand);
            ClickRemoveCommand = new Command(CanClick, RemoveCommand);
        }

        /// <summary>
        /// Constructor
        /// </summary> 
        /// <param name="displayName">The title that will be displayed for this Update Item</param>
        /// <param name="description">The description that will be displayed</param>
        public AutoUpdate_ViewModel(string displayName, string description)
            : this()
        {
            this.Title = displayName;
            this.Info = description;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public AutoUpdate_ViewModel(PatchProductInfo aPatchInfo, string aInstallerName, InstallationProductInfo aInfo, UpdaterManager aManager, Updater aUpdater, Downloader aDownloader, string aIconName)
            : this()
        {
            IconName = aIconName;
            patchInfo = aPatchInfo;
            installerName = aInstallerName;
            info = aInfo;
            manager = aManager;
            updater = aUpdater;
            downloader = aDownloader;


            // Stays 0 unless GetVersionToDownload supplies a size. A 0 here triggers the size
            // fallbacks below.
            long downloadSize = 0;

            if (patchInfo == null)
            {

                // A small update takes the incremental version and URL; otherwise the full
                // installer's are used.
                if (IsSmallUpdate())
                {
                    version = updater.AvailableVersionString;
                    downloadURL = updater.updateURL;
                }
                else
                {
                    version = updater.AvailableFullVersionString;
                    downloadURL = updater.fullUpdaterURL;
                }
                // The target file is derived from the version and URL chosen above, before
                // GetVersionToDownload may replace them through its ref arguments.
                targetFile = AutoUpdateManager.Get().GetTargetFile(manager.GetTitle(), downloadURL, version);

                updater.GetVersionToDownload(new System.Version(info.Version), ref version, ref downloadSize, ref downloadURL);

                DownloadSize = downloadSize;
                DownloadPosition = 0;

                Size = AutoUpdateManager.Get().GetSizeString(downloadSize);

                // Size fallback order is the product's own update size, then the Content-Length of
                // a HEAD request. If both fail, Size keeps the text for 0 bytes.
                if (downloadSize == 0 && info is QuariTixInstallationProductInfo)
                {
                    Size = AutoUpdateManager.Get().GetSizeString((info as QuariTixInstallationProductInfo).GetUpdateSize());
                }
                else if (downloadSize == 0 && downloadURL != null)
                {
                    try
                    {

                        WebRequest webRequest = WebRequest.Create(downloadURL);
                        // HEAD fetches only the headers, so the size is known without downloading
                        // the file.
                        webRequest.Method = "HEAD";

                        using (WebResponse webResponse = webRequest.GetResponse())
                        {
                            long contentLength;
                            // A missing or non-numeric header leaves Size and DownloadSize
                            // unchanged.
                            if (long.TryParse(webResponse.Headers.Get("Content-Length"), out contentLength))
                            {
                                Size = AutoUpdateManager.Get().GetSizeString(contentLength);
                                DownloadSize = contentLength;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed size lookup must not stop the item from being shown, so it is
                        // only logged.
                        Log.Error(e.ToString());
                    }
                }
                Title = info.ProductName;
                if (updater.customName != null && updater.customName != "")
                {
                    Title += " " + updater.customName;
                }

                // Sub-installers are listed only with a full update, each on its own line prefixed
                // with " + ".
                if (!IsSmallUpdate() && info.SubInstallers != null)
                {
                    foreach (InstallationManager.InstallationEnum ie in info.SubInstallers)
                    {
                        Title += "\n + " + InstallationManager.Instance.GetInstallation(ie).ProductName;
                    }
                }

                CurrentVersion = info.Version;
                AvailableVersion = version;
                Info = updater.Info;
            }
            else
            {
                downloadURL = patchInfo.DownloadURL;

                targetFile = AutoUpdateManager.Get().GetTargetFile(patchInfo.PatchName, downloadURL, "");

                try
                {

                    if (!string.IsNullOrEmpty(downloadURL))
                    {
                        WebRequest webRequest = WebRequest.Create(downloadURL);
                        webRequest.Method = "HEAD";

                        using (WebResponse webResponse = webRequest.GetResponse())
                        {
                            long contentLength;
                            // Only the displayed Size is set here. DownloadSize keeps its initial
                            // 0 for a patch.
                            if (long.TryParse(webResponse.Headers.Get("Content-Length"), out contentLength))
                            {
                                Size = AutoUpdateManager.Get().GetSizeString(contentLength);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
                Title = patchInfo.PatchName;

                if (patchInfo.Version == null)
                {
                    // The displayed version falls back to "Patch", while the internal version
                    // below falls back to "1.0".
                    AvailableVersion = "Patch";
                }
                else
                {
                    AvailableVersion = patchInfo.Version;
                }
                // The manager passed in is replaced by a new one titled after the patch, and the
                // update choice for the patch is read and stored through it.
                manager = new UpdaterManager("", false);
                manager.SetTitle(Title);

                if (patchInfo.Version == null)
                {
                    // This value is the key for GetUpdateChoice and SetUpdateChoice, so a
                    // versionless patch always uses "1.0".
                    version = "1.0";
                }
                else
                {
                    version = patchInfo.Version;
                }
                Info = patchInfo.PatchDescription;
            }

            if (Info != null)
            {
                // Normalises all line breaks to "\r\n". The placeholder stops existing "\r\n"
                // pairs from becoming "\r\r\n". Example: "a\nb\r\nc" becomes "a\r\nb\r\nc".
                Info = Info.Replace("\r\n", "<LINEBREAK>").Replace("\n", "<LINEBREAK>").Replace("<LINEBREAK>", "\r\n");
            }

            // Runs last because it depends on manager, version, downloader and targetFile being
            // set above.
            UpdateVisibility();
        }

        /// <summary>
        /// Call this method after the constructor to configure the AutoUpdateWindow to perform a custom button with a specific button text.
        /// </summary> 
        /// <param name="ignoreCallback">This action will be called if when the user clicks on the ignore button</param>
        /// <param name="actionCallback">This action will be called if when the user clicks on the custom button</param> 
        public void SetCustomButton(string display, Action<AutoUpdate_ViewModel> actionCallback, Action<AutoUpdate_ViewModel> ignoreCallback)
        {
            // The custom button replaces download, install and remove, and only ignore stays
            // available.
            AllowDownload = false;
            AllowInstall = false;
            AllowIgnore = true;
            AllowRemove = false;
            AllowCustomButton = true;

            CustomButtonText = display;
            ClickCustomButtonCommand = new Command(() => { return true; }, o =>
            {
                actionCallback(this);
            });

            // The callback is added to IgnoreEvent rather than replacing it, so each call of this
            // method adds one more handler.
            IgnoreEvent += o =>
            {
                ignoreCallback(o);
            };
        }

        /// <summary>
        /// Call this method after the constructor to configure the AutoUpdateWindow by defining custom version strings, custom download and installation.
        /// </summary>
        /// <param name="title">This title string will be displayed instead.</param>
        /// <param name="targetFilename">This target filename string will be used to internally. It effectively defines the name of the downloaded file.</param>
        /// <param name="url">This url string will not be shown but will be handled internally</param>
        /// <param name="currentVersion">This current version string will be displayed</param>
        /// <param name="availableVersion">This available version string will be displayed</param>
        /// <param name="downloadAction">This action will be called if when the user clicks on the download in the AutoUpdateManagerWindow</param>
        /// <param name="installAction">This action will be called if when the user clicks on the install button in the AutoUpdateManagerWindow</param>
        public void SetCustomDownloadAndInstall(string title, string targetFilename, string url, string currentVersion, string availableVersion, Action<AutoUpdate_ViewModel> downloadAction, Action<AutoUpdate_ViewModel> installAction)
        {
            // Call after the constructor. This overwrites the target file, URL, version, manager
            // and both commands set there.
            this.targetFile = targetFilename;
            // The installer name is the file name of the target. Example: "C:\tmp\setup.exe" gives
            // "setup.exe".
            this.installerName = Path.GetFileName(this.targetFile);
            this.downloadURL = url;
            this.version = availableVersion;

            AvailableVersion = availableVersion;
            CurrentVersion = currentVersion;

            manager = new UpdaterManager("", false);
            manager.SetTitle(title);
            Title = title;

            // The custom action replaces DownloadCommand entirely, so no update choice is stored
            // and no HTTP download starts.
            ClickDownloadCommand = new Command(CanClickDownload, o =>
            {
                downloadAction(this); // do NOT call do download again
            });

            ClickInstallCommand = new Command(CanClick, o =>
            {
                installAction(this);
            });

            AllowDownload = true;
        }

        /// <summary>
        /// This method is used to update the visibility and states of AllowIgnore, AllowDownload, AllowInstall and ShowProgress
        /// The logic is depending on the update manager.
        /// </summary>
        public virtual void UpdateVisibility()
        {
            // Cleared first so that only the finished-download branch can enable Remove.
            AllowRemove = false;

            if (manager != null)
            {
                // Any other choice value leaves the flags as they were, apart from AllowRemove.
                switch (manager.GetUpdateChoice(version))
                {
                    case UpdaterManager.UpdateChoiceEnum.Download:
                        // Without a downloader there is no partial download to inspect, so the
                        // item is offered for download again.
                        if (downloader == null)
                        {
                            AllowDownload = true;
                            AllowInstall = false;
                            ShowProgress = false;
                            AllowIgnore = true;
                            return;
                        }

                        DownloadInfo partialInfo = downloader.LoadPartialInfo(targetFile);
                        // A download counts as complete only if position reached size and size is
                        // not 0. A zero-size record is treated as still downloading.
                        if ((partialInfo.position == partialInfo.size) && partialInfo.size != 0)
                        {

                            AllowDownload = false;
                            AllowInstall = true;
                            ShowProgress = false;
                            AllowIgnore = false;
                            AllowRemove = true;
                            return;

                        }
                        else
                        {
                            AllowDownload = false;
                            AllowInstall = false;
                            ShowProgress = true;
                            AllowIgnore = true;
                            return;
                        }

                    case UpdaterManager.UpdateChoiceEnum.Nothing:
                        AllowDownload = true;
                        AllowInstall = false;
                        ShowProgress = false;
                        AllowIgnore = true;
                        return;

                    // Ignore keeps Download available, so the user can still fetch an ignored
                    // update.
                    case UpdaterManager.UpdateChoiceEnum.Ignore:
                        AllowDownload = true;
                        AllowInstall = false;
                        ShowProgress = false;
                        AllowIgnore = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Default behaviour is true
        /// </summary> 
        /// <returns></returns>
        protected bool CanClick()
        {
            return true;
        }

        /// <summary>
        /// Bound to the download command. The DownloadEnabled setter raises its can-execute change.
        /// </summary>
        protected bool CanClickDownload()
        {
            return DownloadEnabled;
        }

        protected static void OnClickDownloadChanged(object sender, EventArgs args)
        {

        }

        /// <summary>
        /// Used when updates are to be auto downloaded
        /// </summary>
        public void StartUpdateIfAllowed()
        {
            // download updates unless update has been ignored


            if (this.AllowDownload)
            {
                if (manager != null)
                {
                    // Only a download already chosen earlier is started, so an ignored or
                    // never-chosen update is not fetched automatically. DownloadCommand is called
                    // directly, bypassing DownloadEnabled.
                    if (manager.GetUpdateChoice(version) == UpdaterManager.UpdateChoiceEnum.Download)
                    {
                        DownloadCommand(null); // Directly download
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if the update is a small update
        /// </summary>
        /// <returns></returns>
        public bool IsSmallUpdate()
        {
            // An update is small when the available full version is not newer than the current
            // one, e.g. current 2.3 and full 2.3. Without an updater the update is never small.
            return updater == null ? false : updater.AvailableFullVersion <= updater.CurrentVersion;
        }

        private string GetCommandUrl(string url)
        {
            // The sysnative path reaches the 64-bit cmd.exe when this is a 32-bit process on
            // 64-bit Windows.
            try
            {
                using Process process = Process.Start(
                                new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + @"\sysnative\cmd.exe")
                                {
                                    Arguments = "/C " + url.Substring(CMD_PREFIX.Length),
                                    CreateNoWindow = true,
                                    WindowStyle = ProcessWindowStyle.Hidden,
                                    RedirectStandardOutput = true,
                                    UseShellExecute = false
                                }
                                );

                if (process != null)
                {
                    // ReadToEnd blocks until the command closes its output.
                    url = process.StandardOutput.ReadToEnd().Trim();
                    // This exact error output is replaced by a fixed value.
                    url = url.Replace("ERROR (ManageCustomerBundles): Only a Base version present", "2.21.0");
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.ToString());
            }

            return url;
        }

        private void DownloadHttp(string url)
        {
            try
            {
                // The start time and the bytes already present are recorded before the transfer,
                // so the speed in the completion handler counts only this session.
                this._downloadStartTime = DateTime.Now;
                downloader = AutoUpdateManager.Get().Download(installerName, url, targetFile, version);
                downloader.ProgressChanged += new Action<long, long>(downloader_ProgressChanged);
                downloader.DownloadComplete += new AsyncCompletedEventHandler(downloader_DownloadComplete);
                downloader.DownloadError += new Action<string>(downloader_DownloadError);

                // When resuming, the position from the partial info is the byte count already on
                // disk.
                DownloadInfo info = downloader.LoadPartialInfo(targetFile);
                if (info != null)
                {
                    this._downloadStartSize = info.position;
                }
                else
                {
                    this._downloadStartSize = 0;
                }
                // Reset until the first progress callback reports the real position.
                DownloadPosition = 0;
                if (DownloadEvent != null)
                {
                    DownloadEvent(this);
                }

            }
            catch (Exception e)
            {
                // On failure, DownloadEvent is not raised.
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Called when download button was pressed  
        /// </summary>
        /// <param name="o">Never used, just required due to interface</param>
        public virtual void DownloadCommand(object o)
        {
            // Do nothing if update is a patch check if has download text 
            if (!string.IsNullOrEmpty(patchInfo?.PreDownloadText))
            {
                // Cancel returns before the update choice is stored, so nothing changes.
                MessageBoxResult result = MessageBox.Show(patchInfo.PreDownloadText, Resources.PreDownload_Title, MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            // Stored before downloading so that StartUpdateIfAllowed resumes this download later.
            manager.SetUpdateChoice(UpdaterManager.UpdateChoiceEnum.Download, version);
            string url = this.downloadURL;

            if (url != null && url.ToLower().StartsWith(CMD_PREFIX))
            {
                url = this.GetCommandUrl(url);
            }

            // Without product info, the download is treated as separate.
            bool downloadSeparate = true;
            if (info != null)
            {
                downloadSeparate = info.IsDownloadSeparate();
            }

            // The check is case-insensitive and also matches "https". Anything else, or a product
            // not downloaded separately, goes straight to install.
            if (downloadSeparate && url != null && url.ToLower().StartsWith(@"http"))
            {
                this.DownloadHttp(url);
            }
            else
            {
                InstallCommand(o);
            }
        }

        /// <summary>
        /// This is called when users wants to remove downloaded file (only file) 
        /// </summary>
        /// <param name="o">Not used</param>
        protected virtual void RemoveCommand(object o)
        {
            try
            {
                // File.Delete does not throw for a missing file. If a delete throws, the choice
                // stays unchanged, but the downloader is still dropped and visibility refreshed
                // below.
                File.Delete(targetFile);
                File.Delete(downloader.GetPartialInfoStorageLocation(targetFile));
                manager.SetUpdateChoice(UpdaterManager.UpdateChoiceEnum.Nothing, version);
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            // With the downloader gone, UpdateVisibility offers a fresh download for a Download
            // choice.
            downloader = null;
            UpdateVisibility();

            if (RemovedEvent != null)
            {
                RemovedEvent(this);
            }
        }

        private void downloader_DownloadError(string obj)
        {
            if (DownloadErrorEvent != null)
            {
                DownloadErrorEvent(this, obj);
            }
        }

        private void downloader_DownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            DownloadInfo info = e.UserState as DownloadInfo;
            long downloadMs = -1;
            Dictionary<string, double> metaData = new Dictionary<string, double>();
            if (info != null)
            {
                DateTime downloadEndTime = DateTime.Now;
                // Time from the start of DownloadHttp to now.
                downloadMs = (long)((downloadEndTime - this._downloadStartTime).TotalMilliseconds);
                // Counts only bytes fetched in this session. Example: size 10,240,000 bytes with
                // 5,120,000 already present gives 5.0.
                double diffSizeMB = (info.size - this._downloadStartSize) / (1000.0 * 1024.0);
                double sizeMB = info.size / (1000.0 * 1024.0);
                metaData.Add("Download Size (MB)", sizeMB);
                double downloadS = downloadMs / 1000.0;
                // Times up to one second count as one second. This avoids dividing by 0 and caps
                // the speed for very short downloads.
                if (downloadS <= 1.0)
                {
                    downloadS = 1.0;
                }
                metaData.Add("Download Speed (MB/s)", diffSizeMB / downloadS);
                metaData.Add("Download Time (ms)", downloadMs);
            }
            // Makes IsDownloaded true.
            DownloadPosition = DownloadSize;
            if (DownloadedEvent != null)
            {
                DownloadedEvent(this);
            }
        }

        protected void downloader_ProgressChanged(long position, long size)
        {
            // A size of 0 means unknown. Returning avoids dividing by zero below.
            if (size == 0)
            {
                return;
            }

            DownloadPosition = position;
            DownloadSize = size;
            // Integer percent, rounded down and clamped to 0 to 100. Example: 1,536 of 2,048 gives
            // 75.
            long percent = 100 * position / size;
            if (percent > 100)
            {
                percent = 100;
            }
            if (percent < 0)
            {
                percent = 0;
            }

            Progress = (int)percent;

            ProgressText = string.Format("{0} / {1} ({2} %)", AutoUpdateManager.Get().GetSizeString(position), AutoUpdateManager.Get().GetSizeString(size), percent);
            OnPropertyChanged("Progress");
            OnPropertyChanged("ProgressText");

            if (ProgressChangedEvent != null)
            {
                ProgressChangedEvent(this, position, size);
            }
        }

        /// <summary>
        /// Called when user hit the ignore button. Updater will not track new versions and items are hidden in the AutoUpdateManagerWindow
        /// </summary> 
        /// <param name="o">Not used</param>
        protected virtual void IgnoreCommand(object o)
        {
            // Ignore is stored before the downloader is closed.
            if (manager != null)
            {
                manager.SetUpdateChoice(UpdaterManager.UpdateChoiceEnum.Ignore, version);
            }
            if (installerName != null && downloadURL != null)
            {
                // For anything but the NET4Installer and "cmd" addresses, a downloader for the
                // same target is obtained so that it can be closed below.
                if ((installerName != InstallationManager.InstallationEnum.NET4Installer.ToString()) && !downloadURL.ToLower().StartsWith("cmd"))
                {
                    this.downloader = AutoUpdateManager.Get().Download(installerName, downloadURL, this.targetFile, version);
                }
            }

            if (downloader != null)
            {
                downloader.Close();
            }
            if (IgnoreEvent != null)
            {
                IgnoreEvent(this);
            }
        }

        private (int ret, string errorText) InstallExecutable()
        {
            int ret = 0;
            string errortext = "";

            bool useDownloadedInstaller = false;
            if (info != null)
            {
                string path = null;
                bool success = false;

                // The product may install the file itself; if it does not, the manager runs it
                // below. A reported failure sets -1, which the fallback overwrites.
                useDownloadedInstaller = info.InstallDownloadedFile(targetFile, ref success, ref path);
                if (success == false)
                {
                    ret = -1;
                }
            }

            // fallback
            if (useDownloadedInstaller == false)
            {
                ret = manager.RunDownloadedFile(targetFile);
            }

            // Error text left by an installer in the temp folder is read and deleted, so a later
            // install does not show stale text. The product file is only deleted.
            string file = Path.Combine(Path.GetTempPath(), "install.error.txt");
            if (File.Exists(file))
            {
                errortext = File.ReadAllText(file);
                File.Delete(file);
            }
            string productFile = Path.Combine(Path.GetTempPath(), "install.error.product.txt");
            if (File.Exists(productFile))
            {
                string productOfInstall = File.ReadAllText(productFile);
                File.Delete(productFile);
            }

            return (ret, errortext);
        }

        private void RunPostInstallationSequence(int ret)
        {
            Log.Info("Return value ok");

            try
            {
                // delete a downloaded installer after install is done; a local one (no download address) stays
                Log.Info("Cleanup targetfile and partial storage location");

                if (downloadURL != null)
                {
                    File.Delete(targetFile);
                }

                // Partial info is known only through a downloader.
                if (downloader != null)
                {
                    File.Delete(downloader.GetPartialInfoStorageLocation(targetFile));
                }

                downloader = null;
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            try
            {
                // show post install message for products
                Log.Info("Show message if postInstallText was defined");

                if (patchInfo != null && !string.IsNullOrEmpty(patchInfo.PostInstallText))
                {
                    MessageBox.Show(patchInfo.PostInstallText, Resources.PostInstall_Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // 3010 is the Windows installer code for success with a reboot required.
                if (ret == 3010)
                {
                    MessageBoxResult result = MessageBox.Show(Resources.RebootRequired_Text, Resources.RebootRequired_Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // Restarts immediately, without delay.
                        Process.Start("shutdown.exe", "-r -t 0");
                    }
                }
            }
            catch (Exception e2)
            {
                Log.Error(e2.ToString());
            }
        }

        /// <summary>
        /// Called when user wants to install. If file was downloaded it will uncompress the zip file and run the executable.
        /// If file was not downloaded window will request download from website instead.
        /// </summary>
        /// <param name="o">Not used</param>
        public virtual void InstallCommand(object o)
        {
            string error = "";

            try
            {
                // Do nothing if update is a patch check if has download text 
                if (!string.IsNullOrEmpty(patchInfo?.PreInstallText))
                {
                    MessageBoxResult result = MessageBox.Show(patchInfo.PreInstallText, Resources.PreInstall_Title, MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.Cancel)
                    {
                        return;
                    }
                }

                TriggerPreInstallEvent();

                // catch null issue
                if ((targetFile == null || !File.Exists(targetFile)) && downloadURL != null && downloadURL.ToLower().StartsWith(CMD_PREFIX))
                {
                    targetFile = downloadURL.Substring(CMD_PREFIX.Length);
                }

                int ret = 0;

                (ret, error) = InstallExecutable();

                LastInstallationResult = ret;

                // 3010 also counts as success. It leads to the reboot prompt in the post-install
                // sequence.
                if (ret == 0 || ret == 3010)
                {
                    this.RunPostInstallationSequence(ret);

                    try
                    {
                        Log.Info("Calling the InstallEvent callback");

                        TriggerInstallEvent();
                    }
                    catch (Exception e3)
                    {
                        Log.Error(e3.ToString());
                    }
                    // Returning here keeps InstallEvent from being raised a second time below.
                    return;
                }

                // The failure message names the log folder and appends any installer error text.
                System.Windows.Forms.MessageBox.Show(
                    string.Format(Resources.Text_InstallationFailed, Path.GetDirectoryName(Log.FilePath)) + ((error != null && error != "") ? " : " + error : ""),
                    Resources.Title_InstallationFailed,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand);
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            // Raised after a failed or thrown install too. Only a Cancel at the pre-install prompt
            // skips it.
            TriggerInstallEvent();

        }

        /// <summary>
        /// Delete the downloaded file.
        /// </summary>
        public void ClearDownload()
        {
            // The partial info and the ".info" file are removed only when the target file still
            // exists.
            if (targetFile != null)
            {
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                    if (downloader != null)
                    {
                        File.Delete(downloader.GetPartialInfoStorageLocation(targetFile));
                    }

                    if (File.Exists(targetFile + ".info"))
                    {
                        File.Delete(targetFile + ".info");
                    }
                }
            }
        }

        /// <summary>
        /// Used to determine if a given update is a patch or a fresh install
        /// </summary>
        /// <returns>Returns true if the update is a patch</returns>
        public bool IsUpdateFreshInstall()
        {
            // True only for a patch that lists no handled products. A non-patch update always
            // gives false.
            return patchInfo != null && (patchInfo.HandledProducts == null || patchInfo.HandledProducts.Count == 0);
        }

        public bool HasImage
        {
            // Evaluates Image, so checking this loads the image.
            get { return Image != null; }
        }

        public virtual ImageSource Image
        {
            get
            {
                // Prevent null
                if (IconName == null)
                {
                    return null;
                }

                // Prefere the update log directory
                string iconLogPath = IconName;
                // Lookup order is IconName as a path, then under Constants.TmpPath, then IconName
                // handed over as-is.
                if (System.IO.File.Exists(iconLogPath))
                {
                    return BitmapConversion.GetImage(iconLogPath);
                }

                // Look into the tmp path
                string iconTmpPath = System.IO.Path.Combine(Constants.TmpPath, IconName);
                if (System.IO.File.Exists(iconTmpPath))
                {
                    return BitmapConversion.GetImage(iconTmpPath);
                }

                // Default
                return BitmapConversion.GetImage(IconName);
            }
        }

        protected void TriggerPreInstallEvent()
        {
            if (PreInstallEvent != null) { PreInstallEvent(this); }
        }

        protected void TriggerDownloadEvent()
        {
            if (DownloadEvent != null) { DownloadEvent(this); }
        }

        protected void TriggerDownloadedEvent()
        {
            if (DownloadedEvent != null) { DownloadedEvent(this); }
        }

        protected void TriggerInstallEvent()
        {
            if (InstallEvent != null) { InstallEvent(this); }
        }

        protected void TriggerDownloadErrorEvent(string error)
        {
            if (DownloadErrorEvent != null) { DownloadErrorEvent(this, error); }
        }

        protected void TriggerProgressChangedEvent(long pos, long size)
        {
            if (ProgressChangedEvent != null) { ProgressChangedEvent(this, pos, size); }
        }

        private string installerName;
        private PatchProductInfo patchInfo;
        private InstallationProductInfo info;
        private UpdaterManager manager;
        private Updater updater;
        private Downloader downloader;
        private string version;
        private string downloadURL;
        private string targetFile;
        private long _downloadStartSize;
    }
}
