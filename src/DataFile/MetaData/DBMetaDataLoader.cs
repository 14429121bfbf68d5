/*
 * Reads SQL Server catalog metadata for the tables in a Container and writes it onto the model
 * tables: columns, unique and primary keys, history-table flags and foreign keys. The first
 * LoadMetaData call runs batched queries grouped by mapped database schema. It applies each row as
 * it is read and also stores it in private row lists. Later calls reset the tables and replay
 * those lists without querying, except for tables whose names were never queried, which are
 * queried and appended to the cache. Columns are loaded before keys on every path, because keys
 * look their columns up by name on the model tables, and the provider's connection is released
 * after every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GalmeZo.Common;
using GalmeZo.DataFile.Database;
using GalmeZo.DataFile.Model;
using Microsoft.Data.SqlClient;

namespace GalmeZo.DataFile.MetaData
{
    /// <summary>
    /// Cache state lives on the instance and persists across calls, so a new instance queries the
    /// database again on its first LoadMetaData call.
    /// </summary>
    public class DBMetaDataLoader : IMetaDataLoader
    {
        // Metadata cache fields — filled on the first call,
        // then reused on subsequent calls to avoid redundant database round-trips.
        private bool _isCached;
        /// <summary>
        /// Names of every table whose metadata has been queried, compared case-insensitively;
        /// ApplyCachedMetaData uses it to find container tables that were never queried.
        /// </summary>
        private HashSet<string> _cachedTableNames;
        /// <summary>
        /// One entry per non-computed column row from the catalog, in read order: by table name,
        /// then column_id, within each schema batch.
        /// </summary>
        private List<CachedColumnInfo> _cachedColumns;
        /// <summary>
        /// One entry per key column of each unique index, with rows of the same index kept
        /// consecutive; replay depends on that order to rebuild multi-column keys.
        /// </summary>
        private List<CachedConstraintInfo> _cachedConstraints;
        /// <summary>
        /// Every user table name ending in Hst found in the database, not only those matching a
        /// container table, so later tables can be checked without a new query.
        /// </summary>
        private HashSet<string> _cachedHistoryTableNames;
        /// <summary>
        /// Decided once, on the first load; when false, no foreign key query runs and none are
        /// replayed, including for tables added later.
        /// </summary>
        private bool _cachedHasAnyForeignKeys;
        /// <summary>
        /// One entry per column pair of each enabled foreign key, ordered by parent table,
        /// constraint name and constraint column position.
        /// </summary>
        private List<CachedForeignKeyInfo> _cachedForeignKeys;

        /// <summary>
        /// Creates every query command and releases the connection at the end of LoadMetaData.
        /// </summary>
        internal SqlDataProvider Provider { get; set; }
        /// <summary>
        /// Supplies MapDBSchemas, the schema name pairs consulted by ReMapDBSchema.
        /// </summary>
        private Command Command { get; }

        public DBMetaDataLoader(Command command, SqlDataProvider provider)
        {
            if (command == null) throw new ArgumentNullException("command");
            if (provider == null) throw new ArgumentNullException("provider");
            Command = command;
            Provider = provider;
        }

        // Cached data for repeated calls
        private class CachedColumnInfo
        {
            /// <summary>
            /// Mirrors one row of the column query, with the .NET type and the Unicode and
            /// datetime2 flags already derived, so replay makes no SQLType calls.
            /// </summary>
            public string TableName { get; set; }
            public string ColumnName { get; set; }
            public int OrdinalPosition { get; set; }
            public Type DataType { get; set; }
            public bool IsUnicode { get; set; }
            public bool IsDateTime2 { get; set; }
            public bool IsIdentity { get; set; }
            public bool IsNullable { get; set; }
            public int MaxLength { get; set; }
            public string SqlTypeName { get; set; }
            public byte Precision { get; set; }
            public byte Scale { get; set; }
        }

        /// <summary>
        /// One row per key column; IsPrimaryKey and IsClustered repeat on each row of the same
        /// index.
        /// </summary>
        private class CachedConstraintInfo
        {
            public string TableName { get; set; }
            public string ConstraintName { get; set; }
            public bool IsPrimaryKey { get; set; }
            public string ColumnName { get; set; }
            public bool IsClustered { get; set; }
        }

        /// <summary>
        /// One row per column pair; the referenced table is kept by name and looked up in the
        /// container again on replay.
        /// </summary>
        private class CachedForeignKeyInfo
        {
            public string ParentTableName { get; set; }
            public string ConstraintName { get; set; }
            public string ParentColumnName { get; set; }
            public string ReferencedTableName { get; set; }
            public string ReferencedColumnName { get; set; }
        }

        public void LoadMetaData(Container container)
        {
            // The finally block runs after the cached branch, the first-load branch and also when
            // a query throws.
            try
            {
                // Reset mutable metadata state on existing tables before reuse.
                foreach (var table in container.Tables)
                    table.Reset();

                // _isCached becomes true only at the end of a complete first load, so if that load
                // throws, the next call starts over and replaces the cache lists.
                if (_isCached)
                {
                    // Repeated calls: apply from cache
                    ApplyCachedMetaData(container);
                    return;
                }

                // First call: query the metadata and cache it
                LoadAndCacheMetaData(container);
            }
            finally
            {
                // Release connection on all exit paths (including early returns)
                // so it returns to the pool for the next call.
                Provider.ReleaseConnection();
            }
        }

        /// <summary>
        /// Replaces all cache collections, discarding rows left by an earlier attempt that threw
        /// before finishing.
        /// </summary>
        private void LoadAndCacheMetaData(Container container)
        {
            // Initialize cache collections
            _cachedTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _cachedColumns = new List<CachedColumnInfo>();
            _cachedConstraints = new List<CachedConstraintInfo>();
            _cachedHistoryTableNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _cachedForeignKeys = new List<CachedForeignKeyInfo>();

            // Pre-cache all table names
            foreach (var table in container.Tables)
                _cachedTableNames.Add(table.Name);

            // Group tables by their mapped database schema
            var tablesBySchema = container.Tables
                .GroupBy(t => ReMapDBSchema(t.Schema), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The grouping key is the mapped schema compared case-insensitively, so a null schema
            // and "dbo" share one query. Within each group, columns load before unique keys
            // because key columns are found with GetColumn.
            foreach (var schemaGroup in tablesBySchema)
            {
                var strDBSchema = schemaGroup.Key;
                var tablesInSchema = schemaGroup.ToList();

                LoadColumnsBatchedAndCache(strDBSchema, tablesInSchema);
                LoadUniqueKeyConstraintsBatchedAndCache(strDBSchema, tablesInSchema);
            }

            // One database-wide query, not per schema.
            LoadExistsHistoryTablesAndCache(container.Tables);
            // Checked once for the whole database; if no enabled foreign key exists, the
            // per-schema foreign key queries are skipped.
            _cachedHasAnyForeignKeys = HasAnyForeignKeyConstraints();

            if (_cachedHasAnyForeignKeys)
            {
                // Runs only after every schema group's columns exist, since a foreign key's
                // referenced table may belong to another group.
                foreach (var schemaGroup in tablesBySchema)
                    LoadForeignKeyConstraintsBatchedAndCache(schemaGroup.Key, schemaGroup.ToList(), container);
            }

            _isCached = true;
        }

        /// <summary>
        /// Replays in the same order as the first load: columns, unique keys and history flags,
        /// then queries for never-seen tables, then foreign keys.
        /// </summary>
        private void ApplyCachedMetaData(Container container)
        {
            // Pre-cache table lookups to avoid repeated linear searches
            var tableDict = new Dictionary<string, Model.Table>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in container.Tables)
            {
                // When two container tables share a name ignoring case, only the first one
                // receives cached metadata.
                if (!tableDict.ContainsKey(t.Name))
                    tableDict[t.Name] = t;
            }

            // Apply columns from cache
            foreach (var col in _cachedColumns)
            {
                Model.Table table;
                // Cached rows for tables no longer in the container are skipped.
                if (tableDict.TryGetValue(col.TableName, out table))
                {
                    // Same calls and values as in LoadColumnsBatchedAndCache, so a replayed column
                    // matches a queried one.
                    var column = table.EnsureColumn(col.ColumnName, col.IsIdentity);
                    column.ApplySchemaData(col.ColumnName, col.OrdinalPosition, col.DataType, col.IsUnicode, col.IsDateTime2, col.MaxLength);
                    column.IsNullable = col.IsNullable;
                    column.SqlTypeName = col.SqlTypeName;
                    column.Precision = col.Precision;
                    column.Scale = col.Scale;
                }
            }

            // Apply constraints from cache
            {
                // Rebuilds each unique key by collecting rows until the (table, constraint) pair
                // changes, then flushing. Example: rows (T, PK_T, Id), (T, PK_T, Code), (T, UQ_T,
                // Name) give PK_T with Id and Code, flushed when UQ_T starts, and UQ_T is added
                // after the loop.
                string currentTable = null;
                string currentConstraint = null;
                bool isPrimaryKey = false;
                bool isClustered = false;
                var currentColumns = new List<Column>();

                foreach (var con in _cachedConstraints)
                {
                    // Plain string comparison, case-sensitive; rows of one index come from the
                    // same catalog name, so they match exactly.
                    if (con.TableName != currentTable || con.ConstraintName != currentConstraint)
                    {
                        // currentConstraint is null only before the first row, so nothing is
                        // flushed then.
                        if (currentConstraint != null)
                        {
                            Model.Table table;
                            if (tableDict.TryGetValue(currentTable, out table))
                                table.AddUniqueKeyConstraint(currentConstraint, isPrimaryKey, currentColumns, isClustered);
                        }

                        currentTable = con.TableName;
                        currentConstraint = con.ConstraintName;
                        isPrimaryKey = con.IsPrimaryKey;
                        isClustered = con.IsClustered;
                        currentColumns.Clear();
                    }

                    Model.Table t;
                    if (tableDict.TryGetValue(con.TableName, out t))
                    {
                        var column = t.GetColumn(con.ColumnName);
                        // A key column missing from the model table is left out of the key instead
                        // of stopping the replay.
                        if (column != null)
                            currentColumns.Add(column);
                    }
                }

                // Add the last constraint
                {
                    Model.Table table;
                    // The loop never flushes the final group because no later row changes the
                    // pair; with an empty cache currentConstraint stays null and nothing is added.
                    if (currentConstraint != null && tableDict.TryGetValue(currentTable, out table))
                    {
                        table.AddUniqueKeyConstraint(currentConstraint, isPrimaryKey, currentColumns, isClustered);
                    }
                }
            }

            // Apply history tables from cache
            foreach (var table in container.Tables)
            {
                // The set holds names read on the first load, so no query is needed here.
                var historyTableName = Model.Table.GetHistoryTableName(table.Name);
                if (_cachedHistoryTableNames.Contains(historyTableName))
                    table.HasHistoryTable = true;
            }

            // Load metadata for any tables added after the initial cache, before the cached
            // foreign keys are replayed, so their columns exist when a key references them.
            var cachedForeignKeyCount = _cachedForeignKeys.Count;
            // The count taken just above marks where rows appended by LoadUncachedTables begin.
            // Names are compared case-insensitively, so a table differing from a cached one only
            // in letter case counts as cached.
            var uncachedTables = container.Tables.Where(t => !_cachedTableNames.Contains(t.Name)).ToList();
            if (uncachedTables.Count > 0)
                LoadUncachedTables(uncachedTables, container);

            // Apply foreign keys from cache
            if (_cachedHasAnyForeignKeys)
            {
                // Same grouping as the unique keys, keyed on (parent table, constraint); the
                // referenced table is resolved once when each new group starts.
                string currentParentTable = null;
                string currentConstraint = null;
                var currentParentColumns = new List<Column>();
                Model.Table currentReferencedTable = null;
                var currentReferencedColumns = new List<Column>();

                // Rows cached by the load just above were already applied there.
                foreach (var fk in _cachedForeignKeys.Take(cachedForeignKeyCount))
                {
                    if (fk.ParentTableName != currentParentTable || fk.ConstraintName != currentConstraint)
                    {
                        // A constraint whose referenced table is not in the container is not
                        // added, and its rows collected no columns.
                        if (currentConstraint != null && currentReferencedTable != null)
                        {
                            Model.Table parentTable;
                            if (tableDict.TryGetValue(currentParentTable, out parentTable))
                                parentTable.AddForeignKeyConstraint(currentConstraint, currentParentColumns, currentReferencedTable, currentReferencedColumns);
                        }

                        currentParentTable = fk.ParentTableName;
                        currentConstraint = fk.ConstraintName;
                        currentParentColumns.Clear();
                        // FindTable is given only the table name, so the referenced table is found
                        // whatever its schema.
                        currentReferencedTable = container.FindTable(fk.ReferencedTableName);
                        currentReferencedColumns.Clear();
                    }

                    Model.Table t;
                    // Parent and referenced columns are appended in constraint_column_id order, so
                    // the two lists pair up by position.
                    if (currentReferencedTable != null && tableDict.TryGetValue(fk.ParentTableName, out t))
                    {
                        var parentColumn = t.GetColumn(fk.ParentColumnName);
                        if (parentColumn != null)
                            currentParentColumns.Add(parentColumn);

                        var referencedColumn = currentReferencedTable.GetColumn(fk.ReferencedColumnName);
                        if (referencedColumn != null)
                            currentReferencedColumns.Add(referencedColumn);
                    }
                }

                {
                    Model.Table parentTable;
                    // Flushes the last foreign key group, which the loop itself never reaches.
                    if (currentConstraint != null && currentReferencedTable != null && tableDict.TryGetValue(currentParentTable, out parentTable))
                    {
                        parentTable.AddForeignKeyConstraint(currentConstraint, currentParentColumns, currentReferencedTable, currentReferencedColumns);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the first-load steps for only the given tables, appending to the existing cache
        /// lists and applying rows directly. It adds nothing to the history name set and does not
        /// recheck whether foreign keys exist.
        /// </summary>
        private void LoadUncachedTables(List<Model.Table> uncachedTables, Container container)
        {
            // Add new table names to the cache
            foreach (var table in uncachedTables)
                _cachedTableNames.Add(table.Name);

            var tablesBySchema = uncachedTables
                .GroupBy(t => ReMapDBSchema(t.Schema), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Same order as the first load within each schema: columns before unique keys.
            foreach (var schemaGroup in tablesBySchema)
            {
                var strDBSchema = schemaGroup.Key;
                var tablesInSchema = schemaGroup.ToList();

                LoadColumnsBatchedAndCache(strDBSchema, tablesInSchema);
                LoadUniqueKeyConstraintsBatchedAndCache(strDBSchema, tablesInSchema);
            }

            // Check history tables for uncached tables
            foreach (var table in uncachedTables)
            {
                var historyTableName = Model.Table.GetHistoryTableName(table.Name);
                // Checked against the history names read on the first load; no new query runs
                // here.
                if (_cachedHistoryTableNames.Contains(historyTableName))
                    table.HasHistoryTable = true;
            }

            // Load foreign keys for uncached tables
            if (_cachedHasAnyForeignKeys)
            {
                // The whole container is passed so a new table's foreign keys can reference tables
                // cached earlier.
                foreach (var schemaGroup in tablesBySchema)
                    LoadForeignKeyConstraintsBatchedAndCache(schemaGroup.Key, schemaGroup.ToList(), container);
            }
        }

        /// <summary>
        /// Returns true when at least one enabled foreign key exists anywhere in the database,
        /// whatever its schema or table; TOP 1 limits the result to one row.
        /// </summary>
        private bool HasAnyForeignKeyConstraints()
        {
            var cmd = Provider.CreateCommand();
            cmd.CommandText = "SELECT TOP 1 1 FROM sys.foreign_keys WHERE is_disabled = 0";
            using (var reader = cmd.ExecuteReader())
            {
                return reader.HasRows;
            }
        }

        /// <summary>
        /// Turns a model schema name into the database schema used in queries. Null or blank gives
        /// "dbo"; otherwise the first MapDBSchemas pair whose Item1 matches case-insensitively
        /// supplies Item2, and an unmatched name is returned unchanged. Example: with the pair
        /// ("Sales", "sls"), "SALES" gives "sls" and "hr" stays "hr".
        /// </summary>
        private string ReMapDBSchema(string strDBSchema)
        {
            if (string.IsNullOrWhiteSpace(strDBSchema))
                return "dbo";

            foreach (var map in Command.MapDBSchemas)
            {
                if (map.Item1.Equals(strDBSchema, StringComparison.OrdinalIgnoreCase))
                    return map.Item2;
            }
            return strDBSchema;
        }

        // Load columns for all tables in a given schema in one query and cache the data
        private void LoadColumnsBatchedAndCache(string strSchema, List<Model.Table> tables)
        {
            // An empty list would produce IN (), which is invalid SQL, so it returns before
            // querying.
            if (tables == null || tables.Count == 0) return;

            // Create dictionary for O(1) table lookup instead of O(n) LINQ
            var tableDict = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
            // ToDictionary above throws ArgumentException if two tables in the group share a name
            // ignoring case. Names are inlined with single quotes doubled, e.g. O'Neil becomes
            // 'O''Neil', while the schema goes in as the @DBSchema parameter.
            var tableNames = string.Join(",", tables.Select(t => $"'{t.Name.Replace("'", "''")}'"));

            var cmd = Provider.CreateCommand();
            // Selects non-computed columns of user tables ('U') and views ('V'). sys.columns gives
            // max_length in bytes, so nchar and nvarchar are halved to characters: nvarchar(50)
            // reports 100 and becomes 50, while -1 for max is kept by the > 0 test.
            cmd.CommandText = $@"SELECT o.name AS TableName, c.name AS ColumnName, c.column_id, d.name AS DataType, c.is_identity, c.is_nullable,
                                 CASE WHEN d.name IN ('nchar', 'nvarchar') AND c.max_length > 0 THEN c.max_length / 2 ELSE c.max_length END AS MaxLength,
                                 d.name AS SqlTypeName, c.precision, c.scale
                                 FROM sys.columns c
                                 JOIN sys.objects o ON c.object_id = o.object_id
                                 JOIN sys.types d ON c.user_type_id = d.user_type_id
                                 WHERE o.type IN ('U', 'V') AND c.is_computed = 0 AND o.schema_id = SCHEMA_ID(@DBSchema) AND o.name IN ({tableNames})
                                 ORDER BY o.name, c.column_id";
            cmd.Parameters.AddWithValue("@DBSchema", strSchema);

            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var tableName = reader.GetString(0);
                    var columnName = reader.GetString(1);
                    var ordinalPosition = reader.GetInt32(2);
                    var sqlDataTypeName = reader.GetString(3);
                    var isIdentity = reader.GetBoolean(4);
                    var isNullable = reader.GetBoolean(5);
                    var maxLength = reader.GetInt32(6);
                    var sqlTypeName = reader.GetString(7);
                    // precision and scale are tinyint in sys.columns, hence GetByte.
                    var precision = reader.GetByte(8);
                    var scale = reader.GetByte(9);

                    var type = SQLType.ConvertToType(sqlDataTypeName);
                    bool unicode = SQLType.IsUnicode(sqlDataTypeName);
                    bool datetime2 = SQLType.IsDataTime2(sqlDataTypeName);

                    // Cache the column data
                    _cachedColumns.Add(new CachedColumnInfo
                    {
                        TableName = tableName,
                        ColumnName = columnName,
                        OrdinalPosition = ordinalPosition,
                        DataType = type,
                        IsUnicode = unicode,
                        IsDateTime2 = datetime2,
                        IsIdentity = isIdentity,
                        IsNullable = isNullable,
                        MaxLength = maxLength,
                        SqlTypeName = sqlTypeName,
                        Precision = precision,
                        Scale = scale
                    });

                    // Apply to current tables using dictionary lookup
                    Model.Table table;
                    // Every row is cached before this lookup, but only a matching table gets the
                    // column applied.
                    if (tableDict.TryGetValue(tableName, out table))
                    {
                        var column = table.EnsureColumn(columnName, isIdentity);
                        column.ApplySchemaData(columnName, ordinalPosition, type, unicode, datetime2, maxLength);
                        column.IsNullable = isNullable;
                        column.SqlTypeName = sqlTypeName;
                        column.Precision = precision;
                        column.Scale = scale;
                    }
                }
            }
        }

        // Load unique keys for all tables in a given schema in one query and cache the data
        private void LoadUniqueKeyConstraintsBatchedAndCache(string strSchema, List<Model.Table> tables)
        {
            // Returns early for an empty list, which would otherwise produce an invalid IN ()
            // clause.
            if (tables == null || tables.Count == 0) return;

            // Create dictionary for O(1) table lookup instead of O(n) LINQ
            var tableDict = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
            var tableNames = string.Join(",", tables.Select(t => $"'{t.Name.Replace("'", "''")}'"));

            var cmd = Provider.CreateCommand();
            // One row per key column of each enabled unique index, excluding included columns;
            // i.type 1 is a clustered index. Ordering by table, index name and key_ordinal keeps
            // each index's rows together and in key order, which the grouping below relies on.
            cmd.CommandText = $@"SELECT o.name AS TableName, i.name AS ConstraintName, i.is_primary_key, c.name AS ColumnName, CAST(CASE WHEN i.type = 1 THEN 1 ELSE 0 END AS bit) AS IsClustered
                                 FROM sys.index_columns ic
                                 JOIN sys.indexes i ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                                 JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                                 JOIN sys.objects o ON ic.object_id = o.object_id
                                 WHERE ic.is_included_column = 0 AND i.is_unique = 1 AND i.is_disabled = 0
                                 AND o.type IN ('U', 'V') AND o.schema_id = SCHEMA_ID(@DBSchema) AND o.name IN ({tableNames})
                                 ORDER BY o.name, i.name, ic.key_ordinal";
            cmd.Parameters.AddWithValue("@DBSchema", strSchema);

            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                // Groups streamed rows the same way ApplyCachedMetaData replays them: columns
                // collect until the (table, constraint) pair changes, then the finished key is
                // added.
                string currentTable = null;
                string currentConstraint = null;
                bool isPrimaryKey = false;
                bool isClustered = false;
                var currentColumns = new List<Column>();

                while (reader.Read())
                {
                    var tableName = reader.GetString(0);
                    var constraintName = reader.GetString(1);
                    var isPrimary = reader.GetBoolean(2);
                    var columnName = reader.GetString(3);
                    var clustered = reader.GetBoolean(4);

                    // Cache the constraint data
                    _cachedConstraints.Add(new CachedConstraintInfo
                    {
                        TableName = tableName,
                        ConstraintName = constraintName,
                        IsPrimaryKey = isPrimary,
                        ColumnName = columnName,
                        IsClustered = clustered
                    });

                    if (tableName != currentTable || constraintName != currentConstraint)
                    {
                        // Save previous constraint (using dictionary lookup)
                        if (currentConstraint != null)
                        {
                            Model.Table table;
                            if (tableDict.TryGetValue(currentTable, out table))
                                table.AddUniqueKeyConstraint(currentConstraint, isPrimaryKey, currentColumns, isClustered);
                        }

                        // Start new constraint
                        currentTable = tableName;
                        currentConstraint = constraintName;
                        isPrimaryKey = isPrimary;
                        isClustered = clustered;
                        currentColumns.Clear();
                    }

                    Model.Table table2;
                    // GetColumn finds columns loaded for this schema group by the column query,
                    // which runs first; a key column the model lacks is left out of the key.
                    if (tableDict.TryGetValue(tableName, out table2))
                    {
                        var column = table2.GetColumn(columnName);
                        if (column != null)
                            currentColumns.Add(column);
                    }
                }

                // Add the last constraint (using dictionary lookup)
                {
                    Model.Table table;
                    // Adds the final group, which the loop never flushes; with no rows
                    // currentConstraint is still null and nothing is added.
                    if (currentConstraint != null && tableDict.TryGetValue(currentTable, out table))
                    {
                        table.AddUniqueKeyConstraint(currentConstraint, isPrimaryKey, currentColumns, isClustered);
                    }
                }
            }
        }

        // Load exists history tables and cache the data
        private void LoadExistsHistoryTablesAndCache(IEnumerable<Model.Table> tables)
        {
            // Create dictionary for O(1) table lookup instead of O(n) LINQ
            var tableDict = new Dictionary<string, Model.Table>(StringComparer.OrdinalIgnoreCase);
            // Maps each table's history table name to the table; if two tables yield the same
            // history name, the later one wins.
            foreach (var table in tables)
            {
                var historyTableName = Model.Table.GetHistoryTableName(table.Name);
                tableDict[historyTableName] = table;
            }
            // With no tables there is nothing to flag, so the query is skipped and the history set
            // stays empty.
            if (tableDict.Count == 0) return;

            var cmd = Provider.CreateCommand();
            // Lists user tables in every schema whose name ends in Hst; matching to model tables
            // is by name only.
            cmd.CommandText = $@"SELECT t.name FROM sys.tables t WHERE t.type = 'U' AND t.name LIKE '%Hst'";
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    var historyTableName = reader.GetString(0);

                    // Cache the history table name
                    _cachedHistoryTableNames.Add(historyTableName);

                    Model.Table table;
                    // Only history names derived from a container table set the flag; the rest
                    // stay in the cache set for tables added later.
                    if (tableDict.TryGetValue(historyTableName, out table))
                    {
                        table.HasHistoryTable = true;
                    }
                }
            }
        }

        // Load foreign key constraints for all tables in a given schema in one query and cache the data
        private void LoadForeignKeyConstraintsBatchedAndCache(string strSchema, List<Model.Table> tables, Container container)
        {
            // Returns early for an empty list, which would otherwise produce an invalid IN ()
            // clause.
            if (tables == null || tables.Count == 0) return;

            // Create dictionary for O(1) table lookup instead of O(n) LINQ
            var tableDict = tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
            var tableNames = string.Join(",", tables.Select(t => $"'{t.Name.Replace("'", "''")}'"));

            var cmd = Provider.CreateCommand();
            // One row per column pair of each enabled foreign key whose parent table is in this
            // schema and list; the referenced table may be in any schema, and views are excluded
            // by the sys.tables joins.
            cmd.CommandText = $@"SELECT tp.name AS ParentTable, f.name AS ConstraintName, cp.name AS ParentColumn, tr.name AS ReferencedTable, cr.name AS ReferencedColumn
                                 FROM sys.foreign_key_columns fc
                                 JOIN sys.foreign_keys f ON fc.constraint_object_id = f.object_id
                                 JOIN sys.columns cp ON fc.parent_object_id = cp.object_id AND fc.parent_column_id = cp.column_id
                                 JOIN sys.columns cr ON fc.referenced_object_id = cr.object_id AND fc.referenced_column_id = cr.column_id
                                 JOIN sys.tables tp ON f.parent_object_id = tp.object_id
                                 JOIN sys.tables tr ON f.referenced_object_id = tr.object_id
                                 WHERE f.is_disabled = 0 AND tp.schema_id = SCHEMA_ID(@DBSchema) AND tp.name IN ({tableNames})
                                 ORDER BY tp.name, f.name, fc.constraint_column_id";
            cmd.Parameters.AddWithValue("@DBSchema", strSchema);

            using (var reader = cmd.ExecuteReader())
            {
                // Same grouping as the unique keys, keyed on (parent table, constraint), with the
                // referenced table resolved when each group starts.
                string currentParentTable = null;
                string currentConstraint = null;
                var currentParentColumns = new List<Column>();
                Model.Table currentReferencedTable = null;
                var currentReferencedColumns = new List<Column>();

                while (reader.Read())
                {
                    var parentTable = reader.GetString(0);
                    var constraintName = reader.GetString(1);
                    var parentColumnName = reader.GetString(2);
                    var referencedTableName = reader.GetString(3);
                    var referencedColumnName = reader.GetString(4);

                    // Cache the foreign key constraint data
                    _cachedForeignKeys.Add(new CachedForeignKeyInfo
                    {
                        ParentTableName = parentTable,
                        ConstraintName = constraintName,
                        ParentColumnName = parentColumnName,
                        ReferencedTableName = referencedTableName,
                        ReferencedColumnName = referencedColumnName
                    });

                    if (parentTable != currentParentTable || constraintName != currentConstraint)
                    {
                        // Save previous constraint (using dictionary lookup for parent table)
                        if (currentConstraint != null && currentReferencedTable != null)
                        {
                            Model.Table table;
                            if (tableDict.TryGetValue(currentParentTable, out table))
                                table.AddForeignKeyConstraint(currentConstraint, currentParentColumns, currentReferencedTable, currentReferencedColumns);
                        }

                        // Start new constraint
                        currentParentTable = parentTable;
                        currentConstraint = constraintName;
                        currentParentColumns.Clear();
                        // Resolved through the container rather than tableDict, because the
                        // referenced table is usually outside this batch; if it is absent, the
                        // constraint's rows are cached but no key is added.
                        currentReferencedTable = container.FindTable(referencedTableName);
                        currentReferencedColumns.Clear();
                    }

                    // Find the columns by name (using dictionary lookup for current table)
                    Model.Table currentTable;
                    // Parent and referenced columns are appended in constraint_column_id order, so
                    // the two lists line up by position.
                    if (currentReferencedTable != null && tableDict.TryGetValue(parentTable, out currentTable))
                    {
                        var parentColumn = currentTable.GetColumn(parentColumnName);
                        if (parentColumn != null)
                            currentParentColumns.Add(parentColumn);

                        var referencedColumn = currentReferencedTable.GetColumn(referencedColumnName);
                        if (referencedColumn != null)
                            currentReferencedColumns.Add(referencedColumn);
                    }
                }

                // Add the last constraint (using dictionary lookup for parent table)
                {
                    Model.Table parentTable;
                    // Adds the final foreign key, which the loop never flushes; with no rows, or
                    // with no referenced table found, nothing is added.
                    if (currentConstraint != null && currentReferencedTable != null && tableDict.TryGetValue(currentParentTable, out parentTable))
                    {
                        parentTable.AddForeignKeyConstraint(currentConstraint, currentParentColumns, currentReferencedTable, currentReferencedColumns);
                    }
                }
            }
        }
    }
}
