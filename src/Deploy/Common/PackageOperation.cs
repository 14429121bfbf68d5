using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalmeZo.Deploy.Common
{
  /// <summary>
  /// This class concentrate all data about installing or updating a given package :
  /// which files are added, updated or deleted
  /// </summary>
  public class PackageOperation
  {
    /// <summary>
    /// Source package
    /// </summary>
    public IPackage Package
    {
      get;
    }

    /// <summary>
    /// Already installed package if it exists.
    /// </summary>
    public IPackage InstalledPackage
    {
      get;
    }

    /// <summary>
    /// Action currently performed at package level : installation/upgrade/removal/none
    /// </summary>
    public PackageAction Action
    {
      get;
    }

    /// <summary>
    /// List of files to add
    /// </summary>
    public ICollection<ZipArchiveEntry> FilesToAdd
    {
      get; private set;
    }
    /// <summary>
    /// List of files to update
    /// </summary>
    public ICollection<ZipArchiveEntry> FilesToUpdate
    {
      get; private set;
    }

    /// <summary>
    /// List of files to delete
    /// </summary>
    public ICollection<ZipArchiveEntry> FilesToDelete
    {
      get; private set;
    }

    /// <summary>
    /// Number of files changes to perfom for this package
    /// </summary>
    public int TotalFileChanges
    {
      get
      {
        // Sum of the three lists set by InitOperation; none of them is ever null once the
        // constructor returns.
        return FilesToAdd.Count + FilesToUpdate.Count + FilesToDelete.Count;
      }
    }

    /// <summary>
    /// Returns all package files
    /// </summary>
    public ICollection<ZipArchiveEntry> Files
    {
      get
      {
        // Builds a new list on each call from the filtered entries, so changes to the returned
        // collection do not reach the archive.
        return ZipArchivePackage.GetFiles().ToList();
      }
    }

    /// <summary>
    /// List of all files of the application
    /// </summary>
    public ICollection<LocalFile> LocalFiles
    {
      get;
    }

    /// <summary>
    /// Command
    /// </summary>
    private Command Command
    {
      get;
    }

    /// <summary>
    /// Zip archive package
    /// </summary>
    private ZipArchivePackage ZipArchivePackage
    {
      get; set;
    }

    /// <summary>
    /// Zip archive package for installed package
    /// </summary>
    private ZipArchivePackage InstalledZipArchivePackage
    {
      get; set;
    }

    /// <summary>
    /// Only package and command are required. A null installed package means nothing was installed
    /// before, and null local files become an empty list.
    /// </summary>
    public PackageOperation(
      IPackage package,
      IPackage installedPackage,
      PackageAction action,
      Command command,
      ICollection<LocalFile> localfiles
      )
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
      InstalledPackage = installedPackage;
      Action = action;
      Command = command;

      // Never left null, because the clean-installation comparisons call Any and FirstOrDefault on
      // it.
      LocalFiles = localfiles ?? new List<LocalFile>();

      // Opens the zip archives, so a package whose stream is null or empty throws here, before the
      // object exists.
      InitOperation();
    }

    /// <summary>
    /// Retrieves message for WhatIf processing message
    /// </summary>
    public string GetWhatIfProcessingMessage()
    {
      string strPackageAction;

      switch (Action)
      {
        case PackageAction.Install:
          strPackageAction = "installed";
          break;
        case PackageAction.Update:
          strPackageAction = "updated";
          break;
        case PackageAction.Uninstall:
          strPackageAction = "uninstalled";
          break;
        case PackageAction.None:
        default:
          // None falls back to the Update wording.
          strPackageAction = "updated";
          break;
      }

      return $"Package '{Package}' would be {strPackageAction}.";
    }

    /// <summary>
    /// Retrieves message before processing message
    /// </summary>
    public string GetBeforeProcessingMessage()
    {
      string strPackageAction;

      switch (Action)
      {
        case PackageAction.Install:
          strPackageAction = "Installing";
          break;
        case PackageAction.Update:
          strPackageAction = "Updating";
          break;
        case PackageAction.Uninstall:
          strPackageAction = "Uninstalling";
          break;
        case PackageAction.None:
        default:
          // The None fallback reads "Update", not the "-ing" form used by the other cases.
          strPackageAction = "Update";
          break;
      }

      return $"{strPackageAction} package '{Package}'...";
    }

    /// <summary>
    /// Retrieves message after processing message
    /// </summary>
    public string GetAfterProcessingMessage()
    {
      string strPackageAction;

      switch (Action)
      {
        case PackageAction.Install:
          strPackageAction = "installed";
          break;
        case PackageAction.Update:
          strPackageAction = "updated";
          break;
        case PackageAction.Uninstall:
          strPackageAction = "uninstalled";
          break;
        case PackageAction.None:
        default:
          strPackageAction = "updated";
          break;
      }

      return $"Successfully {strPackageAction} package '{Package}'.";
    }

    public override string ToString()
    {
      // An uninstall always shows "Not installed" as the target, whatever Package holds.
      return $"{Action}: {(InstalledPackage == null ? "Not installed" : InstalledPackage.ToString())} -> {(Action == PackageAction.Uninstall ? "Not installed" : Package.ToString())}";
    }

    /// <summary>
    /// Dispose files streams
    /// </summary>
    public void DisposeZipPackages()
    {
      // The archives hold the package streams open. Call this when the operation is finished,
      // because the class does not implement IDisposable.
      ZipArchivePackage?.Dispose();
      InstalledZipArchivePackage?.Dispose();
    }

    /// <summary>
    /// Initialize this operation : which files are added, updated or deleted
    /// </summary>
    private void InitOperation()
    {
      // Init zip archive package
      ZipArchivePackage = new ZipArchivePackage(Package, Command);

      // The installed archive exists only when there is an installed package. Code that reads
      // InstalledZipArchivePackage must guard with the same test.
      if (InstalledPackage != null)
      {
        InstalledZipArchivePackage = new ZipArchivePackage(InstalledPackage, Command);
      }

      // Build dictionnary of package files with key=ZipArchiveEntry and value = full path
      var packageFiles = ZipArchivePackage
      .GetFiles()
      .OrderBy(e => e.FullName)
      .ToDictionary(
        zipArchiveEntry => zipArchiveEntry,
        zipArchiveEntry => PackageExtractor.GetFullPath(Command, zipArchiveEntry.GetPath())
      );

      // Build dictionnary of installed files with key=ZipArchiveEntry and value = full path
      var installedFiles = new Dictionary<ZipArchiveEntry, string>();
      // With no installed package this dictionary stays empty, so Uninstall deletes nothing and
      // the non-clean branch adds every package file.
      if (InstalledPackage != null)
      {
        foreach (var entry in InstalledZipArchivePackage.GetFiles().OrderBy(e => e.FullName))
        {
          installedFiles.Add(entry, PackageExtractor.GetFullPath(Command, entry.GetPath()));
        }
      }

      List<ZipArchiveEntry> filesToAdd = new List<ZipArchiveEntry>();
      List<ZipArchiveEntry> filesToUpdate = new List<ZipArchiveEntry>();
      List<ZipArchiveEntry> filesToDelete = new List<ZipArchiveEntry>();

      switch (Action)
      {
        case PackageAction.Uninstall:
          filesToDelete.AddRange(installedFiles.Keys);
          break;
        case PackageAction.Install:
          filesToAdd.AddRange(packageFiles.Keys);
          break;
        case PackageAction.None:
        default:
          // A clean installation compares the package with what is really on disk. The other
          // branch compares it only with the previously installed package's zip.
          if (Command.CleanInstallation)
          {
            // files to add : files in package but not on the file system
            filesToAdd =
              packageFiles
              .Where(f => !LocalFiles.Any(i => i.Path.Equals(f.Value, StringComparison.OrdinalIgnoreCase)))
              .Select(f => f.Key)
              .ToList();

            // files to delete : files installed before, not present in the package but present in the file system
            filesToDelete =
              installedFiles
              .Where(i =>
                !packageFiles
                .Any(f => f.Key.GetPath().Equals(i.Key.GetPath(), StringComparison.OrdinalIgnoreCase)) &&
                LocalFiles.Any(i2 => i2.Path.Equals(i.Value, StringComparison.OrdinalIgnoreCase))
              )
              .Select(i => i.Key)
              .ToList();

            // files to update : files in the package & file system, different from the package
            filesToUpdate =
              packageFiles
              .Where(f =>
              {
                // A package file missing from disk is already in filesToAdd, so it is skipped here
                // and cannot appear in both lists.
                LocalFile fileToUpdate = LocalFiles
                .FirstOrDefault(i => i.Path.Equals(f.Value, StringComparison.OrdinalIgnoreCase));

                // This calls the LocalFile overload; a file on disk is never null at this point,
                // so the result depends only on the date and length check.
                return fileToUpdate != null && HasToBeUpdated(fileToUpdate, f.Key);
              })
              .Select(f => f.Key)
              .ToList();
          }
          else
          {
            // files to add : files in the package, not installed before
            filesToAdd = packageFiles
              .Where(f => !installedFiles.Any(i => i.Key.FullName.Equals(f.Key.FullName, StringComparison.OrdinalIgnoreCase)))
              .Select(f => f.Key)
              .ToList();

            // files to delete : files installed before, not present in the package
            filesToDelete = installedFiles
              .Where(i => !packageFiles.Any(f => f.Key.FullName.Equals(i.Key.FullName, StringComparison.OrdinalIgnoreCase)))
              .Select(i => i.Key)
              .ToList();

            // files to update : files in the package and installed before, different from the package
            filesToUpdate = packageFiles
              .Where(f =>
              {
                // FirstOrDefault on a dictionary returns a default pair with a null Key when
                // nothing matches, so that null Key means the file is new.
                var matchingInstalledFile = installedFiles.FirstOrDefault(i => i.Key.FullName.Equals(f.Key.FullName, StringComparison.OrdinalIgnoreCase));
                return matchingInstalledFile.Key != null && HasToBeUpdated(matchingInstalledFile.Key, f.Key);
              })
              .Select(f => f.Key)
              .ToList();
          }
          break;
      }
      // Assigned only here. Uninstall and Install leave the other lists empty instead of null.
      FilesToAdd = filesToAdd;
      FilesToDelete = filesToDelete;
      FilesToUpdate = filesToUpdate;
    }

    /// <summary>
    /// Returns if 2 files are different between the file system and the package
    /// </summary>
    /// <param name="installedFile">File on file system</param>
    /// <param name="newFile">New file in package</param>
    private bool HasToBeUpdated(ZipArchiveEntry installedFile, ZipArchiveEntry newFile)
    {
      // Compares the old and new zip entries first. Any difference in UTC write time or length
      // means an update, without looking at the disk.
      if (installedFile.LastWriteTime.UtcDateTime != newFile.LastWriteTime.UtcDateTime || installedFile.Length != newFile.Length)
      {
        return true;
      }

      // The zip entries match, so the copy on disk decides. A file edited or removed locally still
      // gets rewritten.
      string strInstalledFile = PackageExtractor.GetFullPath(Command, newFile.GetPath());
      LocalFile file = LocalFiles
      .FirstOrDefault(f => f.Path.Equals(strInstalledFile, StringComparison.OrdinalIgnoreCase));

      return HasToBeUpdated(file, newFile);
    }

    /// <summary>
    /// Returns if a file on the file system differs from the file in the package
    /// </summary>
    /// <param name="localFile">File on file system</param>
    /// <param name="newFile">New file in package</param>
    private bool HasToBeUpdated(LocalFile localFile, ZipArchiveEntry newFile)
    {
      if (localFile != null)
      {
        // Compares the local time against the entry's wall-clock DateTime, without converting to
        // UTC, so it assumes the disk time is stored in the same local form.
        if (localFile.LastWriteTime != new DateTimeOffset(newFile.LastWriteTime.DateTime, newFile.LastWriteTime.Offset).DateTime || localFile.Length != newFile.Length)
        {
          return true;
        }
      }
      else
      {
        // A file missing from disk must be rewritten in a normal update, but a clean installation
        // already lists it in filesToAdd.
        return !Command.CleanInstallation;
      }
      return false;
    }
  }

  public static class ZipArchiveEntryExtensions
  {
    public static string GetPath(this ZipArchiveEntry entry)
    {
      return TransformPath(entry.FullName);
    }
    
    /// <summary>
    /// On zip a path separator is always / whereas on franework it depends of the OS 
    /// This method transform a path from the zip path separator to the framework path separator
    /// </summary>
    /// <param name="strPath">Path with zip separators</param>
    private static string TransformPath(string strPath)
    {
      // Also unescapes percent-encoding, so an entry named "a%20b" maps to the disk path "a b".
      return Uri.UnescapeDataString(strPath.Replace('/', Path.DirectorySeparatorChar));
    }
  }
}
