using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;

namespace GalmeZo.Dependency.Common
{
  /// <summary>
  /// A local package based on a manifest object.
  /// </summary>
  public class LocalPackage : PackageBase
  {
    #region Lifecycle

    /// <summary>
    /// Creates a new instance of a local package (based on the manifest).
    /// </summary>
    /// <param name="manifest"></param>
    public LocalPackage(Manifest? manifest)
    {
      if (manifest == null) { throw new ArgumentNullException(nameof(manifest)); }

      var metadata = manifest.Metadata;
      Id = metadata.Id;
      Version = metadata.Version;
      Description = metadata.Description;
      ReleaseNotes = metadata.ReleaseNotes;
      // Only the first dependency group is copied, and it is rewritten as targeting any framework,
      // so framework-specific groups are flattened.
      if (metadata.DependencyGroups != null && metadata.DependencyGroups.Any() && metadata.DependencyGroups.First().Packages != null &&
          metadata.DependencyGroups.First().Packages.Any())
      {
        var deps = new System.Collections.ObjectModel.Collection<PackageDependencyGroup>();
        var packages = new List<NuGet.Packaging.Core.PackageDependency>();
        foreach (var package in metadata.DependencyGroups.First().Packages)
        {
          packages.Add(new NuGet.Packaging.Core.PackageDependency(package.Id, package.VersionRange));
        }
        deps.Add(new PackageDependencyGroup(NuGet.Frameworks.NuGetFramework.AnyFramework, packages));

        DependencyGroups = deps;
      }
    }

    /// <summary>
    /// Overrides the version of this package with the given version.
    /// </summary>
    /// <param name="version"></param>
    public void SetVersion(PackageVersion version)
    {
      // The version goes through its string form, so it must parse as a legacy NuGet version.
      Version = new LegacyNuGetVersion(version.ToString());
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// The <see cref="LocalPackage"/> does not have a content stream.
    /// </summary>
    /// <returns></returns>
    public override Stream GetStream()
    {
      throw new NotSupportedException();
    }

    /// <summary>
    /// The <see cref="LocalPackage"/> does not have any files.
    /// </summary>
    /// <returns></returns>
    public override IEnumerable<string> GetFiles()
    {
      throw new NotSupportedException();
    }
    #endregion
  }
}
