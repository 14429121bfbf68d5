using System.Linq;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace GalmeZo.Common
{
    public class LegacyNugetHelper
    {
        /// <summary>
        /// https://learn.microsoft.com/en-us/nuget/concepts/package-versioning#legacy-dependency-resolution-behavior
        /// </summary>
        public static PackageDependencyGroup CreateLegacyDependencyGroup(PackageDependencyGroup group)
        {
            // Each dependency is pinned to exactly its minimum version, so a range like [1.0, 2.0)
            // becomes [1.0]. A dependency without a minimum version is kept as it is.
            var dependencies = group.Packages.Select(p => p.VersionRange?.MinVersion == null ? p :
                new PackageDependency(p.Id, new LegacyVersionRange(new LegacyNuGetVersion(p.VersionRange.MinVersion)), p.Include, p.Exclude));

            return new PackageDependencyGroup(group.TargetFramework, dependencies);
        }
    }
}
