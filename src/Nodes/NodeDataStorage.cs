namespace LaunchPortal.Nodes
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Xml.Serialization;
    using Lleap.Common.Abstractions;
    using LaunchPortal.Helpers;
    using LaunchPortal.ViewModels;
    using UpdaterHelper;
    using UnifiedTools;
    using UnifiedTools_CS;
    using System.Windows.Forms;

    /// <summary>
    /// Root object of the XML tile layout: tiles, startup and update settings, per-language
    /// translations and codewords used to substitute placeholders in tile commands.
    /// </summary>
    [Serializable]
    public class NodeDataStorage
    {
        /// <summary>
        /// Layout version this build writes; UpgradeFromPreviousFile reads the settings from files
        /// with an older version.
        /// </summary>
        [XmlIgnore] public static System.Version ExpectedVersion = new System.Version(9, 3, 0, 0);

        private Dictionary<string, NodeDataTranslations> _languageMap;

        public NodeDataStorage()
        {
            Nodes = new List<NodeData>();
        }

        public NodeDataStorage(System.Version v)
        {
            Version = v.ToString();
            Nodes = new List<NodeData>();
            StartupSettings = new StartupSettings();
            UpdateSettings = new UpdateSettings();
            // Codewords has not been set yet in this constructor, so this block never runs here;
            // the map is filled later in MergeSpecificLayout.
            if (CodewordsMap == null && Codewords != null)
            {
                CodewordsMap = new Dictionary<string, string>();
                foreach (Codeword c in Codewords)
                {
                    CodewordsMap[c.Key] = c.GetValue();
                }
            }
        }

        public string LayoutID { get; set; }
        public string Version { get; set; }
        public List<NodeData> Nodes { get; set; }
        public StartupSettings StartupSettings { get; set; }
        public UpdateSettings UpdateSettings { get; set; }
        public List<NodeDataTranslations> Translations { get; set; }
        public List<Codeword> Codewords { get; set; }
        [XmlIgnore] public Dictionary<string, string> CodewordsMap { get; set; }

        public NodeDataTranslations GetTranslations(string language)
        {
            // The language map is built lazily on first use and must be reset to null whenever
            // Translations changes, as MergeSpecificLayout does.
            if (_languageMap == null)
            {
                _languageMap = new Dictionary<string, NodeDataTranslations>();
                foreach (NodeDataTranslations n in Translations)
                {
                    _languageMap[n.Language] = n;
                }
            }
            NodeDataTranslations translations = null;
            if (_languageMap.TryGetValue(language, out translations))
            {
                return translations;
            }
            // Falls back to "en", then to an empty set, so callers never get null; Translations
            // itself must not be null here.
            if (_languageMap.TryGetValue("en", out translations))
            {
                return translations;
            }
            return new NodeDataTranslations();
        }

        /// <summary>
        /// Carries user choices from an older layout file into this one; prev.Version must parse as
        /// a Version or this throws.
        /// </summary>
        public void UpgradeFromPreviousFile(NodeDataStorage prev)
        {
            if (prev.StartupSettings != null)
            {
                StartupSettings.LaunchLSHAtStartup = prev.StartupSettings.LaunchLSHAtStartup;
                StartupSettings.LaunchLSHMinimized = prev.StartupSettings.LaunchLSHMinimized;
            }
            if (prev.UpdateSettings != null)
            {
                UpdateSettings.BetaBehaviour = prev.UpdateSettings.BetaBehaviour;
                UpdateSettings.BetaSelection = prev.UpdateSettings.BetaSelection;
                UpdateSettings.LocalCacheMaxAgeHours = prev.UpdateSettings.LocalCacheMaxAgeHours;
                UpdateSettings.DevLocationHash = prev.UpdateSettings.DevLocationHash;
            }

            Version prevVersion = new Version(prev.Version);
            // Per-tile start-up choices are copied only from files older than major version 2,
            // matched by tile ID.
            if (prevVersion.Major < 2)
            {
                foreach (NodeData prevNode in prev.Nodes)
                {
                    foreach (NodeData n in Nodes)
                    {
                        if (n.ID.Equals(prevNode.ID))
                        {
                            n.LaunchOnStartup = prevNode.LaunchOnStartup;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the instructor program's ExtraTools registry menu from scratch: every existing
        /// subkey is deleted and only custom tiles marked as menu items are re-added. Any failure,
        /// such as lacking write access to HKLM, is logged and stops the rebuild partway.
        /// </summary>
        public void StoreLLEAPMenuItems()
        {
            try
            {
                NodeData.RemoveAllLLEAPMenuItems();
                foreach (NodeData node in Nodes)
                {
                    node.RemoveLLEAPMenuItem();
                    if (node.IsCustom && node.IsLLEAPMenuItem)
                    {
                        node.AddLLEAPMenuItem();
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Per-layout "ExternalTiles_*" files are read first and the shared ExternalTiles.xml last,
        /// so on merge the shared file wins for duplicate IDs and translation keys.
        /// </summary>
        public static List<NodeDataStorage> LoadExternalAppDefinitions()
        {
            List<NodeDataStorage> LSHnodeStorage = new List<NodeDataStorage>();

            string dirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Laerdal Medical", "SimSW");
            string dir2Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Laerdal Medical", "Laerdal Simulation Home");
            var tileLocations = new System.Collections.Generic.List<string>();
            if (Directory.Exists(dir2Path))
            {
                // dev specific (contain layout names)
                tileLocations.AddRange(Directory.GetFiles(dir2Path, "ExternalTiles_*"));
            }
            if (Directory.Exists(dirPath))
            {
                // generic
                tileLocations.Add(Path.Combine(dirPath, "ExternalTiles.xml"));
            }
            foreach (var filePath in tileLocations)
            {
                try
                {
                    // this requirement is just in case the ExternalTiles.xml is poisoned (wrong format) and we need to relax when that occurs
                    if (filePath.ToLower().EndsWith(".xml"))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(NodeDataStorage));

                        if (File.Exists(filePath))
                        {
                            using FileStream reader = File.OpenRead(filePath);
                            LSHnodeStorage.Add(serializer.Deserialize(reader) as NodeDataStorage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error deserializing external tiles file: " + filePath);
                }
            }
            return LSHnodeStorage;
        }

        public void MergeExternalAppDefinitions()
        {
            List<NodeDataStorage> LSHnodeStorage = NodeDataStorage.LoadExternalAppDefinitions();
            if (LSHnodeStorage != null)
            {
                foreach (NodeDataStorage storage in LSHnodeStorage)
                {
                    MergeSpecificLayout(storage);
                }
            }
        }

        /// <summary>
        /// Merges one external layout into this one. Translations merge by language and key with
        /// external values winning; codewords replace those of the same key (list and map); tiles
        /// replace same-ID tiles.
        /// </summary>
        public void MergeSpecificLayout(NodeDataStorage externalStorage)
        {
            // Installed products only affect the default size of external tiles that declare no
            // size.
            bool haveLnl = InstallationManager.Instance.GetInstallation(UnifiedTools.InstallationManager.InstallationEnum.LNL).Installed;
            bool haveLNH = InstallationManager.Instance.GetInstallation(UnifiedTools.InstallationManager.InstallationEnum.LNH).Installed;

            List<NodeDataTranslations> newLanguages = new List<NodeDataTranslations>();
            if (externalStorage.Translations != null)
            {
                foreach (NodeDataTranslations newT in externalStorage.Translations)
                {
                    bool foundLanguage = false;
                    if (Translations != null)
                    {
                        foreach (NodeDataTranslations existing in Translations)
                        {
                            if (existing.Language.Equals(newT.Language))
                            {
                                foundLanguage = true;
                                existing.Merge(newT);
                                break;
                            }
                        }
                    }

                    if (!foundLanguage)
                    {
                        newLanguages.Add(newT);
                    }
                }

                // When this layout has no Translations list, new languages from the external file
                // are dropped, not added.
                if (Translations != null)
                {
                    foreach (NodeDataTranslations newT in newLanguages)
                    {
                        Translations.Add(newT);
                    }
                }
                // Invalidates the cached language lookup so GetTranslations sees merged entries.
                _languageMap = null;
            }

            if (externalStorage.Codewords != null)
            {
                foreach (Codeword newC in externalStorage.Codewords)
                {
                    if (Codewords == null)
                    {
                        Codewords = new List<Codeword>();
                    }
                    Codewords.RemoveAll(c => c.Key == newC.Key);
                    Codewords.Add(newC);

                    if (CodewordsMap == null)
                    {
                        CodewordsMap = new Dictionary<string, string>();
                    }
                    CodewordsMap[newC.Key] = newC.GetValue();
                }
            }

            // Throws if the external file has no Nodes element.
            foreach (NodeData toAdd in externalStorage.Nodes)
            {
                toAdd.IsExternalApplication = true;
                // 0 by 0 means the file gave no size: 2x1 when either listed product is installed,
                // otherwise 2x2.
                if (toAdd.Columns == 0 && toAdd.Rows == 0)
                {
                    if (haveLnl || haveLNH)
                    {
                        toAdd.Columns = 2;
                        toAdd.Rows = 1;
                    }
                    else
                    {
                        toAdd.Columns = 2;
                        toAdd.Rows = 2;
                    }
                }
                List<NodeData> toRemove = new List<NodeData>();
                foreach (NodeData n in Nodes)
                {
                    if (toAdd.ID.Equals(n.ID))
                    {
                        toRemove.Add(n);
                        break;
                    }
                }

                // A replaced tile keeps the user's position, zoom, size and start-up choice,
                // overriding what the external file declares.
                foreach (NodeData remove in toRemove)
                {
                    Nodes.Remove(remove);
                    toAdd.SortOrder = remove.SortOrder;
                    toAdd.ChildZoom = remove.ChildZoom;
                    toAdd.Columns = remove.Columns;
                    toAdd.Rows = remove.Rows;
                    toAdd.LaunchOnStartup = remove.LaunchOnStartup;
                }

                Nodes.Add(toAdd);
                // Placeholders are expanded against the codewords merged so far, so codewords from
                // files merged later do not affect this tile.
                toAdd.Initialize(CodewordsMap);
            }
        }
    }

    [Serializable]
    public class UpdateSettings
    {
        [XmlIgnore] public DisabledByEnum DisabledBy;

        public UpdateSettings()
        {
            // One week in hours: 1 * 24 * 7 = 168.
            LocalCacheMaxAgeHours = 1 * 24 * 7;
            BetaSelection = "";
            BetaBehaviour = UpdaterManager.BetaBehaviourEnum.None;
            DevLocationHash = "";
        }

        public UpdaterManager.BetaBehaviourEnum BetaBehaviour { get; set; }
        public string BetaSelection { get; set; }

        public int LocalCacheMaxAgeHours { get; set; }

        public string DevLocationHash { get; set; }
    }

    [Serializable]
    public class StartupSettings
    {
        public StartupSettings()
        {
            LaunchLSHMinimized = false;
            LaunchLSHAtStartup = false;
        }
        public bool LaunchLSHMinimized { get; set; }
        public bool LaunchLSHAtStartup { get; set; }

        /// <summary>
        /// Makes the per-user Run registry entry match LaunchLSHAtStartup; errors go to the console
        /// only.
        /// </summary>
        public void EnforceSettings()
        {
            if (LaunchLSHAtStartup)
            {
                AddApplicationToStartup();
            }
            else
            {
                RemoveApplicationFromStartup();
            }
        }

        public static void AddApplicationToStartup()
        {
            try
            {
                using (IRegistryKey key = RegistryAccessor.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    // Add the value in the registry so that the application runs at startup
                    key.SetValue("Laerdal Simulation Home", "\"" + Application.ExecutablePath + "\" /autolaunch");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public static void RemoveApplicationFromStartup()
        {
            try
            {
                using (IRegistryKey key = RegistryAccessor.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
                {

                    // Remove the value from the registry so that the application doesn't start
                    key.DeleteValue("Laerdal Simulation Home", false);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
    }

    [Serializable]
    public class NodeData : ViewModelBase
    {
        /// <summary>
        /// HKLM key read by the instructor program; each subkey named by a tile ID is one menu
        /// entry. Writing it needs rights to HKLM.
        /// </summary>
        private static string LLEAPMenuKey = @"SOFTWARE\Laerdal Medical\Laerdal Instructor Application\ExtraTools";
        [XmlIgnore] public const int BaseSize = 160;
        [XmlIgnore] public const int BaseMargin = 10;

        public enum LaunchOnStartupEnum
        {
            DoNotLaunchAtStartup,
            LaunchAtStartup,
            LaunchAtStartupNotAllowed
        }

        public enum ExecutableLinksLayoutEnum
        {
            Default,
            BottomBorderless
        }

        private LaunchOnStartupEnum _launchOnStartup;

        public class ArgumentOption
        {
            public String DisplayName { get; set; }
            public String Arguments { get; set; }

            public ArgumentOption()
            {
            }

            public ArgumentOption(String aName, String aArg)
            {
                DisplayName = aName;
                Arguments = aArg;
            }
        }

        public enum VersionSourceEnum
        {
            None = 0,
            Executable = 1,
            VerFile = 2,
            Installation = 3
        }

        public NodeData()
        {
            DisableMultipleInstances = false;
            ExecutableLinks = new List<ArgumentOption>();
            IsLLEAPMenuItem = false;
            DisplayName = "";
            ID = "";
            IsCustom = false;
            CanBeSaved = true;
            ChildZoom = 0;
            Installers = new List<InstallationManager.InstallationEnum>();
        }

        public NodeData(string id, string parentId, string image, string displayname, string info,
                    List<InstallationManager.InstallationEnum> installers, VersionSourceEnum aVersionSource,
                    string exe, List<ArgumentOption> args, ApplicationNodeTypeEnum nodeType, string appTypeData,
                    LaunchOnStartupEnum startupBehaviour = LaunchOnStartupEnum.LaunchAtStartupNotAllowed,
                    bool disableMultipleInstances = false)
        {
            DisableMultipleInstances = disableMultipleInstances;
            ExecutableLinks = new List<ArgumentOption>();
            IsLLEAPMenuItem = false;
            ChildZoom = 0;
            IsCustom = false;
            CanBeSaved = true;
            ID = id;
            ParentID = parentId;
            Image = image;
            DisplayName = displayname;
            Information = info;
            Installers = installers;

            ExecutablePath = exe;
            ApplicationNodeType = nodeType;
            ExecutableArguments = args;
            VersionSource = aVersionSource;
            ApplicationNodeTypeData = appTypeData;
            LaunchOnStartup = startupBehaviour;

            // Default tile sizes in grid cells by tile type; types not listed keep Columns and
            // Rows at 0.
            switch (ApplicationNodeType)
            {
                default:
                    break;
                case ApplicationNodeTypeEnum.DoubleSize:
                    Columns = 2;
                    Rows = 2;
                    break;
                case ApplicationNodeTypeEnum.WideButton:
                    Columns = 2;
                    Rows = 1;
                    break;
                case ApplicationNodeTypeEnum.RecentDocLauncher:
                    Columns = 2;
                    Rows = 1;
                    break;
                case ApplicationNodeTypeEnum.None:
                case ApplicationNodeTypeEnum.Editor:
                case ApplicationNodeTypeEnum.Updates:
                    Columns = 1;
                    Rows = 1;
                    break;
            }
        }

        public NodeData(string id, string parentId, string image, string displayname, string info,
                    InstallationManager.InstallationEnum installers, VersionSourceEnum aVersionSource) :
            this(id, parentId, image, displayname, info, new List<InstallationManager.InstallationEnum> { installers }, aVersionSource, null, null, ApplicationNodeTypeEnum.None, "")
        {
        }

        public NodeData(string id, string parentId, string image, string displayname, string info,
            InstallationManager.InstallationEnum installers, VersionSourceEnum aVersionSource,
            string exe, List<ArgumentOption> args, LaunchOnStartupEnum startupBehaviour = LaunchOnStartupEnum.LaunchAtStartupNotAllowed) :
            this(id, parentId, image, displayname, info, new List<InstallationManager.InstallationEnum> { installers }, aVersionSource, exe, args, ApplicationNodeTypeEnum.None, "", startupBehaviour)
        {
        }

        /// <summary>
        /// Moves SpecificProductVersion entries into EnabledProductVersion, then replaces every
        /// "{key}" codeword in the exe path, product version commands and link arguments. It is not
        /// idempotent: running it twice appends the entries again.
        /// </summary>
        public void Initialize(Dictionary<string, string> codewordsmap)
        {
            // Use SpecificProductVersion if present, and convert and store in EnabledProductVersion
            if (SpecificProductVersion != null)
            {
                if (EnabledProductVersion == null)
                {
                    EnabledProductVersion = new List<SpecificProductVersion>();
                }
                foreach (SpecificProductVersion productVersion in SpecificProductVersion)
                {
                    EnabledProductVersion.Add(productVersion);
                }
                SpecificProductVersion = null;
            }
            Dictionary<String, String> cloneMap = new Dictionary<String, String>();
            if (codewordsmap != null)
            {
                foreach (KeyValuePair<string, string> keyValue in codewordsmap)
                {
                    // Keys are wrapped in braces here, so codeword keys are stored bare; key "X"
                    // matches the text "{X}".
                    cloneMap["{" + keyValue.Key + "}"] = keyValue.Value;
                }
            }

            foreach (KeyValuePair<string, string> entry in cloneMap)
            {
                if (!String.IsNullOrEmpty(ExecutablePath) && ExecutablePath.Contains(entry.Key))
                {
                    ExecutablePath = ExecutablePath.Replace(entry.Key, entry.Value);
                }
                if (EnabledProductVersion != null)
                {
                    foreach (SpecificProductVersion productVersion in EnabledProductVersion)
                    {
                        if (productVersion.RequiredCommand != null)
                        {
                            foreach (SpecificCommand requiredCommand in productVersion.RequiredCommand)
                            {
                                if (requiredCommand.Command != null && requiredCommand.Command.Contains(entry.Key))
                                {
                                    requiredCommand.Command = requiredCommand.Command.Replace(entry.Key, entry.Value);
                                }
                            }
                        }
                    }
                }
                if (DeniedProductVersion != null)
                {
                    foreach (SpecificProductVersion productVersion in DeniedProductVersion)
                    {
                        if (productVersion.RequiredCommand != null)
                        {
                            foreach (SpecificCommand requiredCommand in productVersion.RequiredCommand)
                            {
                                if (requiredCommand.Command != null && requiredCommand.Command.Contains(entry.Key))
                                {
                                    requiredCommand.Command = requiredCommand.Command.Replace(entry.Key, entry.Value);
                                }
                            }
                        }
                    }
                }
                if (ExecutableLinks != null)
                {
                    foreach (ArgumentOption link in ExecutableLinks)
                    {
                        if (link.Arguments != null && link.Arguments.Contains(entry.Key))
                        {
                            link.Arguments = link.Arguments.Replace(entry.Key, entry.Value);
                        }
                    }
                }
            }
        }

        public string ID { get; set; }
        public string EULA_ID { get; set; }
        public string ParentID { get; set; }
        public string Image { get; set; }
        public string DisplayName { get; set; }
        public string Information { get; set; }
        public double Columns { get; set; }
        public double Rows { get; set; }
        public int ChildZoom { get; set; }
        public int SortOrder { get; set; }
        public bool IsLLEAPMenuItem { get; set; }
        public bool IsExternalApplication { get; set; }
        [XmlIgnore]
        public bool IsCustom { get; set; }
        [XmlIgnore]
        public bool CanBeSaved { get; set; }

        public List<InstallationManager.InstallationEnum> Installers { get; set; }

        public List<SpecificProductVersion> EnabledProductVersion { get; set; }

        public List<SpecificProductVersion> SpecificProductVersion { get; set; }

        public List<SpecificProductVersion> DeniedProductVersion { get; set; }

        public string ExecutablePath { get; set; }

        public List<ArgumentOption> ExecutableArguments { get; set; }

        public List<ArgumentOption> ExecutableLinks { get; set; }

        public ApplicationNodeTypeEnum ApplicationNodeType { get; set; }

        public string ApplicationNodeTypeData { get; set; }

        public VersionSourceEnum VersionSource { get; set; }

        public LaunchOnStartupEnum LaunchOnStartup
        {
            get { return _launchOnStartup; }
            set
            {
                _launchOnStartup = value;
                OnPropertyChanged("LaunchOnStartup");
            }
        }

        public bool DisableMultipleInstances { get; set; }

        public ExecutableLinksLayoutEnum? ExecutableLinksLayout { get; set; }

        /// <summary>
        /// Throws if the ExtraTools key does not exist, since OpenSubKey would then return null.
        /// </summary>
        public bool CheckLLEAPMenuItemAvailable()
        {
            using IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(LLEAPMenuKey, true);
            String[] menuItems = key.GetSubKeyNames();
            foreach (String s in menuItems)
            {
                if (s.Equals(ID))
                {
                    return true;
                }
            }
            return false;
        }

        public void AddLLEAPMenuItem()
        {
            using IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(LLEAPMenuKey, true);
            using IRegistryKey newKey = key.CreateSubKey(ID, false);
            // Newlines used to wrap tile captions become spaces for the single-line menu label.
            newKey.SetValue("DisplayName", DisplayName.Replace("\n", " "));
            newKey.SetValue("Command", ExecutablePath);

        }

        /// <summary>
        /// A missing ExtraTools key or a registry without write rights is logged, as in
        /// StoreLLEAPMenuItems.
        /// </summary>
        public void RemoveLLEAPMenuItem()
        {
            try
            {
                using IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(LLEAPMenuKey, true);
                String[] menuItems = key.GetSubKeyNames();
                foreach (String s in menuItems)
                {
                    if (s.Equals(ID))
                    {
                        key.DeleteSubKey(s, false);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        public static void RemoveAllLLEAPMenuItems()
        {
            using IRegistryKey key = RegistryAccessor.LocalMachine.OpenSubKey(LLEAPMenuKey, true);
            String[] menuItems = key.GetSubKeyNames();
            foreach (String s in menuItems)
            {
                key.DeleteSubKey(s, false);
            }
        }
    }

    [Serializable]
    public class NodeDataTranslations
    {
        private Dictionary<string, string> _map;
        public string Language { get; set; }
        public List<NodeDataTranslation> Translations { get; set; }

        /// <summary>
        /// Returns null for unknown keys; the lookup map is built once, so Merge after the first
        /// call is not reflected here.
        /// </summary>
        public string GetTranslation(string key)
        {
            if (_map == null)
            {
                _map = new Dictionary<string, string>();
                if (Translations != null)
                {
                    foreach (NodeDataTranslation t in Translations)
                    {
                        _map[t.Key] = t.Value;
                    }
                }
            }
            string translation = null;
            if (_map.TryGetValue(key, out translation))
            {
                return translation;
            }
            return null;
        }
        /// <summary>
        /// Overwrites values of matching keys and appends new ones; both Translations lists must be
        /// non-null.
        /// </summary>
        public void Merge(NodeDataTranslations trans)
        {
            List<NodeDataTranslation> newTranslations = new List<NodeDataTranslation>();
            foreach (NodeDataTranslation newT in trans.Translations)
            {
                bool foundKey = false;
                foreach (var existing in Translations)
                {
                    if (existing.Key.Equals(newT.Key))
                    {
                        foundKey = true;
                        existing.Value = newT.Value;
                        break;
                    }
                }

                if (!foundKey)
                {
                    newTranslations.Add(newT);
                }
            }

            foreach (NodeDataTranslation newT in newTranslations)
            {
                Translations.Add(newT);
            }
        }
    }

    [Serializable]
    public class NodeDataTranslation
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
