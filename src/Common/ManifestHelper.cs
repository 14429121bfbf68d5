/*
 * Locates, reads, edits, creates and writes NuGet manifest (.nuspec) files, and derives database
 * directories from a manifest's file list. The lookup methods resolve a path first, either by
 * package id or by requiring exactly one manifest in a directory. GetManifest then loads the file
 * and rebuilds it with legacy version and dependency types. UpdateManifest copies values from a
 * JSON description onto a loaded Manifest, and SaveManifest writes the result back. All methods
 * are static and share no state. Failures surface as exceptions that name the file involved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using GalmeZo.Output;
using GalmeZo.Output.JSON;

using JsonSerializablePackageMetadata = GalmeZo.Output.JSON.JSONPackage;

namespace GalmeZo.Common
{
    public class ManifestHelper
    {
        /// <summary>
        /// Exists manifest file in working directory
        /// </summary>
        /// <param name="strWorkingDirectory">working directory</param>
        /// <returns>true if exists manifest file in working directory</returns>
        public static bool ExistsManifestFile(string strWorkingDirectory)
        {
            // An empty string is rejected the same way as null. A directory that does not exist
            // surfaces as the exception from Directory.GetFiles.
            if (String.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }

            // Only the directory itself is searched, not its subdirectories. A single match is
            // enough to return true.
            return Directory.GetFiles(strWorkingDirectory, "*" + NuGetConstants.ManifestExtension).Any();
        }

        /// <summary>
        /// Exists manifest file in working directory
        /// </summary>
        /// <param name="strWorkingDirectory">working directory</param>
        /// <param name="strPackageId">package identifier</param>
        /// <returns>true if exists manifest file with specified package name in working directory</returns>
        public static bool ExistsManifestFile(string strWorkingDirectory, string strPackageId)
        {
            if (String.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }

            if (String.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }

            // The path is always <directory>\<id>.nuspec. For example, directory "C:\w" and id
            // "Foo" check "C:\w\Foo.nuspec". IsManifestFile also requires the file to exist.
            return IsManifestFile(Path.Combine(strWorkingDirectory, strPackageId) + NuGetConstants.ManifestExtension);
        }

        /// <summary>
        /// Get manifest file path in working directory
        /// </summary>
        /// <param name="strWorkingDirectory">working directory</param>
        /// <param name="strPackageId">package identifier</param>
        /// <returns>manifest file</returns>
        public static string GetManifestFile(string strWorkingDirectory, string strPackageId)
        {
            if (String.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }

            if (String.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }

            // Built the same way as in ExistsManifestFile, but a missing file throws instead of
            // returning false.
            string strManifestFile = Path.Combine(strWorkingDirectory, strPackageId) + NuGetConstants.ManifestExtension;

            if (!File.Exists(strManifestFile))
            {
                throw new Exception("Manifest file " + strManifestFile + " doesn't exist.");
            }

            return strManifestFile;
        }
        
        /// <summary>
        /// Get single manifest file path in directory
        /// </summary>
        /// <param name="strDirectory">directory</param>
        /// <returns>manifest file</returns>
        public static string GetManifestFile(string strDirectory)
        {
            if (String.IsNullOrEmpty(strDirectory))
            {
                throw new ArgumentException(nameof(strDirectory));
            }

            // Exactly one .nuspec file must be present: none throws, and two or more throw.
            // Subdirectories are not searched.
            string[] manifestFiles = Directory.GetFiles(strDirectory, "*" + NuGetConstants.ManifestExtension);
            if (!manifestFiles.Any())
            {
                throw new Exception("No manifest (nuspec) file found.");
            }

            if (manifestFiles.Length == 1)
            {
                return manifestFiles[0];
            }

            throw new Exception("Several manifest (nuspec) files found.");
        }

        /// <summary>
        /// Get manifest file
        /// </summary>
        /// <param name="strFilename">manifest file</param>
        /// <returns></returns>
        public static Manifest GetManifest(string strFilename)
        {
            if (String.IsNullOrEmpty(strFilename))
            {
                throw new ArgumentException(nameof(strFilename));
            }

            // This check runs outside the try block, so a missing file throws this message
            // directly, without the "could not be read" wrapper.
            if (!File.Exists(strFilename))
            {
                throw new Exception("Manifest file " + strFilename + " doesn't exist.");
            }

            try
            {
                Manifest legacyManifest;
                // FileShare.ReadWrite lets the read succeed while another handle has the file open
                // for writing.
                using (FileStream fs = new FileStream(strFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // The second argument asks NuGet to validate the document against the nuspec
                    // schema, so a malformed file fails here and lands in the catch block.
                    legacyManifest = Manifest.ReadFrom(fs, true);
                }

                // Builds a fresh metadata copy, then replaces its version and dependency groups
                // with legacy types. The returned Manifest pairs this metadata with the file list
                // that was read.
                ManifestMetadata manifestMetadata = new ManifestMetadata(legacyManifest.Metadata);

                manifestMetadata.Version = new LegacyNuGetVersion(manifestMetadata.Version);

                IEnumerable<PackageDependencyGroup> metadataPackageDependencyGroups = manifestMetadata.DependencyGroups.Select(LegacyNugetHelper.CreateLegacyDependencyGroup);

                manifestMetadata.DependencyGroups = metadataPackageDependencyGroups;

                return new Manifest(manifestMetadata, legacyManifest.Files);
            }
            catch (Exception ex)
            {
                // The new exception carries only the original message in its text and is not
                // linked to the original as an inner exception.
                throw new Exception("Manifest file '" + strFilename + "' could not be read. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Update manifest file with other manifest file
        /// </summary>
        /// <param name="manifest">manifest file</param>
        /// <param name="jsonManifest">json manifest file</param>
        public static void UpdateManifest(Manifest manifest, JSONManifest jsonManifest)
        {
            // Every scalar field is overwritten, including with null when the JSON value is null.
            manifest.Metadata.Id = jsonManifest.Id;
            manifest.Metadata.Version = new LegacyNuGetVersion(jsonManifest.Version);
            manifest.Metadata.Title = jsonManifest.Title;
            manifest.Metadata.Summary = jsonManifest.Summary;
            // The split uses the exact separator ", ". For example, "Ann, Bob" gives two authors,
            // while "Ann,Bob" stays a single entry. Null becomes an empty sequence.
            manifest.Metadata.Authors = jsonManifest.Authors?.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
            manifest.Metadata.Owners = jsonManifest.Owners?.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries) ?? Enumerable.Empty<string>();
            manifest.Metadata.Tags = jsonManifest.Tags;
            manifest.Metadata.Description = jsonManifest.Description;
            manifest.Metadata.ReleaseNotes = jsonManifest.ReleaseNotes;
            // Each JSON dependency becomes a range built from its single version string. A null
            // dependency list yields no dependencies.
            IEnumerable<PackageDependency> packageDependencies = jsonManifest.Dependencies?.Select(x => new PackageDependency(x.Id, new LegacyVersionRange(new LegacyNuGetVersion(x.Version))));
            IEnumerable<PackageDependency> dependencies = packageDependencies ?? new List<PackageDependency>();
            // Any existing dependency groups are replaced by one group for
            // NuGetFramework.AnyFramework that holds all dependencies.
            manifest.Metadata.DependencyGroups = new List<PackageDependencyGroup>
            {
                new PackageDependencyGroup(NuGetFramework.AnyFramework, dependencies)
            };

            // The file list is cleared before it is refilled. A null or empty JSON file list
            // therefore leaves the manifest with no files.
            manifest.Files.Clear();

            if (jsonManifest.Files != null && jsonManifest.Files.Any())
            {
                foreach (JSONFile jsonFile in jsonManifest.Files)
                {
                    manifest.Files.Add(new ManifestFile
                    {
                        Source = jsonFile.Source,
                        Target = jsonFile.Target,
                        Exclude = jsonFile.Exclude
                    });
                }
            }
        }

        /// <summary>
        /// Save manifest file
        /// </summary>
        /// <param name="strManifestFile">manifest file</param>
        /// <param name="manifest">manifest</param>
        public static void SaveManifest(string strManifestFile, Manifest manifest)
        {
            try
            {
                // The manifest is written to memory first, so a failed save keeps the earlier file.
                using (MemoryStream nuspecStream = new MemoryStream())
                {
                    manifest.Save(nuspecStream);
                    // WriteAllBytes creates the file, or replaces the whole content of an existing
                    // one.
                    System.IO.File.WriteAllBytes(strManifestFile, nuspecStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                // Unlike GetManifest, the original exception is kept as the inner exception.
                throw new Exception("Saving manifest file '" + strManifestFile + "' failed. Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Create manifest file
        /// </summary>
        /// <param name="strFileName"></param>
        /// <param name="bWhatIf"></param>
        public static void Createmanifest(string strFileName, bool bWhatIf)
        {
            // The package id is the file name without its extension. For example,
            // "C:\p\Foo.Bar.nuspec" gives "Foo.Bar", which is also used as the title and
            // description.
            String strPackageId = System.IO.Path.GetFileNameWithoutExtension(strFileName);

            // DOMAIN\user, the form WindowsIdentity gives on Windows.
            string strCurrentUser = System.Environment.UserDomainName + "\\" + System.Environment.UserName;

            ManifestMetadata manifestMetaData = new ManifestMetadata();
            manifestMetaData.Id = strPackageId;
            manifestMetaData.Version = new LegacyNuGetVersion("0.0.0.1");
            manifestMetaData.Title = strPackageId;
            manifestMetaData.Authors = new[] { strCurrentUser };
            manifestMetaData.Description = strPackageId;

            Manifest manifest = new Manifest(manifestMetaData);

            // In what-if mode the manifest is built but nothing is written, and nothing is
            // returned to the caller.
            if (!bWhatIf)
            {
                SaveManifest(strFileName, manifest);
            }
        }

        /// <summary>
        /// Get manifest summary
        /// </summary>
        /// <param name="manifest">manifest</param>
        /// <returns>manifest as string representation</returns>
        public static String GetManifestSummary(Manifest manifest)
        {
            // Null gives an empty string rather than an exception.
            if (manifest == null)
            {
                return String.Empty;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Id: " + manifest.Metadata.Id);
            sb.AppendLine($"Version: {manifest.Metadata.Version}");
            sb.AppendLine("Title: " + manifest.Metadata.Title);
            sb.AppendLine("Summary: " + manifest.Metadata.Summary);
            sb.AppendLine($"Authors: {String.Join(", ", manifest.Metadata.Authors ?? Enumerable.Empty<string>())}");
            sb.AppendLine($"Owners: {String.Join(", ", manifest.Metadata.Owners ?? Enumerable.Empty<string>())}");
            sb.AppendLine("Tags: " + manifest.Metadata.Tags);
            sb.AppendLine("Description: " + manifest.Metadata.Description);
            sb.AppendLine("ReleaseNotes: " + manifest.Metadata.ReleaseNotes);

            // The leading "\r\n" plus AppendLine leaves a blank line before each section header.
            sb.AppendLine("\r\nDependencies:");
            // Only the first dependency group is listed; packages in any later groups are not
            // shown. A missing group, or an empty first group, prints a blank line.
            if (manifest.Metadata.DependencyGroups.Any() && manifest.Metadata.DependencyGroups.First().Packages.Any())
            {
                foreach (PackageDependency dependency in manifest.Metadata.DependencyGroups.First().Packages)
                {
                    sb.AppendLine("Id: " + dependency.Id);
                    sb.AppendLine($"Version: {dependency.VersionRange}");
                }
            }
            else
            {
                sb.AppendLine(String.Empty);
            }

            sb.AppendLine("\r\nFiles:");
            if (manifest.Files.Any())
            {
                foreach (ManifestFile file in manifest.Files)
                {
                    sb.AppendLine("Source: " + file.Source + ", Target: " + file.Target + ", Exclude: " + file.Exclude);
                }
            }
            else
            {
                sb.AppendLine(String.Empty);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Input is manifest (nuspec) file
        /// </summary>
        /// <param name="strInput"></param>
        /// <returns></returns>
        public static bool IsManifestFile(string strInput)
        {
            if (String.IsNullOrWhiteSpace(strInput))
            {
                return false;
            }

            // Both conditions must hold: the file exists, and its extension matches ".nuspec"
            // ignoring case. For example, "a.NUSPEC" passes, while an existing "a.xml" does not.
            return File.Exists(strInput) && Path.GetExtension(strInput).Equals(NuGetConstants.ManifestExtension, StringComparison.InvariantCultureIgnoreCase);
        }

        public static IList<string> GetDatabaseDirectories(string strWorkingDirectory)
        {
            if (String.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }

            // Requires exactly one .nuspec file in the directory; otherwise GetManifestFile
            // throws.
            string strManifestFile = GetManifestFile(strWorkingDirectory);

            return GetDatabaseDirectories(strWorkingDirectory, strManifestFile);
        }

        public static IList<string> GetDatabaseDirectories(string strWorkingDirectory, string strManifestFile)
        {
            if (String.IsNullOrEmpty(strWorkingDirectory))
            {
                throw new ArgumentNullException(nameof(strWorkingDirectory));
            }

            if (String.IsNullOrEmpty(strManifestFile))
            {
                throw new ArgumentNullException(nameof(strManifestFile));
            }

            List<string> databaseDirectories = new List<string>();

            // The manifest is read through GetManifest, so read failures arrive as its wrapped
            // exception.
            Manifest manifest = ManifestHelper.GetManifest(strManifestFile);

            // The StartsWith test also covers the exact "Data\" case and matches any Source
            // beginning with "Data", ignoring case, such as "data\Model".
            foreach (var manifestSource in manifest.Files.Where(f => f.Source.Equals(Constants.DATA_FOLDER + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase) || f.Source.StartsWith(Constants.DATA_FOLDER, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Each Source is resolved against the working directory. Only paths that exist as
                // directories are returned, in manifest file order.
                string target = Path.Combine(strWorkingDirectory, manifestSource.Source);

                if (Directory.Exists(target))
                {
                    databaseDirectories.Add(target);
                }
            }

            return databaseDirectories;
        }
    }
}
