// Stand-in for the maker's updater library UpdaterHelper (outside code that can't be had): reads a
// product's update feed, remembers the user's choice per update, downloads installers (resumable)
// and runs them.
//
// The feed address is the appSettings key "updateFeedLocation": an http(s) or file: URL, or a file
// path, in which {0} is the product name, {1} the channel ("release", "beta" or "dev") and {2} the
// beta selection or dev location ("" on the release channel). A beta or dev feed that can't be read
// falls back to the release feed. The feed is XML, all elements optional:
//   <Update>
//     <Version>2.1.1</Version><URL>...</URL><Size>bytes</Size><MinVersion>2.1.0</MinVersion>  (small update)
//     <FullVersion>2.2.0</FullVersion><FullURL>...</FullURL><FullSize>bytes</FullSize>         (full installer)
//     <Name>shown after the product name</Name><Info>release notes</Info>
//   </Update>
// The small update fits an installed version >= MinVersion; the full installer fits any older one.
using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.Serialization;
using UnifiedTools;

namespace UpdaterHelper
{
    public class UpdaterManager
    {
        public enum UpdateChoiceEnum
        {
            Nothing,
            Download,
            Ignore
        }

        public enum BetaBehaviourEnum
        {
            None,
            Normal,
            Never,
            Release,
            Beta,
            ForcedBeta,
            Dev,
            DownloadDisabled,
            Ignore,
            NoOptions,
            AllowFallback,
            FallbackToStable,
            ForceBeta,
            ForceBetaOnline,
            ForcePublicRelease,
            Beta_AlwaysUse,
            Beta_AlwaysUse_WonderlandOnly,
            Beta_UseIfInstalled
        }

        private const string FeedLocationKey = "updateFeedLocation";

        private static readonly object choiceLock = new object();

        private string title;
        private readonly string currentVersion;
        private readonly bool checkFeed;
        private BetaBehaviourEnum betaBehaviour = BetaBehaviourEnum.None;
        private string betaSelection = "";
        private int localCacheMaxAgeHours = 24 * 7;
        private string devLocation = "";

        public UpdaterManager(InstallationProductInfo product)
            : this(product.ProductName, true)
        {
            currentVersion = product.Version;
        }

        /// <param name="title">Name the choices and the feed are kept under</param>
        /// <param name="checkFeed">False for items that have no feed of their own (patches, custom items)</param>
        public UpdaterManager(string title, bool checkFeed)
        {
            this.title = title;
            this.checkFeed = checkFeed;
        }

        private static string StorageFolder
        {
            get { return Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "Updater"); }
        }

        public void OverrideSettings(BetaBehaviourEnum behaviour, string selection, int cacheMaxAgeHours, string devLocationHash)
        {
            betaBehaviour = behaviour;
            betaSelection = selection ?? "";
            localCacheMaxAgeHours = cacheMaxAgeHours;
            devLocation = devLocationHash ?? "";
        }

        public string GetTitle()
        {
            return title;
        }

        public void SetTitle(string newTitle)
        {
            title = newTitle;
        }

        /// <summary>
        /// Reads the feed (from the local cache while it is younger than LocalCacheMaxAgeHours, a
        /// negative age meaning never unless forced) and returns an Updater when it offers something
        /// newer than the installed version, otherwise null.
        /// </summary>
        public Updater CheckForUpdates(bool force)
        {
            if (!checkFeed)
            {
                return null;
            }

            string channel = GetChannel();
            string location = channel == "dev" ? devLocation : channel == "beta" ? betaSelection : "";
            string feed = LoadFeed(channel, location, force);
            if (feed == null && channel != "release")
            {
                feed = LoadFeed("release", "", force);
            }
            if (string.IsNullOrWhiteSpace(feed))
            {
                return null;
            }

            Updater updater;
            try
            {
                updater = Updater.FromFeed(feed);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Unreadable update feed for {Title}", title);
                return null;
            }

            Version installed;
            if (Version.TryParse(currentVersion, out installed))
            {
                updater.CurrentVersion = installed;
                string version = null;
                string url = null;
                long size = 0;
                updater.GetVersionToDownload(installed, ref version, ref size, ref url);
                if (url == null)
                {
                    return null;
                }
            }
            return updater;
        }

        private string GetChannel()
        {
            switch (betaBehaviour)
            {
                case BetaBehaviourEnum.Beta:
                case BetaBehaviourEnum.ForcedBeta:
                case BetaBehaviourEnum.ForceBeta:
                case BetaBehaviourEnum.ForceBetaOnline:
                case BetaBehaviourEnum.Beta_AlwaysUse:
                case BetaBehaviourEnum.Beta_AlwaysUse_WonderlandOnly:
                case BetaBehaviourEnum.Beta_UseIfInstalled:
                    return "beta";
                case BetaBehaviourEnum.Dev:
                    return "dev";
                default:
                    return "release";
            }
        }

        /// <summary>
        /// Returns the feed text of a channel from the cache or the feed address, null when neither has it.
        /// </summary>
        private string LoadFeed(string channel, string location, bool force)
        {
            string pattern = ConfigurationManager.AppSettings.Get(FeedLocationKey);
            if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(title))
            {
                return null;
            }

            string cacheFile = Path.Combine(StorageFolder, SafeFileName("Feed_" + title + "_" + channel + "_" + location) + ".xml");
            if (!force && File.Exists(cacheFile))
            {
                double age = (DateTime.Now - File.GetLastWriteTime(cacheFile)).TotalHours;
                if (localCacheMaxAgeHours < 0 || age < localCacheMaxAgeHours)
                {
                    return File.ReadAllText(cacheFile);
                }
            }
            else if (!force && localCacheMaxAgeHours < 0)
            {
                return null;
            }

            bool isHttp = pattern.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            string address = string.Format(pattern,
                isHttp ? Uri.EscapeDataString(title) : title,
                channel,
                isHttp ? Uri.EscapeDataString(location) : location);
            try
            {
                string feed = ReadText(address);
                Directory.CreateDirectory(StorageFolder);
                File.WriteAllText(cacheFile, feed);
                return feed;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("Update feed {Address} not read: {Error}", address, ex.Message);
                // An outdated cache is still better than nothing.
                return File.Exists(cacheFile) ? File.ReadAllText(cacheFile) : null;
            }
        }

        private static string ReadText(string address)
        {
            Uri uri;
            if (Uri.TryCreate(address, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    return client.DownloadString(uri);
                }
            }
            if (uri != null && uri.IsFile)
            {
                address = uri.LocalPath;
            }
            return File.ReadAllText(address);
        }

        private static string SafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        private static string ChoicesFile
        {
            get { return Path.Combine(StorageFolder, "UpdateChoices.xml"); }
        }

        public UpdateChoiceEnum GetUpdateChoice(string version)
        {
            lock (choiceLock)
            {
                XElement entry = FindChoice(LoadChoices(), version);
                UpdateChoiceEnum choice;
                if (entry != null && Enum.TryParse((string)entry.Attribute("Choice"), out choice))
                {
                    return choice;
                }
                return UpdateChoiceEnum.Nothing;
            }
        }

        public void SetUpdateChoice(UpdateChoiceEnum choice, string version)
        {
            lock (choiceLock)
            {
                XDocument doc = LoadChoices();
                XElement entry = FindChoice(doc, version);
                if (entry == null)
                {
                    entry = new XElement("Update", new XAttribute("Title", title ?? ""), new XAttribute("Version", version ?? ""));
                    doc.Root.Add(entry);
                }
                entry.SetAttributeValue("Choice", choice.ToString());
                Directory.CreateDirectory(StorageFolder);
                doc.Save(ChoicesFile);
            }
        }

        private static XDocument LoadChoices()
        {
            try
            {
                if (File.Exists(ChoicesFile))
                {
                    return XDocument.Load(ChoicesFile);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Update choices not read");
            }
            return new XDocument(new XElement("UpdateChoices"));
        }

        private XElement FindChoice(XDocument doc, string version)
        {
            return doc.Root.Elements("Update").FirstOrDefault(e =>
                (string)e.Attribute("Title") == (title ?? "") && (string)e.Attribute("Version") == (version ?? ""));
        }

        /// <summary>
        /// Runs a downloaded installer (msi, msp or executable), waits for it and returns its exit code, -1 when it could not be started.
        /// </summary>
        public int RunDownloadedFile(string file)
        {
            try
            {
                ProcessStartInfo startInfo;
                string extension = Path.GetExtension(file).ToLowerInvariant();
                if (extension == ".msi")
                {
                    startInfo = new ProcessStartInfo("msiexec.exe", "/i \"" + file + "\" /norestart");
                }
                else if (extension == ".msp")
                {
                    startInfo = new ProcessStartInfo("msiexec.exe", "/p \"" + file + "\" /norestart");
                }
                else
                {
                    startInfo = new ProcessStartInfo(file);
                }
                startInfo.UseShellExecute = true;
                using (Process process = Process.Start(startInfo))
                {
                    if (process == null)
                    {
                        return -1;
                    }
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Installer {File} not run", file);
                return -1;
            }
        }
    }

    /// <summary>
    /// One available update: a small update (AvailableVersion, updateURL) and/or a full installer
    /// (AvailableFullVersion, fullUpdaterURL). A version that is not given is 0.0.
    /// </summary>
    public class Updater
    {
        public string customType;
        public string updateURL;
        public string fullUpdaterURL;
        public string customName;
        public string Info;

        private long updateSize;
        private long fullSize;
        private Version minVersion;

        public Updater(string customType, string availableVersion, string updateURL, string availableFullVersion, string fullUpdaterURL, string customName, string info)
        {
            this.customType = customType;
            this.updateURL = updateURL;
            this.fullUpdaterURL = fullUpdaterURL;
            this.customName = customName;
            Info = info;
            AvailableVersion = ParseVersion(availableVersion);
            AvailableFullVersion = ParseVersion(availableFullVersion);
            AvailableVersionString = availableVersion ?? AvailableVersion.ToString();
            AvailableFullVersionString = availableFullVersion ?? AvailableFullVersion.ToString();
        }

        public Version CurrentVersion { get; set; }

        public Version AvailableVersion { get; set; }

        public Version AvailableFullVersion { get; set; }

        public string AvailableVersionString { get; set; }

        public string AvailableFullVersionString { get; set; }

        internal static Updater FromFeed(string feed)
        {
            XElement root = XDocument.Parse(feed).Root;
            Func<string, string> value = name =>
            {
                XElement element = root.Element(name);
                return element == null || string.IsNullOrWhiteSpace(element.Value) ? null : element.Value.Trim();
            };
            Updater updater = new Updater(null, value("Version"), value("URL"), value("FullVersion"), value("FullURL"), value("Name"), value("Info"));
            long.TryParse(value("Size"), out updater.updateSize);
            long.TryParse(value("FullSize"), out updater.fullSize);
            if (value("MinVersion") != null)
            {
                updater.minVersion = ParseVersion(value("MinVersion"));
            }
            return updater;
        }

        private static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : new Version(0, 0);
        }

        /// <summary>
        /// Picks what to download for the installed version: the full installer when asked for or
        /// when the small update doesn't fit, otherwise the small update. Leaves the arguments as
        /// they are when nothing newer fits.
        /// </summary>
        public void GetVersionToDownload(Version installed, ref string version, ref long size, ref string url)
        {
            bool smallFits = updateURL != null && AvailableVersion > installed && (minVersion == null || installed >= minVersion);
            bool fullFits = fullUpdaterURL != null && AvailableFullVersion > installed;
            if (fullFits && (!smallFits || url == fullUpdaterURL))
            {
                version = AvailableFullVersionString;
                url = fullUpdaterURL;
                size = fullSize;
            }
            else if (smallFits)
            {
                version = AvailableVersionString;
                url = updateURL;
                size = updateSize;
            }
        }
    }

    /// <summary>
    /// Downloads one file in the background over HTTP or from a file: URL, resuming a partial
    /// download recorded in target + ".info".
    /// </summary>
    public class Downloader
    {
        public event AsyncCompletedEventHandler DownloadComplete;

        public event Action<string> DownloadError;

        public event Action<long, long> ProgressChanged;

        private CancellationTokenSource cancel;

        // The caller's context (the UI thread's), so the events reach it after Download has returned.
        private SynchronizationContext context;

        private void Raise(Action raise)
        {
            if (context != null)
            {
                context.Post(_ => raise(), null);
            }
            else
            {
                raise();
            }
        }

        public string GetPartialInfoStorageLocation(string target)
        {
            return target + ".info";
        }

        /// <summary>
        /// Never null; position is what the target file really holds, and position == size != 0 once complete.
        /// </summary>
        public DownloadInfo LoadPartialInfo(string target)
        {
            DownloadInfo info = null;
            if (target == null)
            {
                return new DownloadInfo();
            }
            try
            {
                string file = GetPartialInfoStorageLocation(target);
                if (File.Exists(file))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        info = (DownloadInfo)new XmlSerializer(typeof(DownloadInfo)).Deserialize(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("Download info of {Target} not read: {Error}", target, ex.Message);
            }
            if (info == null)
            {
                info = new DownloadInfo();
            }
            info.target = target;
            long length = File.Exists(target) ? new FileInfo(target).Length : 0;
            if (info.position > length)
            {
                info.position = length;
            }
            return info;
        }

        private void SavePartialInfo(DownloadInfo info)
        {
            using (StreamWriter writer = new StreamWriter(GetPartialInfoStorageLocation(info.target)))
            {
                new XmlSerializer(typeof(DownloadInfo)).Serialize(writer, info);
            }
        }

        /// <summary>
        /// Starts the download and returns at once; the events tell how it ends.
        /// </summary>
        public void Download(Uri url, string target, Version version)
        {
            Close();
            CancellationTokenSource source = new CancellationTokenSource();
            cancel = source;
            string versionText = version == null ? "" : version.ToString();
            context = SynchronizationContext.Current;
            Task.Run(() => Run(url, target, versionText, source.Token));
        }

        /// <summary>
        /// Stops a running download, which then reports its end through DownloadError; what has
        /// arrived is kept for resuming.
        /// </summary>
        public void Close()
        {
            CancellationTokenSource source = cancel;
            cancel = null;
            if (source != null)
            {
                source.Cancel();
            }
        }

        private void Run(Uri url, string target, string version, CancellationToken token)
        {
            DownloadInfo info = LoadPartialInfo(target);
            if (info.url != url.ToString() || info.version != version)
            {
                // A different download went to this target before: start over.
                info = new DownloadInfo { target = target, url = url.ToString(), version = version };
            }
            try
            {
                if (info.size == 0 || info.position != info.size)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                    if (url.IsFile)
                    {
                        DownloadFile(url.LocalPath, info, token);
                    }
                    else
                    {
                        DownloadHttp(url, info, token);
                    }
                }
                token.ThrowIfCancellationRequested();
                Raise(() => ProgressChanged?.Invoke(info.position, info.size));
                Raise(() => DownloadComplete?.Invoke(info, new AsyncCompletedEventArgs(null, false, info)));
            }
            catch (Exception ex)
            {
                if (!token.IsCancellationRequested)
                {
                    Serilog.Log.Error(ex, "Download of {Url} failed", url);
                }
                Raise(() => DownloadError?.Invoke(ex.Message));
            }
        }

        private void DownloadFile(string path, DownloadInfo info, CancellationToken token)
        {
            using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                info.size = source.Length;
                bool append = info.position > 0 && info.position <= source.Length;
                if (append)
                {
                    source.Seek(info.position, SeekOrigin.Begin);
                }
                Copy(source, info, append, token);
            }
        }

        private void DownloadHttp(Uri url, DownloadInfo info, CancellationToken token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ReadWriteTimeout = 30000;
            if (info.position > 0)
            {
                request.AddRange(info.position);
            }
            using (token.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                bool append = info.position > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                long length = response.ContentLength;
                info.size = length < 0 ? 0 : append ? info.position + length : length;
                Copy(stream, info, append, token);
            }
        }

        private void Copy(Stream source, DownloadInfo info, bool append, CancellationToken token)
        {
            using (FileStream target = new FileStream(info.target, append ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                if (append)
                {
                    target.SetLength(info.position);
                    target.Seek(0, SeekOrigin.End);
                }
                else
                {
                    info.position = 0;
                }
                byte[] buffer = new byte[81920];
                DateTime lastReport = DateTime.MinValue;
                int read;
                try
                {
                    while (!token.IsCancellationRequested && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, read);
                        info.position += read;
                        if ((DateTime.Now - lastReport).TotalMilliseconds > 500)
                        {
                            target.Flush();
                            SavePartialInfo(info);
                            long position = info.position, size = info.size;
                            Raise(() => ProgressChanged?.Invoke(position, size));
                            lastReport = DateTime.Now;
                        }
                    }
                    if (!token.IsCancellationRequested && info.size <= 0)
                    {
                        // The size was not announced: what arrived is all there is.
                        info.size = info.position;
                    }
                }
                finally
                {
                    target.Flush();
                    SavePartialInfo(info);
                }
            }
        }
    }

    [Serializable]
    public class DownloadInfo
    {
        public string target;
        public string url;
        public string version;
        public long size;
        public long position;
    }
}
