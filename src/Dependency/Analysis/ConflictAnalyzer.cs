/*
 * Finds version conflicts among a set of package entries. For each entry, it reads the first
 * dependency group of the entry's resolved package. It looks up each dependency in the same
 * collection and compares that entry's version with the dependency's minimum version, after
 * stripping a trailing "-d" label from both. The result maps each dependent entry to its
 * conflicts, and entries without conflicts are left out, so an empty or conflict-free input gives
 * an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using GalmeZo.Common;
using GalmeZo.Dependency.Common;

namespace GalmeZo.Dependency.Analysis
{
    public class ConflictAnalyzer
    {
        public IDictionary<PackageEntry, ICollection<Conflict>> Analyze(ICollection<PackageEntry> packages)
        {
            if (packages == null)
            {
                throw new ArgumentOutOfRangeException("packages");
            }

            IDictionary<PackageEntry, ICollection<Conflict>> dependencyConflicts = new Dictionary<PackageEntry, ICollection<Conflict>>();
            if (!packages.Any())
            {
                return dependencyConflicts;
            }

            foreach (var package in packages)
            {
                if (package.Package.DependencyGroups.Any())
                {
                    IList<Conflict> conflicts = new List<Conflict>();
                    // Only the first dependency group is read, so dependencies listed under any
                    // other group are never checked.
                    foreach (PackageDependency packageDependency in package.Package.DependencyGroups.First().Packages)
                    {
                        // The dependency is matched by case-insensitive id within the same
                        // collection, and a dependency that no entry supplies produces no
                        // conflict.
                        PackageEntry packageEntry = packages.FirstOrDefault(p => p.Package.Id.Equals(packageDependency.Id, StringComparison.OrdinalIgnoreCase));
                        if (packageEntry != null)
                        {
                            NuGetVersion minimumRequiredVersion = GetVersionWithoutDebugSuffix(packageDependency.VersionRange.MinVersion);
                            if (minimumRequiredVersion == null)
                            {
                                // A version range with no lower bound has no minimum to compare
                                // against, so that dependency is skipped.
                                continue;
                            }
                            NuGetVersion installedVersion = GetVersionWithoutDebugSuffix(packageEntry.Version);
                            // These tests compare only the System.Version parts. Ordering uses the
                            // full major.minor.build.revision, and the nightly exception uses the
                            // build number alone.
                            var isMajorVersionEqual = installedVersion.Version.Major == minimumRequiredVersion.Version.Major;
                            var isMinorVersionEqualOrHigher = installedVersion.Version >= minimumRequiredVersion.Version;
                            var isPatchVersionEqualOrHigher = installedVersion.Version.Build == minimumRequiredVersion.Version.Build;
                            var isInstalledVersionANightlyBuild = !string.IsNullOrEmpty(installedVersion.Release);
                            // For a required 2.3.0: installed 3.0.0 conflicts because the majors
                            // differ. Installed 2.2.5 conflicts because it is lower and its build
                            // 5 is not 0. Installed 2.2.0-beta does not conflict: it is lower, but
                            // its build matches and it carries a label. Installed 2.3.0-beta does
                            // not conflict, because its numeric parts equal the required ones.
                            if (!isMajorVersionEqual ||
                                (!isMinorVersionEqualOrHigher && !(isPatchVersionEqualOrHigher && isInstalledVersionANightlyBuild)))
                            {
                                // RequiredVersion holds the stripped minimum, while
                                // InstalledVersion keeps the entry's version as it was, label
                                // included.
                                conflicts.Add(new Conflict { Package = packageEntry.Package, RequiredVersion = minimumRequiredVersion, InstalledVersion = packageEntry.Version });
                            }
                        }
                    }
                    if (conflicts.Any())
                    {
                        // Keys use PackageEntry's default reference equality, so listing the same
                        // instance twice would make Add throw.
                        dependencyConflicts.Add(package, conflicts);
                    }
                }
            }

            return dependencyConflicts;
        }

        private NuGetVersion GetVersionWithoutDebugSuffix(NuGetVersion version)
        {
            if (version == null)
            {
                return null;
            }
            // A version with no release label returns unchanged. The label of "1.2.0-d" is "d".
            if (!("-" + version.Release).EndsWith("-d"))
            {
                return version;
            }

            // The release label loses its last two characters and metadata is dropped. For
            // "1.2.0-beta-d" the label "beta-d" becomes "beta", giving 1.2.0-beta. For the label
            // "d", the length 1 - 2 is clamped to 0, giving 1.2.0 with no label.
            return new LegacyNuGetVersion(new NuGetVersion(version.Version, version.Release.Substring(0, Math.Max(0, version.Release.Length - "-d".Length)), null));
        }
    }
}
