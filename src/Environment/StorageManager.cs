/*
 * Backs up, restores and empties an environment storage directory on disk, reporting progress
 * through Command.Progress and messages through IOutput. A backup copies files from the storage
 * directory into a version directory, keeping only files whose last write time falls in the
 * command's date window and that lie outside Command.DirectoryList. A restore empties the storage
 * directory, copies the version directory back, and then creates or empties each directory in
 * DirectoryList; a cleanup does the same without the copy. Restore and cleanup only print what
 * they would do when Command.WhatIf is set, while BackupStorage does not check it. Each public
 * method sets the action progress to its total and rethrows any failure as an Exception naming the
 * paths.
 */
using GalmeZo.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalmeZo.Environment
{
    public class StorageManager
    {
        #region Properties

        private Command Command { get; }
        private IOutput Output { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Both arguments are required; every method reads its options (date window, DirectoryList,
        /// WhatIf, Progress) from the command at call time.
        /// </summary>
        public StorageManager(Command command, IOutput output)
        {
            #region Check parameters

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            #endregion

            Command = command;
            Output = output;
        }

        #endregion

        #region Methods

        /// <summary>
        /// The storage directory must exist, but the version directory need not; the subdirectories
        /// each file needs are created during the copy.
        /// </summary>
        public void BackupStorage(string strEnvironmentStoragePath, string strEnvironmentVersionStoragePath)
        {
            #region Check parameters

            if (string.IsNullOrWhiteSpace(strEnvironmentStoragePath))
            {
                throw new Exception("No environment storage directory defined.");
            }

            if (Directory.Exists(strEnvironmentStoragePath) == false)
            {
                throw new Exception("Environment storage directory doesn't exist.");
            }

            if (string.IsNullOrWhiteSpace(strEnvironmentVersionStoragePath))
            {
                throw new Exception("No environment version storage directory defined.");
            }

            #endregion

            // Formats each bound with the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss); a missing
            // bound is shown as None. The text is used only in messages.
            string strAppliedTimeSettings = (Command.FromDateTime.HasValue ? Command.FromDateTime.Value.ToString("s") : "None") +
                " - " +
                (Command.ToDateTime.HasValue ? Command.ToDateTime.Value.ToString("s") : "None");

            try
            {
                // The action progress has a total of 1 and is advanced once, after the version
                // directory has been handled.
                Command.Progress[ProgressType.Action].Initialize(1);

                // Cleanup version directory (if exists)
                if (Directory.Exists(strEnvironmentVersionStoragePath))
                {
                    // An existing version directory is emptied through DirectoryHelper before the
                    // copy starts.
                    DirectoryHelper.CleanUpDirectory(strEnvironmentVersionStoragePath, Command, Output);
                }

                Command.Progress[ProgressType.Action].Increase();

                // Calling ToList runs the lazy filter once, so Count and the loop below see the
                // same set of files.
                var aFiles = GetFilesWithAppliedFilterIfAny(strEnvironmentStoragePath).ToList();

                string strAppliedDirectorieSettings = string.Empty;

                // Each listed directory is made absolute, its trailing separators are trimmed, and
                // one separator is appended. For example, excluding C:\data\logs drops
                // C:\data\logs\a.txt but keeps C:\data\logs2\b.txt. Relative entries are resolved
                // against the process's current directory.
                if (Command.DirectoryList.Any())
                {
                    // Remove manually added directories
                    aFiles = aFiles.Where(f => Command.DirectoryList.Any(d => f.FullName.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) == false).ToList();
                    strAppliedDirectorieSettings = " and with additional directories '" + string.Join(", ", Command.DirectoryList) + "'";
                }

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Backup {aFiles.Count} files from '{strEnvironmentStoragePath}' to '{strEnvironmentVersionStoragePath}' (with applied date time filter '{strAppliedTimeSettings}'{strAppliedDirectorieSettings})...");

                Command.Progress[ProgressType.Step].Initialize(aFiles.Count);

                // Trailing separators are trimmed so that Length + 1 skips exactly the root and
                // one separator. For example, C:\store\ becomes C:\store (8 characters), and
                // C:\store\sub\f.txt yields sub\f.txt from index 9.
                string strSourceRootPath = new DirectoryInfo(strEnvironmentStoragePath).FullName.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // Now backup files
                foreach (FileInfo oFileInfo in aFiles)
                {
                    string strRelativeFileName = oFileInfo.FullName.Substring(strSourceRootPath.Length + 1);

                    string strDestinationFileName = Path.Combine(strEnvironmentVersionStoragePath, strRelativeFileName);
                    string strDestinationPath = Path.GetDirectoryName(strDestinationFileName);

                    if (string.IsNullOrEmpty(strDestinationPath) == false)
                    {
                        // Recreates the file's relative subdirectory under the version directory.
                        Directory.CreateDirectory(strDestinationPath);
                    }

                    // Overwrites any file already at the destination.
                    oFileInfo.CopyTo(strDestinationFileName, true);

                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Copied file '{oFileInfo}' to '{strDestinationFileName}'.");
                }

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Successfully backuped files from '" + strEnvironmentStoragePath + "' to '" + strEnvironmentVersionStoragePath + "' (with applied date time filter '" + strAppliedTimeSettings + "').");
            }
            catch (Exception ex)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception("Failed to backup files from '" + strEnvironmentStoragePath + "' to '" + strEnvironmentVersionStoragePath + "' (with applied date time filter '" + strAppliedTimeSettings + "'). Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The version directory must exist; the storage directory may be missing, in which case no
        /// cleanup is done.
        /// </summary>
        public void RestoreStorage(string strEnvironmentVersionStoragePath, string strEnvironmentStoragePath)
        {
            #region Check parameters

            if (string.IsNullOrWhiteSpace(strEnvironmentVersionStoragePath))
            {
                throw new Exception("No environment version storage directory defined.");
            }

            if (string.IsNullOrWhiteSpace(strEnvironmentVersionStoragePath) == false && Directory.Exists(strEnvironmentVersionStoragePath) == false)
            {
                throw new Exception("Environment version storage directory '" + strEnvironmentVersionStoragePath + "' doesn't exist.");
            }

            if (string.IsNullOrWhiteSpace(strEnvironmentStoragePath))
            {
                throw new Exception("No environment storage directory defined.");
            }

            #endregion

            // WhatIf returns before any progress change or file access.
            if (Command.WhatIf)
            {
                Output.Print($"Storage directory '{strEnvironmentStoragePath}' would be cleaned up and restored from '{strEnvironmentVersionStoragePath}'{GetDirectoryListWhatIf()}.");
                return;
            }

            try
            {
                // The action progress advances once per phase: evaluate, clean up, copy, and extra
                // directories.
                Command.Progress[ProgressType.Action].Increase();

                List<FileInfo> aFiles = new List<FileInfo>(0);

                // Get all source files
                if (string.IsNullOrWhiteSpace(strEnvironmentVersionStoragePath) == false)
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Evaluating files from '" + strEnvironmentVersionStoragePath + "'...");

                    // The filtered list is used here only to size the step progress; the copy
                    // itself is handed to DirectoryHelper.Copy with the two directory paths.
                    aFiles = GetFilesWithAppliedFilterIfAny(strEnvironmentVersionStoragePath).ToList();
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No storage source defined.");
                }

                Command.Progress[ProgressType.Action].Increase();

                // Erst loeschen, dann kopieren
                if (Directory.Exists(strEnvironmentStoragePath))
                {
                    // The target is emptied before the copy, as the existing comment says, so the
                    // restored directory reflects the version directory rather than a merge of
                    // both.
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Clean up storage directory '" + strEnvironmentStoragePath + "'...");
                    DirectoryHelper.CleanUpDirectory(strEnvironmentStoragePath, Command, Output);
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Storage directory '" + strEnvironmentStoragePath + "' doesn't yet exist. No cleanup required.");
                }

                Command.Progress[ProgressType.Action].Increase();

                Command.Progress[ProgressType.Step].Initialize(aFiles.Count);

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Restoring storage directory '" + strEnvironmentStoragePath + "'...");

                // Copy
                DirectoryHelper.Copy(Command, Output, strEnvironmentVersionStoragePath, strEnvironmentStoragePath);

                Command.Progress[ProgressType.Action].Increase();

                if (Command.DirectoryList.Any())
                {
                    // The step progress is reset to the number of extra directories and advanced
                    // once before each one is handled.
                    Command.Progress[ProgressType.Step].Initialize(Command.DirectoryList.Length);

                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Create or cleanup additional directories...");

                    // Cleanup excluded directories
                    foreach (var strDirectory in Command.DirectoryList)
                    {
                        Command.Progress[ProgressType.Step].Increase();

                        DirectoryHelper.CreateOrCleanUp(strDirectory, Command, Output);
                    }
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No additional directory to create or cleanup..");
                }
            }
            catch (Exception ex)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception("Failed to restore files from '" + strEnvironmentVersionStoragePath + "' to '" + strEnvironmentStoragePath + "'. Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// There is no check that the directory exists; the path goes straight to
        /// DirectoryHelper.CleanUpDirectory, and its failures are wrapped below.
        /// </summary>
        public void CleanupStorage(string strEnvironmentStoragePath)
        {
            #region Check parameters

            if (string.IsNullOrWhiteSpace(strEnvironmentStoragePath))
            {
                throw new Exception("No environment storage directory defined.");
            }

            #endregion

            if (Command.WhatIf)
            {
                Output.Print($"Storage directory '{strEnvironmentStoragePath}' would be cleaned up{GetDirectoryListWhatIf()}.");
                return;
            }

            // Advanced before the try block, so a later failure still sets the action progress to
            // its total in the catch.
            Command.Progress[ProgressType.Action].Increase();

            try
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Clean up storage directory '" + strEnvironmentStoragePath + "'...");
                DirectoryHelper.CleanUpDirectory(strEnvironmentStoragePath, Command, Output);

                Command.Progress[ProgressType.Action].Increase();

                if (Command.DirectoryList.Any())
                {
                    Command.Progress[ProgressType.Step].Initialize(Command.DirectoryList.Length);

                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Create or cleanup additional directories...");

                    // Cleanup excluded directories
                    foreach (var strDirectory in Command.DirectoryList)
                    {
                        Command.Progress[ProgressType.Step].Increase();
                        DirectoryHelper.CreateOrCleanUp(strDirectory, Command, Output);
                    }
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No additional directory to create or cleanup..");
                }
            }
            catch (Exception ex)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception("Failed to clean up directory '" + strEnvironmentStoragePath + "'. Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns a suffix for the WhatIf messages, or an empty string when DirectoryList is
        /// empty.
        /// </summary>
        private string GetDirectoryListWhatIf()
        {
            return Command.DirectoryList.Any() ? ", and the additional directories '" + string.Join(", ", Command.DirectoryList) + "' created or cleaned up" : string.Empty;
        }

        /// <summary>
        /// Lazy iterator: the recursive file listing runs only on first enumeration, so an error
        /// there surfaces where the caller enumerates, inside the public methods' try blocks.
        /// </summary>
        private IEnumerable<FileInfo> GetFilesWithAppliedFilterIfAny(string strSourceDirectory)
        {
            FileInfo[] aFiles = new DirectoryInfo(strSourceDirectory).GetFiles("*.*", SearchOption.AllDirectories);

            DateTime? fromDateTime = Command.FromDateTime;
            DateTime? toDateTime = Command.ToDateTime;

            foreach (FileInfo oFileInfo in aFiles)
            {
                // Filter
                if (fromDateTime.HasValue &&
                    !(oFileInfo.LastWriteTime >= fromDateTime.Value))
                {
                    continue;
                }

                if (toDateTime.HasValue &&
                    !(oFileInfo.LastWriteTime <= toDateTime.Value))
                {
                    continue;
                }

                yield return oFileInfo;
            }
        }
        #endregion
    }
}
