/*
 * Finds and fetches updates for installed products. CheckForUpdates asks an UpdaterManager per
 * installed auto-update product for an Updater. It keeps the ones offering something newer in two
 * dictionaries keyed by product name, and it hands the linkbox and patch checks to their
 * containers. Download then fetches a package to a path built by GetTargetFile, keeps one
 * Downloader per installation name, and relays its completion and error events to subscribers. Get
 * hands out a lazily created shared instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using LaunchPortal.Nodes;
using UnifiedTools;
using UpdaterHelper;

namespace LaunchPortal.AutoUpdate {
    using Updater = UpdaterHelper.Updater;
    public class AutoUpdateManager {

        protected static AutoUpdateManager instance = null;

        public event Action<DownloadInfo> DownloadComplete;

        public event Action<string> DownloadError;

        /// <summary>
        /// Filled by CheckForUpdates with the same product-name keys as Updaters, so an entry here
        /// always has its partner there. Both are cleared at the start of each check.
        /// </summary>
        public Dictionary<string, UpdaterManager> UpdateManagers = new Dictionary<string, UpdaterManager>();
        public Dictionary<string, Updater> Updaters = new Dictionary<string, Updater>();

        /// <summary>
        /// Holds one live Downloader per installation name. Download closes and replaces an
        /// existing entry, and StopDownloads closes every entry without removing it.
        /// </summary>
        public Dictionary<string, Downloader> Downloaders = new Dictionary<string, Downloader>();

        public PatchUpdateContainer PatchContainer = new PatchUpdateContainer();

        public SimPadLinkboxUpdateContainer SimPadLinkboxUpdaters = new SimPadLinkboxUpdateContainer();

        public AutoUpdateManager() {

        }

        public static AutoUpdateManager Get() {
            if (instance == null) {
                instance = new AutoUpdateManager();
            }
            return instance;
        }

        public void StopDownloads() {
            foreach (var downloader in Downloaders.Values) {
                downloader.Close();
            }
        }

        /// <summary>
        /// Uses integer division and truncation, with 1024000 as the megabyte step. For example,
        /// 1536000 gives "1 MB" and 5000 gives "4 kB", while exactly 1024 stays "1024 B" because
        /// both tests are strict.
        /// </summary>
        public string GetSizeString(long lsize) {
            string size = "";

            if (lsize > 1024000) {
                size = ((int)(lsize / 1024000)).ToString() + " MB";
            } else if (lsize > 1024) {
                size = ((int)(lsize / 1024)).ToString() + " kB";
            } else {
                size = ((int)lsize).ToString() + " B";
            }

            return size;
        }

        public string GetTargetFile(string title, string url, string version) {
            string downloadTargetDir = Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "Updater");

            Directory.CreateDirectory(downloadTargetDir);
            if (url == null) {
                return null;
            }
            if (url.ToLower().StartsWith("cmd://")) {
                url = "";
            }
            var targetFileName = title + "_" + version + Path.GetExtension(url);
            if (targetFileName.Contains("?")) {
                targetFileName = targetFileName.Substring(0, targetFileName.IndexOf("?"));
            }
            // Ensure the directory exists
            if (!Directory.Exists(downloadTargetDir)) {
                Directory.CreateDirectory(downloadTargetDir);
            }
            targetFileName = Path.Combine(downloadTargetDir, targetFileName);
            return targetFileName;
        }

        public Downloader Download(string installationName, string url, string targetFile, string version) {
            Log.Info("Download: " + targetFile);
            // An earlier download for the same name is closed first, even when this call then
            // returns null for a null URL.
            if (Downloaders.ContainsKey(installationName)) {
                Downloaders[installationName].Close();
            }



            Downloader downloader = new Downloader();
            downloader.DownloadComplete += downloader_DownloadComplete;
            downloader.DownloadError += downloader_DownloadError;
            // A version string that Version cannot parse falls back to an empty Version instead of
            // failing the download.
            Version downloadVersion = new Version();
            try {
                downloadVersion = new Version(version);
            } catch {

            }

            if (url == null) {
                return null;
            }

            downloader.Download(new Uri(url), targetFile, downloadVersion);
            Downloaders[installationName] = downloader;
            return downloader;
        }

        private void downloader_DownloadError(string obj) {
            if (DownloadError != null) {
                DownloadError.Invoke(obj);
            }
            Log.Error("Download error:" + obj);
        }

        private void downloader_DownloadComplete(object sender, AsyncCompletedEventArgs e) {
            if (DownloadComplete != null) {
                DownloadComplete.Invoke((DownloadInfo)sender);
            }
            if (sender != null && sender is DownloadInfo) {
                Log.Info("Download completed:" + (sender as DownloadInfo).target);
            } else {
                Log.Info("Download completed");
            }
        }

        /// <summary>
        /// A detected beta installation first overwrites the caller's beta settings. Every
        /// auto-update product is then checked in parallel under the static lock, so overlapping
        /// calls run one after another. Any exception, including those raised inside the parallel
        /// loop, is logged rather than thrown.
        /// </summary>
        public void CheckForUpdates(UpdateSettings updateSettings, bool force = false, bool firstStart = false) {
            Log.Info("Checking for updates (" + (force ? "Forced" : "Non-forced") + ")");

            // Look for beta installations and activate beta settings if they exist
            var beta = InstallationManager.Instance.GetBetaOrNull(InstallationManager.InstallationEnum.ScenarioRepositoryDirector);
            if (!String.IsNullOrEmpty(beta)) {
                Log.Info("Detected beta installation: " + beta);
                updateSettings.BetaBehaviour = UpdaterManager.BetaBehaviourEnum.Beta_AlwaysUse;
                updateSettings.BetaSelection = beta;
            }

            try {
                lock (updateLock) {
                    this.UpdateManagers.Clear();
                    this.Updaters.Clear();
                    this.SimPadLinkboxUpdaters = new SimPadLinkboxUpdateContainer();

                    // Each iteration may run on a different worker, so writes to both dictionaries
                    // happen under locks. The linkbox and patch containers are replaced by the
                    // iteration that handles that product.
                    Parallel.For(0, InstallationManager.Instance.AutoUpdateProducts.Count, (i) => {
                        var product = InstallationManager.Instance.AutoUpdateProducts[i];
                        var installation = InstallationManager.Instance.GetInstallation(product);
                        if (installation.Installed) {
                            UpdaterManager manager = new UpdaterManager(installation);
                            manager.OverrideSettings(
                                updateSettings.BetaBehaviour,
                                updateSettings.BetaSelection,
                                updateSettings.LocalCacheMaxAgeHours,
                                updateSettings.DevLocationHash);
                            Updater updater = manager.CheckForUpdates(force);
                            if (updater != null) {
                                // For example, current 1.2 and available 1.3 registers the
                                // product, while current 1.3 with available and full both 1.3 does
                                // not. A null current version always registers.
                                if (updater.CurrentVersion == null || updater.AvailableVersion > updater.CurrentVersion || updater.AvailableFullVersion > updater.CurrentVersion) {
                                    lock (this.UpdateManagers) {
                                        lock (this.Updaters) {
                                            this.UpdateManagers[product.ToString()] = manager;
                                            this.Updaters[product.ToString()] = updater;
                                        }
                                    }
                                }
                            }
                            if (product == InstallationManager.InstallationEnum.SimPadLinkboxVp) {
                                this.SimPadLinkboxUpdaters = SimPadLinkboxUpdateContainer.CheckForUpdates(updateSettings, force);
                            } else if (product == InstallationManager.InstallationEnum.ScenarioRepositoryDirector) {
                                this.CheckForPatches(updateSettings, force);
                            }
                        }
                    });



                }
            } catch (Exception ex) {
                Log.Error("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// If loading throws, the error is logged and the previous PatchContainer stays in place.
        /// </summary>
        private void CheckForPatches(UpdateSettings updateSettings, bool force) {
            try {
                Log.Info("Checking for patches");
                this.PatchContainer = PatchUpdateContainer.CheckForPatches(updateSettings, force);
            } catch (Exception ex) {
                Log.Error("Error: " + ex.ToString());
            }
        }

        /// <summary>
        /// This lock is static, so it serialises CheckForUpdates across all AutoUpdateManager
        /// instances.
        /// </summary>
        static object updateLock = new object();
    }
}
