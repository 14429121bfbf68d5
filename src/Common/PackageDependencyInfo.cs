/*
 * Wraps a PackageEntry and a list of conflicts into a view of one package, including which install
 * action it needs. The version and configuration values are copied from the entry when the object
 * is constructed. Package, References and Dependents are read from the entry each time they are
 * accessed. Action derives its result from the copied values, the package's runtime type and the
 * entry's uninstall mark.
 */
using System;
using System.Collections.Generic;
using NuGet.Versioning;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv;
using GalmeZo.Indiv.Common;
using GalmeZo.Output;
using GalmeZo.Output.JSON;
using GalmeZo.Packaging;
using GalmeZo.Packaging.Package;

namespace GalmeZo.Common
{
    public class PackageDependencyInfo
    {
        public const string ACTION_INSTALL = "Install";
        public const string ACTION_UNINSTALL = "Uninstall";
        public const string ACTION_UPDATE = "Update";
        public const string ACTION_NONE = "None";
        public const string ACTION_NO_ACTION = "";

        public PackageEntry PackageEntry { get; }

        public IPackage Package => PackageEntry.Package;

        public NuGetVersion CurrentVersion { get; }

        public string CurrentConfiguration { get; set; }

        public NuGetVersion ReferencedVersion { get; }

        public string UnreferencedVersion { get; }

        public bool Indiv { get; }

        public NuGetVersion Version => Package.Version;

        /// <summary>
        /// A package counts as a development package only when its configuration is exactly
        /// "Local", compared case-sensitively.
        /// </summary>
        public bool IsDevelopmentPackage => PackageConfiguration == "Local";

        public bool IsAvailable => !(Package is NotAvailablePackage);

        public string PackageConfiguration { get; }

        public string Action
        {
            // Checks run in order, and the first match wins. Local development packages,
            // unavailable packages and IndivPackage instances get no action. A missing local
            // version means Install, even if the entry is marked to uninstall. After that, the
            // uninstall mark gives Uninstall, and a local version that differs from the entry's
            // version gives Update. For example, local 1.0 against entry 1.2, not marked, gives
            // Update.
            get
            {
                if (IsDevelopmentPackage)
                {
                    return ACTION_NO_ACTION;
                }

                if (!IsAvailable)
                {
                    return ACTION_NO_ACTION;
                }

                if (Package is IndivPackage)
                {
                    return ACTION_NO_ACTION;
                }

                if (CurrentVersion == null)
                {
                    return ACTION_INSTALL;
                }

                if ((CurrentVersion != null) && PackageEntry.MarkToUninstall)
                {
                    return ACTION_UNINSTALL;
                }

                // NuGetVersion overloads != to compare by value. The local version is compared
                // with PackageEntry.Version, not with Package.Version.
                if (CurrentVersion != PackageEntry.Version)
                {
                    return ACTION_UPDATE;
                }

                return ACTION_NO_ACTION;
            }
        }

        public ICollection<IPackage> References => PackageEntry.GetReferencedPackages();

        public ICollection<IPackage> Dependents => PackageEntry.GetDependentPackages();

        public ICollection<Conflict> Conflicts { get; }

        public PackageDependencyInfo(PackageEntry packageEntry, ICollection<Conflict> conflicts)
        {
            if (packageEntry == null)
            {
                throw new ArgumentNullException(nameof(packageEntry));
            }

            PackageEntry = packageEntry;

            // A null conflict collection becomes an empty list, so Conflicts is never null.
            Conflicts = conflicts ?? new List<Conflict>();

            CurrentVersion = packageEntry.LocalVersion;
            // CurrentConfiguration has a setter, so it can diverge from the entry afterwards; the
            // other copied values cannot.
            CurrentConfiguration = packageEntry.LocalConfiguration;
            ReferencedVersion = packageEntry.ReferencedVersion;
            UnreferencedVersion = packageEntry.UnreferencedVersion;
            PackageConfiguration = packageEntry.Configuration;
            Indiv = PackageEntry.Indiv;
        }
    }
}
