/*
 * Tests the update checks. The patch list is read from a fixed file with a local cache governed by
 * LocalCacheMaxAgeHours, including after a failed fetch. The SimPad JSON feed parser is tested
 * with escapes, SPU version extraction runs through a shell script placed as 7z.exe, and
 * AutoUpdateManager's download reports completion through its event. The patch tests write the
 * list file, call CheckForPatches with force on or off, and then compare the returned names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using LaunchPortal.AutoUpdate;
using LaunchPortal.Nodes;
using UnifiedTools;
using UpdaterHelper;
using Xunit;

namespace LaunchPortal.Tests
{
    public class UpdatesTests
    {
        // The test App.config points patchLocation at this file.
        private static readonly string PatchFile = "/tmp/LaunchPortal.Tests/patches.xml";

        private static void WritePatchList(params string[] names)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PatchFile));
            var list = new PatchProductContainer { Patches = names.Select(n => new PatchProductInfo { PatchName = n, PatchDescription = n + " fix", DownloadURL = "file:///tmp/" + n + ".exe" }).ToList() };
            using (var writer = File.CreateText(PatchFile))
            {
                new XmlSerializer(typeof(PatchProductContainer)).Serialize(writer, list);
            }
        }

        private static string[] Names(PatchUpdateContainer container) => container.Updates.Patches.Select(p => p.PatchName).ToArray();

        [Fact]
        public void CheckForPatches_ReadsThePatchListAndFollowsTheCacheAge()
        {
            // 168 hours is one week, so a cached list stays fresh for the whole test.
            var settings = new UpdateSettings { LocalCacheMaxAgeHours = 168 };
            WritePatchList("First");
            // The true argument forces a fetch, which fills the cache from the file.
            var container = PatchUpdateContainer.CheckForPatches(settings, true);
            Assert.Equal(new[] { "First" }, Names(container));
            // Each patch also gets an updater keyed by its name, which carries the download URL.
            Assert.Equal("file:///tmp/First.exe", container.PatchUpdaters["First"].updateURL);

            WritePatchList("Second");
            // Without forcing, the one-week cache still answers with First, even though the file
            // now says Second.
            Assert.Equal(new[] { "First" }, Names(PatchUpdateContainer.CheckForPatches(settings, false)));
            settings.LocalCacheMaxAgeHours = -1;
            // A negative age still keeps the cached list, so it does not mean "always refetch".
            Assert.Equal(new[] { "First" }, Names(PatchUpdateContainer.CheckForPatches(settings, false)));
            settings.LocalCacheMaxAgeHours = 0;
            // An age of zero makes the cache stale at once, so the new file is read.
            Assert.Equal(new[] { "Second" }, Names(PatchUpdateContainer.CheckForPatches(settings, false)));
        }

        [Fact]
        public void CheckForPatches_AfterAFailedFetchChecksAgain()
        {
            // This test uses its own BetaSelection value, distinct from the one in the previous
            // test.
            var settings = new UpdateSettings { LocalCacheMaxAgeHours = 168, BetaSelection = "failed" };
            File.Delete(PatchFile);
            // With the file removed, the forced fetch yields an empty list rather than throwing.
            Assert.Empty(PatchUpdateContainer.CheckForPatches(settings, true).Updates.Patches);

            WritePatchList("Later");
            // The fetch is not forced and the cache age is a week, yet the new list is read, so an
            // empty result from a failed fetch is not served from cache.
            Assert.Equal(new[] { "Later" }, Names(PatchUpdateContainer.CheckForPatches(settings, false)));
        }

        [Fact]
        public void SimPadFeed_ParsesEscapedStringsAndNumbers()
        {
            // The url holds escaped slashes and a space, and info holds escaped quotes and a
            // newline.
            var feed = JSON.Parse("{\"updates\":[{\"simpadtype\":\"x86\",\"version\":\"4.45.2.0\",\"url\":\"http:\\/\\/example.com\\/a b.spu\",\"md5\":\"ab\",\"info\":\"say \\\"hi\\\"\\nnow\"}]}");

            var update = feed.Children["updates"].Children.Values.Single();
            Assert.Equal("x86", update.Children["simpadtype"].Value);
            Assert.Equal("4.45.2.0", update.Children["version"].Value);
            // Each \/ becomes a plain slash, and the space is kept as it is.
            Assert.Equal("http://example.com/a b.spu", update.Children["url"].Value);
            Assert.Equal("say \"hi\"\nnow", update.Children["info"].Value);
        }

        [Fact]
        public void SimPadFeed_DecodesTabAndUnicodeEscapes()
        {
            var feed = JSON.Parse("{\"info\":\"a\\tb \\u00e9t\\u00E9\"}");

            Assert.Equal("a\tb \u00e9t\u00e9", feed.Children["info"].Value);
        }

        [Fact]
        public void ExtractSPUVersion_ReadsTheVersionAfterTheLastDash()
        {
            string sfnw = ApplicationNodeTests.Install(InstallationManager.InstallationEnum.SFNW);
            string sevenZip = Path.Combine(sfnw, "7z.exe");
            // The archive tool writes the packed version file into the -o folder.
            File.WriteAllText(sevenZip, "#!/bin/sh\nfor a in \"$@\"; do case \"$a\" in -o*) printf 'x86-4.45.2.0' > \"${a#-o}/vs2_sysversion\";; esac; done\n");
            // Without the execute bit, the script could not be started as a program.
            System.Diagnostics.Process.Start("chmod", "+x \"" + sevenZip + "\"").WaitForExit();

            Assert.Equal(new Version(4, 45, 2, 0), SimPadLinkboxUpdateContainer.ExtractSPUVersion("SimPad-update.spu"));
        }

        [Fact]
        public void Download_ReportsCompletion()
        {
            string source = Path.Combine(Path.GetTempPath(), "LaunchPortalTests", "installer.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(source));
            // 300000 bytes, each the index cast to a byte, so the values repeat from 0 to 255.
            File.WriteAllBytes(source, Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
            var manager = AutoUpdateManager.Get();
            string url = new Uri(source).AbsoluteUri;
            string target = manager.GetTargetFile("TestProduct", url, "2.0");
            // Removes any target and .info file left by an earlier run, so the completion seen
            // comes from this download.
            File.Delete(target);
            File.Delete(target + ".info");
            var done = new ManualResetEventSlim();
            DownloadInfo completed = null;
            Action<DownloadInfo> onComplete = info => { completed = info; done.Set(); };
            manager.DownloadComplete += onComplete;
            try
            {
                manager.Download("TestProduct", url, target, "2.0");

                // Waits at most ten seconds for the event, so a download that never finishes fails
                // the test instead of hanging it.
                Assert.True(done.Wait(10000));
                Assert.Equal(target, completed.target);
            }
            finally
            {
                // Detaches the handler, so it does not stay attached to the manager after the test
                // ends.
                manager.DownloadComplete -= onComplete;
            }
        }
    }
}
