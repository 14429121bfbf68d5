using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Deploy.Common;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// Writes the files of packages to the working directory and removes them again. The content
    /// areas of a package go to their own place:
    ///   WebContent\X  to  &lt;WebDirectory&gt;\X
    ///   DbContent\X   to  &lt;DatabaseDirectory&gt;\X
    ///   DevContent\X  to  &lt;WorkingDirectory&gt;\X
    ///   anything else to  &lt;WorkingDirectory&gt;\X
    /// The methods are called for several packages at the same time, each with its own files.
    /// </summary>
    public class PackageExtractor
    {
        private Command Command { get; }

        private IOutput Output { get; }

        public PackageExtractor(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Command = command;
            Output = output;
        }

        /// <summary>
        /// Full path on disk of a file of a package, given by its path inside the package.
        /// </summary>
        public static string GetFullPath(Command command, string packagePath)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            string[] parts = (packagePath ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return Path.GetFullPath(command.WorkingDirectory);
            }

            string root = command.WorkingDirectory;
            IEnumerable<string> rest = parts;
            if (parts[0].Equals(PackageTargets.WEB_CONTENT_TARGET, StringComparison.OrdinalIgnoreCase))
            {
                root = command.WebDirectory;
                rest = parts.Skip(1);
            }
            else if (parts[0].Equals(PackageTargets.DB_CONTENT_TARGET, StringComparison.OrdinalIgnoreCase))
            {
                root = command.DatabaseDirectory;
                rest = parts.Skip(1);
            }
            else if (parts[0].Equals(PackageTargets.DEV_CONTENT_TARGET, StringComparison.OrdinalIgnoreCase))
            {
                rest = parts.Skip(1);
            }

            return Path.GetFullPath(Path.Combine(new[] { root }.Concat(rest).ToArray()));
        }

        public void InstallFiles(ICollection<ZipArchiveEntry> files)
        {
            ExtractFiles(files, "Installing");
        }

        public void UpdateFiles(ICollection<ZipArchiveEntry> files)
        {
            ExtractFiles(files, "Updating");
        }

        /// <summary>
        /// Deletes the files of the entries and then the folders that are left empty.
        /// </summary>
        public void UninstallFiles(ICollection<ZipArchiveEntry> files)
        {
            if (files == null)
            {
                return;
            }

            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in files)
            {
                string strTarget = GetFullPath(Command, entry.GetPath());
                if (IsDirectoryEntry(entry))
                {
                    directories.Add(strTarget);
                    continue;
                }

                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Removing file '{strTarget}'...");
                DeleteFile(strTarget);
                directories.Add(Path.GetDirectoryName(strTarget));
            }

            // Deepest folders first, so that a parent is empty once its children are gone.
            foreach (var strDirectory in directories.OrderByDescending(d => d.Length))
            {
                RemoveEmptyDirectories(strDirectory);
            }
        }

        /// <summary>
        /// Deletes files that belong to no package (clean installation).
        /// </summary>
        public void RemoveUnknownFiles(LocalFile[] files)
        {
            if (files == null)
            {
                return;
            }

            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in files)
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Removing unknown file '{file.Path}'...");
                DeleteFile(file.Path);
                directories.Add(Path.GetDirectoryName(file.Path));
            }

            foreach (var strDirectory in directories.OrderByDescending(d => d.Length))
            {
                RemoveEmptyDirectories(strDirectory);
            }
        }

        private void ExtractFiles(ICollection<ZipArchiveEntry> files, string strAction)
        {
            if (files == null)
            {
                return;
            }

            foreach (var entry in files)
            {
                string strTarget = GetFullPath(Command, entry.GetPath());
                if (IsDirectoryEntry(entry))
                {
                    Directory.CreateDirectory(strTarget);
                    continue;
                }

                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"{strAction} file '{strTarget}'...");
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strTarget));
                    MakeWritable(strTarget);
                    // Keeps the time of the entry, which later deploys compare with.
                    entry.ExtractToFile(strTarget, true);
                }
                catch (Exception ex)
                {
                    throw new Exception($"{strAction} file '{strTarget}' failed. Reason: {ex.Message}", ex);
                }
            }
        }

        private void DeleteFile(string strFile)
        {
            if (!File.Exists(strFile))
            {
                return;
            }

            try
            {
                MakeWritable(strFile);
                File.Delete(strFile);
            }
            catch (Exception ex)
            {
                throw new Exception($"Removing file '{strFile}' failed. Reason: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Removes the folder and its parents as long as they are empty, but never the working
        /// directory itself or anything outside of it.
        /// </summary>
        private void RemoveEmptyDirectories(string strDirectory)
        {
            string strRoot = Path.GetFullPath(Command.WorkingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string strCurrent = strDirectory;
            while (!string.IsNullOrEmpty(strCurrent)
                && (strCurrent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(strRoot, StringComparison.OrdinalIgnoreCase)
                && !(strCurrent.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).Equals(strRoot, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    if (!Directory.Exists(strCurrent) || Directory.EnumerateFileSystemEntries(strCurrent).Any())
                    {
                        return;
                    }

                    Directory.Delete(strCurrent);
                }
                catch (IOException)
                {
                    // Another package may just be writing into it.
                    return;
                }

                strCurrent = Path.GetDirectoryName(strCurrent);
            }
        }

        private static void MakeWritable(string strFile)
        {
            if (!File.Exists(strFile))
            {
                return;
            }

            var attributes = File.GetAttributes(strFile);
            if (attributes.HasFlag(FileAttributes.ReadOnly))
            {
                File.SetAttributes(strFile, attributes & ~FileAttributes.ReadOnly);
            }
        }

        private static bool IsDirectoryEntry(ZipArchiveEntry entry)
        {
            return entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\");
        }
    }
}
