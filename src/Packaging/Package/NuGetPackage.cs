using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Repository.Common;
using Newtonsoft.Json;
using NuGet.Common;
using NuGet.Packaging;
using NuGet.Protocol.Core.Types;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// A package found on a NuGet source. The metadata comes from the source's search result; the
    /// content (.nupkg) is fetched through the repository when it is asked for (cache first).
    /// The metadata cache stores instances as JSON, hence the parameterless constructor.
    /// </summary>
    public class NuGetPackage : PackageBase
    {
        private IList<string> _files;

        /// <summary>
        /// When the metadata was read from the source (UTC); the metadata cache expires by it.
        /// </summary>
        public DateTime LastUpdated { get; set; }

        [JsonIgnore]
        public PackageRepository PackageRepository { get; set; }

        public NuGetPackage()
        {
        }

        public NuGetPackage(IPackageSearchMetadata metadata, PackageRepository packageRepository)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            PackageRepository = packageRepository;
            LastUpdated = DateTime.UtcNow;

            Id = metadata.Identity.Id;
            // The version keeps its original text, so "1.0.0.0" does not turn into "1.0.0".
            Version = metadata.Identity.HasVersion ? new LegacyNuGetVersion(metadata.Identity.Version.OriginalVersion ?? metadata.Identity.Version.ToString()) : null;
            Title = metadata.Title;
            Authors = SplitNames(metadata.Authors);
            Owners = SplitNames(metadata.Owners);
            IconUrl = metadata.IconUrl;
            LicenseUrl = metadata.LicenseUrl;
            Summary = metadata.Summary;
            Description = metadata.Description;
            Tags = metadata.Tags;
            Published = metadata.Published;

            // Dependencies are pinned to their minimum version (legacy resolution); a dependency
            // without any version is kept as it is.
            DependencyGroups = (metadata.DependencySets ?? Enumerable.Empty<PackageDependencyGroup>())
                .Select(LegacyNugetHelper.CreateLegacyDependencyGroup)
                .ToList();
        }

        /// <summary>
        /// The .nupkg from the package cache or the source.
        /// </summary>
        public override Stream GetStream()
        {
            if (PackageRepository == null)
            {
                throw new InvalidOperationException($"Package '{this}' has no repository to get its content from.");
            }

            return PackageRepository.GetNupkg(Id, Version);
        }

        /// <summary>
        /// Paths of the files inside the .nupkg, as the archive names them (with '/').
        /// </summary>
        public override IEnumerable<string> GetFiles()
        {
            if (_files == null)
            {
                using (var stream = GetStream())
                using (var reader = new PackageArchiveReader(stream))
                {
                    _files = reader.GetFiles().ToList();
                }
            }

            return _files;
        }

        /// <summary>
        /// Writes one file of the package (a path from <see cref="GetFiles()"/>) to the target path.
        /// </summary>
        public void ExtractFile(string targetPath, string packageFile)
        {
            if (string.IsNullOrEmpty(targetPath))
            {
                throw new ArgumentNullException(nameof(targetPath));
            }

            if (string.IsNullOrEmpty(packageFile))
            {
                throw new ArgumentNullException(nameof(packageFile));
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(targetPath));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            using (var stream = GetStream())
            using (var reader = new PackageArchiveReader(stream))
            {
                reader.ExtractFile(packageFile, targetPath, NullLogger.Instance);
            }
        }

        private static IEnumerable<string> SplitNames(string names)
        {
            if (string.IsNullOrWhiteSpace(names))
            {
                return Array.Empty<string>();
            }

            return names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
        }
    }
}
