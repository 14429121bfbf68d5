/*
 * Runs package-supplied SQL against a SQL Server database: plain .sql files found under each
 * package's database directories, generated model DDL, SQL object definitions, migration scripts
 * and data files. Every script is split at GO lines by SplitBatchScript, and each piece runs on
 * its own through ExecuteStatements, which counts failures and uses StopExecutingAfterFirstError
 * and MaxErrors to decide whether to throw or carry on. Most work shares one open connection and
 * the Transaction passed in; when a failure leaves that transaction finished, the executor begins
 * a fresh one on the same connection. Initial, Begin and End scripts and parallel stored
 * procedures run on their own short-lived connections, outside that transaction. In Package
 * transaction mode, migration scripts get a child executor and transaction per package, committed
 * together with a version script only when the package ran cleanly.
 */
using GalmeZo.Common;
using GalmeZo.DataFile;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.DataApply;
using GalmeZo.DataFile.Model;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Database;
using GalmeZo.DataModel.Model;
using GalmeZo.Database.Common;
using GalmeZo.Database.Package;
using GalmeZo.Dependency.Common;
using GalmeZo.FormatTypes.Common;
using GalmeZo.SQLObjects;
using GalmeZo.SQLObjects.Common;
using GalmeZo.SQLObjects.Database;
using GalmeZo.SQLObjects.Model;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GalmeZo.Database
{
    /// <summary>
    /// Executes 'strScript' on the database using the supplied Command
    /// </summary>
    public class ScriptExecutor
    {
        /// <summary>
        /// Default error cap. It seeds _nMaxErrors and applies only when
        /// StopExecutingAfterFirstError is false; MaxErrors can replace it.
        /// </summary>
        private const int MAX_ERRORS = 100;
        /// <summary>
        /// Options for the GO splitter. Multiline lets ^ and $ match at every line, so a GO line is
        /// found anywhere in the script. IgnoreCase also accepts 'go'. ExplicitCapture stops the
        /// optional trailing-comment group from capturing, so Regex.Split does not add the comment
        /// text as an extra piece.
        /// </summary>
        private const RegexOptions REGEX_OPTIONS = RegexOptions.IgnoreCase
                                                 | RegexOptions.Multiline
                                                 | RegexOptions.ExplicitCapture
                                                 | RegexOptions.Compiled
                                                 | RegexOptions.Singleline
                                                 | RegexOptions.CultureInvariant;

        /// <summary>
        /// Chosen once in the constructor from Command.ApplyDataWithTSQLMerge and used by
        /// ExecuteData(Container) and ExecuteStandardData(Container); ExecuteMissingBaseData
        /// applies its changes without it.
        /// </summary>
        private readonly IDataApplyStrategy _dataApplyStrategy;
        /// <summary>
        /// Nullable, so a null limit means errors never stop execution by count. It is read only
        /// through MaxErrors.
        /// </summary>
        private int? _nMaxErrors = MAX_ERRORS;
        /// <summary>
        /// Backing field for ErrorCount. ExecuteStatements updates it with Interlocked.Increment
        /// because stored procedures can fail on several parallel threads at once.
        /// </summary>
        private int _errorCount;

        /// <summary>
        /// Set to true by the constructor. While true, the first failing statement or data apply
        /// throws; migration child executors turn it off so that errors inside a package
        /// accumulate.
        /// </summary>
        public bool StopExecutingAfterFirstError { get; set; }
        public int ErrorCount { get => _errorCount; private set => _errorCount = value; }
        /// <summary>
        /// Set to true by any failure and never set back to false after construction, so it reports
        /// whether anything failed since the executor was created.
        /// </summary>
        public bool HasExecutionError { get; private set; }
        public int? MaxErrors
        {
            // Under TransactionType.Statement the getter reports null whatever was set, so only
            // StopExecutingAfterFirstError can end a run. Otherwise the stored value applies. For
            // example, with the default of 100, the failure that raises ErrorCount from 99 to 100
            // throws.
            get => Command.TrasactionType == TransactionType.Statement ? null : _nMaxErrors;
            set => _nMaxErrors = value;
        }

        /// <summary>
        /// The shared transaction. The executor replaces it with a new one when it finds it
        /// finished (Connection is null). It is committed and set to null before the parallel SQL
        /// object install and renewed afterwards. CreateCommand attaches it only to commands on its
        /// own connection.
        /// </summary>
        internal SqlTransaction Transaction { get; set; }

        private Command Command { get; }
        private IOutput Output { get; }
        /// <summary>
        /// Null when the two-argument constructor is used. The legacy-infrastructure checks then
        /// open a temporary connection from Command.ConnectionString.
        /// </summary>
        private SqlConnection Connection { get; }

        private IModelRepository ModelRepository { get; }

        private SQLObjectRepository SQLObjectRepository { get; }
        /// <summary>
        /// A new provider is built on every access, so it always sees the current Transaction,
        /// which this class replaces over time.
        /// </summary>
        private SQLObjects.Database.SqlDataProvider SQLObjectSqlProvider => new SQLObjects.Database.SqlDataProvider(Command, Output, Connection, Transaction);

        /// <summary>
        /// Minimal setup: Connection, Transaction and both repositories stay null. It is enough for
        /// code paths that open their own connection, such as the legacy-infrastructure checks.
        /// </summary>
        public ScriptExecutor(Command command, IOutput output)
        {
            if (command == null) { throw new ArgumentNullException(nameof(command)); }
            if (output == null) { throw new ArgumentNullException(nameof(output)); }

            Command = command;
            Output = output;
            StopExecutingAfterFirstError = true;
            HasExecutionError = false;

            // The data apply strategy is fixed here for the executor's lifetime; changing the
            // command flag later has no effect on this instance.
            _dataApplyStrategy = command.ApplyDataWithTSQLMerge ? (IDataApplyStrategy)new TSQLMergeDataApplyStrategy()
                                                                : new IndividualDataApplyStrategy();
        }

        /// <summary>
        /// The connection must already be open. The transaction may be null, in which case commands
        /// on the connection run outside any transaction.
        /// </summary>
        public ScriptExecutor(Command command, IOutput output, SqlConnection connection, SqlTransaction transaction)
            : this(command, output)
        {
            if (connection == null) { throw new ArgumentNullException(nameof(connection)); }

            Connection = connection;
            Transaction = transaction;

            // Checked only after the fields are assigned, but the exception still prevents the
            // caller from getting a half-usable executor.
            if (Connection.State != ConnectionState.Open)
            {
                throw new InvalidOperationException("Connection is not open.");
            }
        }

        /// <summary>
        /// Adds the model and SQL object repositories. ExecuteModels and ExecuteMissingModels need
        /// the model repository, and ExecuteSQLObjects needs the SQL object repository; each throws
        /// InvalidOperationException when its repository is null.
        /// </summary>
        public ScriptExecutor(Command command, IOutput output, SqlConnection connection, SqlTransaction transaction, IModelRepository modelRepository,
            SQLObjectRepository sqlObjectRepository = null) : this(command, output, connection, transaction)
        {
            ModelRepository = modelRepository;
            SQLObjectRepository = sqlObjectRepository;
        }

        /// <summary>
        /// Collects SQL/Initial scripts in dependency order, with each folder's files sorted, and
        /// runs every file on a newly opened connection. The files therefore run outside
        /// Transaction and are not rolled back with it.
        /// </summary>
        public void ExecuteSQLInitialScripts(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            List<string> scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "Initial"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No sql initial files found.");
                return;
            }

            // One progress step per file; the step is taken before the file runs, so the counter
            // also moves for a file that later fails.
            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, true);
            }
        }

        public void ExecuteSQLBeginScripts(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            // The template is read from an embedded resource, so it runs for every call whatever
            // packages are supplied.
            string strStatementsBeginScript = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.StatementsBeginScript.sql");

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Preparing infrastructure for statements to run in separate transaction.");

            // Runs on its own connection before the package folders are searched, so the template
            // executes even when no SQL/Begin files exist.
            ExecuteBatchScript(strStatementsBeginScript, true);

            List<string> scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "Begin"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No sql begin files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, true);
            }
        }

        public void ExecuteSQLEndScripts(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            // Mirrors ExecuteSQLBeginScripts: the embedded end template runs first on its own
            // connection, then any SQL/End files from the packages.
            string strStatementsEndScript = AssemblyResource.Read("GalmeZo.Database.ScriptTemplate.StatementsEndScript.sql");

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing statements in separate transaction...");

            ExecuteBatchScript(strStatementsEndScript, true);

            List<string> scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "End"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No sql end files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, true);
            }
        }

        /// <summary>
        /// Unlike the Initial, Begin and End scripts, these files run on the shared connection, so
        /// they take part in Transaction.
        /// </summary>
        public void ExecuteSQLTransactionBeginScripts(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            List<string> scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "TransactionBegin"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No transaction begin files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, false);

                // In Single mode, after each file the connection must still hold exactly one open
                // transaction; CheckValidTransaction throws if a script committed, rolled back or
                // left extra transactions open.
                if (Command.TrasactionType == TransactionType.Single)
                {
                    CheckValidTransaction(Connection, Transaction, script);
                }
            }
        }

        public void ExecuteSQLTransactionEndScripts(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            List<string> scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "TransactionEnd"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No transaction end files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, false);

                if (Command.TrasactionType == TransactionType.Single)
                {
                    CheckValidTransaction(Connection, Transaction, script);
                }
            }
        }

        /// <summary>
        /// Uses the dbo schema.
        /// </summary>
        public void ExecuteModels(ICollection<PackageEntry> dependencies, ModelAction action, bool bOnlyCreate = false)
        {
            ExecuteModels(dependencies, action, bOnlyCreate, "dbo");
        }

        public void ExecuteModels(ICollection<PackageEntry> dependencies, ModelAction action, bool bOnlyCreate, string strDBSchema)
        {
            // The dependencies check comes before the repository check, so a null list reports
            // ArgumentNullException even when no repository is set.
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }
            if (ModelRepository == null) { throw new InvalidOperationException("No model files initialized."); }

            List<Tuple<string, Entity, ModelAction>> modelScripts =
                GetModelScripts(dependencies, action, false, bOnlyCreate, strDBSchema);

            if (!modelScripts.Any())
            {
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(1);

            // All generated scripts are joined into one text and counted as a single progress
            // step. SplitBatchScript still splits it at any GO lines inside the generated text,
            // and error messages carry no file name.
            string strScript = string.Join("\r\n", modelScripts.Select((s) => s.Item1));

            ExecuteBatchScript(strScript);

            Command.Progress[ProgressType.Step].Increase();
        }

        /// <summary>
        /// Uses the dbo schema.
        /// </summary>
        public void ExecuteMissingModels(ICollection<PackageEntry> dependencies, IList<PackageDifference> newPackages)
        {
            ExecuteMissingModels(dependencies, newPackages, "dbo");
        }

        public void ExecuteMissingModels(ICollection<PackageEntry> dependencies, IList<PackageDifference> newPackages, string strDBSchema)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }
            if (newPackages == null) { throw new ArgumentNullException(nameof(newPackages)); }
            // An empty newPackages list returns before the repository check, so it succeeds even
            // without a model repository.
            if (!newPackages.Any()) { return; }
            if (ModelRepository == null) { throw new InvalidOperationException("No model files initialized."); }

            // When the legacy table exists, legacy-infrastructure scripts are generated alongside
            // each table's model script.
            ModelAction action = ExistsLegacyInfrastructure() ? ModelAction.Model | ModelAction.LegacyInfrastructure : ModelAction.Model;

            List<Tuple<string, Entity, ModelAction>> modelScripts =
                GetModelScripts(dependencies.Where(d => newPackages.FirstOrDefault(p => p.Id == d.Id) != null).ToList(),
                    action, true, true, strDBSchema);

            if (!modelScripts.Any())
            {
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No SQL scripts found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(modelScripts.Count);

            // Scripts run one by one rather than joined, so the trace names the entity and action
            // of each script and progress advances per script.
            foreach (Tuple<string, Entity, ModelAction> modelScript in modelScripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step],
                             "Execute " + modelScript.Item3.ToString().ToLower() + " script for missing entity '" + modelScript.Item2.Name + "'.");
                ExecuteBatchScript(modelScript.Item1);
            }
        }

        /// <summary>
        /// Runs migration folders in the order given by DBDependencyManager. In Package mode every
        /// package gets its own transaction and child executor. In the other modes all files run on
        /// this executor's connection and Transaction.
        /// </summary>
        public void ExecuteMigrationScripts(ICollection<PackageDifference> differences)
        {
            if (differences == null) { throw new ArgumentNullException(nameof(differences)); }

            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "Analyzing required migration scripts...");

            DBDependencyManager dependencyManager = new DBDependencyManager(Command, Output);

            ICollection<DBPackageEntry> dbPackages = dependencyManager.GetDBPackages(differences, true);

            // Each file is tagged with its package entry; consecutive files with the same entry
            // text form one package group below.
            List<Tuple<string, DBPackageEntry>> scripts = GetMigrationscriptFiles(dbPackages);

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No migration scripts found.");
                return;
            }
            // Placeholder packages are left out of the trace because GetMigrationscriptFiles gives
            // them no scripts.
            if (dbPackages.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action],
                             "Evaluated migration folder sort order: " + string.Join(", ", dbPackages.Where((p) => !p.Package.PlaceHolder)) + ".");
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            // State carried across iterations: the previous package text marks group boundaries,
            // and trans and executor belong to the current package group.
            string strPreviousPackage = null;
            SqlTransaction trans = null;
            ScriptExecutor executor = null;

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Executing migration files...");

            for (int i = 0; i < scripts.Count; i++)
            {
                Command.Progress[ProgressType.Step].Increase();

                string strScript = scripts[i].Item1;
                DBPackageEntry dbEntry = scripts[i].Item2;
                // Groups are decided by comparing entry text case-insensitively with the previous
                // file. For files a.sql(P1), b.sql(P1), c.sql(P2): a starts P1, b continues it,
                // and c starts P2.
                bool bNewEntry = !dbEntry.ToString().Equals(strPreviousPackage, StringComparison.OrdinalIgnoreCase);
                strPreviousPackage = dbEntry.ToString();

                if (bNewEntry)
                {
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step],
                                 "Execute migration scripts for package '" + dbEntry.Id + "' ("
                                 + (dbEntry.Version.Version.Revision >= 900000 ? "Next" : dbEntry.Version.ToString()) + ").");
                }

                if (Command.TrasactionType == TransactionType.Package)
                {
                    if (bNewEntry)
                    {
                        // A new transaction and child executor on the same Connection for each
                        // package group. The child does not stop at the first error, so failing
                        // statements are counted until the group ends; the child keeps its own
                        // error cap.
                        trans = Connection.BeginTransaction();
                        executor = new ScriptExecutor(Command, Output, Connection, trans) { StopExecutingAfterFirstError = false };
                    }
                    try
                    {
                        // Guards the case where no group was started before a script, which would
                        // otherwise cause a null reference.
                        if (executor == null) { throw new Exception("Internal error (no executor defined)."); }

                        executor.ExecuteScriptFile(strScript, false);

                        // Runs on the child's connection with the package transaction; exactly one
                        // open transaction must remain after every file.
                        CheckValidTransaction(executor.Connection, trans, strScript);

                        // True for the last file overall or when the next file belongs to another
                        // package; only then is the group committed or rolled back. In the a/b/c
                        // example this holds at b and at c.
                        if (i == scripts.Count - 1 || !scripts[i + 1].Item2.ToString().Equals(strPreviousPackage, StringComparison.OrdinalIgnoreCase))
                        {
                            // Both the child's errors and this executor's earlier errors block the
                            // commit.
                            if (!executor.HasExecutionError && !HasExecutionError)
                            {
                                if (!Command.WhatIf)
                                {
                                    DatabaseVersionManager dbManager = new DatabaseVersionManager(Command, Output);
                                    // The version script runs in the package transaction before
                                    // the commit, so the recorded version and the package changes
                                    // are committed together.
                                    executor.ExecuteBatchScript(dbManager.GetDBVersionScript(dbEntry.Id, dbEntry.Version.ToString()));

                                    // A transaction that was already ended by the server has a
                                    // null Connection, and committing it would throw.
                                    if (trans.Connection != null)
                                    {
                                        trans.Commit();
                                    }
                                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step],
                                                 string.Format("Execution of migration script files of '{0}' run successfully.", dbEntry));
                                }
                                else
                                {
                                    if (trans.Connection != null)
                                    {
                                        // In WhatIf mode a clean package is rolled back, so the
                                        // run reports success without changing the database or its
                                        // recorded version.
                                        trans.Rollback();
                                    }
                                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step],
                                                 string.Format("Execution of migration script files of '{0}' should run successfully.", dbEntry));
                                }
                            }
                            else
                            {
                                if (trans.Connection != null)
                                {
                                    // A failing package is rolled back as a whole, so none of its
                                    // scripts or its version stay in the database.
                                    trans.Rollback();
                                }
                                HasExecutionError = true;
                                string strMessage = string.Format("Execution of migration script files of '{0}' failed.", dbEntry);

                                // The limit is checked before the child's errors are added to
                                // ErrorCount, so this package's errors count only toward later
                                // packages. Throwing here is caught below, printed and rethrown.
                                if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors))
                                {
                                    throw new Exception(strMessage);
                                }

                                PrintErrorMessage(strMessage);
                                // With stopping off, the failed package is reported and the loop
                                // goes on with the next package.
                                ErrorCount += executor.ErrorCount;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the group is printed, rolls back the package if it is
                        // still open, and is rethrown, ending the whole migration. The
                        // null-Connection guard skips a second rollback when the failure branch
                        // already rolled back.
                        HasExecutionError = true;
                        Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step], ex.Message);
                        if (trans?.Connection != null)
                        {
                            trans.Rollback();
                        }
                        throw;
                    }
                }
                else
                {
                    // Outside Package mode, files run directly on this executor, so
                    // StopExecutingAfterFirstError and MaxErrors of this instance decide whether a
                    // failure stops the loop.
                    ExecuteScriptFile(strScript, false);

                    if (Command.TrasactionType == TransactionType.Single)
                    {
                        CheckValidTransaction(Connection, Transaction, strScript);
                    }
                }
            }
        }

        public void ExecuteMigrationBeginScripts(ICollection<PackageDifference> differences)
        {
            if (differences == null) { throw new ArgumentNullException(nameof(differences)); }

            // Only differences with MigrationAction.Update contribute packages; packages with
            // other actions get no Migration/Begin scripts.
            ICollection<PackageEntry> updatedPackages =
                differences
                    .Where((d) => d.Action == MigrationAction.Update)
                    .Select((d) => d.PackageEntry)
                    .ToList();

            // Found under Migration/Begin in each package's database directories and run on the
            // shared connection.
            List<string> scripts = GetScriptFiles(updatedPackages, Path.Combine("Migration", "Begin"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No migration begin files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, false);

                if (Command.TrasactionType == TransactionType.Single)
                {
                    CheckValidTransaction(Connection, Transaction, script);
                }
            }
        }

        public void ExecuteMigrationEndScripts(ICollection<PackageDifference> differences)
        {
            if (differences == null) { throw new ArgumentNullException(nameof(differences)); }

            // Same filter as ExecuteMigrationBeginScripts; only updated packages run their
            // Migration/End files.
            ICollection<PackageEntry> updatedPackages =
                differences
                    .Where((d) => d.Action == MigrationAction.Update)
                    .Select((d) => d.PackageEntry)
                    .ToList();

            List<string> scripts = GetScriptFiles(updatedPackages, Path.Combine("Migration", "End"));

            if (!scripts.Any())
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], "No migration end files found.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(scripts.Count);

            foreach (string script in scripts)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteScriptFile(script, false);

                if (Command.TrasactionType == TransactionType.Single)
                {
                    CheckValidTransaction(Connection, Transaction, script);
                }
            }
        }

        /// <summary>
        /// Loads the Data/Initial folders of all dependencies and applies them through
        /// ExecuteData(Container).
        /// </summary>
        public void ExecuteInitialData(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            ExecuteData(dependencies, "Initial");
        }

        /// <summary>
        /// Loads the Data/Base folders of all dependencies and applies them through
        /// ExecuteData(Container).
        /// </summary>
        public void ExecuteBaseData(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            ExecuteData(dependencies, "Base");
        }

        /// <summary>
        /// Loads Data/Standard from all dependencies, printing each file and its size as it is
        /// read, and returns the outcome of ExecuteStandardData(Container).
        /// </summary>
        public bool ExecuteStandardData(ICollection<PackageEntry> dependencies)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            // Sets the step total to three; one step is taken here before loading starts.
            Command.Progress[ProgressType.Step].Initialize(3);

            Command.Progress[ProgressType.Step].Increase();

            Container container = LoadContainer(
                dependencies, "Standard",
                (strFile, strSize) =>
                {
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Reading file " + strFile + " (" + strSize + ")...");
                });

            return ExecuteStandardData(container);
        }

        /// <summary>
        /// Applies a loaded standard-data container. It returns false when an error was counted but
        /// stopping was not required, and throws when StopExecutingAfterFirstError is set or the
        /// error cap is reached.
        /// </summary>
        public bool ExecuteStandardData(Container container)
        {
            if (container == null) { throw new ArgumentNullException(nameof(container)); }

            bool bStatus = true;

            try
            {
                DataFile.Database.SqlDataProvider provider = new DataFile.Database.SqlDataProvider(Command, Output, Connection, Transaction);

                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, "Applying standard data to the database...");

                // The strategy receives true here and false in ExecuteData(Container); either way
                // it works through a provider bound to the current Connection and Transaction.
                _dataApplyStrategy.ApplyData(container, Command, provider, Output, true);

                // If applying the data ended the shared transaction, a new one is begun on the
                // same connection so later commands still run inside a transaction.
                if (Transaction != null && Transaction.Connection == null)
                {
                    Transaction = Connection.BeginTransaction();
                }
                // Errors the container recorded without throwing are only summarised at trace
                // level and only when not verbose; they do not change the result or ErrorCount.
                if (!Command.Verbose && container.GetErrorCount() > 0)
                {
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action],
                                 "Ignored delete errors while applying standard data: " + container.GetErrorSummary());
                }
            }
            catch (Exception ex)
            {
                // A failure may have ended the shared transaction, so it is renewed before the
                // error is reported.
                if (Transaction != null && Transaction.Connection == null)
                {
                    Transaction = Connection.BeginTransaction();
                }
                string strMessage = container.GetErrorSummary();
                PrintErrorMessage(!string.IsNullOrEmpty(strMessage) ? strMessage : ex.Message);
                // Adds the container's own error count, or 1 when it recorded none. Three recorded
                // row errors raise ErrorCount by 3; a bare exception raises it by 1.
                ErrorCount += container.GetErrorCount() > 0 ? container.GetErrorCount() : 1;
                HasExecutionError = true;
                bStatus = false;
                // A bare throw keeps the original exception and stack when stopping is required;
                // otherwise false is returned.
                if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors)) { throw; }
            }
            return bStatus;
        }

        /// <summary>
        /// Inserts Base data rows that belong to newly added packages. Null or empty differences
        /// return true without loading anything.
        /// </summary>
        public bool ExecuteMissingBaseData(ICollection<PackageEntry> dependencies, ICollection<PackageDifference> differences)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }
            if (differences == null || differences.Count == 0) { return true; }

            bool bStatus = true;

            Container container = LoadContainer(dependencies, "Base");

            try
            {
                DataFile.Database.SqlDataProvider provider = new DataFile.Database.SqlDataProvider(Command, Output, Connection, Transaction);

                // Compares the loaded data with the database so that each record gets a pending
                // change.
                container.Compare(Command, provider);

                foreach (Change change in container.Changes)
                {
                    // Every change except an insert whose record PackageId matches the Id of one
                    // of the differences, ignoring case, is neutralised. With differences {P2}: an
                    // insert tagged 'p2' is kept, an insert tagged P1 or untagged is dropped, and
                    // updates and deletes are always dropped.
                    if (change.Action != DataFile.Common.DatabaseAction.Insert)
                    {
                        change.Record.Action = DataFile.Common.DatabaseAction.None;
                    }
                    else if (string.IsNullOrWhiteSpace(change.Record.Set.Data.PackageId))
                    {
                        change.Record.Action = DataFile.Common.DatabaseAction.None;
                    }
                    else if (differences.FirstOrDefault(d => d.Id.Equals(change.Record.Set.Data.PackageId, StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        change.Record.Action = DataFile.Common.DatabaseAction.None;
                    }
                }

                // Only the remaining inserts are written; this path goes to the container directly
                // instead of through the data apply strategy.
                container.ApplyChangesToDatabase(provider);
            }
            catch (Exception ex)
            {
                if (Transaction != null && Transaction.Connection == null)
                {
                    Transaction = Connection.BeginTransaction();
                }
                string strMessage = container.GetErrorSummary();
                PrintErrorMessage(!string.IsNullOrEmpty(strMessage) ? strMessage : ex.Message);
                ErrorCount += container.GetErrorCount() > 0 ? container.GetErrorCount() : 1;
                HasExecutionError = true;
                bStatus = false;
                if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors)) { throw; }
            }
            return bStatus;
        }

        /// <summary>
        /// Uses the dbo schema.
        /// </summary>
        public void ExecuteSQLObjects(ICollection<PackageEntry> dependencies, bool bCheckIfExists, bool bIgnoreIndexes)
        {
            ExecuteSQLObjects(dependencies, bCheckIfExists, bIgnoreIndexes, "dbo");
        }

        public void ExecuteSQLObjects(ICollection<PackageEntry> dependencies, bool bCheckIfExists, bool bIgnoreIndexes, string strDBSchema)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }
            if (SQLObjectRepository == null) { throw new InvalidOperationException("No sql object files initialized."); }

            List<string> scripts;
            // With bIgnoreIndexes the ViewIndexes folder is not searched; files are otherwise
            // gathered per dependency, per directory and then per folder, in the order listed.
            if (bIgnoreIndexes)
            {
                scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "StoredProcedures"),
                                         Path.Combine("SQL", "Functions"),
                                         Path.Combine("SQL", "Views"),
                                         Path.Combine("SQL", "Triggers"));
            }
            else
            {
                scripts = GetScriptFiles(dependencies, Path.Combine("SQL", "StoredProcedures"),
                                         Path.Combine("SQL", "Functions"),
                                         Path.Combine("SQL", "Views"),
                                         Path.Combine("SQL", "ViewIndexes"),
                                         Path.Combine("SQL", "Triggers"));
            }

            // Files the repository does not know, overridden objects and objects of other schemas
            // are dropped; the schema match ignores case.
            SQLObject[] sqlObjects = scripts
                .Select(SQLObjectRepository.GetSQLObjectByFile)
                .Where(sqlObject => sqlObject != null && !sqlObject.Overriden && sqlObject.Schema.Equals(strDBSchema, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            Command.Progress[ProgressType.Step].Initialize(sqlObjects.Length);

            // Parallel installation happens only when creating a database with parallel processing
            // allowed. That path regroups objects by type and never checks for identical existing
            // objects, whatever bCheckIfExists says.
            if (Command.IsCreateDB && !Command.DisableParallelProcessing)
            {
                ExecuteSQLObjectsParallel(sqlObjects);
                return;
            }

            // The sequential path keeps file order and may skip objects that already exist
            // unchanged when bCheckIfExists is set.
            foreach (SQLObject sqlObject in sqlObjects)
            {
                Command.Progress[ProgressType.Step].Increase();
                ExecuteSQLObjectFile(sqlObject, bCheckIfExists);
            }
        }

        /// <summary>
        /// Loads Data/&lt;strDirectory&gt; from every dependency and applies it; the bool result of
        /// ExecuteData(Container) is discarded.
        /// </summary>
        public void ExecuteData(ICollection<PackageEntry> dependencies, string strDirectory)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }

            Container container = LoadContainer(dependencies, strDirectory);

            ExecuteData(container);
        }

        public void ExecuteData(ICollection<PackageEntry> dependencies, string strType, string strPackageId)
        {
            if (dependencies == null) { throw new ArgumentNullException(nameof(dependencies)); }
            if (string.IsNullOrEmpty(strType)) { throw new ArgumentNullException(nameof(strType)); }

            // Loads the container through DataFileManager for the given type and package id
            // instead of the folder scan used by LoadContainer; the apply result is discarded.
            DataFileManager dataManager = new DataFileManager(Command, Output);

            Container container = dataManager.LoadContainer(strType, dependencies, strPackageId);

            ExecuteData(container);
        }

        public bool ExecuteData(Container container)
        {
            // A null or empty container counts as success and touches neither the database nor the
            // counters.
            if (container == null) { return true; }

            if (!container.DataCollection.Any()) { return true; }

            bool bStatus = true;

            try
            {
                DataFile.Database.SqlDataProvider provider = new DataFile.Database.SqlDataProvider(Command, Output, Connection, Transaction);

                _dataApplyStrategy.ApplyData(container, Command, provider, Output, false);

                // If applying the data ended the shared transaction, a new one is begun so later
                // work keeps running inside a transaction.
                if (Transaction != null && Transaction.Connection == null)
                {
                    Transaction = Connection.BeginTransaction();
                }
                // Messages about duplicate data sets are printed at trace level only after a
                // successful apply.
                foreach (string strMessage in container.GetDuplicateSetMessages())
                {
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Action], strMessage);
                }
            }
            catch (Exception ex)
            {
                // Same error handling as ExecuteStandardData: renew the transaction, print the
                // summary or exception message, count the errors, return false or rethrow.
                if (Transaction != null && Transaction.Connection == null)
                {
                    Transaction = Connection.BeginTransaction();
                }
                string strMessage = container.GetErrorSummary();
                PrintErrorMessage(!string.IsNullOrEmpty(strMessage) ? strMessage : ex.Message);
                ErrorCount += container.GetErrorCount() > 0 ? container.GetErrorCount() : 1;
                HasExecutionError = true;
                bStatus = false;
                if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors)) { throw; }
            }
            return bStatus;
        }

        /// <summary>
        /// Execute chunks of statements in database.
        /// The script is split at manual commands 'GO' internally.
        /// </summary>
        public void ExecuteBatchScript(string strScript)
        {
            ExecuteBatchScript(strScript, false, null);
        }

        /// <summary>
        /// Execute chunks of statements in database.
        /// The script is split at manual commands 'GO' internally.
        /// </summary>
        public void ExecuteBatchScript(string strScript, bool bCreateNewConnection)
        {
            ExecuteBatchScript(strScript, bCreateNewConnection, null);
        }

        /// <summary>
        /// Execute chunks of statements in database.
        /// The script is split at manual commands 'GO' internally.
        /// If strFile is also given, it is also used for the error message shown.
        /// </summary>
        public void ExecuteBatchScript(string strScript, bool bCreateNewConnection, string strFile)
        {
            // A null or empty script is a no-op, so no connection is opened and no reset command
            // runs.
            if (string.IsNullOrEmpty(strScript)) { return; }

            string[] strStatements = SplitBatchScript(strScript);

            if (bCreateNewConnection)
            {
                // A separate connection from the command's connection string, disposed after the
                // batch. CreateCommand attaches Transaction only to its own connection, so these
                // statements run outside it.
                using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
                {
                    connection.Open();
                    // Server informational messages on this temporary connection, such as PRINT
                    // output, are passed on at trace level.
                    connection.InfoMessage += delegate (object sender, SqlInfoMessageEventArgs args)
                    {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], args.Message);
                    };
                    ExecuteStatements(strStatements, connection, strFile);
                }
            }
            else
            {
                // Statements on the shared connection get Transaction attached by CreateCommand
                // when it belongs to that connection.
                ExecuteStatements(strStatements, Connection, strFile);
            }
        }

        /// <summary>
        /// Gets all statements at manual commands 'GO'
        /// </summary>
        public static string[] SplitBatchScript(string strScript)
        {
            if (string.IsNullOrEmpty(strScript))
            {
                return Array.Empty<string>();
            }

            // A separator is a whole line holding GO, optionally followed by spaces and a '--'
            // comment of word characters. For "A\r\nGO\r\nB" the result is ["A", "B"]. A line such
            // as "GO 5" does not match and stays in the statement text. Blank pieces are dropped
            // and the rest trimmed.
            return Regex.Split(strScript, @"^\s*GO[ \t]*(--[\w \t]*)?[\r\n]?$", REGEX_OPTIONS)
                    .Where((s) => !string.IsNullOrWhiteSpace(s))
                    .Select((s) => s.Trim())
                    .ToArray();
        }

        /// <summary>
        /// Indicates whether the database is using the legacy infrastructure table (adeTABELLE).
        /// </summary>
        /// <returns>DB with adeTABELLE: True, otherwise: False</returns>
        public bool ExistsLegacyInfrastructure()
        {
            // OBJECT_ID returns NULL for an object that does not exist, which arrives as DBNull.
            const string CommandText = "SELECT OBJECT_ID('[dbo].[adeTABELLE]')";

            // Without a shared connection a temporary one is opened, so the check works for
            // executors built without a connection.
            if (Connection == null)
            {
                using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
                {
                    connection.Open();

                    // Any non-null object id counts as present; the object's type is not checked.
                    return !(CreateCommand(CommandText, connection).ExecuteScalar() is DBNull);
                }
            }

            return !(CreateCommand(CommandText).ExecuteScalar() is DBNull);
        }

        /// <summary>
        /// Indicates whether the database is using the legacy infrastructure version table (adeVERSION).
        /// </summary>
        /// <returns>DB with adeVERSION: True, otherwise: False</returns>
        public bool ExistsLegacyInfrastructureVersion()
        {
            const string CommandText = "SELECT OBJECT_ID('[dbo].[adeVERSION]')";

            // Same check as ExistsLegacyInfrastructure, for the adeVERSION table, with a temporary
            // connection when no shared one exists.
            if (Connection == null)
            {
                using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
                {
                    connection.Open();

                    return !(CreateCommand(CommandText, connection).ExecuteScalar() is DBNull);
                }
            }

            return !(CreateCommand(CommandText).ExecuteScalar() is DBNull);
        }

        /// <summary>
        /// Writes the release version into the legacy infrastructure version table (adeVERSION).
        /// </summary>
        public void UpdateLegacyInfrastructureVersion(string strVersion)
        {
            // Rejects null, empty and whitespace-only versions before any database access.
            if (string.IsNullOrWhiteSpace(strVersion))
            {
                throw new ArgumentException("No valid version for updating legacy infrastructure (adeVERSION).");
            }

            const string CommandSelectText = "SELECT OBJECT_ID('[dbo].[adeVERSION]')";
            // Updates the release row when it exists and inserts it otherwise, so at most one row
            // with SSCd 'DB' and key 'Release' is written by this method.
            const string CommandText = "IF EXISTS(SELECT 0 FROM [dbo].[adeVERSION] WHERE [SSCd] = 'DB' AND [Schluessel] = 'Release')\r\n" +
                                           "\t\t\tBEGIN\r\n" +
                                           "\t\t\t\tUPDATE [dbo].[adeVERSION] SET [Wert] = @Version WHERE [SSCd] = 'DB' AND [Schluessel] = 'Release'\r\n" +
                                           "\t\t\tEND\r\n" +
                                           "\t\t\tELSE\r\n" +
                                           "\t\t\tBEGIN\r\n" +
                                           "\t\t\t\tINSERT INTO [dbo].[adeVERSION](SSCd, Schluessel, Wert) VALUES ('DB', 'Release', @Version)\r\n" +
                                           "\t\t\tEND";

            // The version travels as a VarChar(255) parameter rather than being built into the SQL
            // text.
            SqlParameter paramVersion = new SqlParameter("@Version", SqlDbType.VarChar, 255);

            if (Connection == null)
            {
                using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
                {
                    connection.Open();

                    // The table's existence is checked first so that a missing table reports a
                    // clear message instead of an SQL error.
                    if (CreateCommand(CommandSelectText, connection).ExecuteScalar() is DBNull)
                    {
                        throw new Exception("Table 'adeVERSION' doesn't exist.");
                    }

                    SqlCommand command = CreateCommand(CommandText, connection);
                    command.Parameters.Add(paramVersion);
                    command.Parameters[paramVersion.ParameterName].Value = strVersion;
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                // On the shared connection both commands run in Transaction when it belongs to
                // Connection, so the update commits or rolls back with it.
                if (CreateCommand(CommandSelectText).ExecuteScalar() is DBNull)
                {
                    throw new Exception("Table 'adeVERSION' doesn't exist.");
                }

                SqlCommand command = CreateCommand(CommandText);
                command.Parameters.Add(paramVersion);
                command.Parameters[paramVersion.ParameterName].Value = strVersion;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lets callers load a data container without applying it, then pass it later to
        /// ExecuteData(Container) or ExecuteStandardData(Container).
        /// </summary>
        public Container PreLoadContainer(ICollection<PackageEntry> dependencies, string strDirectory)
        {
            return LoadContainer(dependencies, strDirectory);
        }

        /// <summary>
        /// Installs objects by type in a fixed order: stored procedures in parallel, then
        /// functions, views and view indexes, then triggers, one after another. Work done so far is
        /// committed first, and a new transaction is begun at the end whatever happens.
        /// </summary>
        private void ExecuteSQLObjectsParallel(SQLObject[] sqlObjects)
        {
            ILookup<SQLObjectType, SQLObject> objectLookup = sqlObjects.ToLookup(o => o.Type);

            // The open transaction is committed and cleared, so everything run before this call
            // stays even if the installation fails, and the shared-connection steps below run
            // without a transaction.
            if (Transaction?.Connection != null)
            {
                Transaction.Commit();
                Transaction = null;
            }

            try
            {
                SQLObject[] storedProcedures = objectLookup[SQLObjectType.StoredProcedure].ToArray();

                if (storedProcedures.Length != 0)
                {
                    // Each stored procedure runs on its own new connection, with parallelism
                    // capped by MaxDbParallelism. Failures raised on the worker threads arrive
                    // together as an AggregateException.
                    Parallel.ForEach(
                        storedProcedures,
                        new ParallelOptions() { MaxDegreeOfParallelism = GalmeZo.Common.Constants.MaxDbParallelism },
                        obj =>
                        {
                            Command.Progress[ProgressType.Step].Increase();
                            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], string.Format("Installing SQL Object '{0}' ({1}) from file '{2}'.", obj.Name, obj.Type, obj.File));
                            ExecuteBatchScript(obj.FullDefinition, true, obj.File);
                        });
                }

                // Run one after another on the shared connection in this type order, so functions
                // come before views and views before their indexes. The identical-object check is
                // skipped.
                foreach (SQLObjectType type in new[] { SQLObjectType.Function, SQLObjectType.View, SQLObjectType.ViewIndex })
                {
                    foreach (SQLObject obj in objectLookup[type])
                    {
                        Command.Progress[ProgressType.Step].Increase();
                        ExecuteSQLObjectFile(obj, false);
                    }

                }

                // Triggers run last, after the objects listed above have been installed.
                foreach (SQLObject obj in objectLookup[SQLObjectType.Trigger])
                {
                    Command.Progress[ProgressType.Step].Increase();
                    ExecuteSQLObjectFile(obj, false);
                }
            }
            catch (AggregateException ex)
            {
                // Every inner exception is printed with its full details before rethrowing.
                // Exceptions from the sequential steps are not AggregateException and pass through
                // without this printing.
                HasExecutionError = true;
                foreach (Exception innerException in ex.Flatten().InnerExceptions)
                {
                    Output.Print(OutputLevel.Error, innerException.ToString());
                }

                throw;
            }
            finally
            {
                // A broken or closed shared connection is reopened so the new transaction can
                // begin; the executor always ends this method with a transaction on Connection.
                if (Connection.State == ConnectionState.Broken || Connection.State == ConnectionState.Closed)
                {
                    Connection.Open();
                }
                this.Transaction = Connection.BeginTransaction();
            }
        }

        /// <summary>
        /// Reads ErrorCount before the caller counts the new error, so the first error prints bare
        /// and every later one gets the follow-up prefix.
        /// </summary>
        private void PrintErrorMessage(string strMessage)
        {
            Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step],
                         (ErrorCount > 0 ? "Possible follow-up error: " : string.Empty) + strMessage);
        }

        /// <summary>
        /// Builds (script, entity, action) tuples per entity. The first dependency that defines a
        /// physical table name wins, and for each entity the scripts follow the order model,
        /// relation, index, legacy infrastructure, each only when its flag is set in action.
        /// </summary>
        private List<Tuple<string, Entity, ModelAction>> GetModelScripts(ICollection<PackageEntry> dependencies, ModelAction action,
            bool bCheckExistingTables, bool bOnlyCreate, string strDBSchema)
        {
            List<Tuple<string, Entity, ModelAction>> modelScripts = new List<Tuple<string, Entity, ModelAction>>();
            ICollection<Entity> existingEntities = null;

            if (bCheckExistingTables)
            {
                // Reads entities from existing database
                DataModel.Database.SqlDataProvider sqlProvider = new DataModel.Database.SqlDataProvider(Command, (ICollection<FormatType>)null, Connection, Transaction);

                // Existing tables are read only when needed for the skip check below; they come
                // from the same connection and transaction.
                existingEntities = sqlProvider.GetAllEntities(null, strDBSchema);
            }

            List<string> strElementNames = new List<string>();

            foreach (PackageEntry dependency in dependencies)
            {
                ICollection<Entity> entities = ModelRepository.GetEntities(dependency.Id, strDBSchema);

                if (entities == null || !entities.Any())
                {
                    continue;
                }

                // Only entities with an existing SQL definition and a Data or Code table type
                // produce scripts.
                foreach (Entity entity in entities.Where(e => e.SQLEntity != null && e.SQLEntity.Exists
                                                              && (e.Type == TableType.Data || e.Type == TableType.Code)))
                {
                    // Check for duplicate entities
                    if (strElementNames.Any(t => t.Equals(entity.SQLEntity.PhysName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        continue;
                    }

                    // Avoid re-creating existing tables/columns
                    if (bCheckExistingTables &&
                        existingEntities.FirstOrDefault(e => e.SQLEntity.PhysName.Equals(
                            entity.SQLEntity.PhysName, StringComparison.InvariantCultureIgnoreCase)) != null)
                    {
                        continue;
                    }

                    if (action.HasFlag(ModelAction.Model))
                    {
                        ModelSqlScript sqlScript = new ModelSqlScript(entity) { Repository = ModelRepository };
                        modelScripts.Add(new Tuple<string, Entity, ModelAction>(sqlScript.GenerateModelScript(bOnlyCreate), entity, ModelAction.Model));
                    }
                    if (action.HasFlag(ModelAction.Relation) && entity.Relations != null)
                    {
                        // A relation script is generated only when at least one relation has an
                        // existing SQL definition.
                        if (entity.Relations.Any((r) => r.SQLRelation != null && r.SQLRelation.Exists))
                        {
                            ModelSqlScript sqlScript = new ModelSqlScript(entity) { Repository = ModelRepository };
                            modelScripts.Add(new Tuple<string, Entity, ModelAction>(sqlScript.GenerateRelationScript(bOnlyCreate),
                                                                                    entity, ModelAction.Relation));
                        }
                    }
                    if (action.HasFlag(ModelAction.Index) && entity.Indexes != null)
                    {
                        // An index script is generated only when at least one index has an
                        // existing SQL definition.
                        if (entity.Indexes.Any((i) => i.SQLIndex != null && i.SQLIndex.Exists))
                        {
                            ModelSqlScript sqlScript = new ModelSqlScript(entity) { Repository = ModelRepository };
                            modelScripts.Add(new Tuple<string, Entity, ModelAction>(sqlScript.GenerateIndexScript(bOnlyCreate),
                                                                                    entity, ModelAction.Index));
                        }
                    }
                    if (action.HasFlag(ModelAction.LegacyInfrastructure))
                    {
                        ModelSqlScript sqlScript = new ModelSqlScript(entity) { Repository = ModelRepository };
                        modelScripts.Add(new Tuple<string, Entity, ModelAction>(sqlScript.GenerateLegacyInfrastructureScript(),
                                                                                entity, ModelAction.LegacyInfrastructure));
                    }
                    // The name is recorded even when no flag produced a script, so a later
                    // dependency cannot add the same table.
                    strElementNames.Add(entity.SQLEntity.PhysName);
                }
            }

            return modelScripts;
        }

        /// <summary>
        /// Order of the result: dependency, then each of its database directories, then the
        /// subfolders in argument order. Missing folders are skipped, and files within each folder
        /// are sorted.
        /// </summary>
        private List<string> GetScriptFiles(ICollection<PackageEntry> dependencies, params string[] subFolder)
        {
            List<string> scripts = new List<string>();

            foreach (PackageEntry dependency in dependencies)
            {
                foreach (string strDBDir in dependency.GetDatabaseDirectories(Command))
                {
                    foreach (string strSubFolder in subFolder)
                    {
                        string strScriptFolder = Path.Combine(strDBDir, strSubFolder);

                        if (Directory.Exists(strScriptFolder))
                        {
                            scripts.AddRange(GetScriptFiles(strScriptFolder));
                        }
                    }
                }
            }

            return scripts;
        }

        /// <summary>
        /// Placeholder packages and packages without a local folder add nothing. The files keep the
        /// order of dbPackages and are each paired with their package for grouping.
        /// </summary>
        private List<Tuple<string, DBPackageEntry>> GetMigrationscriptFiles(ICollection<DBPackageEntry> dbPackages)
        {
            List<Tuple<string, DBPackageEntry>> scripts = new List<Tuple<string, DBPackageEntry>>();

            if (dbPackages == null || dbPackages.Count == 0)
            {
                return scripts;
            }

            foreach (DBPackageEntry entry in dbPackages)
            {
                if (entry.Package.PlaceHolder)
                {
                    continue;
                }

                if (Directory.Exists(entry.LocalPath))
                {
                    scripts.AddRange(GetScriptFiles(entry.LocalPath).Select((s) => new Tuple<string, DBPackageEntry>(s, entry)));
                }
            }

            return scripts;
        }

        private static IEnumerable<string> GetScriptFiles(string strFolder)
        {
            // Searches all subdirectories, so nested folders contribute files too.
            string[] files = Directory.GetFiles(strFolder, "*.sql", SearchOption.AllDirectories);

            if (!files.Any())
            {
                return Array.Empty<string>();
            }

            // The sort is applied to full paths, so subfolder names take part in the execution
            // order.
            Array.Sort(files, new StringLogicalComparer());

            return files;
        }

        private Container LoadContainer(ICollection<PackageEntry> dependencies, string strDirectory)
        {
            return LoadContainer(dependencies, strDirectory, null);
        }

        private Container LoadContainer(ICollection<PackageEntry> dependencies, string strDirectory, Action<string, string> logAction)
        {
            // Parallel loading is enabled unless the command disables parallel processing.
            Container container = new Container(!Command.DisableParallelProcessing);

            foreach (PackageEntry dependency in dependencies)
            {
                foreach (string strDBDir in dependency.GetDatabaseDirectories(Command))
                {
                    // Looks under Data/<strDirectory> of each database directory; every loaded
                    // file is tagged with the dependency Id, which ExecuteMissingBaseData later
                    // compares with the differences.
                    string strDataFolder = Path.Combine(strDBDir, "Data", strDirectory);

                    if (Directory.Exists(strDataFolder))
                    {
                        container.LoadDataFilesRecursive(dependency.Id, strDataFolder, null, logAction);
                    }
                }
            }

            return container;
        }

        private void ExecuteScriptFile(string strFile, bool bOwnConnection)
        {
            // A missing path or a file with empty content is skipped silently, with no error
            // counted.
            if (string.IsNullOrEmpty(strFile) || !File.Exists(strFile))
            {
                return;
            }

            string strScript = SQLFile.ReadAllText(strFile);

            if (string.IsNullOrEmpty(strScript))
            {
                return;
            }

            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Execute sql script file '" + Path.GetFileName(strFile)
                       + "' from folder '" + Path.GetDirectoryName(strFile) + "'.");

            // bOwnConnection is passed as bCreateNewConnection, and the file path is passed so
            // that errors name the file and folder.
            ExecuteBatchScript(strScript, bOwnConnection, strFile);
        }

        private void ExecuteSQLObjectFile(SQLObject sqlObject, bool bCheckIfExists)
        {
            if (sqlObject == null) { return; }

            // With bCheckIfExists, an object the provider reports as equal in the database is
            // skipped; the provider uses the current Transaction.
            if (bCheckIfExists && SQLObjectSqlProvider.ExistsEqualSQLObject(sqlObject))
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step],
                             string.Format("Skipping SQL Object '{0}' ({1}) because it is identical.",
                                 sqlObject.Name, sqlObject.Type));
                return;
            }

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step],
                         string.Format("Installing SQL Object '{0}' ({1}) from file '{2}'.", sqlObject.Name, sqlObject.Type, sqlObject.File));

            // Runs on the shared connection, so within a transaction it commits or rolls back with
            // it.
            ExecuteBatchScript(sqlObject.FullDefinition, false, sqlObject.File);
        }

        private SqlCommand CreateCommand(string strCommandText)
        {
            return CreateCommand(strCommandText, Connection);
        }

        /// <summary>
        /// Every command gets the command's default timeout. Empty text or a null connection throws
        /// ArgumentNullException.
        /// </summary>
        private SqlCommand CreateCommand(string strCommandText, SqlConnection connection)
        {
            if (string.IsNullOrWhiteSpace(strCommandText)) { throw new ArgumentNullException(nameof(strCommandText)); }
            if (connection == null) { throw new ArgumentNullException(nameof(connection)); }

            SqlCommand dbCommand = connection.CreateCommand();

            dbCommand.CommandTimeout = Command.DefaultCommandTimeout;
            // Only a transaction opened on this same connection is attached; commands on temporary
            // connections run without it.
            if (Transaction != null && Transaction.Connection == connection)
            {
                dbCommand.Transaction = Transaction;
            }
            dbCommand.CommandText = strCommandText;

            return dbCommand;
        }

        /// <summary>
        /// Runs each non-blank piece as its own command after resetting the connection. A failure
        /// is printed and counted, and execution continues with the next piece unless stopping is
        /// required.
        /// </summary>
        private void ExecuteStatements(string[] strStatements, SqlConnection connection, string strFile)
        {
            // Runs the reset command on the target connection before the first statement, in the
            // shared transaction when the connection matches.
            ResetConnection(connection);

            string strFileInfo = !string.IsNullOrWhiteSpace(strFile) ? " in file '" + Path.GetFileName(strFile)
                                                                     + "' from folder '" + Path.GetDirectoryName(strFile) + "'" : string.Empty;

            foreach (string strStatement in strStatements.Where((s) => !string.IsNullOrWhiteSpace(s)))
            {
                try
                {
                    CreateCommand(strStatement, connection).ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Checks the shared Transaction rather than the connection the statement ran
                    // on. If the failure ended it, a new one is begun on Connection.
                    if (Transaction != null && Transaction.Connection == null)
                    {
                        Transaction = Connection.BeginTransaction();
                    }
                    HasExecutionError = true;
                    if (ex is SqlException ex2)
                    {
                        // Errors numbered 50000 or above are labelled 'Statement aborted', all
                        // others 'Statement failed'; the message adds number, state and line.
                        string strPrefix = ex2.Number >= 50000 ? "Statement aborted" : "Statement failed";
                        string strMessage = string.Format("{0}{1}: {2} (Error-Number: {3}, Error-State: {4}, Line: {5})",
                                                          strPrefix, strFileInfo, ex2.Message, ex2.Number, ex2.State, ex2.LineNumber);

                        PrintErrorMessage(strMessage);
                        // Interlocked keeps the count correct when parallel stored-procedure
                        // threads fail at the same time.
                        _ = Interlocked.Increment(ref _errorCount);

                        if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors))
                        {
                            // The original exception is kept as the inner exception of the thrown
                            // one.
                            throw new Exception(strMessage, ex);
                        }
                    }
                    else
                    {
                        string strMessage = "Statement failed" + strFileInfo + ": " + ex.Message;
                        PrintErrorMessage(strMessage);
                        _ = Interlocked.Increment(ref _errorCount);

                        if (StopExecutingAfterFirstError || (MaxErrors != null && ErrorCount >= MaxErrors))
                        {
                            throw new Exception(strMessage, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes the constant RESET_CONNECTION_COMMAND; a failure here is not caught and ends
        /// the batch before any statement runs.
        /// </summary>
        private void ResetConnection(SqlConnection connection)
        {
            CreateCommand(Database.Common.Constants.RESET_CONNECTION_COMMAND, connection).ExecuteNonQuery();
        }

        private void CheckValidTransaction(SqlConnection connection, SqlTransaction transaction, string strMigrationScript)
        {
            // Without a shared connection there is nothing to check and the method returns without
            // error.
            if (Connection == null)
            {
                return;
            }

            SqlCommand checkScript = CreateCommand("SELECT @@TRANCOUNT", connection);
            checkScript.Transaction = transaction;
            int nTran = (int)checkScript.ExecuteScalar();

            // Exactly one open transaction means the script left the surrounding transaction as it
            // found it.
            if (nTran == 1)
            {
                // Script is valid.
                return;
            }

            // Zero means the script committed or rolled back the transaction in use; this counts
            // one error and always throws.
            if (nTran == 0)
            {
                ErrorCount++;
                HasExecutionError = true;
                throw new Exception("Script '" + strMigrationScript + "' ended unexpectedly the transaction in use.");
            }

            // More than one means the script left its own transactions open; this also counts one
            // error and throws.
            if (nTran > 1)
            {
                ErrorCount++;
                HasExecutionError = true;
                throw new Exception("Script '" + strMigrationScript + "' created one or more transactions, which is not supported.");
            }
        }
    }
}
