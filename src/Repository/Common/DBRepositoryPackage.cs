/*
 * Adapts a DBPackage record into a PackageBase so it can be handled like other packages. The
 * constructor copies the id and version, reuses the id as both description and title, and turns
 * the record's dependencies into one framework-independent dependency group. GetFiles reports the
 * record's local path, and GetStream is not supported.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.Database.Package;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using System;

namespace GalmeZo.Repository.Common
{
    public class DBRepositoryPackage : PackageBase
    {
        private DBPackage DBPackage { get; set; }

        public DBRepositoryPackage
        (
            DBPackage dbPackage
        ) : base()
        {
            if (dbPackage == null)
                throw new ArgumentNullException("dbPackage");

            DBPackage = dbPackage;
            Id = dbPackage.Id;
            Version = new LegacyNuGetVersion(dbPackage.Version);
            Description = dbPackage.Id;
            Title = dbPackage.Id;

            // With no dependencies, DependencyGroups is left as the base constructor set it.
            if (dbPackage.Dependencies == null || !dbPackage.Dependencies.Any())
                return;

            Collection<PackageDependencyGroup> lstAllDependencyGroups = new Collection<PackageDependencyGroup>();
            List<PackageDependency> lstDependency = new List<PackageDependency>();

            foreach (var dependency in dbPackage.Dependencies)
            {
                if (string.IsNullOrWhiteSpace(dependency.Id))
                    throw new Exception(string.Format("DBPackage '{0}' has a dependency with an invalid id.", dbPackage));
                if (string.IsNullOrWhiteSpace(dependency.Version))
                    throw new Exception(string.Format("DBPackage '{0}' has a dependency with an invalid version.", dbPackage));

                // A VersionRange built from one version makes that version the inclusive minimum
                // with no upper bound, so a dependency on 1.2 accepts 1.2 or anything newer.
                lstDependency.Add(new PackageDependency(dependency.Id, new VersionRange(new LegacyNuGetVersion(dependency.Version))));
            }

            lstAllDependencyGroups.Add(new PackageDependencyGroup(NuGet.Frameworks.NuGetFramework.AnyFramework, lstDependency));

            DependencyGroups = lstAllDependencyGroups;
        }

        public override Stream GetStream()
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<string> GetFiles()
        {
            // Because this is an iterator, LocalPath is read only when the sequence is enumerated.
            yield return DBPackage.LocalPath;
        }
    }
}
