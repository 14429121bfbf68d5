using GalmeZo.Packaging.Package;
using NuGet.Versioning;

namespace GalmeZo.Dependency.Common
{
  /// <summary>
  /// Describes a package version conflict.
  /// </summary>
  public class Conflict
  {
    /// <summary>
    /// The package whose required and installed versions differ.
    /// </summary>
    public IPackage? Package { get; set; }

    /// <summary>
    /// The version which is required.
    /// </summary>
    public NuGetVersion? RequiredVersion { get; set; }

    /// <summary>
    /// Currently installed version.
    /// </summary>
    public NuGetVersion? InstalledVersion { get; set; }
  }
}
