/*
 * Tests the program's web jobs end to end. Each test builds a web folder, an IIS configuration or
 * a set of pages under a temporary root owned by a WebJobRunner, runs the program with one job's
 * switches, and checks the exit code, the console output and the files left behind. The runner is
 * disposed at the end of each test through a using declaration, and its Write, In, Root,
 * IisDirectory and ApplicationHostConfig members give paths under that root. Several tests run the
 * program twice, so the second run sees what the first one wrote. The Program collection keeps
 * these tests from running in parallel with other tests in that collection, which matters because
 * one test changes the process-wide current directory.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GalmeZo.Tests.Web
{
    /// <summary>
    /// One test a web job, run through Program.Main on webs made in a temporary folder.
    /// </summary>
    [Collection("Program")]
    public class WebJobTests
    {
        /// <summary>
        /// Smallest configuration with a single appSettings key A set to 1. Tests reuse it as a
        /// fragment and as a ready-made web.config, and with the key text replaced it serves as a
        /// second fragment whose key is Bee.
        /// </summary>
        private const string Fragment = "<configuration><appSettings><add key=\"A\" value=\"1\" /></appSettings></configuration>";

        [Fact]
        public void BuildWebConfig_MergesTheFragments_AndRemovesWebConfigWhenNoneIsLeft()
        {
            using var run = new WebJobRunner();
            // The B fragment is written before the A fragment, so the expected order A, Bee can
            // come only from sorting by folder name, not from the order the files were created.
            var second = run.Write("web/Comm/B/B.config", Fragment.Replace("\"A\"", "\"Bee\""));
            var fragment = run.Write("web/Comm/A/A.config", Fragment);
            run.Write("web/app.config", "<configuration><appSettings><add key=\"B\" value=\"2\" /></appSettings></configuration>");
            // A fragment under Indiv must not be merged: the expected key list below contains no
            // Skip.
            run.Write("web/Indiv/Skip/Skip.config", "<configuration><appSettings><add key=\"Skip\" /></appSettings></configuration>");

            Assert.Equal(0, run.Run("-bw", "-w", run.In("web")).ExitCode);
            // Reads the key of every add element in document order, so the assertion checks both
            // which fragments were merged and the order they were merged in.
            var adds = XDocument.Load(run.In("web", "web.config")).Descendants("add").Select(a => (string)a.Attribute("key"));
            // Fragments in the order of their folder names, app.config last.
            Assert.Equal(new[] { "A", "Bee", "B" }, adds);

            // Once every fragment and app.config is deleted, the second run has nothing to merge
            // and is expected to remove the web.config that the first run wrote, still exiting
            // with 0.
            File.Delete(fragment);
            File.Delete(second);
            File.Delete(run.In("web", "app.config"));
            Assert.Equal(0, run.Run("-bw", "-w", run.In("web")).ExitCode);
            Assert.False(File.Exists(run.In("web", "web.config")));
        }

        [Fact]
        public void RemoveWebConfig_DeletesWebConfigAndKeepsTheFragments()
        {
            using var run = new WebJobRunner();
            run.Write("web/Comm/TelnoTix/TelnoTix.config", Fragment);
            // The web.config is written by hand rather than built, so the assertions check only
            // that -rwc deletes it and leaves the Comm fragment in place.
            run.Write("web/web.config", Fragment);

            Assert.Equal(0, run.Run("-rwc", "-w", run.In("web")).ExitCode);
            Assert.False(File.Exists(run.In("web", "web.config")));
            Assert.True(File.Exists(run.In("web", "Comm", "TelnoTix", "TelnoTix.config")));
        }

        [Fact]
        public void TakeWebOffline_WritesPageAndOfflineConfig_TakeWebOnline_RebuildsWebConfig()
        {
            using var run = new WebJobRunner();
            run.Write("web/Comm/TelnoTix/TelnoTix.config", Fragment);

            // The two values after -twoff become the operation and task id headers, and the markup
            // given after -mmsg must appear verbatim in app_offline.htm.
            Assert.Equal(0, run.Run("-twoff", "Deploy", "42", "-w", run.In("web"), "-mmsg", "Message", "<b>Back soon</b>").ExitCode);
            Assert.Contains("<b>Back soon</b>", File.ReadAllText(run.In("web", "app_offline.htm")));
            // Maps each add element's name to its value. ToDictionary throws on a duplicate name,
            // so the offline web.config must hold each header exactly once.
            var headers = XDocument.Load(run.In("web", "web.config")).Descendants("add").ToDictionary(a => (string)a.Attribute("name"), a => (string)a.Attribute("value"));
            Assert.Equal("Deploy", headers["GalmeZo-Operation"]);
            Assert.Equal("42", headers["GalmeZo-TaskId"]);

            // Going online removes the page and rebuilds web.config from the TelnoTix fragment.
            // Single then requires exactly one add element, with the fragment's value 1, so any
            // offline header left behind fails the test.
            Assert.Equal(0, run.Run("-twon", "-w", run.In("web")).ExitCode);
            Assert.False(File.Exists(run.In("web", "app_offline.htm")));
            Assert.Equal("1", (string)XDocument.Load(run.In("web", "web.config")).Descendants("add").Single().Attribute("value"));
        }

        [Fact]
        public void TakeWebOfflineAndOnline_WhatIf_LeaveThePageAsItIs()
        {
            using var run = new WebJobRunner();
            // Only the empty web folder is created; nothing else is in place for the first what-if
            // run.
            Directory.CreateDirectory(run.In("web"));

            // With -wf the offline job must still exit with 0 but must not write the page.
            Assert.Equal(0, run.Run("-twoff", "-w", run.In("web"), "-wf").ExitCode);
            Assert.False(File.Exists(run.In("web", "app_offline.htm")));

            // The page is written by hand so the what-if online run has a page it must leave in
            // place.
            run.Write("web/app_offline.htm", "offline");
            Assert.Equal(0, run.Run("-twon", "-w", run.In("web"), "-wf").ExitCode);
            Assert.True(File.Exists(run.In("web", "app_offline.htm")));
        }

        [Fact]
        public void TakeWebOffline_WritesOperationAndTaskIdWithXmlCharactersAsTheirHeaders()
        {
            using var run = new WebJobRunner();
            Directory.CreateDirectory(run.In("web"));

            // The ampersand, quotes and angle brackets must be escaped when written. Loading the
            // file with XDocument proves it is well-formed XML and that the attribute values come
            // back unchanged, operation first and task id second.
            Assert.Equal(0, run.Run("-twoff", "Backup & \"Restore\"", "<7>", "-w", run.In("web")).ExitCode);
            var values = XDocument.Load(run.In("web", "web.config")).Descendants("add").Select(a => (string)a.Attribute("value"));
            Assert.Equal(new[] { "Backup & \"Restore\"", "<7>" }, values);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RestartApplicationPool_StopsThePoolKillsItsWorkerAndStartsItAgain(bool bTrailingSeparator)
        {
            using var run = new WebJobRunner();
            var web = run.In("Shop");
            Directory.CreateDirectory(web);
            // A long-running sleep process is started and its id is recorded as the pool's worker,
            // so the test can see whether the restart ends it.
            using var worker = Process.Start("sleep", "60");
            Directory.CreateDirectory(run.IisDirectory);
            // Writes an applicationHost.config with one pool, Shop, in the Started state with
            // two-second startup and shutdown limits and the sleep process as its worker, plus one
            // application, /Shop, whose virtual directory points at the web folder.
            new XElement("configuration", new XElement("system.applicationHost",
                new XElement("applicationPools", new XElement("add", new XAttribute("name", "Shop"), new XAttribute("state", "Started"),
                    new XElement("processModel", new XAttribute("startupTimeLimit", "00:00:02"), new XAttribute("shutdownTimeLimit", "00:00:02")),
                    new XElement("workerProcess", new XAttribute("processId", worker.Id)))),
                new XElement("sites", new XElement("site", new XAttribute("name", "Default Web Site"),
                    new XElement("application", new XAttribute("path", "/Shop"), new XAttribute("applicationPool", "Shop"),
                        new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", web))))))).Save(run.ApplicationHostConfig);

            try
            {
                // The trailing-separator case must still match the physicalPath written without
                // one; the output is checked for the text "not found".
                var result = run.Run("-rstapp", "-w", bTrailingSeparator ? web + Path.DirectorySeparatorChar : web);

                Assert.Equal(0, result.ExitCode);
                Assert.DoesNotContain("not found", result.Output);
                // The worker has to exit within five seconds, and the pool's state is then read
                // back as Started.
                Assert.True(worker.WaitForExit(5000));
                Assert.Equal("Started", (string)XDocument.Load(run.ApplicationHostConfig).Descendants("add").Single().Attribute("state"));
            }
            finally
            {
                // Kills the sleep process if the restart did not end it, so the process does not
                // outlive the test.
                if (!worker.HasExited)
                {
                    worker.Kill();
                }
            }
        }

        [Fact]
        public void InitializeIIS_ForBlazor_AddsApplicationAndPool_CleanupIIS_RemovesTheApplication()
        {
            using var run = new WebJobRunner();
            Directory.CreateDirectory(run.In("Shop", "WebContent"));

            // -tfw Blazor selects the Blazor layout, in which the WebContent folder takes its
            // alias from the Shop folder above it.
            var result = run.Run("-iw", run.In("Shop", "WebContent"), "-tfw", "Blazor");

            Assert.Equal(0, result.ExitCode);
            // Without -cs the run is expected to report the missing connection string and still
            // exit with 0.
            Assert.Contains("No connectionstring option (-cs) specified.", result.Output);
            var config = XDocument.Load(run.ApplicationHostConfig);
            var application = config.Descendants("application").Single(a => (string)a.Attribute("path") == "/Shop");
            Assert.Equal("Shop", (string)application.Attribute("applicationPool"));
            Assert.Equal(run.In("Shop", "WebContent"), (string)application.Element("virtualDirectory").Attribute("physicalPath"));
            var pool = config.Descendants("add").Single(p => (string)p.Attribute("name") == "Shop");
            // The new pool is expected to be created with runtime v4.0 in Integrated pipeline
            // mode.
            Assert.Equal("v4.0", (string)pool.Attribute("managedRuntimeVersion"));
            Assert.Equal("Integrated", (string)pool.Attribute("managedPipelineMode"));

            // Cleanup with the same folder and framework must remove the /Shop application it
            // registered.
            Assert.Equal(0, run.Run("-cw", run.In("Shop", "WebContent"), "-tfw", "Blazor").ExitCode);
            Assert.DoesNotContain(XDocument.Load(run.ApplicationHostConfig).Descendants("application"), a => (string)a.Attribute("path") == "/Shop");
        }

        /// <summary>
        /// A folder named Web, or WebContent together with -tfw Blazor, takes the alias of its
        /// parent Shop. A root-level Shop keeps its own name, and WebContent without a framework
        /// gives /WebContent.
        /// </summary>
        [Theory]
        [InlineData("Shop/Web", null, "/Shop")]
        [InlineData("Shop", null, "/Shop")]
        [InlineData("Shop/WebContent", "Blazor", "/Shop")]
        [InlineData("Shop/WebContent", null, "/WebContent")]
        public void InitializeIIS_TakesTheAliasFromTheFolderAboveTheContentFolder(string folder, string targetFramework, string alias)
        {
            using var run = new WebJobRunner();
            Directory.CreateDirectory(run.In(folder));
            // Appends -tfw and its value only when the case supplies a target framework.
            var args = new[] { "-iw", run.In(folder) }.Concat(targetFramework == null ? new string[0] : new[] { "-tfw", targetFramework }).ToArray();

            var result = run.Run(args);

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("URL: http://localhost" + alias, result.Output);
            Assert.Contains(XDocument.Load(run.ApplicationHostConfig).Descendants("application"), a => (string)a.Attribute("path") == alias);
        }

        [Fact]
        public void InitializeIIS_RegistersARelativeDirectoryWithItsFullPath()
        {
            using var run = new WebJobRunner();
            Directory.CreateDirectory(run.In("Shop", "Web"));

            // The path is passed relative to the current directory, but the physicalPath
            // registered in IIS must be the full path.
            Assert.Equal(0, run.Run("-iw", Path.GetRelativePath(System.Environment.CurrentDirectory, run.In("Shop", "Web"))).ExitCode);

            var application = XDocument.Load(run.ApplicationHostConfig).Descendants("application").Single(a => (string)a.Attribute("path") == "/Shop");
            Assert.Equal(run.In("Shop", "Web"), (string)application.Element("virtualDirectory").Attribute("physicalPath"));
        }

        [Fact]
        public void CleanupIIS_RemovesTheApplicationOfARelativeDirectory()
        {
            using var run = new WebJobRunner();
            Directory.CreateDirectory(run.In("Shop", "Web"));
            Assert.Equal(0, run.Run("-iw", run.In("Shop", "Web")).ExitCode);
            var currentDirectory = System.Environment.CurrentDirectory;
            // Changing the process-wide current directory makes "." name the web folder. The
            // finally block restores the old directory so later tests are not affected.
            System.Environment.CurrentDirectory = run.In("Shop", "Web");
            try
            {
                Assert.Equal(0, run.Run("-cw", ".").ExitCode);
            }
            finally
            {
                System.Environment.CurrentDirectory = currentDirectory;
            }

            Assert.DoesNotContain(XDocument.Load(run.ApplicationHostConfig).Descendants("application"), a => (string)a.Attribute("path") == "/Shop");
        }

        /// <summary>
        /// With /Shop the run is expected to exit with 20 and print the parse error for
        /// Bad/Broken.aspx under that virtual path. With /PagesCore it is expected to exit with 0
        /// and print no such error.
        /// </summary>
        [Theory]
        [InlineData("/Shop", 20)]
        [InlineData("/PagesCore", 0)]
        public void PrecompileWeb_FailsWithTheErrorSummary_UnlessTheBrokenPageIsExcluded(string virtualDirectory, int exitCode)
        {
            using var run = new WebJobRunner();
            run.Write("Shop/Default.aspx", "<%@ Page Language=\"C#\" %><p><%= 1 %></p>");
            run.Write("Shop/Pages/Core/C.ascx", "<%@ Control %>");
            // The server block opened on the second line is never closed; that line number appears
            // in the expected message.
            run.Write("Shop/Bad/Broken.aspx", "<p>\n<% if (x) {\n</p>");

            var result = run.Run("-pw", run.In("Shop"), virtualDirectory, "true");

            Assert.Equal(exitCode, result.ExitCode);
            // The expected error text must be present exactly when the exit code is non-zero.
            Assert.Equal(exitCode != 0, result.Output.Contains("Parse error for '" + virtualDirectory + "/Bad/Broken.aspx' (Line 2): Server block is not well formed."));
        }

        [Fact]
        public void PrecompileWeb_FailsWhenThePrecompilerFails()
        {
            using var run = new WebJobRunner();
            run.Write("Shop/Default.aspx", "<p></p>");

            // Without an IIS configuration the root application cannot be found.
            var result = run.Run("-pw", run.In("Shop"), "/", "true");

            // The run must fail and print no "finished with" summary.
            Assert.NotEqual(0, result.ExitCode);
            Assert.DoesNotContain("finished with", result.Output);
        }

        [Fact]
        public void PrecompileWeb_WithManifest_FailsOnAManifestPageOfTheRootApplication()
        {
            using var run = new WebJobRunner();
            run.Write("Shop/Pages/Broken.aspx", "<% if (x) {");
            // The nuspec lists Web\Pages\Broken.aspx, which links the broken page to the manifest
            // read through -wm.
            run.Write("Shop/Shop.nuspec", "<package><metadata><id>Shop</id><version>1.0.0</version><authors>a</authors><description>d</description></metadata><files><file src=\"Web\\Pages\\Broken.aspx\" target=\"Web\" /></files></package>");
            Directory.CreateDirectory(run.IisDirectory);
            // Maps the root application "/" of the default site to the Shop folder, so the page is
            // reported by its path under the root.
            new XElement("configuration", new XElement("system.applicationHost", new XElement("sites", new XElement("site", new XAttribute("name", "Default Web Site"),
                new XElement("application", new XAttribute("path", "/"), new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", run.In("Shop")))))))).Save(run.ApplicationHostConfig);

            var result = run.Run("-pw", run.In("Shop"), "/", "true", "true", "-w", run.In("Shop"), "-wm");

            Assert.Equal(20, result.ExitCode);
            Assert.Contains("Parse error for '/Pages/Broken.aspx'", result.Output);
        }

        [Fact]
        public void IndivConfig_CreateGetAndUpdate()
        {
            using var run = new WebJobRunner();
            var web = run.In("web");
            Directory.CreateDirectory(web);

            // Pairs are separated by semicolons and split at the first equals sign, so a URL with
            // its own "=" and "?" must come back whole.
            Assert.Equal(0, run.Run("-cic", "Environment=Test;Url=http://x/?a=b", "a comment", "-w", web).ExitCode);
            var output = run.Run("-gic", "-w", web).Output;
            Assert.Contains("Environment: Test", output);
            Assert.Contains("Url: http://x/?a=b", output);

            // An empty update is expected to fail with exit code 20, and a valid one is then
            // written to Indiv/Indiv.config.
            Assert.Equal(20, run.Run("-uic", "", "-w", web).ExitCode);
            Assert.Equal(0, run.Run("-uic", "Environment=Production", "-w", web).ExitCode);
            Assert.Contains("key=\"Environment\" value=\"Production\"", File.ReadAllText(run.In("web", "Indiv", "Indiv.config")));
        }

        [Fact]
        public void CleanupDirectories_EmptiesEachDirectory_AndFailsOnAMissingOne()
        {
            using var run = new WebJobRunner();
            // A nested folder checks that subdirectories are removed along with files.
            run.Write("a/hash/x.txt", "x");
            run.Write("b/y.txt", "y");

            // The directories are passed as one semicolon-separated argument, and both must end up
            // empty.
            Assert.Equal(0, run.Run("-cud", run.In("a") + ";" + run.In("b")).ExitCode);
            Assert.Empty(Directory.EnumerateFileSystemEntries(run.In("a")));
            Assert.Empty(Directory.EnumerateFileSystemEntries(run.In("b")));

            // A directory that does not exist is expected to give exit code 21.
            Assert.Equal(21, run.Run("-cud", run.In("missing")).ExitCode);
        }

        [Fact]
        public void LinkedWeb_LinksAllButIndivAndConfigs_AndRemoveLeavesTheOriginal()
        {
            using var run = new WebJobRunner();
            run.Write("orig/bin/a.dll", "dll");
            run.Write("orig/Default.aspx", "page");
            run.Write("orig/web.config", Fragment);
            run.Write("orig/Indiv/Indiv.config", "<appSettings />");

            // -clw builds the web "linked" from "orig", both under the root given with -w.
            Assert.Equal(0, run.Run("-clw", "linked", "orig", "-w", run.Root).ExitCode);
            // bin must be a directory link whose target is the original bin folder.
            Assert.Equal(run.In("orig", "bin"), new DirectoryInfo(run.In("linked", "bin")).LinkTarget);
            Assert.Equal("page", File.ReadAllText(run.In("linked", "Default.aspx")));
            // web.config and the Indiv folder are left out of the linked web.
            Assert.False(File.Exists(run.In("linked", "web.config")));
            Assert.False(Directory.Exists(run.In("linked", "Indiv")));

            // Removing the linked web must not delete through the bin link: the original's files
            // stay.
            Assert.Equal(0, run.Run("-rlw", "linked", "-w", run.Root).ExitCode);
            Assert.False(Directory.Exists(run.In("linked")));
            Assert.True(File.Exists(run.In("orig", "bin", "a.dll")));
        }
    }
}
