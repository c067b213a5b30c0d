/*
 * Loads the list of downloadable patches and turns each patch into an Updater. CheckForPatches
 * reads a cached copy from an XML file in the temp updater folder and uses its age and the
 * settings to decide whether to refetch. On a refetch, DownloadPatchData fetches and parses the
 * patch text, CreateUpdaters builds the updaters, and the container with its check time is written
 * back to the file. The updater and downloader dictionaries are not serialised, so they are
 * rebuilt after every load.
 */
using LaunchPortal.Nodes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using UnifiedTools;
using UnifiedTools_CS;
using UpdaterHelper;

namespace LaunchPortal.AutoUpdate
{
    using Updater = UpdaterHelper.Updater;
    [Serializable()]
    public class PatchUpdateContainer
    {
        public PatchProductContainer Updates { get; set; }

        public DateTime LastUpdateCheck = DateTime.MinValue;

        [XmlIgnore]
        public Dictionary<String, Updater> PatchUpdaters = new Dictionary<String, Updater>();
        [XmlIgnore]
        public Dictionary<String, Downloader> PatchDownloaders = new Dictionary<String, Downloader>();


        public PatchUpdateContainer()
        {
            this.Updates = new PatchProductContainer();
        }

        /// <summary>
        /// Tries sources in order until one returns text. For the three beta behaviours it first
        /// tries the dev copy under the beta location subfolder, then the dev copy itself. In every
        /// case it falls back to the configured or built-in release URL. An empty result leaves
        /// Updates as the empty container CheckForPatches set.
        /// </summary>
        private void DownloadPatchData(UpdaterManager.BetaBehaviourEnum betaBehaviour, string betaLocation)
        {
            string urlPatchData = ConfigurationManager.AppSettings.Get("patchLocation");
            if (string.IsNullOrEmpty(urlPatchData))
            {
                urlPatchData = Properties.Resources.URL_PATCH_DATA_V1;
            }

            var url = urlPatchData; // Default assignment
            var data = "";

            if (betaBehaviour == UpdaterManager.BetaBehaviourEnum.Beta_AlwaysUse || betaBehaviour == UpdaterManager.BetaBehaviourEnum.Beta_AlwaysUse_WonderlandOnly || betaBehaviour == UpdaterManager.BetaBehaviourEnum.Beta_UseIfInstalled)
            {
                // For example, ".../release/Updates//p.xml" becomes ".../dev/Updates/p.xml".
                url = url.Replace("/release/", "/dev/").Replace("Updates//", "Updates/");
                // First try check beta version
                try
                {
                    if (betaLocation != "")
                    {
                        data = DownloadString(url.Replace("/Updates/", "/Updates/" + betaLocation + "/"));
                    }
                }
                catch
                {
                    data = "";
                }

                if (data == "")
                {
                    data = DownloadString(url);   // If not found, use release version instead
                }
            }

            // Still cannot find any data? Then use release
            if (data == "")
            {
                data = DownloadString(urlPatchData);
            }

            if (data != "")
            {
                this.Updates = InstallationManager.Instance.LoadPatchesFromString(data);
                this.CreateUpdaters();
            }


            this.LastUpdateCheck = data != "" ? DateTime.Now : DateTime.MinValue; // a failed fetch leaves the cache due for the next check
        }

        /// <summary>
        /// Keys each Updater by PatchName, so a later patch with the same name replaces an earlier
        /// one. Entries already present stay unless they are overwritten. Each patch also tries to
        /// fetch its icon.
        /// </summary>
        public Dictionary<String, Updater> CreateUpdaters()
        {
            foreach (var patch in this.Updates.Patches)
            {
                Updater updater = new Updater("[PATCH]", null, patch.DownloadURL, null, null, null, patch.PatchDescription);
                this.PatchUpdaters[patch.PatchName] = updater;
                patch.TryDownloadIcon();
            }

            return this.PatchUpdaters;
        }


        public static PatchUpdateContainer CheckForPatches(UpdateSettings updateSettings, bool force = false)
        {
            PatchUpdateContainer pc = new PatchUpdateContainer();
            try
            {
                var fileLastCheck = GetLastCheckStorageFile(updateSettings.BetaBehaviour, updateSettings.BetaSelection);

                try
                {
                    if (File.Exists(fileLastCheck))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(PatchUpdateContainer));
                        pc = (PatchUpdateContainer)xs.Deserialize(new StringReader(File.ReadAllText(fileLastCheck)));
                    }
                }
                catch
                {
                    pc = new PatchUpdateContainer();
                }

                // LastUpdateCheck is MinValue for a missing or unreadable cache file, so such a
                // cache counts as long expired.
                var elapsedTime = DateTime.Now - pc.LastUpdateCheck;

                // Check if the update setting is "Never" (From ini file)
                if (!force && updateSettings.LocalCacheMaxAgeHours < 0)
                {
                    pc.CreateUpdaters();
                    return pc;
                }

                // Check for updates if time elapsed since last check is above update setting
                if ((force || elapsedTime.TotalHours > updateSettings.LocalCacheMaxAgeHours))
                {

                    //Reset updates incase just 1 product is downloaded properly
                    pc.Updates = new PatchProductContainer();

                    pc.DownloadPatchData(updateSettings.BetaBehaviour, updateSettings.BetaSelection);

                    // Save result
                    XmlSerializer xs = new XmlSerializer(typeof(PatchUpdateContainer));
                    // The file is rewritten even when nothing was fetched, storing an empty list
                    // with LastUpdateCheck at MinValue.
                    using (StreamWriter outFile = File.CreateText(fileLastCheck))
                    {
                        xs.Serialize(outFile, pc);
                        outFile.Close();
                    }

                    return pc;
                }

                // No check needed, use cache
                pc.CreateUpdaters();
                return pc;
            }
            catch (Exception ex)
            {
                Log.Error("Error: " + ex.ToString());
                pc.CreateUpdaters();
                return pc;
            }
        }

        /// <summary>
        /// Gives each beta behaviour and location its own cache file. A fixed host name, "http:"
        /// and "Updates/" are removed, slashes become underscores, and everything from a "?" is
        /// cut. For example, Beta_AlwaysUse with location "foo/bar" gives
        /// "Patch_Beta_AlwaysUse_foo_bar.xml".
        /// </summary>
        private static string GetLastCheckStorageFile(UpdaterManager.BetaBehaviourEnum betaBehaviour, string betaLocation)
        {
            string downloadTargetDir = Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "Updater");
            Directory.CreateDirectory(downloadTargetDir);

            var file = "Patch_" + betaBehaviour.ToString() + "_" + betaLocation;
            file = file.Replace("zalrevelcdn.blob.core.windows.net", "").Replace("/", "_").Replace("http:", "").Replace("Updates/", "");
            if (file.Contains("?"))
            {
                file = file.Substring(0, file.IndexOf("?"));
            }
            return Path.Combine(downloadTargetDir, file + ".xml");
        }

        /// <summary>
        /// Returns the body as UTF-8 text, with a 1000 ms request and read timeout, or "" on any
        /// exception. An http URL without a query gets "?N" appended, where N is from 0 to 65534,
        /// so each request uses a new address.
        /// </summary>
        private static string DownloadString(string URL)
        {
            try
            {
                if (URL.ToLower().StartsWith("http") && !URL.Contains("?"))
                {
                    Random rnd = new Random();
                    URL += "?" + rnd.Next(ushort.MaxValue).ToString(); // forces not to cache getter url
                }
                WebRequest wr = WebRequest.Create(System.Uri.EscapeUriString(URL));
                wr.Timeout = 1000;
                wr.Headers.Add("Accept-Encoding", "gzip, deflate");
                if (wr is HttpWebRequest httpWr)
                {
                    httpWr.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                using System.Net.WebResponse response = wr.GetResponse();
                if (URL.ToLower().StartsWith("http"))
                {
                    response.GetResponseStream().ReadTimeout = 1000;
                }
                int read = 1;
                byte[] buffer = new byte[500000];
                char[] chars = new char[Encoding.UTF8.GetMaxCharCount(500000)];
                Decoder decoder = Encoding.UTF8.GetDecoder(); // keeps a character split between two reads
                string data = "";
                // Reads 500000-byte chunks until a read returns 0. The chars array is sized for
                // the largest decode of a full buffer.
                while (read > 0)
                {
                    read = response.GetResponseStream().Read(buffer, 0, 500000);
                    data += new string(chars, 0, decoder.GetChars(buffer, 0, read, chars, 0));
                }
                response.Close();
                return data;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
