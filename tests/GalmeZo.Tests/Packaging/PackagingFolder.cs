/*
 * Gives each packaging test its own uniquely named folder under the temp path. Write and Nuspec
 * lay out project files and manifests, Run calls Main from the out folder with the folder's cache,
 * and Entries and EntryText read back what a pack wrote. Dispose removes everything.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalmeZo.Tests.Packaging
{
    /// <summary>
    /// A temporary folder for the licence, manifest, pack and migration jobs: an empty folder feed,
    /// a cache, and an output folder that is the current directory while a job runs (pack writes
    /// its nupkg there).
    /// </summary>
    internal sealed class PackagingFolder : IDisposable
    {
        public string Root { get; }
        public string Feed => Path.Combine(Root, "feed");
        public string Cache => Path.Combine(Root, "cache");
        public string Out => Path.Combine(Root, "out");

        public PackagingFolder()
        {
            // The GUID makes the folder unique per instance. The cache folder is not created here.
            Root = Path.Combine(Path.GetTempPath(), "GalmeZo.Tests.Packaging." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Feed);
            Directory.CreateDirectory(Out);
        }

        /// <summary>
        /// Splits on '/' and joins with the platform separator, so callers can always write paths
        /// with '/'.
        /// </summary>
        public string Path2(string relative) => Path.Combine(new[] { Root }.Concat(relative.Split('/')).ToArray());

        /// <summary>
        /// Writes files given as "relative/path", content.
        /// </summary>
        public void Write(params (string Path, string Content)[] files)
        {
            foreach (var file in files)
            {
                string path = Path2(file.Path);
                // Parent folders are created first, so nested paths can be written in one call.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, file.Content);
            }
        }

        public static string Nuspec(string id, string version, string dependency, params string[] files)
        {
            // dependency is "id version" separated by one space, and null leaves out the
            // dependencies element.
            string dependencies = dependency == null ? "" : $"<dependencies><group><dependency id=\"{dependency.Split(' ')[0]}\" version=\"{dependency.Split(' ')[1]}\" /></group></dependencies>";
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><package xmlns=\"http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd\"><metadata>" +
                   $"<id>{id}</id><version>{version}</version><title>{id}</title><authors>me</authors><description>{id}</description>{dependencies}</metadata><files>" +
                   string.Concat(files.Select(f => f.Contains('|') ? $"<file src=\"{f.Split('|')[0]}\" target=\"{f.Split('|')[1]}\" />" : $"<file src=\"{f}\" />")) +
                   "</files></package>";
        }

        /// <summary>
        /// Runs the program with the output folder as current directory.
        /// </summary>
        public (int ExitCode, string Output) Run(params string[] args)
        {
            string current = Directory.GetCurrentDirectory();
            // The current directory is process-wide, so it is restored in finally even when Main
            // throws.
            Directory.SetCurrentDirectory(Out);
            try
            {
                // -pcp is appended last, so every run uses this folder's cache.
                return ProgramRun.Main(args.Concat(new[] { "-pcp", Cache }).ToArray());
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        public static string[] Entries(string nupkg)
        {
            using (var zip = ZipFile.OpenRead(nupkg))
            {
                // Drops the package's own _rels, package and content-types parts and sorts
                // ordinally, so tests compare only content and the nuspec.
                return zip.Entries.Select(e => e.FullName)
                    .Where(n => !n.StartsWith("_rels/") && !n.StartsWith("package/") && n != "[Content_Types].xml")
                    .OrderBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }

        public static string EntryText(string nupkg, string entry)
        {
            using (var zip = ZipFile.OpenRead(nupkg))
            using (var reader = new StreamReader(zip.GetEntry(entry).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        public void Dispose()
        {
            // Delete errors are ignored, so a file that is still locked does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
