/*
 * Runs the package jobs end to end, one throwaway PackageFeed per test. Each test calls the
 * program's Main through Run with command-line switches, then checks what was left behind: files
 * in the feed's web folder, packages.json, web.config, the package cache or the printed output.
 * The Program collection makes xUnit run these tests one after another with any other class in
 * that collection. Within one test the order of runs matters, because a later run starts from the
 * files and packages.json that an earlier run wrote.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Output;
using GalmeZo.Repository;
using GalmeZo.SelfUpdate;
using GalmeZo.SelfUpdate.Resolver;
using Newtonsoft.Json.Linq;
using NuGet.Versioning;
using Xunit;

namespace GalmeZo.Tests.Packages
{
    /// <summary>
    /// The package jobs run through Program.Main against a local folder feed.
    /// </summary>
    [Collection("Program")]
    public class PackageJobTests
    {
        /// <summary>
        /// Returns the exit code and the captured output of one program run. Every job test here
        /// goes through it, so each exit code asserted below is the value Main returns.
        /// </summary>
        private static (int Result, string Output) Run(params string[] args) => ProgramRun.Main(args);

        [Fact]
        public void Deploy_InstallsFilteredContent_ThenUpdatesAndRemoves()
        {
            using (var feed = new PackageFeed())
            {
                // No licence argument follows -d, so the deploy must find the requested packages
                // in this licence.json inside the web folder.
                File.WriteAllText(feed.WebFile("licence.json"), PackageFeed.Licence("Test.A 1.0.0.1"));
                Assert.Equal(0, Run(feed.Args("-d")).Result);

                Assert.Equal("A 1", File.ReadAllText(feed.WebFile("bin/Test.A.dll")));
                Assert.True(File.Exists(feed.WebFile("bin/Test.B.dll")));
                Assert.True(File.Exists(feed.WebFile("a.aspx")));
                Assert.True(File.Exists(feed.WebFile("Database/Test.B/Data/Base/b.xml")));
                // Tools, Setup.inf, DevContent and data types not asked for are not extracted.
                Assert.False(Directory.Exists(feed.WebFile("Tools")));
                Assert.False(File.Exists(feed.WebFile("Database/Test.B/Setup.inf")));
                Assert.False(Directory.Exists(feed.WebFile("Database/Test.B/Data/Demo")));
                Assert.False(Directory.Exists(feed.WebFile("Test")));
                // packages.json is the JSON list of installed packages, each entry with its own Id
                // and Version.
                var installed = JArray.Parse(File.ReadAllText(feed.WebFile("packages.json")));
                // The ids are sorted before comparing, so the order in which the job writes
                // packages.json does not matter.
                Assert.Equal(new[] { "Test.A", "Test.B" }, installed.Select(p => (string)p["Id"]).OrderBy(i => i));
                // Each of the two installed packages adds its own key to web.config.
                string webConfig = File.ReadAllText(feed.WebFile("web.config"));
                Assert.Contains("key=\"a\"", webConfig);
                Assert.Contains("key=\"b\"", webConfig);

                // 1.2.0 no longer needs Test.B: Test.A is updated, Test.B uninstalled.
                File.WriteAllText(feed.WebFile("licence.json"), PackageFeed.Licence("Test.A 1.2.0"));
                // This is the same command with a changed licence, so the second deploy has to
                // work out updates and removals from the state the first run left.
                Assert.Equal(0, Run(feed.Args("-d")).Result);

                // The content moves from "A 1" to "A 1.2 changed", which proves the file was
                // overwritten rather than left over.
                Assert.Equal("A 1.2 changed", File.ReadAllText(feed.WebFile("bin/Test.A.dll")));
                Assert.True(File.Exists(feed.WebFile("new.aspx")));
                // a.aspx came only from the old Test.A version, so the update must delete it, not
                // just add new.aspx.
                Assert.False(File.Exists(feed.WebFile("a.aspx")));
                Assert.False(File.Exists(feed.WebFile("bin/Test.B.dll")));
                // When Test.B is uninstalled, its whole database folder goes with it, not only its
                // dll.
                Assert.False(Directory.Exists(feed.WebFile("Database/Test.B")));
                installed = JArray.Parse(File.ReadAllText(feed.WebFile("packages.json")));
                // Single fails if Test.A appears twice, so the update must replace the entry
                // instead of adding a second one.
                Assert.Equal("1.2.0", (string)installed.Single(p => (string)p["Id"] == "Test.A")["Version"]);
                Assert.DoesNotContain(installed, p => (string)p["Id"] == "Test.B");
                Assert.Contains("value=\"12\"", File.ReadAllText(feed.WebFile("web.config")));
            }
        }

        [Fact]
        public void Deploy_SourceIndivDirectory_SkipsIgnoredPaths()
        {
            using (var feed = new PackageFeed())
            {
                // The source folder holds one file to copy and one file inside the folder that -ii
                // names.
                string source = Path.Combine(feed.Root, "sid");
                Directory.CreateDirectory(Path.Combine(source, "skip"));
                File.WriteAllText(Path.Combine(source, "keep.txt"), "k");
                File.WriteAllText(Path.Combine(source, "skip", "s.txt"), "s");
                Directory.CreateDirectory(feed.WebFile("Indiv"));

                // Here the licence JSON comes right after -d instead of from licence.json. The -ii
                // value is relative to the source folder.
                Assert.Equal(0, Run(feed.Args("-d", PackageFeed.Licence("Test.A 1.0.0.1"), "-sid", source, "-ii", "skip")).Result);

                Assert.True(File.Exists(feed.WebFile("Indiv/keep.txt")));
                // Files under the ignored path are not copied into Indiv.
                Assert.False(File.Exists(feed.WebFile("Indiv/skip/s.txt")));
            }
        }

        [Fact]
        public void Deploy_ForceSourceIndiv_KeepsParentOfIgnoredFolder()
        {
            using (var feed = new PackageFeed())
            {
                string source = Path.Combine(feed.Root, "sid");
                Directory.CreateDirectory(source);
                // Indiv holds a/b/keep.txt inside the ignored path a/b, and a/old.txt, which sits
                // only in its parent a.
                Directory.CreateDirectory(feed.WebFile("Indiv/a/b"));
                File.WriteAllText(feed.WebFile("Indiv/a/b/keep.txt"), "k");
                File.WriteAllText(feed.WebFile("Indiv/a/old.txt"), "o");

                // With -fsid and an empty source, whatever the source lacks is deleted except the
                // ignored a/b. Folder a must survive because it contains a/b, while its other file
                // old.txt goes.
                Assert.Equal(0, Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", source, "-fsid", "-ii", "a/b")).Result);

                Assert.True(File.Exists(feed.WebFile("Indiv/a/b/keep.txt")));
                Assert.False(File.Exists(feed.WebFile("Indiv/a/old.txt")));
            }
        }

        [Fact]
        public void Deploy_ForceSourceIndiv_SourceWithTrailingSeparator()
        {
            using (var feed = new PackageFeed())
            {
                string source = Path.Combine(feed.Root, "sid");
                Directory.CreateDirectory(Path.Combine(source, "c"));
                File.WriteAllText(Path.Combine(source, "c", "s.txt"), "s");
                Directory.CreateDirectory(feed.WebFile("Indiv/c"));
                File.WriteAllText(feed.WebFile("Indiv/c/s.txt"), "old");

                // The source path ends with a separator. Its files must still map to
                // Indiv/c/s.txt, so the forced copy replaces "old" with "s".
                Assert.Equal(0, Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", source + Path.DirectorySeparatorChar, "-fsid")).Result);

                Assert.Equal("s", File.ReadAllText(feed.WebFile("Indiv/c/s.txt")));
            }
        }

        [Fact]
        public void Deploy_ForceSourceIndivZip_DeletesFolderNamedLikeAnEntryPrefix()
        {
            using (var feed = new PackageFeed())
            {
                string source = Path.Combine(feed.Root, "sid");
                Directory.CreateDirectory(source);
                using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(source, "Indiv.zip"), System.IO.Compression.ZipArchiveMode.Create))
                {
                    // The zip's only entry is xy.txt at its root.
                    using (var writer = new StreamWriter(zip.CreateEntry("xy.txt").Open())) writer.Write("y");
                }
                // Indiv/x is not in the zip, but its name is a prefix of the entry xy.txt. A plain
                // prefix test would count x as present and keep it.
                Directory.CreateDirectory(feed.WebFile("Indiv/x"));
                File.WriteAllText(feed.WebFile("Indiv/x/f.txt"), "f");

                Assert.Equal(0, Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", source, "-fsid")).Result);

                Assert.True(File.Exists(feed.WebFile("Indiv/xy.txt")));
                // The folder is deleted because no entry lies inside x/, and xy.txt does not count
                // as such an entry.
                Assert.False(Directory.Exists(feed.WebFile("Indiv/x")));
            }
        }

        [Fact]
        public void Deploy_SourceIndivZipInWebDirectory_KeepsTheZip()
        {
            using (var feed = new PackageFeed())
            {
                using (var zip = System.IO.Compression.ZipFile.Open(feed.WebFile("Indiv.zip"), System.IO.Compression.ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry("a.txt").Open())) writer.Write("a");
                }

                // The -sid value is a bare file name, and the zip lies in the web folder itself.
                Assert.Equal(0, Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", "Indiv.zip")).Result);

                Assert.Equal("a", File.ReadAllText(feed.WebFile("Indiv/a.txt")));
                // Extracting into Indiv must not delete the source zip, even though it sits in the
                // deploy target.
                Assert.True(File.Exists(feed.WebFile("Indiv.zip")));
            }
        }

        [Fact]
        public void Deploy_WhatIfSourceIndivZip_CountsDirectoryEntries()
        {
            using (var feed = new PackageFeed())
            {
                string source = Path.Combine(feed.Root, "Indiv.zip");
                using (var zip = System.IO.Compression.ZipFile.Open(source, System.IO.Compression.ZipArchiveMode.Create))
                {
                    // This is an explicit directory entry "d/" next to the file entry "d/f.txt".
                    zip.CreateEntry("d/");
                    using (var writer = new StreamWriter(zip.CreateEntry("d/f.txt").Open())) writer.Write("f");
                }
                Directory.CreateDirectory(feed.WebFile("Indiv"));
                File.WriteAllText(feed.WebFile("Indiv/old.txt"), "o");

                // -wf makes the run a dry run; -fsid means files in Indiv that are missing from
                // the zip would be deleted.
                var (result, output) = Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", source, "-fsid", "-wf", "-vb"));

                Assert.Equal(0, result);
                // The items are d/, d/f.txt and old.txt. The counter reaches 3/3 on the delete of
                // old.txt only if the directory entry is counted too.
                Assert.Contains("[3/3] Would delete indiv file", output);
            }
        }

        [Fact]
        public void Deploy_WhatIfSourceIndivDirectory_ListsFilesOfNewFolders()
        {
            using (var feed = new PackageFeed())
            {
                string source = Path.Combine(feed.Root, "sid");
                Directory.CreateDirectory(Path.Combine(source, "n"));
                File.WriteAllText(Path.Combine(source, "n", "f.txt"), "f");

                var (result, output) = Run(feed.Args("-d", PackageFeed.Licence("Test.B 2.0.0.0"), "-sid", source, "-wf", "-vb"));

                Assert.Equal(0, result);
                // Only f.txt inside the new folder n is counted and listed, and the dry run does
                // not create n.
                Assert.Contains("[1/1] Would copy source indiv file", output);
                Assert.False(Directory.Exists(feed.WebFile("Indiv/n")));
            }
        }

        [Fact]
        public void Deploy_WhatIf_WritesNothing()
        {
            using (var feed = new PackageFeed())
            {
                var (result, output) = Run(feed.Args("-d", PackageFeed.Licence("Test.A 1.0.0.1"), "-wf"));

                Assert.Equal(0, result);
                Assert.Contains("Package 'Test.A (1.0.0.1)' would be installed.", output);
                // Not a single file may appear anywhere under the web folder, packages.json
                // included.
                Assert.Empty(Directory.GetFiles(feed.Web, "*", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void Deploy_CleanInstallation_RestoresChangedAndRemovesUnknownFiles()
        {
            using (var feed = new PackageFeed())
            {
                string licence = PackageFeed.Licence("Test.A 1.0.0.1");
                Assert.Equal(0, Run(feed.Args("-d", licence)).Result);
                // After the first deploy: a package file is changed, and unknown files are placed
                // at the top level and in App_Data, Indiv and IndivTheme.
                File.WriteAllText(feed.WebFile("bin/Test.A.dll"), "changed here");
                File.WriteAllText(feed.WebFile("unknown.txt"), "x");
                Directory.CreateDirectory(feed.WebFile("App_Data"));
                File.WriteAllText(feed.WebFile("App_Data/keep.txt"), "x");
                Directory.CreateDirectory(feed.WebFile("Indiv"));
                File.WriteAllText(feed.WebFile("Indiv/keep.txt"), "x");
                Directory.CreateDirectory(feed.WebFile("IndivTheme"));
                File.WriteAllText(feed.WebFile("IndivTheme/unknown.css"), "x");

                // A clean install with -ci restores the package's dll and deletes unknown files,
                // IndivTheme included, while App_Data and Indiv are left as they are.
                Assert.Equal(0, Run(feed.Args("-d", licence, "-ci")).Result);

                Assert.Equal("A 1", File.ReadAllText(feed.WebFile("bin/Test.A.dll")));
                Assert.False(File.Exists(feed.WebFile("unknown.txt")));
                Assert.False(File.Exists(feed.WebFile("IndivTheme/unknown.css")));
                Assert.True(File.Exists(feed.WebFile("App_Data/keep.txt")));
                Assert.True(File.Exists(feed.WebFile("Indiv/keep.txt")));
            }
        }

        [Theory]
        [InlineData(new string[0], 40)]
        [InlineData(new[] { "-inap" }, 0)]
        public void Deploy_DependencyThatDoesNotResolve(string[] options, int expected)
        {
            using (var feed = new PackageFeed())
            {
                var (result, output) = Run(feed.Args(new[] { "-d", PackageFeed.Licence("Test.C 1.0.0.0") }.Concat(options).ToArray()));

                Assert.Equal(expected, result);
                Assert.Contains("Test.B (9.9.9.9)", output);
                Assert.Equal(expected == 0, File.Exists(feed.WebFile("bin/Test.C.dll")));
            }
        }

        [Fact]
        public void InstallThenUpdate()
        {
            using (var feed = new PackageFeed())
            {
                // This is an install with an explicit version; Test.B comes along as a dependency.
                Assert.Equal(0, Run(feed.Args("-i", "Test.A", "1.0.0.1", "-rd")).Result);
                Assert.Equal("A 1", File.ReadAllText(feed.WebFile("bin/Test.A.dll")));
                Assert.True(File.Exists(feed.WebFile("bin/Test.B.dll")));

                // A second install without a version is refused with 20 because Test.A is already
                // present.
                var (again, output) = Run(feed.Args("-i", "Test.A"));
                Assert.Equal(20, again);
                Assert.Contains("already installed", output);

                // -update moves Test.A to 1.2.0, the newest version in the feed as the List test
                // shows.
                Assert.Equal(0, Run(feed.Args("-update", "Test.A")).Result);
                Assert.Equal("A 1.2 changed", File.ReadAllText(feed.WebFile("bin/Test.A.dll")));
                var installed = JArray.Parse(File.ReadAllText(feed.WebFile("packages.json")));
                Assert.Equal("1.2.0", (string)installed.Single(p => (string)p["Id"] == "Test.A")["Version"]);
            }
        }

        [Fact]
        public void UpdateSelf_ReplacesRunningProgramFile_ThenIsUpToDate()
        {
            using (var feed = new PackageFeed())
            {
                feed.Add("GalmeZo.Exe", "2.0.0.0", null, ("lib/GalmeZo.dll", "program 2"), ("lib/GalmeZo.exe", "launcher"));
                // The updater reads the program's path and version from this resolver, so the file
                // it replaces is the one written here.
                var program = new RunningProgram { Path = Path.Combine(feed.Root, "GalmeZo.dll"), Version = "1.0.0.0" };
                File.WriteAllText(program.Path, "program 1");
                var command = new Command { Repository = feed.Feed, PackageCachePath = feed.Cache, SelfVersion = "2.0.0.0" };
                var updater = new SelfUpdater(ServerRepositoryFactory.GetPackageFeedSource(command), new StandardOutput(command), command) { AssemblyResolver = program };

                updater.UpdateSelf();
                Assert.Equal("program 2", File.ReadAllText(program.Path));
                // The replaced program is kept beside the new one, with ".old" appended to its
                // name.
                Assert.Equal("program 1", File.ReadAllText(program.Path + ".old"));

                // The running version now matches the feed and no version is requested, so nothing
                // newer is found.
                program.Version = "2.0.0.0";
                command.SelfVersion = null;
                // Deleting the first .old file makes the final assert show that the second call
                // wrote none.
                File.Delete(program.Path + ".old");
                updater.UpdateSelf();
                Assert.False(File.Exists(program.Path + ".old"));
            }
        }

        /// <summary>
        /// Resolver whose answers come from settable properties, so a test can change the reported
        /// version between two calls.
        /// </summary>
        private sealed class RunningProgram : IAssemblyResolver
        {
            public string Path { get; set; }
            public string Version { get; set; }
            /// <summary>
            /// NuGetVersion.Parse throws on text that is no version, so Version must be set before
            /// GetVersion is called.
            /// </summary>
            public NuGetVersion GetVersion() => NuGetVersion.Parse(Version);
            public string GetAssemblyPath() => Path;
        }

        [Theory]
        [InlineData("Test.E", "1.0.0.0", 0)]
        [InlineData("Test.X", "1.0.0.0", 51)]
        [InlineData("Test.B", "3.0.0.0", 50)]
        public void Delete(string id, string version, int expected)
        {
            using (var feed = new PackageFeed())
            {
                Assert.Equal(expected, Run("-dl", id, version, "-ps", feed.Feed).Result);
                // In every case no file with that id and version remains afterwards, and Test.A
                // 1.2.0 is untouched.
                Assert.False(File.Exists(Path.Combine(feed.Feed, $"{id}.{version}.nupkg")));
                Assert.True(File.Exists(Path.Combine(feed.Feed, "Test.A.1.2.0.nupkg")));
            }
        }

        [Fact]
        public void GetDependencies_ReportsConflict()
        {
            using (var feed = new PackageFeed())
            {
                // -gd resolves the licence's dependencies, and -j prints the result as a JSON
                // array with one item per package.
                var (result, output) = Run(feed.Args("-gd", PackageFeed.Licence("Test.A 1.0.0.1", "Test.E 1.0.0.0"), "-j"));

                Assert.Equal(0, result);
                var infos = JArray.Parse(output.Trim());
                // Single requires exactly one conflict for Test.A, and that conflict is on Test.B.
                // Test.E must have none.
                var conflict = infos.Single(i => (string)i["Package"]["Id"] == "Test.A")["Conflicts"].Single();
                Assert.Equal("Test.B", (string)conflict["Package"]["Id"]);
                Assert.Empty(infos.Single(i => (string)i["Package"]["Id"] == "Test.E")["Conflicts"]);
            }
        }

        [Fact]
        public void GetDependencies_IgnoredPackage_KeepsReferrerAboveItsReferences()
        {
            using (var feed = new PackageFeed())
            {
                // Test.G's only reference (Test.A) is ignored; Test.G is linked to Test.B instead.
                var (result, output) = Run(feed.Args("-gd", PackageFeed.Licence("Test.G 1.0.0.0", "Test.E 1.0.0.0"), "-ipkg", "Test.A", "-j"));

                Assert.True(result == 0, output);
                var ids = JArray.Parse(output.Trim()).Select(i => (string)i["Package"]["Id"]).ToList();
                // The referrer must still come before the package it is linked to in the printed
                // order.
                Assert.True(ids.IndexOf("Test.G") < ids.IndexOf("Test.B"), string.Join(",", ids));
            }
        }

        [Fact]
        public void GetDependencies_IdInOtherCaseNotAvailable_ReportsConflict()
        {
            using (var feed = new PackageFeed())
            {
                var (result, output) = Run(feed.Args("-gd", PackageFeed.Licence("Test.A 1.0.0.1", "test.b 3.0.0.0"), "-j"));

                Assert.Equal(0, result);
                var conflict = JArray.Parse(output.Trim()).Single(i => (string)i["Package"]["Id"] == "Test.A")["Conflicts"].Single();
                Assert.Equal("3.0.0.0", (string)conflict["InstalledVersion"]);
            }
        }

        [Theory]
        [InlineData("9.0.9.0-beta", 0)]
        [InlineData("9.0.9.0-d", 1)]
        public void GetDependencies_DebugBuildComparesLikeItsPlainVersion(string version, int conflicts)
        {
            using (var feed = new PackageFeed())
            {
                // Test.C needs Test.B 9.9.9.9; a prerelease with the same build number passes, a debug build does not.
                var (result, output) = Run(feed.Args("-gd", PackageFeed.Licence("Test.C 1.0.0.0", "Test.B " + version), "-j"));

                Assert.Equal(0, result);
                // The -beta row expects zero conflicts for Test.C, and the -d row expects exactly
                // one.
                Assert.Equal(conflicts, JArray.Parse(output.Trim()).Single(i => (string)i["Package"]["Id"] == "Test.C")["Conflicts"].Count());
            }
        }

        [Fact]
        public void CreateOfflineRepository_CopiesResolvedPackages()
        {
            using (var feed = new PackageFeed())
            {
                // -cor copies the packages the licence resolves to.
                Assert.Equal(0, Run(feed.Args("-cor", PackageFeed.Licence("Test.A 1.0.0.1"))).Result);

                // The licensed package and its dependency are copied into the web folder, and no
                // other nupkg is.
                Assert.Equal(new[] { "Test.A.1.0.0.1.nupkg", "Test.B.1.0.0.nupkg" },
                    Directory.GetFiles(feed.Web, "*.nupkg").Select(Path.GetFileName).OrderBy(f => f));
            }
        }

        [Fact]
        public void CreatePackageMetadata_ListsDlls()
        {
            using (var feed = new PackageFeed())
            {
                // -cpmd writes package-metadata.json into the web folder.
                Assert.Equal(0, Run(feed.Args("-cpmd", PackageFeed.Licence("Test.A 1.0.0.1"))).Result);

                var metadata = JArray.Parse(File.ReadAllText(feed.WebFile("package-metadata.json")));
                // Each metadata entry names a package and the dlls it brings; Test.A has exactly
                // one.
                Assert.Equal("Test.A.dll", (string)metadata.Single(m => (string)m["Name"] == "Test.A")["Dlls"].Single());
            }
        }

        [Fact]
        public void PreloadPackages_FillsCache_ClearCacheEmptiesIt()
        {
            using (var feed = new PackageFeed())
            {
                // -plp only downloads: both resolved packages must end up in the cache.
                Assert.Equal(0, Run(feed.Args("-plp", PackageFeed.Licence("Test.A 1.0.0.1"))).Result);
                Assert.True(File.Exists(Path.Combine(feed.Cache, "Test.A.1.0.0.1.nupkg")));
                Assert.True(File.Exists(Path.Combine(feed.Cache, "Test.B.1.0.0.nupkg")));

                // These runs use no feed arguments, only -pcp, so -gci and -cc work on this cache
                // path alone.
                var (result, output) = Run("-gci", "-pcp", feed.Cache);
                Assert.Equal(0, result);
                Assert.Contains(feed.Cache, output);

                Assert.Equal(0, Run("-cc", "-pcp", feed.Cache).Result);
                // After -cc not a single file is left directly in the cache folder.
                Assert.Empty(Directory.GetFiles(feed.Cache));
            }
        }

        [Fact]
        public void CreateInstalledPackagesFile_WritesResolvedPackagesOnly()
        {
            using (var feed = new PackageFeed())
            {
                // -cipf writes packages.json for the resolved packages.
                Assert.Equal(0, Run(feed.Args("-cipf", PackageFeed.Licence("Test.A 1.0.0.1"))).Result);

                var installed = JArray.Parse(File.ReadAllText(feed.WebFile("packages.json")));
                Assert.Equal(new[] { "Test.A", "Test.B" }, installed.Select(p => (string)p["Id"]).OrderBy(i => i));
                // No bin folder is created, so no package content is extracted.
                Assert.False(Directory.Exists(feed.WebFile("bin")));

                // No argument and no licence.json in the web: an error, packages.json kept.
                var (result, output) = Run(feed.Args("-cipf"));
                Assert.Equal(20, result);
                Assert.Contains("No valid licence", output);
                // Both sides are reformatted JSON, so equal text shows that the failed run left
                // packages.json as it was.
                Assert.Equal(installed.ToString(), JArray.Parse(File.ReadAllText(feed.WebFile("packages.json"))).ToString());
            }
        }

        [Fact]
        public void CreateInstalledPackagesFile_SecondRunReadsDependencyWithoutVersion()
        {
            using (var feed = new PackageFeed())
            {
                Assert.Equal(0, Run(feed.Args("-cipf", PackageFeed.Licence("Test.F 1.0.0.0"))).Result);
                // The second run starts from the packages.json the first one wrote, in which
                // Test.F's dependency has no version, and it must still exit 0.
                Assert.Equal(0, Run(feed.Args("-cipf", PackageFeed.Licence("Test.F 1.0.0.0"))).Result);
            }
        }

        [Fact]
        public void PreloadPackages_MigratesPackagesConfigWithIdInOtherCase()
        {
            using (var feed = new PackageFeed())
            {
                // packages.config lists test.b in lower case. After -plp, packages.json must hold
                // Test.B, so the id is matched ignoring case.
                File.WriteAllText(feed.WebFile("packages.config"),
                    "<packages><package id=\"Test.A\" version=\"1.0.0.1\" /><package id=\"test.b\" version=\"1.0.0.0\" /></packages>");
                Assert.Equal(0, Run(feed.Args("-plp", PackageFeed.Licence("Test.A 1.0.0.1"))).Result);

                var installed = JArray.Parse(File.ReadAllText(feed.WebFile("packages.json")));
                Assert.Equal(new[] { "Test.A", "Test.B" }, installed.Select(p => (string)p["Id"]).OrderBy(i => i));
            }
        }

        [Fact]
        public void List_ShowsNewestVersions()
        {
            using (var feed = new PackageFeed())
            {
                var (result, output) = Run("-l", "-s", feed.Feed, "-pcp", feed.Cache);

                Assert.Equal(0, result);
                Assert.Contains("Test.A: 1.2.0", output);
                Assert.DoesNotContain("1.0.0.1", output);
            }
        }

        [Fact]
        public void GetSetting_UnknownKey_Exits60()
        {
            // This runs with no feed at all, because -gs only looks up a setting.
            var (result, output) = Run("-gs", "NoSuchKey");

            Assert.Equal(60, result);
            // An unknown key exits 60 and the output names known settings such as
            // PackageCachePath.
            Assert.Contains("PackageCachePath", output);
        }
    }
}
