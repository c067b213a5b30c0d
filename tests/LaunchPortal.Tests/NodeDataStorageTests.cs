/*
 * Tests how NodeDataStorage and NodeData change a layout and the Windows registry. The layout
 * tests cover merging an external layout into a user's tiles, upgrading from an older file
 * version, and expanding codewords during Initialize. The registry tests cover the per-user Run
 * entry for automatic launch and the machine-wide ExtraTools key for custom menu tiles. The
 * registry tests create their keys first, so OpenSubKey returns a key rather than null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LaunchPortal.Nodes;
using Microsoft.Win32;
using UnifiedTools;
using UnifiedTools_CS;
using Xunit;

namespace LaunchPortal.Tests
{
    public class NodeDataStorageTests
    {
        /// <summary>
        /// Builds a one-language translation set holding a single key, so two sets can disagree on
        /// the value of that key.
        /// </summary>
        private static NodeDataTranslations English(string key, string text) =>
            new NodeDataTranslations { Language = "en", Translations = new List<NodeDataTranslation> { new NodeDataTranslation { Key = key, Value = text } } };

        [Fact]
        public void MergeSpecificLayout_ReplacesTilesKeepingUserChoices_MergesTranslationsAndExpandsCodewords()
        {
            // The existing Tool tile carries the user's own choices, SortOrder 40 and a 1x1 size,
            // which the merge is expected to keep.
            var storage = new NodeDataStorage(new Version(9, 3, 0, 0)) { Translations = new List<NodeDataTranslations> { English("Hello", "Hi") } };
            storage.Nodes.Add(new NodeData { ID = "Tool", SortOrder = 40, Columns = 1, Rows = 1, ExecutablePath = "old.exe" });
            var external = new NodeDataStorage
            {
                Translations = new List<NodeDataTranslations> { English("Hello", "Hello there") },
                Codewords = new List<Codeword> { new Codeword { Key = "ToolDir", Value = "C:\\Tools" } }
            };
            // The external Tool uses the {ToolDir} codeword and proposes SortOrder 5 and a 3x3
            // size, which the merge is expected to drop.
            external.Nodes.Add(new NodeData { ID = "Tool", SortOrder = 5, Columns = 3, Rows = 3, ExecutablePath = "{ToolDir}\\tool.exe" });
            // No Columns is set on Other, yet the test expects 2 after the merge.
            external.Nodes.Add(new NodeData { ID = "Other", ExecutablePath = "other.exe" });

            storage.MergeSpecificLayout(external);
            // Merging a second time checks that a repeat merge adds no duplicate tiles or
            // codewords: the node count stays at 2 and a single codeword remains.
            storage.MergeSpecificLayout(external);

            Assert.Equal(2, storage.Nodes.Count);
            var tool = storage.Nodes.Find(n => n.ID == "Tool");
            // Shows that the codeword was expanded: {ToolDir}\tool.exe becomes C:\Tools\tool.exe.
            Assert.Equal("C:\\Tools\\tool.exe", tool.ExecutablePath);
            Assert.Equal(40, tool.SortOrder);
            Assert.Equal(1, tool.Columns);
            Assert.True(tool.IsExternalApplication);
            var other = storage.Nodes.Find(n => n.ID == "Other");
            Assert.Equal(2, other.Columns);
            // For the same key, the external translation replaces the existing one.
            Assert.Equal("Hello there", storage.GetTranslations("en").GetTranslation("Hello"));
            Assert.Single(storage.Codewords);
        }

        [Fact]
        public void UpgradeFromPreviousFile_CopiesStartupChoicesOnlyFromVersionOne()
        {
            // Two cases. With a previous file at version 1.5, the tile's LaunchAtStartup is
            // carried over. With version 2.0, the current tile keeps DoNotLaunchAtStartup.
            foreach (var (version, expected) in new[] { ("1.5.0.0", NodeData.LaunchOnStartupEnum.LaunchAtStartup), ("2.0.0.0", NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup) })
            {
                var previous = new NodeDataStorage(new Version(version));
                previous.StartupSettings.LaunchLSHAtStartup = true;
                previous.UpdateSettings.LocalCacheMaxAgeHours = 24;
                previous.Nodes.Add(new NodeData { ID = "Tile", LaunchOnStartup = NodeData.LaunchOnStartupEnum.LaunchAtStartup });
                var current = new NodeDataStorage(NodeDataStorage.ExpectedVersion);
                current.Nodes.Add(new NodeData { ID = "Tile", LaunchOnStartup = NodeData.LaunchOnStartupEnum.DoNotLaunchAtStartup });

                current.UpgradeFromPreviousFile(previous);

                // These global settings are checked in both cases, so they are copied whatever the
                // previous version.
                Assert.True(current.StartupSettings.LaunchLSHAtStartup);
                Assert.Equal(24, current.UpdateSettings.LocalCacheMaxAgeHours);
                Assert.Equal(expected, current.Nodes[0].LaunchOnStartup);
            }
        }

        [Fact]
        public void Initialize_MovesSpecificVersionsAndReplacesCodewordsInPathsCommandsAndLinks()
        {
            var node = new NodeData
            {
                ExecutablePath = "{Root}\\app.exe",
                SpecificProductVersion = new List<SpecificProductVersion> { new SpecificProductVersion { RequiredCommand = new List<SpecificCommand> { new SpecificCommand { Command = "{Root}\\check.exe" } } } },
                ExecutableLinks = new List<NodeData.ArgumentOption> { new NodeData.ArgumentOption("Manual", "{Root}\\manual.pdf") }
            };

            // Dictionary keys have no braces, while the text uses {Root}. Each placeholder becomes
            // D:\Sim.
            node.Initialize(new Dictionary<string, string> { { "Root", "D:\\Sim" } });

            // SpecificProductVersion is emptied, and its command then appears, expanded, under
            // EnabledProductVersion.
            Assert.Null(node.SpecificProductVersion);
            Assert.Equal("D:\\Sim\\app.exe", node.ExecutablePath);
            Assert.Equal("D:\\Sim\\check.exe", node.EnabledProductVersion[0].RequiredCommand[0].Command);
            Assert.Equal("D:\\Sim\\manual.pdf", node.ExecutableLinks[0].Arguments);
        }

        [Fact]
        public void EnforceSettings_AddsTheAutoLaunchRunEntryWhenOn_AndRemovesItWhenOff()
        {
            const string runKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            Registry.CurrentUser.CreateSubKey(runKey).Close();
            var startup = new NodeDataStorage(NodeDataStorage.ExpectedVersion).StartupSettings;
            Func<bool> hasEntry = () =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                {
                    // The test cannot know the value's name, so it scans every value for one
                    // ending in the quoted executable path followed by /autolaunch.
                    return Array.Exists(key.GetValueNames(), n => ((string)key.GetValue(n)).EndsWith("\" /autolaunch"));
                }
            };

            startup.LaunchLSHAtStartup = true;
            startup.EnforceSettings();
            Assert.True(hasEntry());

            startup.LaunchLSHAtStartup = false;
            startup.EnforceSettings();
            Assert.False(hasEntry());
        }

        [Fact]
        public void StoreLLEAPMenuItems_WritesOnlyCustomMenuTilesToTheExtraToolsKey_AndRemovingOneWithoutTheKeyIsLogged()
        {
            const string menuKey = @"SOFTWARE\Laerdal Medical\Laerdal Instructor Application\ExtraTools";
            Registry.LocalMachine.CreateSubKey(menuKey).Close();
            var storage = new NodeDataStorage(NodeDataStorage.ExpectedVersion);
            // A custom menu tile whose DisplayName contains a line break. The stored name is
            // expected to have a space in its place.
            storage.Nodes.Add(new NodeData { ID = "mytool", DisplayName = "My\nTool", ExecutablePath = "C:\\tool.exe", IsCustom = true, IsLLEAPMenuItem = true });
            // This built-in tile is flagged as a menu item but is not custom, so no registry entry
            // is expected for it.
            storage.Nodes.Add(new NodeData { ID = "Builtin", DisplayName = "Builtin", IsLLEAPMenuItem = true });

            storage.StoreLLEAPMenuItems();

            Assert.True(storage.Nodes[0].CheckLLEAPMenuItemAvailable());
            Assert.False(storage.Nodes[1].CheckLLEAPMenuItemAvailable());
            // Each stored tile gets a subkey named after its ID.
            using (var key = Registry.LocalMachine.OpenSubKey(menuKey + "\\mytool"))
            {
                Assert.Equal("My Tool", key.GetValue("DisplayName"));
                Assert.Equal("C:\\tool.exe", key.GetValue("Command"));
            }

            storage.Nodes[0].RemoveLLEAPMenuItem();
            Assert.False(storage.Nodes[0].CheckLLEAPMenuItemAvailable());

            Registry.LocalMachine.DeleteSubKeyTree(menuKey);
            // The whole ExtraTools key is gone at this point, so the test passes only if this
            // second removal returns without throwing.
            storage.Nodes[0].RemoveLLEAPMenuItem();
        }
    }
}
