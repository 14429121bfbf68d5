using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using GalmeZo.FormatTypes.Common;
using Microsoft.Data.SqlClient;
using Index = GalmeZo.DataModel.Model.Index;

namespace GalmeZo.DataModel.Database
{
    /// <summary>
    /// Reads the physical data model (tables, columns, primary keys, foreign keys and indexes) from
    /// the database as entities, and checks, archives and drops tables.
    /// Owns its connection unless one was passed in. A provider-created connection is opened for
    /// each read and closed afterwards; a shared connection and its transaction are left to the
    /// caller.
    /// </summary>
    public class SqlDataProvider
    {
        #region properties

        /// <summary>
        /// Gets the command.
        /// </summary>
        Command Command { get; }

        /// <summary>
        /// Gets or sets the connection.
        /// </summary>
        SqlConnection Connection { get; set; }

        /// <summary>
        /// Gets or sets the transaction.
        /// </summary>
        SqlTransaction Transaction { get; set; }

        /// <summary>
        /// <code>True</code> if an existing SQL connection was imported.
        /// </summary>
        bool PublicConnection { get; }

        #endregion

        #region construction

        /// <summary>
        /// Initializes a new instance that connects with the command's connection string.
        /// </summary>
        /// <param name="command">The command.</param>
        public SqlDataProvider(Command command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            Command = command;
        }

        /// <summary>
        /// Initializes a new instance that reuses an open connection and its transaction.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="formatTypes">Not read; the callers pass null.</param>
        /// <param name="connection">An open SQL server connection.</param>
        /// <param name="transaction">An optional transaction.</param>
        public SqlDataProvider(Command command, ICollection<FormatType> formatTypes, SqlConnection connection, SqlTransaction transaction)
            : this(command)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Connection is not open.");

            Connection = connection;
            Transaction = transaction;
            PublicConnection = true;
        }

        #endregion

        #region public

        /// <summary>
        /// Reads all user tables of a schema as entities.
        /// </summary>
        /// <param name="ignorePrefixes">Tables whose name starts with one of these prefixes are left out.</param>
        /// <param name="strSchema">Database schema.</param>
        /// <returns>The entities, one per table.</returns>
        public ICollection<Entity> GetAllEntities(string[] ignorePrefixes, string strSchema)
        {
            if (string.IsNullOrEmpty(strSchema))
                strSchema = "dbo";

            try
            {
                var entities = ReadEntities(TABLE_FILTER_SCHEMA, "@Schema", strSchema);
                if (ignorePrefixes != null && ignorePrefixes.Any(p => !string.IsNullOrEmpty(p)))
                {
                    entities = entities.Where(e => !ignorePrefixes.Any(p => !string.IsNullOrEmpty(p)
                        && e.SQLEntity.PhysName.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
                }
                return entities;
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Reads one table as an entity of type Data.
        /// </summary>
        /// <param name="strTable">Table name, optionally with schema (e.g. dbo.tCustomer).</param>
        /// <returns>The entity, or null when no such table exists.</returns>
        public Entity CreateEntityFromTable(string strTable)
        {
            if (string.IsNullOrWhiteSpace(strTable))
                throw new ArgumentNullException(nameof(strTable));

            try
            {
                return ReadEntities(TABLE_FILTER_OBJECT, "@Table", strTable).FirstOrDefault();
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Checks whether a user table exists.
        /// </summary>
        /// <param name="strTable">Table name, optionally with schema.</param>
        public bool ExistsTable(string strTable)
        {
            if (string.IsNullOrWhiteSpace(strTable))
                throw new ArgumentNullException(nameof(strTable));

            try
            {
                using (var command = CreateCommand("SELECT CASE WHEN OBJECT_ID(@Table, N'U') IS NULL THEN 0 ELSE 1 END"))
                {
                    command.Parameters.AddWithValue("@Table", strTable);
                    return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
                }
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Copies a table with its data into the archive database (Command.ArchiveDatabase) on the
        /// same server, in the same schema. When the archive database already holds a table of that
        /// name, the copy gets the suffix _yyyyMMddHHmmss.
        /// </summary>
        /// <param name="strTable">Table name, optionally with schema.</param>
        public void ArchiveTable(string strTable)
        {
            if (string.IsNullOrWhiteSpace(strTable))
                throw new ArgumentNullException(nameof(strTable));
            if (string.IsNullOrWhiteSpace(Command.ArchiveDatabase))
                throw new Exception("No archive database name defined.");

            var strScript = new StringBuilder();
            strScript.AppendLine("DECLARE @ObjectId int = OBJECT_ID(@Table, N'U')");
            strScript.AppendLine("IF @ObjectId IS NULL");
            strScript.AppendLine("    THROW 50000, N'Table not found.', 1");
            strScript.AppendLine("DECLARE @SchemaName sysname = OBJECT_SCHEMA_NAME(@ObjectId)");
            strScript.AppendLine("DECLARE @TableName sysname = OBJECT_NAME(@ObjectId)");
            strScript.AppendLine("DECLARE @ArchiveDBIdentifier nvarchar(258) = QUOTENAME(@ArchiveDB)");
            strScript.AppendLine("DECLARE @Exists int = 0");
            strScript.AppendLine("DECLARE @Check nvarchar(MAX) = N'SELECT @Exists = COUNT(*) FROM ' + @ArchiveDBIdentifier + N'.sys.tables t JOIN ' + @ArchiveDBIdentifier + N'.sys.schemas s ON s.schema_id = t.schema_id WHERE s.name = @SchemaName AND t.name = @TableName'");
            strScript.AppendLine("EXEC sp_executesql @Check, N'@SchemaName sysname, @TableName sysname, @Exists int OUTPUT', @SchemaName, @TableName, @Exists OUTPUT");
            strScript.AppendLine("DECLARE @ArchiveName sysname = CASE WHEN @Exists = 0 THEN @TableName ELSE @TableName + N'_' + @Suffix END");
            strScript.AppendLine("PRINT N'Archiving table ''' + @SchemaName + N'.' + @TableName + N''' to ''' + @ArchiveDB + N'.' + @SchemaName + N'.' + @ArchiveName + N'''.'");
            strScript.AppendLine("DECLARE @Copy nvarchar(MAX) = N'SELECT * INTO ' + @ArchiveDBIdentifier + N'.' + QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@ArchiveName) + N' FROM ' + QUOTENAME(@SchemaName) + N'.' + QUOTENAME(@TableName)");
            strScript.Append("EXEC sp_executesql @Copy");

            try
            {
                using (var command = CreateCommand(strScript.ToString()))
                {
                    command.Parameters.AddWithValue("@Table", strTable);
                    command.Parameters.AddWithValue("@ArchiveDB", Command.ArchiveDatabase);
                    command.Parameters.AddWithValue("@Suffix", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                ReleaseConnection();
            }
        }

        /// <summary>
        /// Drops a table.
        /// </summary>
        /// <param name="strTable">Table name, optionally with schema.</param>
        public void DropTable(string strTable)
        {
            if (string.IsNullOrWhiteSpace(strTable))
                throw new ArgumentNullException(nameof(strTable));

            var strScript = new StringBuilder();
            strScript.AppendLine("DECLARE @ObjectId int = OBJECT_ID(@Table, N'U')");
            strScript.AppendLine("IF @ObjectId IS NULL");
            strScript.AppendLine("    THROW 50000, N'Table not found.', 1");
            strScript.AppendLine("DECLARE @Drop nvarchar(MAX) = N'DROP TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(@ObjectId)) + N'.' + QUOTENAME(OBJECT_NAME(@ObjectId))");
            strScript.Append("EXEC sp_executesql @Drop");

            try
            {
                using (var command = CreateCommand(strScript.ToString()))
                {
                    command.Parameters.AddWithValue("@Table", strTable);
                    command.ExecuteNonQuery();
                }
            }
            finally
            {
                ReleaseConnection();
            }
        }

        #endregion

        #region reading

        /// <summary>
        /// Selects the tables of one schema (parameter @Schema).
        /// </summary>
        const string TABLE_FILTER_SCHEMA = "t.is_ms_shipped = 0 AND t.schema_id = SCHEMA_ID(@Schema)";

        /// <summary>
        /// Selects one table (parameter @Table, optionally schema-qualified).
        /// </summary>
        const string TABLE_FILTER_OBJECT = "t.is_ms_shipped = 0 AND t.object_id = OBJECT_ID(@Table, N'U')";

        const string SQL_TABLES =
            "SELECT t.object_id, s.name, t.name FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE {0} ORDER BY t.name";

        const string SQL_COLUMNS =
            "SELECT c.object_id, c.name, ty.name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, c.is_ansi_padded, " +
            "dc.definition, CAST(ic.seed_value AS nvarchar(40)), CAST(ic.increment_value AS nvarchar(40)) " +
            "FROM sys.columns c JOIN sys.tables t ON t.object_id = c.object_id " +
            "JOIN sys.types ty ON ty.user_type_id = c.user_type_id " +
            "LEFT JOIN sys.default_constraints dc ON dc.object_id = c.default_object_id " +
            "LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
            "WHERE c.is_computed = 0 AND {0} ORDER BY c.object_id, c.column_id";

        const string SQL_PRIMARYKEYS =
            "SELECT i.object_id, i.type, c.name FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id " +
            "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
            "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
            "WHERE i.is_primary_key = 1 AND {0} ORDER BY i.object_id, ic.key_ordinal";

        const string SQL_FOREIGNKEYS =
            "SELECT fk.parent_object_id, fk.name, rt.name, fk.delete_referential_action, fk.update_referential_action, pc.name, rc.name " +
            "FROM sys.foreign_keys fk JOIN sys.tables t ON t.object_id = fk.parent_object_id " +
            "JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id " +
            "JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id " +
            "JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id " +
            "JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id " +
            "WHERE {0} ORDER BY fk.parent_object_id, fk.name, fkc.constraint_column_id";

        const string SQL_INDEXES =
            "SELECT i.object_id, i.name, i.type, i.is_unique, i.fill_factor, i.filter_definition, xi.secondary_type_desc, ic.is_included_column, c.name " +
            "FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id " +
            "JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
            "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
            "LEFT JOIN sys.xml_indexes xi ON xi.object_id = i.object_id AND xi.index_id = i.index_id " +
            "WHERE i.is_primary_key = 0 AND i.is_hypothetical = 0 AND i.type IN (1, 2, 3) AND {0} " +
            "ORDER BY i.object_id, i.name, ic.is_included_column, ic.key_ordinal, ic.index_column_id";

        const string SQL_FULLTEXTINDEXES =
            "SELECT fi.object_id, ki.name, c.name, fic.language_id " +
            "FROM sys.fulltext_indexes fi JOIN sys.tables t ON t.object_id = fi.object_id " +
            "JOIN sys.indexes ki ON ki.object_id = fi.object_id AND ki.index_id = fi.unique_index_id " +
            "JOIN sys.fulltext_index_columns fic ON fic.object_id = fi.object_id " +
            "JOIN sys.columns c ON c.object_id = fic.object_id AND c.column_id = fic.column_id " +
            "WHERE {0} ORDER BY fi.object_id, fic.column_id";

        /// <summary>
        /// Reads the tables selected by the filter with their columns, keys, relations and indexes.
        /// </summary>
        List<Entity> ReadEntities(string strFilter, string strParameter, string strValue)
        {
            var entities = new Dictionary<int, Entity>();
            var result = new List<Entity>();

            Read(SQL_TABLES, strFilter, strParameter, strValue, reader =>
            {
                var entity = new Entity
                {
                    Name = reader.GetString(2),
                    Type = TableType.Data,
                    Fields = new List<Field>(),
                    Relations = new List<Relation>(),
                    Indexes = new List<Index>()
                };
                entity.SQLEntity = new SQLEntity
                {
                    Schema = reader.GetString(1),
                    PhysName = reader.GetString(2),
                    Exists = true,
                    Entity = entity
                };
                entities.Add(reader.GetInt32(0), entity);
                result.Add(entity);
            });

            if (!result.Any())
                return result;

            Read(SQL_COLUMNS, strFilter, strParameter, strValue, reader =>
            {
                Entity entity;
                if (!entities.TryGetValue(reader.GetInt32(0), out entity))
                    return;

                var strDataType = GetDataType(reader.GetString(2), reader.GetInt16(3), reader.GetByte(4), reader.GetByte(5));
                if (reader.GetBoolean(7))
                {
                    strDataType += " identity(" + GetString(reader, 10) + "," + GetString(reader, 11) + ")";
                }
                var bAllowsNull = reader.GetBoolean(6);

                var field = new Field
                {
                    Name = reader.GetString(1),
                    AllowsNull = bAllowsNull,
                    Entity = entity
                };
                field.SQLField = new SQLField
                {
                    Name = field.Name,
                    DataType = strDataType,
                    AllowsNull = bAllowsNull,
                    DefaultValue = GetString(reader, 9),
                    ANSIPaddingOff = SQLType.SupportsANSIPadding(reader.GetString(2)) && !reader.GetBoolean(8),
                    Exists = true,
                    Field = field
                };
                entity.Fields.Add(field);
            });

            Read(SQL_PRIMARYKEYS, strFilter, strParameter, strValue, reader =>
            {
                Entity entity;
                if (!entities.TryGetValue(reader.GetInt32(0), out entity))
                    return;

                entity.SQLEntity.IsPKeyClustered = reader.GetByte(1) == 1;
                var field = GetField(entity, reader.GetString(2));
                if (field != null)
                {
                    field.IsPrimaryKey = true;
                }
            });

            Read(SQL_FOREIGNKEYS, strFilter, strParameter, strValue, reader =>
            {
                Entity entity;
                if (!entities.TryGetValue(reader.GetInt32(0), out entity))
                    return;

                var strName = reader.GetString(1);
                var relation = entity.Relations.FirstOrDefault(r => r.Name == strName);
                if (relation == null)
                {
                    relation = new Relation
                    {
                        Name = strName,
                        RefEntity = reader.GetString(2),
                        IsForeignKeyConstraint = true,
                        Fields = new List<RelationField>(),
                        Entity = entity
                    };
                    relation.SQLRelation = new SQLRelation
                    {
                        Name = strName,
                        DeleteRule = SQLRelation.GetRelationRule(reader.GetByte(3)),
                        UpdateRule = SQLRelation.GetRelationRule(reader.GetByte(4)),
                        Exists = true,
                        Relation = relation
                    };
                    entity.Relations.Add(relation);
                }
                relation.Fields.Add(new RelationField
                {
                    Field = GetField(entity, reader.GetString(5)),
                    RefField = reader.GetString(6),
                    Relation = relation
                });
            });

            Read(SQL_INDEXES, strFilter, strParameter, strValue, reader =>
            {
                Entity entity;
                if (!entities.TryGetValue(reader.GetInt32(0), out entity))
                    return;

                var strName = reader.GetString(1);
                var index = entity.Indexes.FirstOrDefault(i => i.Name == strName);
                if (index == null)
                {
                    var bXML = reader.GetByte(2) == 3;
                    var nFillFactor = (int)reader.GetByte(4);
                    index = new Index
                    {
                        Name = strName,
                        IsUniqueConstraint = reader.GetBoolean(3),
                        IsXML = bXML,
                        Fields = new List<IndexField>(),
                        Entity = entity
                    };
                    index.SQLIndex = new SQLIndex
                    {
                        Name = strName,
                        IsClustered = reader.GetByte(2) == 1,
                        FillFactor = nFillFactor == 0 ? (int?)null : nFillFactor,
                        // A secondary XML index keeps its kind (PATH, VALUE, PROPERTY) where the
                        // model writes it, in Filter.
                        Filter = bXML ? GetString(reader, 6) : GetString(reader, 5),
                        Exists = true,
                        Index = index
                    };
                    entity.Indexes.Add(index);
                }
                index.Fields.Add(new IndexField
                {
                    Field = GetField(entity, reader.GetString(8)),
                    IsInclude = reader.GetBoolean(7),
                    Index = index
                });
            });

            Read(SQL_FULLTEXTINDEXES, strFilter, strParameter, strValue, reader =>
            {
                Entity entity;
                if (!entities.TryGetValue(reader.GetInt32(0), out entity))
                    return;

                var index = entity.Indexes.FirstOrDefault(i => i.IsFullText);
                if (index == null)
                {
                    index = new Index
                    {
                        Name = "FT_" + entity.SQLEntity.PhysName,
                        IsFullText = true,
                        Fields = new List<IndexField>(),
                        Entity = entity
                    };
                    index.SQLIndex = new SQLIndex
                    {
                        Name = index.Name,
                        FullTextKeyIndex = reader.GetString(1),
                        Exists = true,
                        Index = index
                    };
                    entity.Indexes.Add(index);
                }
                index.Fields.Add(new IndexField
                {
                    Field = GetField(entity, reader.GetString(2)),
                    Options = Convert.ToString(reader.GetValue(3), CultureInfo.InvariantCulture),
                    Index = index
                });
            });

            // As when a model file is read, a relation or index on a column that is no field (a
            // computed column) is left out.
            foreach (var entity in result)
            {
                entity.Relations = entity.Relations.Where(r => r.Fields.All(f => f.Field != null)).ToList();
                entity.Indexes = entity.Indexes.Where(i => i.Fields.All(f => f.Field != null)).ToList();
            }

            return result;
        }

        /// <summary>
        /// Runs one catalog query for the selected tables and hands each row to the reader action.
        /// </summary>
        void Read(string strQuery, string strFilter, string strParameter, string strValue, Action<SqlDataReader> readRow)
        {
            using (var command = CreateCommand(string.Format(strQuery, strFilter)))
            {
                command.Parameters.AddWithValue(strParameter, strValue);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        readRow(reader);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the type text of a column as a model writes it, e.g. nvarchar(50), varchar(max),
        /// decimal(18,2), datetime2(3). Default precisions (datetime2(7), float(53)) are left out.
        /// </summary>
        static string GetDataType(string strType, short nMaxLength, byte nPrecision, byte nScale)
        {
            switch (strType.ToLowerInvariant())
            {
                case "char":
                case "varchar":
                case "binary":
                case "varbinary":
                    return strType + "(" + (nMaxLength == -1 ? "max" : nMaxLength.ToString(CultureInfo.InvariantCulture)) + ")";
                case "nchar":
                case "nvarchar":
                    return strType + "(" + (nMaxLength == -1 ? "max" : (nMaxLength / 2).ToString(CultureInfo.InvariantCulture)) + ")";
                case "decimal":
                case "numeric":
                    return strType + "(" + nPrecision.ToString(CultureInfo.InvariantCulture) + "," + nScale.ToString(CultureInfo.InvariantCulture) + ")";
                case "datetime2":
                case "datetimeoffset":
                case "time":
                    return nScale == 7 ? strType : strType + "(" + nScale.ToString(CultureInfo.InvariantCulture) + ")";
                case "float":
                    return nPrecision == 53 ? strType : strType + "(" + nPrecision.ToString(CultureInfo.InvariantCulture) + ")";
                default:
                    return strType;
            }
        }

        static Field GetField(Entity entity, string strName)
        {
            return entity.Fields.FirstOrDefault(f => string.Equals(f.Name, strName, StringComparison.OrdinalIgnoreCase));
        }

        static string GetString(SqlDataReader reader, int nOrdinal)
        {
            return reader.IsDBNull(nOrdinal) ? null : Convert.ToString(reader.GetValue(nOrdinal), CultureInfo.InvariantCulture);
        }

        #endregion

        #region helpers

        /// <summary>
        /// Creates the SQL command on the shared connection, or opens the provider's own
        /// connection on first use.
        /// </summary>
        SqlCommand CreateCommand(string strSQLText)
        {
            if (Connection == null)
            {
                Connection = new SqlConnection(Command.ConnectionString);
                Connection.Open();
            }

            var command = Connection.CreateCommand();
            command.CommandTimeout = Command.DefaultCommandTimeout;
            command.Transaction = Transaction;
            command.CommandText = strSQLText;
            return command;
        }

        /// <summary>
        /// Closes the connection if it was created by this provider.
        /// </summary>
        void ReleaseConnection()
        {
            if (PublicConnection || Connection == null)
                return;

            Connection.Dispose();
            Connection = null;
        }

        #endregion
    }
}
