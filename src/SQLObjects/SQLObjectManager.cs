/*
 * Moves SQL objects (functions, stored procedures, views, view indexes and triggers) between .sql
 * files, installed packages and a SQL Server database. The Command supplies the working directory,
 * connection string, WhatIf flag and archive database, and all messages go to the given output.
 * Database access goes through SqlDataProvider. Deploy, archive and drop each open their own
 * connection and run in one transaction, which is committed normally and rolled back under WhatIf.
 * Package contents are found through DependencyManager and SQLObjectRepository. CreateSQLObject
 * reads an object from the database and writes it into a type-specific folder under SQL.
 */
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Output;
using GalmeZo.SQLObjects.Common;
using GalmeZo.SQLObjects.Database;
using GalmeZo.SQLObjects.Model;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Database;
using System.Text;

namespace GalmeZo.SQLObjects
{
    public class SQLObjectManager
    {
        protected internal const string SQL_FILEEXTENSION = ".sql";

        private Command Command { get; }

        private IOutput Output { get; }

        /// <summary>
        /// Computed on each access from the command's working directory, for example &lt;working
        /// dir&gt;/SQL/StoredProcedures. The other folder properties follow the same pattern for
        /// their object types.
        /// </summary>
        private string StoredProceduresFolder
        {
            get
            {
                return Path.Combine(Command.WorkingDirectory, "SQL", "StoredProcedures");
            }
        }

        private string FunctionsFolder
        {
            get
            {
                return Path.Combine(Command.WorkingDirectory, "SQL", "Functions");
            }
        }

        private string ViewsFolder
        {
            get
            {
                return Path.Combine(Command.WorkingDirectory, "SQL", "Views");
            }
        }

        private string ViewIndexFolder
        {
            get
            {
                return Path.Combine(Command.WorkingDirectory, "SQL", "ViewIndexes");
            }
        }

        private string TriggersFolder
        {
            get
            {
                return Path.Combine(Command.WorkingDirectory, "SQL", "Triggers");
            }
        }

        /// <summary>
        /// Both arguments are required, so the other members use Command and Output without null
        /// checks.
        /// </summary>
        public SQLObjectManager(Command command, IOutput output)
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
        /// Reads the object's current definition from the database, writes it to the file for its
        /// type, and prints the written path. Requires a connection string.
        /// </summary>
        public void CreateSQLObject(string strName)
        {
            if (string.IsNullOrEmpty(strName))
            {
                throw new ArgumentException($"No sql object name defined.");
            }
            if (string.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }
            var sqlDataProvider = new SqlDataProvider(Command, Output);
            var soOnDatabase = sqlDataProvider.GetSQLObject(strName);
            var writtenSqlFile = WriteSQLObject(soOnDatabase);
            Output.Print(writtenSqlFile);
        }

        public void GetSQLObject(string strInput)
        {
            if (string.IsNullOrEmpty(strInput))
            {
                throw new ArgumentException("Invalid input: Name of sql object or file name expected");
            }
            SQLObject so;

            // Without a connection the object comes from local sources: an existing file path is
            // parsed directly, and any other input is looked up by name among the installed
            // packages.
            if (string.IsNullOrEmpty(Command.ConnectionString))
            {
                if (File.Exists(strInput))
                {
                    so = new SQLObject(strInput);
                }
                else
                {
                    var repo = InitializeRepository();
                    so = repo.GetSQLObjectByName(strInput);
                }
            }
            else
            {
                var sqlDataProvider = new SqlDataProvider(Command, Output);
                if (File.Exists(strInput))
                {
                    // With a connection, a file path is first mapped to its object through the
                    // repository, using the absolute path. The database definition for that
                    // object's name is then fetched instead. If the repository has no match, so
                    // stays null and the throw below fires.
                    so = InitializeRepository().GetSQLObjectByFile(Path.GetFullPath(strInput));
                    if (so != null)
                    {
                        so = sqlDataProvider.GetSQLObject(so.Name);
                    }
                }
                else
                {
                    so = sqlDataProvider.GetSQLObject(strInput);
                }
            }

            // Each branch can end with no object, so an unknown input gives one uniform error.
            if (so == null)
            {
                throw new Exception($"No sql object for input '{strInput}' found.");
            }

            Output.Print(so);
        }

        /// <summary>
        /// Deploys every package SQL object, or only one type when strType is set. Begin scripts
        /// run first, outside any transaction. Transaction begin scripts, the object definitions
        /// and transaction end scripts then share one transaction. End scripts run last, outside
        /// it. Under WhatIf the non-transactional scripts are skipped and the transaction is rolled
        /// back.
        /// </summary>
        public void DeploySQLObjects(string strType)
        {
            if (string.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            Output.Print("Analyzing package dependencies...");

            var depManager = new DependencyManager(Command, Output);
            var directDependencies = depManager.GetInstalledDependenciesWithoutIgnoredPackages();
            // Fails before any script runs when no non-ignored package is installed.
            if (!directDependencies.Any())
            {
                throw new Exception("No packages found.");
            }
            // The installed dependencies are reversed for every script phase below. The repository
            // reads them in their installed order, as the other jobs do, so that the object of an
            // overriding (top or indiv) package is the one kept.
            directDependencies = directDependencies.Reverse().ToList();

            Output.Print("Reading sql object files...");

            var repository = new SQLObjectRepository(Command, directDependencies.AsEnumerable().Reverse().ToList());
            ICollection<SQLObject> sqlObjects;
            if (!string.IsNullOrEmpty(strType))
            {
                // The match ignores case, so "View" and "view" are the same. The initial value is
                // always overwritten, because every other value throws in the default branch.
                SQLObjectType soType = SQLObjectType.StoredProcedure;
                switch (strType.ToLower())
                {
                    case "function":
                        soType = SQLObjectType.Function;
                        break;
                    case "storedprocedure":
                        soType = SQLObjectType.StoredProcedure;
                        break;
                    case "view":
                        soType = SQLObjectType.View;
                        break;
                    case "viewindex":
                        soType = SQLObjectType.ViewIndex;
                        break;
                    case "trigger":
                        soType = SQLObjectType.Trigger;
                        break;
                    default:
                        throw new Exception($"Unkown type '{strType}'.");
                }
                sqlObjects = repository.GetSQLObjects(soType);
            }
            else
            {
                sqlObjects = repository.GetSQLObjects();
            }

            // This executor has no connection of its own. It is used only for the begin and end
            // scripts that run outside the deployment transaction.
            var sqlScriptExecutor = new ScriptExecutor(Command, Output);

            // Begin scripts are not transactional, so they cannot be undone and are skipped under
            // WhatIf.
            if (!Command.WhatIf)
            {
                Output.Print("Executing sql begin files of all installed components...");
                sqlScriptExecutor.ExecuteSQLBeginScripts(directDependencies);
            }

            using (var conn = new SqlConnection(Command.ConnectionString))
            {
                conn.Open();
                // Everything from here until commit shares this transaction. A failure in any
                // package's transaction scripts or in any object rolls back all objects deployed
                // so far.
                var transaction = conn.BeginTransaction();
                try
                {
                    var sqlTransactionScriptExecutor = new ScriptExecutor(Command, Output, conn, transaction);

                    Output.Print("Executing sql transaction begin files of all installed components...");
                    sqlTransactionScriptExecutor.ExecuteSQLTransactionBeginScripts(directDependencies);

                    var sqlDataProvider = new SqlDataProvider(Command, Output, conn, transaction);
                    foreach (var sqlObject in sqlObjects)
                    {
                        // Objects without a definition are skipped silently rather than failing
                        // the deployment.
                        if (!string.IsNullOrEmpty(sqlObject.FullDefinition))
                        {
                            try
                            {
                                sqlDataProvider.ExecuteSQLObject(sqlObject, Command.WhatIf);
                            }
                            catch (Exception ex)
                            {
                                // Wraps the error with the object's name, type and file so the
                                // failing package file can be found. Only the message is kept, not
                                // the inner exception.
                                throw new Exception($"Installation of SQL Object '{sqlObject.Name}' ({sqlObject.Type}, {sqlObject.File}) failed. Reason: {ex.Message}");
                            }
                        }
                    }

                    Output.Print("Executing sql transaction end files of all installed components...");
                    sqlTransactionScriptExecutor.ExecuteSQLTransactionEndScripts(directDependencies);

                    // Under WhatIf all statements have run against the database, so errors
                    // surface, and the rollback then discards them.
                    if (Command.WhatIf)
                    {
                        transaction.Rollback();
                    }
                    else
                    {
                        transaction.Commit();
                    }
                }
                catch
                {
                    // Rolls back on any failure, including the wrapped object error, and rethrows
                    // the original exception.
                    transaction.Rollback();
                    throw;
                }
            }

            // Runs only after a successful commit, because a failure above has already thrown.
            if (!Command.WhatIf)
            {
                Output.Print("Executing sql end files of all installed components...");
                sqlScriptExecutor.ExecuteSQLEndScripts(directDependencies);
            }

        }

        /// <summary>
        /// Deploys a single file directly, without package scripts and without an explicit
        /// transaction here. Empty arguments, a missing file, a missing connection string or an
        /// empty definition throw. An execution failure is printed instead of thrown.
        /// </summary>
        public void DeploySQLObjectFile(string strSQLObjectFile)
        {
            if (string.IsNullOrEmpty(strSQLObjectFile))
            {
                throw new ArgumentNullException(nameof(strSQLObjectFile));
            }
            if (!File.Exists(strSQLObjectFile))
            {
                throw new FileNotFoundException($"SQL Object file '{strSQLObjectFile}' not found.");
            }
            if (string.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            var sqlObject = new SQLObject(strSQLObjectFile);
            if (string.IsNullOrEmpty(sqlObject.FullDefinition))
            {
                throw new Exception($"SQL Object file '{strSQLObjectFile}' doesn't have any definition.");
            }

            try
            {
                // WhatIf is passed through, so what ExecuteSQLObject does with it decides whether
                // anything changes.
                var sqlDataProvider = new SqlDataProvider(Command, Output);
                sqlDataProvider.ExecuteSQLObject(sqlObject, Command.WhatIf);
            }
            catch (Exception ex)
            {
                // The message says "would fail" under WhatIf and "failed" otherwise. Either way
                // the caller sees a normal return.
                Output.Print(Command.WhatIf
                    ? $"Installation of SQL Object '{sqlObject.Name}' ({sqlObject.Type}, {sqlObject.File}) would fail. Reason: {ex.Message}"
                    : $"Installation of SQL Object '{sqlObject.Name}' ({sqlObject.Type}, {sqlObject.File}) failed. Reason: {ex.Message}");
            }
        }
        /// <summary>
        /// Requires an object name, a connection string and an archive database name. Ensuring the
        /// archive table, copying the object to the archive and dropping it happen in that order in
        /// one transaction, so the object is never dropped unless the archive step succeeded.
        /// </summary>
        public void ArchiveSQLObject(string strName, string strUserName)
        {
            if (string.IsNullOrWhiteSpace(strName))
            {
                throw new ArgumentException("No sql object name defined.");
            }

            if (string.IsNullOrWhiteSpace(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            if (string.IsNullOrEmpty(Command.ArchiveDatabase))
            {
                throw new Exception("No archive database name is defined.");
            }

            using (var conn = new SqlConnection(Command.ConnectionString))
            {
                conn.Open();
                var transaction = conn.BeginTransaction();
                try
                {
                    // All three calls use this provider's connection and transaction, so the
                    // rollback below undoes them together.
                    var sane = new SqlDataProvider(Command, Output, conn, transaction);
                    sane.EnsureAdnSQLObjectTableOnArchiveDatabase();
                    sane.ArchiveSQLObject(strName, strUserName);
                    sane.DropSQLObject(strName);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception("Archiving of sql object '" + strName + "' failed. Reason: " + ex.Message, ex);
                }

                // Commit or rollback comes after the try, so under WhatIf every step has really
                // run and been validated before it is undone.
                if (Command.WhatIf)
                {
                    transaction.Rollback();
                    Output.Print($"Archiving sql object '{strName}' would be successful.");
                }
                else
                {
                    transaction.Commit();
                    Output.Print($"Archived sql object '{strName}' successfully.");
                }
            }
        }

        /// <summary>
        /// Same transaction pattern as ArchiveSQLObject, without the archive step: under WhatIf the
        /// drop runs and is then rolled back.
        /// </summary>
        public void DropSQLObject(string strName)
        {
            if (string.IsNullOrWhiteSpace(strName))
            {
                throw new ArgumentException("No sql object name defined.");
            }

            if (string.IsNullOrWhiteSpace(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }
            
            using (var conn = new SqlConnection(Command.ConnectionString))
            {
                conn.Open();
                var transaction = conn.BeginTransaction();
                try
                {
                    var sqlDataProvider = new SqlDataProvider(Command, Output, conn, transaction);
                    sqlDataProvider.DropSQLObject(strName);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception("Dropping of sql object '" + strName + "' failed. Reason: " + ex.Message, ex);
                }

                if (Command.WhatIf)
                {
                    transaction.Rollback();
                    Output.Print($"Dropping sql object '{strName}' would be successful.");
                }
                else
                {
                    transaction.Commit();
                    Output.Print($"Dropped sql object '{strName}' successfully.");
                }
            }
        }

        /// <summary>
        /// Builds a repository from the installed, non-ignored packages in their installed order,
        /// the same order DeploySQLObjects passes to its repository.
        /// </summary>
        private SQLObjectRepository InitializeRepository()
        {
            var depManager = new DependencyManager(Command, Output);
            var directDependencies = depManager.GetInstalledDependenciesWithoutIgnoredPackages();
            return new SQLObjectRepository(Command, directDependencies);
        }

        /// <summary>
        /// Chooses the folder for the object's type, for example a view named vOrders goes to
        /// &lt;working dir&gt;/SQL/Views/vOrders.sql. An unknown type throws before anything is
        /// touched.
        /// </summary>
        private string WriteSQLObject(SQLObject sqlObject)
        {
            string path;
            switch (sqlObject.Type)
            {
                case SQLObjectType.Function:
                    path = Path.Combine(FunctionsFolder, sqlObject.Name + SQL_FILEEXTENSION);
                    break;
                case SQLObjectType.StoredProcedure:
                    path = Path.Combine(StoredProceduresFolder, sqlObject.Name + SQL_FILEEXTENSION);
                    break;
                case SQLObjectType.View:
                    path = Path.Combine(ViewsFolder, sqlObject.Name + SQL_FILEEXTENSION);
                    break;
                case SQLObjectType.ViewIndex:
                    path = Path.Combine(ViewIndexFolder, sqlObject.Name + SQL_FILEEXTENSION);
                    break;
                case SQLObjectType.Trigger:
                    path = Path.Combine(TriggersFolder, sqlObject.Name + SQL_FILEEXTENSION);
                    break;
                default:
                    throw new Exception(string.Format("SQL object '{0}' has unknown type: '{1}'.", sqlObject.Name, sqlObject.Type));
            }

            // Changes the passed object, so after this call its File property points to the
            // written file.
            sqlObject.File = path;
            var strFolder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(strFolder) && !Directory.Exists(strFolder))
            {
                Directory.CreateDirectory(strFolder);
            }
            // Code page 1252 is available only because Program.Main registers the code-pages
            // provider. WriteAllText replaces an existing file of the same name.
            File.WriteAllText(path, sqlObject.FullDefinition, Encoding.GetEncoding(1252));
            return path;
        }
    }
}
