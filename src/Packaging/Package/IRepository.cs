using System.Collections.Generic;
using NuGet.Versioning;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// Read-only source of packages. Covariant, so that a repository of NuGet packages can be used
    /// where a repository of packages is expected.
    /// </summary>
    public interface IRepository<out T> where T : IPackage
    {
        /// <summary>
        /// All versions of the package when no version is given, else the given version.
        /// </summary>
        IEnumerable<T> GetPackageById(string id, NuGetVersion version = null);
    }
}
