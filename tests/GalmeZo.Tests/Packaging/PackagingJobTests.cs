/*
 * Each test lays out files in a fresh PackagingFolder, usually a project from WriteProject. It
 * then runs one or more jobs through folder.Run and checks exit codes, printed text, written
 * licence or manifest files, or the entries of a nupkg. Licence_ResolvesVersions calls
 * LicenceManager directly instead. Within a test, later packs and deploys rely on packages that an
 * earlier run pushed into the folder feed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.License;
using GalmeZo.Output;
using Xunit;

namespace GalmeZo.Tests.Packaging
{
    /// <summary>
    /// The licence, manifest, pack and migration jobs, run through Program.Main.
    /// </summary>
    [Collection("Program")]
    public class PackagingJobTests
    {
        /// <summary>
        /// Test.A at a fixed version and Test.C with "*", both Release; it is used as inline JSON
        /// and also written to a file.
        /// </summary>
        private const string LICENCE = "{\"CustomerId\":\"7\",\"Product\":\"Demo\",\"Release\":\"1\",\"Packages\":[{\"Id\":\"Test.A\",\"Version\":\"1.0.0.1\",\"Configuration\":\"Release\"},{\"Id\":\"Test.C\",\"Version\":\"*\",\"Configuration\":\"Release\"}]}";

        [Theory]
        [InlineData(LICENCE, 0, "Id: Test.A, Version: 1.0.0.1")]
        [InlineData("{\"CustomerId\":", 20, "Parsing licence content failed")]
        public void GetLicence_PrintsGivenJson(string json, int expected, string text)
        {
            using (var folder = new PackagingFolder())
            {
                // -gl takes JSON text here and a file path in the next test.
                var result = folder.Run("-gl", json, "-w", folder.Root);
                Assert.Equal(expected, result.ExitCode);
                Assert.Contains(text, result.Output);
            }
        }

        [Fact]
        public void GetLicence_PrintsGivenFile()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("lic/my.json", LICENCE));

                var result = folder.Run("-gl", folder.Path2("lic/my.json"), "-w", folder.Root);

                Assert.Equal(0, result.ExitCode);
                Assert.Contains("Id: Test.A, Version: 1.0.0.1", result.Output);
            }
        }

        [Theory]
        [InlineData("json", "{\"Configuration\":\"Release\",\"Id\":\"Test.C\",\"Version\":\"\"}")]
        [InlineData("manifest", "[{\"Configuration\":\"Local\",\"Id\":\"My.Pkg\",\"Version\":\"#\"}]")]
        [InlineData("none", "\"Packages\":[]")]
        public void CreateLicence_WritesLicenceFile(string input, string expected)
        {
            using (var folder = new PackagingFolder())
            {
                if (input == "manifest")
                {
                    folder.Write(("My.Pkg.nuspec", PackagingFolder.Nuspec("My.Pkg", "1.0.0.1", "Test.B 1.0.0.0")));
                }

                var result = input == "json" ? folder.Run("-cl", LICENCE, "-w", folder.Root) : folder.Run("-cl", "-w", folder.Root);

                Assert.Equal(0, result.ExitCode);
                Assert.Contains(expected, File.ReadAllText(folder.Path2("licence.json")));
            }
        }

        [Fact]
        public void GetManifest_PrintsJson()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("My.Pkg.nuspec", PackagingFolder.Nuspec("My.Pkg", "1.0.0.1", "Test.B 1.0.0.0", "Web/Site")));

                // -j prints the manifest as JSON, and a file without a target has only Source.
                var result = folder.Run("-gm", "-w", folder.Root, "-j");

                Assert.Equal(0, result.ExitCode);
                Assert.Contains("\"Dependencies\":[{\"Id\":\"Test.B\",\"Version\":\"1.0.0.0\"}]", result.Output);
                Assert.Contains("\"Files\":[{\"Source\":\"Web/Site\"}]", result.Output);
            }
        }

        [Fact]
        public void CreateManifest_WritesManifestOnce()
        {
            using (var folder = new PackagingFolder())
            {
                string file = folder.Path2("New.Pkg.nuspec");

                Assert.Equal(0, folder.Run("-cm", file).ExitCode);
                // Creating over an existing file exits 20.
                Assert.Equal(20, folder.Run("-cm", file).ExitCode);

                string text = File.ReadAllText(file);
                Assert.Contains("<version>0.0.0.1</version>", text);
                Assert.Contains($"<authors>{System.Environment.UserDomainName}\\{System.Environment.UserName}</authors>", text);
            }
        }

        [Fact]
        public void UpdateManifest_ReplacesMetadataAndFiles()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("My.Pkg.nuspec", PackagingFolder.Nuspec("My.Pkg", "1.0.0.1", "Test.B 1.0.0.0", "Web/Site")));
                string file = folder.Path2("My.Pkg.nuspec");

                // The JSON replaces version, authors, dependencies and files; "a, b" is split into
                // two authors.
                var result = folder.Run("-um", file, "{\"Id\":\"My.Pkg\",\"Version\":\"1.2.0\",\"Authors\":\"a, b\",\"Description\":\"d\",\"Dependencies\":[{\"Id\":\"Test.C\",\"Version\":\"2.0.0\"}],\"Files\":[{\"Source\":\"readme.txt\",\"Target\":\"WebContent\"}]}");

                Assert.Equal(0, result.ExitCode);
                var manifest = ManifestHelper.GetManifest(file);
                Assert.Equal("1.2.0", manifest.Metadata.Version.ToString());
                Assert.Equal(new[] { "a", "b" }, manifest.Metadata.Authors);
                Assert.Equal("Test.C", manifest.Metadata.DependencyGroups.Single().Packages.Single().Id);
                Assert.Equal("readme.txt", manifest.Files.Single().Source);
                // Truncated JSON exits 20.
                Assert.Equal(20, folder.Run("-um", file, "{\"Id\":").ExitCode);
                // Without the required authors the save fails and the file stays as it was.
                Assert.Equal(20, folder.Run("-um", file, "{\"Id\":\"My.Pkg\",\"Version\":\"2.0.0\"}").ExitCode);
                // The version is still the one from the successful update.
                Assert.Equal("1.2.0", ManifestHelper.GetManifest(file).Metadata.Version.ToString());
            }
        }

        [Fact]
        public void MigrateManifest_WritesNuspecFromSlnproj()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("Legacy.App.slnproj", Slnproj()));

                // -mm writes Legacy.App.nuspec next to the slnproj. PublishVersion becomes the
                // version, PublishComment the release notes and the referenced Basis project the
                // dependency.
                var result = folder.Run("-mm", folder.Path2("Legacy.App.slnproj"), "-w", folder.Root);

                Assert.Equal(0, result.ExitCode);
                var manifest = ManifestHelper.GetManifest(folder.Path2("Legacy.App.nuspec"));
                Assert.Equal("1.2.0.0", manifest.Metadata.Version.ToString());
                Assert.Equal("first", manifest.Metadata.ReleaseNotes);
                Assert.Equal("Basis", manifest.Metadata.DependencyGroups.Single().Packages.Single().Id);
                // Web\Site\ becomes a platform path without the trailing separator. Of the other
                // publish items only readme.txt is listed.
                Assert.Equal(new[] { Path.Combine("Web", "Site"), "readme.txt" }, manifest.Files.Select(f => f.Source));
            }
        }

        /// <summary>
        /// The packer's include and exclude rules: web content by extension without bin, obj and
        /// unknown extensions; binaries of "Core/Data" without test assemblies, xml docs to
        /// DevContent; database content under DbContent/&lt;id&gt;; targets taken from the first
        /// folder of an explicit file; Blazor's wwwroot and config folders.
        /// </summary>
        [Theory]
        [InlineData("WebForms", "DbContent/My.Pkg/Data/Base/Thing/a.xml", "DbContent/My.Pkg/SQL/Initial/init.sql", "DevContent/Web/bin/Data.Core.xml",
            "My.Pkg.nuspec", "Tools/setup.ps1", "WebContent/Site/css/site.css", "WebContent/Site/default.aspx", "WebContent/Site/extra.txt",
            "WebContent/bin/Data.Core.dll", "WebContent/readme.txt")]
        [InlineData("Blazor", "DbContent/My.Pkg/Data/Base/Thing/a.xml", "DbContent/My.Pkg/SQL/Initial/init.sql", "DevContent/Web/bin/Data.Core.xml",
            "My.Pkg.nuspec", "Tools/setup.ps1", "WebContent/Data.Core.dll", "WebContent/Site/extra.txt", "WebContent/config/My.Pkg/sub/nlog.config",
            "WebContent/default.aspx", "WebContent/readme.txt", "WebContent/wwwroot/My.Pkg/css/site.css")]
        public void Pack_TakesContentByRules(string framework, params string[] expected)
        {
            using (var folder = new PackagingFolder())
            {
                WriteProject(folder, framework);

                // -tfw picks the framework. The nupkg is written to the out folder, which is the
                // current directory.
                var result = folder.Run("-p", "-w", folder.Path2("proj"), "-s", folder.Feed, "-tfw", framework);

                Assert.Equal(0, result.ExitCode);
                // Entries come back sorted ordinally, so the expected lists follow that order.
                Assert.Equal(expected, PackagingFolder.Entries(Path.Combine(folder.Out, "My.Pkg.1.0.0.1.nupkg")));
            }
        }

        [Fact]
        public void Pack_Debug_AddsSourcesWithoutVersionControlBindings()
        {
            using (var folder = new PackagingFolder())
            {
                WriteProject(folder, "WebForms");
                // The csproj carries Scc properties, and the sln carries a version-control
                // GlobalSection.
                folder.Write(
                    ("proj/Core/Data/Data.Core.csproj", "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><AssemblyName>Data.Core</AssemblyName><SccProjectName>SAK</SccProjectName><SccProvider>SAK</SccProvider></PropertyGroup></Project>"),
                    ("proj/My.Pkg.sln", "Global\r\n\tGlobalSection(TeamFoundationVersionControl) = preSolution\r\n\t\tSccTeamFoundationServer = http://tfs/\r\n\tEndGlobalSection\r\nEndGlobal\r\n"));

                // A Debug pack appends -d to the version in the file name and adds sources under
                // DevContent.
                var result = folder.Run("-p", "-w", folder.Path2("proj"), "-s", folder.Feed, "-cfg", "Debug");

                Assert.Equal(0, result.ExitCode);
                string nupkg = Path.Combine(folder.Out, "My.Pkg.1.0.0.1-d.nupkg");
                // Only the Scc elements are removed; the rest of the csproj stays exactly as it
                // was.
                Assert.Equal("<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><AssemblyName>Data.Core</AssemblyName></PropertyGroup></Project>",
                    PackagingFolder.EntryText(nupkg, "DevContent/Core/Data/Data.Core.csproj"));
                // The whole GlobalSection block is removed from the sln.
                Assert.Equal("Global\r\nEndGlobal\r\n", PackagingFolder.EntryText(nupkg, "DevContent/My.Pkg.sln"));
                Assert.Contains("DevContent/Core/Data/A.cs", PackagingFolder.Entries(nupkg));
            }
        }

        [Theory]
        [InlineData(new string[0], 30, "No package source defined")]
        [InlineData(new[] { "Nope" }, 20, "Nope.nuspec doesn't exist")]
        [InlineData(new[] { "My.Pkg", "-s", "FEED" }, 40, "Not available packages: 'Test.B (1.0.0.0)'")]
        public void Pack_Fails(string[] args, int expected, string text)
        {
            using (var folder = new PackagingFolder())
            {
                WriteProject(folder, "WebForms", "Test.B 1.0.0.0");

                // The marker FEED is replaced with the feed path, and -w comes last in every row.
                var result = folder.Run(new[] { "-p" }.Concat(args.Select(a => a == "FEED" ? folder.Feed : a)).Concat(new[] { "-w", folder.Path2("proj") }).ToArray());

                Assert.Equal(expected, result.ExitCode);
                Assert.Contains(text, result.Output);
                // A failed pack leaves no nupkg in the out folder.
                Assert.Empty(Directory.GetFiles(folder.Out));
            }
        }

        [Fact]
        public void Pack_TakesManifestFile()
        {
            using (var folder = new PackagingFolder())
            {
                WriteProject(folder, "WebForms");

                // The manifest is given as a full path instead of being found in the -w folder.
                var result = folder.Run("-p", folder.Path2("proj/My.Pkg.nuspec"), "-w", folder.Path2("proj"), "-s", folder.Feed);

                Assert.Equal(0, result.ExitCode);
                Assert.True(File.Exists(Path.Combine(folder.Out, "My.Pkg.1.0.0.1.nupkg")));
            }
        }

        /// <summary>
        /// Migration folders are checked together: a name that is no version and a version folder
        /// without Dependency.xml are both reported.
        /// </summary>
        [Fact]
        public void Pack_ReportsAllMigrationFolderErrors()
        {
            using (var folder = new PackagingFolder())
            {
                WriteProject(folder, "WebForms");
                folder.Write(("proj/Data/My.Pkg/Migration/foo/a.sql", "select 1"), ("proj/Data/My.Pkg/Migration/1.0.0.2/a.sql", "select 2"));

                // Even with -wf the migration folders are checked, and the run exits 20.
                var result = folder.Run("-p", "-w", folder.Path2("proj"), "-s", folder.Feed, "-wf");

                Assert.Equal(20, result.ExitCode);
                Assert.Contains("2 errors in migration folder found", result.Output);
                Assert.Contains("1.0.0.2' doesn't contain a 'Dependency.xml' file.", result.Output);
            }
        }

        /// <summary>
        /// A package packed and pushed to a folder feed (-ps) is deployed from it, with its
        /// dependency and the package metadata file (-addpmd).
        /// </summary>
        [Fact]
        public void Pack_PushToFolderFeed_ThenDeploy()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("b/Test.B.nuspec", PackagingFolder.Nuspec("Test.B", "1.0.0.0", null, "Web/B")), ("b/Web/B/b.aspx", "b"));
                WriteProject(folder, "WebForms", "Test.B 1.0.0.0");
                // Test.B is pushed first, so My.Pkg's dependency resolves from the feed when
                // My.Pkg is packed.
                Assert.Equal(0, folder.Run("-p", "-w", folder.Path2("b"), "-s", folder.Feed, "-ps", folder.Feed).ExitCode);
                Assert.Equal(0, folder.Run("-p", "-w", folder.Path2("proj"), "-s", folder.Feed, "-ps", folder.Feed).ExitCode);
                // -ps put both nupkg files into the folder feed and nothing else.
                Assert.Equal(new[] { "My.Pkg.1.0.0.1.nupkg", "Test.B.1.0.0.0.nupkg" }, Directory.GetFiles(folder.Feed).Select(Path.GetFileName).OrderBy(n => n));

                string web = folder.Path2("web");
                Directory.CreateDirectory(web);
                // The deploy goes into a new, empty web folder, with a licence that holds only its
                // Packages list.
                var result = folder.Run("-d", "{\"Packages\":[{\"Id\":\"My.Pkg\",\"Version\":\"1.0.0.1\",\"Configuration\":\"Release\"}]}", "-w", web, "-s", folder.Feed, "-addpmd");

                Assert.Equal(0, result.ExitCode);
                Assert.True(File.Exists(folder.Path2("web/bin/Data.Core.dll")));
                Assert.True(File.Exists(folder.Path2("web/B/b.aspx")));
                Assert.True(File.Exists(folder.Path2("web/Database/My.Pkg/SQL/Initial/init.sql")));
                // The metadata lists the dll that the pack took from Core/Data.
                Assert.Contains("{\"Name\":\"My.Pkg\",\"Dlls\":[\"Data.Core.dll\"]}", File.ReadAllText(folder.Path2("web/package-metadata.json")));
            }
        }

        [Fact]
        public void MigratePackage_PacksSlnprojAndZip()
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("basis/Basis.nuspec", PackagingFolder.Nuspec("Basis", "1.0.0.0", null, "Web/Basis")), ("basis/Web/Basis/b.aspx", "b"),
                    ("legacy/Legacy.App.slnproj", Slnproj()),
                    ("zip/Web/Site/default.aspx", "page"), ("zip/readme.txt", "readme"),
                    ("zip/zzzLegacy.AppBin/Release/Legacy.App.dll", "dll"), ("zip/zzzLegacy.AppBin/Release/Legacy.App.test.dll", "test"));
                // Legacy.App.zip beside the slnproj holds a web site, a readme and a Release bin
                // folder with a test dll.
                ZipFile.CreateFromDirectory(folder.Path2("zip"), folder.Path2("legacy/Legacy.App.zip"));
                // Counts temp folders named Legacy.App_*; equal counts before and after show the
                // job removed its own.
                Func<string[]> temporaryDirectories = () => Directory.GetDirectories(Path.GetTempPath(), "Legacy.App_*");
                int temporaryBefore = temporaryDirectories().Length;
                // Basis is not in the feed yet: packing fails (dependency error), and the temporary directory goes.
                Assert.Equal(40, folder.Run("-mp", folder.Path2("legacy"), "-s", folder.Feed).ExitCode);
                Assert.Equal(temporaryBefore, temporaryDirectories().Length);
                Assert.Equal(0, folder.Run("-p", "-w", folder.Path2("basis"), "-s", folder.Feed, "-ps", folder.Feed).ExitCode);

                // The dry run reports success but writes no nupkg, and its temp folder is gone
                // too.
                var whatIf = folder.Run("-mp", folder.Path2("legacy"), "-s", folder.Feed, "-wf");
                Assert.Equal(0, whatIf.ExitCode);
                Assert.Contains("Create package for package 'Legacy.App' should be OK.", whatIf.Output);
                Assert.False(File.Exists(Path.Combine(folder.Out, "Legacy.App.1.2.0.0.nupkg")));
                Assert.Equal(temporaryBefore, temporaryDirectories().Length);

                var result = folder.Run("-mp", folder.Path2("legacy"), "-s", folder.Feed);

                Assert.Equal(0, result.ExitCode);
                // The Release dll goes to WebContent/bin and the test dll to DevContent/Test/bin;
                // the sln listed as a publish file is not packed.
                Assert.Equal(new[] { "DevContent/Test/bin/Legacy.App.test.dll", "Legacy.App.nuspec", "WebContent/Site/default.aspx", "WebContent/bin/Legacy.App.dll", "WebContent/readme.txt" },
                    PackagingFolder.Entries(Path.Combine(folder.Out, "Legacy.App.1.2.0.0.nupkg")));
                // Run on the zip folder, which holds no slnproj, -mp exits 20.
                Assert.Equal(20, folder.Run("-mp", folder.Path2("zip"), "-s", folder.Feed).ExitCode);
            }
        }

        /// <summary>
        /// Version resolution of a licence against the manifest of the working directory: "#" of
        /// the Local package is its manifest version, "#" of another package the version its
        /// manifest depends on, "*" is empty (newest), concrete versions stay; the manifest's
        /// dependencies are added; a package may leave out its configuration; ids match in any
        /// case. A manifest as input is for development only.
        /// </summary>
        [Theory]
        [InlineData("[{'Id':'My.Pkg','Version':'#','Configuration':'Local'},{'Id':'Test.B','Version':'#','Configuration':'Release'}]", false, "My.Pkg 1.0.0.1, Test.B 1.0.0.0")]
        [InlineData("[{'Id':'Test.C','Version':'*','Configuration':'Release'},{'Id':'My.Pkg','Version':'#','Configuration':'Local'}]", false, "Test.C , My.Pkg 1.0.0.1, Test.B 1.0.0.0")]
        [InlineData("[{'Id':'Test.B','Version':'2.0.0.0','Configuration':'Release'},{'Id':'My.Pkg','Version':'#','Configuration':'Local'}]", false, "Test.B 2.0.0.0, My.Pkg 1.0.0.1")]
        [InlineData("[{'Id':'Test.B','Version':'#','Configuration':'Release'}]", false, "Test.B #")]
        [InlineData("[{'Id':'My.Pkg','Version':'#','Configuration':'Local'},{'Id':'Test.C','Version':'1.0.0.0'}]", false, "My.Pkg 1.0.0.1, Test.C 1.0.0.0, Test.B 1.0.0.0")]
        [InlineData("[{'Id':'My.Pkg','Version':'#','Configuration':'Local'},{'Id':'test.b','Version':'#','Configuration':'Release'}]", false, "My.Pkg 1.0.0.1, test.b 1.0.0.0")]
        [InlineData("manifest", true, "My.Pkg 1.0.0.1, Test.B 1.0.0.0")]
        [InlineData("manifest", false, "Manifest files are only supported in development environments.")]
        public void Licence_ResolvesVersions(string packages, bool development, string expected)
        {
            using (var folder = new PackagingFolder())
            {
                folder.Write(("My.Pkg.nuspec", PackagingFolder.Nuspec("My.Pkg", "1.0.0.1", "Test.B 1.0.0.0")));
                var command = new Command { InputWorkingDirectory = folder.Root, IsDevelopement = development };
                var manager = new LicenceManager(command, new StandardOutput(command));
                // Single quotes in the row become double quotes to form JSON. "manifest" passes
                // the nuspec path instead.
                string input = packages == "manifest" ? folder.Path2("My.Pkg.nuspec") : "{\"Packages\":" + packages.Replace('\'', '"') + "}";

                string actual;
                try
                {
                    // Any exception is turned into its message, so failing rows compare the same
                    // way as resolved ones.
                    actual = string.Join(", ", manager.GetResolvedLicence(input).Packages.Select(p => p.Id + " " + p.Version));
                }
                catch (Exception ex)
                {
                    actual = ex.Message;
                }

                Assert.Equal(expected, actual);
            }
        }

        /// <summary>
        /// A legacy slnproj with a version, user and comment, a reference to Basis inside a version
        /// folder, two publish folders and two publish files.
        /// </summary>
        private static string Slnproj()
        {
            return "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><PublishVersion>1.2.0.0</PublishVersion>" +
                   "<PublishUser>me</PublishUser><PublishComment>first</PublishComment></PropertyGroup><ItemGroup>" +
                   "<SolutionReference Include=\"..\\Libs\\1.0.0.0\\Basis.sqlproj\" /><PublishFolder Include=\"Web\\Site\\\" /><PublishFolder Include=\"zzzLegacy.AppBin\\\" />" +
                   "<PublishFile Include=\"readme.txt\" /><PublishFile Include=\"Legacy.App.sln\" /></ItemGroup></Project>";
        }

        /// <summary>
        /// A project folder "proj" with an optional dependency, web content, a binary project, a database folder, a tool
        /// and explicit files; for Blazor the web folder holds wwwroot and a config file, and the
        /// binaries sit in bin/Release/net8.0.
        /// </summary>
        private static void WriteProject(PackagingFolder folder, string framework, string dependency = null)
        {
            folder.Write(
                ("proj/My.Pkg.nuspec", PackagingFolder.Nuspec("My.Pkg", "1.0.0.1", dependency,
                    "Web/Site", "Core/Data", "Data/My.Pkg", "readme.txt|WebContent", "Web/Site/extra.txt", "Tools/setup.ps1")),
                ("proj/Web/Site/default.aspx", "page"), ("proj/Web/Site/notes.txt", "not web content"), ("proj/Web/Site/extra.txt", "explicit"),
                ("proj/Web/Site/bin/junk.dll", "excluded"), ("proj/Web/Site/obj/gen.aspx", "excluded"), ("proj/Web/Site/x_temp/t.aspx", "excluded"),
                ("proj/Core/Data/A.cs", "class A {}"),
                ("proj/Data/My.Pkg/Data/Base/Thing/a.xml", "<Thing/>"), ("proj/Data/My.Pkg/Data/top.xml", "excluded"), ("proj/Data/My.Pkg/SQL/Initial/init.sql", "select 1"),
                ("proj/readme.txt", "readme"), ("proj/Tools/setup.ps1", "# setup"));

            // Blazor binaries sit one level deeper, under a net8.0 folder.
            string bin = framework == "Blazor" ? "proj/Core/Data/bin/Release/net8.0/" : "proj/Core/Data/bin/Release/";
            folder.Write((bin + "Data.Core.dll", "dll"), (bin + "Data.Core.test.dll", "excluded"), (bin + "Data.Core.xml", "<doc/>"));
            if (framework == "Blazor")
            {
                // Blazor gets wwwroot and a config file in a subfolder, while WebForms gets its
                // css folder directly under Site.
                folder.Write(("proj/Web/Site/wwwroot/css/site.css", "b{}"), ("proj/Web/Site/sub/nlog.config", "<configuration/>"));
            }
            else
            {
                folder.Write(("proj/Web/Site/css/site.css", "b{}"));
            }
        }
    }
}
