using System;
using System.Collections.Generic;
using System.IO;
using NuGet.Packaging;
using NuGet.Versioning;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// A package: its identity, the metadata shown to the user, its dependency groups and access
    /// to its content (the .nupkg stream and the paths of the files inside it).
    /// </summary>
    public interface IPackage
    {
        string Id { get; }

        NuGetVersion Version { get; }

        string Title { get; }

        IEnumerable<string> Authors { get; }

        IEnumerable<string> Owners { get; }

        Uri IconUrl { get; }

        Uri LicenseUrl { get; }

        string Summary { get; }

        string Description { get; }

        string ReleaseNotes { get; }

        string Tags { get; }

        string Copyright { get; }

        DateTimeOffset? Published { get; }

        IEnumerable<PackageDependencyGroup> DependencyGroups { get; }

        /// <summary>
        /// Returns the content of the package (the .nupkg file).
        /// </summary>
        Stream GetStream();

        /// <summary>
        /// Returns the paths of all files inside the package.
        /// </summary>
        IEnumerable<string> GetFiles();

        /// <summary>
        /// Returns the paths of the files inside the package that lie in the given folder.
        /// </summary>
        IEnumerable<string> GetFiles(string folder);
    }
}
