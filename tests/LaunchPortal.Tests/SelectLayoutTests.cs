/*
 * Tests the layout selection window's apply step. The view model is given a handler whose settings
 * are a fixed seven-tile tree and whose files live in a per-instance temporary folder. Applying
 * the simplified layout should write a filtered tile list over the tiles file and keep the old
 * content as a .bak file. With the clear option on, it should also delete the custom tiles file,
 * ask for one tile rebuild and then call the close callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LaunchPortal.Nodes;
using LaunchPortal.ViewModels;
using Xunit;

namespace LaunchPortal.Tests
{
    public class SelectLayoutTests
    {
        /// <summary>The parts of the program that the layout window reaches: its settings and files.</summary>
        private class LayoutHandler : IApplicationHandler
        {
            /// <summary>
            /// A GUID-named folder per handler instance, so runs do not share files.
            /// </summary>
            public string Folder = Path.Combine(Path.GetTempPath(), "LaunchPortalTests", "Layout_" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Counts RebuildTiles calls, so the test can check that applying rebuilds exactly
            /// once.
            /// </summary>
            public int Rebuilds;

            /// <summary>
            /// Ignores both arguments and returns a new tree each time. Simulate, Setup and Explore
            /// sit under RootNode, with UIA and Monitor under Simulate, PathEditor under Setup and
            /// Forum under Explore.
            /// </summary>
            public NodeDataStorage CreateSettings(NodeDataStorage customStorage = null, bool save = true)
            {
                var storage = new NodeDataStorage(NodeDataStorage.ExpectedVersion);
                foreach (var (id, parent) in new[] { ("Simulate", "RootNode"), ("UIA", "Simulate"), ("Monitor", "Simulate"), ("Setup", "RootNode"), ("PathEditor", "Setup"), ("Explore", "RootNode"), ("Forum", "Explore") })
                {
                    storage.Nodes.Add(new NodeData { ID = id, ParentID = parent });
                }
                return storage;
            }

            public string GetFilename() => Path.Combine(Folder, "Tiles.xml");
            public string GetCustomFilename() => Path.Combine(Folder, "CustomTiles.xml");
            public void RebuildTiles() => Rebuilds++;

            /// <summary>
            /// Translation returns the key itself. The members below do nothing or return null, so
            /// the apply path passes only if it needs none of them.
            /// </summary>
            public string Translate(string key) => key;
            public void Minimize() { }
            public void RebuildVersions() { }
            public void ForceUpdatesCheck() { }
            public void NodesUpdated() { }
            public ApplicationNode GetRootNode() => null;
            public ApplicationNode AddNode(string categoryDisplayName) => null;
            public void RemoveNode(ApplicationNode node) { }
            public void ExecuteCustomProtocolURL(string URL) { }
            public NodeDataStorage GetSettings() => null;
            public NodeDataStorage LoadSettings(string specificFile = null) => null;
            public void SaveSettings(NodeDataStorage storage) { }
            public void SyncSimStore2020(Action<int> progress = null, Action doneCallback = null) { }
        }

        [Fact]
        public void ApplyLayout_WritesTheChosenLayoutOverTheTilesFileAndClearsCustomSettings()
        {
            var handler = new LayoutHandler();
            Directory.CreateDirectory(handler.Folder);
            // Both files are seeded with plain text, so the backup content and the deletion can be
            // checked directly.
            File.WriteAllText(handler.GetFilename(), "old tiles");
            File.WriteAllText(handler.GetCustomFilename(), "custom tiles");
            bool closed = false;
            var viewModel = new SelectLayoutWindow_ViewModel(handler, () => closed = true);

            // The layout is chosen by its resource title, which the layout list must contain
            // exactly once.
            viewModel.SelectedLayout = viewModel.Layouts.Single(l => l.Title == Properties.Resources.LayoutSimplified_Title);
            viewModel.ClearCustomSettings = true;
            viewModel.ApplyCommand.Execute(null);

            NodeDataStorage written;
            using (var reader = File.OpenRead(handler.GetFilename()))
            {
                written = (NodeDataStorage)new XmlSerializer(typeof(NodeDataStorage)).Deserialize(reader);
            }
            // Of the seven tiles, the simplified layout keeps only Simulate, UIA and Setup, in
            // that order. Monitor, PathEditor, Explore and Forum are dropped.
            Assert.Equal(new[] { "Simulate", "UIA", "Setup" }, written.Nodes.Select(n => n.ID));
            // The earlier tiles file is kept beside the new one, under the same name with .bak
            // added.
            Assert.Equal("old tiles", File.ReadAllText(handler.GetFilename() + ".bak"));
            Assert.False(File.Exists(handler.GetCustomFilename()));
            Assert.Equal(1, handler.Rebuilds);
            Assert.True(closed);
            Assert.Equal(3, viewModel.Layouts.Count);
        }
    }
}
