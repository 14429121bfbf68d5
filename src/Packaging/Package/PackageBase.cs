using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuGet.Packaging;
using NuGet.Versioning;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// Base of all packages: keeps the metadata in settable properties. Derived classes fill them
    /// and say where the content comes from.
    /// </summary>
    public abstract class PackageBase : IPackage
    {
        public string Id { get; set; }

        public NuGetVersion Version { get; set; }

        public string Title { get; set; }

        public IEnumerable<string> Authors { get; set; }

        public IEnumerable<string> Owners { get; set; }

        public Uri IconUrl { get; set; }

        public Uri LicenseUrl { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string ReleaseNotes { get; set; }

        public string Tags { get; set; }

        public string Copyright { get; set; }

        public DateTimeOffset? Published { get; set; }

        /// <summary>
        /// A package without dependencies has no groups (never null).
        /// </summary>
        public IEnumerable<PackageDependencyGroup> DependencyGroups { get; set; }

        public Version MinClientVersion { get; set; }

        protected PackageBase()
        {
            DependencyGroups = new List<PackageDependencyGroup>();
        }

        public abstract Stream GetStream();

        public abstract IEnumerable<string> GetFiles();

        /// <summary>
        /// Files below the given folder, e.g. "WebContent/bin". '/' and '\' count the same and the
        /// folder must match whole names, case-insensitively.
        /// </summary>
        public virtual IEnumerable<string> GetFiles(string folder)
        {
            if (string.IsNullOrEmpty(folder))
            {
                return GetFiles();
            }

            string strFolder = NormalizePath(folder).TrimEnd('/') + "/";
            return GetFiles().Where(f => f != null && NormalizePath(f).StartsWith(strFolder, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString()
        {
            return Id + " (" + Version + ")";
        }

        private static string NormalizePath(string path)
        {
            return path.Replace('\\', '/');
        }
    }
}
