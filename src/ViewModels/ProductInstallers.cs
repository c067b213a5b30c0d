/*
 * Builds the list of installable products shown to the user and decides which ones can be
 * downloaded, installed or shown. UpdateAvailableUpdates gathers ProductInstallerDefinition
 * entries from a fixed list, from valid update patches and from XML files in local installer
 * folders, merging local entries into matching ones by download URL or name. It then wraps each
 * definition in a ProductInstaller_ViewModel, fetches web version strings on pool threads, reads
 * local version files, and drops or reorders products after SetAllowStatus.
 * ProductInstallerDefinition also runs command lines for visibility checks, and the view model
 * exposes its definition as bindable properties, commands and an icon.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnifiedTools_CS;
using System.Xml;
using System.Xml.Serialization;
using LaunchPortal.AutoUpdate;
using UnifiedTools;
using System.Net;
using System.Windows.Media;
using System.Windows;
using System.Windows.Input;
using LaunchPortal.Helpers;
using System.Linq.Expressions;
using System.Threading;
using System.Diagnostics;
using System.Security.Principal;
using System.Configuration;
using System.Text;
using System.Linq;

namespace LaunchPortal.ViewModels
{
    /// <summary>
    /// Holds the result of the last UpdateAvailableUpdates run; both lists are created anew on each
    /// run rather than edited in place.
    /// </summary>
    [Serializable]
    public class ProductInstallers : ViewModelBase
    {
        /// <summary>
        /// Marked XmlIgnore, so XmlSerializer writes only Definitions; the view models are rebuilt
        /// from the definitions.
        /// </summary>
        [XmlIgnore]
        public List<ProductInstaller_ViewModel> Products { get; set; }
        public List<ProductInstallerDefinition> Definitions { get; set; }

        /// <summary>
        /// Serializes UpdateAvailableUpdates so two runs never rebuild Definitions and Products at
        /// the same time.
        /// </summary>
        private object _updateAvailableUpdatesLock = new object();

        /// <summary>
        /// XmlSerializer needs a parameterless constructor; this one leaves both lists null until
        /// UpdateAvailableUpdates runs.
        /// </summary>
        public ProductInstallers()
        {
        }

        /// <summary>
        /// Runs the full scan at once, so the caller is blocked for the network wait and any
        /// visibility scripts.
        /// </summary>
        public ProductInstallers(bool tryMergeWithLocalData)
        {
            UpdateAvailableUpdates(tryMergeWithLocalData);
        }

        public static void DownloadProductData()
        {
            string strProductLocation = ConfigurationManager.AppSettings.Get("productLocation");
        }

        /// <summary>
        /// Rebuilds Definitions and Products from scratch. The order matters: definitions are
        /// collected and merged first, then view models are built (which may run visibility
        /// scripts), web versions are fetched, local versions are read, and only then can
        /// SetAllowStatus compare the two versions. When tryMergeWithLocalData is false, no local
        /// XML file is read, so no definition gets a folder path from one.
        /// </summary>
        public void UpdateAvailableUpdates(bool tryMergeWithLocalData)
        {
            lock (_updateAvailableUpdatesLock)
            {
                // The default search root is an Installers folder under the machine-wide
                // application data folder; the command-line or stored path below replaces it
                // rather than adding to it.
                List<string> toSearchIn = new List<string>();
                toSearchIn.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "Installers"));

                try
                {
                    // The ProductInstallation folder holds productspath.txt, so it is created
                    // before any write to that file.
                    var productInstallationDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "ProductInstallation");
                    if (!Directory.Exists(productInstallationDir)) Directory.CreateDirectory(productInstallationDir);
                    var productsPathFile = Path.Combine(productInstallationDir, "productspath.txt");

                    bool foundProductsPathArg = false;

                    var args = Environment.GetCommandLineArgs();
                    foreach (var a in args)
                    {
                        // Each /ProductsPath= argument clears the list and rewrites the file, so
                        // with several such arguments the last one wins. Example:
                        // /ProductsPath=D:\Installers makes D:\Installers the only search root and
                        // stores that text for later runs.
                        if (a.StartsWith("/ProductsPath="))
                        {
                            Log.Info("Found productspath on commandline, storing it for later use");

                            toSearchIn.Clear();
                            toSearchIn.Add(a.Substring("/ProductsPath=".Length));

                            File.WriteAllText(productsPathFile, toSearchIn[0]);

                            foundProductsPathArg = true;
                        }
                    }

                    // Without the argument, a path stored by an earlier run is used; the file text
                    // is taken exactly as read.
                    if (!foundProductsPathArg)
                    {
                        Log.Info("No productspath on commandline");

                        if (File.Exists(productsPathFile))
                        {
                            var filePath = File.ReadAllText(productsPathFile);
                            Log.Info("Found productspath file : " + filePath);

                            toSearchIn.Clear();
                            toSearchIn.Add(filePath);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure here is only logged; the search list keeps whatever it held at
                    // that point, usually the default folder.
                    Log.Info(e.ToString());
                }

                // Built-in products: each names a setup file and a version text file under the
                // same release base, uses DownloadToFile, and lists a registry value in its
                // required products.
                Definitions = new List<ProductInstallerDefinition>();

                // software
                Definitions.Add(new ProductInstallerDefinition(Properties.Resources.Product_Title_LLEAP,
                                                               Properties.Resources.Product_Text_LLEAP,
                                                               GetFullMainInstallerPath("InstructorApplication/Updates/FullInstructorApplicationSetup.exe"),
                                                               new List<SpecificProductVersion>() {
                        new SpecificProductVersion(InstallationManager.InstallationEnum.Any, null, null, null, new List<SpecificRegistry> { new SpecificRegistry { Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Zalrevel Instructor Application", ValueName = "Publisher", Value = "", DefaultValue = "" } })
                    },
                                                               null,
                                                               PatchProductInfo.PatchEnum.DownloadToFile,
                                                               "Icon_InstructorApplication.png", null, GetFullMainInstallerVersionPath("InstructorApplication/Updates/VersionString_IA.txt")));

                // Patient Monitor
                Definitions.Add(new ProductInstallerDefinition(Properties.Resources.Product_Title_PM,
                                                               Properties.Resources.Product_Text_PM,
                                                               GetFullMainInstallerPath("Patient Monitor/Updates/FullUnifiedPatientMonitorSetup.exe"),
                                                               new List<SpecificProductVersion>() {
                        new SpecificProductVersion(InstallationManager.InstallationEnum.Any, null, null, null, new List<SpecificRegistry> { new SpecificRegistry { Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Zalrevel Patient Monitor Application", ValueName = "Publisher", Value = "", DefaultValue = "" } })
                    },
                                                               null,
                                                               PatchProductInfo.PatchEnum.DownloadToFile,

                                                               "Icon_PatientMonitor.png", null, GetFullMainInstallerVersionPath("Patient Monitor/Updates/UnifiedVersionString_PM.txt")));




                // SonoSim
                Definitions.Add(new ProductInstallerDefinition(Properties.Resources.Product_Title_SonoSim,
                                                               Properties.Resources.Product_Text_SonoSim,
                                                               GetFullMainInstallerPath("SonoSim/Updates/SonoSimSetup.exe"),
                                                               new List<SpecificProductVersion>() {
                        new SpecificProductVersion(InstallationManager.InstallationEnum.Any, null, null, null, new List<SpecificRegistry> { new SpecificRegistry { Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\SonoSim", ValueName = "ApplicationRoot", Value = "", DefaultValue = "" } })
                    },
                                                               null,
                                                               PatchProductInfo.PatchEnum.DownloadToFile,

                                                               "Icon_SonoSim.png", null, GetFullMainInstallerVersionPath("SonoSim/Updates/SonoSimSetup_version.txt")));


                // RQI
                Definitions.Add(new ProductInstallerDefinition(Properties.Resources.Product_Title_RQI,
                                                               Properties.Resources.Product_Text_RQI,
                                                               GetFullMainInstallerPath("RQI/Updates/RQISetup.exe"),
                                                               new List<SpecificProductVersion>() {
                        new SpecificProductVersion(InstallationManager.InstallationEnum.Any, null, null, null, new List<SpecificRegistry> { new SpecificRegistry { Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ACLS 2010 RQI Skills Test Scorm", ValueName = "Publisher", Value = "", DefaultValue = "" } })
                    },
                                                               null,
                                                               PatchProductInfo.PatchEnum.DownloadToFile,

                                                               "Icon_RQI.png", null, GetFullMainInstallerVersionPath("RQI/Updates/RQISetup_version.txt")));

                // Session Viewer
                Definitions.Add(new ProductInstallerDefinition(Properties.Resources.Product_Title_SessionViewer,
                                                               Properties.Resources.Product_Text_SessionViewer,
                                                               GetFullMainInstallerPath("SessionViewer/Updates/FullSessionViewerSetup.exe"),
                                                               new List<SpecificProductVersion>() {
                        new SpecificProductVersion(InstallationManager.InstallationEnum.Any, null, null, null, new List<SpecificRegistry> { new SpecificRegistry { Key = "HKEY_LOCAL_MACHINE\\SOFTWARE\\SimVentures\\SimViewer", ValueName = "InstallPath", Value = "", DefaultValue = "" } })
                    },
                                                               null,
                                                               PatchProductInfo.PatchEnum.DownloadToFile,
                                                               "Icon_SimViewer.png", null, GetFullMainInstallerVersionPath("SessionViewer/Updates/SessionViewer_LLEAP_version.txt")));

                // local from updates (prior v8)
                try
                {
                    // Adds update patches with PatchID -1 that pass IsValid(false, false),
                    // skipping any whose download URL or name already matches a definition; a
                    // failure ends this step but not the scan.
                    foreach (var update in AutoUpdateManager.Get().PatchContainer.Updates.Patches)
                    {
                        if (update.PatchID == -1 && update.IsValid(false, false))
                        {
                            bool alreadyFound = false;

                            foreach (var def in Definitions)
                            {
                                if (def.DownloadURL.Equals(update.DownloadURL) || def.PatchName.Equals(update.PatchName))
                                {
                                    alreadyFound = true;
                                    break;
                                }
                            }

                            if (!alreadyFound)
                                Definitions.Add(new ProductInstallerDefinition(update));
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception");
                }

                // local
                if (tryMergeWithLocalData)
                {
                    // One serializer is reused for every file. Only the immediate subfolders of
                    // each search root are read, and only the *.xml files directly inside them;
                    // DTD processing is prohibited and no resolver is set, so a document cannot
                    // pull in external entities.
                    var xmlSerializer = new XmlSerializer(typeof(ProductInstallerDefinitionCollection));
                    foreach (var folder in toSearchIn)
                    {
                        if (Directory.Exists(folder))
                        {
                            var directories = Directory.GetDirectories(folder);

                            foreach (var dir in directories)
                            {
                                var files = Directory.GetFiles(dir, "*.xml");

                                foreach (var filePath in files)
                                {
                                    if (File.Exists(filePath))
                                    {
                                        try
                                        {
                                            ProductInstallerDefinitionCollection products;
                                            using (var reader = XmlReader.Create(filePath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                                                products = xmlSerializer.Deserialize(reader) as ProductInstallerDefinitionCollection;
                                            if (products.Definitions != null)
                                            {
                                                foreach (var localDefinition in products.Definitions)
                                                {
                                                    // Entries without their own folder path are tied to
                                                    // the subfolder they were found in.
                                                    if (localDefinition.InstallationProcedure != null && localDefinition.InstallationProcedure.FolderPath == null)
                                                        localDefinition.InstallationProcedure.FolderPath = dir;

                                                    bool alreadyFound = false;
                                                    foreach (var definition in Definitions)
                                                    {
                                                        // Matching is by download URL (when the existing
                                                        // definition has one) or by PatchName; the first
                                                        // match absorbs the local entry through Merge and
                                                        // the search stops there.
                                                        if (definition.DownloadURL != null && definition.DownloadURL.Equals(localDefinition.DownloadURL) ||
                                                            (definition.PatchName.Equals(localDefinition.PatchName)))
                                                        {
                                                            // version exists online, add local version also
                                                            alreadyFound = true;
                                                            definition.Merge(dir, localDefinition);
                                                            break;
                                                        }
                                                    }

                                                    // An unmatched local entry gets the subfolder as its
                                                    // folder path even if its XML set one, and is
                                                    // inserted at the front, so local-only products come
                                                    // before the built-in ones, with entries from later
                                                    // files ahead of earlier ones.
                                                    if (!alreadyFound)
                                                    {
                                                        if (localDefinition.InstallationProcedure != null)
                                                            localDefinition.InstallationProcedure.FolderPath = dir;

                                                        Definitions.Insert(0, localDefinition);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // A file that fails to load is logged and skipped; the
                                            // remaining files still load.
                                            Log.Info("Exception in \"" + filePath + "\" while adding local products: " + ex.ToString());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                Products = new List<ProductInstaller_ViewModel>();


                // A definition whose procedure has no icon takes its own IconName, and one naming
                // another product in InstallationProcedureReference shares that product's
                // procedure object (first PatchName match); with no match, its own procedure
                // stays.
                foreach (var def in Definitions)
                {
                    if (def.InstallationProcedure != null && def.InstallationProcedure.Icon == null)
                        def.InstallationProcedure.Icon = def.IconName;

                    if (def.InstallationProcedureReference != null)
                    {
                        foreach (var localDef in Definitions)
                        {
                            if (localDef.PatchName.Equals(def.InstallationProcedureReference))
                            {
                                def.InstallationProcedure = localDef.InstallationProcedure;
                                break;
                            }
                        }
                    }

                    // Creating the view model evaluates VisibleCondition, which can run a script
                    // synchronously while the lock is held.
                    var product = new ProductInstaller_ViewModel(def);

                    Products.Add(product);
                }

                // Filled by pool threads with one entry per product name; its count tells the wait
                // loop below when the fetches are done.
                var webVersions = new Dictionary<string, string>();

                // get web versions
                foreach (var product in Products)
                {
                    // Each product's version text is fetched on the thread pool; DownloadString
                    // returns an empty string for a missing URL or any failure, which passes
                    // through the trimming unchanged and leaves WebVersion empty.
                    ThreadPool.QueueUserWorkItem(x => {
                        var urlContents = DownloadString(product.Definition.VersionURL);

                        // Text after ';' carries options; when it holds size=, everything after it
                        // is parsed as a byte count, so size= has to be the last item. Example:
                        // '8.1.0_12;size=1048576' sets Size from 1048576 and leaves '8.1.0_12'
                        // after the cut below.
                        if (urlContents.Contains(";"))
                        {
                            try
                            {
                                if (urlContents.Contains("size="))
                                {
                                    product.Size = AutoUpdateManager.Get().GetSizeString(long.Parse(urlContents.Substring(urlContents.IndexOf("size=") + "size=".Length)));
                                }
                            }
                            catch (Exception e)
                            {
                                Log.Error(e, "Exception");
                            }

                            urlContents = urlContents.Substring(0, urlContents.IndexOf(";"));
                        }

                        // The version is then cut at the first '_' and, if a '-' remains, only the
                        // part after the first '-' is kept. Example: 'Setup-8.1.0_12' becomes
                        // 'Setup-8.1.0' and then '8.1.0'.
                        if (urlContents.Contains("_"))
                        {
                            urlContents = urlContents.Substring(0, urlContents.IndexOf("_"));
                        }

                        if (urlContents.Contains("-"))
                        {
                            urlContents = urlContents.Substring(urlContents.IndexOf("-") + 1);
                        }

                        // All workers share the dictionary, so writes go through its lock; setting
                        // WebVersion also writes Definition.Version.
                        lock (webVersions)
                        {
                            webVersions[product.Name] = urlContents;
                            product.WebVersion = urlContents;
                        }
                    });
                }

                // Waits until every product has reported or about 5.1 seconds pass (51 sleeps of
                // 100 ms, since the break needs ct above 50); fetches still running after that can
                // still set WebVersion later.
                var ct = 0;
                while (webVersions.Keys.Count < Products.Count)
                {
                    Thread.Sleep(100);

                    ct++;

                    if (ct > 50)
                    {
                        break;
                    }
                }

                // get local versions
                foreach (var product in Products)
                {
                    try
                    {
                        // Only products with an installation procedure and folder path get a local
                        // version; LocalVersionFile is resolved relative to that folder.
                        if (product.Definition.InstallationProcedure != null && product.Definition.InstallationProcedure.FolderPath != null

                        )
                        {
                            var path = Path.Combine(product.Definition.InstallationProcedure.FolderPath, product.Definition.LocalVersionFile);

                            if (Directory.Exists(product.Definition.InstallationProcedure.FolderPath))
                            {
                                if (File.Exists(path))
                                {
                                    // .txt and .ver files hold the version as text; any other file
                                    // is read for its file version resource, and its length gives
                                    // Size when the web string had no size.
                                    if (path.EndsWith(".txt") || path.EndsWith(".ver"))
                                    {
                                        product.LocalVersion = File.ReadAllText(path);
                                    }
                                    else
                                    {
                                        var version = FileVersionInfo.GetVersionInfo(path);
                                        FileInfo fi = new FileInfo(path);

                                        product.LocalVersion = version.ProductVersion.ToString();

                                        if (product.Size == null)
                                            product.Size = AutoUpdateManager.Get().GetSizeString(fi.Length);
                                    }

                                    // Everything from the first space on is dropped, e.g. '8.1.0
                                    // beta' becomes '8.1.0', so SetAllowStatus can parse it as a
                                    // Version.
                                    if (product.LocalVersion.Contains(" "))
                                    {
                                        product.LocalVersion = product.LocalVersion.Substring(0, product.LocalVersion.IndexOf(" "));
                                    }
                                }
                                else
                                {
                                    // A missing file leaves LocalVersion null, which removes the
                                    // product in the next step.
                                    Log.Info("Unable to get local version info file: " + path);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one product is logged and leaves its LocalVersion as it
                        // was; the other products are still read.
                        Log.Info("Exception while getting local version: " + ex.ToString());
                    }
                }

                // Products without a local version are dropped; the rest get their allow flags,
                // and those SetAllowStatus does not allow to show are collected here to be moved
                // to the end.
                List<ProductInstaller_ViewModel> invisibles = new List<ProductInstaller_ViewModel>();

                // get visibility
                for (int i = 0; i < Products.Count; i++)
                {
                    var p = Products[i];

                    if (p.LocalVersion == null)
                    {
                        // Stepping i back after RemoveAt keeps the loop on the element that slid
                        // into index i.
                        Products.RemoveAt(i);
                        i--;
                    }
                    else
                    {
                        p.SetAllowStatus();

                        if (!p.AllowShow)
                        {
                            invisibles.Add(p);
                            Products.RemoveAt(i);
                            i--;
                        }
                    }
                }

                // Hidden products are appended after the visible ones, in their original order.
                foreach (var iv in invisibles)
                {
                    Products.Add(iv);
                }

                // Icon downloads run only for products that survived the local version check.
                foreach (var p in Products)
                {
                    p.Definition.TryDownloadIcon();
                }
            }

            // Raised after the lock is released, once both lists are complete.
            OnPropertyChanged(() => Definitions);
            OnPropertyChanged(() => Products);


        }

        /// <summary>
        /// Downloads a string from a url
        /// </summary>
        /// <param name="URL"></param>
        /// <returns></returns>
        private static string DownloadString(string URL)
        {
            // Returns the whole response as UTF-8 text, or an empty string for a null or empty URL
            // and for any failure, such as a timeout or an unreachable host.
            try
            {
                if (string.IsNullOrEmpty(URL))
                {
                    return "";
                }

                // An HTTP address without a query gets a random number from 0 to 65534 as its
                // query, e.g. .../VersionString_IA.txt?4821, so caches along the way are less
                // likely to return an old version text.
                if (URL.ToLower().StartsWith("http"))
                {

                    if (!URL.Contains("?"))
                    {
                        Random r = new Random();
                        URL = URL + "?" + r.Next(UInt16.MaxValue).ToString();
                    }
                }

                // Non-HTTP addresses such as local file paths also go through WebRequest; the 1000
                // ms timeout covers getting the response, and gzip or deflate bodies are
                // decompressed when the request is an HttpWebRequest.
                WebRequest WR = WebRequest.Create(Uri.EscapeUriString(URL));
                WR.Timeout = 1000;
                WR.Headers.Add("Accept-Encoding", "gzip, deflate");
                if (WR is HttpWebRequest httpWR)
                {
                    httpWR.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                }
                using WebResponse response = WR.GetResponse();

                if (URL.ToLower().StartsWith("http"))
                {
                    // For HTTP responses each stream read also times out after 1000 ms.
                    response.GetResponseStream().ReadTimeout = 1000;
                }
                // Reads chunks of up to 500000 bytes until Read returns 0; numBytesRead starts at
                // 1 only so that the loop runs at least once.
                int numBytesRead = 1;
                byte[] buffer = new byte[500000];
                string total = "";

                while (numBytesRead > 0)
                {
                    numBytesRead = response.GetResponseStream().Read(buffer, 0, 500000);

                    total += Encoding.UTF8.GetString(buffer, 0, numBytesRead);
                }

                response.Close();

                return total;
            }
            catch (Exception ex)
            {
                return "";
            }
        }


        /// <summary>
        /// Both helpers put subPath into the same fixed release address; one is used for setup
        /// files and the other for version text files.
        /// </summary>
        public string GetFullMainInstallerVersionPath(string subPath)
        {
            return string.Format("http://downloads.example/software/release/{0}", subPath);
        }

        public string GetFullMainInstallerPath(string subPath)
        {
            return string.Format("http://downloads.example/software/release/{0}", subPath);
        }
    }

    /// <summary>
    /// Root object of the local XML files; XmlElement("Product") makes each Product element
    /// directly under the root one definition, with no wrapper element around the list.
    /// </summary>
    [Serializable]
    public class ProductInstallerDefinitionCollection
    {
        [XmlElement("Product")]
        public List<ProductInstallerDefinition> Definitions { get; set; }

        public ProductInstallerDefinitionCollection()
        {

        }
    }


    /// <summary>
    /// Extends PatchProductInfo with what the product list needs: where to read the web and local
    /// versions, when to show the product, and startup settings and auto-launched tiles.
    /// </summary>
    [Serializable]
    public class ProductInstallerDefinition : PatchProductInfo
    {
        /// <summary>
        /// Address of the version text that UpdateAvailableUpdates fetches and trims into
        /// WebVersion.
        /// </summary>
        public string VersionURL { get; set; }



        /// <summary>
        /// Path relative to InstallationProcedure.FolderPath; .txt and .ver files are read as text,
        /// other files by their version resource.
        /// </summary>
        public string LocalVersionFile { get; set; }
        /// <summary>
        /// Null means visible; a Value of AlwaysHide or AlwaysHidden hides the product, otherwise
        /// Script and Value decide.
        /// </summary>
        public InstallationCondition VisibleCondition { get; set; }
        /// <summary>
        /// PatchName of another definition whose InstallationProcedure this one reuses.
        /// </summary>
        public string InstallationProcedureReference { get; set; }

        public LaunchPortal.Nodes.StartupSettings StartupSettings { get; set; }
        public List<string> AutoLaunchedTiles { get; set; }



        /// <summary>
        /// XmlSerializer uses this constructor, so a local XML entry without PostInstallAction
        /// keeps NONE, which Merge then copies onto the matching definition.
        /// </summary>
        public ProductInstallerDefinition()
        {
            VisibleCondition = null;
            PostInstallAction = PostInstallActionEnum.NONE;
        }

        /// <summary>
        /// Copies the patch fields one by one; VersionURL, LocalVersionFile and the other fields of
        /// this class stay null.
        /// </summary>
        public ProductInstallerDefinition(PatchProductInfo patch)
        {
            DownloadURL = patch.DownloadURL;
            HandledProducts = patch.HandledProducts;
            IconName = patch.IconName;
            PatchDescription = patch.PatchDescription;
            PatchID = patch.PatchID;
            PatchName = patch.PatchName;
            PostInstallText = patch.PostInstallText;
            PostInstallAction = patch.PostInstallAction;
            PostInstallScript = patch.PostInstallScript;
            PreDownloadText = patch.PreDownloadText;
            PreInstallText = patch.PreInstallText;
            RequiredProducts = patch.RequiredProducts;
            Version = patch.Version;

            VisibleCondition = null;
        }

        /// <summary>
        /// Used for the built-in products; they pass aVersion as null, so Version is later filled
        /// through the WebVersion setter.
        /// </summary>
        public ProductInstallerDefinition(string aName, string description,  string aURL, List<SpecificProductVersion> aRequiredProducts,
                                          List<SpecificProductVersion> aHandledProducts, PatchEnum aPatchID,
                                          string aIconName, string aVersion,
                                          string aVersionURL)
            : base(aName, aURL, aRequiredProducts, aHandledProducts, aPatchID, aIconName, aVersion)
        {
            VersionURL = aVersionURL;
            PatchDescription = description;

            VisibleCondition = null;
            PostInstallAction = PostInstallActionEnum.NONE;
        }

        /// <summary>
        /// Starts cmd and blocks until it exits, returning true only for exit code 0; for users
        /// outside the Administrators role the runas verb is set to request elevation.
        /// </summary>
        public static bool RunElevatedAndWait(string cmd)
        {
            ProcessStartInfo statusProcessStartInfo = new ProcessStartInfo(cmd);

            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                try
                {
                    statusProcessStartInfo.Verb = "runas";
                }
                catch (Exception e)
                {
                    Log.Error(e, "Exception");
                }
            }

            Process process = Process.Start(statusProcessStartInfo);
            process.WaitForExit();
            return process.ExitCode == 0;
        }

        public static bool RunAndWait(string toRun, string dir, out string ret)
        {
            try
            {
                // The sysnative alias lets a 32-bit process on 64-bit Windows start the 64-bit
                // cmd.exe; /C runs toRun and then exits, with dir as the working directory and no
                // visible window.
                var statusProcessStartInfo = new ProcessStartInfo(Environment.ExpandEnvironmentVariables("%windir%") + "\\sysnative\\cmd.exe");
                statusProcessStartInfo.Arguments = "/C " + toRun;
                statusProcessStartInfo.WorkingDirectory = dir;
                statusProcessStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // UseShellExecute has to be false for standard output to be redirected.
                statusProcessStartInfo.UseShellExecute = false;
                statusProcessStartInfo.CreateNoWindow = true;

                statusProcessStartInfo.RedirectStandardOutput = true;

                string line = "";

                string lastline = "";
                using Process process = Process.Start(statusProcessStartInfo);
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child. Lines starting LSH-log: go to the log, and the last non-empty line
                // becomes ret; e.g. output 'checking', 'Installed', '' gives ret 'Installed'.
                while (!process.StandardOutput.EndOfStream)
                {
                    line = process.StandardOutput.ReadLine();

                    if (line.StartsWith("LSH-log:"))
                    {
                        Log.Info(line);
                    }

                    if (!string.IsNullOrEmpty(line))
                        lastline = line;
                }
                process.WaitForExit();

                ret = lastline;
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // On any failure ret holds the exception text and the result is false.
                Log.Error(ex.ToString());
                ret = ex.ToString();
                return false;
            }
        }

        /// <summary>
        /// Overlays every non-null field of a local entry onto this definition; fields the local
        /// entry leaves null keep their current values.
        /// </summary>
        public void Merge(string subDir, ProductInstallerDefinition toMerge)
        {
            // The adopted procedure is the same object as the local entry's, and its folder path
            // is set to the subfolder the XML came from.
            if (toMerge.InstallationProcedure != null)
            {
                InstallationProcedure = toMerge.InstallationProcedure;
                InstallationProcedure.FolderPath = subDir;
            }

            if (toMerge.InstallationProcedureReference != null)
                InstallationProcedureReference = toMerge.InstallationProcedureReference;

            if (toMerge.StartupSettings != null)
                StartupSettings = toMerge.StartupSettings;

            if (toMerge.AutoLaunchedTiles != null)
                AutoLaunchedTiles = toMerge.AutoLaunchedTiles;

            if (toMerge.LocalVersionFile != null)
                LocalVersionFile = toMerge.LocalVersionFile;

            if (toMerge.VisibleCondition != null)
                VisibleCondition = toMerge.VisibleCondition;

            if (toMerge.PatchDescription != null)
                PatchDescription = toMerge.PatchDescription;

            if (toMerge.PreInstallText != null)
                PreInstallText = toMerge.PreInstallText;

            if (toMerge.PreDownloadText != null)
                PreDownloadText = toMerge.PreDownloadText;

            if (toMerge.PostInstallText != null)
                PostInstallText = toMerge.PostInstallText;

            if (toMerge.PostInstallScript != null)
                PostInstallScript = toMerge.PostInstallScript;

            // PostInstallAction is a value that cannot be null, so it is always taken from the
            // local entry, NONE included.
            PostInstallAction = toMerge.PostInstallAction;

            if (toMerge.VersionURL != null)
                VersionURL = toMerge.VersionURL;
        }
    }

    /// <summary>
    /// Bindable wrapper around one definition: visibility is decided once in the constructor, allow
    /// flags by SetAllowStatus, and the download and install commands call whatever delegates the
    /// owner assigns.
    /// </summary>
    public class ProductInstaller_ViewModel : ViewModelBase
    {
        public delegate AutoUpdate_ViewModel AddDownloadActionDelegate(ProductInstaller_ViewModel product);

        private bool _allowDownload;
        private bool _allowInstall;
        private bool _allowShow;

        /// <summary>
        /// Called by ClickDownloadCommand; while it is unset, the command does nothing.
        /// </summary>
        public AddDownloadActionDelegate AddDownloadAction;
        public Action<ProductInstaller_ViewModel> InstallAction;
        public Action<ProductInstaller_ViewModel> AbortDownloadAction;
        public int LastInstallationResult;
        private bool _isSelectedForInstall;
        private bool _isHidden;


        public ProductInstaller_ViewModel()
        {
            IsSelectedForInstall = false;
        }

        /// <summary>
        /// Decides IsHidden first, then builds the two commands.
        /// </summary>
        public ProductInstaller_ViewModel(ProductInstallerDefinition aDefinition)
            : this()
        {
            Definition = aDefinition;

            IsHidden = false;

            bool alwaysHide = false;

            // AlwaysHide or AlwaysHidden hides the product without running any script.
            if (Definition.VisibleCondition != null)
            {
                if (Definition.VisibleCondition.Value == "AlwaysHide" || Definition.VisibleCondition.Value == "AlwaysHidden")
                {
                    Log.Info("Checking visibility for " + Definition.PatchName + ", AlwaysHide");

                    IsHidden = true;
                    alwaysHide = true;
                }
            }

            if (!alwaysHide)
            {
                try
                {
                    // With a condition, the product starts hidden and becomes visible only if the
                    // script succeeds and Value contains its last output line as a substring, e.g.
                    // Value 'Installed;Licensed' with output 'Licensed'. Output with no non-empty
                    // line gives an empty statusLine, which every Value contains. A condition
                    // without a Script keeps the product hidden.
                    if (Definition.VisibleCondition != null)
                    {
                        Log.Info("Checking visibility for " + Definition.PatchName + ", accepting values: " + Definition.VisibleCondition.Value);

                        IsHidden = true;

                        string toRun = Definition.VisibleCondition.Script;
                        if (toRun != null)
                        {
                            try
                            {
                                string statusLine;
                                // The script runs in the procedure's folder and blocks this
                                // constructor until it exits.
                                var result = ProductInstallerDefinition.RunAndWait(toRun, Definition.InstallationProcedure.FolderPath, out statusLine);

                                Log.Info("Visibility checked (" + (result ? "OK" : "Fail") + "): " + statusLine);
                                if (result && Definition.VisibleCondition.Value.Contains(statusLine))
                                {
                                    IsHidden = false;
                                }
                            }
                            catch
                            {
                                // RunAndWait catches its own failures, so this only sees errors
                                // around the call, such as a null InstallationProcedure or Value;
                                // the product then stays hidden.
                                MessageBox.Show("Unable to execute the visibility script: " + toRun);
                            }
                        }
                    }
                    else
                    {
                        Log.Info("Checking visibility for " + Definition.PatchName + ", No visible condition, is visible");
                        IsHidden = false;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }

            // create the download command
            ClickDownloadCommand = new Command(
                () => true,
                (o) =>
                {
                    // Both commands can always execute; they only forward to the assigned
                    // delegates, and the view model returned by AddDownloadAction is not used
                    // here.
                    if (AddDownloadAction != null)
                    {
                        AddDownloadAction(this);
                    }
                }
                );

            ClickInstallCommand = new Command(() => true,
                (o) =>
                {
                    if (InstallAction != null)
                        InstallAction(this);
                });
        }

        public ProductInstallerDefinition Definition { get; set; }

        #region Properties
        public String Name
        {
            get { return Definition.PatchName; }
        }

        public String Description
        {
            get { return Definition.PatchDescription; }
        }

        /// <summary>
        /// Set from the web size= entry or from the local file length; changes raise no property
        /// notification.
        /// </summary>
        public string Size
        {
            get;
            set;
        }

        public String IconName
        {
            get { return Definition.IconName; }
        }

        public String PreDownloadText
        {
            get { return Definition.PreDownloadText; }
        }

        public String PreInstallText
        {
            get { return Definition.PreInstallText; }
        }

        public String PostInstallText
        {
            get { return Definition.PostInstallText; }
        }

        public PostInstallActionEnum PostInstallAction
        {
            get { return Definition.PostInstallAction; }
        }

        public String PostInstallScript
        {
            get { return Definition.PostInstallScript; }
        }

        /// <summary>
        /// Null until a local version file is read; products still null after the scan are removed
        /// from Products.
        /// </summary>
        public String LocalVersion { get; set; }

        /// <summary>
        /// Backed by Definition.Version, so setting it also changes the definition.
        /// </summary>
        public String WebVersion
        {
            get { return Definition.Version; }
            set { Definition.Version = value; }
        }

        public Boolean AllowDownload
        {
            get { return _allowDownload; }
            set
            {
                _allowDownload = value;
                OnPropertyChanged(() => AllowDownload);
            }
        }

        public Boolean AllowInstall
        {
            get { return _allowInstall; }
            set
            {
                _allowInstall = value;
                OnPropertyChanged(() => AllowInstall);
                // Also raises DontAllowInstall, whose value is the inverse and has no field of its
                // own.
                OnPropertyChanged(() => DontAllowInstall);
            }
        }

        public Boolean DontAllowInstall
        {
            get { return !AllowInstall; }
        }

        public Boolean AllowShow
        {
            get { return _allowShow; }
            set
            {
                _allowShow = value;
                OnPropertyChanged(() => AllowShow);
                // Also raises DontAllowShow for the same reason.
                OnPropertyChanged(() => DontAllowShow);
            }
        }

        public Boolean DontAllowShow
        {
            get { return !AllowShow; }
        }

        public String StatusMessage
        {
            get { return _statusMessage; }
            set
            {
                _statusMessage = value;
                OnPropertyChanged(() => StatusMessage);
            }
        }

        private String _statusMessage = "";
        public ICommand ClickDownloadCommand { get; set; }
        public ICommand ClickInstallCommand { get; set; }

        public Boolean IsSelectedForInstall
        {
            get { return _isSelectedForInstall; }
            set
            {
                _isSelectedForInstall = value;
                OnPropertyChanged(() => IsSelectedForInstall);
            }
        }

        public bool IsHidden
        {
            get { return _isHidden; }
            set
            {
                _isHidden = value;
                OnPropertyChanged(() => IsHidden);
            }
        }
        #endregion

        /// <summary>
        /// Runs after both versions are known. Example: WebVersion '8.1.0' and LocalVersion '8.0.2'
        /// allow show, install and download; equal versions allow install only; a version such as
        /// '8', which Version cannot parse, throws, is logged, and leaves AllowDownload false.
        /// </summary>
        public void SetAllowStatus()
        {
            try
            {
                // The install and download flags are cleared first, so a failure further down
                // leaves them false rather than holding older values.
                AllowInstall = false;
                AllowDownload = false;
                // A definition failing IsValid(false, false) is treated as already installed and
                // gets that status message.
                AllowShow = Definition.IsValid(false, false);
                if (!AllowShow)
                {
                    StatusMessage = Properties.Resources.Status_AlreadyInstalled;
                }
                else
                {
                    StatusMessage = "";
                }

                if (LocalVersion != null && AllowShow)
                {
                    AllowInstall = true;
                }

                if (!string.IsNullOrEmpty(WebVersion) && AllowShow)
                {
                    if (string.IsNullOrEmpty(LocalVersion) || new Version(WebVersion) > new Version(LocalVersion))
                    {
                        AllowDownload = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        #region Icon
        /// <summary>
        /// Reads Image, so checking it loads the picture.
        /// </summary>
        public Boolean HasImage
        {
            get { return Image != null; }
        }

        /// <summary>
        /// Looks for the icon in this order: IconName as a path, then under Constants.TmpPath, then
        /// under the procedure folder; if none exists, IconName is still passed to
        /// BitmapConversion.GetImage. Nothing is cached, so each read searches again.
        /// </summary>
        public virtual ImageSource Image
        {
            get
            {
                if (IconName == null)
                    return null;

                var path = IconName;
                if (File.Exists(path))
                {
                    return BitmapConversion.GetImage(path);
                }

                path = Path.Combine(Constants.TmpPath, IconName);
                if (File.Exists(path))
                {
                    return BitmapConversion.GetImage(path);
                }

                if (Definition != null && Definition.InstallationProcedure != null)
                {
                    path = Path.Combine(Definition.InstallationProcedure.FolderPath, IconName);
                    if (File.Exists(path))
                    {
                        return BitmapConversion.GetImage(path);
                    }
                }

                return BitmapConversion.GetImage(IconName);
            }
        }
        #endregion

    }
}
