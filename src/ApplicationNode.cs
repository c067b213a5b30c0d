/*
 * Builds the launcher's node tree: the root holds categories, each category holds tiles, and every
 * node wraps one NodeData. Size, visibility, version and localized texts are derived from
 * NodeData, the parent and the installation state. EditMode, Sort, RebuildVersions,
 * ChangeColumnSize and Tick each recurse down ChildNodes. A click resolves the program path and
 * then launches it, opens a web address or hands a custom scheme to the IApplicationHandler, which
 * also serves editing, deleting and translation. Selection lives in one static field, so at most
 * one node across the whole tree is selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LaunchPortal.Helpers;
using LaunchPortal.Nodes;
using LaunchPortal.ViewModels;
using Lleap.EventHub.Handler.Services.LleapEventHubHandler;
using UnifiedTools;

namespace LaunchPortal
{
    /// <summary>
    /// One tile or category of the main window, built from its NodeData. The root node holds the
    /// categories, each category holds its tiles. In edit mode the root and every category get a
    /// last "add" child that opens the node editor for a new category or tile.
    /// </summary>
    public class ApplicationNode : ViewModelBase
    {
        /// <summary>
        /// Marks the synthetic add child: GetIsVisible always shows it, and EditMode never gives it
        /// an add child of its own.
        /// </summary>
        private const string AddNodeID = "AddNewNode";
        /// <summary>
        /// Shared by every instance; IsSelected compares against it, so selecting one node
        /// deselects any other.
        /// </summary>
        private static ApplicationNode _selectedNode;

        protected LleapEventHubHandlerService _lleapEventHubHandlerService;
        private ObservableCollection<KeyValuePair<string, string>> _links;
        private ApplicationNode _addNode;
        private bool _editMode;
        /// <summary>
        /// Set only by ChangeColumnSize and used only in Width, so Height is unaffected.
        /// </summary>
        private int _extraColumns;
        private double _imageOpacity = 1;
        /// <summary>
        /// Stays empty until RebuildVersions runs, which only the NodeData constructors and the
        /// recursive rebuild trigger.
        /// </summary>
        private string _version = "";

        public ApplicationNode()
        {
            NodeData = new NodeData();
            ChildNodes = new ObservableCollection<ApplicationNode>();
            ClickCommand = new Command(() => true, Click);
            EditCommand = new Command(() => true, o => Edit());
            DeleteCommand = new Command(() => true, o => Delete());
        }

        /// <summary>
        /// This constructor leaves ApplicationHandler null, so Edit, Delete and the edit-mode add
        /// child do nothing for such a node. Its name falls back to "DisplayName_" plus the ID,
        /// e.g. "DisplayName_Sim" for ID "Sim", unless the resources translate that key.
        /// </summary>
        public ApplicationNode(string id, LleapEventHubHandlerService lleapEventHubHandlerService) : this()
        {
            NodeData.ID = id;
            NodeData.DisplayName = "DisplayName_" + id;
            _lleapEventHubHandlerService = lleapEventHubHandlerService;
        }

        /// <summary>
        /// RebuildVersions runs while ChildNodes is still empty, so only this node's own version is
        /// read here.
        /// </summary>
        public ApplicationNode(NodeData nd, IApplicationHandler handler) : this()
        {
            NodeData = nd;
            ApplicationHandler = handler;
            RebuildVersions();
        }

        /// <summary>
        /// The chained constructor runs first, so the version is read before the event hub service
        /// is stored.
        /// </summary>
        public ApplicationNode(NodeData nd, IApplicationHandler handler, LleapEventHubHandlerService lleapEventHubHandlerService) : this(nd, handler)
        {
            _lleapEventHubHandlerService = lleapEventHubHandlerService;
        }

        public NodeData NodeData { get; set; }
        public ApplicationNode Parent { get; set; }
        public ObservableCollection<ApplicationNode> ChildNodes { get; }
        /// <summary>
        /// Returns a new list on each read, and views re-read it only when Sort raises its change.
        /// OrderBy is stable, so nodes with equal SortOrder keep their ChildNodes order.
        /// </summary>
        public IEnumerable<ApplicationNode> SortedChildNodes => ChildNodes.OrderBy(n => n.NodeData.SortOrder).ToList();
        public IApplicationHandler ApplicationHandler { get; set; }
        public Point Location { get; set; }

        public ICommand ClickCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }

        public virtual string DisplayName => Localize(NodeData.DisplayName);
        public string Information => Localize(NodeData.Information);
        public string Version => _version;
        public virtual ImageSource Image => GetImage();
        public virtual ImageSource ImageHovered => GetImage();
        public virtual string LinkHeader => "";
        /// <summary>
        /// Reading this builds the Links collection if it does not exist yet.
        /// </summary>
        public Visibility LinkVisibility => Links.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility Visibility => GetIsVisible() ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// True only for direct children of the root; both the root and the tiles give false.
        /// </summary>
        public bool IsCategory => Parent != null && Parent.Parent == null;

        public double ImageOpacity
        {
            get { return _imageOpacity; }
            set { _imageOpacity = value; OnPropertyChanged("ImageOpacity"); }
        }

        /// <summary>
        /// A tile spans Columns by Rows base cells with a margin between cells; a category also
        /// spans the extra columns that the window size gives it, and a tile is scaled by its
        /// category's zoom.
        /// </summary>
        public double Width => Span(NodeData.Columns + _extraColumns);
        public double Height => Span(NodeData.Rows);

        /// <summary>
        /// One collection for the node's lifetime, so an entry replaced by the main window (the
        /// sync line of the cloud tile) stays in what the view shows.
        /// </summary>
        public virtual ObservableCollection<KeyValuePair<string, string>> Links
        {
            get
            {
                // Filled once from ExecutableLinks on first read; later changes to
                // NodeData.ExecutableLinks do not reach it.
                if (_links == null)
                {
                    _links = new ObservableCollection<KeyValuePair<string, string>>();
                    // A null ExecutableLinks yields an empty collection, which also collapses
                    // LinkVisibility.
                    foreach (var link in NodeData.ExecutableLinks ?? new List<NodeData.ArgumentOption>())
                    {
                        _links.Add(new KeyValuePair<string, string>(link.DisplayName, link.Arguments));
                    }
                }
                return _links;
            }
        }

        /// <summary>
        /// The program path: a rooted path or an address as given, otherwise relative to the
        /// install folder of the first installed product of the tile.
        /// </summary>
        public string ExecutablePath
        {
            get
            {
                string path = NodeData.ExecutablePath;
                // Empty paths, addresses, rooted paths and tiles without installers come back
                // unchanged.
                if (string.IsNullOrEmpty(path) || path.Contains("://") || Path.IsPathRooted(path) || NodeData.Installers == null)
                {
                    return path;
                }
                // The first installer that is installed and has a non-empty InstallPath wins, e.g.
                // InstallPath D:\Apps with "bin\app.exe" gives D:\Apps\bin\app.exe.
                foreach (var installer in NodeData.Installers)
                {
                    var installation = InstallationManager.Instance.GetInstallation(installer);
                    if (installation.Installed && !string.IsNullOrEmpty(installation.InstallPath))
                    {
                        return Path.Combine(installation.InstallPath, path);
                    }
                }
                // If no listed product is installed, the relative path is returned as is.
                return path;
            }
        }

        public bool IsSelected
        {
            get { return _selectedNode == this; }
            set
            {
                // The old selection is captured first so it can be told to drop its highlight.
                // Setting false on a node that is not selected leaves the selection unchanged.
                var previous = _selectedNode;
                if (value)
                {
                    _selectedNode = this;
                }
                else if (previous == this)
                {
                    _selectedNode = null;
                }
                // The previous node is notified only when the selection actually moved away from
                // it.
                if (previous != null && previous != this)
                {
                    previous.OnPropertyChanged("IsSelected");
                }
                OnPropertyChanged("IsSelected");
            }
        }

        public bool EditMode
        {
            get { return _editMode; }
            set
            {
                _editMode = value;
                // Only the root and the categories get an add child; tiles just store the flag and
                // pass it down.
                if (Parent == null || IsCategory)
                {
                    // The handler is needed to build the editor. The add node under the root
                    // counts as a category itself, so the AddNodeID check is what stops it from
                    // getting its own add child.
                    if (value && _addNode == null && ApplicationHandler != null && NodeData.ID != AddNodeID)
                    {
                        // SortOrder int.MaxValue places the add child after the ordinary nodes in
                        // SortedChildNodes, and ParentID ties it to this node.
                        var addData = new NodeData { ID = AddNodeID, ParentID = NodeData.ID, DisplayName = "+", Columns = 1, Rows = 1, SortOrder = int.MaxValue };
                        // Parent == null tells the editor that a category is being added rather
                        // than a tile; Category names the target.
                        _addNode = new EditorNode(addData, ApplicationHandler, _lleapEventHubHandlerService, new NodeEditor_ViewModel(ApplicationHandler, Parent == null, null) { Category = DisplayName }) { Parent = this };
                        ChildNodes.Add(_addNode);
                    }
                    else if (!value && _addNode != null)
                    {
                        // Leaving edit mode drops the add child, so the next entry into edit mode
                        // builds a fresh one.
                        ChildNodes.Remove(_addNode);
                        _addNode = null;
                    }
                }
                // Runs after the add child is inserted, so the add child receives the flag as
                // well.
                foreach (var child in ChildNodes)
                {
                    child.EditMode = value;
                }
                OnPropertyChanged("EditMode");
            }
        }

        /// <summary>
        /// Children are handled before this node raises its change; the order itself is computed in
        /// SortedChildNodes.
        /// </summary>
        public void Sort()
        {
            foreach (var child in ChildNodes)
            {
                child.Sort();
            }
            OnPropertyChanged("SortedChildNodes");
        }

        /// <summary>
        /// Depth-first search by ID, the node itself included.
        /// </summary>
        public ApplicationNode FindNode(string id)
        {
            // Searches depth-first in ChildNodes order, not sorted order, so among duplicate IDs
            // the earliest reached is returned.
            if (NodeData.ID == id)
            {
                return this;
            }
            foreach (var child in ChildNodes)
            {
                var found = child.FindNode(id);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        public ApplicationNode FindNodeName(string displayName)
        {
            // Compares the localized DisplayName, so the search text must match the translated
            // name.
            if (DisplayName == displayName)
            {
                return this;
            }
            foreach (var child in ChildNodes)
            {
                var found = child.FindNodeName(displayName);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Denied product versions hide the tile, enabled ones show it; otherwise one installed
        /// product is needed, and a program file that does not exist hides the tile.
        /// </summary>
        public bool GetIsVisible()
        {
            // The root is recognized by having no parent and the ID "RootNode"; the add child is
            // always shown.
            if ((Parent == null && NodeData.ID == "RootNode") || NodeData.ID == AddNodeID)
            {
                return true;
            }
            // Checked before the enabled versions, so one valid denied version hides the tile even
            // when an enabled one is also valid.
            if (NodeData.DeniedProductVersion != null && NodeData.DeniedProductVersion.Any(v => v.IsValid()))
            {
                return false;
            }
            if (NodeData.EnabledProductVersion != null && NodeData.EnabledProductVersion.Any(v => v.IsValid()))
            {
                return true;
            }
            // An empty installer list skips this check; a non-empty list with nothing installed
            // hides the tile.
            if (NodeData.Installers != null && NodeData.Installers.Count > 0 && !NodeData.Installers.Any(i => InstallationManager.Instance.GetInstallation(i).Installed))
            {
                return false;
            }
            string path = ExecutablePath;
            // Visible without a path, for addresses, for paths containing "<", or when the file
            // exists.
            return string.IsNullOrEmpty(path) || path.Contains("://") || path.Contains("<") || File.Exists(path);
        }

        public void RebuildVersions()
        {
            try
            {
                switch (NodeData.VersionSource)
                {
                    case NodeData.VersionSourceEnum.Executable:
                        // ExecutablePath is resolved again against the installations on each use.
                        _version = File.Exists(ExecutablePath) ? FileVersionInfo.GetVersionInfo(ExecutablePath).FileVersion : "";
                        break;
                    case NodeData.VersionSourceEnum.VerFile:
                        // The version file sits beside the program with the extension swapped,
                        // e.g. app.exe becomes app.ver; its text is trimmed.
                        string verFile = Path.ChangeExtension(ExecutablePath ?? "", ".ver");
                        _version = File.Exists(verFile) ? File.ReadAllText(verFile).Trim() : "";
                        break;
                    case NodeData.VersionSourceEnum.Installation:
                        // Takes the version of the first listed product that is installed, or
                        // empty when none is.
                        var installer = NodeData.Installers?.Select(i => InstallationManager.Instance.GetInstallation(i)).FirstOrDefault(i => i.Installed);
                        _version = installer?.Version ?? "";
                        break;
                    default:
                        _version = "";
                        break;
                }
            }
            catch (Exception ex)
            {
                _version = "";
                Log.Error(ex, "Version of " + NodeData.ID);
            }
            foreach (var child in ChildNodes)
            {
                child.RebuildVersions();
            }
            OnPropertyChanged("Version");
        }

        /// <summary>
        /// Gives the nodes the given number of levels down (1: the categories) extra columns.
        /// </summary>
        public void ChangeColumnSize(int extraColumns, int level)
        {
            // Level 0 means this node, so root.ChangeColumnSize(2, 1) gives every category 2 extra
            // columns and level 2 reaches the tiles. Only Width is re-announced.
            if (level == 0)
            {
                _extraColumns = extraColumns;
                OnPropertyChanged("Width");
                return;
            }
            foreach (var child in ChildNodes)
            {
                child.ChangeColumnSize(extraColumns, level - 1);
            }
        }

        public virtual void Tick()
        {
            // Loops over a copy, so a child's Tick can change ChildNodes without breaking the
            // enumeration.
            foreach (var child in ChildNodes.ToList())
            {
                child.Tick();
            }
        }

        /// <summary>
        /// Starts the tile's program with the chosen argument option (the first one for null),
        /// opens web addresses, and hands the program's own schemes to the handler. In edit mode a
        /// click starts nothing.
        /// </summary>
        public virtual void Click(object data)
        {
            if (EditMode)
            {
                return;
            }
            // Anything that is not an ArgumentOption, null included, falls back to the first
            // ExecutableArguments entry or to no arguments.
            var option = data as NodeData.ArgumentOption ?? NodeData.ExecutableArguments?.FirstOrDefault();
            string path = ExecutablePath;
            string arguments = option?.Arguments ?? "";
            if (string.IsNullOrEmpty(path))
            {
                return;
            }
            if (arguments.StartsWith("relative://"))
            {
                path = Path.Combine(Path.GetDirectoryName(path), arguments.Substring("relative://".Length));
                arguments = "";
            }
            else if (arguments.StartsWith("absolute://"))
            {
                string command = arguments.Substring("absolute://".Length);
                int end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                path = end < 0 ? command : command.Substring(0, end + 4);
                arguments = end < 0 ? "" : command.Substring(end + 4).Trim();
            }
            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                LaunchManager.LaunchHttp(path);
            }
            else if (path.Contains("://"))
            {
                // Other schemes go to the handler; with no handler, nothing happens.
                ApplicationHandler?.ExecuteCustomProtocolURL(path);
            }
            else
            {
                LaunchManager.Launch(ApplicationHandler, path, arguments, NodeData.DisableMultipleInstances);
            }
        }

        /// <summary>
        /// Opens the node editor on this tile or category.
        /// </summary>
        private void Edit()
        {
            // The root and nodes without a handler cannot be edited.
            if (ApplicationHandler == null || Parent == null)
            {
                return;
            }
            // The editor opens by wrapping this same NodeData in an EditorNode and clicking it;
            // IsCategory selects the category or tile form.
            var viewModel = new NodeEditor_ViewModel(ApplicationHandler, IsCategory, this);
            new EditorNode(NodeData, ApplicationHandler, _lleapEventHubHandlerService, viewModel).Click(null);
        }

        private void Delete()
        {
            if (ApplicationHandler == null || Parent == null)
            {
                return;
            }
            // The category question takes one argument (its name); the tile question takes the
            // tile name and the category name.
            string question = IsCategory
                ? string.Format(Properties.Resources.Warning_SureDeleteCategory, DisplayName)
                : string.Format(Properties.Resources.Warning_SureDeleteTile, DisplayName, Parent.DisplayName);
            // The handler removes the node only after a Yes.
            if (MessageBox.Show(question, DisplayName, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                ApplicationHandler.RemoveNode(this);
            }
        }

        /// <summary>
        /// The tile's image; an icon chosen in the node editor is kept in the source folder.
        /// </summary>
        private ImageSource GetImage()
        {
            // The image is first loaded as given; when that yields null and a name is set, it is
            // loaded again relative to the Source folder.
            return BitmapConversion.GetImage(NodeData.Image)
                ?? (string.IsNullOrEmpty(NodeData.Image) ? null : BitmapConversion.GetImage(Path.Combine(FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.Source), NodeData.Image)));
        }

        private double Span(double cells)
        {
            // A category's ChildZoom is a percentage applied to its tiles only, e.g. 150 gives
            // 1.5. Zero or less, categories and the root all use 1.
            double zoom = Parent != null && Parent.NodeData.ChildZoom > 0 && !IsCategory ? Parent.NodeData.ChildZoom / 100.0 : 1.0;
            // Margins only fall between cells, e.g. 1 row with BaseSize 100 at zoom 1.5 gives 150;
            // Math.Max prevents a negative margin for 0 cells.
            return (cells * NodeData.BaseSize + Math.Max(0, cells - 1) * NodeData.BaseMargin) * zoom;
        }

        /// <summary>
        /// The layout's translation first, then the program's resources, else the text as given.
        /// </summary>
        private string Localize(string key)
        {
            // Null or empty keys are returned unchanged.
            if (string.IsNullOrEmpty(key))
            {
                return key;
            }
            string text = ApplicationHandler?.Translate(key);
            // A handler result that is empty or equal to the key counts as untranslated; then the
            // program resources are tried, and failing those the key itself is used.
            if (string.IsNullOrEmpty(text) || text == key)
            {
                text = Properties.Resources.ResourceManager.GetString(key) ?? key;
            }
            return text;
        }
    }
}
