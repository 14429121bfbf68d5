/*
 * Builds a metadata-only PackageBase, either from a deserialized InstalledPackage or from another
 * IPackage. Both constructors copy the descriptive fields and collapse all dependencies into one
 * framework-independent group. Neither GetStream nor GetFiles is supported, so instances describe
 * packages without giving access to their content.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using GalmeZo.Common;
using System;

namespace GalmeZo.Repository.Common
{
    public class LocalRepositoryPackage : PackageBase
    {
        public LocalRepositoryPackage
        (
            InstalledPackage installedPackage
        ) : base()
        {
            if (installedPackage == null)
                throw new ArgumentNullException("installedPackage");

            Id = installedPackage.Id;
            Version = new LegacyNuGetVersion(installedPackage.Version);
            Description = installedPackage.Description;
            Title = installedPackage.Title;
            Authors = installedPackage.Authors;
            Owners = installedPackage.Owners;
            IconUrl = installedPackage.IconUrl;
            LicenseUrl = installedPackage.LicenseUrl;
            Summary = installedPackage.Summary;
            ReleaseNotes = installedPackage.ReleaseNotes;
            Tags = installedPackage.Tags;
            Copyright = installedPackage.Copyright;

            // Without dependencies, DependencyGroups keeps whatever the base constructor set.
            if (installedPackage.Dependencies == null || !installedPackage.Dependencies.Any())
                return;

            Collection<PackageDependencyGroup> lstAllDependencyGroups = new Collection<PackageDependencyGroup>();
            // A dependency stored without a version (written for a range without a minimum) reads
            // back as any version.
            List<PackageDependency> lstDependency = installedPackage.Dependencies.Select(dependency =>
                new PackageDependency(dependency.Id, dependency.Version == null ? VersionRange.All :
                    new VersionRange(new LegacyNuGetVersion(
                        dependency.Version)))).ToList();

            lstAllDependencyGroups.Add(new PackageDependencyGroup(NuGet.Frameworks.NuGetFramework.AnyFramework, lstDependency));

            DependencyGroups = lstAllDependencyGroups;
        }

        public LocalRepositoryPackage
        (
            IPackage metadata
        ) : base()
        {
            if (metadata == null)
                throw new ArgumentNullException("metadata");

            Id = metadata.Id;
            Version = metadata.Version;
            Description = metadata.Description;
            Title = metadata.Title;
            Authors = metadata.Authors;
            Owners = metadata.Owners;
            IconUrl = metadata.IconUrl;
            LicenseUrl = metadata.LicenseUrl;
            Summary = metadata.Summary;
            Tags = metadata.Tags;

            if (metadata.DependencyGroups == null || !metadata.DependencyGroups.Any())
                return;

            Collection<PackageDependencyGroup> lstAllDependencyGroups = new Collection<PackageDependencyGroup>();
            // Dependencies from every framework group are flattened into one list with duplicates
            // kept, and each keeps its original range. For example, groups [A] and [A, B] give one
            // group [A, A, B].
            List<PackageDependency> lstDependency = metadata.DependencyGroups.SelectMany(p => p.Packages)
                .Select(dependency => new PackageDependency(dependency.Id, dependency.VersionRange)).ToList();

            lstAllDependencyGroups.Add(new PackageDependencyGroup(NuGet.Frameworks.NuGetFramework.AnyFramework, lstDependency));

            DependencyGroups = lstAllDependencyGroups;
        }

        public override Stream GetStream()
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<string> GetFiles()
        {
            // This method is not an iterator, so the exception is thrown as soon as GetFiles is
            // called, not when its result is enumerated.
            throw new NotSupportedException();
        }
    }
}
