/*
 * Backs an editor dialog for one tile or category node of the launcher tree. The constructor reads
 * the target node into bindable properties and fills the pick lists; a null target means a new
 * node and gets defaults. The commands route button clicks to Save, Close and the two file
 * dialogs. Save checks the name, creates a node when needed, writes the form back into the node's
 * NodeData, may move a tile to another category, sorts, tells the handler and then sets TargetNode
 * to null. OnShow calls Clear when TargetNode is null, so a reused editor opens empty.
 */
namespace LaunchPortal.ViewModels
{
    using System;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Input;

    using UnifiedTools;

    public class NodeEditor_ViewModel : Editor_ViewModel
    {
        /// <summary>
        /// Tile sizes that Save turns into column and row counts; _tileSizeMap links each resource
        /// title to one of them.
        /// </summary>
        private enum TileSizeEnum
        {
            Small = 0,
            Medium = 1,
            Large = 2,
            ExtraLarge = 3,
        }

        private string _displayName = "";
        private string _executable = "";
        private string _category = "";
        /// <summary>
        /// The defaults of 3 columns and "100 %" are the same values Clear restores.
        /// </summary>
        private int _columnWidth = 3;
        private string _columnZoom = "100 %";
        private string _tileSize = "";
        private bool _isCategory;
        private bool _isCustom;
        private bool _availableInLLEAP;
        /// <summary>
        /// Holds either an embedded resource name, a file path or a file name in the Source folder;
        /// ImageSource tries them in that order.
        /// </summary>
        private string _imageSourceData;

        /// <summary>
        /// The keys are the resource titles shown in TileSizeList. Save looks TileSize up here, so
        /// TileSize must hold one of these titles or the lookup throws.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, TileSizeEnum> _tileSizeMap = new System.Collections.Generic.Dictionary<string, TileSizeEnum>();

        /// <summary>
        /// Sets the window size, creates empty lists and wires the commands, which can always
        /// execute; the other constructor chains here and fills the lists.
        /// </summary>
        public NodeEditor_ViewModel()
        {
            Width = 560;
            Height = 300;
            this.CategoryList = new ObservableCollection<string>();
            this.ColumnWidthList = new ObservableCollection<int>();
            this.TileSizeList = new ObservableCollection<string>();
            this.ColumnZoomList = new ObservableCollection<string>();
            // The window closes only when Save returns true, so a rejected form stays open with
            // its input.
            OKCommand = new Command(() => true, o =>
            {
                if (Save())
                {
                    Close();
                }
            });

            CancelCommand = new Command(() => true, o => { Close(); });

            BrowseImageCommand = new Command(() => true, o => { BrowseImage(); });

            BrowseExeCommand = new Command(() => true, o => { BrowseExec(); });
        }

        /// <summary>
        /// Loads the form from targetNode, or selects defaults when targetNode is null.
        /// </summary>
        public NodeEditor_ViewModel(IApplicationHandler aHandler, bool isCategory, ApplicationNode targetNode) : this()
        {
            Handler = aHandler;
            _isCategory = isCategory;
            this.TargetNode = targetNode;
            if (isCategory)
            {
                // Category editors get a window that is 150 narrower and 100 lower, 410 by 200.
                Width -= 150;
                Height -= 100;
            }

            this.Category = "";
            // Every sorted root child except the last becomes a choice. Category starts as the
            // first one and switches to the one whose ID equals the target's ParentID. With
            // children A, B and C and a target under B, the list is A, B and Category is B; C is
            // never offered.
            foreach (ApplicationNode cat in aHandler.GetRootNode().SortedChildNodes)
            {
                // Reaching the last sorted child ends the loop, so that child is neither listed
                // nor selected; Last() is evaluated again on every pass.
                if (cat == aHandler.GetRootNode().SortedChildNodes.Last())
                {
                    break;
                }

                if (Category == "")
                {
                    Category = cat.DisplayName;
                }

                CategoryList.Add(cat.DisplayName);
                if (targetNode != null && cat.NodeData.ID == targetNode.NodeData.ParentID)
                {
                    Category = cat.DisplayName;
                }
            }

            this.Executable = targetNode == null ? "" : targetNode.ExecutablePath;

            // The width of the node's own columns (without the extra ones that the window size gives
            // a category) is mapped back to a column count in steps of 160: up to 160 gives 1, over
            // 640 gives 4, over 480 gives 3, anything else 2. For example a width of 500 gives 3. A
            // value of 1 can be set here even though the list offers only 2, 3 and 4.
            int cellSize = Nodes.NodeData.BaseSize;
            double width = targetNode == null ? 0 : targetNode.NodeData.Columns * (cellSize + Nodes.NodeData.BaseMargin) - Nodes.NodeData.BaseMargin;
            this.ColumnWidthList.Add(2);
            this.ColumnWidthList.Add(3);
            this.ColumnWidthList.Add(4);
            if (targetNode != null && width <= cellSize)
            {
                ColumnWidth = 1;
            }
            else if (targetNode != null && width > (cellSize * 4))
            {
                ColumnWidth = 4;
            }
            else if (targetNode != null && width > (cellSize * 3))
            {
                ColumnWidth = 3;
            }
            else if (targetNode != null)
            {
                ColumnWidth = 2;
            }
            else
            {
                ColumnWidth = 2;
            }

            if (this.IsCategory)
            {
                // A ChildZoom of 0 is written back as 100 on the node itself at once, before any
                // Save and even if the dialog is cancelled.
                if (targetNode != null && targetNode.NodeData.ChildZoom == 0)
                {
                    targetNode.NodeData.ChildZoom = 100;
                }

                if (targetNode != null)
                {
                    // A stored zoom other than 50, 75, 100 or 125 shows as text that matches no
                    // entry of ColumnZoomList.
                    ColumnZoom = targetNode.NodeData.ChildZoom.ToString() + " %";
                }
                else
                {
                    ColumnZoom = "100 %";
                }

                this.ColumnZoomList.Add("50 %");
                this.ColumnZoomList.Add("75 %");
                this.ColumnZoomList.Add("100 %");
                this.ColumnZoomList.Add("125 %");
            }

            this._tileSizeMap[Properties.Resources.TileSize_Small] = TileSizeEnum.Small;
            this._tileSizeMap[Properties.Resources.TileSize_Medium] = TileSizeEnum.Medium;
            this._tileSizeMap[Properties.Resources.TileSize_Large] = TileSizeEnum.Large;
            this._tileSizeMap[Properties.Resources.TileSize_ExtraLarge] = TileSizeEnum.ExtraLarge;
            // TileSizeList is filled from the map's keys, so every title the user can pick is
            // found again in Save.
            foreach (string sizeTitle in this._tileSizeMap.Keys)
            {
                this.TileSizeList.Add(sizeTitle);
            }

            double columns = targetNode != null ? targetNode.NodeData.Columns : 1d;
            double rows = targetNode != null ? targetNode.NodeData.Rows : 1d;
            // This is the reverse of the switch in Save: 1 column by 0.5 rows is Small, 2 by 2
            // ExtraLarge, and 2 columns by 1 row Large. Anything else, such as 1 by 1 or 1 column
            // by 2 rows, is Medium. A new node counts as 1 by 1 and gets Medium.
            if (rows <= 0.5 && columns <= 1)
            {
                TileSize = Properties.Resources.TileSize_Small;
            }
            else if (rows >= 2 && columns >= 2)
            {
                TileSize = Properties.Resources.TileSize_ExtraLarge;
            }
            else if (rows >= 1 && columns >= 2)
            {
                TileSize = Properties.Resources.TileSize_Large;
            }
            else
            {
                TileSize = Properties.Resources.TileSize_Medium;
            }

            // A new node counts as custom, which Save requires before it will create one.
            IsCustom = targetNode != null ? targetNode.NodeData.IsCustom : true;

            DisplayName = targetNode != null ? targetNode.DisplayName : "";
            ImageSourceData = targetNode != null ? targetNode.NodeData.Image : "";


            // The window title is the edit-category or edit-tile resource text, formatted with the
            // node's name.
            this.Name = string.Format(this.IsCategory ? Properties.Resources.NodeEditor_EditCategory : Properties.Resources.NodeEditor_EditTile, DisplayName);
            this.IsAvailableInLLEAPMenu = false;
            if (targetNode != null)
            {
                this.IsAvailableInLLEAPMenu = targetNode.NodeData.IsLLEAPMenuItem;
            }
        }

        public ApplicationNode TargetNode { get; set; }

        /// <summary>
        /// IsCategory and IsNotCategory share _isCategory, so each setter raises both notifications
        /// and bindings on either one stay current.
        /// </summary>
        public bool IsCategory
        {
            get => this._isCategory;

            set
            {
                this._isCategory = value;
                this.OnPropertyChanged(nameof(this.IsCategory));
                this.OnPropertyChanged(nameof(this.IsNotCategory));
            }
        }

        public bool IsNotCategory
        {
            get { return !this._isCategory; }

            set
            {
                this._isCategory = !value;
                this.OnPropertyChanged(nameof(this.IsNotCategory));
                this.OnPropertyChanged(nameof(this.IsCategory));
            }
        }

        public string DisplayName
        {
            get { return this._displayName; }

            set
            {
                this._displayName = value;
                this.OnPropertyChanged(nameof(this.DisplayName));
            }
        }

        public string Executable
        {
            get { return this._executable; }

            set
            {
                this._executable = value;
                this.OnPropertyChanged(nameof(this.Executable));
            }
        }

        public string Category
        {
            get { return this._category; }

            set
            {
                this._category = value;
                this.OnPropertyChanged(nameof(this.Category));
            }
        }

        public int ColumnWidth
        {
            get { return this._columnWidth; }

            set
            {
                this._columnWidth = value;
                this.OnPropertyChanged(nameof(this.ColumnWidth));
            }
        }

        public string ColumnZoom
        {
            get { return this._columnZoom; }

            set
            {
                this._columnZoom = value;
                this.OnPropertyChanged(nameof(this.ColumnZoom));
            }
        }

        public string TileSize
        {
            get { return this._tileSize; }

            set
            {
                this._tileSize = value;
                this.OnPropertyChanged(nameof(TileSize));
            }
        }

        public bool IsCustom
        {
            get { return this._isCustom; }

            set
            {
                this._isCustom = value;
                this.OnPropertyChanged(nameof(IsCustom));
            }
        }

        public bool IsAvailableInLLEAPMenu
        {
            get { return this._availableInLLEAP; }

            set
            {
                this._availableInLLEAP = value;
                this.OnPropertyChanged(nameof(this.IsAvailableInLLEAPMenu));
            }
        }

        public string ImageSourceData
        {
            get { return this._imageSourceData; }

            set
            {
                // The setter also raises ImageSource, so a bound preview reads the getter again.
                this._imageSourceData = value;
                this.OnPropertyChanged(nameof(this.ImageSourceData));
                this.OnPropertyChanged(nameof(this.ImageSource));
            }
        }

        /// <summary>
        /// Returns null when the data is empty or nothing is found. The image is decoded again on
        /// each read and converted to a WPF bitmap; the stream and the bitmap are both disposed
        /// afterwards.
        /// </summary>
        public virtual System.Windows.Media.ImageSource ImageSource
        {
            get
            {
                if (this._imageSourceData == null || this._imageSourceData == "")
                {
                    return (null);
                }

                System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LaunchPortal.Resources." + this._imageSourceData);
                if (stream == null && System.IO.File.Exists(this._imageSourceData))
                {
                    stream = System.IO.File.OpenRead(this._imageSourceData);
                }

                if (stream == null)
                {
                    // This is where BrowseImage puts copied icons: for example "icon_logo.png" is
                    // looked for inside the Source folder, which is created here if missing.
                    string file = System.IO.Path.Combine(ViewModels.FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.Source, create: true), this._imageSourceData);
                    if (System.IO.File.Exists(file))
                    {
                        stream = System.IO.File.OpenRead(file);
                    }
                }

                if (stream == null)
                {
                    return (null);
                }

                using (stream)
                using (var bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream))
                {
                    return (Helpers.BitmapConversion.ToWpfBitmap(bitmap));
                }
            }
        }

        /// <summary>
        /// Uses the same lookup as ImageSource for the fixed name Tile_Background.png, but without
        /// the Source folder step; a new brush is built on every read.
        /// </summary>
        public virtual System.Windows.Media.ImageBrush BackgroundBrush
        {
            get
            {
                string imageFile = "Tile_Background.png";
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("LaunchPortal.Resources." + imageFile);
                if (stream == null && File.Exists(imageFile))
                {
                    stream = File.OpenRead(imageFile);
                }

                if (stream == null)
                {
                    return (null);
                }

                using (stream)
                using (var bitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(stream))
                {
                    return (new System.Windows.Media.ImageBrush(Helpers.BitmapConversion.ToWpfBitmap(bitmap)));
                }
            }
        }

        public ICommand OKCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand BrowseImageCommand { get; set; }
        public ICommand BrowseExeCommand { get; set; }

        public ObservableCollection<string> CategoryList { get; set; }
        public ObservableCollection<int> ColumnWidthList { get; set; }
        public ObservableCollection<string> ColumnZoomList { get; set; }
        public ObservableCollection<string> TileSizeList { get; set; }

        /// <summary>
        /// Returns false, which keeps the dialog open, when the name is empty or there is no node
        /// to write to. Otherwise it writes the form into TargetNode and returns true.
        /// </summary>
        private bool Save()
        {
            if (this.DisplayName == "")
            {
                System.Windows.Forms.MessageBox.Show(Properties.Resources.Error_MustHaveDisplayname);
                return false;
            }

            // Only custom edits may create a new node: a tile is added under the selected category
            // by name, a category under the root.
            if (this.IsCustom && this.TargetNode == null && this.DisplayName != "")
            {
                TargetNode = Handler.AddNode(this.IsCategory ? Handler.GetRootNode().DisplayName : Category);
            }
            // A non-custom form without a node ends here, because only custom forms create one.
            if (this.TargetNode == null)
            {
                System.Windows.Forms.MessageBox.Show(Properties.Resources.Error_NoTarget);
                return false;
            }

            // Categories take the name (custom only), the zoom and the column count. Tiles take
            // the name, image, executable, category and LLEAP flag (custom only), plus a size in
            // every case.
            if (this.IsCategory)
            {
                if (this.IsCustom)
                {
                    this.TargetNode.NodeData.DisplayName = this.DisplayName;
                }


                // The number is the text before '%': "125 %" gives "125 ", which int.Parse reads
                // as 125 because its default style allows trailing white space.
                this.TargetNode.NodeData.ChildZoom = int.Parse(ColumnZoom.Substring(0, ColumnZoom.IndexOf('%')));
                this.TargetNode.NodeData.Columns = this.ColumnWidth;
                // NodeData was changed directly, so the node is told to raise its own Width,
                // Height and DisplayName notifications.
                this.TargetNode.OnPropertyChanged(nameof(this.TargetNode.Width));
                this.TargetNode.OnPropertyChanged(nameof(this.TargetNode.Height));
                this.TargetNode.OnPropertyChanged(nameof(this.TargetNode.DisplayName));
            }
            else
            {
                if (this.IsCustom)
                {
                    this.TargetNode.NodeData.DisplayName = this.DisplayName;
                    this.TargetNode.NodeData.Image = this.ImageSourceData;
                    this.TargetNode.NodeData.ExecutablePath = this.Executable;
                    // Moving to another category means finding the sibling of the current parent
                    // by display name, then re-pointing ParentID and Parent and moving the node
                    // between child lists. If no name matches, the node stays where it is.
                    if (this.TargetNode.Parent != null && this.TargetNode.Parent.Parent != null)
                    {
                        foreach (ApplicationNode childNode in this.TargetNode.Parent.Parent.ChildNodes)
                        {
                            if (childNode.DisplayName == this.Category)
                            {
                                this.TargetNode.NodeData.ParentID = childNode.NodeData.ID;
                                this.TargetNode.Parent.ChildNodes.Remove(this.TargetNode);
                                childNode.ChildNodes.Add(this.TargetNode);
                                this.TargetNode.Parent = childNode;
                                break;
                            }
                        }
                    }

                    this.TargetNode.NodeData.IsLLEAPMenuItem = this.IsAvailableInLLEAPMenu;
                }

                // The cases mirror the constructor's mapping; for example Large stores 2 columns
                // by 1 row, and Small stores 1 column by 0.5 rows.
                switch (this._tileSizeMap[this.TileSize])
                {
                    case TileSizeEnum.ExtraLarge:
                        this.TargetNode.NodeData.Columns = 2d;
                        this.TargetNode.NodeData.Rows = 2d;
                        break;

                    case TileSizeEnum.Large:
                        this.TargetNode.NodeData.Columns = 2d;
                        this.TargetNode.NodeData.Rows = 1d;
                        break;

                    case TileSizeEnum.Medium:
                        this.TargetNode.NodeData.Columns = 1d;
                        this.TargetNode.NodeData.Rows = 1d;
                        break;

                    case TileSizeEnum.Small:
                        this.TargetNode.NodeData.Columns = 1d;
                        this.TargetNode.NodeData.Rows = 0.5d;
                        break;
                }
            }

            if (this.TargetNode != null)
            {
                this.TargetNode.Sort();
            }

            // The parent is sorted and EditMode is set only when the node has a parent.
            if (this.TargetNode != null && this.TargetNode.Parent != null)
            {
                this.TargetNode.Parent.Sort();
                this.TargetNode.EditMode = true;
            }

            this.Handler.NodesUpdated();
            // With TargetNode null the next OnShow clears the form, and another Save would have to
            // create a new node.
            this.TargetNode = null;

            return true;
        }

        private void Close()
        {
            Window.Close();
        }

        /// <summary>
        /// The form for a new tile or category (the "+" node, whose editor is kept) opens empty.
        /// </summary>
        public override void OnShow()
        {
            if (this.TargetNode == null)
            {
                this.Clear();
            }
        }

        /// <summary>
        /// Copies the chosen image into the Source folder as "icon_" plus its file name, replacing
        /// any file of that name, and stores only that name; for example logo.png becomes
        /// icon_logo.png. The folder is not created here. If it is missing or the copy fails in any
        /// other way, the full chosen path is stored instead, and ImageSource finds it as a file
        /// path.
        /// </summary>
        private void BrowseImage()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog
            {
                Title = Properties.Resources.OpenFile_BrowseImage,
                CheckFileExists = true,
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.gif"
            };
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    string folder = ViewModels.FolderPathEditor_ViewModel.FileLocationManager.GetPath(FileLocationEnum.Source, create: false);
                    string filename = "icon_" + System.IO.Path.GetFileName(ofd.FileName);
                    System.IO.File.Copy(ofd.FileName, System.IO.Path.Combine(folder, filename), true);
                    ImageSourceData = filename;
                }
                catch
                {
                    ImageSourceData = ofd.FileName;
                }
            }
        }

        /// <summary>
        /// Any existing file is accepted, and its full path is stored as it is.
        /// </summary>
        private void BrowseExec()
        {
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog
            {
                Title = Properties.Resources.OpenFile_BrowseExec,
                Filter = "Executable or file|*.*",
                CheckFileExists = true
            };
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Executable = ofd.FileName;
            }
        }


        /// <summary>
        /// Restores the new-node defaults; Category, IsCustom and IsCategory keep their current
        /// values.
        /// </summary>
        public void Clear()
        {
            this.DisplayName = "";
            this.TileSize = Properties.Resources.TileSize_Medium;
            this.ColumnWidth = 3;
            this.ColumnZoom = "100 %";
            this.ImageSourceData = "";
            this.Executable = "";
            this.IsAvailableInLLEAPMenu = false;
            // With TargetNode null, Save creates a node again when IsCustom is set.
            this.TargetNode = null;
        }
    }
}
