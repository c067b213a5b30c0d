// Stand-in for the maker's UnifiedTools library (outside code that can't be had), written from the
// program's calls: the installed products read from the registry (HKLM\SOFTWARE\Zalrevel Medical\
// <product>, values InstallPath, Version, ProductName, MainExecutable, DistributionVersion,
// SubInstallers, Beta), the data folder locations kept in an XML settings file, the copy of default
// resources into those folders, the update patch list (XML as XmlSerializer writes it) and the
// update address helper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;
using UnifiedTools_CS;

namespace UnifiedTools
{
    /// <summary>
    /// Gives the installation information of each product. Products are read from the registry on
    /// first use and read again after Initialize().
    /// </summary>
    public class InstallationManager
    {
        public enum InstallationEnum
        {
            Any,
            ID_BEAT_PortalLaunch,
            InstructorApplication,
            LaunchPortal,
            LNH,
            LNL,
            ManikinUpdate,
            NET4Installer,
            PatientMonitor,
            ProductRegistration,
            SapsApplication,
            ScenarioRepositoryDirector,
            SFNW,
            SimDesigner,
            SimManager,
            SimPadLinkboxVp,
            SimViewer,
            Simulate,
            SimulationHome,
            SonoSim,
            UIA,
            UnifiedTools,
            VISUALStudio,
            VISUALStudio17
        }

        // Registry key names that differ from the enum name.
        private static readonly Dictionary<InstallationEnum, string> RegistryNames = new Dictionary<InstallationEnum, string>
        {
            { InstallationEnum.LaunchPortal, "Zalrevel Simulation Home" }
        };

        private static readonly object InstanceLock = new object();
        private static InstallationManager _instance;

        private readonly Dictionary<InstallationEnum, InstallationProductInfo> _installations = new Dictionary<InstallationEnum, InstallationProductInfo>();

        public static InstallationManager Instance
        {
            get
            {
                lock (InstanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new InstallationManager();
                    }
                    return _instance;
                }
            }
        }

        /// <summary>
        /// The products checked for updates; those not installed are skipped by the caller.
        /// </summary>
        public List<InstallationEnum> AutoUpdateProducts { get; } =
            Enum.GetValues(typeof(InstallationEnum)).Cast<InstallationEnum>().Where(e => e != InstallationEnum.Any).ToList();

        /// <summary>
        /// Drops what was read, so each product is read from the registry again.
        /// </summary>
        public void Initialize()
        {
            lock (_installations)
            {
                _installations.Clear();
            }
        }

        public InstallationProductInfo GetInstallation(InstallationEnum product)
        {
            lock (_installations)
            {
                if (!_installations.TryGetValue(product, out var info))
                {
                    string keyName = RegistryNames.TryGetValue(product, out var name) ? name : product.ToString();
                    info = product == InstallationEnum.SonoSim
                        ? new SonoSimInstallationProductInfo(keyName)
                        : new InstallationProductInfo(keyName);
                    _installations[product] = info;
                }
                return info;
            }
        }

        /// <summary>
        /// By the enum member's name; an unknown name gives a product that is not installed.
        /// </summary>
        public InstallationProductInfo GetInstallation(string product)
        {
            if (Enum.TryParse(product, out InstallationEnum value))
            {
                return GetInstallation(value);
            }
            return new InstallationProductInfo(product ?? "");
        }

        /// <summary>
        /// The beta location the product's registry entry "Beta" names, or null when it has none.
        /// </summary>
        public string GetBetaOrNull(InstallationEnum product)
        {
            string beta = GetInstallation(product).GetProductRegistryEntry("Beta");
            return string.IsNullOrEmpty(beta) ? null : beta;
        }

        /// <summary>
        /// Reads the patch list: the XML that XmlSerializer writes for PatchProductContainer.
        /// </summary>
        public PatchProductContainer LoadPatchesFromString(string data)
        {
            var serializer = new XmlSerializer(typeof(PatchProductContainer));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(data), settings))
            {
                var container = (PatchProductContainer)serializer.Deserialize(reader);
                if (container.Patches == null)
                {
                    container.Patches = new List<PatchProductInfo>();
                }
                return container;
            }
        }
    }

    /// <summary>
    /// One product as the registry describes it, under HKLM\SOFTWARE\Zalrevel Medical\&lt;key&gt;.
    /// </summary>
    public class InstallationProductInfo
    {
        private const string RegistryRoot = @"SOFTWARE\Zalrevel Medical";

        private readonly string _keyName;

        public static Action<string> StaticLogCallback;

        internal InstallationProductInfo(string keyName)
        {
            _keyName = keyName;
            InstallPath = GetProductRegistryEntry("InstallPath");
            Version = GetProductRegistryEntry("Version");
            ProductName = GetProductRegistryEntry("ProductName") ?? keyName;
            MainExecutableRelativeInstallPath = GetProductRegistryEntry("MainExecutable");
            DistributionVersion = GetProductRegistryEntry("DistributionVersion");
            SubInstallers = new List<InstallationManager.InstallationEnum>();
            foreach (string name in (GetProductRegistryEntry("SubInstallers") ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (Enum.TryParse(name.Trim(), out InstallationManager.InstallationEnum sub))
                {
                    SubInstallers.Add(sub);
                }
            }
            Installed = !string.IsNullOrEmpty(InstallPath) && Directory.Exists(InstallPath);
        }

        public bool Installed { get; }

        public string InstallPath { get; }

        public string Version { get; }

        public string ProductName { get; }

        public string DistributionVersion { get; }

        /// <summary>
        /// The main program, relative to InstallPath.
        /// </summary>
        public string MainExecutableRelativeInstallPath { get; }

        /// <summary>
        /// The main program's full path, or null when the product names none.
        /// </summary>
        public string MainExecutable
        {
            get
            {
                if (string.IsNullOrEmpty(InstallPath) || string.IsNullOrEmpty(MainExecutableRelativeInstallPath))
                {
                    return null;
                }
                return Path.Combine(InstallPath, MainExecutableRelativeInstallPath);
            }
        }

        /// <summary>
        /// The products that this product's installer also installs.
        /// </summary>
        public List<InstallationManager.InstallationEnum> SubInstallers { get; }

        public string GetProductRegistryEntry(string name)
        {
            return GetProductRegistryEntry("", name);
        }

        /// <summary>
        /// A value of the product's key or of one of its subkeys; null when it is missing. A
        /// multi-string value comes back joined with ';'.
        /// </summary>
        public string GetProductRegistryEntry(string subKey, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath(subKey), false))
                {
                    object value = key?.GetValue(name);
                    if (value is string[] values)
                    {
                        return string.Join(";", values);
                    }
                    return value?.ToString();
                }
            }
            catch (Exception e)
            {
                Log("Reading " + KeyPath(subKey) + "\\" + name + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The names of a subkey's subkeys, or null when the subkey does not exist.
        /// </summary>
        public string[] GetProductRegistrySubKeys(string subKey)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath(subKey), false))
                {
                    return key?.GetSubKeyNames();
                }
            }
            catch (Exception e)
            {
                Log("Reading " + KeyPath(subKey) + " failed: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes a string value; the key is created only when createKey is set.
        /// </summary>
        public void SetProductRegistryEntry(string subKey, string name, string value, bool createKey = false)
        {
            try
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(KeyPath(subKey), true);
                if (key == null && createKey)
                {
                    key = Registry.LocalMachine.CreateSubKey(KeyPath(subKey));
                }
                if (key == null)
                {
                    Log("Registry key " + KeyPath(subKey) + " does not exist");
                    return;
                }
                using (key)
                {
                    key.SetValue(name, value ?? "");
                }
            }
            catch (Exception e)
            {
                Log("Writing " + KeyPath(subKey) + "\\" + name + " failed: " + e.Message);
            }
        }

        /// <summary>
        /// Whether an update is downloaded first and installed afterwards.
        /// </summary>
        public virtual bool IsDownloadSeparate()
        {
            return true;
        }

        /// <summary>
        /// Installs a downloaded file through an install step of the product's own. The products
        /// here have none, so this returns false and the caller runs the installer itself, reading
        /// its exit code (0 done, 3010 done with a restart, anything else failed).
        /// </summary>
        public virtual bool InstallDownloadedFile(string file, ref bool success, ref string errorText)
        {
            return false;
        }

        private string KeyPath(string subKey)
        {
            string path = RegistryRoot + "\\" + _keyName;
            if (!string.IsNullOrEmpty(subKey))
            {
                path += "\\" + subKey.Replace('/', '\\');
            }
            return path;
        }

        protected static void Log(string message)
        {
            StaticLogCallback?.Invoke(message);
        }
    }

    public class SonoSimInstallationProductInfo : InstallationProductInfo
    {
        internal SonoSimInstallationProductInfo(string keyName)
            : base(keyName)
        {
        }

        /// <summary>
        /// A link that starts the SonoSim program with the given arguments: its command line, the
        /// program quoted, which the main window's links start as a command line.
        /// </summary>
        public string GetToolString(string arguments)
        {
            return "\"" + MainExecutable + "\" " + arguments;
        }

        /// <summary>
        /// The address of the case legends document, from the product's registry value "CaseLegendsURL".
        /// </summary>
        public string GetCaseLegendsURL()
        {
            return GetProductRegistryEntry("CaseLegendsURL");
        }
    }

    public class QuariTixInstallationProductInfo : InstallationProductInfo
    {
        internal QuariTixInstallationProductInfo(string keyName)
            : base(keyName)
        {
        }

        /// <summary>
        /// The update's size in bytes from the product's registry value "UpdateSize", 0 if unknown.
        /// </summary>
        public long GetUpdateSize()
        {
            return long.TryParse(GetProductRegistryEntry("UpdateSize"), out long size) ? size : 0;
        }
    }

    public enum FileLocationEnum
    {
        SimDesignerSys,
        UserXMLAssets,
        Source,
        SimSettingsPath,
        MonitorLayoutFile,
        AppData,
        LSHFileStorage
    }

    public class SettingsFileLocation
    {
        public FileLocationEnum FileLocation { get; set; }

        /// <summary>
        /// As stored: may hold %VARIABLES%, and a relative path is relative to SimDesignerSys.
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// The data folders. They are kept in an XML settings file whose place is remembered in
    /// HKCU\SOFTWARE\Zalrevel Medical\FileLocations. A folder's "category" is the subfolder named
    /// after the culture given to the constructor; GetPath uses it when it exists.
    /// </summary>
    public class FileLocationManager
    {
        private const string PointerKey = @"SOFTWARE\Zalrevel Medical\FileLocations";
        private const string DefaultSettingsFile = "FileLocations.xml";

        private static readonly string[] ContractedVariables = { "LOCALAPPDATA", "APPDATA", "USERPROFILE", "PUBLIC", "ProgramData", "ProgramFiles(x86)", "ProgramFiles" };

        private readonly string _sysPath;
        private readonly string _category;

        public FileLocationManager(bool load, string sysPath, string category)
        {
            _sysPath = sysPath;
            _category = category;
            if (load)
            {
                Load();
            }
            else
            {
                SetBasePathDefault();
                SetDependentPathDefaults();
            }
        }

        /// <summary>
        /// Each folder being checked or created.
        /// </summary>
        public event Action<string> WorkingPathEvent;

        public List<SettingsFileLocation> FileLocations { get; } = new List<SettingsFileLocation>();

        /// <summary>
        /// Whether CreateDirectories puts a desktop shortcut to the UserXMLAssets folder when none is there.
        /// </summary>
        public bool CreateShortcutsIfMissing { get; set; }

        /// <summary>
        /// The settings file. Setting null goes back to the default, FileLocations.xml in the
        /// folder given to the constructor.
        /// </summary>
        public string SettingsLocation
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PointerKey, false))
                {
                    string location = key?.GetValue("SettingsLocation") as string;
                    return string.IsNullOrEmpty(location) ? Path.Combine(_sysPath, DefaultSettingsFile) : location;
                }
            }
            set
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PointerKey))
                {
                    if (string.IsNullOrEmpty(value))
                    {
                        key.DeleteValue("SettingsLocation", false);
                    }
                    else
                    {
                        key.SetValue("SettingsLocation", value);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the given file the settings file and writes the current folders into it.
        /// </summary>
        public void CreateSettingsLocation(string path)
        {
            SettingsLocation = path;
            Save();
        }

        /// <summary>
        /// Reads the settings file; folders it does not name, or an unreadable file, keep the defaults.
        /// </summary>
        public void Load()
        {
            SetBasePathDefault();
            SetDependentPathDefaults();
            CreateShortcutsIfMissing = false;

            string file = SettingsLocation;
            if (!File.Exists(file))
            {
                return;
            }
            try
            {
                XElement root = XDocument.Load(file).Root;
                CreateShortcutsIfMissing = (bool?)root.Attribute("CreateShortcutsIfMissing") ?? false;
                foreach (XElement element in root.Elements("FileLocation"))
                {
                    if (Enum.TryParse((string)element.Attribute("Location"), out FileLocationEnum location) && element.Attribute("Path") != null)
                    {
                        SetPath(location, (string)element.Attribute("Path"));
                    }
                }
            }
            catch (Exception e)
            {
                InstallationProductInfo.StaticLogCallback?.Invoke("Reading " + file + " failed: " + e.Message);
            }
        }

        public void Reload()
        {
            Load();
        }

        public void Save()
        {
            string file = SettingsLocation;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var root = new XElement("FileLocations", new XAttribute("CreateShortcutsIfMissing", CreateShortcutsIfMissing));
            foreach (SettingsFileLocation location in FileLocations)
            {
                root.Add(new XElement("FileLocation",
                    new XAttribute("Location", location.FileLocation),
                    new XAttribute("Path", location.Path ?? "")));
            }
            new XDocument(root).Save(file);
        }

        public void SetBasePathDefault()
        {
            SetPath(FileLocationEnum.SimDesignerSys, ContractPath(_sysPath));
            SetPath(FileLocationEnum.UserXMLAssets, ContractPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Zalrevel Medical", "Simulation Files")));
        }

        public void SetDependentPathDefaults()
        {
            SetPath(FileLocationEnum.Source, "Source");
            SetPath(FileLocationEnum.SimSettingsPath, "SimSettings");
            SetPath(FileLocationEnum.MonitorLayoutFile, "MonitorLayouts");
            SetPath(FileLocationEnum.AppData, "AppData");
            SetPath(FileLocationEnum.LSHFileStorage, "Zalrevel Simulation Home");
        }

        public string GetUnexpandedPath(FileLocationEnum location)
        {
            return FileLocations.First(l => l.FileLocation == location).Path;
        }

        /// <summary>
        /// Expands %VARIABLES% and makes a relative path full under SimDesignerSys.
        /// </summary>
        public string ExpandPath(string path, bool create = false)
        {
            string expanded = Environment.ExpandEnvironmentVariables(path ?? "");
            if (!Path.IsPathRooted(expanded))
            {
                string sys = Environment.ExpandEnvironmentVariables(GetUnexpandedPath(FileLocationEnum.SimDesignerSys) ?? "");
                expanded = Path.Combine(Path.IsPathRooted(sys) ? sys : _sysPath, expanded);
            }
            if (create)
            {
                Directory.CreateDirectory(expanded);
            }
            return expanded;
        }

        /// <summary>
        /// Puts %VARIABLE% in place of the known folder that starts the path (the longest one).
        /// </summary>
        public string ContractPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            string best = null;
            string bestValue = "";
            foreach (string variable in ContractedVariables)
            {
                string value = Environment.GetEnvironmentVariable(variable)?.TrimEnd(Path.DirectorySeparatorChar);
                if (string.IsNullOrEmpty(value) || value.Length <= bestValue.Length)
                {
                    continue;
                }
                if (path.Equals(value, StringComparison.OrdinalIgnoreCase) ||
                    path.StartsWith(value + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    best = variable;
                    bestValue = value;
                }
            }
            return best == null ? path : "%" + best + "%" + path.Substring(bestValue.Length);
        }

        public string GetPathWithoutCategory(FileLocationEnum location, bool create = false, bool expand = true)
        {
            if (!expand)
            {
                return GetUnexpandedPath(location);
            }
            return ExpandPath(GetUnexpandedPath(location), create);
        }

        public string GetPath(FileLocationEnum location, bool create = false)
        {
            string path = GetPathWithoutCategory(location, create);
            if (!string.IsNullOrEmpty(_category))
            {
                string categoryPath = Path.Combine(path, _category);
                if (Directory.Exists(categoryPath))
                {
                    return categoryPath;
                }
            }
            return path;
        }

        /// <summary>
        /// The folders that do not exist.
        /// </summary>
        public List<string> VerifyPaths()
        {
            var missing = new List<string>();
            foreach (SettingsFileLocation location in FileLocations)
            {
                string path = ExpandPath(location.Path);
                WorkingPathEvent?.Invoke(path);
                if (!Directory.Exists(path))
                {
                    missing.Add(path);
                }
            }
            return missing;
        }

        /// <summary>
        /// Creates the missing folders and lists what bringing the default resources into them
        /// would do. The defaults of a folder are the files under Resources\&lt;FileLocationEnum&gt;
        /// beside the program: a missing file is added, an older differing one replaced, and a
        /// file "name.delete" there removes "name".
        /// </summary>
        public IEnumerable<CopyOperation> CreateDirectories()
        {
            var operations = new List<CopyOperation>();
            foreach (SettingsFileLocation location in FileLocations)
            {
                string target = ExpandPath(location.Path);
                WorkingPathEvent?.Invoke(target);
                Directory.CreateDirectory(target);

                string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", location.FileLocation.ToString());
                if (!Directory.Exists(source))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string destination = Path.Combine(target, file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar));
                    if (destination.EndsWith(".delete", StringComparison.OrdinalIgnoreCase))
                    {
                        destination = destination.Substring(0, destination.Length - ".delete".Length);
                        if (File.Exists(destination))
                        {
                            operations.Add(new CopyOperation { Operation = CopyOperation.OperationResult.Delete, Target = destination });
                        }
                    }
                    else if (!File.Exists(destination))
                    {
                        operations.Add(new CopyOperation { Operation = CopyOperation.OperationResult.Add, Source = file, Target = destination });
                    }
                    else if (File.GetLastWriteTimeUtc(file) > File.GetLastWriteTimeUtc(destination) &&
                             !Enumerable.SequenceEqual(File.ReadAllBytes(file), File.ReadAllBytes(destination)))
                    {
                        operations.Add(new CopyOperation { Operation = CopyOperation.OperationResult.Replace, Source = file, Target = destination });
                    }
                }
            }

            if (CreateShortcutsIfMissing && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    CreateDesktopShortcut(ExpandPath(GetUnexpandedPath(FileLocationEnum.UserXMLAssets)));
                }
                catch (Exception e)
                {
                    InstallationProductInfo.StaticLogCallback?.Invoke("Creating the desktop shortcut failed: " + e.Message);
                }
            }
            return operations;
        }

        private static void CreateDesktopShortcut(string target)
        {
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(target) + ".lnk");
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (File.Exists(link) || shellType == null)
            {
                return;
            }
            object shell = Activator.CreateInstance(shellType);
            object shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { link });
            shortcut.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { target });
            shortcut.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }

        private void SetPath(FileLocationEnum location, string path)
        {
            SettingsFileLocation existing = FileLocations.FirstOrDefault(l => l.FileLocation == location);
            if (existing == null)
            {
                FileLocations.Add(new SettingsFileLocation { FileLocation = location, Path = path });
            }
            else
            {
                existing.Path = path;
            }
        }
    }

    public class CopyOperation
    {
        public enum OperationResult
        {
            Add,
            Replace,
            Delete
        }

        public OperationResult Operation { get; set; }

        public string Source { get; set; }

        public string Target { get; set; }
    }

    public static class ResourceCopy
    {
        public static void ExecuteCopyOperations(IEnumerable<CopyOperation> operations)
        {
            foreach (CopyOperation operation in operations)
            {
                if (operation.Operation == CopyOperation.OperationResult.Delete)
                {
                    File.Delete(operation.Target);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.Target));
                    File.Copy(operation.Source, operation.Target, true);
                }
            }
        }
    }

    /// <summary>
    /// The patch list: the root element of the patch feed.
    /// </summary>
    public class PatchProductContainer
    {
        public PatchProductContainer()
        {
            Patches = new List<PatchProductInfo>();
        }

        public List<PatchProductInfo> Patches { get; set; }
    }

    /// <summary>
    /// One patch or product installer of the patch feed.
    /// </summary>
    public class PatchProductInfo
    {
        public enum PatchEnum
        {
            DownloadToFile
        }

        public PatchProductInfo()
        {
        }

        public PatchProductInfo(string name, string url, List<SpecificProductVersion> requiredProducts,
                                List<SpecificProductVersion> handledProducts, PatchEnum patchId, string iconName, string version)
        {
            PatchName = name;
            DownloadURL = url;
            RequiredProducts = requiredProducts;
            HandledProducts = handledProducts;
            PatchID = (int)patchId;
            IconName = iconName;
            Version = version;
        }

        public int PatchID { get; set; }
        public string PatchName { get; set; }
        public string PatchDescription { get; set; }
        public string DownloadURL { get; set; }
        public string Version { get; set; }
        public string IconName { get; set; }
        public string PreDownloadText { get; set; }
        public string PreInstallText { get; set; }
        public string PostInstallText { get; set; }
        public string PostInstallScript { get; set; }
        public PostInstallActionEnum PostInstallAction { get; set; }

        /// <summary>
        /// Every one of these must hold for the patch to apply.
        /// </summary>
        public List<SpecificProductVersion> RequiredProducts { get; set; }

        /// <summary>
        /// The products (and versions) the patch updates; none means a fresh install.
        /// </summary>
        public List<SpecificProductVersion> HandledProducts { get; set; }

        public InstallationProcedure InstallationProcedure { get; set; }

        /// <summary>
        /// The patch applies when all RequiredProducts hold, and, with checkHandledProducts, when
        /// one of its HandledProducts is installed at a version it updates (or it lists none).
        /// requireDownloadURL also asks for a download address.
        /// </summary>
        public bool IsValid(bool checkHandledProducts, bool requireDownloadURL)
        {
            if (requireDownloadURL && string.IsNullOrEmpty(DownloadURL))
            {
                return false;
            }
            if (RequiredProducts != null && RequiredProducts.Any(p => !p.IsValid()))
            {
                return false;
            }
            if (checkHandledProducts && HandledProducts != null && HandledProducts.Count > 0 && !HandledProducts.Any(p => p.IsValid()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the icon (an address, or a file name beside DownloadURL) into
        /// %TEMP%\Zalrevel Medical\Updater and points IconName at the local file.
        /// </summary>
        public bool TryDownloadIcon()
        {
            if (string.IsNullOrEmpty(IconName) || File.Exists(IconName))
            {
                return File.Exists(IconName ?? "");
            }
            try
            {
                Uri source;
                if (!Uri.TryCreate(IconName, UriKind.Absolute, out source) || source.IsFile)
                {
                    if (string.IsNullOrEmpty(DownloadURL) || !Uri.TryCreate(DownloadURL, UriKind.Absolute, out Uri baseUri) || baseUri.IsFile)
                    {
                        return false;
                    }
                    source = new Uri(baseUri, IconName);
                }
                string folder = Path.Combine(Path.GetTempPath(), "Zalrevel Medical", "Updater");
                Directory.CreateDirectory(folder);
                string target = Path.Combine(folder, Path.GetFileName(source.LocalPath));
                if (!File.Exists(target))
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(source, target + ".part");
                    }
                    File.Move(target + ".part", target);
                }
                IconName = target;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Where a product's local installation files are, and its icon.
    /// </summary>
    public class InstallationProcedure
    {
        public string FolderPath { get; set; }

        public string Icon { get; set; }
    }

    /// <summary>
    /// Shows a product when Script's last output line is one of the accepted Value texts
    /// ("AlwaysHide" hides it).
    /// </summary>
    public class InstallationCondition
    {
        public string Value { get; set; }

        public string Script { get; set; }
    }

    /// <summary>
    /// Addresses of the update feeds for the release and beta locations.
    /// </summary>
    public static class AutoUpdateURLHelper
    {
        public enum AutoUpdateLocationEnum
        {
            Production,
            Beta,
            BetaOnline
        }

        /// <summary>
        /// Production keeps the address. Beta uses the /dev/ tree, in the subfolder "selection" of
        /// /Updates/ when given; BetaOnline uses the /beta/ tree.
        /// </summary>
        public static string GetURL(string url, AutoUpdateLocationEnum location, string selection)
        {
            switch (location)
            {
                case AutoUpdateLocationEnum.Beta:
                    url = url.Replace("/release/", "/dev/");
                    if (!string.IsNullOrEmpty(selection))
                    {
                        url = url.Replace("/Updates/", "/Updates/" + selection.Trim('/') + "/");
                    }
                    return url;
                case AutoUpdateLocationEnum.BetaOnline:
                    return url.Replace("/release/", "/beta/");
                default:
                    return url;
            }
        }

        /// <summary>
        /// One-way: the SHA-256 of the text, as lower-case hex.
        /// </summary>
        public static string Encrypt(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }
    }
}
