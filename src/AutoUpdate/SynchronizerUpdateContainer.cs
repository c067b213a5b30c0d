/*
 * Caches the result of an external up-to-date check in an XML file in the user's temp folder, and
 * returns the list of devices that still need synchronizing. CheckForSynchronization loads the
 * cached container and uses its age and UpdateSettings to decide whether to rerun the check. A
 * rerun clears Updates, refills it through CheckSimStoreSynchronization and writes the container
 * back to the same file. Each pending SynchronizerUpdate can start a sync run of the same helper
 * executable through LaunchSynchronization. Errors are logged, and whatever container exists at
 * that point is returned.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using LaunchPortal;
using LaunchPortal.Nodes;
using LaunchPortal.Properties;
using UnifiedTools;

namespace LaunchPortal.AutoUpdate
{

    [Serializable]
    public class SynchronizerUpdateContainer
    {
        public List<SynchronizerUpdate> Updates { get; set; }

        /// <summary>
        /// The MinValue default makes a container that was never checked look stale by millions of
        /// hours. A first call with a non-negative max age therefore always rechecks; this field is
        /// stored in the XML cache.
        /// </summary>
        public DateTime LastUpdateCheck = DateTime.MinValue;

        public SynchronizerUpdateContainer()
        {
            Updates = new List<SynchronizerUpdate>();
        }

        private void CheckSimStoreSynchronization(string device)
        {
            // The check runs only if one of these two installations is present. Otherwise nothing
            // is added, and LastUpdateCheck keeps its old value, so the next call finds the cache
            // stale again.
            if (InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.SapsApplication).Installed ||
                InstallationManager.Instance.GetInstallation(InstallationManager.InstallationEnum.ProductRegistration).Installed)
            {
                string portalExe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SimStore", "SimStore.exe");
                if (File.Exists(portalExe))
                {

                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = portalExe;
                    startInfo.Arguments = String.Format("product={0} command=isuptodate", device);

                    using Process myProcess = Process.Start(startInfo);
                    // This blocks the calling thread until the helper exits, because its exit code
                    // is the whole answer.
                    myProcess.WaitForExit();
                    

                    // A non-zero exit code means the device needs synchronizing. The display name
                    // comes from the resource key "SimStoreDevice_" plus the device.
                    if (myProcess.ExitCode != 0)
                    {
                        string displayName = Resources.ResourceManager.GetString("SimStoreDevice_" + device);
                        Updates.Add(new SynchronizerUpdate(device, displayName, Resources.SimStore_RequiresSyncronization));
                    }
                    // The timestamp is set only when the executable was found and run.
                    this.LastUpdateCheck = DateTime.Now;
                }
            }
        }

        public static SynchronizerUpdateContainer CheckForSynchronization(UpdateSettings updateSettings, bool force = false)
        {
            SynchronizerUpdateContainer container = new SynchronizerUpdateContainer();
            try
            {
                string resultFile = GetLastCheckStorageFile("SimStore");

                XmlSerializer deserializer = new XmlSerializer(typeof(SynchronizerUpdateContainer));

                if (File.Exists(resultFile))
                {
                    // The loaded state replaces the fresh container. If reading or deserializing
                    // throws, the catch returns the empty container built above.
                    container = (SynchronizerUpdateContainer)deserializer.Deserialize(new StringReader(File.ReadAllText(resultFile)));
                }

                TimeSpan timeSinceLastCheck = DateTime.Now - container.LastUpdateCheck;

                // A negative max age turns off automatic checks, so the cached result comes back
                // unchanged unless force is set.
                if (!force && updateSettings.LocalCacheMaxAgeHours < 0)
                {
                    return container;
                }

                // For example, with a max age of 24 and a last check 30 hours ago, 30 > 24, so the
                // check reruns; at 10 hours the cache is returned.
                if (force || timeSinceLastCheck.TotalHours > updateSettings.LocalCacheMaxAgeHours)
                {
                    // The list is cleared so that entries loaded from the cache do not survive a
                    // fresh check.
                    container.Updates.Clear();
                    container.CheckSimStoreSynchronization("SimSW");
                    XmlSerializer serializer = new XmlSerializer(typeof(SynchronizerUpdateContainer));
                    // CreateText overwrites any existing cache file.
                    using (var sw = File.CreateText(resultFile))
                    {
                        serializer.Serialize(sw, container);
                        sw.Close();
                    }
                    return container;
                }

                return container;
            }
            catch(Exception exception)
            {
                // Any failure, including in deserialization or writing, is only logged; the caller
                // still gets a container.
                Log.Error("Error: " + exception.ToString());

                return container;
            }
        }
        
        private static string GetLastCheckStorageFile(string syncName = "SimStore")
        {
            string folderPath = Path.Combine(Path.GetTempPath(), @"Zalrevel Medical", "Updater");
            // CreateDirectory does nothing if the folder already exists, so it is safe on every
            // call.
            Directory.CreateDirectory(folderPath);

            string filename = syncName;
            // This turns a URL-shaped name into a file name. The default "SimStore" passes through
            // unchanged and gives "SimStore.xml".
            filename = filename.Replace("zalrevelcdn.blob.core.windows.net", "").Replace("/", "_").Replace("http:", "").Replace("Updates/", "");
            // Any query string is cut off.
            if (filename.Contains("?")) filename = filename.Substring(0, filename.IndexOf("?"));

            return Path.Combine(folderPath, filename + ".xml");
        }

    }

    [Serializable]
    public class SynchronizerUpdate
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public string Device { get; set; }

        public bool Ignored { get; set; }

        public SynchronizerUpdate()
        {
            Ignored = false;
        }

        public SynchronizerUpdate(string device, string displayname, string description)
            : this()
        {
            Device = device;
            DisplayName = displayname;
            Description = description;
        }

        /// <summary>
        /// This runs the helper with the sync command for this Device and waits for it. If the
        /// executable is missing it does nothing, and the outcome is not reported.
        /// </summary>
        public void LaunchSynchronization()
        {
            string portalExe = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SimStore", "SimStore.exe");
            if (File.Exists(portalExe))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = portalExe;
                startInfo.Arguments = String.Format("product={0} command=sync", Device);
                
                using Process myProcess = Process.Start(startInfo);
                myProcess.WaitForExit();
            }
        }
    }
}
