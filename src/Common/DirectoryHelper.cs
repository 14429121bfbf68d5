/*
 * Empties, deletes, copies and maps directory trees on disk, with retries for entries that cannot
 * be removed on the first attempt. The public delete and clean-up methods call
 * CleanupDirectoryRecursive, which walks the tree depth-first, deletes emptied subdirectories,
 * removes files through RemoveFiles and collects the paths it could not remove instead of
 * throwing. A returned empty list means full success. Whenever an IOutput is passed, the Command
 * must be non-null too, because its step progress is read for every message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GalmeZo.Common
{
	public class DirectoryHelper
	{
		private const string HASH_DIRECTORY = "hash";
		/// <summary>
		/// Number of attempts made by DeleteDirectory and CleanUpDirectory before they give up.
		/// </summary>
		private const int DIRECTORY_DELETION_RETRIES = 5;
		/// <summary>
		/// Pause between attempts in milliseconds; messages show it divided by 1000, so 3000 prints
		/// as 3 seconds.
		/// </summary>
		private const int DIRECTORY_DELETION_RETRY_WAIT = 3000;

		/// <summary>
		/// An existing directory is emptied but kept, and a missing one is created; a blank path
		/// throws before the disk is touched.
		/// </summary>
		public static void CreateOrCleanUp(string strDirectory, Command command, IOutput output)
		{
			if (string.IsNullOrWhiteSpace(strDirectory)) throw new ArgumentNullException(nameof(strDirectory));

			if (Directory.Exists(strDirectory))
			{
				if (output != null)
					CleanUpDirectory(strDirectory, command, output);
				else
					CleanUpDirectory(strDirectory, null, null);
			}
			else
			{
				if (output != null)
					output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], "Creating the directory '" + strDirectory + "'...");

				Directory.CreateDirectory(strDirectory);
			}
		}
		/// <summary>
		/// Deletes the directory without reporting progress; see the three-argument form.
		/// </summary>
		public static List<string> DeleteDirectory(string strDirectory)
		{
			return DeleteDirectory(strDirectory, null, null);
		}
		/// <summary>
		/// Makes up to DIRECTORY_DELETION_RETRIES attempts, and returns the paths that could not be
		/// removed, empty on success; a blank or missing path counts as success at once.
		/// </summary>
		public static List<string> DeleteDirectory(string strDirectory, Command command, IOutput output)
		{
			if (string.IsNullOrWhiteSpace(strDirectory)) return new List<string>();
			if (!Directory.Exists(strDirectory)) return new List<string>();

			var failedDeletions = new List<string>();
			var directory = new DirectoryInfo(strDirectory);
			var bDeletionSuccessful = false;

			for (var i = 0; i < DIRECTORY_DELETION_RETRIES; i++)
			{
				try
				{
					if (output != null)
						output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"{i + 1}. try to delete the directory '{strDirectory}'...");

					// The contents are emptied first, and the root is deleted only once nothing
					// inside failed; otherwise the loop goes straight to the next attempt without
					// waiting.
					failedDeletions = CleanupDirectoryRecursive(strDirectory, null);
					if (!failedDeletions.Any())
					{
						// Clears the root's read-only flag so that Delete can remove it.
						RemoveReadOnly(directory.FullName);
						directory.Delete(true);
						bDeletionSuccessful = true;
						break;
					}
				}
				catch
				{
					if (output != null)
						output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Waiting {DIRECTORY_DELETION_RETRY_WAIT / 1000} seconds to retry the delete the directory '{strDirectory}'...");

					Thread.Sleep(DIRECTORY_DELETION_RETRY_WAIT);
				}
			}

			if (!bDeletionSuccessful)
			{
				// When every attempt threw, the list is still empty, so the root path is added to
				// make the failure visible to the caller.
				if (!failedDeletions.Any())
					failedDeletions.Add(directory.FullName);
				if (output != null)
					output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], $"Failed to delete the directory '{strDirectory}': {failedDeletions.Count} failed deletions: {string.Join(", ", failedDeletions)}");
			}
			else
			{
				if (output != null)
					output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], "Successfully deleted the directory '" + strDirectory +"'.");
			}

			return failedDeletions;
		}
		/// <summary>
		/// Empties the directory without reporting progress; see the three-argument form.
		/// </summary>
		public static List<string> CleanUpDirectory(string strDirectory)
		{
			return CleanUpDirectory(strDirectory, null, null);
		}
		/// <summary>
		/// Unlike DeleteDirectory, this throws on a missing or empty path and never removes the
		/// root itself, only its contents.
		/// </summary>
		public static List<string> CleanUpDirectory(string strDirectory, Command command, IOutput output)
		{
			if (string.IsNullOrEmpty(strDirectory)) throw new Exception("No directory for clean up specified.");
			strDirectory = strDirectory.Trim();

			if (!Directory.Exists(strDirectory)) throw new DirectoryNotFoundException($"Directory '{strDirectory}' doesn't exist.");

			var failedDeletions = new List<string>();

			for (var i = 0; i < DIRECTORY_DELETION_RETRIES; i++)
			{
				if (output != null)
					output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"{i + 1}. try to clean up the directory '{strDirectory}'...");

				failedDeletions = CleanupDirectoryRecursive(strDirectory, null);
				if (!failedDeletions.Any()) break;

				if (output != null)
					output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], $"Waiting {DIRECTORY_DELETION_RETRY_WAIT / 1000} seconds to retry the clean up of the directory '{strDirectory}'...");
				// The wait also runs after the last failed attempt, so five failures cost about 15
				// seconds.
				Thread.Sleep(DIRECTORY_DELETION_RETRY_WAIT);
			}

			if (failedDeletions.Any())
			{
				if (output != null)
					output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], $"{failedDeletions.Count} failed deletions: {string.Join(", ", failedDeletions)}");
			}
			else
			{
				if (output != null)
					output.Print(OutputLevel.Info, command.Progress[ProgressType.Step], "Successfully cleaned up the directory '" + strDirectory + "'.");
			}

			return failedDeletions;
		}
		/// <summary>
		/// Both arguments are required here, because this method always writes messages.
		/// </summary>
		public static List<string> CleanUpWebDirectory(Command command, IOutput output)
		{
			if (command == null) throw new ArgumentNullException(nameof(command));
			if (output == null) throw new ArgumentNullException(nameof(output));

			var webDirectoy = new DirectoryInfo(command.WebDirectory);
			// A missing web directory is treated as already clean.
			if (!webDirectoy.Exists) return new List<string>();

			command.Progress[ProgressType.Step].Initialize(1);
			output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step].Increase(), "Clean up web directory '" + command.WebDirectory + "'...");

			// Kept so that the maintenance page stays in place while everything else is removed;
			// it is matched only among the root's own files.
			var ignoredFiles = new[] { Path.Combine(command.WebDirectory, "app_offline.htm") };
			// In WhatIf mode the start message is still printed, but nothing is deleted.
			if (command.WhatIf) return new List<string>();

			// Every subdirectory except Indiv and App_Data is deleted in parallel, and each
			// failure list is flattened into one result; messages from those deletions may
			// interleave.
			var allFailedDeletions = webDirectoy.GetDirectories()
				.Where(d => !d.Name.Equals("Indiv", StringComparison.OrdinalIgnoreCase)
							&& !d.Name.Equals("App_Data", StringComparison.OrdinalIgnoreCase)).AsParallel()
				.SelectMany(d => DeleteDirectory(d.FullName, command, output))
				.ToList();

			// Files at the web root are removed after the subdirectories.
			allFailedDeletions.AddRange(RemoveFiles(webDirectoy, ignoredFiles));

			if (allFailedDeletions.Count > 0)
			{
				output.Print(OutputLevel.Warning, command.Progress[ProgressType.Step], $"Failed to delete following files during clean up web directory '{command.WebDirectory}': {string.Join(", ", allFailedDeletions)}");
			}
			else
			{
				output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], "Successfully cleaned up web directory '" + command.WebDirectory + "'.");
			}

			return allFailedDeletions;
		}
		/// <summary>
		/// Copies the tree recursively, creating each destination directory when missing and
		/// overwriting existing files, and advances step progress once per file.
		/// </summary>
		public static void Copy(Command command, IOutput output, string strSourceDir, string strDestinationDir)
		{
			if (command == null) throw new ArgumentNullException(nameof(command));
			if (output == null) throw new ArgumentNullException(nameof(output));

			if (string.IsNullOrEmpty(strSourceDir)) throw new Exception("No source directory specified.");
			if (string.IsNullOrEmpty(strDestinationDir)) throw new Exception("No destination directory specified.");

			var sourceDirectory = new DirectoryInfo(strSourceDir);
			if (!sourceDirectory.Exists) throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + strSourceDir);
			if (!Directory.Exists(strDestinationDir))
			{
				output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step], "Creating directory '" + strDestinationDir + "'...");

				Directory.CreateDirectory(strDestinationDir);
			}
			foreach (var file in sourceDirectory.GetFiles())
			{
				var strTargetFilePath = Path.Combine(strDestinationDir, file.Name);

				output.Print(OutputLevel.Trace,
					command.Progress[ProgressType.Step].Increase,
					"Copying file '" + file.FullName + "' to '" + strTargetFilePath + "'...");

				file.CopyTo(strTargetFilePath, true);
			}
			foreach (var directory in sourceDirectory.GetDirectories())
				Copy(command, output, directory.FullName, Path.Combine(strDestinationDir, directory.Name));
		}
		/// <summary>
		/// Cuts strRoot's length of characters off the front of strPath and trims separators,
		/// without checking that strPath starts with strRoot. For example, root "C:\r" and path
		/// "C:\r\a\b.txt" give "a\b.txt". A shorter path or a null path gives an empty string.
		/// </summary>
		public static string GetRelativePath(string strRoot, string strPath)
		{
			if (string.IsNullOrWhiteSpace(strRoot)) throw new ArgumentNullException(nameof(strRoot));
			if (strPath == null) return string.Empty;

			if (strPath.Length < strRoot.Length)
				return string.Empty;

			return strPath.Substring(strRoot.Length).Trim('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Recursively deletes files/subdirectories, deleting a hash directory before the others
		/// </summary>
		private static List<string> CleanupDirectoryRecursive(string strDirectory, string[] ignoredFiles)
		{
			var directory = new DirectoryInfo(strDirectory);
			// Holds this level's subdirectories in processing order, with the hash directory first
			// when one exists.
			var linkedDirectories = new List<DirectoryInfo>();

			// hash directory must be deleted first to ensure that all links are removed first
			var hashDirectory = directory.GetDirectories().FirstOrDefault(d => d.Name.Equals(HASH_DIRECTORY, StringComparison.OrdinalIgnoreCase));
			if (hashDirectory != null)
			{
				linkedDirectories.Add(hashDirectory);
				linkedDirectories.AddRange(from d in directory.GetDirectories() where !d.Name.Equals(HASH_DIRECTORY, StringComparison.OrdinalIgnoreCase) select d);
			}
			else
				linkedDirectories = new List<DirectoryInfo>(directory.GetDirectories());

			var failedDeletions = new List<string>();
			// A failure in one subtree is recorded and the loop moves on, so a single locked entry
			// does not stop the rest of the clean-up.
			foreach (var linkedDirectory in linkedDirectories)
			{
				try
				{
					failedDeletions.AddRange(CleanupDirectoryRecursive(linkedDirectory.FullName, ignoredFiles));
					if (!linkedDirectory.GetDirectories().Any() && !linkedDirectory.GetFiles().Any())
					{
						// delete directory only when no subdirectories and no files are left
						RemoveReadOnly(linkedDirectory.FullName);

						linkedDirectory.Delete(true);
					}
				}
				catch
				{
					// Records the directory itself when its recursion or its deletion throws.
					failedDeletions.Add(linkedDirectory.FullName);
				}
			}
			// This level's files are removed last, after all subdirectories.
			failedDeletions.AddRange(RemoveFiles(directory, ignoredFiles));

			return failedDeletions;
		}
		/// <summary>
		/// Deletes each file in this directory only, not in subdirectories, skipping any whose full
		/// path matches an ignored path case-insensitively. It returns the paths whose deletion
		/// threw.
		/// </summary>
		private static List<string> RemoveFiles(DirectoryInfo directory, string[] ignoredFiles)
		{
			var failedDeletions = new List<string>();
			foreach (var file in directory.GetFiles())
			{
				if (ignoredFiles != null
					&& ignoredFiles.Length > 0
					&& ignoredFiles.Any(f => string.Equals(f, file.FullName, StringComparison.OrdinalIgnoreCase)))
				{
					continue;
				}
				try
				{
					RemoveReadOnly(file.FullName);

					file.Delete();
				}
				catch
				{
					failedDeletions.Add(file.FullName);
				}
			}
			return failedDeletions;
		}

		/// <summary>
		/// Clears only the ReadOnly bit and keeps the other attributes; it also works on
		/// directories, since File.GetAttributes accepts directory paths.
		/// </summary>
		private static void RemoveReadOnly(string strFullPath)
		{
			var attributes = File.GetAttributes(strFullPath);
			if (!attributes.HasFlag(FileAttributes.ReadOnly)) return;

			File.SetAttributes(strFullPath, attributes & ~FileAttributes.ReadOnly);
		}
	}
}
