/*
 * Builds the layouts a user can pick from and writes the chosen one over the tiles settings file.
 * Each layout is a title plus the XML text of a NodeDataStorage: the full default settings, two
 * filtered variants, and one for each subfolder of LayoutResources merged with that folder's
 * Tiles.xml. Each layout is built in its own try block, so a failure is logged and only that
 * layout is left out. ApplyLayout backs up and replaces the settings files and asks the handler to
 * rebuild the tiles; the Apply command then closes the window.
 */
namespace LaunchPortal.ViewModels
{
    using LaunchPortal.Nodes;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Windows.Input;
    using System.Xml.Serialization;
    using UnifiedTools;

    /// <summary>
    /// A named layout; Data is the complete serialized settings XML that ApplyLayout writes to
    /// disk.
    /// </summary>
    public class LayoutItem
    {
        public string Title { get; set; }
        public string Data { get; set; }

        public LayoutItem(string aTitle, string aData)
        {
            Title = aTitle;
            Data = aData;
        }
    }

    public class SelectLayoutWindow_ViewModel
    {
        private IApplicationHandler _application;

        public System.Action RequestClose;
        public List<LayoutItem> Layouts { get; set; }
        public LayoutItem SelectedLayout { get; set; }

        public bool ClearCustomSettings { get; set; }

        public ICommand ApplyCommand { get; set; }

        /// <summary>
        /// The list is sorted by title at the end, so its order does not follow the order in which
        /// the layouts are built.
        /// </summary>
        public SelectLayoutWindow_ViewModel(IApplicationHandler appHandler, Action closeRequest)
        {
            RequestClose = closeRequest;
            this.ClearCustomSettings = false;

            this.ApplyCommand = new Command(() => true, o =>
            {
                this.OnApply();
            });

            this._application = appHandler;

            this.Layouts = new List<LayoutItem>();
            try
            {
                XmlSerializer allSerializer = new XmlSerializer(typeof(NodeDataStorage));
                // The default layout is the settings exactly as CreateSettings returns them, with
                // no nodes removed.
                NodeDataStorage all = this._application.CreateSettings(null, false);
                MemoryStream allMs = new MemoryStream();
                allSerializer.Serialize(allMs, all);
                Layouts.Add(new LayoutItem(Properties.Resources.LayoutDefault_Title, Encoding.UTF8.GetString(allMs.ToArray())));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
            }

            try
            {
                XmlSerializer s = new XmlSerializer(typeof(NodeDataStorage));
                NodeDataStorage storage = this._application.CreateSettings(null, false);

                // Nodes are collected first and removed afterwards, because removing from
                // storage.Nodes while iterating it would throw. A node can be added to the list more
                // than once; removing it again is harmless.
                List<NodeData> toRemove = new List<NodeData>();
                foreach (NodeData nd in storage.Nodes)
                {
                    // This variant drops the Explore node and its direct children, the UIA node,
                    // every node whose first installer is UIA, and all direct children of Design
                    // except SimViewer. It also sets Simulate to 2 columns. Only direct children
                    // are matched through ParentID, so deeper descendants stay in storage.
                    if ((nd.ID == "Explore") || (nd.ParentID == "Explore"))
                    {
                        toRemove.Add(nd);
                    }

                    if ((nd.ID == "UIA") || (nd.Installers != null && nd.Installers.Count > 0 && nd.Installers[0] == InstallationManager.InstallationEnum.UIA))
                    {
                        toRemove.Add(nd);
                    }

                    if ((nd.ID != "SimViewer") && (nd.ParentID == "Design"))
                    {
                        toRemove.Add(nd);
                    }

                    if (nd.ID == "Simulate")
                    {
                        nd.Columns = 2;
                    }
                }

                foreach (NodeData nd in toRemove)
                {
                    storage.Nodes.Remove(nd);
                }

                // LayoutID is set to the same title the item is listed under.
                storage.LayoutID = Properties.Resources.LayoutPM_Title;
                MemoryStream ms = new MemoryStream();
                s.Serialize(ms, storage);
                Layouts.Add(new LayoutItem(Properties.Resources.LayoutPM_Title, Encoding.UTF8.GetString(ms.ToArray())));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
            }

            try
            {
                XmlSerializer s = new XmlSerializer(typeof(NodeDataStorage));
                NodeDataStorage storage = this._application.CreateSettings(null, false);

                List<NodeData> toRemove = new List<NodeData>();
                foreach (NodeData nd in storage.Nodes)
                {
                    // The simplified variant removes Explore and its direct children, the direct
                    // children of Simulate except UIA, those of Design except SimViewer, and all
                    // direct children of Setup.
                    if ((nd.ID == "Explore") || (nd.ParentID == "Explore"))
                    {
                        toRemove.Add(nd);
                    }

                    if ((nd.ID != "UIA") && (nd.ParentID == "Simulate"))
                    {
                        toRemove.Add(nd);
                    }

                    if ((nd.ID != "SimViewer") && (nd.ParentID == "Design"))
                    {
                        toRemove.Add(nd);
                    }

                    if ((nd.ParentID == "Setup"))
                    {
                        toRemove.Add(nd);
                    }
                }

                foreach (NodeData nd in toRemove)
                {
                    storage.Nodes.Remove(nd);
                }

                storage.LayoutID = Properties.Resources.LayoutSimplified_Title;
                MemoryStream ms = new MemoryStream();
                s.Serialize(ms, storage);
                Layouts.Add(new LayoutItem(Properties.Resources.LayoutSimplified_Title, Encoding.UTF8.GetString(ms.ToArray())));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
            }

            try
            {
                string exeFolder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                // GetDirectories throws when the LayoutResources folder does not exist. The outer
                // catch logs that, and the constructor still finishes with the built-in layouts.
                foreach (string folder in Directory.GetDirectories(Path.Combine(exeFolder, "LayoutResources")))
                {
                    // The inner try limits the effect of a bad folder, such as one without a
                    // readable Tiles.xml, to that folder alone; the other folders still load.
                    try
                    {
                        string layoutName = Path.GetFileName(folder);
                        string tilesFile = Path.Combine(folder, "Tiles.xml");

                        XmlSerializer s = new XmlSerializer(typeof(NodeDataStorage));
                        NodeDataStorage storage = this._application.CreateSettings(null, false);

                        List<NodeData> toRemove = new List<NodeData>();
                        // Starts from the same filtered tree as the simplified layout, then passes
                        // the folder's Tiles.xml to MergeSpecificLayout.
                        foreach (NodeData nd in storage.Nodes)
                        {
                            if ((nd.ID == "Explore") || (nd.ParentID == "Explore"))
                            {
                                toRemove.Add(nd);
                            }

                            if ((nd.ID != "UIA") && (nd.ParentID == "Simulate"))
                            {
                                toRemove.Add(nd);
                            }

                            if ((nd.ID != "SimViewer") && (nd.ParentID == "Design"))
                            {
                                toRemove.Add(nd);
                            }

                            if ((nd.ParentID == "Setup"))
                            {
                                toRemove.Add(nd);
                            }
                        }

                        foreach (NodeData nd in toRemove)
                        {
                            storage.Nodes.Remove(nd);
                        }

                        using (FileStream fs = File.OpenRead(tilesFile))
                        {
                            NodeDataStorage specificLayout = s.Deserialize(fs) as NodeDataStorage;
                            storage.MergeSpecificLayout(specificLayout);
                        }

                        // The folder name serves as both LayoutID and title; for example a folder
                        // named Training gives a layout titled Training.
                        storage.LayoutID = layoutName;
                        MemoryStream ms = new MemoryStream();
                        s.Serialize(ms, storage);

                        Layouts.Add(new LayoutItem(layoutName, Encoding.UTF8.GetString(ms.ToArray())));
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception");
            }

            // Sorted by title with string.CompareTo, which compares using the current culture.
            this.Layouts.Sort((a, b) => a.Title.CompareTo(b.Title));
        }

        /// <summary>
        /// Files are changed before RebuildTiles is called. With ClearCustomSettings the custom
        /// file is removed; with a selected layout the main file is replaced by that layout's XML.
        /// Each removed file is first copied to the same name plus ".bak", replacing the previous
        /// copy, so only the latest backup is kept. With no selection and no clearing, the tiles
        /// are only rebuilt.
        /// </summary>
        public void ApplyLayout()

        {
            if (this.ClearCustomSettings)
            {
                string tilesFilename = this._application.GetCustomFilename();
                if (System.IO.File.Exists(tilesFilename))
                {
                    System.IO.File.Copy(tilesFilename, tilesFilename + ".bak", true);
                    System.IO.File.Delete(tilesFilename);
                }
            }

            if (this.SelectedLayout != null)
            {
                string tilesFilename = this._application.GetFilename();
                if (System.IO.File.Exists(tilesFilename))
                {
                    System.IO.File.Copy(tilesFilename, tilesFilename + ".bak", true);
                    System.IO.File.Delete(tilesFilename);
                }

                System.IO.File.WriteAllText(tilesFilename, this.SelectedLayout.Data);
            }
            _application.RebuildTiles();
        }

        /// <summary>
        /// Applies the layout first, then invokes the close action supplied by the owner.
        /// </summary>
        private void OnApply()
        {
            this.ApplyLayout();

            this.RequestClose.Invoke();
        }
    }
}
