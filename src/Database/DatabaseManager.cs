/*
 * Runs database lifecycle commands against SQL Server: backing up to disk files or URLs, restoring
 * with optional waits, retention settings and load scripts, creating empty or fully installed
 * databases, checking existence, dropping, ending other connections, creating an application pool
 * login and generating a package cleanup script. Server-level work goes through the master form of
 * the input connection string, while package installation runs on Command.ConnectionString. Most
 * SQL comes from embedded script templates filled with string.Format and split into batches.
 * CreateDB must fill ModelRepository and SQLObjectRepository before ExecuteCreateDBTransaction
 * installs everything inside one transaction, and a failure after creation drops the new database
 * again. Progress counters on Command advance throughout and are set to their total on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using GalmeZo.Common;
using GalmeZo.CommandLine;
using GalmeZo.DataFile;
using GalmeZo.DataFile.Model;
using GalmeZo.DataModel;
using GalmeZo.DataModel.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.License;
using GalmeZo.Output.JSON;
using GalmeZo.SQLObjects;
using GalmeZo.Database.Common;
using GalmeZo.Database.PackageCleanup;
using GalmeZo.Database.Azure;
using Constants = GalmeZo.Database.Common.Constants;

namespace GalmeZo.Database
{
    /// <summary>
    /// Every public method reads its options, WhatIf flag and progress counters from the shared
    /// Command and writes through Output. ModelRepository and SQLObjectRepository are the only
    /// state filled after construction, and only CreateDB fills them.
    /// </summary>
    public class DatabaseManager
    {
        private Command Command { get; }
        private IOutput Output { get; }
        /// <summary>
        /// Stays null until CreateDB assigns it. ExecuteCreateDBTransaction hands it to its
        /// transactional ScriptExecutor, so that method depends on CreateDB having set it first.
        /// </summary>
        private IModelRepository ModelRepository { get; set; }
        private SQLObjectRepository SQLObjectRepository { get; set; }
        /// <summary>
        /// Taken from the Database value that ConnectionStringProvider reports for
        /// InputConnectionString, and never changed afterwards. It stays null when no input
        /// connection string was given, which CreateDB, CreateEmptyDB and DropDB reject up front.
        /// </summary>
        private string DatabaseName { get; }
        /// <summary>
        /// Recomputed on every access from InputConnectionString, so it follows any later change to
        /// that property. Existence checks, server property reads and the create and drop scripts
        /// all run through this master form rather than through the target database.
        /// </summary>
        private string MasterConnectionString { get{return ConnectionStringProvider.ConvertToMasterConnectionString(Command.InputConnectionString);} }
        /// <summary>
        /// GetBackupScript divides the value returned by GetDatabaseSize.sql by this number and
        /// rounds up to get the stripe count for a single URL target. A result of 400000 gives
        /// ceil(2.1) = 3 stripes, and anything up to 190000 keeps one target.
        /// </summary>
        private static readonly int MAXSIZEDUMPINAZURE = 190000;

        /// <summary>
        /// Throws on null arguments. DatabaseName is filled only when an input connection string
        /// exists, so the other methods must cope with a null DatabaseName.
        /// </summary>
        public DatabaseManager(Command command, IOutput output)
        {
            if (command == null) { throw new ArgumentNullException("command"); }
            if (output == null) { throw new ArgumentNullException("output"); }
            Command = command;
            Output = output;
            if (!string.IsNullOrEmpty(Command.InputConnectionString))
            {
                var csProvider = new ConnectionStringProvider(Command.InputConnectionString);
                DatabaseName = csProvider.Database;
            }
        }

        /// <summary>
        /// Backs up DatabaseName to one or more targets given as a semicolon-separated list. The
        /// first target alone decides whether every target is handled as a URL or as a disk path.
        /// The script runs batch by batch. For URL backups that are given a placeholder path, a
        /// JSON placeholder describing the written blobs is created afterwards.
        /// </summary>
        public void BackupDB(string strBakFile, string strPlaceholderBakFile)
        {
            Command.Progress[ProgressType.Action].Increase();
            // Each early exit sets the action progress to its total first, so the progress display
            // ends complete even when validation fails. The check is on Command.ConnectionString,
            // although the backup itself uses the master form of InputConnectionString.
            if (string.IsNullOrEmpty(Command.ConnectionString)) { Command.Progress[ProgressType.Action].SetToTotal(); throw new Exception("No connection string defined."); }
            if (string.IsNullOrEmpty(strBakFile)) { Command.Progress[ProgressType.Action].SetToTotal(); throw new ArgumentNullException("strBakFile"); }

            // Empty entries are dropped and only spaces are trimmed, so 'x.bak;;y.bak ' yields
            // ['x.bak', 'y.bak'].
            var aBackupTargets = strBakFile.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim(' ')).ToArray();
            // Only the first entry is tested. If it is a URL, every entry is treated as a URL;
            // otherwise every entry is treated as a disk path.
            var bIsUri = IsUri(aBackupTargets[0]);

            if (!bIsUri)
            {
                // Relative paths are anchored to Command.WorkingDirectory, and rooted paths are
                // kept as given. For example, 'db.bak' with working directory C:\work becomes
                // C:\work\db.bak.
                aBackupTargets = aBackupTargets.Select(b => !Path.IsPathRooted(b) ? Path.Combine(Command.WorkingDirectory, b) : b).ToArray();
            }


            if (bIsUri)
            {
                 // URL targets are escaped here, before GetBackupScript parses the first one again
                 // to derive stripe names and before they are written into the script.
                 aBackupTargets = aBackupTargets.Select(Uri.EscapeUriString).ToArray();
            }

            var connectionstring = ConnectionStringProvider.ConvertToStandardConnectionString(MasterConnectionString);
            string[] aBackupFiles;

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Building backup script...");
            // GetBackupScript opens its own connections to read the compression default and, for a
            // single URL, the database size, so this call reaches the server even in WhatIf mode.
            // It returns through aBackupFiles the final target list, which is longer than
            // aBackupTargets when a large database is striped.
            string scriptContent = GetBackupScript(connectionstring, DatabaseName, aBackupTargets, bIsUri, out aBackupFiles);
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Backup script builded.");

            if (Command.Verbose) { Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Backup script:\r\n" + scriptContent); }

            if (Command.WhatIf)
            {
                // In WhatIf mode the planned targets are only reported and the action is finished.
                // With a single final target, the message shows the caller's raw strBakFile rather
                // than the resolved path.
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Creating backup for database " + DatabaseName + " for " + (bIsUri ? "uris" : "files") + " '" + string.Join(", ", aBackupFiles) + "' should be successfull." : "Creating backup for database " + DatabaseName + " for " + (bIsUri ? "uri" : "file") + " '" + strBakFile + "' should be successfull.");
                Command.Progress[ProgressType.Action].SetToTotal();
                return;
            }

            try
            {
                using (SqlConnection conn = new SqlConnection(connectionstring))
                {
                    Command.Progress[ProgressType.Action].Increase();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Creating backup for database " + DatabaseName + " " + (bIsUri ? "to uris" : "into files") + " '" + string.Join(", ", aBackupFiles) + "'..." : "Creating backup for database " + DatabaseName + " " + (bIsUri ? "to uri" : "into file") + " '" + strBakFile + "'...");

                    conn.Open();
                    // The step counter gets a total of 2 before the info-message handler is
                    // attached. That handler passes the counter's Increase to Output.Print with
                    // every server message.
                    Command.Progress[ProgressType.Step].Initialize(2);
                    conn.InfoMessage += new SqlInfoMessageEventHandler(delegate (object sender, SqlInfoMessageEventArgs args)
                    {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, args.Message);
                    });

                    var dbCommand = conn.CreateCommand();
                    // The same command object is reused for every batch, so this timeout, derived
                    // from the master connection string, applies to each one.
                    dbCommand.CommandTimeout = ConnectionStringProvider.GetDefaultCommandTimeout(MasterConnectionString);
                    // Batches are sent in order, each through its own ExecuteNonQuery. A SQL error
                    // in one batch throws, skips the rest and lands in the catch below.
                    var batchScripts = ScriptExecutor.SplitBatchScript(scriptContent);
                    foreach(var batchScript in batchScripts)
                    {
                        dbCommand.CommandText = batchScript;
                        dbCommand.ExecuteNonQuery();
                    }

                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Created backup for database " + DatabaseName + " " + (bIsUri ? "to uris" : "into files") + " '" + string.Join(", ", aBackupFiles) + "' successfully."  : "Created backup for database " + DatabaseName + " " + (bIsUri ? "to uri" : "into file") + " '" + strBakFile + "' successfully.");
                }

                Command.Progress[ProgressType.Action].Increase();
                // A placeholder is written only for URL backups. For disk backups, a given
                // placeholder path is ignored and only the 'No placeholder' message is printed.
                if(bIsUri && !string.IsNullOrWhiteSpace(strPlaceholderBakFile))
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Creating placeholder file '" + strPlaceholderBakFile + "'...");
                    CreatePlaceholderBakFile(strPlaceholderBakFile, strBakFile, aBackupFiles);
                } else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No placeholder file is requested.");
                }
            }
            catch (Exception ex)
            {
                // Errors from script execution and from placeholder creation both end here and are
                // rethrown with the original as inner exception. aBackupFiles is already filled
                // because GetBackupScript ran before the try. Errors raised while building the
                // script are outside this try and surface unwrapped.
                Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception("Backup of database " + DatabaseName + " to '" + string.Join(", ", aBackupFiles) + "' failed. Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Restores DatabaseName from a semicolon-separated list of backup files or URLs, guided by
        /// an optional JSON config. The steps run in this order: for URLs, a before-restore
        /// template; an optional wait on the managed instance; the restore batches; optional
        /// retention settings; and finally, after the connection is closed, the load scripts from
        /// Command.RestoreSQLScript. Unlike BackupDB, relative disk paths are resolved later,
        /// inside GetRestoreScript.
        /// </summary>
        public void RestoreDB(string strBakFile, string strConfig)
        {
            Command.Progress[ProgressType.Action].Increase();
            if (string.IsNullOrEmpty(Command.ConnectionString)) { Command.Progress[ProgressType.Action].SetToTotal(); throw new Exception("No connection string defined."); }
            if (string.IsNullOrEmpty(strBakFile)) { Command.Progress[ProgressType.Action].SetToTotal(); throw new ArgumentNullException("strBakFile"); }
            var aBackupFiles = strBakFile.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim(' ')).ToArray();
            var bIsUri = IsUri(aBackupFiles[0]);
            // A missing path, a missing file or unparsable JSON yields a default-constructed
            // config. The wait, size check and retention steps then depend only on that object's
            // default property values.
            var configFile = GetRestoreDatabaseConfig(strConfig);

            // This check comes after the config file is read but before any connection is opened,
            // so WhatIf never touches the server here.
            if (Command.WhatIf)
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Restoring backup for database " + DatabaseName + " from " + (bIsUri ? "uris" : "files") + " '" + string.Join(", ", aBackupFiles) + "' should be successfull." : "Restoring backup for database " + DatabaseName + " from " + (bIsUri ? "uri" : "file") + " '" + strBakFile + "' should be successfull.");
                Command.Progress[ProgressType.Action].SetToTotal();
                return;
            }

            try
            {
                // The before-restore template receives the database name as {0} and is used only
                // for URL restores. For disk restores it stays null, and the block that runs it is
                // skipped.
                var strBeforeRestoreScriptContent = (string)null;
                if (bIsUri)
                {
                    strBeforeRestoreScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.AzureBeforeRestore.sql");
                    strBeforeRestoreScriptContent = string.Format(strBeforeRestoreScriptContent, DatabaseName);
                }

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Building restore script...");
                string strScriptContent = GetRestoreScript(DatabaseName, aBackupFiles, Command.CreateDirectory, bIsUri, configFile.MasterDataPath, configFile.LogDataPath, configFile.NextDataPath);
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Restore script builded.");
                var strConnection = ConnectionStringProvider.ConvertToStandardConnectionString(MasterConnectionString);

                using (SqlConnection conn = new SqlConnection(strConnection))
                {
                    Command.Progress[ProgressType.Action].Increase();
                    conn.Open();
                    // The step total is 1 for URL restores and 3 for disk restores. Server info
                    // messages then advance it through the handler below.
                    Command.Progress[ProgressType.Step].Initialize(bIsUri ? 1 : 3);
                    conn.InfoMessage += new SqlInfoMessageEventHandler(delegate (object sender, SqlInfoMessageEventArgs args)
                    {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, args.Message);
                    });

                    var dbCommand = conn.CreateCommand();
                    dbCommand.CommandTimeout = ConnectionStringProvider.GetDefaultCommandTimeout(MasterConnectionString);
                    // -1 means "no baseline". WaitForRestoreDatabase compares sizes only when the
                    // baseline is above 0, so without CheckWaitResource every wait loop runs its
                    // full count. The size is read before the before-restore script runs, which
                    // makes it the baseline for the wait.
                    int nInitialManagedInstanceSize = -1;
                    if (configFile.CheckWaitResource)
                    {
                        nInitialManagedInstanceSize = AzureSQLManager.GetManagedInstanceCurrentSize(Command, Output, strConnection, configFile.ServerName);
                    }

                    if (!string.IsNullOrWhiteSpace(strBeforeRestoreScriptContent))
                    {
                        var batchScripts = ScriptExecutor.SplitBatchScript(strBeforeRestoreScriptContent);
                        foreach (var batchScript in batchScripts)
                        {
                            dbCommand.CommandText = batchScript;
                            dbCommand.ExecuteNonQuery();
                        }
                    }

                    // The wait sits between the before-restore script and the restore itself. Both
                    // WaitLoops and WaitTime must be positive, and WaitForRestoreDatabase checks
                    // them again.
                    if (configFile.WaitLoops > 0 & configFile.WaitTime > 0)
                    {
                        WaitForRestoreDatabase(configFile, strConnection, nInitialManagedInstanceSize);
                    }

                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Restore backup for database '" + DatabaseName + "' from " + (bIsUri ? "uris" : "files") + " '" + string.Join(", ", aBackupFiles) + "'..." : "Restore backup for database '" + DatabaseName + "' from " + (bIsUri ? "uri" : "file") + " '" + strBakFile + "'...");

                    // The restore batches share the command and timeout set above. A failing batch
                    // throws and skips both the retention settings and the load scripts.
                    var strScripts = ScriptExecutor.SplitBatchScript(strScriptContent);
                    foreach(var script in strScripts)
                    {
                        dbCommand.CommandText = script;
                        dbCommand.ExecuteNonQuery();
                    }

                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], aBackupFiles.Length > 1 ? "Backup successfully for database '" + DatabaseName + "' from " + (bIsUri ? "uris" : "files") + " '" + string.Join(", ", aBackupFiles) + "' restored." : "Backup successfully for database '" + DatabaseName + "' from " + (bIsUri ? "uri" : "file") + " '" + strBakFile + "' restored.");

                    // Retention is applied only when SetRetention is true, and each value only
                    // when it is 0 or more, so a negative value skips that call. For example,
                    // DatabaseBackupRetention 7 with DeletedDatabaseBackupRetention -1 sets only
                    // the first.
                    if (configFile.SetRetention)
                    {
                        if (configFile.DatabaseBackupRetention >= 0)
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Setting retention '{configFile.DatabaseBackupRetention}' for '{DatabaseName}'.");
                            Command.Progress[ProgressType.Step].Initialize(1);
                            Command.Progress[ProgressType.Step].Increase();
                            AzureRetentionManager.SetRetention(Command, Output, configFile.SubscriptionId, configFile.ResourceGroupName, configFile.ServerName, DatabaseName, configFile.DatabaseBackupRetention, false);
                        }

                        if (configFile.DeletedDatabaseBackupRetention >= 0)
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Setting retention '{configFile.DeletedDatabaseBackupRetention}' of dropped managed instance databases for '{DatabaseName}'.");
                            Command.Progress[ProgressType.Step].Initialize(1);
                            Command.Progress[ProgressType.Step].Increase();
                            AzureRetentionManager.SetRetentionOnDroppedManagedInstanceDatabases(Command, Output, configFile.SubscriptionId, configFile.ResourceGroupName, configFile.ServerName, DatabaseName, configFile.DeletedDatabaseBackupRetention);
                        }
                    }
                }

                // The load scripts run after the restore connection is disposed, through a new
                // ScriptExecutor built from Command rather than the master connection used above.
                Command.Progress[ProgressType.Action].Increase();

                var strLoadScripts = GetRestoreScripts();

                if (strLoadScripts.Count > 0)
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing load scripts...");

                    // With StopExecutingAfterFirstError off, failures are collected on the
                    // executor. After all scripts have run, HasExecutionError turns them into one
                    // exception carrying ErrorCount, which the outer catch then wraps with the
                    // backup names.
                    var scriptExecutor = new ScriptExecutor(Command, Output) { StopExecutingAfterFirstError = false };
                    Command.Progress[ProgressType.Step].Initialize(strLoadScripts.Count);

                    foreach (var script in strLoadScripts)
                    {
                        Command.Progress[ProgressType.Step].Increase();
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Executing '" + script.Item1 + "'...");
                        scriptExecutor.ExecuteBatchScript(script.Item2, true);
                    }

                    if (scriptExecutor.HasExecutionError) { throw new Exception(string.Format("Excecuting loading scripts failed with {0} errors.", scriptExecutor.ErrorCount)); }
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Load scripts executed.");
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No load scripts found.");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including load-script errors, is rethrown with the original as
                // inner exception. Whatever has been restored so far is left in place, since
                // nothing is dropped here.
                Command.Progress[ProgressType.Action].SetToTotal();
                throw new Exception(aBackupFiles.Length > 1 ? "Restore of database " + DatabaseName + " with " + (bIsUri ? "uris" : "files") + " '" + string.Join(", ", aBackupFiles) + "' failed. Reason: " + ex.Message : "Restore of database " + DatabaseName + " with " + (bIsUri ? "uri" : "file") + " '" + strBakFile + "' failed. Reason: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates DatabaseName without package models or data. The database is created from the
        /// master connection, then the initial SQL scripts of all installed dependencies run,
        /// followed by Command.RestoreSQLScript when it is set. An existing database is replaced or
        /// rejected before the WhatIf stop, so WhatIf still reports that conflict. Any failure
        /// after creation drops the new database and rethrows.
        /// </summary>
        public void CreateEmptyDB(string strDBDirectory)
        {
            if (string.IsNullOrEmpty(Command.ConnectionString)) { throw new Exception("No connection string defined."); }
            if (string.IsNullOrEmpty(DatabaseName)) { throw new Exception("No database name or initial catalog specified."); }
            
            Command.Progress[ProgressType.Action].Increase();
            DropExistingDatabaseIfRequired();

            if (Command.WhatIf)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                Output.Print("Would create an empty database '" + DatabaseName + "' successfully.");
                return;
            }

            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Analyzing package dependencies...");
            var manager = new DependencyManager(Command, Output);
            // The initial scripts run in the reverse of the order returned by
            // GetInstalledDependenciesWithoutIgnoredPackages.
            var dependencies = manager.GetInstalledDependenciesWithoutIgnoredPackages().Reverse().ToList();
            ScriptExecutor scriptExecutor;

            try
            {
                Command.Progress[ProgressType.Action].Increase();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Creating database '" + DatabaseName + "'...");
                
                // The create script cannot run inside a database that does not exist yet, so a
                // clone of Command receives the master connection string. Cloning leaves the
                // shared Command unchanged for the later steps.
                Command masterCommand = Command.Clone();
                masterCommand.InputConnectionString = MasterConnectionString;
                scriptExecutor = new ScriptExecutor(masterCommand, Output);
                // The template and directories depend on the server edition read inside
                // GetCreateDatabaseBatchScript. Command.CreateDirectory becomes the 1/0 flag
                // passed to the script.
                var createScript = GetCreateDatabaseBatchScript(strDBDirectory, Command.CreateDirectory);
                scriptExecutor.ExecuteBatchScript(createScript, true);

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Created database '" + DatabaseName + "' successfully.");
            }
            catch(Exception ex)
            {
                // A creation failure is logged with its message and replaced by an exception
                // naming the server from the master connection string. The original exception is
                // not attached, and no drop is attempted here.
                Command.Progress[ProgressType.Action].SetToTotal();
                Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], "Creating database '" + DatabaseName + "' failed. Reason: " + ex.Message);
                var csProvider = new ConnectionStringProvider(MasterConnectionString);
                throw new Exception("Creating database '" + DatabaseName + "' on host '" + csProvider.Server + "' failed.");
            }

            try
            {
                // From here on, the executor is built from Command itself instead of the master
                // clone.
                scriptExecutor = new ScriptExecutor(Command, Output);
                Command.Progress[ProgressType.Action].Increase();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing sql initial files of all installed components...");
                scriptExecutor.ExecuteSQLInitialScripts(dependencies);

                if (!string.IsNullOrWhiteSpace(Command.RestoreSQLScript))
                {
                    // RestoreSQLScript is either a file path or inline SQL. The file may hold a
                    // JSON list of named scripts or plain SQL. When no file exists at that path,
                    // the value itself is executed.
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], "Executing restore sql script...");
                    foreach (var script in GetRestoreScripts())
                    {
                        scriptExecutor.ExecuteBatchScript(script.Item2, true);
                    }
                }

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Created empty database '" + DatabaseName + "' successfully.");
            }
            catch
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Removing created database '" + DatabaseName + "' because of previous errors...");
                // Clearing every pool closes idle pooled connections this process still holds to
                // the new database, so they do not keep it in use while it is dropped.
                SqlConnection.ClearAllPools();
                Command masterCommand = Command.Clone();
                masterCommand.InputConnectionString = MasterConnectionString;
                scriptExecutor = new ScriptExecutor(masterCommand, Output);
                var dropScript = GetDropDatabaseBatchScript();
                if (!Command.WhatIf)
                {
                    scriptExecutor.ExecuteBatchScript(dropScript, true);
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' successfully removed.");
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' can be removed.");
                }

                // After a successful drop, the original exception is rethrown unchanged. If the
                // drop itself throws, that exception propagates instead.
                throw;
            }
        }

        /// <summary>
        /// Performs the full install. It validates the input, replaces or rejects an existing
        /// database, loads the installed packages with their models and SQL objects, and creates
        /// the database from master. It then runs the initial and begin scripts, the transactional
        /// install, and the end and load scripts. An empty package list stops before anything is
        /// created, and any failure after creation drops the database again.
        /// </summary>
        public void CreateDB(string strDBDirectory)
        {
            if (string.IsNullOrEmpty(Command.ConnectionString)) { throw new Exception("No connection string defined."); }
            if (string.IsNullOrEmpty(DatabaseName)) { throw new Exception("No database name or initial catalog specified."); }

            Command.Progress[ProgressType.Action].Increase();
            DropExistingDatabaseIfRequired();

            if (Command.WhatIf)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Creating the database '" + DatabaseName + "' can be successfull.");
                return;
            }

            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Analyzing package dependencies...");
            var manager = new DependencyManager(Command, Output);

            var packages = manager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!packages.Any()) { throw new Exception("No packages found."); }
            // packages keeps the dependency manager's order and feeds the repositories and data
            // loading. dependencies is its reverse and drives the script phases, the model steps
            // and the SQL objects.
            var dependencies = packages.Reverse().ToList();

            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Reading model files...");
            // Both repositories are stored on the instance because ExecuteCreateDBTransaction
            // reads them when building its transactional ScriptExecutor, so they must be filled
            // before that call.
            ModelRepository = new DataModelRepository(Command, packages);

            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Reading sql object files...");
            SQLObjectRepository = new SQLObjectRepository(Command, packages);

            ScriptExecutor scriptExecutor;

            try
            {
                Command.Progress[ProgressType.Action].Increase();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Creating database '" + DatabaseName + "'...");

                Command masterCommand = Command.Clone();
                masterCommand.InputConnectionString = MasterConnectionString;
                scriptExecutor = new ScriptExecutor(masterCommand, Output);
                var createScript = GetCreateDatabaseBatchScript(strDBDirectory, Command.CreateDirectory);
                scriptExecutor.ExecuteBatchScript(createScript, true);

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Created database '" + DatabaseName + "' successfully.");
            } catch(Exception ex)
            {
                Command.Progress[ProgressType.Action].SetToTotal();
                Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], "Creating database '" + DatabaseName + "' failed. Reason: " + ex.Message);
                var csProvider = new ConnectionStringProvider(MasterConnectionString);
                throw new Exception("Creating database '" + DatabaseName + "' on host '" + csProvider.Server + "' failed.");
            }

            try
            {
                scriptExecutor = new ScriptExecutor(Command, Output);
                Command.Progress[ProgressType.Action].Increase();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing sql initial files of all installed components...");
                scriptExecutor.ExecuteSQLInitialScripts(dependencies);

                Command.Progress[ProgressType.Action].Increase();
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing sql begin files of all installed components...");
                // The initial and begin scripts run through the non-transactional executor before
                // ExecuteCreateDBTransaction opens its transaction.
                scriptExecutor.ExecuteSQLBeginScripts(dependencies);

                // The transactional install completes before the end and load scripts, which run
                // on the same executor used for the begin scripts. An exception from either step
                // reaches the catch below.
                ExecuteCreateDBTransaction(packages, dependencies);
                ExecutePostTransactionScripts(scriptExecutor, dependencies);

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Created database '" + DatabaseName + "' successfully.");
            }
            catch
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Removing created database '" + DatabaseName + "' because of previous errors...");
                // The pools are cleared first, so connections left open by the failed transaction
                // or scripts do not hold the database while it is dropped.
                SqlConnection.ClearAllPools();
                Command masterCommand = Command.Clone();
                masterCommand.InputConnectionString = MasterConnectionString;
                scriptExecutor = new ScriptExecutor(masterCommand, Output);
                var dropScript = GetDropDatabaseBatchScript();
                if (!Command.WhatIf)
                {
                    scriptExecutor.ExecuteBatchScript(dropScript, true);
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' successfully removed.");
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' can be removed.");
                }
                throw;
            }
        }

        /// <summary>
        /// Checks the given name or, when none is given, the database named in
        /// Command.ConnectionString, while the server is always the one in the master form of
        /// InputConnectionString. A missing database is signalled by throwing CommandLineException
        /// with Result.DatabaseNotFound instead of returning false. An existing one only prints a
        /// message.
        /// </summary>
        public void ExistsDB(string strDatabaseName)
        {
            if (string.IsNullOrWhiteSpace(strDatabaseName)) { strDatabaseName = ConnectionStringProvider.GetDatabaseName(Command.ConnectionString); }
            if (string.IsNullOrWhiteSpace(strDatabaseName)) { throw new Exception("No database name defined as argument or in the connectionstring."); }

            if (!ExistsDBInternal(strDatabaseName)) { throw new CommandLineException(Result.DatabaseNotFound, "Database '" + strDatabaseName + "' doesn't exist (" + ConnectionStringProvider.GetObfuscatedConnectionString(MasterConnectionString) + ")."); }

            Output.Print("Database '" + strDatabaseName + "' does exist (" + ConnectionStringProvider.GetObfuscatedConnectionString(MasterConnectionString) + ").");
     
        }

        /// <summary>
        /// Drops DatabaseName after confirming it exists; in WhatIf mode it only prints. Any error,
        /// including the not-found case, is rethrown as a new exception that has the reason in its
        /// message but no inner exception. Command.ReplaceDatabase plays no part here.
        /// </summary>
        public void DropDB()
        {
            if (string.IsNullOrEmpty(Command.ConnectionString)) { throw new Exception("No connection string defined."); }
            if (string.IsNullOrEmpty(DatabaseName)) { throw new Exception("No database name or initial catalog specified."); }

            Command.Progress[ProgressType.Action].Increase();
            try
            {
                if (!ExistsDBInternal(DatabaseName)) { throw new Exception("Database '" + DatabaseName + "' doesn't exist."); }

                if (!Command.WhatIf)
                {
                    DropDBInternal();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' successfully dropped.");
                }
                else
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Database '" + DatabaseName + "' will be dropped.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Dropping database '" + DatabaseName + "' failed. Reason: " + ex.Message);
            }

        }

        /// <summary>
        /// Runs the Kill.sql template, formatted with DatabaseName, over Command.ConnectionString
        /// rather than the master connection. The command keeps SqlCommand's default timeout. The
        /// handler is attached after Open and prints only non-blank messages at trace level,
        /// without advancing the step counter.
        /// </summary>
        public void KillingOtherConnections()
        {
            var strScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.Kill.sql");
            strScriptContent = string.Format(strScriptContent, DatabaseName);

            using (SqlConnection conn = new SqlConnection(Command.ConnectionString))
            {
                conn.Open();
                conn.InfoMessage += new SqlInfoMessageEventHandler(delegate (object sender, SqlInfoMessageEventArgs args)
                {
                    if (!string.IsNullOrWhiteSpace(args.Message)) { Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], args.Message); }
                });

                var dbCommand = conn.CreateCommand();
                foreach(var batchScript in ScriptExecutor.SplitBatchScript(strScriptContent))
                {
                    dbCommand.CommandText = batchScript;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Sleeps up to WaitLoops times for WaitTime seconds each, so 5 loops of 60 seconds block
        /// for at most 300 seconds. With CheckWaitResource and a positive baseline, the instance
        /// size is read before each sleep. The wait ends once a non-negative reading falls below
        /// the baseline. A missing config, non-positive counts, an empty connection string or an
        /// empty ServerName return at once.
        /// </summary>
        private void WaitForRestoreDatabase(JSONRestoreDatabaseConfig config, string strConnectionString, int nInitialSize)
        {
            if (config == null) { return; }
            if (config.WaitLoops < 1) { return; }
            if (config.WaitTime < 1) { return; }
            if (string.IsNullOrEmpty(strConnectionString)) { return; }
            if (string.IsNullOrEmpty(config.ServerName)) { return; }

            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "Wait for database resource '" + config.ServerName + "'...");

            Command.Progress[ProgressType.Step].Initialize(1);
            Command.Progress[ProgressType.Step].Increase();
            for (int i = 0; i < config.WaitLoops; i++)
            {
                // Sizes are compared only when a baseline exists. With a baseline of 500 and
                // readings of 500, 520 and 480, the loop sleeps twice and returns on the third
                // check. A negative reading never ends the wait.
                if (config.CheckWaitResource && nInitialSize > 0)
                {
                    var currentSize = AzureSQLManager.GetManagedInstanceCurrentSize(Command, Output, strConnectionString, config.ServerName);
                    if(currentSize >= 0 && currentSize < nInitialSize) {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Stop waiting because current size of resource '{config.ServerName}' is {currentSize}GB and now below of the initial size of {nInitialSize}GB.");
                        return;
                    }
                }
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Wait {config.WaitTime} seconds for resource '{config.ServerName}' to restore database ({i + 1}/{config.WaitLoops})...");
                // WaitTime is in seconds, hence the factor of 1000 for Thread.Sleep. The calling
                // thread is blocked for each interval.
                System.Threading.Thread.Sleep(config.WaitTime * 1000);
            }
        }

        /// <summary>
        /// Returns (name, SQL) pairs: Item1 is printed before each run and Item2 is the text
        /// executed. A JSON parse failure is swallowed, so the file's raw text becomes the single
        /// script. A parsed empty array returns an empty list, which callers report as 'No load
        /// scripts found'.
        /// </summary>
        private IList<Tuple<string, string>> GetRestoreScripts()
        {
            if (string.IsNullOrWhiteSpace(Command.RestoreSQLScript)) { return new List<Tuple<string, string>>(); }
            string strLoadScript = Command.RestoreSQLScript;

            if (File.Exists(Command.RestoreSQLScript))
            {
                strLoadScript = File.ReadAllText(Command.RestoreSQLScript);

                try
                {
                    return GalmeZo.Common.JSONSerialiser.GetObject<JSONSQLScript[]>(strLoadScript).Select(s => new Tuple<string, string>(s.Name, s.Content)).ToList();
                }
                catch { }
            }

            return new List<Tuple<string, string>>() { new Tuple<string, string>("Load script", strLoadScript) };
        }

        /// <summary>
        /// Accepts only a path. An empty argument, a path that does not exist or JSON that fails to
        /// parse all yield a new JSONRestoreDatabaseConfig, with no message printed. Unlike
        /// GetRestoreScripts, inline text is never parsed.
        /// </summary>
        private JSONRestoreDatabaseConfig GetRestoreDatabaseConfig(string strConfig)
        {
            if (string.IsNullOrWhiteSpace(strConfig)) { return new JSONRestoreDatabaseConfig(); }

            if (File.Exists(strConfig))
            {
                string strConfigFile = File.ReadAllText(strConfig);

                try
                {
                    return GalmeZo.Common.JSONSerialiser.GetObject<JSONRestoreDatabaseConfig>(strConfigFile);
                }
                catch { }
            }

            return new JSONRestoreDatabaseConfig();
        }

        /// <summary>
        /// Queries sys.databases on the master connection, passing the name as a parameter rather
        /// than splicing it into the SQL. ExecuteScalar returns null when no row matches, which
        /// gives false. How case is compared follows the server's collation.
        /// </summary>
        public bool ExistsDBInternal(string strDatabaseName)
        {
            if (string.IsNullOrEmpty(MasterConnectionString)) { throw new Exception("No valid connection string to check if the database already exists."); }

            using (SqlConnection conn = new SqlConnection(ConnectionStringProvider.ConvertToStandardConnectionString(MasterConnectionString)))
            {
                conn.Open();

                var dbCommand = conn.CreateCommand();
                dbCommand.CommandTimeout = ConnectionStringProvider.GetDefaultCommandTimeout(MasterConnectionString);
                dbCommand.CommandText = "SELECT database_id FROM sys.databases WHERE Name = @dbName";
                dbCommand.Parameters.AddWithValue("@dbName", strDatabaseName);
                return dbCommand.ExecuteScalar() != null;
            }
        }

        /// <summary>
        /// Clears every connection pool in the process, so idle pooled connections do not block the
        /// drop. It then runs the DropDatabase template from a master clone of Command. Callers
        /// check existence and WhatIf beforehand; this method checks neither.
        /// </summary>
        public void DropDBInternal()
        {
            SqlConnection.ClearAllPools();
            Command masterCommand = Command.Clone();
            masterCommand.InputConnectionString = MasterConnectionString;
            ScriptExecutor scriptExecutor = new ScriptExecutor(masterCommand, Output);
            var dropScript = GetDropDatabaseBatchScript();
            scriptExecutor.ExecuteBatchScript(dropScript, true);
        }

        private void CreatePlaceholderBakFile(string strPlaceholderBakFile, string strBakFile, string[] backupFiles)
        {
            if (string.IsNullOrWhiteSpace(strPlaceholderBakFile)) { return; }
            var size = AzureBlobStorageManager.GetBlobStorageFileSize(Command, Output, backupFiles);
            try
            {
                if (File.Exists(strPlaceholderBakFile))
                {
                      Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Placeholder file '{strPlaceholderBakFile}' already exists. It will be removed to create the current file.");
                      File.Delete(strPlaceholderBakFile);
                }

                var json = GalmeZo.Common.JSONSerialiser.GetSerializedJSONObject(new JSONBakFilePlaceholder
                {
                    Name = Path.GetFileName(strBakFile),
                    Paths = backupFiles,
                    Size = size
                }, false);

                File.WriteAllText(strPlaceholderBakFile, json);

                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Successfully created placeholder file '" + strPlaceholderBakFile + "' for file '" + strBakFile + "'.");
            } catch (Exception ex)
            {
                Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], "Failed to create placeholder file '" + strPlaceholderBakFile + "' for file '" + strBakFile + "'. Reason: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Enforces the precondition of both create methods. If the database does not exist,
        /// nothing happens. If it exists and ReplaceDatabase is set, it is dropped, or only
        /// announced under WhatIf. If it exists without ReplaceDatabase, the action completes and
        /// an exception stops creation. A failed drop is logged with its reason and rethrown as a
        /// new exception without it.
        /// </summary>
        private void DropExistingDatabaseIfRequired()
        {
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Checking for existing database '" + DatabaseName + "'.");
            if (ExistsDBInternal(DatabaseName))
            {
                if (Command.ReplaceDatabase)
                {
                    Command.Progress[ProgressType.Step].Initialize(1);
                    Command.Progress[ProgressType.Step].Increase();

                    if (Command.WhatIf)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], "Existing database '" + DatabaseName + "' will be dropped...");
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], "Dropping existing database '" + DatabaseName + "'...");
                        try
                        {
                            DropDBInternal();
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], "Database '" + DatabaseName + "' successfully dropped.");
                        }
                        catch (Exception ex)
                        {
                            Command.Progress[ProgressType.Action].SetToTotal();
                            Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], "Dropping existing database '" + DatabaseName + "' failed. Reason: " + ex.Message);
                            throw new Exception("Dropping existing database '" + DatabaseName + "' failed.");
                        }
                    }
                }
                else
                {
                    Command.Progress[ProgressType.Action].SetToTotal();
                    throw new Exception("Database '" + DatabaseName + "' already exists.");
                }
            }
        }

        /// <summary>
        /// Formats CreateApplicationPoolLogin.sql with the pool name as {0} and runs it over
        /// Command. Only a null name reaches the caller as an exception. A missing -cs option
        /// prints info, and script errors and exceptions both become warnings. An empty name is not
        /// rejected and is passed into the template as is.
        /// </summary>
        public void CreateApplicationPoolLogin(string strApplicationPoolName)
        {
            if (strApplicationPoolName == null) { throw new ArgumentNullException("strApplicationPoolName"); }

            if (string.IsNullOrEmpty(Command.InputConnectionString)) 
            { 
                Output.Print(OutputLevel.Info, "No connectionstring option (-cs) specified. Can't create the sql login for the application pool '" + strApplicationPoolName + "'."); 
                return;
            }

            try
            {
                var strCreateScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.CreateApplicationPoolLogin.sql");
                var strScriptContent = string.Format(strCreateScriptContent, strApplicationPoolName);
                ScriptExecutor scriptExecutor = new ScriptExecutor(Command, Output);
                scriptExecutor.ExecuteBatchScript(strScriptContent, true);

                // The executor's error flag and a thrown exception are handled separately, but
                // both end in a warning and neither stops the caller.
                if(!scriptExecutor.HasExecutionError)
                {
                    Output.Print(OutputLevel.Info, "Successfully created the sql login for the application pool '" + strApplicationPoolName + "'.");
                } else
                {
                    Output.Print(OutputLevel.Warning, "Failed to create the sql login for the application pool '" + strApplicationPoolName + "'.");
                }


            } catch(Exception ex)
            {
                Output.Print(OutputLevel.Warning, "Failed to create the sql login for the application pool '" + strApplicationPoolName + "'. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the cleanup template for one package from the models and SQL objects of all
        /// installed packages. Entities of that package count only when their Type is Data or Code.
        /// Both entities and SQL objects are split into those that nothing overrides, passed as
        /// Entities and SQLObjects, and overridden ones, passed as IgnoredEntities and
        /// IgnoredSQLObjects, each keyed by the item and mapped to its overriders.
        /// </summary>
        public void GeneratePackageCleanupScript(string strPackageId, string strFilename)
        {
            if (string.IsNullOrWhiteSpace(strPackageId)) { throw new Exception("No package id defined."); }
            var manager = new DependencyManager(Command, Output);
            var packages = manager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!packages.Any()) { throw new Exception("No packages found."); }
            IModelRepository modelRepository = new DataModelRepository(Command, packages);
            // Package ids match case-insensitively, so 'My.Pkg' and 'my.pkg' select the same
            // items. A null Type compares as the enum's default value through GetValueOrDefault.
            var entities = modelRepository.GetEntities().Where(entity => {
                if (entity.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase))
                {
                    if (entity.Type.GetValueOrDefault() == TableType.Data || entity.Type.GetValueOrDefault() == TableType.Code)
                    {
                        return !modelRepository.GetOverridenEntities(entity).Any();
                    }
                }
                return false;
            }).ToList();
            // This applies the same filter with the override test negated, so each matching entity
            // lands in one list or the other.
            var entitiesOverriden = modelRepository.GetEntities().Where(entity => {
                if (entity.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase))
                {
                    if (entity.Type.GetValueOrDefault() == TableType.Data || entity.Type.GetValueOrDefault() == TableType.Code)
                    {
                        return modelRepository.GetOverridenEntities(entity).Any();
                    }
                }
                return false;
            }).ToList();

            var sqlObjectRepository = new SQLObjectRepository(Command, packages);
            // SQL objects have no type filter. Every object of the package is taken and split by
            // whether GetOverridenSQLObjects returns anything.
            ICollection<SQLObjects.Model.SQLObject> sqlObjects = sqlObjectRepository.GetSQLObjects().Where(s => s.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && !sqlObjectRepository.GetOverridenSQLObjects(s).Any()).ToList();
            ICollection<SQLObjects.Model.SQLObject> sqlObjectsOverriden = sqlObjectRepository.GetSQLObjects().Where(s => s.PackageId.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && sqlObjectRepository.GetOverridenSQLObjects(s).Any()).ToList();
            
            var packageCleanUp = new PackageCleanupScriptTemplate()
            {
                PackageId = strPackageId,
                SQLObjects = sqlObjects,
                Entities = entities,
                IgnoredEntities = entitiesOverriden.Select(e => new { Entity = e, Overriden = modelRepository.GetOverridenEntities(e) }).ToDictionary(e => e.Entity, e => e.Overriden),
                IgnoredSQLObjects = sqlObjectsOverriden.Select(s => new { SQLObject = s, Overriden = sqlObjectRepository.GetOverridenSQLObjects(s) }).ToDictionary(s => s.SQLObject, s => s.Overriden)
            };
            // Without a file name, the rendered script goes to Output and nothing is written to
            // disk.
            if (string.IsNullOrWhiteSpace(strFilename))
            {
                Output.Print(packageCleanUp.TransformText());
                return;
            }
            // The target directory must already exist, since none is created. An existing file is
            // deleted and the script is written fresh.
            var directory = new FileInfo(strFilename).Directory;
            if (directory?.Exists != true)
            {
                throw new Exception("Target directory for " + strFilename + " does not exist.");
            }
            if (File.Exists(strFilename))
            {
                File.Delete(strFilename);
            }
            File.WriteAllText(strFilename, packageCleanUp.TransformText());
            Output.Print("Generated package cleanup script for component " + strPackageId + " at " + strFilename);
        }

        /// <summary>
        /// Installs models, SQL objects and data inside one SqlTransaction on
        /// Command.ConnectionString. dependencies, in the original package order, feeds the
        /// preloads and data loading. dbDependencies, in reversed order, feeds the transaction
        /// scripts, models and SQL objects. Data containers are preloaded on background tasks: base
        /// data loads while the SQL objects, relations and indexes install, standard data during
        /// the base-data step, and initial data during the standard-data step. Success commits,
        /// while any exception rolls back, completes the progress and rethrows.
        /// </summary>
        private void ExecuteCreateDBTransaction(ICollection<PackageEntry> dependencies, IList<PackageEntry> dbDependencies)
        {
            using (SqlConnection conn = new SqlConnection(Command.ConnectionString))
            {
                // Server info messages are hooked only in verbose mode. Text matching
                // SQL_MODULE_WARNING_IGNORE_REGEX is removed, and whatever is not blank is printed
                // at trace level.
                if (Command.Verbose)
                {
                    conn.InfoMessage += new SqlInfoMessageEventHandler((object _, SqlInfoMessageEventArgs args) =>
                    {
                        var strMessage = Constants.SQL_MODULE_WARNING_IGNORE_REGEX.Replace(args.Message, string.Empty);
                        if(!string.IsNullOrWhiteSpace(strMessage))
                        {
                            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], strMessage);
                        }
                    });
                }

                conn.Open();
                SqlTransaction transaction = conn.BeginTransaction();
                Task<Container> preloadBaseData = null;
                Task<Container> preloadStandardData = null;
                Task<Container> preloadInitialData = null;
                // The executor receives the open connection, the transaction and both
                // repositories. Commit and rollback below read scriptExecutor.Transaction rather
                // than the local transaction variable.
                ScriptExecutor scriptExecutor = new ScriptExecutor(Command, Output, conn, transaction, ModelRepository, SQLObjectRepository);

                try
                {
                    Command.Progress[ProgressType.Action].Increase();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing transaction begin files of all installed components...");
                    scriptExecutor.ExecuteSQLTransactionBeginScripts(dbDependencies);

                    Command.Progress[ProgressType.Action].Increase();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing tables...");
                    scriptExecutor.ExecuteModels(dbDependencies, ModelAction.Model, true);

                    Command.Progress[ProgressType.Action].Increase();
                    if (scriptExecutor.ExistsLegacyInfrastructure())
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Updating legacy infrastructure with model data...");
                        scriptExecutor.ExecuteModels(dbDependencies, ModelAction.LegacyInfrastructure, true);
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No legacy infrastructure found to update.");
                    }

                    if (!Command.IgnoreBaseData)
                    {
                        // The base-data preload starts here on a thread-pool task, so it reads
                        // while the later steps install on this thread. The lambda captures the
                        // same scriptExecutor that the main thread keeps using.
                        preloadBaseData = Task.Run(() => scriptExecutor.PreLoadContainer(dependencies, "Base"));
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    if (!Command.IgnoreSQLObjects)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing sql objects...");
                        scriptExecutor.ExecuteSQLObjects(dbDependencies, false, Command.IgnoreIndexes);
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing sql objects disabled.");
                    }

                    // Relations and indexes are combined into one flags value, so a single
                    // ExecuteModels call installs both. With only IgnoreIndexes set, model is
                    // Relation and the message reads 'Installing relations...'. With both ignored,
                    // model stays None and the call is skipped.
                    List<string> strModels = new List<string>();
                    var model = ModelAction.None;
                    if (!Command.IgnoreRelations)
                    {
                        strModels.Add("relations");
                        model |= ModelAction.Relation;
                    }

                    if (!Command.IgnoreIndexes)
                    {
                        strModels.Add("indexes");
                        model |= ModelAction.Index;
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    if (model != ModelAction.None)
                    {
                        var strMessage = string.Join(" and ", strModels);
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing " + strMessage + "...");
                        scriptExecutor.ExecuteModels(dbDependencies, model, true);
                    }

                    if (Command.IgnoreRelations)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing relations disabled.");
                    }

                    if (Command.IgnoreIndexes)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing indexes disabled.");
                    }

                    if (!Command.IgnoreStandardData)
                    {
                        preloadStandardData = Task.Run(() => scriptExecutor.PreLoadContainer(dependencies, "Standard"));
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    // Result blocks until the preload finishes. A failed preload rethrows as an
                    // AggregateException, which sends control to the rollback below.
                    if (preloadBaseData != null)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing base data...");
                        var baseContainer = preloadBaseData.Result;
                        scriptExecutor.ExecuteData(baseContainer);
                    }
                    else if (!Command.IgnoreBaseData)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing base data...");
                        scriptExecutor.ExecuteBaseData(dependencies);
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing base data disabled.");
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    // Initial data is preloaded only in this branch, started just before the wait
                    // for the standard container so that it overlaps ExecuteStandardData. Without
                    // standard data, initial data loads synchronously through ExecuteInitialData.
                    // Both branches advance the action counter once for the initial-data step, so
                    // the total number of steps is the same either way.
                    if (preloadStandardData != null)
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing standard data...");

                        if (!Command.IgnoreInitialData)
                        {
                            preloadInitialData = Task.Run(() => scriptExecutor.PreLoadContainer(dependencies, "Initial"));
                        }

                        var standardContainer = preloadStandardData.Result;
                        scriptExecutor.ExecuteStandardData(standardContainer);

                        Command.Progress[ProgressType.Action].Increase();
                        if (preloadInitialData != null)
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing initial data...");
                            var initialContainer = preloadInitialData.Result;
                            scriptExecutor.ExecuteData(initialContainer);
                        }
                        else
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing initial data disabled.");
                        }
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing standard data disabled.");
                        Command.Progress[ProgressType.Action].Increase();
                        if (!Command.IgnoreInitialData)
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing initial data...");
                            scriptExecutor.ExecuteInitialData(dependencies);
                        }
                        else
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing initial data disabled.");
                        }
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    // Extra data is installed only when Command.DataType is set. DataPackageId is
                    // passed along in every case and appears in the message only when it is not
                    // empty.
                    if (!string.IsNullOrEmpty(Command.DataType))
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Installing data of type '" + Command.DataType + "'" + (string.IsNullOrEmpty(Command.DataPackageId) ? string.Empty : " of package Id '" + Command.DataPackageId + "'") + "...");
                        scriptExecutor.ExecuteData(dependencies, Command.DataType, Command.DataPackageId);
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No further data to install.");
                    }

                    Command.Progress[ProgressType.Action].Increase();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing transaction end files of all installed components...");
                    scriptExecutor.ExecuteSQLTransactionEndScripts(dbDependencies);

                    Command.Progress[ProgressType.Action].Increase();
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Updating package versions in the database...");
                    // The version script from DatabaseVersionManager runs on the transactional
                    // executor before the commit below.
                    var versionManager = new DatabaseVersionManager(Command, Output);
                    scriptExecutor.ExecuteBatchScript(versionManager.GetDBVersionScript());

                    Command.Progress[ProgressType.Action].Increase();
                    // The legacy version is updated only when a legacy version table exists and
                    // the licence has a non-blank Release. Otherwise a message is printed and the
                    // install continues.
                    if (scriptExecutor.ExistsLegacyInfrastructureVersion())
                    {
                        var licenceManager = new LicenceManager(Command, Output);
                        var licence = licenceManager.GetLicence();
                        if (!string.IsNullOrWhiteSpace(licence?.Release))
                        {
                            var strRelease = licence.Release;
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Updating version for legacy infrastructure...");
                            scriptExecutor.UpdateLegacyInfrastructureVersion(strRelease);
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Version for legacy infrastructure updated (" + strRelease + ").");
                        }
                        else
                        {
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Version for legacy infrastructure cancelled (no valid licence found).");
                        }
                    }
                    else
                    {
                        Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No legacy infrastructure version table found to update.");
                    }

                    // SqlTransaction.Connection is null once a transaction has completed, so this
                    // skips a commit when the transaction is no longer active.
                    SqlTransaction t = scriptExecutor.Transaction;
                    if (t?.Connection != null)
                    {
                        t.Commit();
                    }
                }
                catch
                {
                    // A rollback is attempted only while the transaction is still active. The
                    // exception is then rethrown, and CreateDB responds by dropping the database.
                    SqlTransaction t = scriptExecutor.Transaction;
                    if (t?.Connection != null)
                    {
                        t.Rollback();
                    }

                    Command.Progress[ProgressType.Action].SetToTotal();
                    Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], "Creating database '" + DatabaseName + "' failed.");

                    throw;
                }
                finally
                {
                    // The finally block runs on both success and failure. Tasks that were never
                    // awaited, such as the base preload when a model step throws first, are still
                    // checked, so their faults are logged as warnings.
                    ObserveBackgroundTask(preloadBaseData);
                    ObserveBackgroundTask(preloadStandardData);
                    ObserveBackgroundTask(preloadInitialData);
                }
            }
        }

        /// <summary>
        /// Runs after the commit. First the SQL end scripts of all dependencies run on the passed
        /// executor, then the load scripts from GetRestoreScripts run on a fresh executor that
        /// continues past errors. Collected load-script errors become one exception carrying the
        /// count, which CreateDB's catch answers by dropping the database.
        /// </summary>
        private void ExecutePostTransactionScripts(ScriptExecutor scriptExecutor, IList<PackageEntry> dbDependencies)
        {
            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing sql end files of all installed components...");
            scriptExecutor.ExecuteSQLEndScripts(dbDependencies);

            Command.Progress[ProgressType.Action].Increase();
            var strLoadScripts = GetRestoreScripts();

            if (strLoadScripts.Count > 0)
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing load scripts...");

                var scriptExecutor2 = new ScriptExecutor(Command, Output) { StopExecutingAfterFirstError = false };
                Command.Progress[ProgressType.Step].Initialize(strLoadScripts.Count);

                foreach (var script in strLoadScripts)
                {
                    Command.Progress[ProgressType.Step].Increase();
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Executing '" + script.Item1 + "'...");
                    scriptExecutor2.ExecuteBatchScript(script.Item2, true);
                }

                if (scriptExecutor2.HasExecutionError) { throw new Exception(string.Format("Executing loading scripts failed with {0} errors.", scriptExecutor2.ErrorCount)); }
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Load scripts executed.");
            }
            else
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No load scripts found.");
            }
        }

        /// <summary>
        /// A still-running task gets an OnlyOnFaulted continuation that logs its fault later,
        /// possibly after this method has returned. A finished faulted task is logged now, and null
        /// or successful tasks are ignored. Reading Task.Exception marks the fault as observed, so
        /// it does not surface later through TaskScheduler.UnobservedTaskException.
        /// </summary>
        private void ObserveBackgroundTask(Task task)
        {
            if (task == null) { return; }

            if (!task.IsCompleted)
            {
                task.ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        Output.Print(OutputLevel.Warning, "Background preload task failed: " + t.Exception.Flatten().Message);
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
                return;
            }

            if (task.IsFaulted)
            {
                Output.Print(OutputLevel.Warning, "Background preload task failed: " + task.Exception?.Flatten().Message);
            }
        }

        private static bool IsUri(string strDumpFile)
        {
            return Uri.TryCreate(strDumpFile, UriKind.Absolute, out Uri uri) && !uri.IsFile;
        }

        /// <summary>
        /// Reads the edition, default data path and default log path as one row from the master
        /// connection. The edition goes through ToString, so a DBNull edition becomes an empty
        /// string. The paths use 'as string' and become null when the server returns NULL.
        /// </summary>
        private (string, string, string) GetServerInfo()
        {
            if (string.IsNullOrEmpty(MasterConnectionString)) { throw new Exception("No valid connection string to check if the database already exists."); }

            using (SqlConnection conn = new SqlConnection(ConnectionStringProvider.ConvertToStandardConnectionString(MasterConnectionString)))
            {
                conn.Open();

                var dbCommand = conn.CreateCommand();
                dbCommand.CommandTimeout = ConnectionStringProvider.GetDefaultCommandTimeout(MasterConnectionString);
                dbCommand.CommandText = "SELECT SERVERPROPERTY('Edition'), SERVERPROPERTY('InstanceDefaultDataPath'), SERVERPROPERTY('InstanceDefaultLogPath')";

                using(var dataReader = dbCommand.ExecuteReader())
                {
                    if (!dataReader.Read()) { throw new Exception("Failed to read server properties."); }
                    string strEdition = dataReader.GetValue(0)?.ToString();
                    string strInstanceDefaultDataPath = dataReader.GetValue(1) as string;
                    string strInstanceDefaultLogPath = dataReader.GetValue(2) as string;
                    return (strEdition, strInstanceDefaultDataPath, strInstanceDefaultLogPath);
                }
            }
        }

        /// <summary>
        /// Chooses the template by edition. 'SQL Azure', compared case-insensitively, gets
        /// CreateAzureDatabase.sql with both directories left null. Other editions get
        /// CreateDatabase.sql, using strDBDirectory for both files when it is given and the
        /// instance defaults otherwise. The arguments are {0} name, {1} data directory, {2} log
        /// directory and {3} 1 or 0. With strDBDirectory 'D:\db', both files go to D:\db.
        /// </summary>
        private string GetCreateDatabaseBatchScript(string strDBDirectory, bool bCreateSubDirectory)
        {
            if (string.IsNullOrEmpty(DatabaseName)) { throw new Exception("No valid database name defined."); }
            (string strServerEdition, string strInstanceDefaultDataPath, string strInstanceDefaultLogPath) = GetServerInfo();
            string strDataDirectory = null;
            string strLogDirectory = null;
            string strScriptTemplate;

            if (strServerEdition.Equals("SQL Azure", StringComparison.OrdinalIgnoreCase))
            {
                strScriptTemplate = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.CreateAzureDatabase.sql");
            }
            else
            {
                strDataDirectory = string.IsNullOrEmpty(strDBDirectory) ? strInstanceDefaultDataPath : strDBDirectory;
                strLogDirectory = string.IsNullOrEmpty(strDBDirectory) ? strInstanceDefaultLogPath : strDBDirectory;
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Using directory '" + strDataDirectory + "' for storing data file and directory '" + strLogDirectory + "' for the log file.");
                strScriptTemplate = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.CreateDatabase.sql");
            }

            return string.Format(strScriptTemplate, DatabaseName, strDataDirectory, strLogDirectory, bCreateSubDirectory ? 1 : 0);
        }

        /// <summary>
        /// Fills the DropDatabase template with the name as {0}. Every caller in this class runs
        /// the result on a master clone of Command.
        /// </summary>
        private string GetDropDatabaseBatchScript()
        {
            if (string.IsNullOrEmpty(DatabaseName)) { throw new Exception("No valid database name defined."); }
            return string.Format(AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.DropDatabase.sql"), DatabaseName);
        }

        /// <summary>
        /// Builds the backup SQL and returns the final target list through backupFiles. The
        /// arguments are {0} database name, {1} the comma-joined target clauses and {2} ',
        /// COMPRESSION' or empty. URL backups use AzureBackup.sql and may be striped. Disk backups
        /// use Backup.sql with the given paths unchanged.
        /// </summary>
        private string GetBackupScript(string strConnectionstring, string strDatabaseName, string[] bakFiles, bool bIsUri, out string[] backupFiles)
        {
            // ISNULL turns a missing 'backup compression default' row into -1. Any stored value, 0
            // or 1, counts as found and adds the COMPRESSION clause at the end.
            var strSqlServerDefaultCompression = "SELECT ISNULL((SELECT value FROM sys.configurations WHERE name = 'backup compression default'),-1)";
            int nCompressionDefault = -1;

            using (SqlConnection conn = new SqlConnection(ConnectionStringProvider.ConvertToStandardConnectionString(strConnectionstring)))
            {
                conn.Open();
                var sqlCommand = conn.CreateCommand();
                sqlCommand.CommandText = strSqlServerDefaultCompression;
                nCompressionDefault = (int)sqlCommand.ExecuteScalar();
            }

            var lstBackupFiles = new List<string>();
            string strScriptContent;
            string strBakFile;
            if (bIsUri)
            {
                strScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.AzureBackup.sql");
                var strDatabaseSizeScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.GetDatabaseSize.sql");
                // Only a single URL is considered for striping. A list of several URLs is used
                // exactly as given.
                if (bakFiles.Length == 1)
                {
                    double DatabaseSize;
                    using (SqlConnection conn = new SqlConnection(ConnectionStringProvider.ConvertToStandardConnectionString(strConnectionstring)))
                    {
                        conn.Open();
                        var sqlCommand = conn.CreateCommand();
                        sqlCommand.CommandText = string.Format(strDatabaseSizeScriptContent, strDatabaseName);
                        // GetDatabaseSize.sql receives the name as {0}, and its scalar is read as
                        // a double. The stripe count is the ceiling of that value divided by
                        // MAXSIZEDUMPINAZURE.
                        DatabaseSize = (double)sqlCommand.ExecuteScalar();
                    }
                    int NumberOfSplitedBackups = Convert.ToInt32(Math.Ceiling(DatabaseSize / MAXSIZEDUMPINAZURE));
                    if (NumberOfSplitedBackups > 1)
                    {
                        var uri = new Uri(bakFiles[0]);
                        var uriForBackup = new Uri(uri.Scheme+"://"+uri.Host+ string.Join(string.Empty, uri.Segments.Take(uri.Segments.Length - 1)));
                        var backupFile = uri.Segments.Last();
                        string strFileNameWithoutExtension = Path.GetFileNameWithoutExtension(backupFile);
                        string strFileExtension = Path.GetExtension(backupFile);
                        for (int counter = 0; counter < NumberOfSplitedBackups; counter++)
                        {
                            var backupFilePath = uriForBackup + strFileNameWithoutExtension + "_" + (counter + 1).ToString() + strFileExtension;
                            lstBackupFiles.Add(backupFilePath);
                        }
                    }
                    else
                    {
                        lstBackupFiles.Add(bakFiles[0]);
                    }
                }
                else
                {
                    lstBackupFiles.AddRange(bakFiles);
                }
                // Each URL becomes URL = N'<url>', and the clauses are joined with ', ', for
                // example URL = N'u1', URL = N'u2'.
                strBakFile = string.Join(", ", lstBackupFiles.Select(b => "URL = N'" + b + "'"));
            }
            else
            {
                lstBackupFiles.AddRange(bakFiles);
                // Disk targets become DISK = '<path>', joined the same way and using the paths
                // BackupDB already rooted.
                strBakFile = string.Join(", ", bakFiles.Select(b => "DISK = '" + b + "'"));
                strScriptContent = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.Backup.sql");
            }

            backupFiles = lstBackupFiles.ToArray();

            return string.Format(strScriptContent, strDatabaseName, strBakFile, (nCompressionDefault >= 0 ? ", COMPRESSION" : string.Empty));
        }
        
        /// <summary>
        /// Builds the restore SQL from AzureRestore.sql or Restore.sql. URL sources become URL =
        /// N'...'. Disk sources are rooted against Command.WorkingDirectory here and written as
        /// DISK = ''path'' with doubled single quotes. The arguments are {0} name, {1} sources, {2}
        /// 1 or 0 from bCreateSubDirectory, {3} data path, {4} log path and {5} next path, with
        /// null paths passed as empty strings.
        /// </summary>
        private string GetRestoreScript(string strDatabaseName, string[] bakFiles, bool bCreateSubDirectory, bool bIsUri, string strDataPath, string strLogPath, string strNextPath)
        {
            var strScriptContent = AssemblyResource.Read(bIsUri ? "GalmeZo.Database.ScriptTemplate.AzureRestore.sql" : "GalmeZo.Database.ScriptTemplate.Restore.sql");
            var strBackupFiles = bIsUri ? string.Join(", ", bakFiles.Select(s => "URL = N'" + s + "'")) : string.Join(", ", bakFiles.Select(s => "DISK = ''" + (!Path.IsPathRooted(s) ? Path.Combine(Command.WorkingDirectory, s) : s) + "''"));
            return string.Format(strScriptContent, strDatabaseName, strBackupFiles, bCreateSubDirectory ? 1 : 0, strDataPath ?? string.Empty, strLogPath ?? string.Empty, strNextPath ?? string.Empty);
        }
    }
}
