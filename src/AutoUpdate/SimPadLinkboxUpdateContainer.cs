/*
 * Finds SimPad updates newer than the installed or already downloaded versions and caches the
 * result as XML in the temp folder. The static CheckForUpdates loads the cached container. When
 * forced, or when the cache is older than LocalCacheMaxAgeHours, it runs the instance
 * CheckForUpdates and writes the container back. That method builds a map of known versions per
 * type and picks one or two feed URLs from BetaBehaviour. It keeps feed entries newer than the
 * known version, then only the newest per type. LastUpdateCheck and Updates are the state saved
 * between runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Diagnostics;
using UnifiedTools;
using LaunchPortal.Nodes;
using LaunchPortal.Properties;
using System.Text.RegularExpressions;
using UnifiedTools_CS;
using UpdaterHelper;
namespace LaunchPortal.AutoUpdate
{
    /// <summary>
    /// XmlSerializer persists the public LastUpdateCheck field and the Updates list, creating
    /// instances through the parameterless constructor.
    /// </summary>
    [Serializable]
    public class SimPadLinkboxUpdateContainer
    {
        /// <summary>
        /// MinValue means never checked: the elapsed time then far exceeds any max age, so the
        /// first call refreshes.
        /// </summary>
        public DateTime LastUpdateCheck = DateTime.MinValue;

        public List<SimPadLinkboxUpdate> Updates { get; set; }

        public SimPadLinkboxUpdateContainer()
        {
            Updates = new List<SimPadLinkboxUpdate>();
        }

        public static SimPadLinkboxUpdateContainer CheckForUpdates(UpdateSettings updateSettings, bool force = false)
        {
            // Returned as is when there is no cache file or anything below throws, so callers
            // always get a container.
            SimPadLinkboxUpdateContainer lastCheckContainer = new SimPadLinkboxUpdateContainer();

            try
            {
                string storagefile = GetLastCheckStorageFile();
                if (File.Exists(storagefile))
                {                
                    XmlSerializer sx = new XmlSerializer(typeof(SimPadLinkboxUpdateContainer));
                    lastCheckContainer = (SimPadLinkboxUpdateContainer)sx.Deserialize(new StringReader(File.ReadAllText(storagefile)));
                }

                TimeSpan timeSinceLast = DateTime.Now - lastCheckContainer.LastUpdateCheck;

                // A negative max age turns off automatic refreshing: the cached list, empty
                // without a cache file, is returned unless force is set.
                if (!force && updateSettings.LocalCacheMaxAgeHours < 0)
                {
                    return lastCheckContainer;
                }

                // Example: with a max age of 24, a check 30 hours ago refreshes while one 10 hours
                // ago returns the cache; a max age of 0 refreshes whenever any time has passed.
                if (force || timeSinceLast.TotalHours > updateSettings.LocalCacheMaxAgeHours)
                {
                    lastCheckContainer.Updates.Clear();
                    // If every feed fails, LastUpdateCheck keeps its old value, so the file
                    // written below records the earlier time and the next call retries.
                    lastCheckContainer.CheckForUpdates(updateSettings);

                    XmlSerializer sx = new XmlSerializer(typeof(SimPadLinkboxUpdateContainer));
                    using (var sw = File.CreateText(storagefile))
                    {
                        sx.Serialize(sw, lastCheckContainer);
                        sw.Close();
                    }
                    return lastCheckContainer;
                }
                else
                {
                    return lastCheckContainer;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error: " + ex.ToString());
                return lastCheckContainer;
            }
        }

        /// <summary>
        /// Reads a version string from a text file in the SimPad folder of the SFNW installation; a
        /// missing file or unparsable text yields Version 0.0.
        /// </summary>
        private Version FindInstalledVersion(string file)
        {
            string filepath = Path.Combine(Path.Combine(InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SFNW).InstallPath, "SimPad"), file); 
            if (!File.Exists(filepath))
                return new Version();

            String versionInFile = "0.0.0.0";

            try
            {
                using (StreamReader sr = File.OpenText(filepath))
                {
                    versionInFile = sr.ReadToEnd().Trim();
                    if (versionInFile.Contains("-"))//check if the file contains dashboard etc at the end of the version
                    {
                        string target = versionInFile.Substring(versionInFile.IndexOf("-") + 1);
                        int parse = 0;
                        if (int.TryParse(target, out parse))
                        {
                            versionInFile = versionInFile.Replace("-", ".");
                        }
                        else
                        {
                            versionInFile = versionInFile.Substring(0, versionInFile.IndexOf("-"));
                        }
                    }
                }

                // The Version constructor throws on malformed text, which the catch below turns
                // into 0.0.
                return new Version(versionInFile);
            }
            catch
            {
                Log.Info("Unable to parse the version " + versionInFile + " found in " + filepath);
                return new Version();

            }
        }

        private void CheckForUpdates(UpdateSettings updateSettings)
        {
            bool checkBeta = false;
            // With these defaults a single pass queries feedUrl; AllowFallback raises it to two
            // passes.
            int maxNumberOfFallback = 1;
            List<SimPadLinkboxUpdate> availableOnlineUpdates = new List<SimPadLinkboxUpdate>();

            try
            {
                // Cleared first so every early return leaves an empty list.
                Updates.Clear();

                //sfnw not installed - exit
                if (InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SFNW).Installed == false)
                    return;

                Dictionary<string, Version> installedVersions = new Dictionary<string, Version>();

                // A missing version file stores 0.0 rather than no entry, so any feed version
                // above 0.0 for this type is offered.
                installedVersions[SimPadLinkboxUpdate.TYPE_PLUS] = FindInstalledVersion("simpad-plus-upgrade-version.txt");

                {
                    //Find all versions already downloaded in the CommonApplicationData folder:
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "SFNW", "Updates");
                    // Captures the letters and digits after the first underscore in the full path
                    // string, e.g. "plus" from SimPadLinkBox_plus_1.2.3.4.spu.
                    Regex regEx = new Regex("_([A-Za-z0-9]*)",RegexOptions.None,TimeSpan.FromSeconds(1));
                    try
                    {
                        if (Directory.Exists(path))
                        {
                            foreach (string filename in Directory.GetFiles(path, "*.*"))
                            {
                                Match match = regEx.Match(filename);
                                if (match.Success)
                                {
                                    string type = match.Groups[1].Value.ToLower();
                                    // Each downloaded file can raise the known version for its
                                    // type, so an update already downloaded is not offered again.
                                    Version version = ExtractSPUVersion(filename);

                                    Version installedVersion;
                                    installedVersions.TryGetValue(type, out installedVersion);

                                    if (installedVersion == null || version > installedVersion)
                                        installedVersions[type] = version;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }        
                }        
                
                String baseUrl = Properties.Resources.URL_MCBAPP_UPDATE_JSON;
                String feedUrl = baseUrl; // the release feed unless the behaviour below picks another

                // NoOptions returns with an empty list and LastUpdateCheck unchanged;
                // FallbackToStable and ForceBeta both read the beta feed once, and any value not
                // listed keeps the release feed.
                switch (updateSettings.BetaBehaviour)
                {                    
                    case UpdaterManager.BetaBehaviourEnum.NoOptions:
                        //Silent auto updating versions is used
                        return;
                    case UpdaterManager.BetaBehaviourEnum.AllowFallback:
                        checkBeta = true;
                        maxNumberOfFallback = 2;
                        break;
                    case UpdaterManager.BetaBehaviourEnum.FallbackToStable:
                    case UpdaterManager.BetaBehaviourEnum.ForceBeta:
                        feedUrl = AutoUpdateURLHelper.GetURL(baseUrl, AutoUpdateURLHelper.AutoUpdateLocationEnum.Beta, updateSettings.BetaSelection);
                        break;
                    case UpdaterManager.BetaBehaviourEnum.ForceBetaOnline:
                        feedUrl = AutoUpdateURLHelper.GetURL(baseUrl, AutoUpdateURLHelper.AutoUpdateLocationEnum.BetaOnline, null);
                        break;
                    case UpdaterManager.BetaBehaviourEnum.ForcePublicRelease:
                        feedUrl = AutoUpdateURLHelper.GetURL(baseUrl, AutoUpdateURLHelper.AutoUpdateLocationEnum.Production, null);
                        break;
                }

                // AllowFallback queries the beta feed and then the production feed without
                // stopping after the first success; entries from both are merged and reduced per
                // type below.
                for (int i = 0; i < maxNumberOfFallback; i++)
                {
                    if (checkBeta)
                    {
                        feedUrl = i == 0 ? AutoUpdateURLHelper.GetURL(baseUrl, AutoUpdateURLHelper.AutoUpdateLocationEnum.Beta, updateSettings.BetaSelection) : AutoUpdateURLHelper.GetURL(baseUrl, AutoUpdateURLHelper.AutoUpdateLocationEnum.Production, null);
                    }

                    try
                    {
                        Log.Info("Checking .spu updates on " + feedUrl);
                        using (WebClient wc = new WebClient())
                        {
                            // A download or parse failure is caught per pass, so a failing beta
                            // feed does not stop the production pass.
                            string data = wc.DownloadString(feedUrl);
                            JSON parsedJ = JSON.Parse(data);
                            // The feed root must hold an "updates" object or array whose entries
                            // carry simpadtype, version, url and md5; a missing key throws and
                            // skips the rest of that feed, keeping entries already collected.
                            foreach (var c in parsedJ.Children["updates"].Children.Values)
                            {
                                string type = c.Children["simpadtype"].Value;
                                string version = c.Children["version"].Value;

                                if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(version))
                                {
                                    Log.Error("Type of version of SimPad update is null or empty");
                                    continue;//this is not the way expected
                                }

                                // Same suffix handling as FindInstalledVersion: "2.1.0-5" becomes
                                // 2.1.0.5.
                                if (version.Contains("-"))//check if the file contains dashboard etc at the end of the version
                                {
                                    string target = version.Substring(version.IndexOf("-") + 1);
                                    int parse = 0;
                                    if (int.TryParse(target, out parse))
                                    {
                                        version = version.Replace("-", ".");
                                    }
                                    else
                                    {
                                        version = version.Substring(0, version.IndexOf("-"));
                                    }

                                }

                                string url = c.Children["url"].Value;
                                string md5 = c.Children["md5"].Value;
                                string description = "";
                                if (c.Children.TryGetValue("info", out var info_data) && !string.IsNullOrEmpty(info_data.Value))
                                {
                                    description = info_data.Value;
                                }
                                // Release notes take precedence over info when both are non-empty.
                                if (c.Children.TryGetValue("releasenotes", out var releasenotes_data) && !string.IsNullOrEmpty(releasenotes_data.Value))
                                {
                                    description = releasenotes_data.Value;
                                }

                                Version installedVersion;
                                // Map keys are "plus" and lower-cased names from downloaded files,
                                // and the feed's type text is looked up exactly; an unknown type
                                // gets a null installedVersion, so any version of it is offered.
                                installedVersions.TryGetValue(type, out installedVersion);

                                // Throws on a version with fewer than two parts, such as "3",
                                // which ends the loop for the current feed.
                                Version availableVersion = new Version(version);
                                if (installedVersion == null || availableVersion > installedVersion)
                                {                   
                                    SimPadLinkboxUpdate onlineVersion = new SimPadLinkboxUpdate();
                                    onlineVersion.Type = type;
                                    onlineVersion.Version = version;
                                    onlineVersion.Description = description;
                                    // Upper-cases the first letter of the type, so "plus" appears
                                    // as "Plus" in the resource format; empty types were skipped
                                    // above.
                                    onlineVersion.DisplayName = String.Format(Properties.Resources.SimPadLinkboxUpdateTitle_Generic, char.ToUpperInvariant(type[0]).ToString() + type.Substring(1));
                                    onlineVersion.URL = url;

                                    // Null when no installed or downloaded version of this type is
                                    // known.
                                    onlineVersion.CurrentVersion = installedVersion != null ? installedVersion.ToString() : null;

                                    //Get the size
                                    try
                                    {
                                        // A HEAD request fetches only headers; on failure Size
                                        // stays 0 and the update is still listed.
                                        WebRequest req = WebRequest.Create(onlineVersion.URL);
                                        req.Method = "HEAD";
                                        using (WebResponse resp = req.GetResponse())
                                        {
                                            long contentLength;
                                            if (long.TryParse(resp.Headers.Get("Content-Length"), out contentLength))
                                            {
                                                onlineVersion.Size = contentLength;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.Error(ex, "Unable to get the size of " + onlineVersion.URL);
                                    }

                                    availableOnlineUpdates.Add(onlineVersion);
                                }
                            }

                            // Set only after a whole feed has been parsed without an exception.
                            LastUpdateCheck = DateTime.Now;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error while looking for SimPad linkbox updates at: " + feedUrl);
                    }
                }

                Dictionary<string, SimPadLinkboxUpdate> newestByType = new Dictionary<string, SimPadLinkboxUpdate>();
                foreach (SimPadLinkboxUpdate o in availableOnlineUpdates)
                {
                    SimPadLinkboxUpdate existing;
                    newestByType.TryGetValue(o.Type, out existing);
                    if (existing == null || new Version(o.Version) > new Version(existing.Version))
                    {
                        newestByType[o.Type] = o;
                    }
                }

                // If an exception reached the outer catch before this line, Updates stays empty.
                Updates = newestByType.Values.ToList();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while looking for SimPad linkbox updates");
            }
        }

        /// <summary>
        /// Runs 7z.exe from the SFNW folder to extract vs2_sysversion from the .spu archive into
        /// the temp folder and parses that file. If no file is produced, the version is taken from
        /// the file name. Every failure returns Version 0.0.
        /// </summary>
        public static Version ExtractSPUVersion(string filename)
        {
            String tempFolder = Path.GetTempPath();

            try
            {
                String programPath7z = Path.Combine(InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SFNW).InstallPath, "7z.exe");

                String versionFilePath = Path.Combine(tempFolder, "vs2_sysversion");

                // A copy left by an earlier call is deleted first, so a failed extraction cannot
                // return another archive's version.
                if (File.Exists(versionFilePath))
                {
                    File.Delete(versionFilePath);
                }

                using var p = new Process();
                // The 7-Zip command e extracts without folder paths, -y answers every prompt with
                // yes and -o sets the output folder; both paths are quoted so spaces survive.
                p.StartInfo = new ProcessStartInfo(programPath7z, String.Format(@"e -y ""{0}"" ""-o{1}"" vs2_sysversion", filename, tempFolder))
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                p.Start();
                // Blocks with no timeout until 7z exits.
                p.WaitForExit();

                if (File.Exists(versionFilePath))
                {
                    String versionString = File.ReadAllText(versionFilePath);

                    if (versionString.Contains("-") || versionString.Contains("="))//the version follows the last '-' or '=' (see below)
                    {
                        versionString = versionString.Substring(versionString.LastIndexOfAny(new[] { '-', '=' }) + 1);
                    }
                    Version outVersion = new Version();

                    //File is expected to contain something like:
                    //x86-4.45.2.0
                    //or
                    //LaunchPortalSwCd.exe=4.0.6.0
                    //or
                    //4.0.6.0
                    Version.TryParse(versionString, out outVersion);

                    // TryParse sets outVersion to null on failure, so 0.0 is returned instead.
                    return outVersion ?? new Version();
                }
                else
                {
                    //x86-4.45.2.0
                    Regex regExVersion = new Regex(@"[_-]([0-9]*\.[0-9]*\.[0-9]*\.[0-9]*)\.",RegexOptions.None,TimeSpan.FromSeconds(1));
                    Match match = regExVersion.Match(filename);
                    if (match.Success)
                    {
                        return new Version(match.Groups[1].Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to get version from spu file");
            }

            return new Version();
        }

        //used to store local cache of known online versions 
        private static String GetLastCheckStorageFile()
        {
            // The folder is created if missing; the replacements and the '?' cut leave the fixed
            // name as is, so the cache is always SimPadLinkBox.xml in an Updater subfolder of the
            // temp path.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Zalrevel Medical", "Updater");
            System.IO.Directory.CreateDirectory(path);
            var fileName = "SimPadLinkBox";

            fileName = fileName.Replace("updates-cdn.example", "").Replace("/", "_").Replace("http:", "").Replace("Updates/", "");

            if (fileName.Contains("?"))
                fileName = fileName.Substring(0, fileName.IndexOf("?"));

            return System.IO.Path.Combine(path, fileName + ".xml");
        }
    }
}
