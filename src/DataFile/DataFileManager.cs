/*
 * Generates data files from templates, refreshes them from SQL Server, deploys them into a
 * database inside a transaction, writes full or difference SQL scripts, and compares data files
 * with each other or with the database. Each public operation checks its arguments and the Command
 * settings, builds a fresh Model.Container, fills it from a file or from package directories, and
 * hands it to SQL providers, script executors or the IOutput. Package contents are found through
 * DependencyManager and each PackageEntry's database directories, under a "Data/<type>" folder.
 * Operations that check Command.WhatIf print what they would do, or roll back, instead of writing
 * files or committing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.MetaData;
using GalmeZo.DataFile.Model;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Database;
using GalmeZo.DataModel;
using GalmeZo.SQLObjects;
using GalmeZo.Output.JSON;

namespace GalmeZo.DataFile
{
    /// <summary>
    /// Holds only the Command and IOutput given at construction. Every operation creates its own
    /// containers, providers and connections, so separate calls share no state.
    /// </summary>
    public class DataFileManager
    {
        /// <summary>
        /// DeployData refuses these data types. The set compares case-insensitively, so "shared" or
        /// "MODEL" are refused too.
        /// </summary>
        private static readonly ISet<string> RESERVED_DATA_TYPE_NAMES = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Model", "Templates", "Shared" };

        private IOutput Output { get; }
        private Command Command { get; }
        #region constructor
        /// <summary>
        /// Both dependencies are required, so a missing Command or IOutput fails here rather than
        /// on first use.
        /// </summary>
        public DataFileManager(Command command, IOutput output)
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
            this.Output = output;
        }
        #endregion

        #region GenerateDataFile
        /// <summary>
        /// Generates a new data file based on the specified template.
        /// </summary>
        /// <param name="strTemplate">Specifies the file name of the template file used for data file generation.</param>
        /// <param name="strParameter">Parameter string splitted by semicoli.</param>
        /// <param name="strType">Type of the new data file (Base, Standard, etc.).</param>
        /// <param name="strFilename">Name of the generated data file.</param>
        public void GenerateDataFile(string strTemplate, string strParameter, string? strType, string? strFilename)
        {
            // check parameters
            if (String.IsNullOrEmpty(strTemplate))
            {
                // Only the template name is mandatory; parameters, type and target file name may
                // be empty.
                throw new ArgumentNullException(nameof(strTemplate));
            }

            // check if working directory exists
            if (!Directory.Exists(this.Command.WorkingDirectory))
            {
                // The working directory and connection string are checked before TemplateManager
                // is involved, so a misconfigured command fails early.
                throw new Exception("Working directory '" + this.Command.WorkingDirectory + "' not found.");
            }

            // check connection to database
            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string defined.");
            }

            // load template specified by file name
            var templateManager = new TemplateManager(this.Command, Output);
            // TemplateManager looks the template up by its file name. A null result means there is
            // no match and generation stops.
            Model.Template template = templateManager.GetTemplateByFileName(strTemplate);
            if (template == null)
            {
                throw new Exception("Template with file name '" + strTemplate + "' not found.");
            }

            // check type
            if (!String.IsNullOrEmpty(strType) && strType.Equals("model", StringComparison.InvariantCultureIgnoreCase))
                throw new ArgumentException("Unsupported type '" + strType + "'.");
            // "model" and "templates" are refused in any letter case. An empty or null type then
            // defaults to "Base".
            if (!String.IsNullOrEmpty(strType) && strType.Equals("templates", StringComparison.InvariantCultureIgnoreCase))
                throw new ArgumentException("Unsupported type '" + strType + "'.");
            string type = String.IsNullOrEmpty(strType) ? "Base" : strType;

            // The template's own folder selects the working directory. In development mode, a
            // template inside a configured development directory therefore produces its data there
            // (see GetWorkingDirectory).
            string workingDir = GetWorkingDirectory(Path.GetDirectoryName(strTemplate));

            // create container
            var container = new Model.Container(false);

            // create data file from template
            Model.Data data = (Model.Data)container.CreateDataFromTemplate(template, strParameter, type, workingDir);

            // read database
            var dataProvider = new SqlDataProvider(this.Command, this.Output);
            // Records are loaded only after CreateDataFromTemplate has added the new data to the
            // container, so the database read applies to the template-built data. The file name
            // override and the save follow afterwards.
            container.LoadRecordsFromDatabase(this.Command, dataProvider);

            // correct filename, if specified
            if (!String.IsNullOrEmpty(strFilename))
                data.FileName = strFilename;

            // save new file, if not swhat if
            if (!this.Command.WhatIf)
                container.SaveDataToFile();

            // print file name to console
            this.Output.Print(data.FileName);
        }
        #endregion

        /// <summary>
        /// Rebuilds an existing data file from current database contents. The file is loaded, its
        /// data is copied into a fresh container with CreateDataFromContainerData, records are
        /// reloaded from the database, and the result is saved under the original file name. Under
        /// WhatIf only a message is printed.
        /// </summary>
        public void UpdateDataFileFromDatabase(string strDataFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
                throw new ArgumentNullException(nameof(strDataFile));
            // The file must exist before any container is created; a missing path raises
            // FileNotFoundException carrying that path.
            if (!File.Exists(strDataFile))
                throw new FileNotFoundException("Data file not found", strDataFile);

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
                throw new Exception("No connection string specified.");

            // load data file
            var container = new Model.Container(false);
            // This container only serves as the source. All further loading and saving happens on
            // newContainer.
            Model.Data? data = (Model.Data?)container.LoadDataFromFile(strDataFile);

            // create new data from data
            var newContainer = new Model.Container(false);
            var newData = (Model.Data)newContainer.CreateDataFromContainerData(data);
            // Copying the file name makes the later SaveDataToFile target the file that was just
            // read.
            newData.FileName = data.FileName;

            // read database
            var dataProvider = new SqlDataProvider(this.Command, this.Output);
            newContainer.LoadRecordsFromDatabase(this.Command, dataProvider);

            // save data
            if (this.Command.WhatIf)
            {
                // Under WhatIf the database has already been read at this point, so only the save
                // is skipped.
                this.Output.Print("Data file '" + strDataFile + "' would be updated with connection '" + this.Command.ObfuscatedConnectionString + "'.");
                return;
            }
            this.Output.Print("Updating data file '" + strDataFile + "' with connection '" + this.Command.ObfuscatedConnectionString + "'.");
            newContainer.SaveDataToFile();
        }

        /// <summary>
        /// Works like UpdateDataFileFromDatabase but regenerates the data from the template
        /// recorded in the file. It reuses the parameters and type stored in the file, then reads
        /// the database and saves over the source file.
        /// </summary>
        public void UpdateDataFileFromDatabaseWithTemplate(string strDataFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
                throw new ArgumentNullException(nameof(strDataFile));
            if (!File.Exists(strDataFile))
                throw new FileNotFoundException("Data file not found", strDataFile);

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
                throw new Exception("No connection string specified.");

            // load data file
            var container = new Model.Container(false);
            Model.Data? data = (Model.Data?)container.LoadDataFromFile(strDataFile);
            // A data file that names no template cannot be regenerated, so this fails before any
            // template lookup.
            if (String.IsNullOrEmpty(data.Template))
                throw new Exception("Data file '" + strDataFile + "' doesn't specify a template.");

            // load template
            var templateManager = new TemplateManager(Command, Output);
            // The template name stored in the data file goes to TemplateManager unchanged.
            Model.Template template = templateManager.GetTemplateByFileName(data.Template);
            if (template == null)
            {
                throw new Exception("Specified template '" + data.Template + "' in data file '" + strDataFile + "' was not found.");
            }

            // create new data from data
            var newContainer = new Model.Container(false);
            // Unlike GenerateDataFile, this passes Command.WorkingDirectory as configured, without
            // the development-directory lookup of GetWorkingDirectory.
            var newData = (Model.Data)newContainer.CreateDataFromTemplate(template, data.Parameters, data.Type, this.Command.WorkingDirectory);
            // The regenerated data keeps the original file name, so the save replaces the source
            // file.
            newData.FileName = data.FileName;

            // read database
            var dataProvider = new SqlDataProvider(this.Command, this.Output);
            newContainer.LoadRecordsFromDatabase(this.Command, dataProvider);

            // save data
            if (this.Command.WhatIf)
            {
                // As in the other update, WhatIf skips only the save; the database read above
                // still runs.
                this.Output.Print("Data file '" + strDataFile + "' would be updated with template '" + template.FileName + "' and with connection '" + this.Command.ObfuscatedConnectionString + "'.");
                return;
            }
            this.Output.Print("Updating data file '" + strDataFile + "' with template '" + template.FileName + "' and with connection '" + this.Command.ObfuscatedConnectionString + "'.");
            newContainer.SaveDataToFile();
        }

        #region DeployData
        /// <summary>
        /// Deploys the data files of one type into the database, taken either from all installed
        /// packages or from one package plus the shared data it references. The steps run in a
        /// fixed order: begin scripts outside the transaction; then, inside one transaction, the
        /// transaction-begin scripts, the data and the transaction-end scripts; then commit; and
        /// finally the end scripts outside the transaction.
        /// </summary>
        public void DeployData(string? strDataType, string? strPackageId)
        {
            // check connection to database
            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // check type
            if (RESERVED_DATA_TYPE_NAMES.Contains(strDataType))
                throw new ArgumentException("Unsupported type '" + strDataType + "'.");
            // An empty or null type defaults to "Base". The reserved names were already refused
            // just above.
            string type = String.IsNullOrEmpty(strDataType) ? "Base" : strDataType;

            // The package part of the message appears only when a package id was given.
            this.Output.Print("Loading data of type '" + type + "'" + (String.IsNullOrEmpty(strPackageId) ? String.Empty : " from package '" + strPackageId + "'") + ".");

            // get dependencies
            IList<PackageEntry> dependencies = this.GetDataDependencies();

            // load data
            var container = this.LoadContainer(type, dependencies, strPackageId);
            // When no data files of the type are found, nothing runs at all, not even the begin
            // scripts.
            if (!container.DataCollection.Any())
            {
                this.Output.Print("No data files found.");
                return; // nothing to do
            }

            this.Output.Print("Deploying data with connection '" + this.Command.ObfuscatedConnectionString + "'...");
            try
            {
                // This executor gets no connection or transaction. It runs the begin and end
                // scripts outside the deploy transaction, and only when WhatIf is off.
                var scriptExecutor = new ScriptExecutor(this.Command, this.Output);

                if (!this.Command.WhatIf)
                {
                    // execute scripts before data insert
                    this.Output.Print("Executing sql begin files of all installed components...");
                    scriptExecutor.ExecuteSQLBeginScripts(dependencies);
                }

                using (var connection = new SqlConnection(this.Command.ConnectionString))
                {
                    // open connection
                    connection.Open();

                    // create transaction
                    var transaction = connection.BeginTransaction();

                    // Everything run through this executor shares one connection and one
                    // transaction, so it commits or rolls back as a unit.
                    var mainScriptExecutor = new ScriptExecutor(this.Command, this.Output, connection, transaction);

                    // execute shared scripts before data insert
                    this.Output.Print("Executing sql transaction begin files of all installed components...");
                    // The transaction-begin and transaction-end scripts run even under WhatIf,
                    // because the rollback below undoes them together with the data.
                    mainScriptExecutor.ExecuteSQLTransactionBeginScripts(dependencies);

                    // execute data script in database
                    this.Output.Print("Deploy data of type '" + type + "'...");
                    // Type "Standard", in any letter case, goes through ExecuteStandardData; every
                    // other type goes through ExecuteData.
                    if (type.Equals("Standard", StringComparison.OrdinalIgnoreCase))
                    {
                        mainScriptExecutor.ExecuteStandardData(container);
                    }
                    else
                    {
                        mainScriptExecutor.ExecuteData(container);
                    }

                    // execute scripts after data update
                    this.Output.Print("Executing sql transaction end files of all installed components...");
                    mainScriptExecutor.ExecuteSQLTransactionEndScripts(dependencies);

                    // commit transaction
                    if (!this.Command.WhatIf)
                    {
                        // The commit happens only after the transaction-end scripts have
                        // succeeded. An exception anywhere earlier skips it and goes to the catch.
                        transaction.Commit();
                        this.Output.Print("Deployed data successfully.");
                    }
                    else
                    {
                        // Under WhatIf the whole run is rolled back, which makes it a trial
                        // deployment against the real database.
                        transaction.Rollback();
                        this.Output.Print("Deploying data should be successfully.");
                    }
                }

                if (!this.Command.WhatIf)
                {
                    // execute scripts after data update
                    this.Output.Print("Executing sql end files of all installed components...");
                    // End scripts run only after the transaction has been committed and its
                    // connection disposed, and only when WhatIf is off.
                    scriptExecutor.ExecuteSQLEndScripts(dependencies);
                }
            }
            catch
            {
                // Whatever error summary the container has recorded is printed when non-empty. The
                // original exception is then rethrown unchanged.
                string errorSummary = container.GetErrorSummary();
                if (!String.IsNullOrEmpty(errorSummary))
                {
                    this.Output.Print(errorSummary);
                }
                throw;
            }
        }
        #endregion
        #region LoadContainer
        /// <summary>
        /// Loads the container with data either from all packages or from the specified package.
        /// </summary>
        /// <param name="strDataFileType">Data file type in packages.</param>
        /// <param name="dependencies">List of packages.</param>
        /// <param name="strPackageId">Optional specified package id.</param>
        /// <returns>Data container.</returns>
        public Model.Container LoadContainer(string strDataFileType, ICollection<PackageEntry> dependencies, string? strPackageId)
        {
            // With a package id, only that package's files are loaded, plus the shared data its
            // DataSetConfiguration.json names. Without an id, every package's files of the type
            // are loaded and no shared data is added. An empty dependency collection yields an
            // empty container.
            if (String.IsNullOrEmpty(strDataFileType))
            {
                throw new ArgumentNullException(nameof(strDataFileType));
            }
            if (dependencies == null)
            {
                throw new ArgumentNullException(nameof(dependencies));
            }

            // create a container
            var container = new Model.Container(false);

            // load either selected package or all packages
            if (!String.IsNullOrEmpty(strPackageId))
            {
                // select package
                PackageEntry package = dependencies.FirstOrDefault(p => p.Id.Equals(strPackageId, StringComparison.InvariantCultureIgnoreCase));
                // Package ids match case-insensitively; an id that is not among the dependencies
                // is an argument error.
                if (package == null)
                {
                    throw new ArgumentException("Unknown package id '" + strPackageId + "'.");
                }

                // load data files for package
                this.LoadDataFiles(package, strDataFileType, container);

                // load shared data files referenced by the package
                this.LoadDataSets(package, dependencies, strDataFileType, container);
            }
            else
            {
                // load all packages
                foreach (PackageEntry package in dependencies)
                {
                    // load package
                    this.Output.Print(String.Format("Checking package '{0}' ({1}) for data files.", package.Id, package.Version));

                    // load data files for package
                    this.LoadDataFiles(package, strDataFileType, container);
                }
            }

            // return the container
            return container;
        }
        #endregion

        #region LoadContainerWithDataFileFilter
        /// <summary>
        /// Loads every requested type from every package. Types form the outer loop, so all
        /// packages' files of the first type are loaded before the next type. The filter is passed
        /// to each directory load, and no set list is used.
        /// </summary>
        public Model.Container LoadContainerWithDataFileFilter(string[] dataFileTypes, ICollection<PackageEntry> dependencies, string strDataFileFilter)
        {
            // An empty type array is refused just like a null one.
            if (dataFileTypes == null || dataFileTypes.Length == 0)
            {
                throw new ArgumentNullException(nameof(dataFileTypes));
            }
            if (dependencies == null)
            {
                throw new ArgumentNullException(nameof(dependencies));
            }

            // create a container
            var container = new Model.Container(false);

            // load all data file types of all packages
            foreach (string dataFileType in dataFileTypes)
                foreach (PackageEntry package in dependencies)
                    this.LoadDataFiles(package, dataFileType, container, strDataFileFilter, null);

            // return the container
            return container;
        }
        #endregion
        /// <summary>
        /// Applies a single data file to the database in one transaction. When Command.DataType is
        /// "Standard" (any case), the file is compared with the database and the standard changes
        /// are applied; otherwise UpdateDatabase handles it.
        /// </summary>
        public void DeployDataFile(string strDataFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }
            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // load data file
            var container = new Model.Container(false);
            // The file is loaded before the WhatIf check, so even a trial run fails on a file that
            // cannot be read.
            container.LoadDataFromFile(strDataFile);

            // update the database
            var standard = !String.IsNullOrWhiteSpace(Command.DataType) && Command.DataType.Equals("Standard", StringComparison.OrdinalIgnoreCase);
            // WhatIf prints the intended update, including the data type when one is set, and
            // returns before any connection is opened.
            if (this.Command.WhatIf)
            {
                this.Output.Print("Database would be updated with data file '" + strDataFile + "' and with connection '" + this.Command.ObfuscatedConnectionString + "'" + (!String.IsNullOrWhiteSpace(Command.DataType) ? " (DataType: " + Command.DataType + ")" : string.Empty) + ".");
                return;
            }
            this.Output.Print("Updating database with data file '" + strDataFile + "' with connection '" + this.Command.ObfuscatedConnectionString + "'" + (!String.IsNullOrWhiteSpace(Command.DataType) ? " (DataType: " + Command.DataType + ")" : string.Empty) + ".");
            // These are declared outside try so that the catch can roll back and the finally can
            // close whatever was actually created.
            SqlTransaction transaction = null;
            SqlConnection connection = null;
            try
            {
                // open connection
                connection = new SqlConnection(this.Command.ConnectionString);
                connection.Open();

                // create transaction
                transaction = connection.BeginTransaction();

                // The provider works on this connection and transaction, so every change made
                // through it commits or rolls back together.
                var dataProvider = new SqlDataProvider(this.Command, this.Output, connection, transaction);

                if (standard)
                {
                    // For standard data the comparison runs first and its outcome is then applied,
                    // both inside the same transaction.
                    container.CompareStandardData(this.Command, dataProvider);
                    container.ApplyStandardChangesToDatabase(dataProvider);
                }
                else
                    container.UpdateDatabase(this.Command, dataProvider);

                // commit transaction
                transaction.Commit();
            }
            catch
            {
                // roll back transaction
                if (transaction != null)
                {
                    // Rollback is attempted only if BeginTransaction was reached. When opening the
                    // connection fails, transaction is still null.
                    transaction.Rollback();
                }
                // The container's recorded errors are printed before the exception is rethrown,
                // just as in DeployData.
                string error_summary = container.GetErrorSummary();
                if (!String.IsNullOrEmpty(error_summary))
                {
                    this.Output.Print(error_summary);
                }
                throw;
            }
            finally
            {
                if (connection != null)
                {
                    // Runs on both success and failure. Connection stays null if the constructor
                    // threw.
                    connection.Close();
                }
            }
        }

        #region GenerateSQLScript
        /// <summary>
        /// Generates a sql file for complete data inserts based on the specified data file.
        /// </summary>
        /// <param name="strDataFile">Specifies the file name of the data file used for data file generation.</param>
        /// <param name="strSQLFile">Output file of generated sql.</param>
        public void GenerateSQLScript(string strDataFile, string strSQLFile)
        {
            // No connection string is required here. GetDataModelLoader falls back to package
            // metadata when none is set.
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // update sql file path to [Next]
            if (String.IsNullOrEmpty(strSQLFile))
            {
                // With no output path given, one is derived. The working directory is chosen from
                // the data file's folder, Migration/[Next] is appended in development mode, and
                // the data file's name gets ".sql". For example, Orders.xml becomes
                // <dir>/Migration/[Next]/Orders.sql in development mode and <dir>/Orders.sql
                // otherwise.
                string workingDir = GetWorkingDirectory(Path.GetDirectoryName(strDataFile));
                if (Command.IsDevelopement)
                {
                    workingDir = Path.Combine(workingDir, "Migration", "[Next]");
                }
                strSQLFile = Path.Combine(workingDir, Path.GetFileNameWithoutExtension(strDataFile) + ".sql");
            }

            // save data
            if (this.Command.WhatIf)
            {
                // WhatIf prints the path it would write and stops without generating the script.
                this.Output.Print(strSQLFile);
                return;
            }
            this.Output.Print(strSQLFile);
            // The script header names the data file the script was created from.
            container.WriteFullScript(this.GetDataModelLoader(), strSQLFile, "Script created based on '" + strDataFile + "'.");
        }
        #endregion

        #region GenerateDiffSQLScript
        /// <summary>
        /// Generates a difference sql file based on a data file and the current database.
        /// </summary>
        /// <param name="strDataFile">Specifies the file name of the data file used for data file generation.</param>
        /// <param name="strSQLFile">Output file of generated sql.</param>
        public void GenerateDiffSQLScript(string strDataFile, string strSQLFile)
        {
            // A difference script needs the live database, so unlike GenerateSQLScript this
            // requires a connection string.
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // update sql file path to [Next]
            if (String.IsNullOrEmpty(strSQLFile))
            {
                // The default path follows the same rule as GenerateSQLScript, so both scripts for
                // one data file get the same name.
                string workingDir = GetWorkingDirectory(Path.GetDirectoryName(strDataFile));
                if (Command.IsDevelopement)
                {
                    workingDir = Path.Combine(workingDir, "Migration", "[Next]");
                }
                strSQLFile = Path.Combine(workingDir, Path.GetFileNameWithoutExtension(strDataFile) + ".sql");
            }

            // save data
            if (this.Command.WhatIf)
            {
                this.Output.Print(strSQLFile);
                return;
            }
            this.Output.Print(strSQLFile);
            // The differences are computed against the database reached through a provider built
            // from the command's connection settings.
            var dataProvider = new SqlDataProvider(this.Command, this.Output);
            container.WriteDiffScript(this.Command, dataProvider, strSQLFile, "Difference script created based on '" + strDataFile + "' and database '" + this.Command.ObfuscatedConnectionString + "'.");
        }
        #endregion

        #region GenerateDataFileDiffSQLScript
        /// <summary>
        /// Writes a script from the differences between two data files. No connection string is
        /// required; when one is set, GetDataModelLoader reads metadata from the database instead
        /// of from the packages.
        /// </summary>
        public void GenerateDataFileDiffSQLScript(string strDataFile, string strDataFileToCompareTo, string strSQLFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            // The second file is validated in the same way as the first.
            if (String.IsNullOrEmpty(strDataFileToCompareTo))
            {
                throw new ArgumentNullException(nameof(strDataFileToCompareTo));
            }

            if (!File.Exists(strDataFileToCompareTo))
            {
                throw new FileNotFoundException("Data file not found", strDataFileToCompareTo);
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // update sql file path to [Next]
            if (String.IsNullOrEmpty(strSQLFile))
            {
                string workingDir = GetWorkingDirectory(Path.GetDirectoryName(strDataFile));
                if (Command.IsDevelopement)
                {
                    workingDir = Path.Combine(workingDir, "Migration", "[Next]");
                }
                // The default script name comes from the first data file, not from the one it is
                // compared to.
                strSQLFile = Path.Combine(workingDir, Path.GetFileNameWithoutExtension(strDataFile) + ".sql");
            }

            // save data
            if (this.Command.WhatIf)
            {
                this.Output.Print(strSQLFile);
                return;
            }

            this.Output.Print(strSQLFile);
            container.WriteDataFileDiffScript(this.GetDataModelLoader(), strSQLFile, strDataFileToCompareTo, "Difference script created base on '" + strDataFile + "'");
        }
        #endregion

        #region CompareData
        /// <summary>
        /// Compares one data file with the database, using a transaction that is always rolled
        /// back, and prints the container with its comparison results.
        /// </summary>
        public void CompareData(string strDataFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // compare to database
            this.LoadContainer(container, null);
            // A null file name was passed to LoadContainer, so no DataCollectionFileFilter is set
            // before printing.
            this.Output.Print(container);
        }
        #endregion

        #region CompareDataFile
        /// <summary>
        /// Compares one data file with another. The database is consulted only when a connection
        /// string is set, and then only for metadata.
        /// </summary>
        public void CompareDataFile(string strDataFile, string strDataFileToCompareTo)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }

            if (String.IsNullOrEmpty(strDataFileToCompareTo))
            {
                throw new ArgumentNullException(nameof(strDataFileToCompareTo));
            }

            if (!File.Exists(strDataFileToCompareTo))
            {
                throw new FileNotFoundException("Data file not found", strDataFileToCompareTo);
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // compare to data file
            container.CompareToDataFile(this.GetDataModelLoader(), strDataFileToCompareTo);
            // The printout shows the container of the first file after CompareToDataFile has run
            // on it.
            this.Output.Print(container);
        }
        #endregion

        #region CompareMergedData
        /// <summary>
        /// Option to test the resulting data, after merging it into the framework
        /// This loads all the containers referenced from DataFileFilter together and checks them with the database
        /// </summary>
        /// <param name="strDataFile"></param>
        /// <param name="strFilesToLoad"></param>
        public void CompareMergedData(string strDataFile, string strFilesToLoad)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }
            // The installed data files are loaded by full path, so the filter below needs one too.
            strDataFile = Path.GetFullPath(strDataFile);

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // load data file
            // Read the comaprison file
            var list = GetSetsFromDataFile(strDataFile);

            // The set names read from the target file are handed to every load below.
            var container = new Model.Container(false);

            if (String.IsNullOrEmpty(strFilesToLoad))
            {
                // Without an explicit file list, the Base data of all installed packages is
                // loaded. An empty package list is an error rather than an empty comparison.
                IList<PackageEntry> packages = GetDataDependencies();
                if (!packages.Any())
                {
                    throw new Exception("No packages found.");
                }

                foreach (PackageEntry package in packages)
                {
                    // load data files for package
                    LoadDataFiles(package, "Base", container, null, list);
                }
            }
            else
            {
                // The list is split on ';' only. Entries that are not existing files are skipped
                // silently; the rest load under the package id "Unknown" with their full paths.
                string[] fileArray = strFilesToLoad.Split(';');
                foreach (var f in fileArray)
                {
                    if (File.Exists(f))
                    {
                        container.LoadDataFromFile("Unknown", Path.GetFullPath(f), null, list);
                    }
                }
            }

            // compare to database
            this.LoadContainer(container, strDataFile);

            // The container is printed after LoadContainer has compared it and set the target file
            // as DataCollectionFileFilter.
            this.Output.Print(container);
        }
        #endregion

        #region CompareIndivDataFile
        /// <summary>
        /// Compares an individualised data file with its standard counterpart. When no counterpart
        /// is given, it is resolved through Individualisation from the installed packages and the
        /// individual file's path.
        /// </summary>
        public void CompareIndivDataFile(string strIndivDataFile, string strStandardDataFile)
        {
            if (String.IsNullOrEmpty(strIndivDataFile))
            {
                throw new ArgumentNullException(nameof(strIndivDataFile));
            }

            if (!File.Exists(strIndivDataFile))
            {
                throw new FileNotFoundException("Data file not found", strIndivDataFile);
            }
            // Individualisation compares the path with the full indiv directory.
            strIndivDataFile = Path.GetFullPath(strIndivDataFile);

            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // load dependencies
            IList<PackageEntry>? dependencies;
            SQLObjectRepository? objectRepository;
            string indivPackageId;

            if (String.IsNullOrEmpty(strStandardDataFile))
            {
                var dependencyManager = new DependencyManager(this.Command, this.Output);
                // Ignored packages are left out of the dependency list, and therefore also out of
                // the object repository built from it.
                dependencies = dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
                objectRepository = new SQLObjectRepository(this.Command, dependencies);

                // get owner of individual data file
                Individualisation.TryParseIndivPackageId(strIndivDataFile, out indivPackageId);
                // The package id parsed from the individual file's path is passed as the owner to
                // Individualisation, whose StandardFile then names the matching standard file.
                var indiv = new Individualisation(this.Command, indivPackageId, strIndivDataFile, objectRepository, dependencies, false);

                // get standard counterpart
                strStandardDataFile = indiv.StandardFile;
            }

            // load indiv data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strIndivDataFile);

            // If the counterpart cannot be resolved or does not exist on disk, no comparison runs,
            // but the container is still printed.
            if (!String.IsNullOrEmpty(strStandardDataFile) && File.Exists(strStandardDataFile))
            {
                using (var connection = new SqlConnection(this.Command.ConnectionString))
                {
                    // open connection
                    connection.Open();

                    // create transaction
                    var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    // compare to counterpart
                    try
                    {
                        // The comparison runs while a read-uncommitted transaction is open, and
                        // that transaction is always rolled back in the finally block.
                        container.CompareToDataFile(this.GetDataModelLoader(), strStandardDataFile);
                    }
                    finally
                    {
                        // rollback transaction
                        transaction.Rollback();
                    }
                }
            }

            this.Output.Print(container);
        }
        #endregion

        #region CreateIndivDataFile
        /// <summary>
        /// create a individual data file from a standard one.
        /// </summary>
        /// <param name="strDataFile">Path to container which is the basis for the individual data.</param>
        /// <param name="strPackageId">Owner of the standard container (creator)</param>
        /// <param name="strIndivPackageId">Owner of the derived container (consumer).</param>
        public void CreateIndivDataFile(string strDataFile, string strPackageId, string strIndivPackageId)
        {
            // check parameter
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }
            // The standard package id is required as well, because it becomes part of the
            // individual file's path.
            if (String.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }
            if (String.IsNullOrEmpty(strIndivPackageId))
            {
                throw new ArgumentNullException(nameof(strIndivPackageId));
            }

            // check if data file (sfbase) exists
            if (!File.Exists(strDataFile))
            {
                throw new FileNotFoundException("Data file not found", strDataFile);
            }
            // The installed data files are loaded by full path, so the lookup below needs one too.
            strDataFile = Path.GetFullPath(strDataFile);

            // check database connection
            if (String.IsNullOrEmpty(this.Command.ConnectionString))
            {
                throw new Exception("No connection string specified.");
            }

            // get dependencies
            IList<PackageEntry> dependencies = this.GetDataDependencies();
            // Both packages must be installed, matched case-insensitively. The standard package is
            // only checked for presence; only the individual package's entry is kept.
            if (!dependencies.Any())
            {
                throw new Exception("No packages found.");
            }
            if (!dependencies.Any(d => d.Id.Equals(strPackageId, StringComparison.InvariantCultureIgnoreCase)))
            {
                throw new Exception("Package '" + strPackageId + "' not found.");
            }
            PackageEntry indivPackage = dependencies.FirstOrDefault(d => d.Id.Equals(strIndivPackageId, StringComparison.InvariantCultureIgnoreCase));
            if (indivPackage == null)
            {
                throw new Exception("Individual package '" + strIndivPackageId + "' not found.");
            }

            // read complete container from standard package (this should take into account the individualization)
            var sets = GetSetsFromDataFile(strDataFile);
            // Every package's Base data is loaded using the target file's set names. LoadContainer
            // then compares it with the database and sets the target file as the filter.
            var container = new Model.Container(false);
            foreach (PackageEntry package in dependencies)
            {
                this.LoadDataFiles(package, "Base", container, null, sets);
            }
            this.LoadContainer(container, strDataFile);

            // create indiv datafile path based on standard data file
            string strIndivDataFile = this.CreateIndivDataFilePath(strDataFile, strPackageId, indivPackage.Id);
            // The lookup compares each stored file name with the full path, ignoring case. If the
            // target file was not among the loaded data, this throws.
            Model.Data data = container.DataCollection.FirstOrDefault(d => d.FileName.Equals(strDataFile, StringComparison.InvariantCultureIgnoreCase));
            if (data == null)
            {
                throw new Exception("Data for data file '" + strDataFile + "' not found.");
            }
            // Records are marked as deleted before saving, so those deletions are written into the
            // individual file.
            data.MarkMissingRecordsAsDeleted();
            // Only this one data entry is written, to the individual path computed above.
            container.SaveDataToFile(data, strIndivDataFile);
            this.Output.Print(strIndivDataFile);
        }
        #endregion

        #region GetContainerCompareSummary
        /// <summary>
        /// Builds a plain-text summary: one line per data file with its type, then for each set its
        /// table name followed by either "No Differences" or three counts, and a blank line. A null
        /// container gives an empty string.
        /// </summary>
        public static string GetContainerCompareSummary(Model.Container container)
        {
            var sb = new StringBuilder();
            if (container != null)
            {
                foreach (var data in container.DataCollection)
                {
                    sb.AppendLine(data.FileName + ", Type: " + data.Type);
                    foreach (var set in data.Sets)
                    {
                        sb.AppendLine(set.Table.Name);

                        // A set whose records are all None, Ignore or IgnoreDelete counts as
                        // unchanged; a set with no records does too.
                        if (set.Records.All(r => r.Action == DatabaseAction.None || r.Action == DatabaseAction.Ignore || r.Action == DatabaseAction.IgnoreDelete))
                        {
                            sb.AppendLine("No Differences");
                        }
                        else
                        {
                            // Only Insert, Delete and Update are counted. For example, records
                            // with actions Insert, Insert, Update and None print 2, 0 and 1.
                            sb.AppendLine(string.Format("{0} Records missing in the database (Action: Insert)", set.Records.Count(r => r.Action == DatabaseAction.Insert)));
                            sb.AppendLine(string.Format("{0} Records more in the database (Action: Delete)", set.Records.Count(r => r.Action == DatabaseAction.Delete)));
                            sb.AppendLine(string.Format("{0} Records different in the database (Action: Update)", set.Records.Count(r => r.Action == DatabaseAction.Update)));
                        }

                        sb.AppendLine();
                    }
                }
            }
            return sb.ToString();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Picks the metadata source. Without a connection string, definitions come from the
        /// installed packages' data model, and at least one package must exist; with a connection
        /// string, they come from the database.
        /// </summary>
        private IMetaDataLoader GetDataModelLoader()
        {
            if (string.IsNullOrWhiteSpace(Command.ConnectionString))
            {
                DependencyManager dependencyManager = new DependencyManager(Command, Output);
                IList<PackageEntry> dependencies = dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
                if (!dependencies.Any())
                {
                    throw new Exception("No packages found.");
                }
                return new EntityMetaDataLoader(new DataModelRepository(Command, dependencies));
            }
            return new DBMetaDataLoader(Command, new SqlDataProvider(Command, Output));
        }

        /// <summary>
        /// Loads the file into a throwaway container only to collect the names of all sets across
        /// its data entries. Duplicates are kept.
        /// </summary>
        private static List<string> GetSetsFromDataFile(string strDataFile)
        {
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }

            // load data file
            var container = new Model.Container(false);
            container.LoadDataFromFile(strDataFile);

            // Read table ids
            var tables = container.DataCollection.SelectMany(d => d.Sets).Select(s => s.Name).ToList();
            return tables;
        }

        /// <summary>
        /// Compares the container with the database on a connection of its own. The
        /// read-uncommitted transaction is always rolled back, so nothing done through the provider
        /// is kept. The file filter is set only after Compare has run.
        /// </summary>
        private void LoadContainer(Model.Container container, string strDataFile)
        {
            using (var connection = new SqlConnection(this.Command.ConnectionString))
            {
                // open connection
                connection.Open();

                // create transaction
                var transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

                // compare to database
                try
                {
                    var dataProvider = new SqlDataProvider(Command, Output, connection, transaction);
                    container.Compare(Command, dataProvider);

                    // set file filter to compare only the asked file
                    if (!String.IsNullOrEmpty(strDataFile))
                        container.DataCollectionFileFilter = strDataFile;
                }
                finally
                {
                    // rollback transaction
                    transaction.Rollback();
                }
            }
        }

        /// <summary>
        /// Maps a standard base file path into the individual package as &lt;individual database
        /// dir&gt;/Data/Base/_&lt;standard package id&gt;/&lt;rest below Data/Base&gt;. For
        /// example, .../Data/Base/Sub/Orders.xml from package A for package B becomes &lt;B
        /// dir&gt;/Data/Base/_A/Sub/Orders.xml.
        /// </summary>
        private string CreateIndivDataFilePath(string strDataFile, string strPackageId, string strIndivPackageId)
        {
            // check parameter
            if (String.IsNullOrEmpty(strDataFile))
            {
                throw new ArgumentNullException(nameof(strDataFile));
            }
            if (String.IsNullOrEmpty(strPackageId))
            {
                throw new ArgumentNullException(nameof(strPackageId));
            }
            if (String.IsNullOrEmpty(strIndivPackageId))
            {
                throw new ArgumentNullException(nameof(strIndivPackageId));
            }

            // get individual data directory
            string strIndivDirectory;
            // Prefixing the standard package id with "_" keeps individual copies derived from
            // different packages in separate folders.
            strIndivDirectory = Path.Combine(IndivPackage.GetDatabaseDirectory(Command, strIndivPackageId), "Data", "Base", "_" + strPackageId);

            // cut mscore directory off standard data file path
            string strMscoreDirectory = Path.Combine("Data", "Base");
            // The first occurrence of Data/Base, with the platform's separator, marks the cut. The
            // +1 below skips the separator that follows Base.
            int intStartIndex = strDataFile.IndexOf(strMscoreDirectory);
            if (intStartIndex < 0)
            {
                throw new Exception("Failed to analyze storage path of data file '" + strDataFile + "'. Only base data can be individualized.");
            }

            // build new data file path
            return Path.Combine(strIndivDirectory, strDataFile.Substring(intStartIndex + strMscoreDirectory.Length + 1));
        }

        /// <summary>
        /// Returns the installed dependencies without ignored packages, as DependencyManager
        /// resolves them for this command.
        /// </summary>
        private IList<PackageEntry> GetDataDependencies()
        {
            // get dependencies
            var dependencyManager = new DependencyManager(this.Command, this.Output);
            return dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
        }

        /// <summary>
        /// Outside development mode, or with no development directories configured, this returns
        /// Command.WorkingDirectory. Otherwise it returns the first configured directory whose text
        /// occurs, ignoring case, in the full path of strDirPath. Failing that, it returns the
        /// first existing directory with a Data subfolder.
        /// </summary>
        private string GetWorkingDirectory(string strDirPath)
        {
            String workingDir = this.Command.WorkingDirectory;
            if (this.Command.IsDevelopement)
            {
                IList<string> configuredDevelopmentDirs = Command.DevelopmentDatabaseDirectories;
                if (configuredDevelopmentDirs != null && configuredDevelopmentDirs.Count > 0)
                {
                    if (!String.IsNullOrEmpty(strDirPath))
                    {
                        // check if current file is part of any development directory
                        string developmentDir = configuredDevelopmentDirs.FirstOrDefault(d => Path.GetFullPath(strDirPath).IndexOf(d, StringComparison.InvariantCultureIgnoreCase) >= 0);
                        if (!String.IsNullOrEmpty(developmentDir))
                        {
                            // return working dir of current file
                            return developmentDir;
                        }
                    }

                    // choose first existing directory containing a Data directory
                    foreach (string dir in configuredDevelopmentDirs)
                    {
                        // workingDir is overwritten on each pass. With directories A and B where
                        // only A has Data, the result is A; when neither has Data, the loop ends
                        // on B.
                        workingDir = dir;
                        if (Directory.Exists(dir) && Directory.Exists(Path.Combine(dir, "Data")))
                        {
                            break;
                        }
                    }
                }
            }
            return workingDir;
        }

        /// <summary>
        /// Loads the shared data named in the package's DataSetConfiguration.json for this type.
        /// Entries pointing back at the same package and type are dropped, and repeated entries are
        /// removed according to JSONDataSetConfiguration equality. Each remaining entry's package
        /// must be among the dependencies.
        /// </summary>
        private void LoadDataSets(PackageEntry packageEntry, ICollection<PackageEntry> dependencies, string strDataFileType, Model.Container container)
        {
            IEnumerable<JSONDataSetConfiguration> dataSets = ReadDataSetConfiguration(packageEntry, strDataFileType)
                .Where(ds => !References(ds, packageEntry, strDataFileType))
                .Distinct();
            foreach (JSONDataSetConfiguration dataSet in dataSets)
            {
                // The shared package is matched case-insensitively; a package id that is not
                // installed stops the load with an argument error.
                PackageEntry sharedPackageEntry = dependencies.FirstOrDefault(p => p.Id.Equals(dataSet.PackageId, StringComparison.InvariantCultureIgnoreCase));
                if (sharedPackageEntry == null)
                {
                    throw new ArgumentException("Unknown package id '" + dataSet.PackageId + "'.");
                }

                this.Output.Print(String.Format("Checking package '{0}' ({1}) for shared data files of type '{2}'.", sharedPackageEntry.Id, sharedPackageEntry.Version, dataSet.Type));

                // Shared data lives under Data/Shared, so an entry of type "Common" reads
                // Data/Shared/Common in the shared package's database directories.
                string strSharedDataFileType = Path.Combine("Shared", dataSet.Type);
                this.LoadDataFiles(sharedPackageEntry, strSharedDataFileType, container);
            }
        }

        /// <summary>
        /// True when the entry names the given package and data type, both compared ignoring case.
        /// LoadDataSets uses this to drop a package's references to itself.
        /// </summary>
        private static bool References(JSONDataSetConfiguration referencingDataSet, PackageEntry referencedPackageEntry, string strReferencedDataFileType)
        {
            return referencingDataSet.PackageId.Equals(referencedPackageEntry.Id, StringComparison.InvariantCultureIgnoreCase) &&
                referencingDataSet.Type.Equals(strReferencedDataFileType, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Only the first database directory that holds Data/&lt;type&gt;/DataSetConfiguration.json
        /// is read; files in later directories are ignored.
        /// </summary>
        private IEnumerable<JSONDataSetConfiguration> ReadDataSetConfiguration(PackageEntry packageEntry, string strDataFileType)
        {
            foreach (string strDbDir in packageEntry.GetDatabaseDirectories(Command))
            {
                var strDataSetConfigFile = Path.Combine(strDbDir, "Data", strDataFileType, "DataSetConfiguration.json");
                if (File.Exists(strDataSetConfigFile))
                {
                    // The returned sequence is lazy, so the file is opened and parsed only when
                    // LoadDataSets enumerates it.
                    return DeserializeDataSetConfiguration(strDataSetConfigFile);
                }
            }

            // With no configuration file in any directory, the package references no shared data.
            return [];
        }

        /// <summary>
        /// This is an iterator. The file is opened and parsed only when enumeration starts, and it
        /// stays open until enumeration ends or the enumerator is disposed. Any deserialization
        /// error becomes a FileFormatException that names the file.
        /// </summary>
        private static IEnumerable<JSONDataSetConfiguration> DeserializeDataSetConfiguration(string strDataSetConfigFile)
        {
            string errorPrefix = "Could not parse '" + strDataSetConfigFile + "': ";
            using FileStream stream = File.OpenRead(strDataSetConfigFile);
            IEnumerable<JSONDataSetConfiguration> dataSets;

            try
            {
                dataSets = JsonSerializer.Deserialize<IEnumerable<JSONDataSetConfiguration>>(stream);
            }
            catch (Exception exception)
            {
                throw new FileFormatException(errorPrefix + exception.Message, exception);
            }
            // Entries are checked one by one as they are yielded, so an empty PackageId or Type
            // fails only when that entry is reached, after the earlier entries were already
            // returned. References relies on both values being set.
            foreach (JSONDataSetConfiguration dataSet in dataSets)
            {
                if (string.IsNullOrWhiteSpace(dataSet.PackageId))
                {
                    throw new FileFormatException(errorPrefix + "Empty JSONDataSetConfiguration.PackageId");
                }
                if (string.IsNullOrWhiteSpace(dataSet.Type))
                {
                    throw new FileFormatException(errorPrefix + "Empty JSONDataSetConfiguration.Type");
                }
                yield return dataSet;
            }
        }

        /// <summary>
        /// Loads without a file filter or set list.
        /// </summary>
        private void LoadDataFiles(PackageEntry packageEntry, string strDataFileType, Model.Container container)
        {
            this.LoadDataFiles(packageEntry, strDataFileType, container, null, null);
        }

        /// <summary>
        /// A null package is ignored. For each database directory of the package, Data/&lt;type&gt;
        /// is loaded recursively if it exists, tagged with the package id and given the filter and
        /// set names. Missing folders are skipped silently.
        /// </summary>
        private void LoadDataFiles(PackageEntry packageEntry, string strDataFileType, Model.Container container, string strDataFileFilter, List<string> sets)
        {
            if (packageEntry == null)
            {
                return;
            }

            // read data for each database directory of the package
            foreach (string strDbDir in packageEntry.GetDatabaseDirectories(Command))
            {
                // data directory
                string strDataFileDir = Path.Combine(strDbDir, "Data", strDataFileType);
                if (Directory.Exists(strDataFileDir))
                {
                    // load container for the data directory
                    container.LoadDataFilesRecursive(packageEntry.Id, strDataFileDir, strDataFileFilter, sets);
                }
            }
        }
        #endregion
    }
}
