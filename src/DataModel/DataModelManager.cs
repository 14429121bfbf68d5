/*
 * Runs the data model commands: it checks a model XML file against an embedded schema, builds a
 * model file from an existing database table, writes migration scripts for one entity, deploys
 * tables, indexes, relations and legacy infrastructure, and archives or drops tables. The public
 * methods other than ValidateDataModel take their settings (connection string, working directory,
 * what-if flag, ignore switches) from the shared Command, and all of them report through Output.
 * The deploy methods first list the installed package dependencies and build a DataModelRepository
 * from them. They then resolve entities, generate SQL per entity with ModelSqlScript and run it
 * through one ScriptExecutor inside a single transaction per call. In what-if mode the database
 * methods roll their transaction back, and the migration method writes no file.
 */
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Database;
using GalmeZo.DataModel.Model;
using GalmeZo.DataModel.Xml;
using GalmeZo.Database;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.Schema;

namespace GalmeZo.DataModel
{
    /// <summary>
    /// Data model manager.
    /// Uses GalmeZo.DataModel.Xml.Validation.EntityModel.xsd to validate model files.
    /// </summary>
    public class DataModelManager
    {
        /// <summary>
        /// Manifest resource name of the XSD that ValidateDataModel loads. If the assembly has no
        /// resource with this name, no schema is added to the schema set.
        /// </summary>
        private const String MODEL_SCHEMA = "GalmeZo.DataModel.Xml.Validation.EntityModel.xsd";

        /// <summary>
        /// Captures the text between a line "-- &lt;MIGRATION&gt;" and a later line "--
        /// &lt;/MIGRATION&gt;", matched case-insensitively and with free whitespace around the
        /// dashes. Singleline lets the lazy body span lines, and Multiline makes both ^ anchors
        /// line starts. For "-- &lt;MIGRATION&gt;\nALTER TABLE x;\n-- &lt;/MIGRATION&gt;" the
        /// lookbehind's trailing \s* consumes the newline, so the match is "ALTER TABLE x;\n",
        /// without either marker line.
        /// </summary>
        private static readonly Regex s_MigrationblockRegex = new(@"(?<=^\s*--\s*<MIGRATION>\s*)^.*?(?=^\s*--\s*</MIGRATION>)", RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Command
        /// </summary>
        private Command Command { get; }

        /// <summary>
        /// Message output for information and error messages
        /// </summary>
        private IOutput Output { get; }

        /// <summary>
        /// DataModelManager
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="output">Message output for information and error messages</param>
        public DataModelManager(Command command, IOutput output)
        {
            // Both arguments are stored for the manager's lifetime. The methods read their
            // settings from Command and write every message to Output, so a null is rejected here
            // instead of failing in the middle of a database run.
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            this.Command = command;
            this.Output = output;
        }

        /// <summary>
        /// Validates a data model.
        /// </summary>
        /// <param name="strModelFile">Model file to validate.</param>
        public void ValidateDataModel(String strModelFile)
        {
            // Blank or whitespace-only names are rejected as a null argument. A missing file
            // throws before anything is printed, so it is not reported through Output.
            if (String.IsNullOrWhiteSpace(strModelFile))
            {
                throw new ArgumentNullException(nameof(strModelFile));
            }
            if (!File.Exists(strModelFile))
            {
                throw new Exception("Model file '" + strModelFile + "' doesn't exist.");
            }

            // Set to false by any validation event or load failure. The method only decides at the
            // end whether to report success or throw, so every problem is printed first.
            bool bResult = true;

            String strModelSchema = null;
            // The schema text is read from the embedded resource into a string and parsed below.
            // If the resource is missing, strModelSchema stays null.
            using (Stream resStreamValidation = Assembly.GetExecutingAssembly().GetManifestResourceStream(MODEL_SCHEMA))
            {
                if (resStreamValidation != null)
                {
                    using (StreamReader resStreamReaderValidation = new StreamReader(resStreamValidation))
                    {
                        strModelSchema = resStreamReaderValidation.ReadToEnd();
                    }
                }
            }

            XmlSchemaSet schemas = new XmlSchemaSet();
            if (strModelSchema != null)
            {
                // The schema is registered under the entity-file target namespace. The same
                // namespace string is assigned to every element below, so the two strings must
                // stay identical or no element would match a schema declaration.
                schemas.Add("http://www.entitymodel.example/schemas/2022/entityfile", System.Xml.XmlReader.Create(new StringReader(strModelSchema)));
            }

            try
            {
                // The namespace that the schema's declarations belong to, used for the element
                // rewrite below.
                XNamespace xns = "http://www.entitymodel.example/schemas/2022/entityfile";

                XDocument xDoc = XDocument.Load(strModelFile);
                // Every element, the root included, is moved into the schema namespace while
                // keeping its local name. A model file written without a namespace, or with a
                // different one, is therefore validated as if it used the schema's namespace.
                // Attribute names are left unchanged.
                foreach (XElement xel in xDoc.Descendants())
                {
                    xel.Name = xns + xel.Name.LocalName;
                }

                // The handler ignores the event's severity: each event is printed as an error and
                // marks the file as invalid. Validation goes on after an event, so all problems in
                // the file are listed in one run.
                xDoc.Validate(schemas, delegate(Object o, ValidationEventArgs ex)
                {
                    Output.Print(OutputLevel.Error, "Validation error: " + ex.Message);
                    bResult = false;
                });
            }
            catch (Exception ex)
            {
                // A load failure, such as malformed XML or an unreadable file, is reported like a
                // validation error and ends in the same exception below.
                Output.Print(OutputLevel.Error, "Failed to read model file '" + strModelFile + "': " + ex.Message);
                bResult = false;
            }

            // A valid file gives an information message. Otherwise the method throws after the
            // individual errors have been printed, so the caller gets both the details and a
            // failure.
            if (bResult)
            {
                Output.Print(OutputLevel.Info, "Model file '" + strModelFile + "' is valid.");
            }
            else
            {
                throw new Exception("Model file '" + strModelFile + "' is not valid.");
            }
        }

        /// <summary>
        /// Creates a data model.
        /// </summary>
        /// <param name="strTable">To read existing table.</param>
        /// <param name="strFile">Output file.</param>
        /// <param name="strFilesToLoad">semicolon separated list of model files to load (relative to working directory or full qualified)</param>
        public void CreateDataModel(String strTable, String strFile, String strFilesToLoad)
        {
            // Both a table name and a connection string are required, because the entity is read
            // from the live database.
            if (String.IsNullOrEmpty(strTable))
            {
                throw new ArgumentNullException(nameof(strTable));
            }
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            // The provider reads the table's definition from the database into an Entity. A null
            // result means that no table with this name was found.
            SqlDataProvider sqldataprovider = new SqlDataProvider(Command);
            Entity entity = sqldataprovider.CreateEntityFromTable(strTable);
            if (entity == null)
            {
                throw new Exception("No table found with name '" + strTable + "'.");
            }

            // resolve name for referenced entity in table
            ResolveRefEntityNames(entity, strFilesToLoad);

            // The entity, with its relation targets renamed by ResolveRefEntityNames, is passed to
            // EntityModelWriter together with the working directory and Output, and written to
            // strFile.
            EntityModelWriter entityModelWriter = new EntityModelWriter(Command.WorkingDirectory, Output);
            entityModelWriter.Write(entity, strFile);
        }

        /// <summary>
        /// Generates migration script
        /// </summary>
        /// <param name="strModelFile">Model file</param>
        /// <param name="strSQLFiles">SQL files</param>
        public void GenerateMigrationScript(String strModelFile, String strSQLFiles)
        {
            // Requires an existing model file and an existing working directory before any
            // dependency analysis starts.
            if (String.IsNullOrEmpty(strModelFile))
            {
                throw new ArgumentNullException(nameof(strModelFile));
            }

            if (!File.Exists(strModelFile))
            {
                throw new Exception("File '" + strModelFile + "' not found.");
            }

            if (!Directory.Exists(Command.WorkingDirectory))
            {
                throw new Exception("Working directory '" + Command.WorkingDirectory + "' not found.");
            }

            Output.Print("Using model file '" + strModelFile + "' for generating migration script.");
            Output.Print("Analyzing dependencies...");
            // The repository needs the installed packages to resolve the model file and the
            // entities it refers to, so an empty package list stops the run.
            DependencyManager dependencymanager = new DependencyManager(Command, Output);
            IList<PackageEntry> dependencies = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!dependencies.Any())
            {
                throw new Exception("No packages found.");
            }

            Output.Print("Reading model files...");
            IModelRepository modelrepository = new DataModelRepository(Command, dependencies);
            // One model file can resolve to several entities, and the null and empty cases are
            // both treated as an error.
            ICollection<Entity> entities = modelrepository.ResolveByFile(strModelFile);
            if (entities == null || !entities.Any())
            {
                throw new Exception("No entity found in file '" + strModelFile + "'.");
            }

            // take step entity instead of snapshot entity
            Entity entity = entities.FirstOrDefault(e => e.SnapshotEntity == null);
            // Only an entity whose SnapshotEntity is null counts as the main entity. The first
            // such entity in the collection is used.
            if (entity == null)
            {
                throw new Exception("No main entity found in file '" + strModelFile + "'.");
            }

            // An entity without an existing physical SQL entity, or with a table type other than
            // data or code, ends the method with a message instead of an exception, and no file is
            // written.
            if (entity.SQLEntity == null || !entity.SQLEntity.Exists)
            {
                Output.Print("No physical entity found in '" + strModelFile + "'.");
                return;
            }
            if (entity.Type != TableType.Data && entity.Type != TableType.Code)
            {
                Output.Print(string.Format("Only table types data and code are supported. Entity '{0}' has the table type '{1}'.", entity.Name, entity.Type));
                return;
            }

            // The target folder is derived from the model file's location. It is created when it
            // is missing, and this happens before the what-if check, so a what-if run can still
            // create the folder.
            String strFolder = GetMigrationNextFolder(strModelFile);
            if (strFolder == null)
            {
                throw new Exception("No migration folder found for model file '" + strModelFile + "'.");
            }
            if (!Directory.Exists(strFolder))
            {
                _ = Directory.CreateDirectory(strFolder);
            }

            // main migration script
            String strFilename = GetFilename(strFolder, entity.Name, strSQLFiles, false);
            // The migration block is read from the current target file before that file is
            // overwritten further down. An existing script's block between the MIGRATION markers
            // is therefore handed to the generator as MigrationScriptBlock. When no file exists
            // yet, the value is null.
            String strScript = (new ModelSqlScript(entity)
            {
                Repository = modelrepository,
                MigrationScriptBlock = GetMigrationScriptBlock(strFilename)
            }).GenerateMigrationScript();

            // history migration script
            String strHistoryScript = null;
            String strHistoryFilename = null;
            // A history script is produced only when the entity has a HistoryEntity. Its file name
            // is the second entry of strSQLFiles, or else the default name inside the same folder.
            if (entity.HistoryEntity != null)
            {
                strHistoryFilename = GetFilename(strFolder, entity.HistoryEntity.Name, strSQLFiles, true);
                strHistoryScript = (new ModelSqlScript(entity.HistoryEntity)
                {
                    Repository = modelrepository,
                    MigrationScriptBlock = GetMigrationScriptBlock(strHistoryFilename)
                }).GenerateMigrationScript();
            }

            // Both scripts are generated before this check, so in what-if mode generation errors
            // still surface, but nothing is written to disk.
            if (Command.WhatIf)
            {
                Output.Print("Migration script '" + strFilename + "' for entity '" + entity.Name + "' should be successful.");
                if (!String.IsNullOrEmpty(strHistoryScript))
                {
                    Output.Print("Migration script '" + strHistoryFilename + "' for entity '" + entity.HistoryEntity.Name + "' should be successful.");
                }
            }
            else
            {
                // Written with code page 1252, the same encoding GetMigrationScriptBlock uses to
                // read the file. A preserved block therefore round-trips with the same characters
                // on the next run.
                File.WriteAllText(strFilename, strScript, Encoding.GetEncoding(1252));
                Output.Print("Migration script '" + strFilename + "' for entity '" + entity.Name + "' successfully created.");

                // The history file is written only when a history script was produced and is not
                // empty.
                if (!String.IsNullOrEmpty(strHistoryScript))
                {
                    File.WriteAllText(strHistoryFilename, strHistoryScript, Encoding.GetEncoding(1252));
                    Output.Print("Migration script '" + strHistoryFilename + "' for entity '" + entity.HistoryEntity.Name + "' successfully created.");
                }
            }
        }

        /// <summary>
        /// Deploys model (tables and primary keys).
        /// </summary>
        /// <param name="strModelFile">Model file to deploy (optional). Otherwise all model files will be deployed.</param>
        public void DeployModel(String strModelFile)
        {
            // Requires a connection string because the tables are created directly in the target
            // database.
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            // The repository is built from the installed packages. It throws when none are found.
            IModelRepository modelrepository = InitializeModelRepository();

            ICollection<Entity> entities;
            // With a model file, only the entities resolved from that file are deployed. Without
            // one, every entity the repository knows is deployed.
            if (!String.IsNullOrEmpty(strModelFile))
            {
                if (!File.Exists(strModelFile))
                {
                    // The file check happens after the repository is built, so dependency analysis
                    // has already run when a missing file is reported.
                    throw new ArgumentNullException("File '" + strModelFile + "' not found.");
                }
                entities = modelrepository.ResolveByFile(strModelFile);
                if (entities == null || !entities.Any())
                {
                    throw new Exception("Model of the file '" + strModelFile + "' was not found.");
                }
            }
            else
            {
                entities = modelrepository.GetEntities();
            }

            // Filtering, script generation and the single transaction are handled in
            // DeployModelEntities.
            DeployModelEntities(entities, modelrepository);
        }

        /// <summary>
        /// Deploys physical model (tables and primary keys).
        /// </summary>
        /// <param name="strPhysModelNames">Semicolon separated Physical entity names (t_<lang/>entity). Also model file can be defined (with relative or full path in it).</param>
        public void DeployPhysModel(String strPhysModelNames)
        {
            // Requires both a connection string and at least one physical name, checked before the
            // repository is built.
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }
            if (String.IsNullOrEmpty(strPhysModelNames))
            {
                throw new Exception("No physical model names defined.");
            }

            IModelRepository modelrepository = InitializeModelRepository();

            // Each schema mapping from Command is applied to the repository, in list order, before
            // any name is resolved.
            if (Command.MapDBSchemas.Any())
            {
                foreach (Tuple<String, String> dbMapping in Command.MapDBSchemas)
                {
                    modelrepository.RemapDBSchemas(dbMapping.Item1, dbMapping.Item2);
                }
            }

            // The list is split on semicolons, each part is trimmed, and blanks are dropped. For
            // "t_a; ;t_b;" only "t_a" and "t_b" are looked up. Each name stays paired with its
            // lookup result so that failures can be reported by name.
            List<(String PhysName, Entity Entity)> resolvedEntities = [.. strPhysModelNames.Split(';').Select(strPhysModelName => strPhysModelName.Trim()).Where(strPhysModelName => !String.IsNullOrEmpty(strPhysModelName)).Select(strPhysModelName => (strPhysModelName, modelrepository.ResolveByPhysName(strPhysModelName)))];
            // All unresolved names are collected into one KeyNotFoundException, for example "t_x,
            // t_y.", before anything is deployed. A partly resolvable list therefore deploys
            // nothing.
            if (resolvedEntities.Any(re => re.Entity == null))
            {
                throw new KeyNotFoundException("Could not resolve the following physical model names: " + String.Join(", ", resolvedEntities.Where(re => re.Entity == null).Select(re => re.PhysName)) + ".");
            }

            // The entities keep the order in which their names were given.
            ICollection<Entity> entities = [.. resolvedEntities.Select(re => re.Entity)];
            DeployModelEntities(entities, modelrepository);
        }

        /// <summary>
        /// Deploys relations.
        /// </summary>
        /// <param name="strModelFile">Model file to deploy (optional). Otherwise all model files will be deployed.</param>
        public void DeployRelations(String strModelFile)
        {
            // Requires a connection string. The package and repository setup below repeats the
            // steps of InitializeModelRepository inline.
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            Output.Print("Analyzing dependencies...");
            DependencyManager dependencymanager = new DependencyManager(Command, Output);
            IList<PackageEntry> dependencies = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!dependencies.Any())
            {
                throw new Exception("No packages found.");
            }

            Output.Print("Reading model files...");
            IModelRepository modelrepository = new DataModelRepository(Command, dependencies);

            ICollection<Entity> entities;
            // With a model file, only that file's entities are used. Without one, every entity in
            // the repository is used.
            if (!String.IsNullOrEmpty(strModelFile))
            {
                if (!File.Exists(strModelFile))
                {
                    throw new ArgumentNullException("File '" + strModelFile + "' not found.");
                }
                entities = modelrepository.ResolveByFile(strModelFile);
                if (entities == null || !entities.Any())
                {
                    throw new Exception("Model of the file '" + strModelFile + "' was not found.");
                }
            }
            else
            {
                entities = modelrepository.GetEntities();
            }

            // One connection and one transaction cover all tables. A failure on any table, or
            // what-if mode, undoes every relation created in this call.
            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                ScriptExecutor scriptexecutor = new ScriptExecutor(Command, Output, connection, transaction);
                try
                {
                    bool bTableFailed = false;
                    foreach (Entity entity in entities)
                    {
                        // Skips entities that have no existing physical entity, that are neither
                        // data nor code tables, or that have no relation backed by an existing SQL
                        // relation. Only the remaining tables get a relation script.
                        if (entity.SQLEntity == null || !entity.SQLEntity.Exists || (entity.Type != TableType.Data && entity.Type != TableType.Code) || entity.Relations == null || !entity.Relations.Any() || !entity.Relations.Any(r => r.SQLRelation != null && r.SQLRelation.Exists))
                        {
                            continue;
                        }

                        // A failure for one table is printed and the loop goes on. Whether the
                        // whole run fails is decided below by scriptexecutor.HasExecutionError
                        // and the failures caught here.
                        try
                        {
                            Output.Print(Command.WhatIf ? "Check creating relations for table '" + entity.SQLEntity.PhysName + "'." : "Create relations for table '" + entity.SQLEntity.PhysName + "'.");
                            // A fresh script generator is built per entity, with the shared
                            // repository so that it can look up the entities that relations point
                            // to.
                            String strScript = (new ModelSqlScript(entity)
                            {
                                Repository = modelrepository
                            }).GenerateRelationScript(false);
                            scriptexecutor.ExecuteBatchScript(strScript);
                        }
                        catch (Exception ex)
                        {
                            Output.Print(Command.WhatIf
                                ? "Creating relations for table '" + entity.SQLEntity.PhysName + "' would fail. Reason: " + ex.Message
                                : "Creating relations for table '" + entity.SQLEntity.PhysName + "' failed. Reason: " + ex.Message);
                            bTableFailed = true;
                        }
                    }

                    // The transaction is committed only when the executor reported no error, no
                    // table failed, and what-if mode is off. Every other outcome rolls back.
                    if (scriptexecutor.HasExecutionError || bTableFailed || Command.WhatIf)
                    {
                        // SqlTransaction.Connection becomes null once the transaction has been
                        // committed or rolled back. The check keeps the catch block below from
                        // rolling back a transaction that has already finished when the exception
                        // at the end of the try reaches it.
                        if (transaction.Connection != null)
                        {
                            transaction.Rollback();
                        }
                    }
                    else
                    {
                        if (transaction.Connection != null)
                        {
                            transaction.Commit();
                        }
                    }

                    // Thrown after the rollback so that the caller sees the failure. The catch
                    // block then finds the transaction finished and rethrows the exception.
                    if (scriptexecutor.HasExecutionError || bTableFailed)
                    {
                        throw new Exception("Deploy relations failed.");
                    }
                }
                catch
                {
                    // Any other exception, for example from Commit, rolls back a transaction that
                    // is still open and is rethrown unchanged.
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Deploys indexes.
        /// </summary>
        /// <param name="strModelFile">Model file to deploy (optional). Otherwise all model files will be deployed.</param>
        public void DeployIndexes(String strModelFile)
        {
            // Requires a connection string. The setup and the file-or-all choice match
            // DeployRelations.
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            Output.Print("Analyzing dependencies...");
            DependencyManager dependencymanager = new DependencyManager(Command, Output);
            IList<PackageEntry> dependencies = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!dependencies.Any())
            {
                throw new Exception("No packages found.");
            }

            Output.Print("Reading model files...");
            IModelRepository modelrepository = new DataModelRepository(Command, dependencies);

            ICollection<Entity> entities;
            if (!String.IsNullOrEmpty(strModelFile))
            {
                if (!File.Exists(strModelFile))
                {
                    throw new ArgumentNullException("File '" + strModelFile + "' not found.");
                }
                entities = modelrepository.ResolveByFile(strModelFile);
                if (entities == null || !entities.Any())
                {
                    throw new Exception("Model of the file '" + strModelFile + "' was not found.");
                }
            }
            else
            {
                entities = modelrepository.GetEntities();
            }

            // One transaction covers the index scripts of all tables, so what-if mode or any
            // failure leaves no new index behind.
            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                ScriptExecutor scriptexecutor = new ScriptExecutor(Command, Output, connection, transaction);
                try
                {
                    bool bTableFailed = false;
                    foreach (Entity entity in entities)
                    {
                        // Unlike the relation pass, there is no check here that the entity defines
                        // indexes: every existing data or code table gets an index script run.
                        if (entity.SQLEntity == null || !entity.SQLEntity.Exists || (entity.Type != TableType.Data && entity.Type != TableType.Code))
                        {
                            continue;
                        }

                        try
                        {
                            Output.Print(Command.WhatIf ? "Check creating indexes for table '" + entity.SQLEntity.PhysName + "'." : "Create indexes for table '" + entity.SQLEntity.PhysName + "'.");
                            String strScript = (new ModelSqlScript(entity)
                            {
                                Repository = modelrepository
                            }).GenerateIndexScript(false);
                            // Errors reported by the executor without an exception are picked up
                            // after the loop through HasExecutionError.
                            scriptexecutor.ExecuteBatchScript(strScript);
                        }
                        catch (Exception ex)
                        {
                            Output.Print(Command.WhatIf
                            ? "Creating indexes for table '" + entity.SQLEntity.PhysName + "' would fail. Reason: " + ex.Message
                            : "Creating indexes for table '" + entity.SQLEntity.PhysName + "' failed. Reason: " + ex.Message);
                            bTableFailed = true;
                        }
                    }

                    // The same commit rule as for relations: commit only when there was no error
                    // and what-if mode is off. The Connection check skips a transaction that has
                    // already finished.
                    if (scriptexecutor.HasExecutionError || bTableFailed || Command.WhatIf)
                    {
                        if (transaction.Connection != null)
                        {
                            transaction.Rollback();
                        }
                    }
                    else
                    {
                        if (transaction.Connection != null)
                        {
                            transaction.Commit();
                        }
                    }

                    if (scriptexecutor.HasExecutionError || bTableFailed)
                    {
                        throw new Exception("Deploy indexes failed.");
                    }
                }
                catch
                {
                    // The catch also receives the "Deploy indexes failed." exception, which is
                    // thrown after the transaction has finished. The null check keeps it from
                    // rolling back a second time.
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Archives the model (table).
        /// </summary>
        /// <param name="strTable">Table name</param>
        public void ArchiveModel(String strTable)
        {
            // The table name, connection string and archive database name are all required. Blank
            // values are rejected before any database access.
            if (String.IsNullOrWhiteSpace(strTable))
            {
                throw new Exception("No table defined.");
            }
            if (String.IsNullOrWhiteSpace(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }
            if (String.IsNullOrWhiteSpace(Command.ArchiveDatabase))
            {
                throw new Exception("No archive database name defined.");
            }

            // The archive database must already exist. This is checked through DatabaseManager
            // before the connection for the table work is opened.
            DatabaseManager dm = new DatabaseManager(Command, Output);
            if (!dm.ExistsDBInternal(Command.ArchiveDatabase))
            {
                throw new Exception("Archive database '" + Command.ArchiveDatabase + "' does not exist.");
            }

            if (String.IsNullOrWhiteSpace(GalmeZo.Common.ConnectionStringProvider.GetDatabaseName(Command.ConnectionString)))
            {
                throw new Exception("No database name defined in connection string '" + Command.ObfuscatedConnectionString + "'.");
            }

            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();
                // ExistsTable, ArchiveTable and DropTable all run on this one connection and
                // transaction. The archive copy and the drop are therefore committed or rolled
                // back together.
                SqlTransaction transaction = connection.BeginTransaction();
                SqlDataProvider sqldataprovider = new SqlDataProvider(Command, null, connection, transaction);
                if (!sqldataprovider.ExistsTable(strTable))
                {
                    // The open transaction is rolled back before throwing, so a missing table
                    // leaves nothing pending.
                    transaction.Rollback();
                    throw new Exception("Table '" + strTable + "' does not exist in database (connection string: " + Command.ObfuscatedConnectionString + ").");
                }

                try
                {
                    // If archiving fails, the table is not dropped. The transaction is rolled back
                    // and the error is wrapped with the original as its inner exception.
                    sqldataprovider.ArchiveTable(strTable);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception("Archiving the table '" + strTable + "' failed. Reason: " + ex.Message, ex);
                }

                try
                {
                    // The drop runs only after a successful archive. A failure here also undoes
                    // the archive copy, because both share the transaction.
                    sqldataprovider.DropTable(strTable);
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw new Exception("Dropping the table '" + strTable + "' failed. Reason: " + ex.Message, ex);
                }

                // In what-if mode both steps run, so their errors surface, and then everything is
                // rolled back.
                if (Command.WhatIf)
                {
                    transaction.Rollback();
                    Output.Print("Archiving table '" + strTable + "' would be successful.");
                }
                else
                {
                    transaction.Commit();
                    Output.Print("Archived table '" + strTable + "' successfully.");
                }
            }
        }

        /// <summary>
        /// Drops the model (table).
        /// </summary>
        /// <param name="strTable">Table name</param>
        public void DropModel(String strTable)
        {
            // A table name and a connection string are required before the connection is opened.
            if (String.IsNullOrWhiteSpace(strTable))
            {
                throw new Exception("No table defined.");
            }
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // The existence check and the drop share one transaction.
                SqlDataProvider sqldataprovider = new SqlDataProvider(Command, null, connection, transaction);
                if (!sqldataprovider.ExistsTable(strTable))
                {
                    throw new Exception("Table '" + strTable + "' does not exist (connection string: " + Command.ObfuscatedConnectionString + ").");
                }

                try
                {
                    // A drop failure is rethrown with the table name and the original exception as
                    // inner exception.
                    sqldataprovider.DropTable(strTable);
                }
                catch (Exception ex)
                {
                    throw new Exception("Dropping table '" + strTable + "' failed. Reason: " + ex.Message, ex);
                }

                // In what-if mode the drop runs and is then rolled back, so only the outcome is
                // reported.
                if (Command.WhatIf)
                {
                    transaction.Rollback();
                    Output.Print("Dropping table '" + strTable + "' would be successful.");
                }
                else
                {
                    transaction.Commit();
                    Output.Print("Dropped table '" + strTable + "' successfully.");
                }
            }
        }

        /// <summary>
        /// Updates legacy infrastructure.
        /// </summary>
        /// <param name="strModelFile">Model file to deploy (optional). Otherwise all model files will be deployed.</param>
        public void UpdateLegacyInfrastructure(String strModelFile)
        {
            // Requires a connection string. The Action progress counter is increased once before
            // each of the three phases: dependencies, model files and the update itself.
            if (String.IsNullOrEmpty(Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            _ = Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Analyzing package dependencies...");
            DependencyManager dependencymanager = new DependencyManager(Command, Output);
            IList<PackageEntry> dependencies = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!dependencies.Any())
            {
                throw new Exception("No packages found.");
            }

            _ = Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Reading model files...");
            IModelRepository modelrepository = new DataModelRepository(Command, dependencies);

            ICollection<Entity> entities;
            // With a model file, only its entities are updated. Without one, all entities in the
            // repository are updated.
            if (!String.IsNullOrEmpty(strModelFile))
            {
                if (!File.Exists(strModelFile))
                {
                    throw new ArgumentNullException("File '" + strModelFile + "' not found.");
                }
                entities = modelrepository.ResolveByFile(strModelFile);
                if (entities == null || !entities.Any())
                {
                    throw new Exception("Model of the file '" + strModelFile + "' was not found.");
                }
            }
            else
            {
                entities = modelrepository.GetEntities();
            }

            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                // Only in verbose mode, server info messages are forwarded at trace level. Text
                // matched by SQL_MODULE_WARNING_IGNORE_REGEX is removed first, and a message that
                // is left blank is dropped. The handler is attached before Open so that it catches
                // every message on this connection.
                if (Command.Verbose)
                {
                    connection.InfoMessage += delegate (Object sender, SqlInfoMessageEventArgs args)
                    {
                        String ignoreMessage = GalmeZo.Database.Common.Constants.SQL_MODULE_WARNING_IGNORE_REGEX.Replace(args.Message, String.Empty);
                        if (!String.IsNullOrWhiteSpace(ignoreMessage))
                        {
                            this.Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], ignoreMessage);
                        }
                    };
                }

                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                // Unlike the other deploy methods, this executor is also given the repository.
                ScriptExecutor scriptexecutor = new ScriptExecutor(Command, Output, connection, transaction, modelrepository);
                try
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action].Increase(), Command.WhatIf ? "Check legacy infrastructure..." : "Updating legacy infrastructure...");
                    // The check runs inside the try block, so a missing legacy infrastructure
                    // rolls back the transaction and is reported through the catch block below.
                    if (!scriptexecutor.ExistsLegacyInfrastructure())
                    {
                        throw new Exception("No legacy infrastructure found to update.");
                    }

                    bool bTableFailed = false;
                    // Only existing data and code tables are processed. ToList takes the filtered
                    // set before the loop starts.
                    foreach (Entity entity in entities.Where(e => e.SQLEntity != null && e.SQLEntity.Exists && (e.Type == TableType.Data || e.Type == TableType.Code)).ToList())
                    {
                        try
                        {
                            // A new generator is built for each table, with the shared repository
                            // so that the table's references can be resolved.
                            ModelSqlScript sqlscript = new ModelSqlScript(entity)
                            {
                                Repository = modelrepository
                            };
                            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], Command.WhatIf ? "Check legacy infrastructure for table '" + entity.SQLEntity.PhysName + "'." : "Updating legacy infrastructure for table '" + entity.SQLEntity.PhysName + "'.");
                            String strScript = sqlscript.GenerateLegacyInfrastructureScript();
                            scriptexecutor.ExecuteBatchScript(strScript);
                        }
                        catch (Exception ex)
                        {
                            // Per-table failures are printed and noted, so the run fails after the
                            // loop.
                            Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step], Command.WhatIf
                                ? "Updating legacy infrastructure for table '" + entity.SQLEntity.PhysName + "' would fail. Reason: " + ex.Message
                                : "Updating legacy infrastructure for table '" + entity.SQLEntity.PhysName + "' failed. Reason: " + ex.Message);
                            bTableFailed = true;
                        }
                    }

                    // Any per-table failure throws, so the catch below rolls back. What-if mode
                    // rolls back, and only a run with no errors commits.
                    if (scriptexecutor.HasExecutionError || bTableFailed)
                    {
                        throw new Exception("Update legacy infrastructure failed.");
                    }
                    // Reached only without errors. What-if mode rolls back and a normal run
                    // commits.
                    if (Command.WhatIf)
                    {
                        transaction.Rollback();
                    }
                    else
                    {
                        transaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Rolls back when the transaction is still open. It then sets the Action
                    // progress to its total so that the progress display ends complete, prints the
                    // message as an error and rethrows the exception.
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }

                    Command.Progress[ProgressType.Action].SetToTotal();
                    Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Action], ex.Message);
                    throw;
                }
            }
        }

        #region Private methods

        /// <summary>
        /// Initializes the model repository.
        /// </summary>
        /// <returns>Model repository</returns>
        private IModelRepository InitializeModelRepository()
        {
            // Shared setup for DeployModel and DeployPhysModel. It throws when no installed
            // packages remain after the ignored packages are removed, because the repository is
            // built from them.
            Output.Print("Analyzing dependencies...");
            DependencyManager dependencymanager = new DependencyManager(Command, Output);
            IList<PackageEntry> packages = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
            if (!packages.Any())
            {
                throw new Exception("No packages found.");
            }

            Output.Print("Reading model files...");
            return new DataModelRepository(Command, packages);
        }

        /// <summary>
        /// Deploys physical model (tables and primary keys).
        /// </summary>
        /// <param name="entities">Entities</param>
        /// <param name="repository">Model repository</param>
        private void DeployModelEntities(ICollection<Entity> entities, IModelRepository repository)
        {
            // All tables, indexes and relations of one call share this connection and transaction,
            // so what-if mode or any failure undoes the whole deployment.
            using (SqlConnection connection = new SqlConnection(Command.ConnectionString))
            {
                connection.Open();
                SqlTransaction transaction = connection.BeginTransaction();
                ScriptExecutor scriptexecutor = new ScriptExecutor(Command, Output, connection, transaction);
                try
                {
                    bool bTableFailed = false;
                    // The filtered list is built once and reused for the relation pass. Both
                    // passes therefore cover the same existing data and code tables.
                    List<Entity> modelentities = [.. entities.Where(e => e.SQLEntity != null && e.SQLEntity.Exists && (e.Type == TableType.Data || e.Type == TableType.Code))];
                    foreach (Entity entity in modelentities)
                    {
                        try
                        {
                            ModelSqlScript sqlscript = new ModelSqlScript(entity)
                            {
                                Repository = repository
                            };
                            Output.Print(Command.WhatIf ? "Check creating table '" + entity.SQLEntity.PhysName + "'." : "Create table '" + entity.SQLEntity.PhysName + "'.");
                            // The table script runs first. The index script is added only when
                            // index creation is not switched off and at least one index has an
                            // existing SQL index.
                            String strScript = sqlscript.GenerateModelScript();
                            scriptexecutor.ExecuteBatchScript(strScript);
                            if (!Command.IgnoreIndexes)
                            {
                                // Create indexes
                                if (entity.Indexes.Any(i => i.SQLIndex != null && i.SQLIndex.Exists))
                                {
                                    Output.Print(Command.WhatIf ? "Check creating indexes for table '" + entity.SQLEntity.PhysName + "'." : "Create indexes for table '" + entity.SQLEntity.PhysName + "'.");
                                    String strIndexScript = sqlscript.GenerateIndexScript(false);
                                    scriptexecutor.ExecuteBatchScript(strIndexScript);
                                }
                            }
                            else
                            {
                                // Printed once for each table when index installation is switched
                                // off.
                                Output.Print("Installing indexes disabled.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Output.Print(Command.WhatIf
                                ? "Creating table '" + entity.SQLEntity.PhysName + "' would fail. Reason: " + ex.Message
                                : "Creating table '" + entity.SQLEntity.PhysName + "' failed. Reason: " + ex.Message);
                            bTableFailed = true;
                        }
                    }

                    // Relations are created in a second pass, after every table's script has run.
                    // A relation can then refer to a table that appears later in the list.
                    if (!Command.IgnoreRelations)
                    {
                        // Create relations
                        foreach (Entity entity in modelentities.Where(e => e.Relations.Any(r => r.SQLRelation != null && r.SQLRelation.Exists)))
                        {
                            try
                            {
                                ModelSqlScript sqlscript = new ModelSqlScript(entity)
                                {
                                    Repository = repository
                                };
                                Output.Print(Command.WhatIf ? "Check creating relations for table '" + entity.SQLEntity.PhysName + "'." : "Create relations for table '" + entity.SQLEntity.PhysName + "'.");
                                String strRelationScript = sqlscript.GenerateRelationScript(false);
                                scriptexecutor.ExecuteBatchScript(strRelationScript);
                            }
                            catch (Exception ex)
                            {
                                Output.Print(Command.WhatIf
                                    ? "Creating relations for entity '" + entity.SQLEntity.PhysName + "' would fail. Reason: " + ex.Message
                                    : "Creating relations for entity '" + entity.SQLEntity.PhysName + "' failed. Reason: " + ex.Message);
                                bTableFailed = true;
                            }
                        }
                    }
                    else
                    {
                        Output.Print("Installing relations disabled.");
                    }

                    // The commit rule is the same as in the other deploy methods: only an
                    // error-free run outside what-if mode commits, and the Connection check skips
                    // a transaction that has already finished.
                    if (scriptexecutor.HasExecutionError || bTableFailed || Command.WhatIf)
                    {
                        if (transaction.Connection != null)
                        {
                            transaction.Rollback();
                        }
                    }
                    else
                    {
                        if (transaction.Connection != null)
                        {
                            transaction.Commit();
                        }
                    }

                    // Thrown after the transaction has finished, so the caller sees the failure.
                    // The catch block's null check avoids a second rollback.
                    if (scriptexecutor.HasExecutionError || bTableFailed)
                    {
                        throw new Exception("Deploy models failed.");
                    }
                }
                catch
                {
                    if (transaction.Connection != null)
                    {
                        transaction.Rollback();
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Replaces the RefEntity of each relation backed by an existing SQL relation. The value is
        /// looked up as a physical name and replaced with the name of the matching model entity. A
        /// name that does not resolve is left unchanged, and nothing happens without a working
        /// directory.
        /// </summary>
        private void ResolveRefEntityNames(Entity entity, String strFilesToLoad)
        {
            // no entity no work to do
            if (entity == null)
            {
                return;
            }

            // no working directory no work to do
            if (!String.IsNullOrEmpty(Command.WorkingDirectory))
            {
                // only when relations exist
                if (entity.Relations != null && entity.Relations.Any(r => r.SQLRelation != null && r.SQLRelation.Exists))
                {
                    IModelRepository repository = null;
                    if (!String.IsNullOrEmpty(strFilesToLoad))
                    {
                        // The list is split only on semicolons, with no trimming and no removal of
                        // empty parts, so each part is passed on to the repository as given.
                        String[] arrFilesToLoad = strFilesToLoad.Split(new[] { ';' });
                        // use files to search referenced tables
                        repository = new DataModelRepository(Command, arrFilesToLoad);
                    }

                    // no files defined then search for dependencies
                    if (repository == null)
                    {
                        // When no files are given, the installed dependencies are used instead.
                        // Unlike the deploy methods, an empty package list is not rejected here.
                        DependencyManager dependencymanager = new DependencyManager(Command, Output);
                        IList<PackageEntry> dependencies = dependencymanager.GetInstalledDependenciesWithoutIgnoredPackages();
                        repository = new DataModelRepository(Command, dependencies);
                    }

                    // go through all existing relations with existence in database
                    foreach (Relation relation in entity.Relations.Where(r => r.SQLRelation != null && r.SQLRelation.Exists))
                    {
                        // we have an referenced entity
                        if (!String.IsNullOrEmpty(relation.RefEntity))
                        {
                            // Each referenced physical name is looked up separately. For example,
                            // a relation to a physical table name is renamed to the name of the
                            // model entity that maps to that table.
                            Entity refEntity = repository.ResolveByPhysName(relation.RefEntity);
                            if (refEntity != null)
                            {
                                relation.RefEntity = refEntity.Name;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the file name for migration scripts
        /// </summary>
        /// <param name="strMigrationNextFolder">Migration next folder</param>
        /// <param name="strEntityName">Entity name</param>
        /// <param name="strSQLFiles">SQL files</param>
        /// <param name="bHistoryFile">true to get history file, otherwise false</param>
        /// <returns>File name for migration scripts</returns>
        private static String GetFilename(String strMigrationNextFolder, String strEntityName, String strSQLFiles, Boolean bHistoryFile)
        {
            // Explicit names win. For "a.sql;b.sql" the main script goes to a.sql and the history
            // script to b.sql. With only "a.sql", the history script falls back to the folder
            // default. Commas and semicolons both separate entries, and empty entries are dropped.
            // The names are returned as given, not combined with the folder.
            if (!String.IsNullOrEmpty(strSQLFiles))
            {
                String[] arrFiles = strSQLFiles.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                if (!bHistoryFile && arrFiles.Length >= 1)
                {
                    return arrFiles[0];
                }

                if (bHistoryFile && arrFiles.Length > 1)
                {
                    return arrFiles[1];
                }
            }

            // The default is "<folder>\<entity>.sql". If the folder does not exist yet, this name
            // is returned without searching.
            String strFile = Path.Combine(strMigrationNextFolder, strEntityName + ".sql");

            // no need for further backup search
            if (!Directory.Exists(strMigrationNextFolder))
            {
                return strFile;
            }

            // When the default file is missing, an existing file with an optional numeric prefix
            // and underscore is reused instead. The first one that GetFiles returns is taken.
            if (!File.Exists(strFile))
            {
                String fileBak = Directory.GetFiles(strMigrationNextFolder).FirstOrDefault(file =>
                {
                    String strFileName = Path.GetFileName(file);
                    // Case-insensitive: for entity Order, "Order.sql", "12_order.sql" and
                    // "003_Order.sql" match, but "Order.sql.bak" and "v1_Order.sql" do not.
                    return !String.IsNullOrEmpty(strFileName) && Regex.IsMatch(strFileName, @"^(\d+[_])?" + strEntityName + @"\.sql$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                });

                if (!String.IsNullOrEmpty(fileBak))
                {
                    strFile = fileBak;
                }
            }

            return strFile;
        }

        /// <summary>
        /// Gets the migration next folder
        /// </summary>
        /// <param name="strModelFile">Model file</param>
        /// <returns>Migration next folder</returns>
        private String GetMigrationNextFolder(String strModelFile)
        {
            // Returns null for a missing file. GenerateMigrationScript then throws "No migration
            // folder found".
            if (String.IsNullOrEmpty(strModelFile) || !File.Exists(strModelFile))
            {
                return null;
            }

            // The path is made absolute first, so that a relative model path still has parent
            // folders to walk up.
            String strFileDirectory = Path.GetDirectoryName(Path.GetFullPath(strModelFile));
            if (String.IsNullOrEmpty(strFileDirectory))
            {
                return null;
            }

            // Goes two levels up from the model file's folder. For a model at
            // C:\Pkg\Model\Entities\Order.xml this gives C:\Pkg, and the migration folder becomes
            // C:\Pkg\Migration\[Next]. A folder with no grandparent gives null, and null is
            // returned.
            String strGrandParentDirectory = Directory.GetParent(strFileDirectory)?.Parent?.FullName;
            if (!String.IsNullOrEmpty(strGrandParentDirectory))
            {
                // "[Next]" is a literal folder name, brackets included, under the Migration folder
                // beside the model's package folder.
                return Path.Combine(strGrandParentDirectory, "Migration", "[Next]");
            }

            return null;
        }

        /// <summary>
        /// Gets the migration script block
        /// </summary>
        /// <param name="strFilename">Filename</param>
        /// <returns>Migration script block</returns>
        private String GetMigrationScriptBlock(String strFilename)
        {
            // No target file means no block to preserve, so the generator receives null.
            if (String.IsNullOrEmpty(strFilename) || !File.Exists(strFilename))
            {
                return null;
            }

            // Read with code page 1252, the same encoding used to write the scripts. Only the
            // first MIGRATION block is returned, and a file without one yields an empty value
            // rather than null.
            String strFileContent = File.ReadAllText(strFilename, Encoding.GetEncoding(1252));
            return s_MigrationblockRegex.Match(strFileContent).Value;
        }

        #endregion
    }
}
