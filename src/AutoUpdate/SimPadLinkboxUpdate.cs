/*
 * Holds one offered update (display text, type, download URL, offered and current version, size)
 * and installs a downloaded update file. Install copies the file into a shared Updates folder
 * under CommonApplicationData as SimPadLinkBox_<type>_<version>.spu. It then deletes other files
 * of that type in the folder, and finally the download and its .info companion; errors are logged,
 * not thrown. LaunchSFNW starts the main executable of the SFNW installation reported by
 * InstallationManager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Xml.Serialization;
using UnifiedTools;

namespace LaunchPortal.AutoUpdate
{
    public class SimPadLinkboxUpdate
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string URL { get; set; }
        public string Version { get; set; }
        public string CurrentVersion { get; set; }
        /// <summary>
        /// Bytes, taken from the Content-Length of a HEAD request; stays 0 when that request fails.
        /// </summary>
        public long Size { get; set; }

        /// <summary>
        /// Key under which the version read from the SimPad version text file is stored.
        /// </summary>
        public const string TYPE_PLUS = "plus";
        public const string EXT_PLUS = "spu";
        public const string ICON_NAME = "Icon_SimPad.png";

        public SimPadLinkboxUpdate()
        {       
            
        }       

        public static void LaunchSFNW()
        {
            var sfnwInstallation = InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SFNW);
            Process.Start(Path.Combine(sfnwInstallation.InstallPath, sfnwInstallation.MainExecutable));
        }

        public static void Install(string file, string type, string version)
        {

            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "SFNW", "Updates");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            char[] invalidNameChars = Path.GetInvalidFileNameChars();
            // A type or version with path-invalid characters or ".." is rejected before the file
            // name is built, so the name stays inside the Updates folder; nothing is copied or
            // deleted then.
            if ((type ?? "").IndexOfAny(invalidNameChars) >= 0 || (version ?? "").IndexOfAny(invalidNameChars) >= 0
                || (type ?? "").Contains("..") || (version ?? "").Contains(".."))
            {
                Log.Error("Invalid SimPad update type or version: " + type + " " + version);
                return;
            }

            string newFile = Path.Combine(path, "SimPadLinkBox_" + type + "_" + version + "." + EXT_PLUS);
            try
            {
                Log.Info("Copy downloaded file to " + newFile);
                File.Copy(file, newFile, true);

                Log.Info("Clean up downloaded files");
                // Matches names ending in _<type> and versioned _<type>_ names; the new copy
                // matches the second pattern but is skipped by the case-insensitive comparison
                // below, so only the other files are deleted.
                List<string> files = Directory.GetFiles(path, "*_" + type + ".*").ToList();
                files.AddRange(Directory.GetFiles(path, "*_" + type + "_*.*"));

                foreach (string f in files)
                {
                    if (!f.Equals(newFile, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Info("Delete " + f);
                        File.Delete(f);
                    }
                }

                foreach (string f in Directory.GetFiles(path, "*_" + type + ".*"))
                {
                    if (!f.Equals(newFile, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.Info("Delete " + f);
                        File.Delete(f);
                    }
                }

                // A separate try, so failing to delete the download is logged without undoing the
                // completed copy.
                try
                {
                    File.Delete(file);
                    if (File.Exists(file + ".info"))
                        File.Delete(file + ".info");
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
    }
}
