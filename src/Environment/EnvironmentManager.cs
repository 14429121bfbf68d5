/*
 * Coordinates deployments across the servers of one environment. It builds PowerShell scripts that
 * run GalmeZo.exe on each remote host and gathers what they report. Each public entry point loads
 * the environment through EnvironmentHelper, validates it, and then runs the per-server work as
 * started Tasks, one batch per server type or per server group, waiting for each batch before the
 * next. The update and preload paths must call PrepareLogFiles first, because the per-server
 * methods look up their log path in LogFiles by server and controller messages go to the
 * FileOutput created there. CheckEnvironment gathers a JSONServerState per server through
 * ValidateStep and prints the list. BackupServer works only on the local Command.WebDirectory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Threading.Tasks;
using GalmeZo.CommandLine.Base;
using GalmeZo.CommandLine.Operations;
using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.Deploy;
using GalmeZo.Environment.Common;
using GalmeZo.License;
using GalmeZo.Output;
using GalmeZo.Output.JSON;
using GalmeZo.Output.Logging;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository;
using GalmeZo.Repository.Common;
using Command = GalmeZo.Common.Command;

namespace GalmeZo.Environment
{
    /// <summary>
    /// Describes an environment manager which can deploy additional environments from a repository, prepare new environment and cleanup old environment or update a specified environment(s) to a new version.
    /// </summary>
    public class EnvironmentManager
    {
        #region Properties
        /// <summary>
        /// Maps each server to its log file path. PrepareLogFiles fills it, and it stays null
        /// before that. UpdateWebServer, UpdateDatabase and PreloadPackages read it with the
        /// indexer, so a server missing from the map makes them throw KeyNotFoundException. The
        /// finally block in UpdateEnvironment checks it for null before parsing the logs.
        /// </summary>
        public Dictionary<JSONServer, string> LogFiles { get; set; }

        /// <summary>
        /// Gets the given command of this environment manger.
        /// </summary>
        private Command Command { get; }

        /// <summary>
        /// Gets the given output of this environment manger.
        /// </summary>
        private IOutput Output { get; }

        /// <summary>
        /// Secondary sink that WriteOutput copies each message into when Output is not itself a
        /// FileOutput. It is set by the three-argument constructor, replaced by PrepareLogFiles
        /// with the controller log, or created lazily from Command.LogFile in the public
        /// TakeWebserverOnOrOffline.
        /// </summary>
        private FileOutput FileOutput { get; set; }

        /// <summary>
        /// Relative folder passed to the remote executable in two places. It is the indiv backup
        /// target (-bpid) when an update may need rollback, and the indiv source (-sid) when
        /// rolling back. A rollback therefore reads the folder that the preceding deploy was told
        /// to back up into.
        /// </summary>
        private string IndivBackupFolder => Path.Combine("App_Data", "Backup", "Indiv");

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new environment manager instance with the given command and output.
        /// </summary>
        /// <param name="command">Describes the command on which the new environment manager is based on.</param>
        /// <param name="output">Describes the output for the new environmnet manager</param>
        public EnvironmentManager(Command command, IOutput output)
        {
            // Both dependencies are required; every method reads Command for its switches and
            // Output for messages.
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (output == null) throw new ArgumentNullException(nameof(output));

            this.Command = command;
            this.Output = output;
        }

        /// <summary>
        /// Creates a new environment manager instance with the given command and outputs.
        /// </summary>
        /// <param name="command">Describes the command on which the new environment manager is based on.</param>
        /// <param name="output">Describes the output for the new environmnet manager</param>
        /// <param name="fileOutput">Describes the file output.</param>
        public EnvironmentManager(Command command, IOutput output, FileOutput fileOutput)
            : this(command, output)
        {
            // Only this overload guarantees FileOutput from the start; with the two-argument
            // constructor it stays null until PrepareLogFiles or TakeWebserverOnOrOffline sets it.
            if (fileOutput == null) throw new ArgumentNullException(nameof(fileOutput));

            this.FileOutput = fileOutput;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks an environment for new version.
        /// </summary>
        /// <param name="strInput">Defines the input of an environment which could be an file input, a JSON string or an URL.</param>
        /// <param name="strLicenceInput">Defines the licence input file for the new licence with for which the new packages will be checked.</param>
        public void CheckEnvironment(string strInput, string strLicenceInput)
        {
            var environment = EnvironmentHelper.GetEnvironment(strInput, this.Command);

            var licenceManager = new LicenceManager(this.Command, this.Output);
            // A blank or whitespace-only licence argument falls back to newlicence.json in the
            // working directory; for example "  " resolves to WorkingDirectory\newlicence.json.
            var licenceFile = string.IsNullOrWhiteSpace(strLicenceInput) ? Path.Combine(this.Command.WorkingDirectory, "newlicence.json") : strLicenceInput;
            var newLicence = licenceManager.GetLicence(licenceFile);
            // The check stops here, before validation or any remote connection, when the licence
            // file yields nothing.
            if (newLicence == null) throw new Exception("No new licence found.");

            EnvironmentHelper.Validate(environment);

            // The first server flagged Master that is not a database is used to reach every
            // database. When there is none, this is null, and each CheckDatabase task throws
            // ArgumentNullException, which surfaces from Task.WaitAll as an AggregateException.
            var masterWebServer = environment.Servers.FirstOrDefault(s => s.Master && s.ServerType != ServerType.Database);

            var states = new List<JSONServerState>();
            // In WhatIf mode no server is contacted; each server gets a bare state with just its
            // name and type.
            if (!this.Command.WhatIf)
            {
                // Dedicated web servers are checked first, in parallel. Their check includes the
                // prepare step that runs GalmeZo.exe -prepsrv on each of them, and the shared and
                // database batches start only after all of these tasks finish.
                var webServerTasks = environment.Servers.Where(s => s.ServerType != ServerType.Database && s.ServerType != ServerType.SharedApplication)
                    .Select(s => new Task<JSONServerState>(() => this.CheckWebServer(s, newLicence))).ToList();
                webServerTasks.ForEach(t => t.Start());
                // CheckWebServer turns failures into state messages rather than exceptions, so
                // this wait normally returns. A null server would still throw out of it.
                Task.WaitAll(webServerTasks.Cast<Task>().ToArray());
                // Results are appended in the order of the server list inside each batch, so the
                // printed list runs: web servers, then shared servers, then databases.
                webServerTasks.ForEach(t => states.Add(t.Result));

                // Shared application servers go through the same CheckWebServer, which skips the
                // path, rights and prepare steps for this type.
                var sharedWebServerTasks = environment.Servers.Where(s => s.ServerType == ServerType.SharedApplication)
                    .Select(s => new Task<JSONServerState>(() => this.CheckWebServer(s, newLicence))).ToList();
                sharedWebServerTasks.ForEach(t => t.Start());
                Task.WaitAll(sharedWebServerTasks.Cast<Task>().ToArray());
                sharedWebServerTasks.ForEach(t => states.Add(t.Result));

                // Database checks don't connect to the database host. They run GalmeZo.exe through
                // a session on the master web server and hand it the connection string.
                var dbServerTasks = environment.Servers.Where(s => s.ServerType == ServerType.Database)
                    .Select(s => new Task<JSONServerState>(() => this.CheckDatabase(masterWebServer, s, newLicence))).ToList();
                dbServerTasks.ForEach(t => t.Start());
                Task.WaitAll(dbServerTasks.Cast<Task>().ToArray());
                dbServerTasks.ForEach(t => states.Add(t.Result));
            }
            else
            {
                foreach (var server in environment.Servers)
                {
                    // Available keeps its default because nothing was checked.
                    states.Add(new JSONServerState { Name = server.Name, Type = server.Type });
                }
            }

            // The whole list is printed in one call after all batches, so partial results are
            // never printed on their own.
            this.Output.Print(states);
        }

        /// <summary>
        /// Prepares the environment and prepares the executable and cache for the specified version.
        /// </summary>
        public void PrepareEnvironment(string strInput)
        {
            var environment = EnvironmentHelper.GetEnvironment(strInput, this.Command);
            EnvironmentHelper.Validate(environment);

            // Only Application and PartnerWeb servers are prepared; shared application and
            // database servers are left out.
            var webServers = GetNonSharedWebservers(environment);
            var tasks = new List<Task>();
            foreach (var server in webServers)
            {
                // Each task captures its own loop server and prints progress lines because
                // bWithOutput is true.
                var task = new Task(() => this.PrepareWebServer(server, true));
                tasks.Add(task);
                task.Start();
            }
            // A failing server makes WaitAll throw an AggregateException, so the success line
            // below only appears when every server was prepared.
            Task.WaitAll(tasks.ToArray());

            this.WriteOutput("Successfully prepared web servers.");
        }

        /// <summary>
        /// Prepares the server and deploys the GalmeZo package in the tool history directory for the current execution.
        /// </summary>
        public void PrepareServer(string strToolDirectory)
        {
            // Blank input defaults to App_Data under the working directory.
            strToolDirectory = !string.IsNullOrWhiteSpace(strToolDirectory) ? strToolDirectory : Path.Combine(this.Command.WorkingDirectory, "App_Data");
            try
            {
                // A directory failure is rethrown with the path in the message and the original as
                // inner exception.
                if (!Directory.Exists(strToolDirectory))
                {
                    Directory.CreateDirectory(strToolDirectory);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to create directory '{strToolDirectory}'. Reason: {ex.Message}", ex);
            }

            // All package operations below use c, whose input working directory is the tool
            // directory rather than the command's own.
            var c = this.Command.Clone();
            c.InputWorkingDirectory = strToolDirectory;

            var installedPackages = new InstalledPackagesFile(c);
            // The installed executable package is matched by the id "GalmeZo.Exe", ignoring case.
            IPackage installedGalmeZo = installedPackages.GetPackages().FirstOrDefault(p => string.Equals(p.Id, "GalmeZo.Exe", StringComparison.OrdinalIgnoreCase));
            var source = ServerRepositoryFactory.GetPackageSource(c);
            // When the installed version of the executable is no longer offered by the package
            // source, the installed-packages file is removed before deploying. If nothing is
            // installed, the file is kept.
            if (installedGalmeZo != null && !source.GetPackageById(installedGalmeZo.Id, installedGalmeZo.Version).Any())
            {
                installedPackages.RemoveFile();
            }

            // The requested version is SelfVersion trimmed, so " 2.1 " becomes "2.1". When it is
            // blank, the literal "*" is sent.
            string strGalmeZoVersion = !string.IsNullOrWhiteSpace(c.SelfVersion) ? c.SelfVersion.Trim() : "*";
            // Builds an in-memory licence that lists only the executable package, with the
            // command's user name as customer id.
            var jsonLicence = new JSONLicence
            {
                CustomerId = this.Command.Username,
                Product = "GalmeZo.exe",
                Release = "Newest",
                Packages = new[]
                {
                    new JSONPackage { Configuration = "Release", Id = "GalmeZo.Exe", Version = strGalmeZoVersion }
                }
            };
            var strLicence = JSONSerialiser.GetSerializedJSONObject<JSONLicence>(jsonLicence, false);

            var packageManager = new PackageManager(c, this.Output);
            // Deploy gets the licence as a JSON string, not a file path.
            packageManager.Deploy(strLicence);

            this.WriteOutput($"Successfully prepared server.");
        }

        /// <summary>
        /// Updates an environment based on the given environment configuration.
        /// </summary>
        /// <param name="strInput">Defines the input of an environment which could be an file input, a JSON string or an URL.</param>
        /// <param name="strLicenceInput">Defines the licence input file for the new licence with for which the new packages will be added.</param>
        public void UpdateEnvironment(string strInput, string strLicenceInput)
        {
            var environment = EnvironmentHelper.GetEnvironment(strInput, this.Command);
            // The licence is read before validation, so a missing licence aborts even when the
            // environment is valid.
            var newLicence = this.GetNewLicence(strLicenceInput);

            EnvironmentHelper.Validate(environment);

            try
            {
                // Log files come first because every per-server update looks up LogFiles[server].
                // Servers go offline before StartUpdate, so a failure while going offline skips
                // the update entirely.
                this.PrepareLogFiles(environment);
                this.TakeWebserverOnOrOffline(environment, false);
                this.StartUpdate(environment, newLicence);
            }
            catch (Exception ex)
            {
                // Walks every prepared log after any failure so that servers the update never
                // reached also end with a final failed entry explaining why they were skipped.
                foreach (var server in this.LogFiles.Keys)
                {
                    // Only servers with a prepared log are marked; a KeepDatabase server has none.
                    var logger = new FileOutput(new Command { LogFile = this.LogFiles[server] });

                    // && binds tighter than ||, so a server counts as untouched when its log is
                    // missing, or when its parsed state is neither Failed nor Success. A log
                    // already ending in Success or Failed is left alone.
                    bool isUntouched = !File.Exists(logger.LogFile) || 
                        LogFile.Parse(logger.LogFile).ServerState != GalmeZo.Output.Logging.ServerState.Failed &&
                        LogFile.Parse(logger.LogFile).ServerState != GalmeZo.Output.Logging.ServerState.Success;

                    if (isUntouched)
                    {
                        ServerType type = server.ServerType;

                        // The operation recorded matches what the update would have run for the
                        // type: database migration, directory cleanup for shared servers, deploy
                        // for all others.
                        var operation = type == ServerType.Database
                            ? (CommandLineOperation)new MigrateDBOperation()
                            : (type == ServerType.SharedApplication
                            ? (CommandLineOperation)new CleanupDirectoriesOperation()
                            : (CommandLineOperation)new DeployOperation());

                        var command = new Command { Operation = operation };
                        
                        logger.Print(OutputLevel.Trace, "Queued for update.");
                        // The action progress is set to one step and advanced once, the same
                        // sequence the update methods use before PrintAfterFailedExecution.
                        command.Progress[ProgressType.Action].Initialize(1);
                        command.Progress[ProgressType.Action].Increase();

                        // Failures from Task.WaitAll arrive as AggregateException. Flatten unwraps
                        // nested aggregates, so the message is the leaf messages joined by spaces;
                        // for example, two failed servers give "msg1 msg2".
                        var aggregateException = ex as AggregateException;
                        var strException = aggregateException != null
                            ? string.Join(" ", aggregateException.Flatten().InnerExceptions.Select(e => e.Message))
                            : ex.Message;

                        logger.PrintAfterFailedExecution(command, $"Skip server because of error in earlier server update ({strException}).");
                    }
                }
                // The original exception propagates unchanged after the logs are completed.
                throw;
            }
            finally 
            {
                // Runs on success and failure alike. A log counts against going online only when
                // LogFile.Parse reports errors for it, and a null LogFiles counts as no errors.
                bool hasAPIlifecycleServerErrors = this.LogFiles != null && this.LogFiles.Any(l => LogFile.Parse(l.Value).HasErrors());
                // "GoAlwaysOnline" always brings servers back; "GoOnlineOnSuccess" does so only
                // when no log has errors; any other mode leaves them offline. An exception thrown
                // here replaces any exception already leaving the try or catch.
                if (this.Command.MaintenanceMode == "GoAlwaysOnline" || (this.Command.MaintenanceMode == "GoOnlineOnSuccess" && !hasAPIlifecycleServerErrors))
                {
                    this.TakeWebserverOnOrOffline(environment, true);
                }
            }
        }

        /// <summary>
        /// Preloads an environment based on the given environment configuration.
        /// </summary>
        /// <param name="strInput">Defines the input of an environment which could be an file input, a JSON string or an URL.</param>
        /// <param name="strLicenceInput">Defines the licence input file for the new licence with for which the new packages will be added.</param>
        public void PreloadEnvironment(string strInput, string strLicenceInput)
        {
            var environment = EnvironmentHelper.GetEnvironment(strInput, this.Command);
            var newLicence = this.GetNewLicence(strLicenceInput);

            EnvironmentHelper.Validate(environment);

            // The environment object is narrowed to Application and PartnerWeb servers before logs
            // are prepared, so log files exist only for those servers and later code sees the
            // reduced list.
            environment.Servers = this.GetNonSharedWebservers(environment);

            PrepareLogFiles(environment);
            // Unlike an update, preloading doesn't take servers offline or bring them back online.
            this.StartPreloadPackages(environment, newLicence);
        }

        /// <summary>
        /// Takes environment offline.
        /// </summary>
        /// <param name="environment">Defines the environment.</param>
        /// <param name="bTakeOnline"><code>true</code> if the environment need to be takten online; or <code>false</code> if it needs to be taken offline.</param>
        public void TakeWebserverOnOrOffline(JSONEnvironment environment, bool bTakeOnline)
        {
            // This list includes shared application servers, which the per-server overload either
            // skips or restarts.
            var webServers = this.GetWebservers(environment);

            // When no usable FileOutput exists, one is created from Command.LogFile. If that is
            // blank too, FileOutput stays as it was and per-server executors run without file
            // logging.
            if (FileOutput == null || string.IsNullOrWhiteSpace(FileOutput.LogFile))
            {
                if (!string.IsNullOrWhiteSpace(this.Command.LogFile))
                {
                    FileOutput = new FileOutput(this.Command);
                }
            }

            var tasks = new List<Task>();
            foreach (var webserver in webServers)
            {
                // Each server runs in its own task through the private overload, and each task
                // captures its own loop server.
                var task = new Task(() => TakeWebserverOnOrOffline(environment, webserver, bTakeOnline));
                tasks.Add(task);
                task.Start();
            }

            try
            {
                // All servers are awaited before any error is reported, so one failure doesn't
                // stop the others from switching.
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException ex)
            {
                var strException = string.Join(" ", ex.Flatten().InnerExceptions.Select(e => e.Message));
                // The aggregate is replaced by one Exception whose text joins the leaf messages,
                // e.g. "Taking environment 'Prod' offline failed. Reason: m1 m2". Only the
                // messages are carried over, not the inner exceptions.
                throw new Exception($"Taking environment '{environment.Name}' {(bTakeOnline ? "online" : "offline")} failed. Reason: {strException}"); 
            }
        }

        /// <summary>
        /// Backups a server based on the configured web directory.
        /// </summary>
        /// <param name="strDestination">Describes the destination for the backup</param>
        /// <param name="strValues">Describes the indiv environment keys and values to cleanup in a file given by folder and key e.g.: Comm/TelnoTix:V1_API_URL;In/TelnoTix:V1_API_URL.</param>
        public void BackupServer(string strDestination, string strValues)
        {
            // A destination is mandatory; it is created if missing, together with its Web
            // subfolder.
            if (string.IsNullOrWhiteSpace(strDestination))
            {
                throw new Exception("No destination directory defined.");
            }

            if (!Directory.Exists(strDestination))
            {
                Directory.CreateDirectory(strDestination);
            }

            // The backup layout is Web\licence.json plus Web\Indiv\Indiv.zip under the
            // destination.
            var strWebBackupDirectory = Path.Combine(strDestination, "Web");
            // The action progress advances twice in this method: once before the licence copy and
            // once before the indiv part.
            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Creating directory '{strWebBackupDirectory}'.");
            if (!Directory.Exists(strWebBackupDirectory))
            {
                Directory.CreateDirectory(strWebBackupDirectory);
            }

            // The licence comes from the command's web directory; when missing, it only raises a
            // warning and the backup continues.
            var licenceFile = new FileInfo(Path.Combine(this.Command.WebDirectory, "licence.json"));
            if (licenceFile.Exists)
            {
                string strDestinationLicenecPath = Path.Combine(strWebBackupDirectory, "licence.json");
                // Any earlier backup copy of the licence is deleted before copying.
                if (File.Exists(strDestinationLicenecPath))
                {
                    File.Delete(strDestinationLicenecPath);
                }

                licenceFile.CopyTo(strDestinationLicenecPath, true);
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"Successfully copied licencefile '{strDestinationLicenecPath}'.");
            }
            else
            {
                this.Output.Print(OutputLevel.Warning, this.Command.Progress[ProgressType.Action], $"Licence file '{licenceFile.FullName}' not found.");
            }

            this.Command.Progress[ProgressType.Action].Increase();
            // The indiv directory is backed up only when IncludeIndivDirectory is set; otherwise
            // only the licence is saved.
            if (this.Command.IncludeIndivDirectory)
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Copying indiv directory...");
                var indivDirInfo = new DirectoryInfo(Path.Combine(this.Command.WebDirectory, "Indiv"));
                if (indivDirInfo.Exists)
                {
                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Creating indiv directory in web directory...");
                    var strDestIndivDirectory = Path.Combine(strWebBackupDirectory, "Indiv");
                    if (!Directory.Exists(strDestIndivDirectory))
                    {
                        Directory.CreateDirectory(strDestIndivDirectory);
                    }

                    var strDestinationPath = Path.Combine(strDestIndivDirectory, "Indiv.zip");
                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Creating file '{strDestinationPath}' from indiv directory '{indivDirInfo}'...");
                    // GetTempFileName creates an empty file. It is deleted because
                    // ZipFile.CreateFromDirectory refuses to write to an existing file.
                    var tempFileName = Path.GetTempFileName();
                    try
                    {
                        if (File.Exists(tempFileName))
                        {
                            File.Delete(tempFileName);
                        }

                        // The zip is built and edited in the temp location first, so the
                        // destination Indiv.zip is replaced only after the indiv.config handling
                        // succeeded.
                        ZipFile.CreateFromDirectory(indivDirInfo.FullName, tempFileName);

                        // With IncludeIndivConfig, indiv.config stays in the zip but the listed
                        // entries are cleaned from it; without it, indiv.config is removed from
                        // the zip altogether.
                        if (this.Command.IncludeIndivConfig)
                        {
                            try
                            {
                                // Empty values leave indiv.config in the zip unchanged.
                                if (!string.IsNullOrWhiteSpace(strValues))
                                {
                                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Cleanup indiv.config file from entries '{strValues}'...");
                                    // The parsed pairs are applied to the temporary zip, not to
                                    // the live web directory.
                                    var entries = IndivConfig.ParseKeyValuePairs(strValues);
                                    IndivConfig.CleanupInZipFile(tempFileName, entries);
                                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Indiv.config file cleaned up.");
                                }
                                else
                                {
                                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"No values provided to clean up indiv.config file in environment version.");
                                }
                            }
                            catch (Exception ex)
                            {
                                this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], $"Failed to cleanup indiv.config file from entries '{strValues}'. Reason: {ex.Message}");
                                // Each failure is logged and rethrown; the finally below still
                                // deletes the temp file.
                                throw;
                            }
                        }
                        else
                        {
                            try
                            {
                                this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Ensure indiv.config file is not part of the zip file.");
                                IndivConfig.RemoveFromZipFile(tempFileName);
                            }
                            catch (Exception ex)
                            {
                                this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], $"Failed to remove indiv.config file. Reason: {ex.Message}");
                                throw;
                            }
                        }

                        try
                        {
                            this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Copying temporary zip file '{tempFileName}' to '{strDestinationPath}'.");
                            // An existing backup zip is deleted and then overwritten from the temp
                            // file.
                            if (File.Exists(strDestinationPath))
                            {
                                File.Delete(strDestinationPath);
                            }
                            File.Copy(tempFileName, strDestinationPath, true);
                        }
                        catch (Exception ex)
                        {
                            this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], $"Failed to copy temporary zip file '{tempFileName}' to '{strDestinationPath}'. Reason: {ex.Message}");
                            throw;
                        }
                    }
                    finally
                    {
                        // The temp file is removed on every path. A failed delete is only a
                        // warning, so it never hides the exception that may already be
                        // propagating.
                        if (File.Exists(tempFileName))
                        {
                            try
                            {
                                this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Try to remove temporary zip file '{tempFileName}'.");
                                File.Delete(tempFileName);
                                this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], $"Temporary zip file '{tempFileName}' removed.");
                            }
                            catch (Exception ex)
                            {
                                this.Output.Print(OutputLevel.Warning, this.Command.Progress[ProgressType.Action], $"Failed to delete temporary zip file '{tempFileName}'. Reason: {ex.Message}");
                            }
                        }
                    }
                    // The success line is reached only when no step above threw.
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], $"Successfully created file '{strDestinationPath}' from indiv directory '{indivDirInfo}'.");
                }
                else
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No indiv directory found.");
                }
            }
            else
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Ignoring indiv directory.");
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Same resolution as in CheckEnvironment: a blank input falls back to newlicence.json in
        /// the working directory, and a null licence throws.
        /// </summary>
        private ILicence GetNewLicence(string strLicenceInput)
        {
            var licenceManager = new LicenceManager(this.Command, this.Output);
            var licenceFile = string.IsNullOrWhiteSpace(strLicenceInput) ? Path.Combine(this.Command.WorkingDirectory, "newlicence.json") : strLicenceInput;
            var newLicence = licenceManager.GetLicence(licenceFile);
            if (newLicence == null) throw new Exception("No new licence found.");

            return newLicence;
        }

        /// <summary>
        /// Runs ordered checks against one server, each through ValidateStep, and returns at the
        /// first failed step with Available false and Message set. It uses two separate PowerShell
        /// sessions with the prepare step between them. Available becomes true only after the
        /// dependency list has been parsed.
        /// </summary>
        private JSONServerState CheckWebServer(JSONServer server, ILicence newLicence)
        {
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }

            var state = new JSONServerState { Name = server.Name, Type = server.Type, Available = false };

            // Starts null so the finally block's ?.Dispose works even when creating the session
            // fails.
            Runspace runspace = null;
            try
            {
                // Creating the session is itself a step, so a creation failure is recorded in
                // ValidationSteps rather than escaping.
                if (!ValidateStep("Create powershell connection", state, () => runspace = PowerShellExecutor.GetRunspace(server),
                        ex => $"Failed to create powershell connection to server '{server.Hostname}'. Please check the user permissions. Reason: {ex.Message}"))
                    return state;

                if (!ValidateStep("Open powershell connection", state, () => runspace.Open(),
                        ex => $"Server '{server.Hostname}' not accessible with powershell. Reason: {ex.Message}"))
                    return state;

                var executor = new PowerShellExecutor();

                // Shared application servers skip the path and write-rights checks; only their
                // cleanup directories are tested.
                if (server.ServerType != ServerType.SharedApplication)
                {
                    // A missing directory is reported with Write-Error. ValidateStep marks the
                    // step failed only if ExecuteScriptSync throws for that error.
                    var strCheckPathCommand = $"if(![System.IO.Directory]::Exists({QuoteArgument(server.Path)})){{ Write-Error \"Directory '{EscapeInDoubleQuotes(server.Path)}' doesn't exist on host '{EscapeInDoubleQuotes(server.Hostname)}'.\"}}";
                    if (!ValidateStep("Check server path", state, () => executor.ExecuteScriptSync(runspace, strCheckPathCommand),
                            ex => ex.Message))
                        return state;
                    
                    var strTestFileName = Path.Combine(server.Path, "test.txt");
                    // Write rights are proven by creating and deleting test.txt in the web path;
                    // the timestamp is just file content. The path is built with the local
                    // Path.Combine.
                    var strCheckRightsCommand = $"echo \"Test: {DateTime.Now}\" > {QuoteArgument(strTestFileName)}; rm {QuoteArgument(strTestFileName)}";
                    if (!ValidateStep("Check rights in " + server.Path, state, () => executor.ExecuteScriptSync(runspace, strCheckRightsCommand),
                            ex => $"User hasn't enough rights on the server '{server.Hostname}' in the directory '{server.Path}'. Details: {AggregateExceptionMessages(ex)}"))
                        return state;
                }

                // Every directory listed in DirectoriesToCleanUp gets the same create-and-delete
                // test, for shared and dedicated servers alike.
                var strDirectories = Command.ConvertToList(server.DirectoriesToCleanUp);
                foreach (var strDir in strDirectories)
                {
                    var strTestFileName = Path.Combine(strDir, "test.txt");
                    var strCheckCleanupDirRightsCommand = $"echo \"Test: {DateTime.Now}\" > {QuoteArgument(strTestFileName)}; rm {QuoteArgument(strTestFileName)}";
                    if (!ValidateStep("Check rights in " + strDir, state, () => executor.ExecuteScriptSync(runspace, strCheckCleanupDirRightsCommand),
                            ex => $"User hasn't enough rights on the server '{server.Hostname}' in the directory '{strDir}'. Details: {AggregateExceptionMessages(ex)}"))
                        return state;
                }
            }
            catch (Exception ex)
            {
                state.Message = $"Failed to check server '{server.Hostname}'. Reason: {ex.Message}";
                return state;
            }
            finally
            {
                // The first session is disposed before preparing, because PrepareWebServer opens
                // its own session.
                runspace?.Dispose();
            }

            if (server.ServerType != ServerType.SharedApplication)
            {
                // PrepareWebServer folds any inner message into its own exception text. The
                // inner-message branch here applies only to exceptions it rethrows unchanged.
                if (!ValidateStep("Prepare webserver", state, () => this.PrepareWebServer(server, false),
                    ex => $"Preparing server '{server.Hostname}' failed. Reason: {(ex.InnerException != null ? ex.InnerException.Message : ex.Message)}"))
                    return state;
            }

            #region Get Dependency Infos

            // A fresh session is created for the dependency queries because the first one was
            // disposed.
            runspace = null;
            try
            {
                if (!ValidateStep("Create powershell connection", state, () => runspace = PowerShellExecutor.GetRunspace(server),
                        ex => $"Failed to create powershell connection to server '{server.Hostname}'. Please check the user permissions. Reason: {ex.Message}"))
                    return state;

                if (!ValidateStep("Open powershell connection", state, () => runspace.Open(),
                        ex => $"Server '{server.Hostname}' not accessible with powershell. Reason: {ex.Message}"))
                    return state;

                var executor = new PowerShellExecutor();

                // The executable comes from ToolPath when set, otherwise from App_Data\bin under
                // the web path.
                var strGalmeZoExePath = GetGalmeZoExePath(server);
                // Each optional argument carries its own leading space or is empty, so
                // concatenation needs no separators. For example, Repository r gives " -s 'r'" and
                // an unset repository adds nothing.
                var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
                var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
                var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
                var strIgnorePackages = this.Command.IgnorePackages.Count > 0 ? $" -ipkg {QuoteArgument(string.Join(";", this.Command.IgnorePackages))}" : string.Empty;

                // Non-empty only for shared application servers with a user name and a UNC
                // executable directory. The access script is prepended to the call.
                string strCommand = EnsureRemoteAccessToExecutable(server, strGalmeZoExePath, executor);
                
                // The $LASTEXITCODE test turns a non-zero exit code of the native executable into
                // a PowerShell error, which is what ExecuteScriptSync can fail on.
                var strCheckRepositoryCommand = $"{strCommand}& {QuoteArgument(strGalmeZoExePath)} -l{strPackageSource}{strUsername}{strPassword}; if($LASTEXITCODE -ne 0) {{ Write-Error \"Checking repository '{EscapeInDoubleQuotes(this.Command.Repository)}' access on host '{EscapeInDoubleQuotes(server.Hostname)}' failed.\"}}";

                if (!ValidateStep("Check repository access", state, () => executor.ExecuteScriptSync(runspace, strCheckRepositoryCommand),
                        ex => $"Repository on server '{server.Hostname}' not reachable. Details: {AggregateExceptionMessages(ex)}"))
                {
                    return state;
                }

                var licence = LicenceManager.LicenceToString(newLicence);
                // The licence JSON goes through two escaping layers. First its double quotes get
                // backslashes for native argument parsing, then its single quotes are doubled for
                // the single-quoted PowerShell string, which is wrapped as '\"...\"'. For example,
                // {"a":"b'c"} becomes '\"{\"a\":\"b''c\"}\"'.
                var strScript = "& " + QuoteArgument(strGalmeZoExePath) + " -gd '\\\"" + EscapeSingleQuoted(licence.Replace("\"", "\\\"")) + "\\\"'" + " -w " + QuoteArgument(server.Path) + " -j" + strPackageSource + strUsername + strPassword + strIgnorePackages + "; if($LASTEXITCODE -ne 0) { Write-Error \"Checking web '" + EscapeInDoubleQuotes(server.Path) + "' on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";

                // The executable's output may contain lines other than the JSON. The first
                // non-blank line that parses as a dependency array wins, and the step fails if no
                // line does.
                JSONDependencyInfo[] depInfos = null;
                if (!ValidateStep("Collect dependency information", state, () =>
                {
                    var results = executor.ExecuteScriptSync(runspace, strScript);
                    if (results == null)
                    {
                        throw new Exception("Getting information about web failed.");
                    }

                    foreach (string strResult in results)
                    {
                        if (string.IsNullOrWhiteSpace(strResult))
                        {
                            continue;
                        }

                        try
                        {
                            // Lines that fail to parse throw from GetDependencyInfos and are
                            // swallowed below, so scanning moves on to the next line.
                            depInfos = GetDependencyInfos(strResult);
                            if (depInfos != null)
                            {
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (depInfos == null)
                    {
                        throw new Exception("Information about web not found.");
                    }
                },
                    ex => $"Collecting dependency information failed. Details: {AggregateExceptionMessages(ex)}"))
                    return state;

                state.Dependencies = depInfos;
                // The server is up to date when every dependency action is blank or "None" in any
                // case. An empty array also counts as up to date.
                state.UpToDate = depInfos.All(d => string.IsNullOrWhiteSpace(d.Action) || d.Action.Equals("None", StringComparison.OrdinalIgnoreCase));
                // This is the only place Available is set to true for a web server.
                state.Available = true;
            }
            catch (Exception ex)
            {
                // Unlike the first catch, this one doesn't return early, but the result is the
                // same state with the message set.
                state.Message = $"Failed to check server '{server.Hostname}'. Reason: {ex.Message}";
            }
            finally
            {
                runspace?.Dispose();
            }

            #endregion //Get Dependency Infos

            return state;
        }

        /// <summary>
        /// Checks one database by running GalmeZo.exe in a session on the master web server. It
        /// passes the new licence and the connection string, then parses the single JSON line that
        /// comes back.
        /// </summary>
        private JSONServerState CheckDatabase(JSONServer masterServer, JSONServer dbServer, ILicence newLicence)
        {
            if (masterServer == null)
            {
                throw new ArgumentNullException(nameof(masterServer));
            }
            if (dbServer == null)
            {
                throw new ArgumentNullException(nameof(dbServer));
            }

            var state = new JSONServerState { Name = dbServer.Name, Type = dbServer.Type };

            try
            {
                var strGalmeZoExePath = GetGalmeZoExePath(masterServer);
                // Optional arguments follow the same empty-or-leading-space pattern as the web
                // check, plus -ldbn when the database has a log database name.
                var strIgnorePackages = this.Command.IgnorePackages.Count > 0 ? $" -ipkg {QuoteArgument(string.Join(";", this.Command.IgnorePackages))}" : string.Empty;
                var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
                var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
                var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
                var strDBLogName = !string.IsNullOrWhiteSpace(dbServer.LogDBName) ? $" -ldbn {QuoteArgument(dbServer.LogDBName)}" : string.Empty;

                var licence = LicenceManager.LicenceToString(newLicence);

                // we use masterServer, to get environment information from database server!
                using (var runspace = PowerShellExecutor.GetRunspace(masterServer))
                {
                    // The session is created outside any step, so a failure to create it goes to
                    // the outer catch instead of ValidationSteps; only opening it is a recorded
                    // step.
                    if (!ValidateStep("Open powershell connection", state, () => runspace.Open(),
                            ex => $"Master server '{masterServer.Hostname}' to check the database server '{dbServer.Name}' isn't accessible with powershell. Reason: {ex.Message}"))
                    {
                        return state;
                    }

                    var executor = new PowerShellExecutor();

                    // The timeout is changed only in this local copy; UpdateDatabase later passes
                    // the unmodified connection string.
                    string strConnectionString = dbServer.ConnectionString;
                    var csp = new ConnectionStringProvider(strConnectionString);
                    // Without a parsed timeout, any timeout text is removed and two seconds is
                    // appended. For example, "Server=s;Database=d" becomes
                    // "Server=s;Database=d;Connection Timeout=2", so an unreachable database fails
                    // fast.
                    if (!csp.ConnectionTimeout.HasValue)
                    {
                        strConnectionString = ConnectionStringProvider.RemoveConnectionTimeout(strConnectionString);
                        strConnectionString = strConnectionString + ";Connection Timeout=2";
                    }

                    string strCommand = EnsureRemoteAccessToExecutable(masterServer, strGalmeZoExePath, executor);
                    string strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -gdbd '\\\"" + EscapeSingleQuoted(licence.Replace("\"", "\\\"")) + $"\\\"' -w {QuoteArgument(masterServer.Path)} -cs {QuoteArgument(strConnectionString)} -j{strDBLogName}{strPackageSource}{strUsername}{strPassword}{strIgnorePackages}; if($LASTEXITCODE -ne 0) {{ Write-Error \"Getting database dependencies for database '{EscapeInDoubleQuotes(dbServer.Name)}' ({EscapeInDoubleQuotes(ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString))}) on master server '{EscapeInDoubleQuotes(masterServer.Name)}' failed.\"}}";

                    JSONDBDependencies dependencies = null;
                    if (!ValidateStep("Collect database dependency info", state, () =>
                        {
                            var results = executor.ExecuteScriptSync(runspace, strScript);
                            // Exactly one output line is required; no output or several lines fail
                            // the step.
                            if (results == null || results.Count != 1)
                            {
                                throw new Exception("Getting informations about the database failed.");
                            }

                            dependencies = GetDBDependencies(results.First());
                        },
                    ex => $"Collecting dependency information failed. Details: {AggregateExceptionMessages(ex)}"))
                    {
                        return state;
                    }

                    state.DBDependencies = dependencies;
                    // Up to date when the package list is null, or when every action is blank or
                    // equals the name of MigrationAction.None, compared case-insensitively with
                    // the invariant culture.
                    state.UpToDate = dependencies.Packages == null || dependencies.Packages.All(d => string.IsNullOrWhiteSpace(d.Action) || d.Action.Equals(Enum.GetName(typeof(MigrationAction), MigrationAction.None), StringComparison.InvariantCultureIgnoreCase));
                    state.Available = true;
                }
            }
            catch (Exception ex)
            {
                // The message names both the master and the database, since the failure may come
                // from either side.
                state.Message = $"Master server '{masterServer.Hostname}' failed to check the database server '{dbServer.Name}'. Reason: {ex.Message}";
                return state;
            }

            return state;
        }

        /// <summary>
        /// Returns the outer message, plus the inner message in parentheses when there is one. If
        /// the inner message parses as a JSON array of JSONMessage, the Message values are joined
        /// with ", " instead, e.g. "Failed (x, y)". Only one level of inner exception is read.
        /// </summary>
        internal static string AggregateExceptionMessages(Exception exception)
        {
            string strMessage = exception.Message;
            if (exception.InnerException != null)
            {
                var strObjects = GetJSONObjects<JSONMessage>(exception.InnerException.Message);
                strMessage += $" ({(strObjects == null ? exception.InnerException.Message : string.Join(", ", strObjects.Select(m => m.Message)))})";
            }
            return strMessage;
        }

        /// <summary>
        /// Runs one check, times it, and always appends a JSONServerValidationStep to the state
        /// from the finally block, so successful steps are recorded too. On failure, state.Message
        /// is overwritten with the latest error and the method returns false, which callers use to
        /// stop further checks.
        /// </summary>
        private static bool ValidateStep(string strDescriptionOfCheck, JSONServerState state, Action step, Func<Exception, string> buildMessageFromException)
        {
            var sw = Stopwatch.StartNew();
            var log = new JSONServerValidationStep { Description = strDescriptionOfCheck };

            try
            {
                step();
                return true;
            }
            
            catch (Exception ex)
            {
                var errorDescription = buildMessageFromException(ex);
                // A builder returning null or empty falls back to the raw exception message.
                if (string.IsNullOrEmpty(errorDescription))
                {
                    errorDescription = ex.Message;
                }
                state.Message = errorDescription;
                log.ErrorMessage = errorDescription;
                return false;
            }
            finally
            {
                sw.Stop();
                log.ElapsedMilliseconds = sw.ElapsedMilliseconds;
                // Append builds a new array on every call, so steps keep their execution order.
                state.ValidationSteps = state.ValidationSteps == null ? new[] { log } : state.ValidationSteps.Append(log).ToArray();
            }
        }

        /// <summary>
        /// Turns doubled escapes back into single ones before parsing: first \\" becomes \", then
        /// \\ becomes \. For example, the text \\"a\\" becomes \"a\". Blank input or any parse
        /// error returns null, which callers treat as not JSON.
        /// </summary>
        private static T[] GetJSONObjects<T>(string strContent)
        {
            if (string.IsNullOrWhiteSpace(strContent))
                return null;

            try
            {
                var strSerialized = strContent.Replace(@"\\""", @"\""");
                strSerialized = strSerialized.Replace(@"\\", @"\");
                return (T[])new DataContractJsonSerializer(typeof(T[])).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(strSerialized)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps parse failures with the raw input, so the caller can show what the executable
        /// printed.
        /// </summary>
        private static JSONDependencyInfo[] GetDependencyInfos(string strJSONContent)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONDependencyInfo[]));
                    return (JSONDependencyInfo[])serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Parsing dependencies content failed. Reason: {ex.Message}, JSON-Input: {strJSONContent}", ex);
            }
        }

        /// <summary>
        /// Same wrapping as GetDependencyInfos, for a single JSONDBDependencies object.
        /// </summary>
        private static JSONDBDependencies GetDBDependencies(string strJSONContent)
        {
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONDBDependencies));
                    return (JSONDBDependencies)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Parsing database dependencies content failed. Reason: {ex.Message}, JSON-Input: {strJSONContent}", ex);
            }
        }

        /// <summary>
        /// Switches one server. Null servers are skipped. Shared application servers are never
        /// brought online. When taken offline, a shared server only gets an application-pool
        /// restart, and only if RestartAppPool is set. Other servers get -twon or -twoff.
        /// </summary>
        private void TakeWebserverOnOrOffline(JSONEnvironment environment, JSONServer server, bool bTakeOnline)
        {
            if (server == null)
            {
                return;
            }

            if (server.ServerType == ServerType.SharedApplication & bTakeOnline == true)
            {
                return;
            }

            if (server.ServerType == ServerType.SharedApplication && bTakeOnline == false && !this.Command.RestartAppPool)
            {
                return;
            }

            var strGalmeZoExePath = GetGalmeZoExePath(server);
            var strWhatIf = this.Command.WhatIf ? " -wf" : string.Empty;
            var strCmdLinePart = bTakeOnline ? "twon" : "twoff";
            var strRestartAppPool = this.Command.RestartAppPool ? " -rap" : string.Empty;
            var strOnlineOffline = bTakeOnline ? "online" : "offline";
            // Only the offline call gets the environment operation, and the task id when one is
            // set, as positional arguments wrapped in literal double quotes inside single quotes.
            // For example, Update and 7 give ' '"Update"' '"7"''.
            var strEnvironmentOperation = bTakeOnline ? string.Empty : " " + QuoteArgument($"\"{environment.Operation}\"") + (string.IsNullOrWhiteSpace(environment.TaskId) ? string.Empty : " " + QuoteArgument($"\"{environment.TaskId}\""));
            
            // Maintenance messages are filtered by server type and sent only when going offline.
            // Each value is first escaped for native parsing, then for PowerShell double quotes:
            // a"b becomes a\"b and then a\`"b.
            var maintenanceMessages = MaintenanceMessage.GetMaintenanceMessagesByServerType(server.Type, this.Command.MaintenanceMessages);
            var strMaintenanceMessage = bTakeOnline == true || maintenanceMessages.Count == 0 ? string.Empty : " -mmsg " + MaintenanceMessage.MaintenanceMessagesToOptionString(maintenanceMessages.ToDictionary(m => m.Key, m => EscapeInDoubleQuotes(EscapeNativeQuotes(m.Value))));

            using (var runspace = PowerShellExecutor.GetRunspace(server))
            {
                runspace.Open();
                // When file logging exists, each server gets its own FileOutput on the same log
                // path with the prefix "Server name: ", so lines from parallel servers can be told
                // apart.
                var executor = FileOutput == null ? new PowerShellExecutor() : new PowerShellExecutor(new FileOutput(new Command { LogFile = FileOutput?.LogFile }) { LogPrefix = $"Server {server.Name}: " });

                #region Take Webserver Online or Offline

                try
                {
                    var strCommand = EnsureRemoteAccessToExecutable(server, strGalmeZoExePath, executor);
                    if (server.ServerType == ServerType.SharedApplication)
                    {
                        this.WriteOutput(OutputLevel.Info, $"Restart application pool of web '{server.Path}' on host '{server.Hostname}'...");
                        var strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -rstapp -w " + QuoteArgument(server.Path) + " -vb" + strRestartAppPool + strWhatIf + "; if($LASTEXITCODE -ne 0) { Write-Error \"Restart application pool of web '" + EscapeInDoubleQuotes(server.Path) + "' on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";

                        // The traced script masks the server password in raw and
                        // single-quote-escaped forms.
                        this.WriteOutput(OutputLevel.Trace, $"Prepared script to execute: {HideSecrets(strScript, server.Password)}");
                        executor.ExecuteScript(runspace, strScript);

                        this.WriteOutput(OutputLevel.Info, $"Successfully restarted application pool of web '{server.Path}' of server '{server.Hostname}'.");
                    }
                    else
                    {
                        this.WriteOutput(OutputLevel.Info, $"Taking web '{server.Path}' {strOnlineOffline} on host '{server.Hostname}'...");
                        var strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + $" -{strCmdLinePart}" + strEnvironmentOperation + " -w " + QuoteArgument(server.Path) + " -vb" + strRestartAppPool + strWhatIf + strMaintenanceMessage + "; if($LASTEXITCODE -ne 0) { Write-Error \"Taking web '" + EscapeInDoubleQuotes(server.Path) + "' " + strOnlineOffline + " on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";

                        this.WriteOutput(OutputLevel.Trace, $"Prepared script to execute: {HideSecrets(strScript, server.Password)}");
                        executor.ExecuteScript(runspace, strScript);

                        this.WriteOutput(OutputLevel.Info, $"Successfully took web '{server.Path}' of server '{server.Hostname}' {strOnlineOffline}.");
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown so that the public overload's WaitAll
                    // collects it.
                    this.WriteOutput(OutputLevel.Error, ex.Message);
                    throw;
                }
                #endregion //Take Webserver Online or Offline
            }
        }

        /// <summary>
        /// Runs GalmeZo.exe -prepsrv from bin under the web path, not from the path that
        /// GetGalmeZoExePath returns. The optional ToolPath is passed as a positional argument
        /// right after -prepsrv.
        /// </summary>
        private void PrepareWebServer(JSONServer server, bool bWithOutput)
        {
            if (server == null)
            {
                return;
            }

            var strGalmeZoPath = Path.Combine(server.Path, "bin", "GalmeZo.exe");
            var strWhatIf = this.Command.WhatIf ? " -wf" : string.Empty;
            var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
            var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
            var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
            var strCachePath = !string.IsNullOrWhiteSpace(server.CachePath) ? $" -pcp {QuoteArgument(server.CachePath)}" : string.Empty;
            var strToolPath = !string.IsNullOrWhiteSpace(server.ToolPath) ? $" {QuoteArgument(server.ToolPath)}" : string.Empty;
            // -e carries the requested executable version only when SelfVersion is set.
            var selfVersion = !string.IsNullOrWhiteSpace(this.Command.SelfVersion) ? $" -e {QuoteArgument(this.Command.SelfVersion)}" : string.Empty;

            using (var runspace = PowerShellExecutor.GetRunspace(server))
            {
                runspace.Open();
                var executor = new PowerShellExecutor();
                try
                {
                    if (bWithOutput)
                    {
                        this.WriteOutput(OutputLevel.Info, $"Preparing web '{server.Path}' on server '{server.Hostname}'...");
                    }
                    var strScript = $"& {QuoteArgument(strGalmeZoPath)} -prepsrv{strToolPath} -w {QuoteArgument(server.Path)}{strPackageSource}{strUsername}{strPassword}{strCachePath}{selfVersion}{strWhatIf}; if($LASTEXITCODE -ne 0) {{ Write-Error \"Preparing web '{EscapeInDoubleQuotes(server.Path)}' on host '{EscapeInDoubleQuotes(server.Hostname)}' failed.\"}}";
                    
                    executor.ExecuteScript(runspace, strScript);

                    if (bWithOutput)
                    {
                        this.WriteOutput(OutputLevel.Info, $"Successfully prepared web '{server.Path}' on server '{server.Hostname}'.");
                    }
                }
                catch (Exception ex)
                {
                    // When there is an inner exception, its message is appended on a new line and
                    // a fresh Exception replaces the original, dropping the original type and
                    // inner exception. Without one, the original is rethrown unchanged.
                    if (ex.InnerException != null)
                    {
                        string description = ex.Message;
                        description = string.Join("\r\n", description, ex.InnerException.Message);
                        throw new Exception(description);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the environment group by group in SortNr order, with the servers of each group
        /// in parallel. Whenever a group contains a master web server, that server's task also
        /// migrates every database group. On a master failure, rollback redeploys the old licence
        /// to the group being processed; earlier groups are left as they are.
        /// </summary>
        private void StartUpdate(JSONEnvironment environment, ILicence newLicence)
        {
            if (environment == null)
            {
                return;
            }

            if (newLicence == null)
            {
                return;
            }

            // Rollback needs a single transaction type and either exactly one database, or several
            // databases with one flagged master.
            bool bCanRollback = this.IsEnvironmentRollbackCapable(environment);
            var strRollbackMessage = "Rollback of web servers is not supported:";
            if (bCanRollback == false)
            {
                // The reason text is only for the warning. With a non-single transaction type and
                // exactly one database, no reason is appended.
                if (environment.Servers.Count(s => s.ServerType == ServerType.Database) == 0)
                {
                    strRollbackMessage += " No database server found.";
                }

                if (environment.Servers.Count(s => s.ServerType == ServerType.Database) > 1)
                {
                    if (environment.Servers.Any(s => s.ServerType == ServerType.Database && s.Master) == false)
                    {
                        strRollbackMessage += " No master database server found.";
                    }
                }
            }

            // get the current packages
            var licenceManager = new LicenceManager(this.Command, this.Output);
            // The licence currently in use is read first; if there is none, one is built from the
            // installed packages. Rollback redeploys this licence.
            ILicence oldLicence = licenceManager.GetLicence();

            // if no licence file exists for the current usage, then try to automatically create one from installed environment
            if (oldLicence == null)
            {
                oldLicence = licenceManager.CreateLicenceFromInstalledPackages();

            }

            // Rollback is also dropped when no current package set is known, with that reason
            // added to the warning. A disabled rollback otherwise only logs the accumulated
            // message.
            if (bCanRollback && (oldLicence == null || !oldLicence.Packages.Any()))
            {
                bCanRollback = false;
                this.WriteOutput(OutputLevel.Warning,  $"{strRollbackMessage} No current configuration was found.");
            }
            else if (bCanRollback == false)
            {
                this.WriteOutput(OutputLevel.Warning, strRollbackMessage);
            }

            // Without any server groups, nothing is updated and the method returns quietly.
            var serverGroups = environment.AnalyzeServerGroups();
            if (serverGroups == null || serverGroups.Length == 0)
            {
                return;
            }

            // analyze server update
            var webServers = serverGroups.Where(g => g.Type != ServerType.Database).ToArray();
            var dbs = serverGroups.Where(g => g.Type == ServerType.Database).ToArray();

            #region Analyze webserver tree
            // webserver
            foreach (var webServerGroup in webServers.OrderBy(g => g.SortNr))
            {
                // prepare parallel tasks
                var tasks = new List<Task>();
                // bCanRollback is passed as bCreateBackup, so the indiv backup that a rollback
                // would read is only created when rollback is possible.
                foreach (var server in webServerGroup.Servers)
                {
                    // the master web server also updates the databases
                    var task = server.Master
                                   ? new Task(() => this.UpdateMasterServer(server, dbs, newLicence, bCanRollback, false))
                                   : new Task(() => this.UpdateWebServer(server, newLicence, bCanRollback, false));
                    tasks.Add(task);
                    task.Start();
                }

                try
                {
                    // A group must finish before the next SortNr starts; any failure ends the
                    // loop, so later groups are not updated.
                    Task.WaitAll(tasks.ToArray());
                }
                catch (AggregateException ex)
                {
                    if (bCanRollback)
                    {
                        // Only a MasterException, from the master web server or a master database,
                        // triggers a rollback. The exception is rethrown either way. An exception
                        // from RollbackWebServers itself leaves this catch in place of the
                        // rethrow.
                        if (ex.InnerExceptions.Any(ie => ie is MasterException))
                        {
                            this.RollbackWebServers(webServerGroup, oldLicence);
                        }
                        else
                        {
                            this.WriteOutput(
                                OutputLevel.Warning, 
                                $"Rollback of web servers not executed because of not expected error: {ex.Message} ({ex.GetType()}).");
                        }
                    }

                    throw;
                }
            }
            #endregion //Analyze webserver tree
        }

        /// <summary>
        /// The cases: single transaction with exactly one database gives true; single transaction
        /// with two or more databases and a master among them gives true; no database, or several
        /// without a master, gives false; any other transaction type gives false.
        /// </summary>
        private bool IsEnvironmentRollbackCapable(JSONEnvironment environment)
        {
            if (this.Command.TrasactionType == TransactionType.Single)
            {
                if (environment.Servers.Count(s => s.ServerType == ServerType.Database) != 1)
                {
                    if (environment.Servers.Count(s => s.ServerType == ServerType.Database) > 1)
                    {
                        // at least one master db is needed
                        if (environment.Servers.Any(s => s.ServerType == ServerType.Database && s.Master))
                        {
                            return true;
                        }
                    }

                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates the master web server first. Any failure there becomes a MasterException, and no
        /// database is migrated. Database groups then run in SortNr order, and each migration runs
        /// GalmeZo.exe through the master web server.
        /// </summary>
        private void UpdateMasterServer(JSONServer masterWebserver, ServerGroup[] dbServers, ILicence newLicence, bool bCreateBackup, bool bRollback)
        {
            try
            {
                this.UpdateWebServer(masterWebserver, newLicence, bCreateBackup, bRollback);
            }
            catch (Exception ex)
            {
                throw new MasterException($"Update of the master web server failed.", ex);
            }

            foreach (var databaseServerGroup in dbServers.OrderBy(g => g.SortNr))
            {
                // prepare parallel tasks
                var tasks = new List<Task>();
                // Remembers the master database's task so that its failure can be told apart from
                // the failure of another database.
                Task master = null;
                // A database marked KeepDatabase is left as it is (it has no log file either).
                foreach (var server in databaseServerGroup.Servers.Where(s => !s.KeepDatabase))
                {
                    var task = new Task(() => this.UpdateDatabase(masterWebserver, server));
                    tasks.Add(task);
                    
                    if (server.Master)
                    {
                        master = task;
                    }

                    task.Start();
                }

                try
                {
                    Task.WaitAll(tasks.ToArray());
                }
                catch (AggregateException ex)
                {
                    // The failure counts as a master failure when the group had just one database,
                    // or when the master database's task faulted. Otherwise the AggregateException
                    // is rethrown as is, so StartUpdate won't roll back. For example, in a group
                    // of two where only the non-master fails, the plain aggregate propagates.
                    if (tasks.Count == 1 || (master != null && master.IsFaulted))
                    {
                        throw new MasterException($"Update of the master database failed.", ex.InnerExceptions);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Redeploys the old licence to every server of the group, in parallel, with rollback on
        /// and backup off, so each server restores its indiv folder from IndivBackupFolder.
        /// </summary>
        private void RollbackWebServers(ServerGroup webServers, ILicence oldLicence)
        {
            this.WriteOutput(OutputLevel.Info, $"Rolling back the web servers to the old version '{oldLicence.Release}'...");
            var tasks = new List<Task>();
            foreach (var webServer in webServers.Servers)
            {
                this.WriteOutput(OutputLevel.Info, $"Rolling back the web server '{webServer.Name}' to the old version '{oldLicence.Release}'.");
                var task = new Task(() => this.UpdateWebServer(webServer, oldLicence, false, true));
                tasks.Add(task);
                task.Start();
            }

            // A failed rollback throws from here as an AggregateException.
            Task.WaitAll(tasks.ToArray());
            this.WriteOutput(OutputLevel.Info, $"Rolled back the web servers to the old version '{oldLicence.Release}'.");
        }

        /// <summary>
        /// Deploys a licence to one web server, or only cleans directories for a shared application
        /// server. Output goes to the server's own log file. On failure, a failure entry is written
        /// to that log when it doesn't exist, and the exception is rethrown.
        /// </summary>
        private void UpdateWebServer(JSONServer server, ILicence newLicence, bool bCreateBackup, bool bRollback)
        {
            if (server == null)
            {
                return;
            }

            // Backing up and restoring the indiv folder in the same run is rejected.
            if (bCreateBackup & bRollback)
            {
                throw new ArgumentException("Create a backup of the indiv directory and rollback an indiv directory backup is not allowed at the same time.");
            }

            var licence = LicenceManager.LicenceToString(newLicence);
            // Throws KeyNotFoundException when PrepareLogFiles didn't register this server.
            var outputOfServer = new FileOutput(new Command { LogFile = LogFiles[server] });
            var strGalmeZoExePath = GetGalmeZoExePath(server);
            var strWhatIf = this.Command.WhatIf ? " -wf" : string.Empty;
            var strIgnorePackages = this.Command.IgnorePackages.Count > 0 ? $" -ipkg {QuoteArgument(string.Join(";", this.Command.IgnorePackages))}" : string.Empty;
            var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
            var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
            var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
            var strCachePath = !string.IsNullOrEmpty(server.CachePath) ? $" -pcp {QuoteArgument(server.CachePath)}" : string.Empty;
            var strCleanupDirectories = !string.IsNullOrEmpty(server.DirectoriesToCleanUp) ? $" -dlst {QuoteArgument(server.DirectoriesToCleanUp)}" : string.Empty;
            var strSourceIndivDirectory = !string.IsNullOrEmpty(this.Command.SourceIndivDirectory) ? $" -sid {QuoteArgument(this.Command.SourceIndivDirectory)}" : string.Empty;
            // Whether -ii is sent depends on the raw InputIgnoreIndiv text, while the value sent
            // is the IgnoreIndiv list joined with ";".
            var strIgnoreIndiv = !string.IsNullOrEmpty(this.Command.InputIgnoreIndiv) ? $" -ii {QuoteArgument(string.Join(";", this.Command.IgnoreIndiv))}" : string.Empty;
            var strCleanInstallation = this.Command.CleanInstallation ? $" -ci" : string.Empty;
            var strCreateBackup = bCreateBackup ? $" -bpid '{IndivBackupFolder}'" : string.Empty;
            var strForceSourceIndivDirectory = this.Command.ForceSourceIndivDirectory ? $" -fsid" : string.Empty;

            // On rollback, the indiv source becomes the backup folder and -fsid is always sent;
            // the flag is set here only if the command didn't already set it.
            if (bRollback == true)
            {
                // we will rollback by using the indiv directory backup instead of the standard one
                strSourceIndivDirectory = $" -sid '{IndivBackupFolder}'";

                if (!this.Command.ForceSourceIndivDirectory)
                {
                    strForceSourceIndivDirectory = " -fsid";
                }
            }

            using (var runspace = PowerShellExecutor.GetRunspace(server))
            {
                runspace.Open();

                var executor = new PowerShellExecutor(outputOfServer);
                
                // The operation defaults to deploy and switches to cleanup for shared servers. It
                // is used only to label the failure entry in the catch.
                CommandLineOperation command = new DeployOperation();
                var strCommand = EnsureRemoteAccessToExecutable(server, strGalmeZoExePath, executor);
                string strScript = strCommand;
                try
                {
                    if (server.ServerType == ServerType.SharedApplication)
                    {
                        command = new CleanupDirectoriesOperation();
                        this.WriteOutput($"Cleaning directores '{server.DirectoriesToCleanUp}' for web '{server.Path}' on host '{server.Hostname}'...");
                        strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -cud " + QuoteArgument(server.DirectoriesToCleanUp) + " -vb" + strWhatIf + "; if($LASTEXITCODE -ne 0) { Write-Error \"Cleaning directories '" + EscapeInDoubleQuotes(server.DirectoriesToCleanUp) + "' for web '" + EscapeInDoubleQuotes(server.Path) + "' on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";

                        executor.ExecuteScript(runspace, strScript);
                        this.WriteOutput($"Successfully cleaned up directories '{server.DirectoriesToCleanUp}' for web '{server.Path}' on host '{server.Hostname}'.");
                    }
                    else
                    {
                        this.WriteOutput($"Deploying web '{server.Path}' on host '{server.Hostname}'...");
                        strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -d '\\\"" + EscapeSingleQuoted(licence.Replace("\"", "\\\"")) + "\\\"'" + " -w " + QuoteArgument(server.Path) + " -vb" + strWhatIf + strPackageSource + strUsername + strPassword + strIgnorePackages + strCachePath + strCleanupDirectories + strCleanInstallation + strSourceIndivDirectory + strForceSourceIndivDirectory + strCreateBackup + strIgnoreIndiv + "; if($LASTEXITCODE -ne 0) { Write-Error \"Deploying web '" + EscapeInDoubleQuotes(server.Path) + "' on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";

                        // UNC access scripts are prepended. The cache-path access is added last,
                        // so it runs first, then the indiv-source access, then the executable
                        // access from strCommand, then the deploy call.
                        if (!string.IsNullOrWhiteSpace(this.Command.SourceIndivDirectory) && Uri.TryCreate(this.Command.SourceIndivDirectory, UriKind.Absolute, out var sourceIndivUri) && sourceIndivUri.IsUnc && !string.IsNullOrWhiteSpace(server.Username))
                        {
                            strScript = executor.GetAccessToRemoteDirectoryScript(this.Command.SourceIndivDirectory, server.Username, server.Password) + strScript;
                        }

                        // new Uri needs an absolute path here; a relative CachePath throws, and
                        // the catch below records it like any deploy failure.
                        if (!string.IsNullOrWhiteSpace(server.CachePath) && new Uri(server.CachePath).IsUnc && !string.IsNullOrWhiteSpace(server.Username))
                        {
                            strScript = executor.GetAccessToRemoteDirectoryScript(server.CachePath, server.Username, server.Password) + strScript;
                        }

                        executor.ExecuteScript(runspace, strScript);

                        this.WriteOutput($"Successfully deployed web '{server.Path}' on host '{server.Hostname}'.");
                    }
                }
                catch (Exception ex)
                {
                    // The fallback entry is written only when the server's log file is missing. It
                    // traces the script with both passwords masked, then a failure entry.
                    if (!File.Exists(outputOfServer.LogFile))
                    {
                        var command2 = new Command { Operation = command };

                        outputOfServer.Print(OutputLevel.Trace, "Executing script: " + HideSecrets(strScript, this.Command.Password, server.Password));
                        command2.Progress[ProgressType.Action].Initialize(1);
                        command2.Progress[ProgressType.Action].Increase();

                        outputOfServer.PrintAfterFailedExecution(command2, ex.Message);
                    }

                    this.WriteOutput(OutputLevel.Error, ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Migrates one database by running GalmeZo.exe -mdb in a session on the master web server,
        /// with the master's web path and the database connection string. Output goes to the
        /// database's own log file.
        /// </summary>
        private void UpdateDatabase(JSONServer masterServer, JSONServer dbServer)
        {
            if (masterServer == null)
            {
                return;
            }

            if (dbServer == null)
            {
                return;
            }

            var outputOfServer = new FileOutput(new Command { LogFile = LogFiles[dbServer] });
            var strGalmeZoExePath = GetGalmeZoExePath(masterServer);
            // Each ignore or force flag maps to its own switch and is empty when off.
            var strIgnoreBaseData = this.Command.IgnoreBaseData ? " -ibd" : string.Empty;
            var strIgnoreStandardData = this.Command.IgnoreStandardData ? " -isd" : string.Empty;
            var strIgnoreSQLObjects = this.Command.IgnoreSQLObjects ? " -iso" : string.Empty;
            var strIgnoreMissingTables = this.Command.IgnoreMissingTables ? " -imt" : string.Empty;
            var strIgnoreIndexes = this.Command.IgnoreIndexes ? " -iix" : string.Empty;
            var strIgnoreRelations = this.Command.IgnoreRelations ? " -irel" : string.Empty;
            // The transaction type is passed as the raw input text, not the parsed
            // TransactionType.
            var strTransactionType = !string.IsNullOrWhiteSpace(this.Command.InputTransactionType) ? $" -trantype {QuoteArgument(this.Command.InputTransactionType)}" : string.Empty;
            var strIgnorePackages = this.Command.IgnorePackages.Count > 0 ? $" -ipkg {QuoteArgument(string.Join(";", this.Command.IgnorePackages))}" : string.Empty;
            var strForceIndivPackages = this.Command.ForceIndivPackages ? $" -fip" : string.Empty;
            var strCleanInstallation = this.Command.CleanInstallation ? $" -ci" : string.Empty;
            var strForceMigrationScripts = this.Command.ForceMigrationScripts ? $" -fms" : string.Empty;
            var strWhatIf = this.Command.WhatIf ? " -wf" : string.Empty;
            var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
            var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
            var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
            var strDBLogName = !string.IsNullOrWhiteSpace(dbServer.LogDBName) ? $" -ldbn {QuoteArgument(dbServer.LogDBName)}" : string.Empty;

            using (var runspace = PowerShellExecutor.GetRunspace(masterServer))
            {
                runspace.Open();

                var executor = new PowerShellExecutor(outputOfServer);
                string strCommand = EnsureRemoteAccessToExecutable(masterServer, strGalmeZoExePath, executor);
                string strScript = strCommand;
                try
                {
                    this.WriteOutput($"Migrating database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}) from master '{masterServer.Name}'...");
                    // The connection string is passed raw, so the trace in the catch masks it
                    // along with both passwords.
                    strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -mdb -w " + QuoteArgument(masterServer.Path) + " -cs " + QuoteArgument(dbServer.ConnectionString) + " -vb" + strDBLogName + strWhatIf + strPackageSource + strUsername + strPassword + strIgnoreBaseData + strIgnoreStandardData + strIgnoreSQLObjects + strIgnoreMissingTables + strIgnoreIndexes + strIgnoreRelations + strForceIndivPackages + strTransactionType + strIgnorePackages + strCleanInstallation + strForceMigrationScripts + "; if($LASTEXITCODE -ne 0) { Write-Error \"Migrating database '" + EscapeInDoubleQuotes(dbServer.Name) + "' (" + EscapeInDoubleQuotes(ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)) + ") from master '" + EscapeInDoubleQuotes(masterServer.Name) + "' failed.\"}";

                    executor.ExecuteScript(runspace, strScript);

                    this.WriteOutput($"Successfully migrated database '{dbServer.Name}' ({ConnectionStringProvider.GetObfuscatedConnectionString(dbServer.ConnectionString)}) from master '{masterServer.Name}'.");
                }
                catch (Exception ex)
                {
                    if (!File.Exists(outputOfServer.LogFile))
                    {
                        var command = new Command { Operation = new MigrateDBOperation() };

                        // The connection string is masked as a whole, next to the command and
                        // master-server passwords.
                        outputOfServer.Print(OutputLevel.Trace, "Executing script: " + HideSecrets(strScript, this.Command.Password, masterServer.Password, dbServer.ConnectionString));
                        command.Progress[ProgressType.Action].Initialize(1);
                        command.Progress[ProgressType.Action].Increase();

                        outputOfServer.PrintAfterFailedExecution(command, ex.Message);
                    }

                    this.WriteOutput(OutputLevel.Error, ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs only Application and PartnerWeb groups, in SortNr order, with the servers of each
        /// group in parallel. A failing group throws from WaitAll and stops the later groups.
        /// </summary>
        private void StartPreloadPackages(JSONEnvironment environment, ILicence newLicence)
        {
            if (environment == null)
            {
                return;
            }

            if (newLicence == null)
            {
                return;
            }

            var serverGroups = environment.AnalyzeServerGroups();
            if (serverGroups == null || serverGroups.Length == 0)
            {
                return;
            }

            var webServers = serverGroups.Where(g => g.Type == ServerType.Application || g.Type == ServerType.PartnerWeb).ToArray();

            #region Analyze webserver tree
            // webserver
            foreach (var webServerGroup in webServers.OrderBy(g => g.SortNr))
            {
                // prepare parallel tasks
                var tasks = new List<Task>();
                foreach (var server in webServerGroup.Servers)
                {
                    var task = new Task(() => this.PreloadPackages(server, newLicence));
                    tasks.Add(task);
                    task.Start();
                }

                Task.WaitAll(tasks.ToArray());
            }
            #endregion //Analyze webserver tree
        }

        /// <summary>
        /// Skips shared application and database servers. The server is prepared first with
        /// progress output, and only then do the packages from the licence get preloaded with -plp.
        /// </summary>
        private void PreloadPackages(JSONServer server, ILicence licence)
        {
            if (server == null || server.ServerType == ServerType.SharedApplication || server.ServerType == ServerType.Database)
            {
                return;
            }

            PrepareWebServer(server, true);

            var jsonLicence = LicenceManager.LicenceToString(licence);
            // The log lookup comes after preparing, so a missing LogFiles entry fails only after
            // the prepare script ran.
            var outputOfServer = new FileOutput(new Command { LogFile = LogFiles[server] });
            var strGalmeZoExePath = GetGalmeZoExePath(server);
            var strWhatIf = this.Command.WhatIf ? " -wf" : string.Empty;
            var strIgnorePackages = this.Command.IgnorePackages.Count > 0 ? $" -ipkg {QuoteArgument(string.Join(";", this.Command.IgnorePackages))}" : string.Empty;
            var strPackageSource = !string.IsNullOrWhiteSpace(this.Command.Repository) ? $" -s {QuoteArgument(this.Command.Repository)}" : string.Empty;
            var strUsername = !string.IsNullOrWhiteSpace(this.Command.Username) ? $" -user {QuoteArgument(this.Command.Username)}" : string.Empty;
            var strPassword = !string.IsNullOrWhiteSpace(this.Command.Password) ? $" -pwd {QuoteArgument(this.Command.Password)}" : string.Empty;
            var strCachePath = !string.IsNullOrEmpty(server.CachePath) ? $" -pcp {QuoteArgument(server.CachePath)}" : string.Empty;

            using (var runspace = PowerShellExecutor.GetRunspace(server))
            {
                runspace.Open();
                var executor = new PowerShellExecutor(outputOfServer);
                string strCommand = EnsureRemoteAccessToExecutable(server, strGalmeZoExePath, executor);
                string strScript = strCommand;
                try
                {
                    this.WriteOutput($"Preload packages '{server.Path}' on host '{server.Hostname}'...");
                    // The licence is embedded with the same two-layer escaping as the deploy call.
                    strScript = strCommand + "& " + QuoteArgument(strGalmeZoExePath) + " -plp '\\\"" + EscapeSingleQuoted(jsonLicence.Replace("\"", "\\\"")) + "\\\"'" + " -w " + QuoteArgument(server.Path) + " -vb" + strWhatIf + strPackageSource + strUsername + strPassword + strIgnorePackages + strCachePath + "; if($LASTEXITCODE -ne 0) { Write-Error \"Preload packages '" + EscapeInDoubleQuotes(server.Path) + "' on host '" + EscapeInDoubleQuotes(server.Hostname) + "' failed.\"}";
                    
                    executor.ExecuteScript(runspace, strScript);
                    this.WriteOutput($"Successfully preloaded packages '{server.Path}' on host '{server.Hostname}'.");
                }
                catch (Exception ex)
                {
                    if (!File.Exists(outputOfServer.LogFile))
                    {
                        var command = new Command { Operation = new PreloadPackagesOperation() };

                        outputOfServer.Print(OutputLevel.Trace, "Executing script: " + HideSecrets(strScript, this.Command.Password, server.Password));
                        command.Progress[ProgressType.Action].Initialize(1);
                        command.Progress[ProgressType.Action].Increase();

                        outputOfServer.PrintAfterFailedExecution(command, ex.Message);
                    }

                    this.WriteOutput(OutputLevel.Error, ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces FileOutput with the controller log and rebuilds LogFiles for the environment.
        /// </summary>
        private void PrepareLogFiles(JSONEnvironment environment)
        {
            if (environment == null)
            {
                return;
            }

            // prepare log files
            var strLogFile = EnvironmentHelper.PrepareControllerLogFile(Command, environment);
            this.FileOutput = new FileOutput(new Command { LogFile = strLogFile });
            this.LogFiles = EnvironmentHelper.PrepareServerLogFiles(this.Command, environment);
            // Every missing log is created empty. The File.Exists checks in the update methods and
            // in UpdateEnvironment's catch then find a file, and LogFile.Parse decides its state.
            foreach (var pair in this.LogFiles)
            {
                if (!File.Exists(pair.Value))
                {
                    File.WriteAllText(pair.Value, string.Empty);
                }
            }
        }

        /// <summary>
        /// Dedicated web servers only: Application and PartnerWeb. A null environment yields an
        /// empty array.
        /// </summary>
        private JSONServer[] GetNonSharedWebservers(JSONEnvironment environment)
        {
            if (environment == null)
            {
                return Array.Empty<JSONServer>();
            }

            return environment.Servers.Where(
                s => s.ServerType == ServerType.Application || s.ServerType == ServerType.PartnerWeb
            ).ToArray();
        }

        /// <summary>
        /// Like GetNonSharedWebservers, but shared application servers are included too.
        /// </summary>
        private JSONServer[] GetWebservers(JSONEnvironment environment)
        {
            if (environment == null)
            {
                return Array.Empty<JSONServer>();
            }

            return environment.Servers.Where(
                s => s.ServerType == ServerType.Application || s.ServerType == ServerType.PartnerWeb || s.ServerType == ServerType.SharedApplication
            ).ToArray();
        }

        /// <summary>
        /// ToolPath wins when set; otherwise the executable sits in App_Data\bin under the web
        /// path. For example, Path D:\web with no ToolPath gives D:\web\App_Data\bin\GalmeZo.exe.
        /// </summary>
        internal static string GetGalmeZoExePath(JSONServer server)
        {
            string strGalmeZoDirectory = string.IsNullOrWhiteSpace(server.ToolPath) ? 
                Path.Combine(server.Path, "App_Data", "bin") : 
                server.ToolPath;
            string strGalmeZoExePath = Path.Combine(strGalmeZoDirectory, "GalmeZo.exe");
            return strGalmeZoExePath;
        }

        /// <summary>
        /// Returns an access script for the executable's directory only for shared application
        /// servers that have a user name and a UNC directory; otherwise an empty string. Callers
        /// always prepend the result to their script.
        /// </summary>
        internal static string EnsureRemoteAccessToExecutable(JSONServer server, string strGalmeZoExePath, PowerShellExecutor executor)
        {
            var strCommand = string.Empty;
            var exeFile = new FileInfo(strGalmeZoExePath);
            if (!string.IsNullOrWhiteSpace(exeFile.DirectoryName))
            {
                var uri = new Uri(exeFile.DirectoryName);
                if (server.ServerType == ServerType.SharedApplication && !string.IsNullOrWhiteSpace(server.Username) && uri.IsUnc)
                {
                    strCommand = executor.GetAccessToRemoteDirectoryScript(exeFile.DirectoryName, server.Username, server.Password);
                }
            }

            return strCommand;
        }

        /// <summary>
        /// Wraps the value in PowerShell single quotes after doubling any single quotes inside it,
        /// e.g. it's becomes 'it''s'. A null value gives ''.
        /// </summary>
        internal static string QuoteArgument(string strValue)
        {
            return "'" + EscapeSingleQuoted(strValue) + "'";
        }

        /// <summary>
        /// Native commands get their arguments the legacy way, parsed by Windows rules, so a double
        /// quote (and the backslashes before it) in a value is escaped with backslashes. Example:
        /// a"b becomes a\"b.
        /// </summary>
        private static string EscapeNativeQuotes(string strValue)
        {
            // Each run of backslashes right before a quote is doubled, then the quote gets one
            // backslash. For example, a\"b becomes a\\\"b, so the backslash survives native
            // parsing.
            return System.Text.RegularExpressions.Regex.Replace(strValue ?? string.Empty, "(\\\\*)\"", "$1$1\\\"");
        }

        /// <summary>
        /// Doubles the ASCII apostrophe and the typographic single quotes that PowerShell also
        /// accepts as quote characters, so none of them can end a single-quoted string. For
        /// example, it’s becomes it’’s.
        /// </summary>
        private static string EscapeSingleQuoted(string strValue)
        {
            var builder = new StringBuilder();
            foreach (char c in strValue ?? string.Empty)
            {
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                {
                    builder.Append(c);
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Prefixes a backtick to the backtick, $, " and the typographic double quotes, so they
        /// stay literal inside a PowerShell double-quoted string. For example, $5 "x" becomes `$5
        /// `"x`". Null yields an empty string.
        /// </summary>
        internal static string EscapeInDoubleQuotes(string strValue)
        {
            var builder = new StringBuilder();
            foreach (char c in strValue ?? string.Empty)
            {
                if (c == '`' || c == '$' || c == '"' || c == '\u201C' || c == '\u201D' || c == '\u201E')
                {
                    builder.Append('`');
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Masks each non-empty secret in its single-quote-escaped form first, then in its raw
        /// form. The order matters: for the secret p'w, a script containing 'p''w' only matches the
        /// escaped form p''w. Null or empty scripts are returned as they are.
        /// </summary>
        private static string HideSecrets(string strScript, params string[] secrets)
        {
            if (string.IsNullOrEmpty(strScript))
            {
                return strScript;
            }

            foreach (var strSecret in secrets)
            {
                if (string.IsNullOrEmpty(strSecret))
                {
                    continue;
                }

                strScript = strScript.Replace(EscapeSingleQuoted(strSecret), "***").Replace(strSecret, "***");
            }

            return strScript;
        }

        /// <summary>
        /// Writes to the main output and copies the message into FileOutput, unless the main output
        /// is itself a FileOutput. A null FileOutput gets nothing.
        /// </summary>
        private void WriteOutput(string strMessage)
        {
            this.Output.Print(strMessage);
            if (!(this.Output is FileOutput))
            {
                this.FileOutput?.Print(strMessage);
            }
        }

        /// <summary>
        /// Same mirroring as the overload above, keeping the output level.
        /// </summary>
        private void WriteOutput(OutputLevel level, string strMessage)
        {
            this.Output.Print(level, strMessage);
            if (!(this.Output is FileOutput))
            {
                this.FileOutput?.Print(level, strMessage);
            }
        }

        #endregion //Private Methods
    }
}
