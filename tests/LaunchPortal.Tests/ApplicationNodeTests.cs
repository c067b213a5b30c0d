using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LaunchPortal.Nodes;
using Microsoft.Win32;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace LaunchPortal.Tests
{
    public class ApplicationNodeTests
    {
        /// <summary>Registers a product as installed in a new folder, the way the installers do.</summary>
        internal static string Install(InstallationManager.InstallationEnum product, string version = "1.0.0.0")
        {
            string folder = Path.Combine(Path.GetTempPath(), "LaunchPortalTests", product + "_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Zalrevel Medical\" + product))
            {
                key.SetValue("InstallPath", folder);
                key.SetValue("Version", version);
            }
            InstallationManager.Instance.Initialize();
            return folder;
        }

        internal static void Uninstall(InstallationManager.InstallationEnum product)
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Zalrevel Medical\" + product, false);
            InstallationManager.Instance.Initialize();
        }

        private static ApplicationNode Tree()
        {
            var root = new ApplicationNode("RootNode", null);
            var category = new ApplicationNode(new NodeData { ID = "Cat", ParentID = "RootNode", DisplayName = "Category", Columns = 2, Rows = 1 }, null) { Parent = root };
            root.ChildNodes.Add(category);
            foreach (var (id, order) in new[] { ("B", 20), ("A", 10), ("C", 30) })
            {
                category.ChildNodes.Add(new ApplicationNode(new NodeData { ID = id, ParentID = "Cat", DisplayName = "Tile " + id, SortOrder = order, Columns = 1, Rows = 1 }, null) { Parent = category });
            }
            return root;
        }

        [Fact]
        public void TileTree_FindsSelfAndChildren_SortsBySortOrder_AndSizesFromColumns()
        {
            var root = Tree();
            var category = root.FindNode("Cat");

            Assert.Same(root, root.FindNode("RootNode"));
            Assert.Equal("B", root.FindNode("B").NodeData.ID);
            Assert.Null(root.FindNode("Missing"));
            Assert.Same(category, root.FindNodeName("Category"));
            Assert.Equal(new[] { "A", "B", "C" }, category.SortedChildNodes.Select(n => n.NodeData.ID));

            Assert.Equal(330, category.Width);
            Assert.Equal(160, category.Height);
            root.ChangeColumnSize(1, 1);
            Assert.Equal(500, category.Width);
            Assert.Equal(160, root.FindNode("A").Width);
        }

        [Fact]
        public void IsSelected_KeepsOneSelectedTile()
        {
            var root = Tree();
            root.FindNode("A").IsSelected = true;
            root.FindNode("B").IsSelected = true;

            Assert.False(root.FindNode("A").IsSelected);
            Assert.True(root.FindNode("B").IsSelected);
        }

        [Fact]
        public void GetIsVisible_FollowsInstalledProductsVersionsAndProgramFile()
        {
            string folder = Install(InstallationManager.InstallationEnum.SimViewer, "3.2.0.0");
            File.WriteAllText(Path.Combine(folder, "viewer.exe"), "");
            Uninstall(InstallationManager.InstallationEnum.SimManager);
            var root = Tree();
            var tile = root.FindNode("A");
            tile.NodeData.Installers = new List<InstallationManager.InstallationEnum> { InstallationManager.InstallationEnum.SimViewer };
            tile.NodeData.ExecutablePath = "viewer.exe";

            Assert.True(tile.GetIsVisible());
            Assert.Equal(Path.Combine(folder, "viewer.exe"), tile.ExecutablePath);

            tile.NodeData.ExecutablePath = "missing.exe";
            Assert.False(tile.GetIsVisible());

            tile.NodeData.ExecutablePath = "viewer.exe";
            tile.NodeData.DeniedProductVersion = new List<SpecificProductVersion> { new SpecificProductVersion(InstallationManager.InstallationEnum.SimViewer) { MinVersion = "3.0" } };
            Assert.False(tile.GetIsVisible());

            tile.NodeData.DeniedProductVersion = null;
            tile.NodeData.Installers = new List<InstallationManager.InstallationEnum> { InstallationManager.InstallationEnum.SimManager };
            Assert.False(tile.GetIsVisible());
            Assert.False(new ApplicationNode(tile.NodeData, null).GetIsVisible());
            tile.NodeData.EnabledProductVersion = new List<SpecificProductVersion> { new SpecificProductVersion(InstallationManager.InstallationEnum.SimViewer) };
            Assert.True(tile.GetIsVisible());
        }

        private static bool WaitFor(string file)
        {
            for (int i = 0; i < 100 && !File.Exists(file); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(file);
        }

        [Fact]
        public void Click_LaunchesTheProgramWithTheChosenArgumentOption_CommandFiles_AndElevatedLinks()
        {
            string folder = Path.Combine(Path.GetTempPath(), "LaunchPortalTests", "Click_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string script = Path.Combine(folder, "tool.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/$1.out\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            var node = new ApplicationNode(new NodeData
            {
                ExecutablePath = script,
                ExecutableArguments = new List<NodeData.ArgumentOption> { new NodeData.ArgumentOption("Normal", "first"), new NodeData.ArgumentOption("Legacy", "second") }
            }, null);

            node.Click(null);
            node.Click(node.NodeData.ExecutableArguments[1]);
            Assert.True(WaitFor(Path.Combine(folder, "first.out")));
            Assert.True(WaitFor(Path.Combine(folder, "second.out")));

            string commandFile = Path.Combine(folder, "command.txt");
            File.WriteAllText(commandFile, script + " fromtxt");
            new ApplicationNode(new NodeData { ExecutablePath = commandFile }, null).Click(null);
            Assert.True(WaitFor(Path.Combine(folder, "fromtxt.out")));
            File.WriteAllText(commandFile, script + "\r\n");
            new ApplicationNode(new NodeData { ExecutablePath = commandFile }, null).Click(null);
            Assert.True(WaitFor(Path.Combine(folder, ".out")));

            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            string collect = Path.Combine(folder, "logs", "collect.sh");
            File.WriteAllText(collect, "#!/bin/sh\ntouch collected.out\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + collect + "\"").WaitForExit();
            node.Click(new NodeData.ArgumentOption("Collect log files", "relative://tryelevate@" + Path.Combine("logs", "collect.sh")));
            Assert.True(WaitFor(Path.Combine(folder, "logs", "collected.out")));
        }
    }
}
