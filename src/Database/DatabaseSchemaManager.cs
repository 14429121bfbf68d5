/*
 * Creates, lists and drops SQL Server schemas over connections opened from the command's
 * connection string. A full schema build first loads the installed packages, then builds the model
 * and sql object repositories and runs the sql begin files. It then creates the schema and its
 * tables, relations and indexes without a transaction. Next it runs the transaction files, sql
 * objects, data sets and version update inside one transaction, and finally runs the sql end
 * files. On failure it drops the objects it added, or the whole schema if this call created it.
 * Dropping removes objects type by type in a fixed order before dropping the schema, and WhatIf
 * either stops before changes or rolls them back.
 */
using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.SQLObjects;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Constants = GalmeZo.Database.Common.Constants;

namespace GalmeZo.Database
{
    /// <summary>
    /// Manages a database schema with all installed elements.
    /// </summary>
    public class DatabaseSchemaManager
    {
        /// <summary>
        /// Gets the command
        /// </summary>
        private Command Command { get; }

        /// <summary>
        /// Gets the output.
        /// </summary>
        private IOutput Output { get; }

        /// <summary>
        /// Gets the model repository.
        /// </summary>
        private IModelRepository ModelRepository { get; set; }

        /// <summary>
        /// Gets the sql object repository.
        /// </summary>
        private SQLObjectRepository SQLObjectRepository { get; set; }

        /// <summary>
        /// Creates a new instance of the <see cref="DatabaseSchemaManager"/> class.
        /// </summary>
        /// <param name="command">The command</param>
        /// <param name="output">The output</param>
        public DatabaseSchemaManager(Command command, IOutput output)
        {
            // Both arguments are required because every public method reads settings such as the
            // connection string, timeout and WhatIf flag from the command and reports through the
            // output.
            if (command is null)
                throw new ArgumentNullException(nameof(command));

            if (output is null)
                throw new ArgumentNullException(nameof(output));

            // The repositories are not set here; they are assigned only inside CreateDBSchema,
            // which must run before InstallModelOnDB or any executor that receives them.
            this.Command = command;
            this.Output = output;
        }

        /// <summary>
        /// Lists the db schemas.
        /// </summary>
        public void ListDBSchemas()
        {
            // Fails before opening a connection, so a missing connection string never produces a
            // connection error.
            if (System.String.IsNullOrWhiteSpace(this.Command.ConnectionString))
                throw new System.Exception("No connection string defined.");

            List<System.String> dbSchemas = new List<System.String>();

            using (var sqlConnection = new Microsoft.Data.SqlClient.SqlConnection(this.Command.ConnectionString))
            {
                sqlConnection.Open();

                try
                {
                    // Lists every schema of the database, built-in ones included, in schema_id
                    // order.
                    System.String strQuery = "select name from sys.schemas order by schema_id";

                    Microsoft.Data.SqlClient.SqlCommand sqlCommand = sqlConnection.CreateCommand();
                    // Every command in this class uses the same timeout from the command settings.
                    sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
                    sqlCommand.CommandText = strQuery;

                    // Each name is trimmed before it is collected; an empty database still yields
                    // the built-in schemas.
                    using (var sqlReader = sqlCommand.ExecuteReader())
                        while (sqlReader.Read())
                            dbSchemas.Add(sqlReader.GetString(0).Trim());
                }
                catch (System.Exception ex)
                {
                    // Any failure while querying is rewrapped with the original kept as inner
                    // exception, e.g. "List all db schemas failed. Reason: <original message>".
                    throw new System.Exception("List all db schemas failed. Reason: " + ex.Message, ex);
                }
            }

            // The names are printed only after the connection is disposed; on failure nothing is
            // printed.
            this.Output.Print(dbSchemas.ToArray());
        }

        /// <summary>
        /// Creates an empty db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to create</param>
        public void CreateEmptyDBSchema(System.String strDBSchema)
        {
            // Unlike CreateDBSchema, this only issues CREATE SCHEMA and neither reads packages nor
            // installs anything.
            if (System.String.IsNullOrWhiteSpace(strDBSchema))
                throw new System.Exception("No db schema defined.");

            if (System.String.IsNullOrWhiteSpace(this.Command.ConnectionString))
                throw new System.Exception("No connection string defined.");

            using (var connection = new Microsoft.Data.SqlClient.SqlConnection(this.Command.ConnectionString))
            {
                connection.Open();

                // The existence check and the creation share one transaction so that WhatIf can
                // undo the creation below.
                var transaction = connection.BeginTransaction();
                try
                {
                    // The "already exists" exception is raised inside this try, so it is caught
                    // below and rewrapped, giving e.g. "Checking db schema 'Sales' failed. Reason:
                    // DB schema 'Sales' already exists.".
                    if (ExistsDBSchema(strDBSchema, connection, transaction))
                        throw new System.Exception("DB schema '" + strDBSchema + "' already exists.");
                }
                catch (System.Exception ex)
                {
                    // The transaction is rolled back before rethrowing; the connection is closed
                    // by the using block.
                    transaction.Rollback();

                    throw new System.Exception("Checking db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
                }

                try
                {
                    // Runs CREATE SCHEMA inside the open transaction, so nothing is visible to
                    // other sessions until commit.
                    CreateDBSchema(strDBSchema, connection, transaction);
                }
                catch (System.Exception ex)
                {
                    transaction.Rollback();

                    throw new System.Exception("Creating db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
                }

                // Under WhatIf the statement has really run; its success proves creation would
                // work, and the rollback discards it.
                if (this.Command.WhatIf)
                {
                    transaction.Rollback();

                    this.Output.Print("Creating db schema '" + strDBSchema + "' would be successful.");
                    return;
                }

                // Commit happens only when every step succeeded and WhatIf is off.
                transaction.Commit();
                this.Output.Print("Created db schema '" + strDBSchema + "' successfully.");
            }
        }

        /// <summary>
        /// Creates a new db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to create</param>
        public void CreateDBSchema(System.String strDBSchema)
        {
            // Both inputs are validated before any connection or package work.
            if (System.String.IsNullOrWhiteSpace(strDBSchema))
                throw new System.Exception("No db schema defined.");

            if (System.String.IsNullOrWhiteSpace(this.Command.ConnectionString))
                throw new System.Exception("No connection string defined.");

            // True when the schema already exists and holds nothing besides the ignored queues; it
            // decides whether CREATE SCHEMA is skipped and how a failure is cleaned up.
            System.Boolean isEmpty = false;
            // A short-lived connection without transaction is used for the check and closed before
            // the long installation starts.
            using (var checkConnection = new Microsoft.Data.SqlClient.SqlConnection(this.Command.ConnectionString))
            {
                checkConnection.Open();

                if (ExistsDBSchema(strDBSchema, checkConnection, null))
                {
                    // An existing schema with objects is refused; an existing empty one is reused
                    // instead of created.
                    if (!SchemaIsEmpty(strDBSchema, checkConnection, null))
                        throw new System.Exception("Non empty db schema '" + strDBSchema + "' already exist.");

                    isEmpty = true;
                }
            }

            // Each stage increases the action progress once before printing its message; WhatIf
            // and failures set it to total.
            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Analyzing package dependencies...");

            DependencyManager depManager = new DependencyManager(this.Command, this.Output);
            var installedPackages = depManager.GetInstalledDependenciesWithoutIgnoredPackages(); //Check all installed packages, sorted top-down

            // Stops before any repository is built when no package is installed.
            if (!installedPackages.Any())
                throw new System.Exception("No packages found.");

            // A reversed copy; scripts and models run in this bottom-up order, while the data
            // steps below keep the original top-down order.
            var installedPackagesBottomUp = installedPackages.Reverse().ToList();

            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading model files...");
            // Built from all installed packages; remapping below changes the schemas this
            // repository refers to before anything is installed.
            this.ModelRepository = new DataModel.DataModelRepository(this.Command, installedPackages);

            // Call RemapDBSchema if any tuple has been specified
            if (this.Command.MapDBSchemas.Any())
                foreach (var tuple in this.Command.MapDBSchemas)
                    this.ModelRepository.RemapDBSchemas(tuple.Item1, tuple.Item2);

            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Reading sql object files...");
            // Needed later by the executors that install sql objects.
            this.SQLObjectRepository = new SQLObjectRepository(this.Command, installedPackages);

            //Check WhatIf
            if (this.Command.WhatIf)
            {
                // WhatIf ends here, after reading files but before any database change, and marks
                // the progress complete.
                this.Command.Progress[ProgressType.Action].SetToTotal();
                this.Output.Print("Creating db schema '" + strDBSchema + "' would be started. Any further steps can't be verified without changing the system.");
                return;
            }

            // Created without a connection or transaction, unlike the executors below; it runs the
            // sql begin files before the schema connection opens and the sql end files after it
            // closes.
            ScriptExecutor executor = new ScriptExecutor(this.Command, this.Output);

            this.Command.Progress[ProgressType.Action].Increase();
            if (!this.Command.MapDBSchemas.Any()) // SQL begin files are only executed, if no mapped db schema are defined
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing sql begin files of all installed components...");
                // Runs the begin files of every installed package in bottom-up order.
                executor.ExecuteSQLBeginScripts(installedPackagesBottomUp);
            }
            else
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not executing sql begin files of all installed components because mapped schemas are defined.");

            // This one connection carries the schema creation, model install, transaction and any
            // cleanup.
            using (var connection = new SqlConnection(this.Command.ConnectionString))
            {
                // register InfoMessageHandler if sql script output should be monitored
                if (this.Command.Verbose)
                    connection.InfoMessage += (sender, args) =>
                    {
                        // delete SQL module warning message
                        System.String strMessage = Constants.SQL_MODULE_WARNING_IGNORE_REGEX.Replace(args.Message, System.String.Empty);
                        // Matches of the module warning pattern are removed first; if nothing but
                        // whitespace remains, the message is not printed at all.
                        if (!System.String.IsNullOrWhiteSpace(strMessage))
                            this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Step], strMessage);
                    };

                // The handler is registered before opening so that messages from the whole session
                // reach it.
                connection.Open();

                try
                {
                    this.Command.Progress[ProgressType.Action].Increase();
                    // A reused empty schema skips CREATE SCHEMA; the rest of the installation is
                    // the same.
                    if (!isEmpty)
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Creating db schema '" + strDBSchema + "'...");
                        // Passed no transaction, so the schema exists immediately and is not
                        // undone by the rollback below.
                        CreateDBSchema(strDBSchema, connection, null);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "DB schema '" + strDBSchema + "' created.");
                    }
                    else
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Empty schema '" + strDBSchema + "' already exists. Skipping creation of schema.");

                    // First create structures outside the transaction, because an error may occur on SQL Server if they are created inside a transaction:
                    // 'A transport-level error has occurred when sending the request to the server (provider: Session Provider, error: 19 - Physical connection is not usable)'
                    InstallModelOnDB(strDBSchema, connection, installedPackagesBottomUp);

                    // Everything from the transaction begin files to the version update commits or
                    // rolls back together.
                    var sqlTransaction = connection.BeginTransaction();
                    try
                    {
                        // Bound to the connection, the transaction and both repositories, so every
                        // script it runs below is part of the transaction.
                        ScriptExecutor executor2 = new ScriptExecutor(this.Command, this.Output, connection, sqlTransaction, this.ModelRepository, this.SQLObjectRepository);

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.MapDBSchemas.Any()) // SQL begin files are only executed, if no mapped db schema are defined
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing transaction begin files of all installed components...");
                            executor2.ExecuteSQLTransactionBeginScripts(installedPackagesBottomUp);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not executing transaction begin files of all installed components because mapped schemas are defined.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        // Legacy infrastructure is updated only when it exists and no schema
                        // mapping is defined.
                        if (executor2.ExistsLegacyInfrastructure())
                        {
                            if (!this.Command.MapDBSchemas.Any())
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Updating legacy infrastructure with model data...");
                                // Uses the model repository with the legacy infrastructure action
                                // for all packages bottom-up.
                                executor2.ExecuteModels(installedPackagesBottomUp, ModelAction.LegacyInfrastructure, true);
                            }
                            else
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not updating legacy infrastructure with model data because mapped schemas are defined.");
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No legacy infrastructure found to update.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.IgnoreSQLObjects)
                        {
                            if (!this.Command.MapDBSchemas.Any())
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing sql objects...");
                                // Sql objects go into the target schema; the index setting is
                                // passed through so indexes can be skipped here too.
                                executor2.ExecuteSQLObjects(installedPackagesBottomUp, false, this.Command.IgnoreIndexes, strDBSchema);
                            }
                            else
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not installing sql objects because mapped schemas are defined.");
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing sql objects disabled.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.IgnoreBaseData)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing base data...");
                            // The data steps use the top-down package list and, unlike the script
                            // steps, still run when schemas are mapped.
                            executor2.ExecuteBaseData(installedPackages);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing base data disabled.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.IgnoreStandardData)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing standard data...");
                            executor2.ExecuteStandardData(installedPackages);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing standard data disabled.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.IgnoreInitialData)
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing initial data...");
                            executor2.ExecuteInitialData(installedPackages);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing initial data disabled.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        // An extra data type can be installed; the package id optionally narrows
                        // it, e.g. type "Demo" with no package id prints "Installing data of type
                        // 'Demo'...".
                        if (!System.String.IsNullOrEmpty(this.Command.DataType))
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing data of type '" + this.Command.DataType + "'" + (System.String.IsNullOrEmpty(this.Command.DataPackageId) ? System.String.Empty : " of package Id '" + this.Command.DataPackageId + "'") + "...");
                            executor2.ExecuteData(installedPackages, this.Command.DataType, this.Command.DataPackageId);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No further data to install.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        if (!this.Command.MapDBSchemas.Any())
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing transaction end files of all installed components...");
                            executor2.ExecuteSQLTransactionEndScripts(installedPackagesBottomUp);
                        }
                        else
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not executing transaction end files of all installed components because mapped schemas are defined.");

                        this.Command.Progress[ProgressType.Action].Increase();
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Updating package versions in the database...");
                        DatabaseVersionManager versionManager = new DatabaseVersionManager(this.Command, this.Output);
                        // The version script for this schema runs inside the same transaction, so
                        // versions are recorded only if every previous step succeeded.
                        executor2.ExecuteBatchScript(versionManager.GetDBVersionScript(strDBSchema));

                        // After the commit the schema is complete; the sql end files below still
                        // run outside the connection.
                        sqlTransaction.Commit();

                        this.Output.Print("Created db schema '" + strDBSchema + "' successfully.");
                    }
                    catch
                    {
                        // The rollback undoes only the transactional steps; throw keeps the
                        // original exception and stack for the outer catch.
                        sqlTransaction.Rollback();
                        throw;
                    }
                }
                catch
                {
                    // Reached by any failure from schema creation onward, including rethrown
                    // transaction failures.
                    this.Command.Progress[ProgressType.Action].SetToTotal();
                    // When the schema does not exist there is nothing to clean up, for example
                    // when CREATE SCHEMA itself failed, so the exception is rethrown as is.
                    if (!ExistsDBSchema(strDBSchema, connection, null))
                    {
                        this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Creating database schema '" + strDBSchema + "' failed.");
                        throw;
                    }

                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Action], "Creating database schema '" + strDBSchema + "' failed with parts of the schema already created.");

                    // Remove schema
                    if (isEmpty)
                    {
                        // The schema existed before this call, so it is kept; only its objects are
                        // dropped, except the ignored queues, restoring its earlier empty state.
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Cleaning up erroneous schema " + strDBSchema + "'...");
                        // Without a transaction each drop takes effect on its own, so a failing
                        // drop leaves the earlier drops in place.
                        DropTablesAndSqlObjects(strDBSchema, connection, null, DEFAULT_IGNORED_SCHEMA_OBJECTS);
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Erroneous schema " + strDBSchema + "' cleaned up successfully.");
                        throw;
                    }

                    // The schema was created by this call, so it is removed entirely; WhatIf
                    // already returned earlier, so the drop here commits.
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Removing erroneous schema " + strDBSchema + "'...");
                    DropDBSchema(strDBSchema, connection);
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Erroneous schema " + strDBSchema + "' removed successfully.");
                    // The original failure is rethrown after cleanup, so the caller still sees why
                    // creation failed.
                    throw;
                }
            }

            // Reached only on success, since every failure path above rethrows.
            this.Command.Progress[ProgressType.Action].Increase();
            if (!this.Command.MapDBSchemas.Any())
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Executing sql end files of all installed components...");
                // The end files run bottom-up through the connectionless executor, after the
                // schema connection has been disposed.
                executor.ExecuteSQLEndScripts(installedPackagesBottomUp);
            }
            else
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Not executing sql end files of all installed components because mapped schemas are defined.");
        }

        /// <summary>
        /// Drops a db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to drop</param>
        public void DropDBSchema(System.String strDBSchema)
        {
            // Validates the inputs, opens its own connection and delegates to the private
            // overload.
            if (System.String.IsNullOrWhiteSpace(strDBSchema))
                throw new System.Exception("No db schema defined.");

            if (System.String.IsNullOrWhiteSpace(this.Command.ConnectionString))
                throw new System.Exception("No connection string defined.");

            using (var connection = new SqlConnection(this.Command.ConnectionString))
            {
                connection.Open();
                DropDBSchema(strDBSchema, connection);
            }
        }

        /// <summary>
        /// Drops a db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to drop</param>
        /// <param name="connection">The connection</param>
        private void DropDBSchema(System.String strDBSchema, SqlConnection connection)
        {
            // Checked again because the private overload is also called from the cleanup in
            // CreateDBSchema.
            if (System.String.IsNullOrWhiteSpace(strDBSchema))
                throw new System.Exception("No db schema defined.");

            // One transaction spans the check, all object drops and DROP SCHEMA, so WhatIf or any
            // failure undoes all of them.
            var transaction = connection.BeginTransaction();
            try
            {
                // A missing schema is reported through the wrapper below, e.g. "Checking db schema
                // 'Sales' failed. Reason: DB schema 'Sales' doesn't exist.".
                if (!ExistsDBSchema(strDBSchema, connection, transaction))
                    throw new System.Exception("DB schema '" + strDBSchema + "' doesn't exist.");
            }
            catch (System.Exception ex)
            {
                transaction.Rollback();

                throw new System.Exception("Checking db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
            }

            try
            {
                // No exclusions are passed, so every object of the schema is listed; which of them
                // get a drop statement is decided by GetDropStatement.
                DropTablesAndSqlObjects(strDBSchema, connection, transaction, null);
            }
            catch (System.Exception)
            {
                // Rethrown unwrapped because DropTablesAndSqlObjects already wraps its errors with
                // the object and schema names.
                transaction.Rollback();
                throw;
            }

            try
            {
                Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
                sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
                sqlCommand.Transaction = transaction;
                // SQL Server drops only an empty schema, hence the object drops first; a "]" in
                // the name is doubled so it stays one bracketed identifier, e.g. a]b becomes
                // [a]]b].
                sqlCommand.CommandText = "DROP SCHEMA [" + strDBSchema.Replace("]", "]]") + "]";
                sqlCommand.ExecuteNonQuery();
            }
            catch (System.Exception ex)
            {
                transaction.Rollback();

                throw new System.Exception("Dropping db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
            }

            // Under WhatIf every drop has really run; the rollback restores the schema after
            // proving the drop would succeed.
            if (this.Command.WhatIf)
            {
                transaction.Rollback();

                this.Output.Print("Dropping db schema '" + strDBSchema + "' would be successful.");
                return;
            }

            transaction.Commit();
            this.Output.Print("Dropped db schema '" + strDBSchema + "' successfully.");
        }

        /// <summary>
        /// Drops all db objects in a db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to verify</param>
        /// <param name="connection">The connection</param>
        /// <param name="transaction">The transaction</param>
        /// <param name="excludedObjects">Excluded db objects</param>
        private void DropTablesAndSqlObjects(System.String strDBSchema, SqlConnection connection, SqlTransaction transaction, IEnumerable<(string type, string name)> excludedObjects)
        {
            // Get all objects in the schema in reverse order of installation
            List<System.Tuple<System.String, System.String, System.String>> dbObjects = new List<System.Tuple<System.String, System.String, System.String>>();
            // Declared outside the try because the drop loop below reuses it for each drop
            // statement.
            string strQuery;

            // Reads type, name and parent object name of each object in the schema, minus the
            // exclusions; the parent name is NULL for objects without a parent, such as tables,
            // and names the table for constraints.
            try
            {
                // Be care to keep an identical column order for types DF and PK
                strQuery = "select type, name, OBJECT_NAME(parent_object_id) from sys.objects where schema_id = SCHEMA_ID(@schema) "
                    + ToQueryExclusionString(excludedObjects)
                    + " order by type_desc";

                Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
                sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
                sqlCommand.Transaction = transaction;
                sqlCommand.CommandText = strQuery;
                // The schema name is sent as a parameter rather than joined into the query text.
                sqlCommand.Parameters.AddWithValue("@schema", (object)strDBSchema ?? System.DBNull.Value);

                using (var sqlReader = sqlCommand.ExecuteReader())
                    while (sqlReader.Read())
                    {
                        // All three values are trimmed; a NULL parent becomes null in the third
                        // tuple item.
                        var dbObject = new System.Tuple<System.String, System.String, System.String>(sqlReader.GetString(0).Trim(), sqlReader.GetString(1).Trim(), (sqlReader[2] is System.DBNull ? null : sqlReader.GetString(2).Trim()));
                        dbObjects.Add(dbObject);
                    }
            }
            catch (System.Exception ex)
            {
                // Failures while listing are rewrapped with the schema name and the original as
                // inner exception.
                throw new System.Exception("Getting all objects of db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
            }

            // An empty schema, or one holding only excluded objects, drops nothing.
            if (dbObjects.Any())
            {
                // Type based drop dependencies
                System.String[] dropTypesPriority = { "SQ", "P", "TR", "V", "FN", "IF", "TF", "FS", "FT", "F", "PK", "UQ", "D", "SO", "U" };
                // Types are handled in array order, so procedures, triggers, views and functions
                // go before the tables they may use, foreign keys before the keys they reference,
                // and tables last. Types absent from the array are never touched, and the type
                // match ignores case.
                dropTypesPriority.ToList().ForEach(strType =>
                    dbObjects.Where(o => o.Item1.Equals(strType, System.StringComparison.OrdinalIgnoreCase)).ToList().ForEach(dbObject =>
                    {
                        try
                        {
                            // For a type without a case in GetDropStatement, such as SQ or D, the
                            // statement is null and return leaves only this lambda call, so that
                            // object is skipped.
                            strQuery = this.GetDropStatement(strDBSchema, dbObject);
                            if (System.String.IsNullOrWhiteSpace(strQuery))
                                return;

                            // Each drop is its own command in the given transaction; with a null
                            // transaction each one takes effect at once.
                            Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
                            sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
                            sqlCommand.Transaction = transaction;
                            sqlCommand.CommandText = strQuery;
                            sqlCommand.ExecuteNonQuery();
                        }
                        catch (System.Exception ex)
                        {
                            // The first failing drop stops the whole loop; drops already made
                            // remain unless the caller rolls back.
                            throw new System.Exception("Dropping object '" + dbObject.Item2 + "' of db schema '" + strDBSchema + "' failed. Reason: " + ex.Message, ex);
                        }
                    }));
            }
        }

        /// <summary>
        /// Gets the drop statement for a sql object.
        /// </summary>
        /// <param name="strDBSchema">The db schema to verify</param>
        /// <param name="dbObject">The db object</param>
        /// <returns>The drop statement or null</returns>
        private System.String GetDropStatement(System.String strDBSchema, System.Tuple<System.String, System.String, System.String> dbObject)
        {
            // A null object yields no statement, which the caller treats as a skip.
            if (dbObject is null)
                return null;

            // Only the schema name is escaped; object and parent names are inserted as read from
            // the catalog.
            strDBSchema = strDBSchema?.Replace("]", "]]");

            switch (dbObject.Item1)
            {
                case "PK":
                case "UQ":
                case "F":
                    // Constraints are dropped through their parent table, e.g. foreign key
                    // FK_Order_Customer on table Order in schema Sales gives "ALTER TABLE
                    // [Sales].[Order] DROP CONSTRAINT [FK_Order_Customer]".
                    return "ALTER TABLE [" + strDBSchema + "].[" + dbObject.Item3 + "] DROP CONSTRAINT [" + dbObject.Item2 + "]";

                case "SO":
                    // SO objects are sequences and are dropped by name within the schema.
                    return "DROP SEQUENCE [" + strDBSchema + "].[" + dbObject.Item2 + "]";

                case "FN": // Scalar Function
                case "IF": // Inline Table-Valued Function
                case "TF": // Table-Valued Function
                case "FS": // CLR Scalar Function
                case "FT": // CLR Table-Valued Function
                    // All five function kinds share the same DROP FUNCTION statement.
                    return "DROP FUNCTION [" + strDBSchema + "].[" + dbObject.Item2 + "]";

                case "P":
                    return "DROP PROCEDURE [" + strDBSchema + "].[" + dbObject.Item2 + "]";

                case "TR":
                    return "DROP TRIGGER [" + strDBSchema + "].[" + dbObject.Item2 + "]";

                case "U":
                    return "DROP TABLE [" + strDBSchema + "].[" + dbObject.Item2 + "]";

                case "V":
                    return "DROP VIEW [" + strDBSchema + "].[" + dbObject.Item2 + "]";
            }

            // Any other type, including SQ and D from the priority array, gets null and is left
            // alone.
            return null;
        }

        private static string ToQueryExclusionString(IEnumerable<(string type, string name)> excludedObjects)
        {
            // Each pair becomes one clause and clauses are joined by spaces, e.g. ("SQ",
            // "ServiceBrokerQueue") gives "AND NOT(type = 'SQ' AND name = 'ServiceBrokerQueue')";
            // null or empty input gives an empty string, leaving the query unfiltered.
            if (excludedObjects is not null && excludedObjects.Any())
                return String.Join(" ", excludedObjects.Select(excludedObject => $"AND NOT(type = '{excludedObject.type}' AND name = '{excludedObject.name}')"));
            else
                return String.Empty;
        }

        /// <summary>
        /// Checks, if a db schema exists.
        /// </summary>
        /// <param name="strDBSchema">The db schema to verify</param>
        /// <param name="connection">The connection</param>
        /// <param name="transaction">The transaction</param>
        private System.Boolean ExistsDBSchema(System.String strDBSchema, SqlConnection connection, SqlTransaction transaction)
        {
            // The transaction is attached because SqlClient requires a command on a connection
            // with an open local transaction to use that transaction.
            Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
            sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
            sqlCommand.Transaction = transaction;
            sqlCommand.CommandText = "SELECT SCHEMA_ID(@schema)";
            sqlCommand.Parameters.AddWithValue("@schema", (object)strDBSchema ?? System.DBNull.Value);

            object schema_id = sqlCommand.ExecuteScalar();

            // SCHEMA_ID yields NULL for an unknown name, which ExecuteScalar returns as DBNull;
            // any id means the schema exists.
            return schema_id is not System.DBNull;
        }

        /// <summary>
        /// Checks, if a db schema is empty.
        /// </summary>
        /// <param name="strDBSchema">The db schema to verify</param>
        /// <param name="connection">The connection</param>
        /// <param name="transaction">The transaction</param>
        private System.Boolean SchemaIsEmpty(System.String strDBSchema, SqlConnection connection, SqlTransaction transaction)
        {
            // Returns true when the query finds no row, since ExecuteScalar returns null for an
            // empty result.
            Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
            sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
            sqlCommand.Transaction = transaction;
            // The default ignored queues are excluded, so a schema containing only them still
            // counts as empty.
            sqlCommand.CommandText = "select top 1 1 from sys.objects where schema_id = SCHEMA_ID(@schema) " + ToQueryExclusionString(DEFAULT_IGNORED_SCHEMA_OBJECTS);
            sqlCommand.Parameters.AddWithValue("@schema", (object)strDBSchema ?? System.DBNull.Value);
            return sqlCommand.ExecuteScalar() is null;
        }

        /// <summary>
        /// Creates a new db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema to create</param>
        /// <param name="connection">The connection</param>
        /// <param name="transaction">The transaction</param>
        private void CreateDBSchema(System.String strDBSchema, SqlConnection connection, SqlTransaction transaction)
        {
            // No existence check here; callers check first, and CREATE SCHEMA fails for an
            // existing name.
            Microsoft.Data.SqlClient.SqlCommand sqlCommand = connection.CreateCommand();
            sqlCommand.CommandTimeout = this.Command.DefaultCommandTimeout;
            sqlCommand.Transaction = transaction;
            // The name is bracketed with any "]" doubled, e.g. a]b becomes [a]]b].
            sqlCommand.CommandText = "CREATE SCHEMA [" + strDBSchema.Replace("]", "]]") + "]";
            sqlCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Installs the model on the db schema.
        /// </summary>
        /// <param name="strDBSchema">The db schema</param>
        /// <param name="connection">The connection</param>
        /// <param name="dbDependencies">The db dependencies</param>
        private void InstallModelOnDB(System.String strDBSchema, SqlConnection connection, IList<PackageEntry> dbDependencies)
        {
            // Runs without a transaction and reads both repositories, so CreateDBSchema must
            // assign them before calling this.
            ScriptExecutor executor2 = new ScriptExecutor(this.Command, this.Output, connection, null, this.ModelRepository, this.SQLObjectRepository);

            //Tables
            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing tables...");
            // Tables are created first so that relations and indexes can refer to them.
            executor2.ExecuteModels(dbDependencies, ModelAction.Model, true, strDBSchema);

            //Other (constraints (relations and checks), indexes)
            System.String strOtherElements = System.String.Empty;
            // Relation and index flags are combined so both can be installed in one call.
            ModelAction modelAction = ModelAction.None;
            if (!this.Command.IgnoreRelations)
            {
                strOtherElements = "relations";
                modelAction |= ModelAction.Relation;
            }
            if (!this.Command.IgnoreIndexes)
            {
                // A separator is added only when relations are already listed, e.g. with neither
                // ignored the text is "relations and indexes" and the action is Relation | Index;
                // with relations ignored it is just "indexes".
                strOtherElements += System.String.IsNullOrEmpty(strOtherElements) ? System.String.Empty : " and ";
                strOtherElements += "indexes";
                modelAction |= ModelAction.Index;
            }
            this.Command.Progress[ProgressType.Action].Increase();
            // A single call installs whichever of relations and indexes remain enabled.
            if (modelAction != ModelAction.None)
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing " + strOtherElements + "...");
                executor2.ExecuteModels(dbDependencies, modelAction, true, strDBSchema);
            }
            else
            {
                // Reached only when both are ignored, so both disabled messages are printed.
                if (this.Command.IgnoreRelations)
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing relations disabled.");
                if (this.Command.IgnoreIndexes)
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Installing indexes disabled.");
            }
        }

        /// <summary>
        /// Service queues with these names are ignored both when deciding whether a schema is empty
        /// and when cleaning up a reused schema, so they never block reuse and are never dropped
        /// there.
        /// </summary>
        private readonly static (string type, string name)[] DEFAULT_IGNORED_SCHEMA_OBJECTS =
        [
            ("SQ", "QueryNotificationErrorsQueue"),
            ("SQ", "EventNotificationErrorsQueue"),
            ("SQ", "ServiceBrokerQueue"),
        ];
    }
}
