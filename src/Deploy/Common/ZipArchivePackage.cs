using GalmeZo.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalmeZo.Deploy.Common
{
  /// <summary>
  /// Supports package operation on a zip file : install, update or uninstall
  /// </summary>
  public class ZipArchivePackage : IDisposable
  {
    #region Constants
    private const string RELEATIONS_PATH = "_rels";
    private const string PACKAGE_PATH = "package";
    private const string CONTENT_TYPES_XML = "[Content_Types].xml";
    #endregion

    /// <summary>
    /// Package installing or updating on the server.
    /// </summary>
    public IPackage Package
    {
      get;
    }

    /// <summary>
    /// Command currently launched
    /// </summary>
    private Command Command
    {
      get;
    }

    /// <summary>
    /// Zip archive attached to the current package
    /// </summary>
    private ZipArchive ZipArchive { get; set; }

    public ZipArchivePackage(IPackage package, Command command)
    {
      if (package == null)
      {
        throw new ArgumentNullException(nameof(package));
      }

      if (command == null)
      {
        throw new ArgumentNullException(nameof(command));
      }

      Package = package;
      Command = command;

      Init();
    }

    /// <summary>
    /// Return package files not ignored by the package extractor like package internal files for nuget or tools syn-xml folder ore database content installation order
    /// </summary>
    public ZipArchiveEntry[] GetFiles()
    {
      // Stays null for an IndivPackage, because Init never opens an archive for it; callers then
      // get an empty array.
      ZipArchiveEntry[] files = ZipArchive?.Entries
              .Where(e => !IsPathToIgnore(e))
              .ToArray();

      if (files == null)
      {
        files = new ZipArchiveEntry[] { };
      }

      return files;
    }

    /// <summary>
    /// Return package files contained in the concerned path
    /// </summary>
    /// <param name="strPath">Path to search in</param>
    public ZipArchiveEntry[] GetFiles(string strPath)
    {
      if (string.IsNullOrWhiteSpace(strPath))
      {
        return GetFiles();
      }

      // Adding the separator stops "Bin" from matching "BinOld\x.dll"; the prefix must be a whole
      // folder name.
      string strPathToSearch = strPath + Path.DirectorySeparatorChar;

      return GetFiles()
        .Where(file => file.GetPath().StartsWith(strPathToSearch, StringComparison.OrdinalIgnoreCase))
        .ToArray();
    }

    /// <summary>
    /// Dispose zip archive
    /// </summary>
    public void Dispose()
    {
      ZipArchive?.Dispose();
    }

    /// <summary>
    /// initialization of the zip archive
    /// </summary>
    void Init()
    {
      // No stream is opened for an IndivPackage, so it exposes no files and Dispose does nothing.
      if (Package is IndivPackage)
      {
        return;
      }

      Stream packageStream = Package.GetStream();
      if (packageStream == null || packageStream == Stream.Null)
      {
        throw new Exception($"Content of package '{Package}' isn't available.");
      }

      // Read mode over the package stream. Disposing the archive also releases the stream it
      // reads.
      ZipArchive = new ZipArchive(packageStream, ZipArchiveMode.Read);
    }

    /// <summary>
    /// Infos about file inside the nuget package which should be ignored by the package installation 
    /// such as nuget internal elements : 
    ///   - nuspec files,
    ///   - package folders,
    ///   - references to other nugets packages,
    /// And ignored by this package extractor : 
    ///  - all files in Tools folder
    ///  - DevContent files outside development
    ///  - Setup.inf files and data files not requested in DbContent folder
    /// </summary>
    /// <param name="entry">Entry wich represents the file object</param>
    private bool IsPathToIgnore(ZipArchiveEntry entry)
    {
      if (entry == null)
      {
        return true;
      }

      string strEntryFullPath = entry.FullName;

      // Split always returns at least one element, so aryPath[0] is always safe to read.
      string[] aryPath = entry.GetPath().Split(Path.DirectorySeparatorChar);
      if (aryPath.Length == 0)
      {
        return true;
      }

      string strEntryFileName = Path.GetFileName(strEntryFullPath);

      // Determine weither or not this file is to extract (or ignore)
      bool isEntryToBeIgnored =
        aryPath[0].Equals("Tools", StringComparison.InvariantCultureIgnoreCase)
        || (
          aryPath[0].Equals("DevContent", StringComparison.InvariantCultureIgnoreCase)
          && !Command.IsDevelopement
        )
        || (
          !string.IsNullOrEmpty(strEntryFileName)
          && aryPath[0].Equals("DbContent", StringComparison.InvariantCultureIgnoreCase)
          && strEntryFileName.Equals("Setup.inf", StringComparison.InvariantCultureIgnoreCase)
        )
        || strEntryFullPath.StartsWith(RELEATIONS_PATH)
        || strEntryFullPath.StartsWith(PACKAGE_PATH)
        || strEntryFullPath == CONTENT_TYPES_XML;

      // Only a .nuspec manifest at the archive root is dropped; one inside a folder is kept.
      if (!Command.WithManifest)
      {
        isEntryToBeIgnored |=
          string.IsNullOrEmpty(Path.GetDirectoryName(strEntryFullPath)) && strEntryFullPath.EndsWith(PackagingConstants.ManifestExtension);
      }

      // Do not extract data from DbContent/RepositoryPackageId/Data except if
      // - Base/Initial/Standard/Static/Model/Templates folders : all datas
      // - DbContent/DataPackageId/Data/DataType
      if (
        !Command.IsDevelopement &&
        aryPath[0].Equals("DbContent", StringComparison.InvariantCultureIgnoreCase)
        && aryPath.Length > 3
        && aryPath[2].Equals("Data", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Base", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Initial", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Standard", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Static", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Model", StringComparison.InvariantCultureIgnoreCase)
        && !aryPath[3].Equals("Templates", StringComparison.InvariantCultureIgnoreCase)
        &&
        !(
          !string.IsNullOrEmpty(Command.DataPackageId)
          ? aryPath[1].Equals(Command.DataPackageId, StringComparison.InvariantCultureIgnoreCase)
            && !string.IsNullOrEmpty(Command.DataType)
            && aryPath[3].Equals(Command.DataType, StringComparison.InvariantCultureIgnoreCase)
          : !string.IsNullOrEmpty(Command.DataType)
            && aryPath[3].Equals(Command.DataType, StringComparison.InvariantCultureIgnoreCase)
        )
      )
      {
        isEntryToBeIgnored = true;
      }

      return isEntryToBeIgnored;
    }
  }
}
