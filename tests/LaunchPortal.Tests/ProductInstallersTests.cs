/*
 * Tests that ProductInstallers loads installer definitions from a products folder. The folder is
 * named in a path file under common application data. The test points that file at a fresh
 * temporary folder holding one products.xml. It keeps the file's old content and puts it back in
 * the finally block. It then expects UpdateAvailableUpdates to throw only when it reaches WPF
 * types, and checks the definitions that were loaded before that point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LaunchPortal.ViewModels;
using UnifiedTools;
using Xunit;

namespace LaunchPortal.Tests
{
    public class ProductInstallersTests
    {
        [Fact]
        public void UpdateAvailableUpdates_ReadsInstallerDefinitionsFromTheProductsFolder()
        {
            // The path file whose content names the products folder. The test overwrites it and
            // restores it afterwards.
            string pathFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalrevel Medical", "ProductInstallation", "productspath.txt");
            // The "N" GUID format gives 32 hex digits with no hyphens, so each run gets its own
            // folder.
            string products = Path.Combine(Path.GetTempPath(), "LaunchPortalTests", "Products_" + Guid.NewGuid().ToString("N"));
            string toolDir = Path.Combine(products, "Tool");
            Directory.CreateDirectory(toolDir);
            // Two local definitions. One is a plain tool, and one has the RQI product title so it
            // can be matched against a definition of the same title.
            var collection = new ProductInstallerDefinitionCollection
            {
                Definitions = new List<ProductInstallerDefinition>
                {
                    new ProductInstallerDefinition { PatchName = "Local Tool", DownloadURL = "ToolSetup.exe", LocalVersionFile = "version.txt", InstallationProcedure = new InstallationProcedure() },
                    new ProductInstallerDefinition { PatchName = Properties.Resources.Product_Title_RQI, PatchDescription = "Local RQI", InstallationProcedure = new InstallationProcedure() }
                }
            };
            using (var writer = File.CreateText(Path.Combine(toolDir, "products.xml")))
            {
                new XmlSerializer(typeof(ProductInstallerDefinitionCollection)).Serialize(writer, collection);
            }
            // Null records that no path file existed, so the finally block deletes the file
            // instead of rewriting it.
            string previous = File.Exists(pathFile) ? File.ReadAllText(pathFile) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(pathFile));
            File.WriteAllText(pathFile, products);
            var installers = new ProductInstallers();
            try
            {
                // The product view models that follow need WPF, which this machine lacks: the one failure expected.
                var missing = Assert.Throws<FileNotFoundException>(() => installers.UpdateAvailableUpdates(true));
                // Checks that the missing assembly is the WPF one, so that no other file is the
                // cause.
                Assert.StartsWith("PresentationFramework,", missing.FileName);
            }
            finally
            {
                if (previous == null) File.Delete(pathFile); else File.WriteAllText(pathFile, previous);
            }

            Assert.Equal("Local Tool", installers.Definitions[0].PatchName);
            // FolderPath is set to the folder holding the products.xml the definition came from.
            Assert.Equal(toolDir, installers.Definitions[0].InstallationProcedure.FolderPath);
            var rqi = installers.Definitions.Single(d => d.PatchName == Properties.Resources.Product_Title_RQI);
            // The RQI entry is found by title, and its description must be the local one.
            Assert.Equal("Local RQI", rqi.PatchDescription);
            Assert.Equal(toolDir, rqi.InstallationProcedure.FolderPath);
            // Six definitions in all, of which the test wrote only two.
            Assert.Equal(6, installers.Definitions.Count);
        }
    }
}
