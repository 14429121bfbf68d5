/*
 * Represents a synthetic package with the fixed id GALMEZO_EXE_TOP_LEVEL_PACKAGE. Its only content
 * is a dependency list, held in one AnyFramework group. Version and minimum client version are
 * both 1.0. It has no stream or files, and asking for either throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml.Serialization;

using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;

using GalmeZo.Output.JSON;

using GalmeZo.Packaging.Package;

namespace GalmeZo.Common
{
    public class TopLevelPackage : PackageBase
    {
        public const string TOP_LEVEL_PACKAGE_ID = "GALMEZO_EXE_TOP_LEVEL_PACKAGE";

        public TopLevelPackage(ICollection<PackageDependency> packages)
        {
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }
            Collection<PackageDependencyGroup> tmpPackageDependencyGroups = new Collection<PackageDependencyGroup>();
            List<PackageDependency> tmpPackageDependencyGroup = new List<PackageDependency>();
            // The caller's dependencies are copied into a new list, so later changes to the passed
            // collection do not affect this package.
            tmpPackageDependencyGroup.AddRange(packages);
            tmpPackageDependencyGroups.Add(new PackageDependencyGroup(NuGetFramework.AnyFramework, tmpPackageDependencyGroup));
            DependencyGroups = tmpPackageDependencyGroups;
            MinClientVersion = new Version("1.0");
            Version = new LegacyNuGetVersion("1.0");
            Id = TOP_LEVEL_PACKAGE_ID;
            // The title is set equal to the fixed id.
            Title = Id;
        }

        public override Stream GetStream()
        {
            throw new NotSupportedException();
        }

        public override IEnumerable<string> GetFiles()
        {
            throw new NotSupportedException();
        }
    }
}
