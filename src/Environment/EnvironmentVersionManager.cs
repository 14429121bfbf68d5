/*
 * Creates, loads and removes environment versions. An environment version is a directory holding
 * backups of an environment's master web server, its databases and its storage, plus placeholder
 * files that point to blob content. CreateEnvironmentVersion and LoadEnvironment both validate
 * their input and call PrepareLogFiles, which sets the shared LogFiles, StorageServer and
 * FileOutput state. They then spread the per-server work over tasks. Each task drives the tool's
 * command line, either in-process through Program.RunMain or as GalmeZo.exe over a PowerShell
 * runspace. Loading also checks for a production environment, runs pre-execution SQL, takes the
 * web servers offline, restores everything in parallel and then brings the web servers back online
 * according to the maintenance mode. When either operation fails, each server log not already
 * marked failed or successful gets a failure entry before the exception is rethrown.
 */
using GalmeZo.Azure;
using GalmeZo.CommandLine.Base;
using GalmeZo.CommandLine.Operations;
using GalmeZo.Common;
using GalmeZo.Database;
using GalmeZo.Environment.Common;
using GalmeZo.License;
using GalmeZo.Output;
using GalmeZo.Output.JSON;
using GalmeZo.Output.Logging;
using GalmeZo.Web.Config;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace GalmeZo.Environment
{
    /// <summary>
    /// Instance state is filled per operation by PrepareLogFiles. An instance therefore carries the
    /// log files of the last environment it prepared, and the task bodies read that state
    /// concurrently without changing it.
    /// </summary>
    public class EnvironmentVersionManager
    {
        /// <summary>
        /// Maps each server that EnvironmentHelper prepared a log for to that log file's path. It
        /// stays null until PrepareLogFiles succeeds, and every lookup such as LogFiles[server]
        /// throws for a server without an entry.
        /// </summary>
        private Dictionary<JSONServer, String> LogFiles { get; set; }
        private GalmeZo.Common.Command Command { get; }
        /// <summary>
        /// Console or caller-supplied output. WriteOutput mirrors messages from it into FileOutput
        /// unless it is itself a FileOutput.
        /// </summary>
        private IOutput DefaultOutput { get; }
        /// <summary>
        /// Controller log of the current operation, created by PrepareFileOutput. It is null until
        /// then, and WriteOutput tolerates that.
        /// </summary>
        private FileOutput FileOutput { get; set; }
        /// <summary>
        /// First storage-type server among the LogFiles keys, or null. Both the storage backup and
        /// the storage restore are scheduled only when it is set.
        /// </summary>
        private JSONServer StorageServer { get; set; }

        /// <summary>
        /// Passed with -cic so that GalmeZo.exe writes it into each generated indiv.config on load.
        /// </summary>
        private const String GENERATED_COMMENT = "Generated indiv.config file during loading the environment. Changes will be lost if the file is regenerated.";

        /// <summary>
        /// Both arguments are required. The log file state is built later, per operation, by
        /// PrepareLogFiles.
        /// </summary>
        public EnvironmentVersionManager(GalmeZo.Common.Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            this.Command = command;
            this.DefaultOutput = output;
        }

        /// <summary>
        /// Builds an environment version directory from the live environment. The checks before the
        /// try block throw without writing any server log files, because LogFiles is not prepared
        /// yet at that point.
        /// </summary>
        public void CreateEnvironmentVersion(String strEnvironment, String strEnvironmentVersion)
        {
            #region "Prepare"

            // Load and check web source directory
            if (!Directory.Exists(Command.WebDirectory))
            {
                throw new Exception($@"The web directory '{Command.WebDirectory}' does not exist.");
            }

            // EnvironmentHelper resolves the environment by name through the command and validates
            // it. Its exceptions leave this method before any logging is set up.
            JSONEnvironment environment = EnvironmentHelper.GetEnvironment(strEnvironment, Command);

            EnvironmentHelper.Validate(environment);

            // Environment version directory
            if (String.IsNullOrWhiteSpace(strEnvironmentVersion))
            {
                throw new Exception("No environment version path is defined.");
            }

            #endregion "Prepare"

            try
            {
                // Must run first inside the try block, since StartCreateEnvironmentVersion and the
                // catch block both use LogFiles and StorageServer.
                this.PrepareLogFiles(environment);

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Start creating environment version '{strEnvironmentVersion}' of environment '{environment.Name}'...");

                // Throws an AggregateException when one or more backup tasks fail, because it ends
                // in Task.WaitAll.
                StartCreateEnvironmentVersion(strEnvironmentVersion, environment);

                WriteOutput(
                    GalmeZo.Common.OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Successfully created environment version '{strEnvironmentVersion}' of environment '{environment.Name}'.");
            }
            catch (Exception ex)
            {
                // Flattening turns nested task failures into one line. For example, a database
                // backup failure and a storage backup failure become "Failed to create backup for
                // db server 'A'. Reason: … Failed to create backup for storage. Reason: …".
                String strErrorMessage =
                    (ex is AggregateException aeCreate) ?
                        String.Join(" ", aeCreate.Flatten().InnerExceptions.Select(e => e.Message)) :
                        ex.Message;

                WriteOutput(
                    OutputLevel.Error,
                    Command.Progress[ProgressType.Action],
                    $"Failed to create environment version '{strEnvironmentVersion}' of environment '{environment.Name}'. Reason: {strErrorMessage}");

                // Marks each environment server as failed unless its log already records a final
                // state. Servers that finished before the failure keep their own result.
                foreach (JSONServer server in environment.Servers)
                {
                    this.CreateFailedLogFile(server, ex);
                }

                // The storage server comes from LogFiles and is handled separately here, in case
                // it is not among environment.Servers.
                if (this.StorageServer != null)
                {
                    this.CreateFailedLogFile(StorageServer, ex);
                }

                // Rethrows the original exception, so callers still see the AggregateException and
                // its inner exceptions.
                throw;
            }
        }

        /// <summary>
        /// Loads a stored environment version into the environment. The finally block decides
        /// whether the web servers come back online, and it runs whether the load succeeds or
        /// fails, but only once the try block has been entered.
        /// </summary>
        public void LoadEnvironment(String strEnvironment, String strEnvironmentVersion, String strUsername, String strPassword)
        {
            #region "Prepare"

            JSONEnvironment environment = EnvironmentHelper.GetEnvironment(strEnvironment, Command);

            EnvironmentHelper.Validate(environment);

            // Captured before the try block and handed through StartLoadEnvironment and
            // LoadMasterServer down to RestoreDatabase, where it becomes the -cdir argument.
            Boolean bCreateDBSubdirectories = Command.CreateDirectory;

            // Environment version
            if (String.IsNullOrWhiteSpace(strEnvironmentVersion))
            {
                throw new Exception("No environment version path is defined.");
            }

            // The version must already exist on disk. Unlike creation, loading never creates the
            // directory.
            if (!new DirectoryInfo(strEnvironmentVersion).Exists)
            {
                throw new Exception($"The environment version '{strEnvironmentVersion}' not exists.");
            }

            #endregion "Prepare"

            try
            {
                this.PrepareLogFiles(environment);

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Start preparing environment '{environment.Name}' for loading environment version '{strEnvironmentVersion}'...");

                // Runs the production check and the pre-execution SQL before the web servers are
                // taken offline. A production environment is therefore rejected without touching
                // maintenance state, although the finally block still applies the maintenance
                // mode.
                PreLoadEnvironment(environment);

                // Shares this instance's controller FileOutput, which PrepareLogFiles has set by
                // now.
                var envionmentManager = new EnvironmentManager(this.Command, this.DefaultOutput, this.FileOutput);

                // Takes the web servers offline for the duration of the load. The finally block
                // decides whether they come back.
                envionmentManager.TakeWebserverOnOrOffline(environment, false);

                WriteOutput(
                    GalmeZo.Common.OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Start loading environment version '{strEnvironmentVersion}' in environment '{environment.Name}'...");

                StartLoadEnvironment(environment, strEnvironmentVersion, strUsername, strPassword, bCreateDBSubdirectories);

                WriteOutput(
                    GalmeZo.Common.OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Successfully loaded environment version '{strEnvironmentVersion}' in environment '{environment.Name}'.");
            }
            catch (Exception ex)
            {
                String strErrorMessage =
                    (ex is AggregateException aeLoad) ?
                        String.Join(" ", aeLoad.Flatten().InnerExceptions.Select(e => e.Message)) :
                        ex.Message;

                WriteOutput(
                    OutputLevel.Error,
                    Command.Progress[ProgressType.Action],
                    $"Failed to load environment version '{strEnvironmentVersion}' in environment '{environment.Name}'. Reason: {strErrorMessage}");

                foreach (JSONServer server in environment.Servers)
                {
                    this.CreateFailedLogFile(server, ex);
                }

                if (this.StorageServer != null)
                {
                    this.CreateFailedLogFile(StorageServer, ex);
                }

                throw;
            }
            finally
            {
                // Reads every server log after the work. A log with errors counts even when no
                // exception reached this method, and a null LogFiles (preparation failed) counts
                // as no errors.
                Boolean bHasErrorsInLog =
                    LogFiles != null &&
                    LogFiles.Any(l => LogFile.Parse(l.Value).HasErrors());

                // FileOutput is still null only when PrepareLogFiles failed before creating it. In
                // that case a controller log is created here so the EnvironmentManager has one.
                if (FileOutput == null)
                {
                    PrepareFileOutput(environment);
                }

                var manager = new EnvironmentManager(this.Command, this.DefaultOutput, this.FileOutput);

                // "GoAlwaysOnline" brings the web servers back in every case. "GoOnlineOnSuccess"
                // does so only when no server log contains errors. Any other value leaves them
                // offline.
                Boolean bFinalMaintenance =
                    Command.MaintenanceMode == "GoAlwaysOnline" ||
                    (Command.MaintenanceMode == "GoOnlineOnSuccess" && !bHasErrorsInLog);

                if (bFinalMaintenance)
                {
                    manager.TakeWebserverOnOrOffline(environment, true);
                }
            }
        }

        /// <summary>
        /// Deletes a version directory together with the blob storage content that its placeholder
        /// files point to. A missing directory only produces a warning, while an empty path throws.
        /// </summary>
        public void RemoveEnvironmentVersion(String strEnvironmentVersionPath)
        {
            if (String.IsNullOrEmpty(strEnvironmentVersionPath))
            {
                throw new Exception("No EnvironmentVersionPath defined.");
            }

            if (Directory.Exists(strEnvironmentVersionPath))
            {
                // Must run before the directory is deleted, because the placeholder files that
                // name the blobs live inside it.
                this.DeleteBlobStorageContent(strEnvironmentVersionPath);

                // DirectoryHelper returns its errors instead of throwing. Any entry makes the
                // removal fail, with all messages joined by commas.
                IList<String> lstErrors = DirectoryHelper.DeleteDirectory(strEnvironmentVersionPath);

                if (lstErrors.Any())
                {
                    throw new Exception($"Failed to delete environment version '{strEnvironmentVersionPath}'. Reason: {String.Join(", ", lstErrors)}.");
                }
                else
                {
                    DefaultOutput.Print(
                        OutputLevel.Info,
                        $"Successfully deleted environment version directory '{strEnvironmentVersionPath}'.");
                }
            }
            else
            {
                DefaultOutput.Print(OutputLevel.Warning, $"Environment version directory '{strEnvironmentVersionPath}' not found.");
            }
        }

        /// <summary>
        /// Collects every *.bak.json and *.dmp.json file under the version directory, recursively.
        /// Blob deletion starts only if at least one exists.
        /// </summary>
        private void DeleteBlobStorageContent(String strEnvironmentVersionPath)
        {
            List<String> lstPlaceholder = new List<string>();
            lstPlaceholder.AddRange(Directory.GetFiles(strEnvironmentVersionPath, "*.bak.json", SearchOption.AllDirectories));
            lstPlaceholder.AddRange(Directory.GetFiles(strEnvironmentVersionPath, "*.dmp.json", SearchOption.AllDirectories));

            if (lstPlaceholder.Any())
            {
                DefaultOutput.Print(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Deleting content on azure...");

                this.DeleteDatabaseDumps(lstPlaceholder);
            }
        }

        /// <summary>
        /// Handles each placeholder on its own. A missing file is reported at trace level, and a
        /// read, parse or delete error becomes a warning, so one bad placeholder does not stop the
        /// rest.
        /// </summary>
        private void DeleteDatabaseDumps(List<String> placeholders)
        {
            if (!placeholders.Any())
            {
                return;
            }

            foreach (String placeholder in placeholders)
            {
                if (!File.Exists(placeholder))
                {
                    DefaultOutput.Print(
                        OutputLevel.Trace,
                        Command.Progress[ProgressType.Step],
                        $"File '{placeholder}' not found.");

                    continue;
                }

                try
                {
                    DefaultOutput.Print(
                        OutputLevel.Trace,
                        Command.Progress[ProgressType.Step],
                        $"Reading file '{placeholder}'...");

                    // Both *.bak.json and *.dmp.json files are read as JSONBakFilePlaceholder.
                    // Only the Paths list is used from the result.
                    JSONBakFilePlaceholder jsonPlaceholder = JSONSerialiser.GetObject<JSONBakFilePlaceholder>(File.ReadAllText(placeholder));

                    DeleteBlobStorageFiles(jsonPlaceholder, placeholder);
                }
                catch (Exception ex)
                {
                    // This also catches exceptions from DeleteBlobStorageFiles, such as a path
                    // that is not a URI at all. In that case the remaining paths of the same
                    // placeholder are skipped.
                    DefaultOutput.Print(
                        OutputLevel.Warning,
                        Command.Progress[ProgressType.Step],
                        $"Failed to delete content of file '{placeholder}'. Reason: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Deletes every blob listed in a placeholder. Each path is an absolute blob URI whose
        /// first segment is the container and whose remaining segments form the blob name.
        /// </summary>
        private void DeleteBlobStorageFiles(JSONBakFilePlaceholder jsonPlaceholder, String placeholder)
        {
            foreach (String path in jsonPlaceholder.Paths)
            {
                // The Uri constructor throws on a relative or malformed path, and
                // DeleteDatabaseDumps turns that into a warning.
                Uri fileUri = new Uri(path);

                if (fileUri.Segments.Length > 2)
                {
                    // Only scheme and host are kept to build the service endpoint. The credentials
                    // come from AzureClientFactory, based on the command.
                    Uri uriRelative = new Uri(fileUri.Scheme + "://" + fileUri.Host);
                    BlobServiceClient blobServiceClient = AzureClientFactory.GetBlobServiceInstance(Command, uriRelative);
                    // Segment 1 carries a trailing slash, so "backups/" becomes the container name
                    // "backups".
                    BlobContainerClient blobContainerClient = blobServiceClient.GetBlobContainerClient(fileUri.Segments[1].Trim('/'));

                    // Lists the whole container, including deleted and versioned items, so the
                    // blob can be matched by name without regard to case.
                    Pageable<BlobItem> blobItems = blobContainerClient.GetBlobs(BlobTraits.Metadata, BlobStates.All);

                    // With more than three segments, the segments from index 2 are unescaped,
                    // trimmed and joined with "/". For example, "db/" and "x%20y.bak" become "db/x
                    // y.bak". With exactly three segments, the last one alone is the name.
                    String strBlobItemName =
                        (fileUri.Segments.Length > 3) ?
                            String.Join(
                                    "/",
                                    fileUri.Segments.Skip(2).Select(s => Uri.UnescapeDataString(s)).Select(s => s.Trim('/'))) :
                            Uri.UnescapeDataString(fileUri.Segments[2].Trim('/'));

                    // The match ignores case, and the first matching item wins. When no blob
                    // matches, the path is reported as not found and nothing is deleted.
                    BlobItem blob = blobItems.FirstOrDefault(b => b.Name.Equals(strBlobItemName, StringComparison.OrdinalIgnoreCase));

                    if (blob != null)
                    {
                        // IncludeSnapshots removes the blob together with its snapshots. Deleting
                        // a blob that has snapshots without this option is refused by the service.
                        Response response = blobContainerClient.DeleteBlob(blob.Name, DeleteSnapshotsOption.IncludeSnapshots);

                        // Any other status is reported as a warning naming the placeholder file,
                        // and processing continues with the next path.
                        if (response.Status == 202 || response.Status == 200)
                        {
                            DefaultOutput.Print(
                                OutputLevel.Trace,
                                Command.Progress[ProgressType.Step],
                                $"File '{path}' successfully deleted.");
                        }
                        else
                        {
                            DefaultOutput.Print(
                                OutputLevel.Warning,
                                Command.Progress[ProgressType.Step],
                                $"Failed to delete content of file '{placeholder}'. Reason: {response.Status}");
                        }
                    }
                    else
                    {
                        DefaultOutput.Print(
                            OutputLevel.Warning,
                            Command.Progress[ProgressType.Step],
                            $"File '{path}' not found.");
                    }
                }
                else
                {
                    DefaultOutput.Print(
                        OutputLevel.Warning,
                        Command.Progress[ProgressType.Step],
                        $"File '{path}' is not a valid uri.");
                }
            }
        }

        /// <summary>
        /// Appends a "skipped because of an earlier error" entry to a server's log so that every
        /// server shows a final state after a failed operation. It is called once per server from
        /// the catch blocks of CreateEnvironmentVersion and LoadEnvironment.
        /// </summary>
        private void CreateFailedLogFile(JSONServer server, Exception ex)
        {
            // Servers without a prepared log file are skipped, as are all servers when
            // PrepareLogFiles has not set LogFiles.
            if (this.LogFiles == null || !this.LogFiles.ContainsKey(server))
            {
                return;
            }

            // Each call builds its own FileOutput on the server's log path instead of sharing one
            // instance.
            FileOutput logFileOutput = new FileOutput(new GalmeZo.Common.Command { LogFile = this.LogFiles[server] });

            if (File.Exists(logFileOutput.LogFile))
            {
                LogFile log = LogFile.Parse(logFileOutput.LogFile);

                // A log that already ends in Failed or Success is left as it is, so a server's
                // real outcome is never overwritten.
                if (log.ServerState == ServerState.Failed || log.ServerState == ServerState.Success)
                {
                    return;
                }
            }

            ServerType serverType = server.ServerType;

            // Chooses the operation recorded in the entry by server type: database to restore DB,
            // storage to restore storage, shared application to directory cleanup, anything else
            // to deploy. The same choice is made when creating a version.
            CommandLineOperation operation =
                serverType == ServerType.Database ?
                    (CommandLineOperation)new RestoreDBOperation() :
                serverType == ServerType.Storage ?
                    (CommandLineOperation)new RestoreStorageOperation() :
                serverType == ServerType.SharedApplication ?
                    (CommandLineOperation)new CleanupDirectoriesOperation() :
                (CommandLineOperation)new DeployOperation();

            GalmeZo.Common.Command command = new GalmeZo.Common.Command { Operation = operation };

            logFileOutput.Print(OutputLevel.Trace, "Queued for executing.");
            // A fresh command gets one action, advanced once, so the failure entry is printed as
            // step 1 of 1 for that operation.
            command.Progress[ProgressType.Action].Initialize(1);
            command.Progress[ProgressType.Action].Increase();

            // Same flattening as in the public methods, so the log shows every inner task message
            // instead of only the AggregateException text.
            String strErrorMessage =
                (ex is AggregateException ae) ?
                    String.Join(" ", ae.Flatten().InnerExceptions.Select(e => e.Message)) :
                ex.Message;

            logFileOutput.PrintAfterFailedExecution(command, $"Skip server because of error in earlier exception ({strErrorMessage}).");
        }

        /// <summary>
        /// Sets up all per-operation state: the controller log, LogFiles and StorageServer, in that
        /// order. Any failure is rethrown as one exception that keeps only the message.
        /// </summary>
        private void PrepareLogFiles(JSONEnvironment environment)
        {
            if (environment == null)
            {
                return;
            }

            try
            {
                // Runs first, so that even if preparing the server logs fails, FileOutput already
                // exists for WriteOutput and the LoadEnvironment finally block.
                this.PrepareFileOutput(environment);

                #region "Prepare servers and log files"

                this.LogFiles = EnvironmentHelper.PrepareServerLogFiles(Command, environment);

                // The storage server is taken from the servers that received a log file. This
                // keeps the later LogFiles[StorageServer] lookups valid.
                this.StorageServer = this.LogFiles.Keys.FirstOrDefault(s => s.ServerType == ServerType.Storage);

                foreach (KeyValuePair<JSONServer, String> serverFile in this.LogFiles)
                {
                    // Creates empty files up front. This is why the catch blocks that write an
                    // internal error only do so when the file has disappeared since preparation.
                    if (!File.Exists(serverFile.Value))
                    {
                        File.WriteAllText(serverFile.Value, String.Empty);
                    }
                }

                #endregion "Prepare servers and log files"
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to prepare log files. Reason: {ex.Message}");
            }
        }

        /// <summary>
        /// The controller log path comes from EnvironmentHelper. Only the LogFile property of the
        /// wrapping command is set.
        /// </summary>
        private void PrepareFileOutput(JSONEnvironment environment)
        {
            String strControllerLogFile = EnvironmentHelper.PrepareControllerLogFile(Command, environment);

            this.FileOutput = new FileOutput(new GalmeZo.Common.Command { LogFile = strControllerLogFile });
        }

        /// <summary>
        /// Fills the version directory. Every backup is first built as an unstarted task, so that
        /// all the checks below (including the storage checks that throw) happen before any backup
        /// runs. The tasks are then started together and awaited.
        /// </summary>
        private void StartCreateEnvironmentVersion(String strEnvironmentVersionDirectory, JSONEnvironment environment)
        {
            List<Task> tasks = new List<Task>();

            // Taken before any backup starts and later passed as the upper bound of the storage
            // date filter. Files changed during the backup fall outside the window.
            DateTime dtStart = DateTime.Now;

            // Environment version directories
            if (!Directory.Exists(strEnvironmentVersionDirectory))
            {
                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Creating environment version directory '{strEnvironmentVersionDirectory}'.");

                Directory.CreateDirectory(strEnvironmentVersionDirectory);
            }
            else
            {
                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Cleanup existing version directory '{strEnvironmentVersionDirectory}'.");

                // Blobs referenced by the old placeholders are deleted before the directory is
                // cleaned, because the placeholders are removed by the cleanup.
                this.DeleteBlobStorageContent(strEnvironmentVersionDirectory);

                DirectoryHelper.CleanUpDirectory(strEnvironmentVersionDirectory);
            }

            // Create metadata file
            if (Command.CreateMetadataFile &&
                environment.Metadata != null &&
                environment.Metadata.Any())
            {
                // Create metadata file
                String strMetadataFile = Path.Combine(strEnvironmentVersionDirectory, "Metadata.json");

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Creating metadata file '{strMetadataFile}' for version directory '{strEnvironmentVersionDirectory}'.");

                // Written only when the command asks for it and the environment has at least one
                // metadata pair.
                File.WriteAllText(strMetadataFile, JSONSerialiser.GetSerializedJSONObject<JSONNameValue[]>(environment.Metadata, false));
            }

            // Only the master application server is backed up. When no master exists no web
            // backup is made.
            JSONServer webServer = environment.Servers.FirstOrDefault(s => s.ServerType == ServerType.Application && s.Master);

            if (webServer != null)
            {
                // new Task creates the task without starting it. Starting is deferred until every
                // task has been built.
                Task createWebBackup = new Task(() =>
                {
                    this.BackupServer(environment, webServer, strEnvironmentVersionDirectory);
                    return;
                });

                tasks.Add(createWebBackup);
            }

            // A database marked KeepDatabase is not part of a version (it has no log file either).
            JSONServer[] dbServers = environment.Servers.Where(s => s.ServerType == ServerType.Database && !s.KeepDatabase).ToArray();

            if (dbServers.Any())
            {
                String strDatabaseFolder = Path.Combine(strEnvironmentVersionDirectory, "Database");

                if (!Directory.Exists(strDatabaseFolder))
                {
                    Directory.CreateDirectory(strDatabaseFolder);
                }

                foreach (JSONServer dbServer in dbServers)
                {
                    // Prefers the list of backup targets, then the single path, then null. With
                    // null, BackupDatabase writes Database\<catalog>.bak inside the version
                    // directory.
                    String[] backupFiles =
                        (dbServer.BackupFilePaths != null && dbServer.BackupFilePaths.Length > 0) ? dbServer.BackupFilePaths :
                        !String.IsNullOrWhiteSpace(dbServer.BackupFilePath) ? new String[] { dbServer.BackupFilePath } :
                        null;
                        
                    Task createDBBackup = new Task(() =>
                    {
                        this.BackupDatabase(dbServer, strDatabaseFolder, backupFiles);
                        return;
                    });

                    tasks.Add(createDBBackup);
                }
            }

            // Storage is backed up only when the command names a storage target. The environment's
            // own storage directory must then be set and must exist.
            if (!String.IsNullOrWhiteSpace(Command.StorageDirectory))
            {
                if (String.IsNullOrWhiteSpace(environment.StorageDirectory))
                {
                    throw new Exception($"No source storage directory specified.");
                }

                DirectoryInfo dirStorageDirectorySource = new DirectoryInfo(environment.StorageDirectory);

                if (!dirStorageDirectorySource.Exists)
                {
                    throw new Exception($"The source storage directory '{dirStorageDirectorySource}' does not exist.");
                }

                // Because Command.StorageDirectory is non-empty in this branch,
                // GetEnvironmentStoragePath returns it. The "Storage" subfolder of the version is
                // not used here.
                DirectoryInfo dirStorageDirectoryTarget = new DirectoryInfo(GetEnvironmentStoragePath(strEnvironmentVersionDirectory));

                // Without a storage server in LogFiles, the storage backup is skipped silently
                // even though a target was given.
                Task createStorageBackup = this.StorageServer != null ?
                        new Task(() =>
                        {
                            this.BackupStorage(StorageServer, environment, dirStorageDirectoryTarget, dtStart);
                            return;
                        }) : null;

                if (createStorageBackup != null)
                {
                    tasks.Add(createStorageBackup);
                }
            }

            // All tasks start only after the whole list is built, so a check that throws earlier
            // prevents any backup from running.
            tasks.ForEach(t =>
            {
                t.Start();
                return;
            });

            // Waits for every task, including the ones that fail, then throws one
            // AggregateException that holds each failure.
            Task.WaitAll(tasks.ToArray());
        }

        /// <summary>
        /// Returns the command's storage directory when set. Otherwise it returns
        /// &lt;version&gt;\Storage; for example, D:\Versions\V1 gives D:\Versions\V1\Storage.
        /// </summary>
        private String GetEnvironmentStoragePath(String strEnvironmentVersionPath)
        {
            if (!String.IsNullOrWhiteSpace(Command.StorageDirectory))
            {
                return Command.StorageDirectory;
            }

            return Path.Combine(strEnvironmentVersionPath, "Storage");
        }

        /// <summary>
        /// Guards before a load. It refuses environments whose indiv.config marks them as
        /// production, then runs the pre-execution SQL on each database server whose database
        /// already exists.
        /// </summary>
        private void PreLoadEnvironment(JSONEnvironment environment)
        {
            if (environment == null)
            {
                return;
            }

            WriteOutput(
                GalmeZo.Common.OutputLevel.Trace,
                Command.Progress[ProgressType.Step],
                "Checking for productive environment. Productive environments are not allowed to be loaded.");

            IndivConfigSerializer indivConfigSerializer = new IndivConfigSerializer(Command);

            // Without an indiv.config file, the production check passes.
            if (File.Exists(indivConfigSerializer.IndivConfigFile))
            {
                IDictionary<String, String> dictIndivConfig;

                try
                {
                    // Read indiv.config file
                    dictIndivConfig = indivConfigSerializer.Read();
                }
                catch (Exception ex)
                {
                    throw new Exception($"Failed to read '{indivConfigSerializer.IndivConfigFile}'. Reason: {ex.Message}");
                }

                // Both the key "Environment" and the value "Production" are compared without
                // regard to case. For example, environment=PRODUCTION also blocks the load.
                if (dictIndivConfig != null &&
                    dictIndivConfig.Any(i =>
                        i.Key.Equals("Environment", StringComparison.OrdinalIgnoreCase)
                        && "Production".Equals(i.Value, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new Exception("Failed to start loading environment. Reason: Production environments are not allowed to be loaded.");
                }
            }

            WriteOutput(
                GalmeZo.Common.OutputLevel.Trace,
                Command.Progress[ProgressType.Step],
                "Checking for pre execution scripts...");

            // The single PreExecutionSQL script, named "Preload script", runs before the scripts
            // of the PreExecutionSQLs list, in list order.
            List<JSONSQLScript> lstPreExecutionScript = new List<JSONSQLScript>();

            if (!String.IsNullOrWhiteSpace(environment.PreExecutionSQL))
            {
                lstPreExecutionScript.Add(new JSONSQLScript { Name = "Preload script", Content = environment.PreExecutionSQL });
            }

            if (environment.PreExecutionSQLs != null && environment.PreExecutionSQLs.Length > 0)
            {
                lstPreExecutionScript.AddRange(environment.PreExecutionSQLs);
            }

            if (lstPreExecutionScript.Any())
            {
                // Every database server is included, also those marked KeepDatabase. Servers are
                // processed one after another, and the first failure stops the load.
                foreach (JSONServer dbServer in environment.Servers.Where(s => s.ServerType == ServerType.Database).ToArray())
                {
                    try
                    {
                        var databaseManager = new DatabaseManager(new GalmeZo.Common.Command { InputConnectionString = dbServer.ConnectionString }, this.DefaultOutput);
                        var strDatabaseName = ConnectionStringProvider.GetDatabaseName(dbServer.ConnectionString);
                        // A database that does not exist yet is skipped, since the scripts need it
                        // to run against.
                        if (databaseManager.ExistsDBInternal(strDatabaseName))
                        {
                            ScriptExecutor sqlManager =
                            new ScriptExecutor(new GalmeZo.Common.Command { InputConnectionString = dbServer.ConnectionString }, this.DefaultOutput);

                            foreach (JSONSQLScript script in lstPreExecutionScript)
                            {
                                WriteOutput(
                                    OutputLevel.Trace,
                                    Command.Progress[ProgressType.Step],
                                    $"Executing pre execution script '{script.Name}'...");

                                // Each script runs as a batch against the server's connection
                                // string. The scripts of one server run in order.
                                sqlManager.ExecuteBatchScript(
                                    script.Content,
                                    true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception($"Failed to start loading environment because of a pre execution script for database server '{dbServer.Name}'. Reason: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Starts storage, web and database restores as tasks and waits for all of them. The
        /// storage restore and the RestoreDatabase-flagged databases start immediately. Databases
        /// with neither KeepDatabase nor RestoreDatabase wait inside LoadMasterServer until the
        /// master web server is deployed.
        /// </summary>
        private void StartLoadEnvironment(JSONEnvironment environment, String strEnvironmentVersion, string strRemoteUsername, string strRemotePassword, Boolean bCreateDBSubdirectories)
        {
            if (environment == null)
            {
                return;
            }

            if (String.IsNullOrEmpty(strEnvironmentVersion))
            {
                return;
            }

            // The licence is read from <version>\Web\licence.json, next to the web backup.
            String strLicencePath = Path.Combine(strEnvironmentVersion, "Web", "licence.json");

            // All non-database servers except the storage server go through the web restore
            // path ordered by SortNr; the storage server's files are handled separately by
            // RestoreStorage.
            JSONServer[] deploySupportServers =
                environment
                    .Servers
                    .Where(s => s.ServerType != ServerType.Database && s.ServerType != ServerType.Storage)
                    .ToArray();

            JSONServer[] dbServer = environment.Servers.Where(s => s.ServerType == ServerType.Database).ToArray();

            LicenceManager licManager = new LicenceManager(Command, DefaultOutput);

            ILicence licence = licManager.GetLicence(strLicencePath);

            // Null when the version has no Load.sql. The content is passed on to every database
            // restore and create.
            String strVersionLoadSql = LoadEnvironmentVersionScriptFile(strEnvironmentVersion);

            // Indiv.config values from the command's source directory.
            // IndivConfig.PrepareIndivConfig later combines them per web server.
            IDictionary<String, String> dictEnvironmentIndivConfigValues = IndivConfig.GetIndivConfigFromSource(Command.SourceIndivDirectory);

            List<Task> tasksTotal = new List<Task>();

            // Task.Run starts the storage restore at once, in parallel with the web deployments
            // below.
            Task createStorageTask =
                StorageServer != null ?
                    Task.Run(() =>
                    {
                        this.RestoreStorage(StorageServer, environment);
                        return;
                    })
                    : null;

            if (createStorageTask != null)
            {
                tasksTotal.Add(createStorageTask);
            }

            // The first master among the non-database, non-storage servers. Its Path is passed as
            // -w to every database restore. Without a master, RestoreDatabase returns without
            // doing anything.
            JSONServer masterWebserver =
                deploySupportServers
                    .FirstOrDefault(s => s.Master);

            // SortNr only sets the order in which the tasks are started. The deployments still run
            // concurrently.
            foreach (JSONServer server in deploySupportServers.OrderBy(g => g.SortNr))
            {
                Task t =
                    server.Master
                            ? Task.Run(() =>
                            {
                                this.LoadMasterServer(
                                    server,
                                    dbServer,
                                    licence,
                                    environment,
                                    dictEnvironmentIndivConfigValues,
                                    strVersionLoadSql,
                                    strRemoteUsername,
                                    strRemotePassword,
                                    bCreateDBSubdirectories);

                                return;
                            })
                            : Task.Run(() =>
                            {
                                this.RestoreWebServer(
                                        server,
                                        licence,
                                        environment,
                                        dictEnvironmentIndivConfigValues,
                                        strRemoteUsername,
                                        strRemotePassword);

                                return;
                            });
                tasksTotal.Add(t);
            }

            // Start loading database in parallel
            foreach (JSONServer server in dbServer)
            {
                // Databases flagged RestoreDatabase do not wait for the master deployment.
                // Unflagged ones are left to LoadMasterServer, and KeepDatabase alone means this
                // method never touches the database.
                if (server.RestoreDatabase)
                {
                    Task t =
                        Task.Run(() =>
                        {
                            this.RestoreDatabase(
                                masterWebserver,
                                server,
                                strVersionLoadSql,
                                environment,
                                bCreateDBSubdirectories);

                            return;
                        });

                    tasksTotal.Add(t);
                }
            }

            // Run web restore and database restore in background until tasks completes
            Task.WaitAll(tasksTotal.ToArray());
        }

        /// <summary>
        /// Returns the text of &lt;version&gt;\Load.sql, or null when the file or the path is
        /// missing. A read error is wrapped with the version name.
        /// </summary>
        private String LoadEnvironmentVersionScriptFile(String strEnvironmentVersion)
        {
            if (String.IsNullOrWhiteSpace(strEnvironmentVersion))
            {
                return null;
            }

            WriteOutput(
                GalmeZo.Common.OutputLevel.Info,
                Command.Progress[ProgressType.Step],
                $"Checking for environment version script in environment version '{strEnvironmentVersion}'...");

            try
            {
                String strVersionLoadPath = Path.Combine(strEnvironmentVersion, "Load.sql");

                String strLoadScript = null;

                if (File.Exists(strVersionLoadPath))
                {
                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Step],
                        $"Loading environment version script '{strVersionLoadPath}' of environment version '{strEnvironmentVersion}'.");

                    strLoadScript = File.ReadAllText(strVersionLoadPath);
                }

                return strLoadScript;
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to load environment version script file from environment version '{strEnvironmentVersion}'. Reason: {ex.Message}");
            }
        }

        /// <summary>
        /// Deploys the master web server first. Only after it succeeds are the databases created or
        /// handled that have neither KeepDatabase nor RestoreDatabase set, because those steps run
        /// the tool against the deployed master path.
        /// </summary>
        private void LoadMasterServer(
            JSONServer masterWebserver,
            JSONServer[] dbServers,
            ILicence licence,
            JSONEnvironment environment,
            IDictionary<String, String> indivConfig,
            string strVersionLoadSql,
            string strRemoteUsername,
            string strRemotePassword,
            Boolean bCreateDBSubdirectories)
        {
            try
            {
                this.RestoreWebServer(
                    masterWebserver,
                    licence,
                    environment,
                    indivConfig,
                    strRemoteUsername,
                    strRemotePassword);
            }
            catch (Exception ex)
            {
                // MasterException wraps the failure. No database work starts after a failed master
                // deployment.
                throw new MasterException("Loading the master web server failed.", ex);
            }

            List<Task> tasks = new List<Task>();

            foreach (JSONServer server in dbServers)
            {
                // A database with both flags clear still goes through RestoreDatabase. There it is
                // created if CreateDatabase is set, and otherwise only reported as not created or
                // restored.
                if (!server.KeepDatabase && !server.RestoreDatabase)
                {
                    Task t =
                        Task.Run(() =>
                        {
                            this.RestoreDatabase(
                                masterWebserver,
                                server,
                                strVersionLoadSql,
                                environment,
                                bCreateDBSubdirectories);

                            return;
                        });

                    tasks.Add(t);
                }
            }

            if (tasks.Any())
            {
                Task.WaitAll(tasks.ToArray());
            }
        }

        /// <summary>
        /// Deploys one web server, or cleans the directories of a shared application server, by
        /// running GalmeZo.exe in a PowerShell runspace for that server. A failure writes an
        /// internal error to the server log when the log file is missing, then is rethrown.
        /// </summary>
        private void RestoreWebServer(
            JSONServer server,
            ILicence licence,
            JSONEnvironment environment,
            IDictionary<String, String> indivConfig,
            string strRemoteUsername,
            string strRemotePassword)
        {
            if (server == null)
            {
                return;
            }

            // The licence is serialized once and used twice: as the -d argument and as the content
            // of licence.json written into the web directory.
            String strLicenceValue = LicenceManager.LicenceToString(licence);

            // Throws when the server has no prepared log file, so every deployed server must be
            // among the LogFiles keys.
            FileOutput logFileOutput = new FileOutput(new GalmeZo.Common.Command { LogFile = this.LogFiles[server] });

            // The call-operator expression for GalmeZo.exe, with a net use mapping in front when
            // needed.
            String strAbmPath = GetGalmeZoExePath(server);

            String strWhatIfArgument = (Command.WhatIf ? " -wf" : String.Empty);
            // Packages are joined with ";", for example A;B, and passed single-quoted as -ipkg
            // 'A;B'.
            String strIgnorePackages =
                Command.IgnorePackages.Count > 0 ?
                $" -ipkg '{EscapeSingleQuoted(String.Join(";", Command.IgnorePackages))}'" :
                String.Empty;

            // Optional arguments are empty strings when their value is missing. Each value is
            // single-quoted with its single quotes escaped, so it reaches the tool as one
            // argument.
            String strRepository = !String.IsNullOrWhiteSpace(Command.Repository) ? $" -s '{EscapeSingleQuoted(Command.Repository)}'" : String.Empty;
            String strUsername = !String.IsNullOrWhiteSpace(Command.Username) ? $" -user '{EscapeSingleQuoted(Command.Username)}'" : String.Empty;
            String strPassword = !String.IsNullOrWhiteSpace(Command.Password) ? $" -pwd '{EscapeSingleQuoted(Command.Password)}'" : String.Empty;

            String strCachePath = !String.IsNullOrEmpty(server.CachePath) ? $" -pcp '{EscapeSingleQuoted(server.CachePath)}'" : String.Empty;
            String strDirStoDel = !String.IsNullOrEmpty(server.DirectoriesToCleanUp) ? $" -dlst '{EscapeSingleQuoted(server.DirectoriesToCleanUp)}'" : String.Empty;
            String strSourceIndiv = !String.IsNullOrEmpty(Command.SourceIndivDirectory) ? $" -sid '{EscapeSingleQuoted(Command.SourceIndivDirectory)}'" : String.Empty;
            // -fsid, -ci and -cwd are always part of the deploy command, whatever the command
            // settings are.
            String strIgnoreIndiv = " -fsid";
            // Presence is tested on InputIgnoreIndiv, but the value passed is the IgnoreIndiv list
            // joined with ";".
            String strInputIgnoreIndiv = !String.IsNullOrEmpty(Command.InputIgnoreIndiv) ? $" -ii '{EscapeSingleQuoted(String.Join(";", Command.IgnoreIndiv))}'" : String.Empty;
            // WithData is double-quoted and escaped with backticks, unlike the single-quoted
            // arguments around it.
            String strWithData = String.IsNullOrWhiteSpace(Command.WithData) ? String.Empty : $" -wd \"{EscapeDoubleQuoted(Command.WithData)}\"";
            String strConfigIndiv = " -ci";
            String strConfigWithData = " -cwd";

            // The runspace targets the given server and is disposed when the deployment ends, on
            // success or on failure.
            using (Runspace space = PowerShellExecutor.GetRunspace(server))
            {
                space.Open();

                PowerShellExecutor executor = new PowerShellExecutor(logFileOutput);

                // Remembers which operation is running, so the internal error entry in the catch
                // block names cleanup or deploy.
                GalmeZo.CommandLine.Base.CommandLineOperation operation = new DeployOperation();
                String strPSCode = String.Empty;

                try
                {
                    #region "Shared Application Directory"
                    if (server.ServerType == ServerType.SharedApplication)
                    {
                        operation = new CleanupDirectoriesOperation();

                        WriteOutput(
                            OutputLevel.Info,
                            Command.Progress[ProgressType.Action],
                            $"Cleaning directores '{server.DirectoriesToCleanUp}' for web '{server.Path}' on host '{server.Hostname}'...");

                        // After the tool runs, a non-zero $LASTEXITCODE is turned into a
                        // PowerShell error carrying a readable message. Without it, a failed exit
                        // code would not surface as a script error.
                        strPSCode =
                            $@"{strAbmPath} -cud '""{EscapeSingleQuoted(server.DirectoriesToCleanUp)}""' -vb{strWhatIfArgument}; " +
                            @"if($LASTEXITCODE -ne 0) { Write-Error ""Cleaning directories '" + EscapeDoubleQuoted(server.DirectoriesToCleanUp) + @"' for web '" + EscapeDoubleQuoted(server.Path) + @"' on host '" + EscapeDoubleQuoted(server.Hostname) + @"' failed.""}";

                        executor.ExecuteScript(space, strPSCode);

                        WriteOutput(
                            OutputLevel.Info,
                            Command.Progress[ProgressType.Action],
                            $"Successfully cleaned up directories '{server.DirectoriesToCleanUp}' for web '{server.Path}' on host '{server.Hostname}'.");
                    }
                    #endregion

                    #region "Web Server Directory"
                    else // ServerType.Application
                    {
                        WriteOutput(
                            GalmeZo.Common.OutputLevel.Info,
                            Command.Progress[ProgressType.Action],
                            $"Deploying web '{server.Path}' on host '{server.Hostname}'...");

                        // Double quotes in the licence are backslash-escaped and the value is
                        // wrapped in single quotes so that it reaches GalmeZo.exe as a single
                        // argument through PowerShell.
                        strPSCode =
                            $@"{strAbmPath} -d '\""{EscapeSingleQuoted(strLicenceValue.Replace("\"", "\\\""))}\""' -w '""{EscapeSingleQuoted(server.Path)}""' -vb{strWhatIfArgument}{strRepository}{strUsername}{strPassword}{strIgnorePackages}{strCachePath}{strDirStoDel}{strConfigIndiv}{strConfigWithData}{strSourceIndiv}{strIgnoreIndiv}{strInputIgnoreIndiv}{strWithData}; " +
                            @"if($LASTEXITCODE -ne 0) { Write-Error ""Deploying web '" + EscapeDoubleQuoted(server.Path) + @"' on host '" + EscapeDoubleQuoted(server.Hostname) + @"' failed.""};";
                        
                        // Access to a UNC source indiv directory is set up only with a remote
                        // username given. The code is prepended, so it runs before the deploy.
                        if (!String.IsNullOrWhiteSpace(Command.SourceIndivDirectory) && Uri.TryCreate(Command.SourceIndivDirectory, UriKind.Absolute, out Uri uriSourceIndiv) && uriSourceIndiv.IsUnc && !String.IsNullOrWhiteSpace(strRemoteUsername))
                        {
                            strPSCode = executor.GetAccessToRemoteDirectoryScript(Command.SourceIndivDirectory, strRemoteUsername, strRemotePassword) + strPSCode;
                        }

                        // Prepended after the source indiv access, so the cache share is connected
                        // first, then the source share, then the tool runs.
                        if (!String.IsNullOrWhiteSpace(server.CachePath) && new Uri(server.CachePath).IsUnc && !String.IsNullOrWhiteSpace(server.Username))
                        {
                            strPSCode = executor.GetAccessToRemoteDirectoryScript(server.CachePath, server.Username, server.Password) + strPSCode;
                        }

                        // Appended after the exit code check, so the licence file is written only
                        // within the same script as the deploy command.
                        strPSCode = strPSCode + $"Set-Content -Path '{EscapeSingleQuoted(Path.Combine(server.Path, "licence.json"))}' '{EscapeSingleQuoted(strLicenceValue)}' -Force;";

                        executor.ExecuteScript(space, strPSCode);

                        // Update indiv.config in web if required
                        IDictionary<String, String> dictIndivConfig = IndivConfig.PrepareIndivConfig(indivConfig, environment, server);

                        // Creates an indiv.config only when the combined values for this server
                        // are not empty. The file carries GENERATED_COMMENT.
                        if (dictIndivConfig != null && dictIndivConfig.Count > 0)
                        {
                            WriteOutput(
                                GalmeZo.Common.OutputLevel.Info,
                                Command.Progress[ProgressType.Action],
                                $"Create indiv.config file in web '{server.Path}' on host '{server.Hostname}'...");

                            // Runs in the same open runspace after the deploy, with its own exit
                            // code check.
                            strPSCode =
                                $@"{strAbmPath} -cic '""{EscapeSingleQuoted(IndivConfig.GetIndivConfigValue(dictIndivConfig, true))}""' '""{EscapeSingleQuoted(GENERATED_COMMENT)}""' -w '""{EscapeSingleQuoted(server.Path)}""' -vb{strWhatIfArgument}; " +
                                @"if($LASTEXITCODE -ne 0) { Write-Error ""Creating indiv.config fille in web '" + EscapeDoubleQuoted(server.Path) + @"' on host '" + EscapeDoubleQuoted(server.Hostname) + @"' failed.""}";

                            executor.ExecuteScript(space, strPSCode);
                        }

                        WriteOutput(
                            GalmeZo.Common.OutputLevel.Info,
                            Command.Progress[ProgressType.Action],
                            $"Successfully deployed web '{server.Path}' on host '{server.Hostname}'.");
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    #region "Log internal error if required"
                    // Writes an entry only when the log file is missing. Otherwise the tool's own
                    // log stands.
                    if (!File.Exists(logFileOutput.LogFile))
                    {
                        GalmeZo.Common.Command command = new GalmeZo.Common.Command { Operation = operation };

                        String strLoggedScript = strPSCode;

                        // Hides secrets before logging the script: the whole -pwd argument, the
                        // server password as typed and in escaped form, and the remote password.
                        // Empty values are skipped, because replacing an empty string would throw.
                        foreach (String strSecret in new[] { strPassword, server.Password, EscapeSingleQuoted(server.Password), strRemotePassword })
                        {
                            if (!String.IsNullOrEmpty(strSecret))
                            {
                                strLoggedScript = strLoggedScript.Replace(strSecret, "*****");
                            }
                        }

                        logFileOutput.Print(GalmeZo.Common.OutputLevel.Trace, $"Executing script: {strLoggedScript}");
                        command.Progress[ProgressType.Action].Initialize(1);
                        command.Progress[ProgressType.Action].Increase();

                        logFileOutput.PrintAfterFailedExecution(command, ex.Message);
                    }
                    #endregion

                    WriteOutput(
                        OutputLevel.Error,
                        Command.Progress[ProgressType.Action],
                        ex.Message);

                    // Rethrows the original exception, which becomes part of the
                    // AggregateException of the waiting task list.
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates or restores one database through Program.RunMain, with the master web path as
        /// -w. The version script and the post-execution scripts go to temporary files, which are
        /// deleted in every case.
        /// </summary>
        private void RestoreDatabase(
            JSONServer masterServer,
            JSONServer dbServer,
            string strVersionLoadSql,
            JSONEnvironment environment,
            Boolean bCreateSubdirectories)
        {
            if (masterServer == null)
            {
                return;
            }

            if (dbServer == null)
            {
                return;
            }

            // Throws when the database server has no prepared log file.
            FileOutput logFileOutput = new FileOutput(new GalmeZo.Common.Command { LogFile = this.LogFiles[dbServer] });

            // Script order: Load.sql as "Environment version script", then PostExecutionSQL as
            // "Load script", then the PostExecutionSQLs list.
            List<JSONSQLScript> lstExecutionScripts = new List<JSONSQLScript>();

            if (!String.IsNullOrWhiteSpace(strVersionLoadSql))
            {
                lstExecutionScripts.Add(new JSONSQLScript { Name = "Environment version script", Content = strVersionLoadSql });
            }

            if (!String.IsNullOrWhiteSpace(environment.PostExecutionSQL))
            {
                lstExecutionScripts.Add(new JSONSQLScript { Name = "Load script", Content = environment.PostExecutionSQL });
            }

            if (environment.PostExecutionSQLs != null && environment.PostExecutionSQLs.Length > 0)
            {
                lstExecutionScripts.AddRange(environment.PostExecutionSQLs);
            }

            String strSQLScriptsFile = null;
            String strRestoreDBConfigFile = null;
            String strRestoreDBArgument = null;

            try
            {
                if (lstExecutionScripts.Any())
                {
                    // The scripts go to a temporary JSON file passed with -rss. Program.RunMain
                    // runs in-process, so the file only has to exist until that call returns.
                    strSQLScriptsFile = Path.GetTempFileName();
                    File.WriteAllText(strSQLScriptsFile, JSONSerialiser.GetSerializedJSONObject<JSONSQLScript[]>(lstExecutionScripts.ToArray(), false));
                }

                String strAzTenantIdArgument = (String.IsNullOrWhiteSpace(Command.AzureTenantId) ? String.Empty : $@" -azti ""{Command.AzureTenantId}""");
                String strAzClientIdArgument = (String.IsNullOrWhiteSpace(Command.AzureClientId) ? String.Empty : $@" -azci ""{Command.AzureClientId}""");
                String strAzClientSecretArgument = (String.IsNullOrWhiteSpace(Command.AzureClientSecret) ? String.Empty : $@" -azcs ""{Command.AzureClientSecret}""");
                String strAzUsernameArgument = (String.IsNullOrWhiteSpace(Command.AzureUsername) ? String.Empty : $@" -azusr ""{Command.AzureUsername}""");
                String strAzPasswordArgument = (String.IsNullOrWhiteSpace(Command.AzurePassword) ? String.Empty : $@" -azpwd ""{Command.AzurePassword}""");

                // Set from Command.CreateDirectory, captured in LoadEnvironment.
                String strCreateSubdirectoriesArgument = (bCreateSubdirectories ? " -cdir" : String.Empty);

                String strScriptParameter = (strSQLScriptsFile == null) ? String.Empty : $@" -rss ""{strSQLScriptsFile}""";

                String strDoNotRun = (Command.WhatIf ? " -wf" : String.Empty);

                #region"Standard"
                // CreateDatabase takes precedence, so a server flagged for both create and restore
                // is only created.
                if (dbServer.CreateDatabase)
                {
                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $"Creating database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)})...");

                    String strWithDataParameter = (String.IsNullOrWhiteSpace(Command.WithData) ? String.Empty : $" -wd \"{Command.WithData}\"");

                    // The create call also passes -rpldb, which the restore call does not.
                    Int32 iExitCode =
                        Program.RunMain(
                            $@"-cdb -w ""{masterServer.Path}"" " +
                            $@"-cs ""{dbServer.ConnectionString}"" -vb{strWithDataParameter}" +
                            $@"{strCreateSubdirectoriesArgument}{strScriptParameter}{strDoNotRun}{strAzTenantIdArgument}{strAzClientIdArgument}{strAzClientSecretArgument}{strAzUsernameArgument}{strAzPasswordArgument} -rpldb -lfo -log ""{LogFiles[dbServer]}""");

                    // Only exit codes above zero count as failure.
                    if (iExitCode > 0)
                    {
                        throw new Exception($@"Creating database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}) failed.");
                    }

                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $@"Successfully created database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}).");
                }
                else if (dbServer.RestoreDatabase)
                {
                    // The restore configuration is passed as an extra quoted argument right after
                    // the backup file names, and only when the environment defines one.
                    if (environment.RestoreDatabaseConfig != null)
                    {
                        strRestoreDBConfigFile = Path.GetTempFileName();

                        File.WriteAllText(
                            strRestoreDBConfigFile,
                            JSONSerialiser.GetSerializedJSONObject<JSONRestoreDatabaseConfig>(environment.RestoreDatabaseConfig, false));
                    }

                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $"Restoring database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)})...");

                    // Several backup files are joined with ";", for example a.bak;b.bak. Otherwise
                    // the single BackupFilePath is used.
                    String strRestoreDBFile =
                        (dbServer.BackupFilePaths != null && dbServer.BackupFilePaths.Length > 0) ? String.Join(";", dbServer.BackupFilePaths) :
                        dbServer.BackupFilePath;

                    String strRestoreDBFileConfigArgument =
                        String.IsNullOrWhiteSpace(strRestoreDBConfigFile)
                            ? String.Empty :
                            $@" ""{strRestoreDBConfigFile}""";

                    Int32 iExitCode =
                        Program.RunMain(
                            $@"-rdb ""{strRestoreDBFile}""{strRestoreDBFileConfigArgument} -w ""{masterServer.Path}"" " +
                            $@"-cs ""{dbServer.ConnectionString}"" -vb{strCreateSubdirectoriesArgument}{strScriptParameter}{strDoNotRun}{strAzTenantIdArgument}{strAzClientIdArgument}{strAzClientSecretArgument}{strAzUsernameArgument}{strAzPasswordArgument} -lfo -log ""{LogFiles[dbServer]}""");

                    if (iExitCode > 0)
                    {
                        throw new Exception($"Command exited with code '{iExitCode}'.");
                    }

                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $"Successfully restored database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}).");
                }
                else
                {
                    // Reached for databases with neither CreateDatabase nor RestoreDatabase, which
                    // LoadMasterServer hands over.
                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $"Database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}) will not be created or restored.");
                }
            }
            #endregion

            #region "Log internal error if required"
            // Log internal error if required
            catch (Exception ex)
            {
                // Records the failure under the migrate DB operation when no log file exists.
                if (!File.Exists(logFileOutput.LogFile))
                {
                    GalmeZo.Common.Command command = new GalmeZo.Common.Command { Operation = new MigrateDBOperation() };

                    logFileOutput.Print(GalmeZo.Common.OutputLevel.Trace, $"Executing script: {strRestoreDBArgument}");
                    command.Progress[ProgressType.Action].Initialize(1);
                    command.Progress[ProgressType.Action].Increase();

                    logFileOutput.PrintAfterFailedExecution(command, ex.Message);
                }

                WriteOutput(OutputLevel.Error, Command.Progress[ProgressType.Action], ex.Message);
                // The exception is wrapped with the database name and its connection string,
                // formatted through ConnectionStringProvider, and the original is kept as the
                // inner exception.
                throw new Exception($@"Restoring database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}) failed.", ex);
            }
            #endregion
            finally
            {
                #region Delete temporary files
                // Delete SQL script file (containing all environment version and load scripts)
                try
                {
                    // Errors while deleting are swallowed, so cleanup never replaces the original
                    // exception.
                    if (!String.IsNullOrWhiteSpace(strSQLScriptsFile) &&
                        File.Exists(strSQLScriptsFile))
                    {
                        File.Delete(strSQLScriptsFile);
                    }

                    if (!String.IsNullOrWhiteSpace(strRestoreDBConfigFile) &&
                        File.Exists(strRestoreDBConfigFile))
                    {
                        File.Delete(strRestoreDBConfigFile);
                    }
                }
                catch { }
                #endregion
            }
        }

        /// <summary>
        /// Restores or cleans the environment's storage directory through Program.RunMain. It
        /// throws when the environment has no storage directory or keeps its storage, which makes
        /// the whole load fail whenever a storage server exists.
        /// </summary>
        private void RestoreStorage(JSONServer server, JSONEnvironment environment)
        {
            // Counts one action step before the checks, so a failed check is also counted.
            Command.Progress[ProgressType.Action].Increase();

            #region "Check input"
            if (environment == null || String.IsNullOrWhiteSpace(environment.StorageDirectory))
            {
                throw new Exception("Environment has no storage directory. Storage will not be restored.");
            }

            if (environment.KeepStorage)
            {
                throw new Exception($"Storage has to be kept. No restore will be executed.");
            }
            #endregion

            WriteOutput(
                GalmeZo.Common.OutputLevel.Info,
                Command.Progress[ProgressType.Action],
                $"Restore storage...");

            FileOutput logFileOutput = new FileOutput(new GalmeZo.Common.Command { LogFile = this.LogFiles[server] });

            String strStorageCommandLine = null;

            try
            {
                #region "Create environment storage directory if required"
                // The target directory is created first, because both cleanup and restore work on
                // it.
                if (!Directory.Exists(environment.StorageDirectory))
                {
                    WriteOutput(
                        GalmeZo.Common.OutputLevel.Info,
                        Command.Progress[ProgressType.Action],
                        $"Environment storage directory '{environment.StorageDirectory}' doesn't exist. Creating directory...");

                    Directory.CreateDirectory(environment.StorageDirectory);
                }
                #endregion

                String strDirListParameter = GetDirectoryListArgument(environment);
                String strWhatIfArgument = (Command.WhatIf ? " -wf" : String.Empty);

                #region "Clean up entire environment storage directory or restore files as required"

                // Restore 
                String strRestoredMessage;
                // Without a source on the command, -clst only cleans the environment storage. With
                // a source, -rst copies from Command.StorageDirectory into it. Both use the same
                // temporary directory list.
                if (String.IsNullOrWhiteSpace(Command.StorageDirectory))
                {
                    strStorageCommandLine = $@"-clst ""{environment.StorageDirectory}""{strDirListParameter} -log ""{LogFiles[server]}"" -lfo -vb{strWhatIfArgument}";
                    strRestoredMessage = $"Successfully cleaned up storage '{environment.StorageDirectory}'.";
                }
                else
                {
                    strStorageCommandLine = $@"-rst ""{Command.StorageDirectory}"" ""{environment.StorageDirectory}""{strDirListParameter} -log ""{LogFiles[server]}"" -lfo -vb{strWhatIfArgument}";
                    strRestoredMessage = $"Successfully restored storage '{environment.StorageDirectory}' from '{Command.StorageDirectory}'.";
                }

                // Only exit codes above zero count as failure.
                Int32 iExitCode = Program.RunMain(strStorageCommandLine);

                if (iExitCode > 0)
                {
                    throw new Exception($"Command exited with code '{iExitCode}'.");
                }

                WriteOutput(
                    GalmeZo.Common.OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    strRestoredMessage);
                #endregion
            }
            #region "Exception handling"
            catch (Exception ex)
            {
                // Log internal error if required
                if (!File.Exists(logFileOutput.LogFile))
                {
                    // Logs the command line that was built, or null when the failure came before
                    // it was built.
                    GalmeZo.Common.Command command = new GalmeZo.Common.Command { Operation = new RestoreStorageOperation() };
                    logFileOutput.Print(GalmeZo.Common.OutputLevel.Trace, $"Executing script: {strStorageCommandLine}");
                    command.Progress[ProgressType.Action].Initialize(1);
                    command.Progress[ProgressType.Action].Increase();

                    logFileOutput.PrintAfterFailedExecution(command, ex.Message);
                }

                WriteOutput(OutputLevel.Error, Command.Progress[ProgressType.Action], ex.Message);
                throw new Exception($"Failed to restore storage. Reason: {ex.Message}", ex);
            }
            #endregion
        }

        /// <summary>
        /// Joins the temporary storage directories with commas. For example, Temp and Cache give
        /// -dlst "Temp,Cache". It returns an empty string when there are none.
        /// </summary>
        private static string GetDirectoryListArgument(JSONEnvironment environment)
        {
            if (environment.TemporaryStorageDirectories != null && environment.TemporaryStorageDirectories.Length > 0)
            {
                return $" -dlst \"{String.Join(",", environment.TemporaryStorageDirectories)}\"";
            }

            return String.Empty;
        }

        /// <summary>
        /// Builds a PowerShell call of GalmeZo.exe from ToolPath, or from
        /// &lt;Path&gt;\App_Data\bin. For example, D:\Web gives &amp;
        /// 'D:\Web\App_Data\bin\GalmeZo.exe'.
        /// </summary>
        private static String GetGalmeZoExePath(JSONServer server)
        {
            String strToolPath =
                String.IsNullOrWhiteSpace(server.ToolPath) ?
                    Path.Combine(server.Path, "App_Data", "bin") :
                    server.ToolPath;

            // The & call operator is needed because the quoted path is a string, and PowerShell
            // would otherwise only echo it.
            String strAbmPath = $"& '{EscapeSingleQuoted(Path.Combine(strToolPath, "GalmeZo.exe"))}'";

            Uri uriTool;

            // uriTool stays null when the path is not an absolute URI, which rules out the net use
            // branch.
            Uri.TryCreate(strToolPath, UriKind.Absolute, out uriTool);

            if (!String.IsNullOrWhiteSpace(server.Username) &&
                uriTool != null &&
                uriTool.IsUnc)
            {
                // When the tool directory is a UNC path and the server has a username, a net use
                // mapping with those credentials is prepended so the share is reachable from the
                // remote runspace before GalmeZo.exe is invoked.
                strAbmPath = $"net use '\"{EscapeSingleQuoted(strToolPath)}\"' '/user:{EscapeSingleQuoted(server.Username)}' '{EscapeSingleQuoted(server.Password)}'; " + strAbmPath;
            }

            return strAbmPath;
        }

        /// <summary>
        /// Uses the PowerShell helper that escapes single-quote characters by doubling them. For
        /// example, O'Brien becomes O''Brien inside '...'. Null passes through.
        /// </summary>
        private static String EscapeSingleQuoted(String strValue)
        {
            return strValue == null ? null : CodeGeneration.EscapeSingleQuotedStringContent(strValue);
        }

        /// <summary>
        /// Prefixes backticks, dollar signs and the plain and typographic double quotes with a
        /// backtick, so they stay literal inside a PowerShell double-quoted string. For example,
        /// a"$b becomes a`"`$b.
        /// </summary>
        private static String EscapeDoubleQuoted(String strValue)
        {
            return strValue == null
                ? null
                : String.Concat(strValue.Select(c => "`$\"\u201C\u201D\u201E".IndexOf(c) >= 0 ? "`" + c : c.ToString()));
        }

        /// <summary>
        /// Prints to the default output and mirrors to the controller log. Nothing is mirrored when
        /// the default output is already a file output, so no line is written twice, and nothing is
        /// mirrored when FileOutput is still null.
        /// </summary>
        private void WriteOutput(GalmeZo.Common.OutputLevel level, GalmeZo.Common.Progress progress, string strMessage)
        {
            this.DefaultOutput.Print(level, progress, strMessage);

            // Print to file output only if default output is not a file output
            if (!(this.DefaultOutput is FileOutput))
            {
                this.FileOutput?.Print(level, progress, strMessage);
            }
        }

        /// <summary>
        /// Backs up the master web server's directory into the version directory through
        /// Program.RunMain with -bsrv. Failures are reported at Info level and rethrown wrapped.
        /// </summary>
        private void BackupServer(JSONEnvironment environment, JSONServer server, String strEnvironmentVersionDirectory)
        {
            Command.Progress[ProgressType.Action].Increase();

            WriteOutput(
                OutputLevel.Info,
                Command.Progress[ProgressType.Action],
                $"Creating backup for web server '{server.Name}'...");

            try
            {
                String strIndivDirectoryArgument = (Command.IncludeIndivDirectory ? " -ici" : String.Empty);
                String strIndivConfigArgument = (Command.IncludeIndivConfig ? " -iic" : String.Empty);

                String strIndivConfigKeyToRemove = String.Empty;

                IDictionary<String, String> dictIndivConfigKeysForBackup = null;
                // The indiv.config keys to remove are passed only when both the indiv directory
                // and indiv.config are included. They follow the target directory as a quoted
                // argument.
                if (Command.IncludeIndivDirectory && Command.IncludeIndivConfig)
                {
                    dictIndivConfigKeysForBackup = IndivConfig.GetIndivConfigKeysToRemove(environment, server);

                    if (dictIndivConfigKeysForBackup != null && dictIndivConfigKeysForBackup.Count > 0)
                    {
                        strIndivConfigKeyToRemove = $" \"{IndivConfig.GetIndivConfigValue(dictIndivConfigKeysForBackup)}\"";
                    }
                }

                Int32 iExitCode =
                    Program.RunMain(
                        $@"-bsrv ""{strEnvironmentVersionDirectory}""{strIndivConfigKeyToRemove} "+
                        $@" -w ""{server.Path}""{strIndivDirectoryArgument}{strIndivConfigArgument} -log ""{LogFiles[server]}"" -lfo -vb");

                if (iExitCode > 0)
                {
                    throw new Exception($"Command exited with code '{iExitCode}'.");
                }

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Created backup for web server '{server.Name}'.");
            }
            catch (Exception ex)
            {
                String strException = $"Failed to create backup for web server '{server.Name}'. Reason: {ex.Message}";

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    strException);

                throw new Exception(strException, ex);
            }
        }

        /// <summary>
        /// Backs up one database through Program.RunMain. It either writes to
        /// Database\&lt;catalog&gt;.bak in the version, or writes to the configured target paths.
        /// </summary>
        private void BackupDatabase(JSONServer server, String strDatabaseFolder, String[] backupFiles)
        {
            Command.Progress[ProgressType.Action].Increase();

            WriteOutput(
                OutputLevel.Info,
                Command.Progress[ProgressType.Action],
                $"Creating backup for db server '{server.Name}'...");

            try
            {
                String strAzTenantIdArgument = (String.IsNullOrWhiteSpace(Command.AzureTenantId) ? String.Empty : $@" -azti ""{Command.AzureTenantId}""");
                String strAzClientIdArgument = (String.IsNullOrWhiteSpace(Command.AzureClientId) ? String.Empty : $@" -azci ""{Command.AzureClientId}""");
                String strAzClientSecretArgument = (String.IsNullOrWhiteSpace(Command.AzureClientSecret) ? String.Empty : $@" -azcs ""{Command.AzureClientSecret}""");
                String strAzUsernameArgument = (String.IsNullOrWhiteSpace(Command.AzureUsername) ? String.Empty : $@" -azusr ""{Command.AzureUsername}""");
                String strAzPasswordArgument = (String.IsNullOrWhiteSpace(Command.AzurePassword) ? String.Empty : $@" -azpwd ""{Command.AzurePassword}""");

                // The connection string is converted to standard form so that
                // SqlConnectionStringBuilder can read InitialCatalog.
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(ConnectionStringProvider.ConvertToStandardConnectionString(server.ConnectionString));

                // Built from the database name. For example, catalog Shop gives
                // <version>\Database\Shop.bak.
                String strBakFile = Path.Combine(strDatabaseFolder, $"{builder.InitialCatalog}.bak");
                
                String strBakArgument = backupFiles != null && backupFiles.Length > 0 ? String.Join(";", backupFiles) : strBakFile;
                // When the first target is an absolute non-file URI, such as a blob URL, the
                // argument Shop.bak.json is added in the version folder. This name matches the
                // *.bak.json pattern that DeleteBlobStorageContent scans when the version is
                // removed or overwritten.
                String strPlaceholderArgument = (backupFiles != null && backupFiles.Length>0 && Uri.TryCreate(backupFiles[0], UriKind.Absolute, out Uri uriBackup) && !uriBackup.IsFile) ? $@" ""{strBakFile}.json""" : string.Empty;

                Int32 iExitCode =
                    Program.RunMain(
                        $@"-bdb ""{strBakArgument}""{strPlaceholderArgument} -cs ""{server.ConnectionString}""{strAzTenantIdArgument}{strAzClientIdArgument}{strAzClientSecretArgument}{strAzUsernameArgument}{strAzPasswordArgument} -log ""{LogFiles[server]}"" -lfo -vb");

                if (iExitCode > 0)
                {
                    throw new Exception($@"Command exited with code '{iExitCode}'.");
                }

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Created backup for db server '{server.Name}'.");
            }
            catch (Exception ex)
            {
                String strException = $"Failed to create backup for db server '{server.Name}'. Reason: {ex.Message}";

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    strException);

                throw new Exception(strException, ex);
            }
        }

        /// <summary>
        /// Copies the environment's storage directory to the target through Program.RunMain with
        /// -bst. Failures are reported at Error level and rethrown wrapped.
        /// </summary>
        private void BackupStorage(JSONServer server, JSONEnvironment environment, DirectoryInfo dirStorageDirectoryTarget, DateTime dtFilterTo)
        {
            Command.Progress[ProgressType.Action].Increase();

            WriteOutput(
                OutputLevel.Info,
                Command.Progress[ProgressType.Action],
                $"Creating backup for storage...");

            try
            {
                // The date filter applies only when the command gives a start time.
                String strIncludeFromDateArgument =
                    !String.IsNullOrWhiteSpace(Command.InputFromDateTime)
                        ? $@" -fdt ""{Command.InputFromDateTime}"""
                        : String.Empty;

                // The upper bound is the start time of the version creation, in the sortable "s"
                // format (yyyy-MM-ddTHH:mm:ss). It is added only together with -fdt.
                String strDateFilterToDateTime =
                    !String.IsNullOrWhiteSpace(Command.InputFromDateTime)
                        ? $@" -tdt ""{dtFilterTo:s}"""
                        : String.Empty;

                String strDirListParameter = GetDirectoryListArgument(environment);

                // The target is the resolved full path of the DirectoryInfo, so a relative storage
                // path given on the command reaches the tool as an absolute one.
                Int32 iExitCode =
                    Program.RunMain(
                        $@"-bst ""{environment.StorageDirectory}"" ""{dirStorageDirectoryTarget.FullName}""{strIncludeFromDateArgument}{strDateFilterToDateTime}{strDirListParameter} -log ""{LogFiles[server]}"" -lfo -vb");

                if (iExitCode > 0)
                {
                    throw new Exception($"Command exited with code '{iExitCode}'.");
                }

                WriteOutput(
                    OutputLevel.Info,
                    Command.Progress[ProgressType.Action],
                    $"Created backup for storage.");
            }
            catch (Exception ex)
            {
                String strException = $"Failed to create backup for storage. Reason: {ex.Message}";

                WriteOutput(
                    OutputLevel.Error,
                    Command.Progress[ProgressType.Action],
                    strException);

                throw new Exception(strException, ex);
            }
        }
    }
}
