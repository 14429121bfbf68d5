/*
 * Builds real NuGet packages with PackageBuilder into a local folder feed, so package jobs can
 * resolve versions and dependencies, including one the feed cannot satisfy. The constructor calls
 * Add for each package, which writes the files under src/<id>/<version> and packs them into
 * feed/<id>.<version>.nupkg. The cache folder is never created here. Tests pass Args to point a
 * job at the feed, cache and web folder, build licence JSON with Licence, and read results through
 * WebFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace GalmeZo.Tests.Packages
{
    /// <summary>
    /// A temporary folder with a local package feed, a cache folder and a working directory.
    /// Feed: Test.B 1.0.0.0 (web, database, tools, dev and setup content), Test.A 1.0.0.1 (needs
    /// Test.B 1.0.0.0), Test.A 1.2.0 (no dependency), Test.B 2.0.0.0, Test.C 1.0.0.0 (needs
    /// Test.B 9.9.9.9, which the feed lacks), Test.E 1.0.0.0 (needs Test.B 2.0.0.0), Test.F 1.0.0.0
    /// (needs Test.B of any version), Test.G 1.0.0.0 (needs Test.A 1.0.0.1).
    /// </summary>
    internal sealed class PackageFeed : IDisposable
    {
        public string Root { get; }
        public string Feed => Path.Combine(Root, "feed");
        public string Cache => Path.Combine(Root, "cache");
        public string Web => Path.Combine(Root, "web");

        public PackageFeed()
        {
            Root = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.Packages." + Guid.NewGuid().ToString("N"));
            // Creating Feed also creates Root, since the feed lies under it.
            Directory.CreateDirectory(Feed);
            Directory.CreateDirectory(Web);

            Add("Test.B", "1.0.0.0", null,
                ("WebContent/bin/Test.B.dll", "B 1"),
                ("WebContent/Modules/Test.B/web.config", Config("b", "1")),
                ("DbContent/Test.B/Data/Base/b.xml", "<b/>"),
                ("DbContent/Test.B/Data/Demo/demo.xml", "<demo/>"),
                ("DbContent/Test.B/Setup.inf", "setup"),
                ("Tools/tool.ps1", "# tool"),
                ("DevContent/Test/readme.txt", "dev"));
            Add("Test.A", "1.0.0.1", ("Test.B", "1.0.0.0"),
                ("WebContent/bin/Test.A.dll", "A 1"),
                ("WebContent/a.aspx", "page a"),
                ("WebContent/Modules/Test.A/web.config", Config("a", "1")));
            // Test.A 1.2.0 drops the dependency, ships new.aspx instead of a.aspx, and changes
            // Test.A.dll and the config value compared with 1.0.0.1.
            Add("Test.A", "1.2.0", null,
                ("WebContent/bin/Test.A.dll", "A 1.2 changed"),
                ("WebContent/new.aspx", "page new"),
                ("WebContent/Modules/Test.A/web.config", Config("a", "12")));
            Add("Test.B", "2.0.0.0", null, ("WebContent/bin/Test.B.dll", "B 2"));
            Add("Test.C", "1.0.0.0", ("Test.B", "9.9.9.9"), ("WebContent/bin/Test.C.dll", "C"));
            Add("Test.E", "1.0.0.0", ("Test.B", "2.0.0.0"), ("WebContent/bin/Test.E.dll", "E"));
            // A null version becomes VersionRange.All, so any Test.B satisfies it.
            Add("Test.F", "1.0.0.0", ("Test.B", null), ("WebContent/bin/Test.F.dll", "F"));
            Add("Test.G", "1.0.0.0", ("Test.A", "1.0.0.1"), ("WebContent/bin/Test.G.dll", "G"));
        }

        /// <summary>
        /// Arguments that point a job at this feed, cache and working directory.
        /// </summary>
        public string[] Args(params string[] args)
        {
            // The feed, cache and web options are placed after the given arguments.
            return args.Concat(new[] { "-w", Web, "-s", Feed, "-pcp", Cache }).ToArray();
        }

        public static string Licence(params string[] packages)
        {
            var entries = packages.Select(p => p.Split(' ')).Select(p => $"{{\"Id\":\"{p[0]}\",\"Version\":\"{p[1]}\",\"Configuration\":\"Release\"}}");
            return "{\"CustomerId\":\"0\",\"Product\":\"Demo\",\"Release\":\"1\",\"Packages\":[" + string.Join(",", entries) + "]}";
        }

        /// <summary>
        /// Splitting on '/' lets tests write forward-slash paths on any platform.
        /// </summary>
        public string WebFile(string path) => Path.Combine(new[] { Web }.Concat(path.Split('/')).ToArray());

        public void Dispose()
        {
            // Failures while deleting are ignored, so a locked file does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        private static string Config(string key, string value) =>
            $"<configuration><appSettings><add key=\"{key}\" value=\"{value}\"/></appSettings></configuration>";

        public void Add(string id, string version, (string Id, string Version)? dependency, params (string Path, string Content)[] files)
        {
            // Saving a package needs authors and a description, so both are set here, and the
            // description is simply the id.
            var builder = new PackageBuilder { Id = id, Version = NuGetVersion.Parse(version), Description = id };
            builder.Authors.Add("tests");
            if (dependency.HasValue)
            {
                // A given version becomes a range with that version as an inclusive minimum and no
                // upper bound, so newer versions also satisfy it. The group applies to any
                // framework.
                builder.DependencyGroups.Add(new PackageDependencyGroup(NuGetFramework.AnyFramework,
                    new[] { new PackageDependency(dependency.Value.Id, dependency.Value.Version == null ? VersionRange.All : new VersionRange(NuGetVersion.Parse(dependency.Value.Version))) }));
            }

            // The source files stay under Root/src after packing and go away with Root on Dispose.
            string source = Path.Combine(Root, "src", id, version);
            foreach (var file in files)
            {
                string path = Path.Combine(source, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Content);
                // The file's path inside the package is the given path unchanged, such as
                // WebContent/bin/Test.A.dll.
                builder.Files.Add(new PhysicalPackageFile { SourcePath = path, TargetPath = file.Path });
            }

            // The file name uses the version string as written, giving Test.A.1.2.0.nupkg or
            // Test.B.1.0.0.0.nupkg.
            using (var stream = File.Create(Path.Combine(Feed, $"{id}.{version}.nupkg")))
            {
                builder.Save(stream);
            }
        }
    }
}
