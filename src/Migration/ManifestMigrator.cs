/*
 * Converts an MSBuild-style .slnproj XML file into a NuGet manifest in the working directory.
 * MigrateManifest checks the input path and refuses to overwrite an existing manifest. It then
 * reads metadata from the first PublishVersion, PublishUser and PublishComment elements,
 * dependencies from SolutionReference elements, and content entries from PublishFolder and
 * PublishFile elements, all in the MSBuild 2003 namespace. GetSolutionName supplies the package id
 * with the casing found on disk. In WhatIf mode the whole manifest is still built from the XML,
 * but nothing is saved.
 */
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GalmeZo.Common;

namespace GalmeZo.Migration
{
    public class ManifestMigrator
    {
        private string WorkingDirectory { get; set; }

        private IOutput Output { get; set; }

        /// <summary>
        /// When true, MigrateManifest builds the manifest and returns its path but never calls
        /// ManifestHelper.SaveManifest.
        /// </summary>
        private bool WhatIf { get; set; }

        public ManifestMigrator(string strWorkingDirectory, IOutput output, bool bWhatIf)
        {
            WorkingDirectory = strWorkingDirectory;
            Output = output;
            WhatIf = bWhatIf;
        }

        /// <summary>
        /// Returns the manifest path in both normal and WhatIf runs. Throws before anything is
        /// written if the argument is empty, the slnproj is missing or the target manifest already
        /// exists.
        /// </summary>
        public string MigrateManifest(string strSLNProjFile)
        {
            if (String.IsNullOrEmpty(strSLNProjFile))
            {
                throw new ArgumentNullException(nameof(strSLNProjFile));
            }

            if (!File.Exists(strSLNProjFile))
            {
                throw new Exception("File " + strSLNProjFile + " doesn't exist.");
            }

            // The name comes from the slnproj file as passed, with the NuGet manifest extension
            // (.nuspec). For example, "C:\src\orders.slnproj" with working directory "C:\work"
            // gives "C:\work\orders.nuspec", whatever casing GetSolutionName later finds.
            string strManifestFile = WorkingDirectory + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(strSLNProjFile) + NuGetConstants.ManifestExtension;
            if (File.Exists(strManifestFile))
            {
                throw new Exception("Manifest file " + strManifestFile + " already exists. Migration aborted.");
            }

            Output.Print($"Start migration slnproj file {strSLNProjFile} to manifest file {strManifestFile}.");

            // This name becomes the package Id, Title and Description below.
            string strSolutionName = GetSolutionName(strSLNProjFile);
            XDocument xDocument = XDocument.Load(strSLNProjFile);

            Output.Print("Migrate metadata...");
            // Each First() throws InvalidOperationException when the element is absent, so all
            // three elements are required. Only the first occurrence of each is used.
            string strVersion = (from md in xDocument.Descendants(XName.Get("PublishVersion", "http://schemas.microsoft.com/developer/msbuild/2003")) select md.Value).First();
            string strPublishUser = (from md in xDocument.Descendants(XName.Get("PublishUser", "http://schemas.microsoft.com/developer/msbuild/2003")) select md.Value).First();
            string strPublishComment = (from md in xDocument.Descendants(XName.Get("PublishComment", "http://schemas.microsoft.com/developer/msbuild/2003")) select md.Value).First();

            var metadata = new ManifestMetadata
            {
                Id = strSolutionName,
                Version = new LegacyNuGetVersion(strVersion),
                Title = strSolutionName,
                Authors = new[] { strPublishUser },
                Description = strSolutionName,
                ReleaseNotes = strPublishComment
            };

            var packageDependencyList = new List<PackageDependency>();
            Output.Print("Migrate dependencies...");
            foreach (XElement xel in xDocument.Descendants(XName.Get("SolutionReference", "http://schemas.microsoft.com/developer/msbuild/2003")))
            {
                // The Include path is split on backslashes: the second-to-last segment is parsed
                // as the version, and the last segment, cut at its first dot, is the id.
                // "Refs\2.1.0\OrderCore.slnproj" gives dependency OrderCore with 2.1.0 as the
                // inclusive minimum of an open range. Paths with fewer than two segments are
                // skipped. A missing Include attribute makes First() throw.
                string[] raw = (from md in xel.Attributes() where md.Name == "Include" select md).First().Value.Split(new[] { '\\' });
                if (raw.Length >= 2)
                {
                    string strSolutionReferenceComponentType = raw[raw.Length - 2];
                    string strSQLComponentName = raw[raw.Length - 1].Split(new[] { '.' })[0];
                    packageDependencyList.Add(new PackageDependency(strSQLComponentName, new VersionRange(new LegacyNuGetVersion(strSolutionReferenceComponentType))));
                }
            }
            // All dependencies go into a single group targeting any framework, so the manifest
            // declares no per-framework differences.
            metadata.DependencyGroups = new List<PackageDependencyGroup> { new PackageDependencyGroup(NuGetFramework.AnyFramework, packageDependencyList) };

            var fileList = new List<ManifestFile>();
            Output.Print("Migrate files...");
            foreach (XElement xel in xDocument.Descendants(XName.Get("PublishFolder", "http://schemas.microsoft.com/developer/msbuild/2003")))
            {
                string strFolderName = (from att in xel.Attributes() where att.Name == "Include" select att).First().Value;
                // Folders whose Include starts with "zzz" are left out. A trailing backslash is
                // dropped before the separators are converted, so "Scripts\" becomes the source
                // "Scripts".
                if (!strFolderName.StartsWith("zzz"))
                {
                    if (strFolderName.EndsWith(@"\"))
                    {
                        strFolderName = strFolderName.Substring(0, strFolderName.Length - 1);
                    }
                    fileList.Add(new ManifestFile { Source = strFolderName.Replace('\\', Path.DirectorySeparatorChar) });
                }
            }
            foreach (XElement xel in xDocument.Descendants(XName.Get("PublishFile", "http://schemas.microsoft.com/developer/msbuild/2003")))
            {
                string strFilename = (from att in xel.Attributes() where att.Name == "Include" select att).First().Value;
                // Solution, test run configuration and .vsmdi files are excluded from the package
                // content. Every other PublishFile entry is kept.
                bool bIgnore = strFilename.EndsWith(".sln") | strFilename.EndsWith(".testrunconfig") | strFilename.EndsWith(".vsmdi");
                if (!bIgnore)
                {
                    fileList.Add(new ManifestFile { Source = strFilename.Replace('\\', Path.DirectorySeparatorChar) });
                }
            }

            var manifest = new Manifest(metadata, fileList);
            if (WhatIf)
            {
                Output.Print($"Migration of slnproj file {strSLNProjFile} to manifest file {strManifestFile} should be OK.");
                return strManifestFile;
            }

            ManifestHelper.SaveManifest(strManifestFile, manifest);
            Output.Print($"Finished migration of slnproj file {strSLNProjFile} to manifest file {strManifestFile}.");
            return strManifestFile;
        }

        /// <summary>
        /// Looks for an existing *.slnproj in the same directory whose name matches
        /// case-insensitively and returns the on-disk spelling. For example,
        /// "C:\src\orders.slnproj" next to "Orders.slnproj" gives "Orders". When the path has no
        /// directory part or no match is found, the name as passed is returned.
        /// </summary>
        private static string GetSolutionName(string strSLNProjFile)
        {
            string strSolutionName = Path.GetFileNameWithoutExtension(strSLNProjFile);
            string strDirectoryName = Path.GetDirectoryName(strSLNProjFile);
            if (!string.IsNullOrEmpty(strDirectoryName))
            {
                string strSolFilename = Directory.GetFiles(strDirectoryName, "*.slnproj")
                    .Select(f => Path.GetFileNameWithoutExtension(f))
                    .FirstOrDefault(s => s.Equals(strSolutionName, StringComparison.InvariantCultureIgnoreCase));
                if (!string.IsNullOrEmpty(strSolFilename))
                {
                    strSolutionName = strSolFilename;
                }
            }
            return strSolutionName;
        }
    }
}
