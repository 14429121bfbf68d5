using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using GalmeZo.Common;
using GalmeZo.Database;
using GalmeZo.Database.Common;
using GalmeZo.SQLObjects.Model;
using Microsoft.Data.SqlClient;
using Constants = GalmeZo.Database.Common.Constants;

namespace GalmeZo.SQLObjects.Database
{
    /// <summary>
    /// Owns its connection unless one was passed in. A provider-created connection is opened on
    /// first use together with a transaction, and ReleaseConnection commits and disposes it. A
    /// shared connection is never committed, rolled back or closed here.
    /// </summary>
    public class SqlDataProvider
    {
        #region properties

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        Command Command { get; }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        /// <value>
        /// The connection.
        /// </value>
        SqlConnection Connection { get; set; }

        /// <summary>
        /// Gets or sets the transaction.
        /// </summary>
        /// <value>
        /// The transaction.
        /// </value>
        SqlTransaction Transaction { get; set; }

        /// <summary>
        /// Gets the configured output instance.
        /// </summary>
        /// <value>
        /// The output.
        /// </value>
        IOutput Output { get; }

        /// <summary>
        /// <code>True</code> if an existing SQL connection was imported. If <code>False</code> the connection must be created by the provider.
        /// </summary>
        /// <value><code>True</code> if an existing SQL connection was imported. If <code>False</code> the connection must be created by the provider.</value>
        bool PublicConnection { get; }

        #endregion

        #region construction

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlDataProvider"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="output">The output.</param>
        public SqlDataProvider(Command command, IOutput output)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (output == null)
                throw new ArgumentNullException(nameof(output));

            Command = command;
            Output = output;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlDataProvider"/> class. This instance will reuse an existing connection.
        /// </summary>
        /// <param name="command">The command instance delivering all parameters for the command.</param>
        /// <param name="output">The common console text output interface.</param>
        /// <param name="connection">An open SQL server connection instance that will be shared with other instances.</param>
        /// <param name="transaction">An optional transaction instance.</param>
        public SqlDataProvider(Command command, IOutput output, SqlConnection connection, SqlTransaction transaction)
            : this(command, output)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection is not open.");

            Connection = connection;
            Transaction = transaction;
            // Marks the connection as caller-owned, so ExecuteSQLObject and ReleaseConnection
            // leave both its transaction and its lifetime to the caller.
            PublicConnection = true;
        }

        #endregion

        #region public

        /// <summary>
        /// Gets the sqlo.
        /// </summary>
        /// <param name="strName">Name of the sqlo.</param>
        /// <returns>The sql object.</returns>
        public SQLObject GetSQLObject(string strName)
        {
            // Only null and empty names are rejected here. A whitespace-only name reaches the
            // lookup and ends in the not-found exception.
            if (string.IsNullOrEmpty(strName))
                throw new ArgumentNullException(nameof(strName));

            try
            {
                var sqlObject = ReadSQLObject(strName);
                if (sqlObject == null)
                    throw new Exception($"No sql object found with name '{strName}'.");

                return sqlObject;
            }
            finally
            {
                // With a provider-created connection this also commits the transaction, even
                // though only a read happened, and closes the connection.
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Gets all sql objects of the database.
        /// </summary>
        /// <returns>A collection of sql objects.</returns>
        public ICollection<SQLObject> GetAllSQLObjects()
        {
            return GetAllSQLObjects(null);
        }

        /// <summary>
        /// Gets all sql objects of the database.
        /// </summary>
        /// <param name="ignorePrefixes">If the name of a object starts with one of this specified prefixes it won't be added to the output collection.</param>
        /// <returns>A collection of sql objects.</returns>
        public ICollection<SQLObject> GetAllSQLObjects(string[] ignorePrefixes)
        {
            // A null filter text reads every user module plus every index on a view.
            return Search(null, ignorePrefixes, false);
        }

        /// <summary>
        /// Gets sql objects of the database filtered by a name filter.
        /// </summary>
        /// <param name="strText">The filter text.</param>
        /// <returns>A collection of sql objects.</returns>
        public ICollection<SQLObject> Search(string strText)
        {
            return Search(strText, null, false);
        }

        /// <summary>
        /// Searches in all sql objects of the database.
        /// </summary>
        /// <param name="strText">The search text.</param>
        /// <param name="ignorePrefixes">If the name of a object starts with one of this specified prefixes it won't be added to the output collection.</param>
        /// <param name="bOutputExceptions">If true all exceptions of this method will be outputted <see cref="Output"/>.</param>
        /// <returns>A collection of sql objects.</returns>
        public ICollection<SQLObject> Search(string strText, string[] ignorePrefixes, bool bOutputExceptions)
        {
            try
            {
                return ReadSQLObjects(strText, ignorePrefixes, bOutputExceptions);
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Executes a sql object.
        /// </summary>
        /// <param name="sqlObject">The sql object.</param>
        /// <param name="bWhatIf">If true the changes are rolled back after execution.</param>
        public void ExecuteSQLObject(SQLObject sqlObject, bool bWhatIf)
        {
            try
            {
                // The comparison reads through CreateCommand, so it opens the provider's
                // connection and transaction, which the batches below then share. An identical
                // object returns early. The finally block then drops the transaction reference and
                // disposes the connection without a commit.
                if (ExistsEqualSQLObject(sqlObject))
                {
                    Output.Print($"Skipping SQL Object '{sqlObject.Name}' ({sqlObject.Type}) because it is identical.");
                    return;
                }

                // apply ANSI options
                var command = CreateCommand(Constants.TRANSACTION_STANDARDS_COMMAND);
                // Runs before the batches so that its session settings are in effect while they
                // execute.
                command.ExecuteNonQuery();

                // execute single statments
                foreach (var strStatement in sqlObject.SQLBatches)
                {
                    var cmdExec = CreateCommand(strStatement);
                    cmdExec.CommandTimeout = Command.DefaultCommandTimeout;
                    cmdExec.ExecuteNonQuery();
                }

                // With a shared connection nothing is rolled back here. A dry run then has no
                // effect only if the caller rolls back its own transaction.
                if (bWhatIf)
                {
                    if (!PublicConnection) // rollback only if the connection is not public
                        Transaction.Rollback();

                    Output.Print($"SQL Object '{sqlObject.Name}' ({sqlObject.Type}) can be installed.");
                }
                else
                {
                    if (!PublicConnection) // commit only if the connection is not public
                        Transaction.Commit();

                    Output.Print($"SQL Object '{sqlObject.Name}' ({sqlObject.Type}) installed.");
                }
            }
            catch
            {
                if (!PublicConnection)
                    Transaction?.Rollback();

                throw;
            }
            finally
            {
                // Clearing the finished transaction keeps ReleaseConnection from committing it a
                // second time.
                if (!PublicConnection)
                    Transaction = null;

                ReleaseConnection();
            }
        }

        /// <summary>
        /// Determines whether an identical sql object exists in the database.
        /// </summary>
        /// <param name="sqlObject">The sql object.</param>
        /// <returns><code>True</code> if an sql object with the same definition exists.</returns>
        public bool ExistsEqualSQLObject(SQLObject sqlObject)
        {
            if (sqlObject == null)
                throw new ArgumentNullException(nameof(sqlObject));

            // The connection is not released here, so a provider-created connection and its
            // transaction stay open for the next call.
            var sqlObjectDB = ReadSQLObject(sqlObject.Name);
            // A missing object never counts as equal, so it gets installed.
            return null != sqlObjectDB && sqlObject.CompareDefinition(sqlObjectDB);
        }

        #endregion

        #region archive internal

        /// <summary>
        /// Gets the ensure adn SQL object table on archive database script.
        /// </summary>
        /// <returns>The script.</returns>
        public static string GetEnsureAdnSqlObjectTableOnArchiveDatabaseScript()
        {
            // Expects the caller to have declared @ArchiveDB. The existence check matches only the
            // name in the archive database's sysobjects, so any object named adnSQLObject there
            // prevents the table from being created.
            var strScript = new StringBuilder();

            // QUOTENAME brackets the name and doubles any ']', so the name can be concatenated
            // into the dynamic SQL as an identifier. 258 is the longest result it can return.
            strScript.AppendLine("DECLARE @QuotedArchiveDB nvarchar(258) = QUOTENAME(@ArchiveDB)");
            strScript.AppendLine("EXEC('IF NOT EXISTS (SELECT 0 FROM ' + @QuotedArchiveDB + '.[sys].[sysobjects]");
            strScript.AppendLine("WHERE [name] = ''adnSQLObject'')");
            strScript.AppendLine("CREATE TABLE ' + @QuotedArchiveDB + '.[dbo].[adnSQLObject]");
            strScript.AppendLine("([Name] varchar(256) NOT NULL,");
            strScript.AppendLine("[Type] varchar(10) NOT NULL,");
            strScript.AppendLine("[Database] varchar(256) NOT NULL,");
            strScript.AppendLine("[Definition] nvarchar(MAX),");
            strScript.AppendLine("[CrtDat] datetime2,");
            strScript.AppendLine("[CrtUsr] varchar(255),");
            strScript.AppendLine("[UpdDat] datetime2,");
            strScript.AppendLine("[UpdUsr] varchar(255),");
            strScript.Append("CONSTRAINT[adnSQLObject_PK] PRIMARY KEY([Name], [Type], [Database]))')");

            return strScript.ToString();
        }

        /// <summary>
        /// Ensures the adn SQL object table on archive database.
        /// </summary>
        public void EnsureAdnSQLObjectTableOnArchiveDatabase()
        {
            // This method never opens a connection itself. The check runs before CreateCommand
            // could open one.
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new Exception("No open connection.");
            if (string.IsNullOrWhiteSpace(Command.ArchiveDatabase))
                throw new Exception("No archive database name is defined.");

            var strScript = new StringBuilder();
            strScript.AppendLine("DECLARE @ArchiveDB nvarchar(255) = @pArchiveDB");
            strScript.Append(GetEnsureAdnSqlObjectTableOnArchiveDatabaseScript());

            var command = CreateCommand(strScript.ToString());
            command.Parameters.AddWithValue("@pArchiveDB", Command.ArchiveDatabase);
            command.ExecuteNonQuery();
        }


        /// <summary>
        /// Gets the archive SQL object script.
        /// </summary>
        /// <returns>The script.</returns>
        public static string GetArchiveSQLObjectScript()
        {
            // Expects @ArchiveDB, @Object, @Type, @SourceDB, @CrtDat and @CrtUsr to be declared by
            // the caller. Everything runs as one dynamic statement so that the archive database
            // name can be used in three-part names.
            var strScript = new StringBuilder();

            strScript.AppendLine("DECLARE @ArchiveDBIdentifier nvarchar(258) = QUOTENAME(@ArchiveDB)");
            // These values become string literals inside the EXEC text, so single quotes are
            // doubled: a name a'b is embedded as 'a''b'.
            strScript.AppendLine("DECLARE @ArchiveDBText nvarchar(MAX) = REPLACE(@ArchiveDB, N'''', N'''''')");
            strScript.AppendLine("DECLARE @ObjectText nvarchar(MAX) = REPLACE(@Object, N'''', N'''''')");
            strScript.AppendLine("DECLARE @TypeText nvarchar(MAX) = REPLACE(@Type, N'''', N'''''')");
            strScript.AppendLine("DECLARE @SourceDBText nvarchar(MAX) = REPLACE(@SourceDB, N'''', N'''''')");
            strScript.AppendLine("DECLARE @CrtUsrText nvarchar(MAX) = REPLACE(@CrtUsr, N'''', N'''''')");
            strScript.AppendLine("DECLARE @CrtDatText nvarchar(MAX) = CONVERT(nvarchar(MAX), @CrtDat, 126)");
            // Name, Type and Database form the primary key of the archive table, so this check
            // decides between inserting a new row and updating the existing one.
            strScript.AppendLine("EXEC('IF NOT EXISTS (SELECT 0 FROM ' + @ArchiveDBIdentifier + '.[dbo].[adnSQLObject]");
            strScript.AppendLine("WHERE [Name] = ''' + @ObjectText + ''' AND [Type] = ''' + @TypeText + ''' AND [Database] = ''' + @SourceDBText + ''')");

            strScript.AppendLine("BEGIN");
            // Five quotes in the outer text become two inside the dynamic SQL, which is an escaped
            // quote in the message literal. The statement prints: Archiving object 'X' to database
            // 'Y'.
            strScript.AppendLine("PRINT(''Archiving object ''''' + @ObjectText + ''''' to database ''''' + @ArchiveDBText + '''''.'')");
            strScript.AppendLine("INSERT' + @ArchiveDBIdentifier + '.[dbo].[adnSQLObject]");
            // OBJECT_ID and sysobjects are unqualified, so they resolve in the connection's
            // current database, which is the source. Only the archive table uses the quoted
            // three-part name. The stored type comes from sysobjects, and the LEFT JOIN gives a
            // NULL definition for objects that have no module.
            strScript.AppendLine("SELECT  ''' + @ObjectText + ''', [object].[type],  ''' + @SourceDBText + ''', [module].[definition], ''' + @CrtDatText + ''', ''' + @CrtUsrText + ''', NULL, NULL");
            strScript.AppendLine("FROM [sys].[sysobjects] [object]");
            strScript.AppendLine("LEFT JOIN [sys].[sql_modules] [module] ON [object].[id] = [module].[object_id]");
            strScript.AppendLine("WHERE [object].[id] = OBJECT_ID(''' + @ObjectText + ''')");
            strScript.AppendLine("END");

            strScript.AppendLine("ELSE BEGIN");
            strScript.AppendLine("PRINT(''Updating archived object ''''' + @ObjectText + ''''' in database ''''' + @ArchiveDBText + '''''.'')");
            strScript.AppendLine("UPDATE ' + @ArchiveDBIdentifier + '.[dbo].[adnSQLObject]");
            strScript.AppendLine("SET [Definition] = (SELECT [module].[definition] FROM [sys].[sysobjects] [object] LEFT JOIN [sys].[sql_modules] [module] ON [object].[id] = [module].[object_id] WHERE [object].[id] = OBJECT_ID(''' + @ObjectText + ''')),");
            // CrtDat and CrtUsr of an existing row are kept. Only the definition and the update
            // columns change.
            strScript.AppendLine("[UpdDat] = ''' + @CrtDatText + ''', [UpdUsr] = ''' + @CrtUsrText + '''");
            strScript.AppendLine("WHERE [Name] = ''' + @ObjectText + ''' AND [Type] = ''' + @TypeText + ''' AND [Database] = ''' + @SourceDBText + '''");
            strScript.Append("END')");

            return strScript.ToString();
        }

        /// <summary>
        /// Archives a SQL object in a specific database.
        /// </summary>
        /// <param name="strName">Name of the sqlo.</param>
        /// <param name="strUserName">Name of the user.</param>
        public void ArchiveSQLObject(string strName, string strUserName)
        {
            if (string.IsNullOrWhiteSpace(strName))
                throw new ArgumentNullException(nameof(strName));
            if (string.IsNullOrWhiteSpace(strUserName))
                throw new ArgumentNullException(nameof(strUserName));
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new Exception("No open connection");

            var strScript = new StringBuilder();
            strScript.AppendLine("DECLARE @ArchiveDB nvarchar(255) = @pArchiveDB");
            strScript.AppendLine("DECLARE @Object nvarchar(MAX) = @pObject");
            strScript.AppendLine("DECLARE @Type nvarchar(10) = (SELECT [Type] FROM [sys].[sysobjects] WHERE [name] = @Object)");
            strScript.AppendLine("DECLARE @SourceDB nvarchar(255) = @pSourceDB");
            strScript.AppendLine($"DECLARE @CrtDat datetime2 = '{DateTime.Now:O}'");
            strScript.AppendLine("DECLARE @CrtUsr nvarchar(100) = @pCrtUsr");
            strScript.Append(GetArchiveSQLObjectScript());

            using (var command = CreateCommand(strScript.ToString()))
            {
                // SqlClient does not send a parameter whose value is null, and the batch then
                // fails with a missing-parameter error. A null value therefore falls back to an
                // empty string.
                command.Parameters.AddWithValue("@pArchiveDB", (object)Command.ArchiveDatabase ?? string.Empty);
                command.Parameters.AddWithValue("@pObject", strName);
                command.Parameters.AddWithValue("@pSourceDB", (object)ConnectionStringProvider.GetDatabaseName(Command.ConnectionString) ?? string.Empty);
                command.Parameters.AddWithValue("@pCrtUsr", strUserName);
                command.ExecuteNonQuery();
            }
        }

        #endregion
        #region DBMS internal

        /// <summary>
        /// Drops an sql object.
        /// </summary>
        /// <param name="strName">Name of the sqlo.</param>
        public void DropSQLObject(string strName)
        {
            if (strName == null)
                throw new ArgumentNullException(nameof(strName));
            if (Connection == null || Connection.State != ConnectionState.Open)
                throw new Exception("No open connection");

            // The read uses the provider's transaction, so the drop below sees the same state.
            var sqlObject = ReadSQLObject(strName);
            if (sqlObject == null)
                throw new Exception($"No sql object found with name '{strName}'.");

            // Each batch of the drop script runs on the provider's transaction. Nothing is
            // committed or released here.
            var statements = ScriptExecutor.SplitBatchScript(sqlObject.DropDefinition);
            foreach (var statement in statements)
            {
                using (var command = CreateCommand(statement))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion
        #region helpers

        /// <summary>
        /// Reads the sql object.
        /// </summary>
        /// <param name="strName">Name of the sqlo.</param>
        /// <returns>The sql object or <code>null</code> if none was found.</returns>
        SQLObject ReadSQLObject(string strName)
        {
            // Returning early keeps the @Name placeholder from running without its parameter,
            // because CreateCommand adds that parameter only for a non-empty name.
            if (string.IsNullOrEmpty(strName))
                return null;

            // The second query adds indexes on views as type 'VI' with an empty definition, so an
            // index name resolves as well. Only the first row read is returned, and the UNION has
            // no ORDER BY.
            SqlCommand command = CreateCommand("SELECT o.name, o.type, m.definition, OBJECTPROPERTY(o.object_id, 'ExecIsQuotedIdentOn') as QuotedIdentOn, OBJECTPROPERTY(o.object_id, 'ExecIsAnsiNullsOn') as ANSINullsOn FROM sys.sql_modules m INNER JOIN sys.objects o ON o.object_id = m.object_id WHERE o.name = @Name UNION SELECT distinct i.name , 'VI', '', OBJECTPROPERTY(o.object_id, 'ExecIsQuotedIdentOn') AS QuotedIdentOn, OBJECTPROPERTY(o.object_id, 'ExecIsAnsiNullsOn') AS ANSINullsOn FROM sys.objects o JOIN sys.indexes i ON o.object_id = i.object_id AND o.type = 'V' WHERE i.name = @Name", strName);
            try
            {
                using (var xReader = command.ExecuteReader())
                    while (xReader.Read())
                    {
                        var strObjectName = xReader.GetString(0);
                        var strType = xReader.GetString(1);
                        var strDefinition = xReader.GetString(2);
                        bool bQuotedIdentifiers = xReader.GetInt32(3) > 0;
                        bool bANSINull = xReader.GetInt32(4) > 0;
                        return CreateSQLObject(strObjectName, strType, strDefinition, bQuotedIdentifiers, bANSINull);
                    }
            }
            catch (Exception exc)
            {
                // The new message keeps only the reason text of the original exception.
                throw new Exception("Reading sql object '" + strName + "' failed. Reason: " + exc.Message);
            }
            return null;
        }

        /// <summary>
        /// Reads the sql objects.
        /// </summary>
        /// <param name="strName">Name of the sqlo.</param>
        /// <param name="ignorePrefixes">Name prefixes of objects that are skipped.</param>
        /// <param name="bOutputExceptions">If true exceptions are printed to <see cref="Output"/>.</param>
        /// <returns>A collection of sql objects.</returns>
        ICollection<SQLObject> ReadSQLObjects(string strName, string[] ignorePrefixes, bool bOutputExceptions)
        {
            var res = new List<SQLObject>();

            var strSQL = "SELECT o.name, o.type, m.definition, OBJECTPROPERTY(o.object_id, 'ExecIsQuotedIdentOn') as QuotedIdentOn, OBJECTPROPERTY(o.object_id, 'ExecIsAnsiNullsOn') as ANSINullsOn " +
                         "FROM sys.sql_modules m INNER JOIN sys.objects o ON o.object_id = m.object_id AND (o.is_ms_shipped = 0 and not exists (select * from sys.extended_properties ext where ext.minor_id = 0 AND ext.class = 1 AND ext.[name] = N'microsoft_database_tools_support' AND ext.major_id = o.object_id)) " +
                         (string.IsNullOrEmpty(strName) ? string.Empty : "AND o.name like @Name ") +
                         "UNION SELECT distinct i.name , 'VI', '', OBJECTPROPERTY(o.object_id, 'ExecIsQuotedIdentOn') AS QuotedIdentOn, OBJECTPROPERTY(o.object_id, 'ExecIsAnsiNullsOn') AS ANSINullsOn FROM sys.objects o JOIN sys.indexes i ON o.object_id = i.object_id AND o.type = 'V'";

            // The same LIKE pattern is applied to the index names.
            if (!string.IsNullOrWhiteSpace(strName))
                strSQL += $" WHERE i.name like @Name";

            SqlCommand command = CreateCommand(strSQL, strName);

            using (var xReader = command.ExecuteReader())
                while (xReader.Read())
                {
                    var strObjectName = xReader.GetString(0);
                    var strType = xReader.GetString(1);
                    if (xReader.IsDBNull(2))
                        continue;
                    var strDefinition = xReader.GetString(2);
                    bool bQuotedIdentifiers = xReader.GetInt32(3) > 0;
                    bool bANSINull = xReader.GetInt32(4) > 0;

                    // Prefixes compare case-insensitively, so the prefix "tmp" skips "TMP_Orders".
                    // A null or empty list keeps every row.
                    if (ignorePrefixes == null || ignorePrefixes.Length == 0 || !ignorePrefixes.Any(p => strObjectName.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            // Only a failure while building the object is caught, so one bad row
                            // skips just that object. Errors while reading the rows stay fatal.
                            res.Add(CreateSQLObject(strObjectName, strType, strDefinition, bQuotedIdentifiers, bANSINull));
                        }
                        catch (Exception exc)
                        {
                            if (bOutputExceptions)
                                Output.Print($"Reading sql object '{strObjectName}' failed. Reason: {exc.Message}");
                        }
                    }
                }

            return res;
        }

        /// <summary>
        /// Creates a SQL object which is additionally postinitialized due to differing SQL strategies.
        /// </summary>
        /// <param name="strObjectName">Name of the object.</param>
        /// <param name="strType">Type of the object.</param>
        /// <param name="strDefinition">definition of the object.</param>
        /// <param name="bQuotedIdentifiers">The QUOTED_IDENTIFIER setting of the object.</param>
        /// <param name="bANSINull">The ANSI_NULLS setting of the object.</param>
        /// <returns>The sql object.</returns>
        static SQLObject CreateSQLObject(string strObjectName, string strType, string strDefinition, bool bQuotedIdentifiers, bool bANSINull)
        {
            return new SQLObject(strObjectName, strType, strDefinition) { QuotedIdentifier = bQuotedIdentifiers, ANSINulls = bANSINull };
        }

        /// <summary>
        /// Creates the SQL command.
        /// </summary>
        /// <param name="strSQLText">The SQL text.</param>
        /// <returns>The SQL command.</returns>
        SqlCommand CreateCommand(string strSQLText)
        {
            // The first use opens the connection and begins its transaction. Later commands reuse
            // both until ReleaseConnection.
            if (Connection == null)
            {
                Connection = new SqlConnection(Command.ConnectionString);
                Connection.Open();
                Transaction = Connection.BeginTransaction();
            }

            var command = Connection.CreateCommand();
            command.CommandTimeout = Command.DefaultCommandTimeout;
            // SqlClient rejects a command on a connection with a pending local transaction unless
            // the command carries that transaction, so every command gets the current one. With a
            // shared connection this is the transaction that was passed in, which may be null.
            command.Transaction = Transaction;
            command.CommandText = strSQLText;
            return command;
        }

        /// <summary>
        /// Creates the SQL command.
        /// </summary>
        /// <param name="strSQLText">The SQL text.</param>
        /// <param name="strObjectName">Name of the sqlo.</param>
        /// <returns>The SQL command.</returns>
        SqlCommand CreateCommand(string strSQLText, string strObjectName)
        {
            SqlCommand command = CreateCommand(strSQLText);

            // @Name is added only for a non-empty name, so SQL text may contain @Name only in that
            // case.
            if (!string.IsNullOrEmpty(strObjectName))
                command.Parameters.AddWithValue("@Name", strObjectName);

            return command;
        }

        /// <summary>
        /// Commits the pending transaction and releases the connection if it was created by this provider.
        /// </summary>
        void ReleaseConnection()
        {
            // A shared connection is left to its owner.
            if (PublicConnection || Connection == null)
                return;

            // This is null when ExecuteSQLObject has already committed or rolled back. Otherwise
            // any pending reads or drops are committed here.
            Transaction?.Commit();
            Connection.Dispose();
            Connection = null;
        }

        #endregion
    }
}
