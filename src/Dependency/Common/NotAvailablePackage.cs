/*
 * Stands for a package known only by id and version, with no content: building one needs a
 * non-empty id, and asking for its stream or file list throws NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalmeZo.Packaging.Package;
using NuGet.Versioning;

namespace GalmeZo.Dependency.Common
{
  public class NotAvailablePackage : PackageBase
  {
    #region Lifecycle

    public NotAvailablePackage(string strPackageId, NuGetVersion version)
    {
      // Only the id is checked; a null version is still accepted.
      if (string.IsNullOrEmpty(strPackageId)) { throw new ArgumentNullException(nameof(strPackageId)); }

      Id = strPackageId;
      Version = version;
    }

    #endregion

    #region Public Methods

    public override Stream GetStream()
    {
      throw new NotSupportedException();
    }

    public override IEnumerable<string> GetFiles()
    {
      throw new NotSupportedException();
    }
    #endregion
  }
}
