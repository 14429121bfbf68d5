/*
 * Builds T-SQL script text in one StringBuilder: SELECTs that load records, insert, update and
 * delete statements for records and changes, upserts with history rows, constraint and index
 * toggling, and deduplication of a temp table against its target table. Every public writer goes
 * through the same low-level helpers (Write, WriteStartOfLine, WriteLine, WriteName, WriteValue),
 * which append to SQLStatement at the current Indent depth. BeginNewList and WriteListSeparator
 * share one flag, so a separator is written only between items. Column values pass through
 * GetContainerValue, which replaces the audit columns CrtDat, CrtUsr, UpdDat, UpdUsr and DelDat
 * according to the record's action. When UseGetDateFunction is set, date stamps are written as
 * @CURRENTDATE, so WriteCurrentDateVariable must be emitted before any statement that uses them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Constraints;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Database
{
    /// <summary>
    ///     Base class for generating Sql script
    /// </summary>
    public class SqlWriter
    {
        // Indentation characters for each level - default is 4 spaces
        private const string INDENT_CHARACTERS = "    ";

        private class GetDateFunction
        {
            public override string ToString()
            {
                return CURRENTDATE;
            }
        }

        /// <summary>
        /// A single shared instance. GetContainerValue and the delete writer use it in place of
        /// CurrentDateTime when UseGetDateFunction is true.
        /// </summary>
        private static readonly GetDateFunction GETDATE = new GetDateFunction(); 

        /// <summary>
        /// The name of the T-SQL variable that WriteCurrentDateVariable declares.
        /// WriteHistoryInsertStatement and WriteHistorySelectColumns also write it directly,
        /// whatever UseGetDateFunction says.
        /// </summary>
        private const string CURRENTDATE = "@CURRENTDATE";

        /// <summary>
        /// Nesting depth. WriteStartOfLine and indented WriteLine calls prepend one
        /// INDENT_CHARACTERS per level. Writers raise it after a BEGIN and lower it before the
        /// matching END, so the two must stay paired.
        /// </summary>
        private int Indent { get; set; } = 0;
        public bool UseGetDateFunction { get; set; }
        /// <summary>
        /// Set once in the constructor, so every literal date stamp in one script carries the same
        /// value.
        /// </summary>
        protected DateTime CurrentDateTime { get; }
        /// <summary>
        /// The user written to CrtUsr and UpdUsr. It is also embedded, with its quotes escaped, in
        /// the dynamic SQL of WriteAdoptSourcePrimaryKeys.
        /// </summary>
        public string CrtUpdUser { get; }
        /// <summary>
        /// The buffer that receives every write. Its text comes after any SqlBatches in the output.
        /// </summary>
        protected StringBuilder SQLStatement { get; }

        /// <summary>
        /// Finished batches. ToString and WriteTo write each one followed by a GO line, ahead of
        /// the current buffer.
        /// </summary>
        List<string> SqlBatches { get; }

        public bool IsEmpty
        {
            get
            {
                // True only when there are no batches and nothing has been written. WriteRecord
                // relies on this, using a scratch writer, to learn whether any non-key column
                // would be updated.
                return (SqlBatches == null || !SqlBatches.Any()) && SQLStatement.Length == 0;
            }
        }

        /// <summary>
        /// Enumerates all separate batches (separated by 'GO')
        /// </summary>
        public IEnumerable<string> Batches
        {
            // The sequence is lazy and adds no GO lines. The current buffer is yielded last, and
            // only when it is not empty.
            get
            {
                if (SqlBatches != null)
                {
                    foreach (var batch in SqlBatches)
                    {
                        yield return batch;    
                    }
                }
                if (SQLStatement.Length > 0)
                {
                    yield return SQLStatement.ToString();
                }
            }

        }
        /// <summary>
        /// Uses the current local time as the fixed stamp for every date this writer produces.
        /// </summary>
        public SqlWriter(string? crtUpdUser = null) : this(DateTime.Now, crtUpdUser)
        {
        }

        public SqlWriter(DateTime dtCurrentDateTime, string? crtUpdUser = null)
        {
            SQLStatement = new StringBuilder();
            SqlBatches = new List<string>();
            CurrentDateTime = dtCurrentDateTime;
            // A null user falls back to a fixed account name.
            CrtUpdUser = crtUpdUser ?? "EXAMPLE\\scriptuser";
        }

        /// <summary>
        /// Produces the same text as ToString, but streams it: each batch, then a GO line, then the
        /// unterminated current buffer.
        /// </summary>
        public void WriteTo(TextWriter textWriter)
        {
            if (SqlBatches != null)
            {
                foreach (var batch in SqlBatches)
                {
                    textWriter.WriteLine(batch);
                    textWriter.WriteLine("GO");
                }
            }
            textWriter.Write(SQLStatement.ToString());
        }

        /// <summary>
        /// SqlBatches is always set by the constructor, so in practice the else branch runs and
        /// batches come first, each followed by GO.
        /// </summary>
        public override string ToString()
        {
            if (SqlBatches == null)
            {
                return SQLStatement.ToString();
            }
            else
            {
                StringBuilder result = new StringBuilder();
                foreach (var batch in SqlBatches)
                {
                    result.AppendLine(batch);
                    result.AppendLine("GO");
                }
                result.Append(SQLStatement);
                return result.ToString();
            }
        }

        /// <summary>
        /// Record retrieval info
        /// </summary>
        /// <param name="strOrderBy">If null, order by the key columns. If not null but empty, no order by.</param>
        public void WriteLoadRecordScript(Set set, string strSource, string strOrderBy, IReadOnlyList<Column> mappedColumns,
            IReadOnlyList<int> keyColumnIndices, bool bIgnoreRecordsFromXmlInDB)
        {
            // Write retrieval info
            WriteStartOfLine("SELECT ");
            // Builds "SELECT [c1], [c2] FROM source". The list flag is reset here, so the first
            // column gets no ", " before it.
            BeginNewList();
            foreach (var column in mappedColumns)
            {
                WriteListSeparator(", ");
                WriteName(column.Name);
            }
            Write(" FROM ");
            Write(strSource);
            // The set's filter text is inserted verbatim. An empty or null filter adds no
            // condition.
            string strFilter = set.GetEvaluatedFilter();
            bool bIsFilterNullOrEmpty = string.IsNullOrEmpty(strFilter);
            // Records are treated as absent when the caller asks to ignore them or the set has
            // none. Then only the filter, if any, restricts the rows.
            bool bIsRecordsEmpty = bIgnoreRecordsFromXmlInDB || set.Records.Count <= 0;
            if ((!bIsFilterNullOrEmpty || !bIsRecordsEmpty))
            {
                // With both parts present, each is wrapped separately. For filter "Active = 1" and
                // records keyed by Id 5 and 7 the result is " WHERE (Active = 1) OR ([Id] = 5 OR
                // [Id] = 7)". With the filter alone it is " WHERE Active = 1".
                bool bEncloseFilteAndRecordsIndependently = !bIsFilterNullOrEmpty && !bIsRecordsEmpty;

                Write(" WHERE ");
                if (bEncloseFilteAndRecordsIndependently)
                {
                    Write("(");
                }

                if (!bIsFilterNullOrEmpty)
                {
                    Write(strFilter);
                }
                if (bEncloseFilteAndRecordsIndependently)
                {
                    Write(") OR (");
                }
                if (!bIsRecordsEmpty)
                {
                    // Resets the list flag so the first record is not preceded by " OR ". The key
                    // columns of one record are joined with " AND ", which binds tighter than OR
                    // in SQL, so [A] = 1 AND [B] = 2 OR [A] = 3 AND [B] = 4 needs no inner
                    // parentheses.
                    BeginNewList();
                    foreach (var record in set.Records)
                    {
                        WriteListSeparator(" OR ");
                        for (int i = 0; i < keyColumnIndices.Count; i++)
                        {
                            if (i > 0)
                            {
                                Write(" AND ");
                            }

                            // keyColumnIndices holds positions in mappedColumns, not in the
                            // table's column list.
                            Column column = mappedColumns[keyColumnIndices[i]];
                            // The value goes through the action-dependent audit overrides. A key
                            // column whose value comes back null cannot be matched, so the whole
                            // script fails.
                            object? oValue = GetContainerValue(record, column, false);
                            if (oValue == null)
                            {
                                throw new Exception("Missing primary key value in container '" + set.Data.FileName + "'");
                            }

                            WriteName(column.Name);
                            Write(" = ");
                            WriteValue(oValue, column);
                        }
                    }
                }
                if (bEncloseFilteAndRecordsIndependently)
                {
                    Write(")");
                }
            }

            // The condition holds for a null or a non-empty order string. Null orders by the key
            // columns in keyColumnIndices order, an empty string writes no ORDER BY, and any other
            // text is inserted verbatim.
            if (!string.IsNullOrEmpty(strOrderBy) || strOrderBy == null)
            {
                // Write order by
                Write(" ORDER BY ");
                if (!string.IsNullOrEmpty(strOrderBy))
                {
                    Write(strOrderBy);
                }
                else
                {
                    BeginNewList();
                    // Maps each key index back to its column, so the order follows
                    // keyColumnIndices.
                    foreach (var column in keyColumnIndices.Select(t => mappedColumns[t]))
                    {
                        WriteListSeparator(", ");
                        WriteName(column.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Writes NOCHECK only for foreign keys whose table is also the referenced table.
        /// WriteEnableSelfReferencingFKs writes the matching CHECK for the same set of constraints.
        /// </summary>
        public void WriteDisableSelfReferencingFKs(Table table)
        {
            foreach (ForeignKeyConstraint constraint in table.Constraints.OfType<ForeignKeyConstraint>().Where(c => c.Table == c.ReferencedTable))
            {
                WriteLine("ALTER TABLE [" + table.Schema + "].[" + table.Name + "] NOCHECK CONSTRAINT [" + constraint.Name + "]");
            }
        }

        /// <summary>
        /// Re-enables exactly the constraints that WriteDisableSelfReferencingFKs selects. Plain
        /// CHECK CONSTRAINT does not re-validate rows written while the constraint was off.
        /// </summary>
        public void WriteEnableSelfReferencingFKs(Table table)
        {
            foreach (ForeignKeyConstraint constraint in table.Constraints.OfType<ForeignKeyConstraint>().Where(c => c.Table == c.ReferencedTable))
            {
                WriteLine("ALTER TABLE [" + table.Schema + "].[" + table.Name + "] CHECK CONSTRAINT [" + constraint.Name + "]");
            }
        }

        /// <summary>
        /// Selects only unique constraints that are neither the primary key nor clustered.
        /// Disabling a clustered index in SQL Server makes the whole table unreadable, and
        /// WriteRebuildUniqueNonPKIndexes brings the selected ones back.
        /// </summary>
        public void WriteDisableUniqueNonPKIndexes(Table table)
        {
            foreach (UniqueKeyConstraint constraint in table.Constraints.OfType<UniqueKeyConstraint>().Where(c => !c.IsPrimaryKey && !c.IsClustered))
            {
                WriteLine("ALTER INDEX [" + constraint.Name + "] ON [" + table.Schema + "].[" + table.Name + "] DISABLE");
            }
        }

        /// <summary>
        /// REBUILD re-enables each index that WriteDisableUniqueNonPKIndexes disabled. It fails if
        /// the data written in between contains duplicate keys.
        /// </summary>
        public void WriteRebuildUniqueNonPKIndexes(Table table)
        {
            foreach (UniqueKeyConstraint constraint in table.Constraints.OfType<UniqueKeyConstraint>().Where(c => !c.IsPrimaryKey && !c.IsClustered))
            {
                WriteLine("ALTER INDEX [" + constraint.Name + "] ON [" + table.Schema + "].[" + table.Name + "] REBUILD");
            }
        }

        // For each unique index that is not the primary key and not made of identity columns only, existing rows
        // matching the temp table on the unique key adopt the temp table's primary key, only the first row per
        // unique key is kept in the temp table, and temp rows whose unique key already exists in the table under
        // a primary key that is not in the temp table are removed.
        public void WriteDeduplicateTempTableForUniqueIndexes(Table table, string strTempTableName)
        {
            // Every generated match compares primary keys, so a table without one gets no
            // deduplication.
            if (table.PrimaryKeyConstraint == null)
            {
                return;
            }

            // Unique constraints made only of identity columns are skipped. Identity values are
            // not written by the insert writers, so temp rows give them nothing to match on.
            foreach (var uniqueConstraint in table.Constraints.OfType<UniqueKeyConstraint>().Where(c => !c.IsPrimaryKey &&
                !c.Columns.All(col => col.IsIdentity)))
            {
                // For primary key Id and unique key Code this gives "[Code]", pk match "t.[Id] =
                // tmp.[Id]", unique match "t.[Code] = tmp.[Code]", and pk difference "t.[Id] !=
                // tmp.[Id]". Multi-column keys join their parts with AND, or with OR for the
                // difference.
                string strUniqueColumns = string.Join(", ", uniqueConstraint.Columns.Select(c => "[" + c.Name + "]"));
                string strPKMatch = string.Join(" AND ", table.PrimaryKeyConstraint.Columns.Select(c => "t.[" + c.Name + "] = tmp.[" + c.Name + "]"));
                string strUniqueMatch = string.Join(" AND ", uniqueConstraint.Columns.Select(c => "t.[" + c.Name + "] = tmp.[" + c.Name + "]"));
                // True for temp rows whose primary key is not yet in the target table, which are
                // the only rows that may hand their key to an existing row.
                string notMatchesPK = "NOT EXISTS (SELECT 1 FROM [" + table.Schema + "].[" + table.Name + "] t WHERE " + strPKMatch + ")";
                string uniqueJoin = strUniqueMatch;
                string pkDiffers = string.Join(" OR ", table.PrimaryKeyConstraint.Columns.Select(c => "t.[" + c.Name + "] != tmp.[" + c.Name + "]"));

                // Existing rows that match on the unique key but have a different primary key take over the
                // primary key from the temp table, together with the rows referencing them.
                WriteAdoptSourcePrimaryKeys(table, strTempTableName, notMatchesPK, uniqueJoin, pkDiffers);

                // Numbers the temp rows within each unique key group and deletes all but the
                // first. ORDER BY (SELECT 0) imposes no order, so which duplicate survives is not
                // determined. The leading semicolon ends the previous statement, as WITH requires.
                WriteLine(";WITH CTE AS (SELECT *, ROW_NUMBER() OVER (PARTITION BY " + strUniqueColumns + " ORDER BY (SELECT 0)) AS _rn FROM [" + table.Schema + "].[" + strTempTableName + "]) DELETE FROM CTE WHERE _rn > 1");
                // Remove temp rows whose unique key exists in the table under a primary key that is not in the temp table
                string existInOtherPair = string.Join(" AND ", table.PrimaryKeyConstraint.Columns.Select(c => "s.[" + c.Name + "] = t.[" + c.Name + "]"));
                // A temp row is dropped when the target already holds its unique key under a
                // primary key that no temp row carries. Keeping that row would make the later
                // insert break the unique index.
                WriteLine("DELETE tmp FROM [" + table.Schema + "].[" + strTempTableName + "] tmp WHERE EXISTS (SELECT 1 FROM [" + table.Schema + "].[" + table.Name + "] t WHERE " + strUniqueMatch + " AND NOT EXISTS (SELECT 1 FROM [" + table.Schema + "].[" + strTempTableName + "] s WHERE " + existInOtherPair + "))");
            }
        }


        // Rows of the table that match a temp row on the unique key but have a different primary key take over the
        // primary key of the temp row:
        // - the foreign keys referencing the table are disabled and the referencing child rows are updated,
        // - the table's own foreign keys are disabled and the primary keys are updated,
        // - all constraints disabled here are enabled again afterwards.
        private void WriteAdoptSourcePrimaryKeys(Table table, string strTempTableName, string notMatchesPK, string uniqueJoin, string pkDiffers)
        {
            // The schema-qualified, bracketed table name used inside the generated SQL.
            string strTableRef = "[" + table.Schema + "].[" + table.Name + "]";
            // The quotes are doubled because this text sits inside the N'...' literal passed to
            // the outer sp_executesql.
            string strTableRefObj = "OBJECT_ID(''" + table.Schema + "." + table.Name + "'')";

            // Primary key columns of the table and foreign key columns of child rows take the temp table values
            var pkCols = table.PrimaryKeyConstraint.Columns;
            // SET list for the parent update: each primary key column takes the temp row's value.
            // For key Id this gives "t.[Id] = tmp.[Id]".
            string setParentPkCols = string.Join(", ", pkCols.Select(c => "t.[" + c.Name + "] = tmp.[" + c.Name + "]"));
            bool hasUpdDat = table.Columns.Any(c => c.Name.Equals("UpdDat", System.StringComparison.OrdinalIgnoreCase));
            bool hasUpdUsr = table.Columns.Any(c => c.Name.Equals("UpdUsr", System.StringComparison.OrdinalIgnoreCase));
            // When the table has audit columns, the adopted row is also stamped. The user's quotes
            // are doubled here and again at the escape step below, because the text passes through
            // two literal levels.
            if (hasUpdDat) { setParentPkCols += ", t.[UpdDat] = GETDATE()"; }
            if (hasUpdUsr) { setParentPkCols += ", t.[UpdUsr] = '" + CrtUpdUser.Replace("'", "''") + "'"; }
            // These fragments are spliced into a string that the outer dynamic SQL builds. fc{i}
            // and cp{i} are per-column catalog aliases, so for i = 0 the child's FK column named
            // by fc0 is set to tmp's column named by the referenced column cp0.
            string setChildPkCols = string.Join(", ", pkCols.Select((c, i) =>
                string.Format("'' + QUOTENAME(fc{0}.name) + '' = tmp.'' + QUOTENAME(cp{1}.name) + ''", i, i)));
            // Joins each child row to its parent row through the same column pairs, using the
            // parent's current key before it is changed.
            string childWhereParentFk = string.Join(" AND ", pkCols.Select((c, i) =>
                string.Format("child.'' + QUOTENAME(fc{0}.name) + '' = t.'' + QUOTENAME(cp{1}.name) + ''", i, i)));
            // Decided per referencing table from sys.columns when the dynamic SQL runs, so only
            // child tables that have UpdDat get it stamped.
            string strChildHasUpdDat = "+ CASE WHEN EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = fk.parent_object_id AND c.name = N''UpdDat'') THEN N'', child.[UpdDat] = GETDATE()'' ELSE N'''' END ";
            string strUpdUsrEsc = CrtUpdUser.Replace("'", "''''''''");
            // The user literal sits three quoting levels deep, which is why the surrounding quotes
            // are quadrupled and then sextupled, and a quote in the user becomes eight.
            string strChildHasUpdUsr = "+ CASE WHEN EXISTS (SELECT 1 FROM sys.columns c WHERE c.object_id = fk.parent_object_id AND c.name = N''UpdUsr'') THEN N'', child.[UpdUsr] = ''''" + strUpdUsrEsc + "'''''' ELSE N'''' END ";
            // For each key position i, fc{i} resolves the child's column and cp{i} the referenced
            // parent column of foreign key column fkc{i}.
            string strColJoins = string.Join(" ", pkCols.Select((c, i) =>
                string.Format("JOIN sys.columns fc{0} ON fkc{1}.parent_object_id = fc{2}.object_id AND fkc{3}.parent_column_id = fc{4}.column_id ", i, i, i, i, i) +
                string.Format("JOIN sys.columns cp{0} ON fkc{1}.referenced_object_id = cp{2}.object_id AND fkc{3}.referenced_column_id = cp{4}.column_id", i, i, i, i, i)));
            // Position i is tied to constraint_column_id i + 1. With a two-column key, fkc0 takes
            // FK column 1 and fkc1 takes column 2. Because these are inner joins, a foreign key
            // with fewer columns than the key yields no row and no UPDATE.
            string strFkColJoins = string.Join(" ", pkCols.Select((c, i) =>
                string.Format("JOIN sys.foreign_key_columns fkc{0} ON fk.object_id = fkc{1}.constraint_object_id AND fkc{2}.constraint_column_id = {3}", i, i, i, i + 1)));

            // Escape single quotes for use inside sp_executesql literal
            string strUniqueJoinEsc = uniqueJoin.Replace("'", "''");
            string strNotMatchesPKEsc = notMatchesPK.Replace("'", "''");
            string strPkDiffersEsc = pkDiffers.Replace("'", "''");
            string strSetParentPkColsEsc = setParentPkCols.Replace("'", "''");

            // The outer IF runs the work only when some temp row with a new key matches an
            // existing row on the unique key. It then disables the enabled referencing foreign
            // keys, repoints child rows while they still join on the old parent key, disables the
            // table's own enabled foreign keys, and updates the parent keys. The enable statements
            // are collected alongside and run last, so constraints that were already disabled stay
            // disabled.
            WriteLine("EXEC sp_executesql N'\r\n" +
                "IF EXISTS (SELECT 1 FROM [" + table.Schema + "].[" + strTempTableName + "] tmp WHERE " + strNotMatchesPKEsc + " AND EXISTS (SELECT 1 FROM " + strTableRef + " t WHERE " + strUniqueJoinEsc + " AND (" + strPkDiffersEsc + ")))\r\n" +
                "BEGIN\r\n" +
                "    DECLARE @adoptSql NVARCHAR(MAX) = N'''';\r\n" +
                "    DECLARE @enableRefSql NVARCHAR(MAX) = N'''';\r\n" +
                "    DECLARE @enableOwnSql NVARCHAR(MAX) = N'''';\r\n" +
                "    SELECT @adoptSql += N''ALTER TABLE '' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N''.'' + QUOTENAME(t.name) + N'' NOCHECK CONSTRAINT '' + QUOTENAME(fk.name) + N'';'' + CHAR(10),\r\n" +
                "        @enableRefSql += N''ALTER TABLE '' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N''.'' + QUOTENAME(t.name) + N'' CHECK CONSTRAINT '' + QUOTENAME(fk.name) + N'';'' + CHAR(10)\r\n" +
                "    FROM sys.foreign_keys fk JOIN sys.tables t ON fk.parent_object_id = t.object_id\r\n" +
                "    WHERE fk.referenced_object_id = " + strTableRefObj + " AND fk.is_disabled = 0;\r\n" +
                "    IF @adoptSql <> N'''' EXEC sp_executesql @adoptSql;\r\n\r\n" +
                "    SET @adoptSql = N'''';\r\n" +
                "    SELECT @adoptSql += N''UPDATE child SET " + setChildPkCols + "'' " + strChildHasUpdDat + strChildHasUpdUsr + "+ N'' FROM '' + QUOTENAME(SCHEMA_NAME(t.schema_id)) + N''.'' + QUOTENAME(t.name) + N'' child INNER JOIN " + strTableRef + " t ON " + childWhereParentFk + " INNER JOIN [" + table.Schema + "].[" + strTempTableName + "] tmp ON " + strUniqueJoinEsc + " WHERE " + strNotMatchesPKEsc + " AND (" + strPkDiffersEsc + ");'' + CHAR(10)\r\n" +
                "    FROM sys.foreign_keys fk JOIN sys.tables t ON fk.parent_object_id = t.object_id\r\n" +
                "    " + strFkColJoins + " " + strColJoins + "\r\n" +
                "    WHERE fk.referenced_object_id = " + strTableRefObj + " AND fk.is_disabled = 0;\r\n" +
                "    IF @adoptSql <> N'''' EXEC sp_executesql @adoptSql;\r\n\r\n" +
                "    SET @adoptSql = N'''';\r\n" +
                "    SELECT @adoptSql += N''ALTER TABLE " + strTableRef + " NOCHECK CONSTRAINT '' + QUOTENAME(fk.name) + N'';'' + CHAR(10),\r\n" +
                "        @enableOwnSql += N''ALTER TABLE " + strTableRef + " CHECK CONSTRAINT '' + QUOTENAME(fk.name) + N'';'' + CHAR(10)\r\n" +
                "    FROM sys.foreign_keys fk\r\n" +
                "    WHERE fk.parent_object_id = " + strTableRefObj + " AND fk.is_disabled = 0;\r\n" +
                "    IF @adoptSql <> N'''' EXEC sp_executesql @adoptSql;\r\n\r\n" +
                "    UPDATE t SET " + strSetParentPkColsEsc + "\r\n" +
                "    FROM " + strTableRef + " t INNER JOIN [" + table.Schema + "].[" + strTempTableName + "] tmp ON " + strUniqueJoinEsc + "\r\n" +
                "    WHERE " + strNotMatchesPKEsc + " AND (" + strPkDiffersEsc + ");\r\n\r\n" +
                "    IF @enableOwnSql <> N'''' EXEC sp_executesql @enableOwnSql;\r\n\r\n" +
                "    IF @enableRefSql <> N'''' EXEC sp_executesql @enableRefSql;\r\nEND'");
        }

        /// <summary>
        /// Records-only file has no history data, simple delete is okay
        /// </summary>
        public void WriteRecordsOnlyDelete(Record record)
        {
            // Matches on the key values as they stand in the file, not on a version read from the
            // database.
            WriteDeleteStatement(record, RecordVersion.Container);
        }

        /// <summary>
        /// Writes the change itself, then, when the set tracks history and the table has a history
        /// table, the history changes derived from it. All of them use this writer's fixed stamp
        /// and user.
        /// </summary>
        public void WriteChange(Change change, bool bWithExistsCheck, bool bOriginalDataMustMatch, bool bForceUpdCrtDat, bool bWithCurrentVersion)
        {
            // The last argument is false, so an update to the main row may set any updatable
            // column.
            WriteScript(change.Record, change.Action, bWithExistsCheck, bOriginalDataMustMatch, bForceUpdCrtDat, false);

            if (change.Record.Set.UpdateHistory && change.Record.Set.Table.HasHistoryTable)
            {
                var historyChanges = change.CreateHistoryChanges(CurrentDateTime, bWithCurrentVersion, CrtUpdUser);
                foreach (Change historyChange in historyChanges)
                {
                    // History updates set only audit columns, closing the old history row without
                    // touching its data.
                    WriteScript(historyChange.Record, historyChange.Action, bWithExistsCheck, bOriginalDataMustMatch, bForceUpdCrtDat, true);
                }
            }
        }

        /// <summary>
        /// Writes an upsert: insert if no row has the file's primary key, else update the non-key
        /// columns. With history enabled, it then writes the matching history rows.
        /// </summary>
        public void WriteRecord(Record record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }
            // A one-line SQL comment naming the table and key values, such as "-- Orders (Id=5)".
            WriteSingleLineComment(record.Set.Table.Name + " (" + GetKeysForComment(record, RecordVersion.Container) + ")");
            WriteScript(record, DatabaseAction.Insert, true, false, false, false);

            // The scratch writer only answers whether any non-key column would be written. Its
            // text is discarded, so its different stamp and user do not matter.
            SqlWriter updateSqlWriter = new SqlWriter(null);
            updateSqlWriter.WriteNonPKeyColumns(record);

            // Without updatable columns the insert is written without an ELSE branch, which would
            // otherwise be left empty.
            if (updateSqlWriter.IsEmpty)
            {
                return;
            }

            WriteLine("ELSE");
            WriteLine("BEGIN");
            ++Indent;

            // Passing true keys the WHERE on the file's values and updates only the non-key
            // columns.
            WriteUpdateStatement(record, true, false, false);

            --Indent;
            WriteLine("END");

            if (record.Set.UpdateHistory && record.Set.Table.HasHistoryTable)
            {
                // Builds the history table model and three records: the first history row, the
                // update that closes the current history row, and the new history row for the
                // updated data.
                Table tableHst = record.Set.Table.CreateHistoryTable(record.Set.Table.Schema, Table.GetHistoryTableName(record.Set.Table.Name));
                Set setHst = record.Set.CreateHistorySet(tableHst, record);
                Record recordHstIns = setHst.CreateHistoryInsertRecord(record, CurrentDateTime, CrtUpdUser);
                Record recordHstUpd = setHst.CreateHistoryUpdateRecord(record, CurrentDateTime, false, CrtUpdUser);
                Record recordHstIns2 = setHst.CreateHistoryInsertRecord(record, GalmeZo.DataFile.Common.DatabaseAction.Update, CurrentDateTime, true, CrtUpdUser);

                // When the key has no history row yet, the first one is inserted.
                WriteStartOfLine("IF NOT EXISTS (SELECT 0 FROM ");
                WriteName(tableHst.Name);
                Write(" WHERE ");
                WritePKeyClause(recordHstIns, RecordVersion.Container);
                WriteLine(")");
                WriteLine("BEGIN");
                Indent++;
                WriteInsertStatement(recordHstIns, true);
                Indent--;
                WriteLine("END");
                WriteLine("ELSE");
                WriteLine("BEGIN");
                Indent++;
                // When history exists but no row matches the record's data, the current history
                // row is closed and a new one is copied from it with the new values.
                WriteStartOfLine("IF NOT EXISTS (SELECT 0 FROM ");
                WriteName(tableHst.Name);
                Write(" WHERE ");
                WriteContentClause(recordHstIns, RecordVersion.Container);
                // Written without indent because it finishes the line that WriteStartOfLine began.
                WriteLine(")", false);
                WriteLine("BEGIN");
                Indent++;
                WriteScript(recordHstUpd, DatabaseAction.Update, false, false, false, false);
                WriteHistoryInsertStatement(recordHstIns2, record);
                Indent--;
                WriteLine("END");
                Indent--;
                WriteLine("END");

            }
        }

        /// <summary>
        /// Appends a block comment with the reason as its summary line. strUser does not appear in
        /// the output.
        /// </summary>
        public void WriteScriptHeader(string strReason, string strUser)
        {
            SQLStatement.AppendLine("/*--------------------------------------------------------------------------------------------");
            SQLStatement.AppendLine("Summary:\t" + strReason);
            SQLStatement.AppendLine();
            SQLStatement.AppendLine("Remarks:");
            SQLStatement.AppendLine("--------------------------------------------------------------------------------------------*/");
        }

        public void WriteCurrentDateVariable()
        {
            if (UseGetDateFunction)
            {
                SQLStatement.AppendLine();
                SQLStatement.AppendLine("DECLARE @CURRENTDATE DATETIME2");
                SQLStatement.AppendLine();
                SQLStatement.AppendLine("SET @CURRENTDATE = SYSDATETIME()");
            }
        }

        /// <summary>
        /// Writes a whole line at the current indent.
        /// </summary>
        public void WriteLine(string strSql)
        {
            WriteLine(strSql, true);
        }

        /// <summary>
        /// Prefixes the given column names with "Target." where they occur outside of parentheses.
        /// </summary>
        public static string AddTargetToColumns(string input, string[] columns)
        {
            // Scans one character at a time. depth counts the open parentheses, and a column name
            // is prefixed only at depth zero. For input "A + (A)" and columns {"A"} the result is
            // "Target.A + (A)".
            var resultBuilder = new StringBuilder();
            int depth = 0;
            int i = 0;

            while (i < input.Length)
            {
                if (input[i] == '(')
                {
                    depth++;
                    resultBuilder.Append(input[i]);
                    i++;
                }
                else if (input[i] == ')')
                {
                    depth--;
                    resultBuilder.Append(input[i]);
                    i++;
                }
                else
                {
                    // Try to match any column name
                    string matchedColumn = columns.FirstOrDefault(column =>
                        i + column.Length <= input.Length &&
                        string.Compare(input, i, column, 0, column.Length, StringComparison.Ordinal) == 0);

                    if (matchedColumn != null && depth == 0)
                    {
                        resultBuilder.Append("Target." + matchedColumn);
                        i += matchedColumn.Length;
                    }
                    else
                    {
                        resultBuilder.Append(input[i]);
                        i++;
                    }
                }
            }
            return resultBuilder.ToString();
        }

        private void WriteHistoryInsertStatement(Record recordHst, Record record)
        {
            WriteStartOfLine("INSERT INTO ");
            WriteName(recordHst.Set.Table.Schema);
            Write(".");
            WriteName(recordHst.Set.Table.Name);
            Write(" (");
            WriteHistorySelectColumns(recordHst, true);
            Write(") SELECT TOP 1 ");
            WriteHistorySelectColumns(recordHst, false);
            Write(" FROM ");
            WriteName(recordHst.Set.Table.Schema);
            Write(".");
            WriteName(recordHst.Set.Table.Name);
            Write(" WHERE ");
            // The key clause is built from the base record. The history table is expected to carry
            // the same primary key columns.
            WritePKeyClause(record, RecordVersion.Container);
            Write(" AND ");
            WriteName("DelDat");
            Write(" = " + CURRENTDATE);
            WriteLine(string.Empty);
        }

        /// <summary>
        /// Writes either the target column list or the matching SELECT list. Both skip the same
        /// columns, so the positions line up.
        /// </summary>
        private void WriteHistorySelectColumns(Record record, bool bNamesOnly)
        {
            BeginNewList();
            foreach (var column in record.Set.Table.Columns)
            {
                // Untyped and identity columns are not inserted, and UpdDat and UpdUsr are left
                // for the database to fill.
                if (column.Type == null || column.IsIdentity || column.Name == "UpdDat" || column.Name == "UpdUsr")
                {
                    continue;
                }

                // Passing true applies the insert-time audit overrides when the history record's
                // action is Insert.
                object? oValue = GetContainerValue(record, column, true);

                WriteListSeparator(", ");
                if (bNamesOnly || oValue == null)
                {
                    // A column with no value takes its current value from the closed row through
                    // the SELECT; the insert list names the same columns.
                    WriteName(column.Name);
                }
                else if (column.Name == "CrtDat")
                {
                    // The new history row's creation stamp is the same moment that closed the
                    // previous row.
                    Write(CURRENTDATE);
                }
                else
                {
                    WriteValue(oValue, column);
                }
            }
        }

        /// <summary>
        /// The indent is built from Indent at call time. Passing false lets a caller end a line
        /// that was already indented.
        /// </summary>
        private void WriteLine(string strSql, bool bWithIndent)
        {
            string strIndent = bWithIndent ? string.Concat(Enumerable.Repeat(INDENT_CHARACTERS, Indent)) : string.Empty;
            SQLStatement.AppendLine(strIndent + strSql);
        }

        private void WriteSingleLineComment(string strComment)
        {
            // Line breaks become spaces. Otherwise text after the first break would run as SQL
            // instead of staying in the comment.
            WriteLine("-- " + strComment.Replace("\r", " ").Replace("\n", " "));
        }

        /// <summary>
        /// Appends raw text, with no indent and no line end.
        /// </summary>
        protected void Write(string strSql)
        {
            SQLStatement.Append(strSql);
        }

        /// <summary>
        /// Starts a line at the current indent but does not end it, so following Write calls
        /// continue the same line.
        /// </summary>
        protected void WriteStartOfLine(string strSql)
        {
            string strIndent = string.Concat(Enumerable.Repeat(INDENT_CHARACTERS, Indent));
            SQLStatement.Append(strIndent + strSql);
        }

        /// <summary>
        /// Wraps one name part in square brackets. Schema and table are written as two bracketed
        /// parts joined by a dot.
        /// </summary>
        protected void WriteName(string strObjectName)
        {
            SQLStatement.Append('[');
            SQLStatement.Append(strObjectName);
            SQLStatement.Append(']');
        }

        /// <summary>
        /// Turns a value into a T-SQL literal. Callers treat null as "no value" and filter it out
        /// earlier, while DBNull.Value is how SQL NULL is written.
        /// </summary>
        protected void WriteValue(object oValue, Column column)
        {
            if (oValue == null)
            {
                throw new ArgumentNullException(nameof(oValue));
            }

            if (oValue == DBNull.Value)
            {
                SQLStatement.Append("NULL");
                return;
            }

            // Writes the @CURRENTDATE variable name, so the server supplies the date.
            if (oValue is GetDateFunction)
            {
                SQLStatement.Append(GETDATE);
                return;
            }

            if (oValue is string)
            {
                // Unicode columns get an N prefix so non-ASCII text is kept. Embedded quotes are
                // doubled, so O'Neil becomes 'O''Neil'.
                if (column.IsUnicode)
                {
                    SQLStatement.Append('N');
                }

                SQLStatement.Append('\'');
                SQLStatement.Append(((string)oValue).Replace("'", "''"));
                SQLStatement.Append('\'');
                return;
            }

            if (oValue is bool)
            {
                SQLStatement.Append((bool)oValue ? '1' : '0');
                return;
            }

            // A value at midnight is written as 'yyyyMMdd'. With a time it gets " HH:mm:ss", and
            // with a non-zero millisecond it also gets seven fraction digits for datetime2 columns
            // or three otherwise. The escaped apostrophes put literal quotes around the result.
            if (oValue is DateTime)
            {
                var dateTimeValue = (DateTime)oValue;
                string strDateTimeFormat = "\\'yyyyMMdd";
                if (dateTimeValue.TimeOfDay != TimeSpan.Zero)
                {
                    strDateTimeFormat += " HH:mm:ss";
                    if (dateTimeValue.Millisecond != 0)
                    {
                        if (column.IsDateTime2)
                        {
                            strDateTimeFormat += ".fffffff";
                        }
                        else
                        {
                            strDateTimeFormat += ".fff";
                        }
                    }

                }
                strDateTimeFormat += "\\'";

                SQLStatement.Append(dateTimeValue.ToString(strDateTimeFormat, CultureInfo.InvariantCulture));
                return;
            }

            // Format D is the hyphenated 36-character form, quoted as a string literal.
            if (oValue is Guid)
            {
                SQLStatement.Append('\'');
                SQLStatement.Append(((Guid)oValue).ToString("D"));
                SQLStatement.Append('\'');
                return;
            }
            // This runs after the DateTime and Guid checks because both are IFormattable too. The
            // invariant culture keeps a decimal point rather than a comma in numbers.
            IFormattable? formattableValue = oValue as IFormattable;

            if (formattableValue != null)
            {
                SQLStatement.Append(formattableValue.ToString(null, CultureInfo.InvariantCulture));
                return;
            }
            // Bytes become a 0x literal with two uppercase hex digits each. The bytes 31 and 160
            // give 0x1FA0.
            byte[]? binaryValue = oValue as byte[];

            if (binaryValue != null)
            {
                const string hexChars = "0123456789ABCDEF";

                SQLStatement.Append("0x");
                foreach (byte b in binaryValue)
                {
                    SQLStatement.Append(hexChars[b >> 4]);
                    SQLStatement.Append(hexChars[b & 0x0F]);
                }

                return;
            }

            // Any other type cannot be written as a literal.
            throw new ArgumentException("Unsupported type");
        }

        /// <summary>
        /// One flag shared by every list writer. Writers that call BeginNewList reset it, so a list
        /// must be finished before another list writer runs.
        /// </summary>
        protected bool _bIsStartOfList = true;

        protected void BeginNewList()
        {
            _bIsStartOfList = true;
        }

        /// <summary>
        /// Skips the separator only before the first item after BeginNewList.
        /// </summary>
        protected void WriteListSeparator(string strSeparator)
        {
            if (_bIsStartOfList)
            {
                _bIsStartOfList = false;
                return;
            }

            SQLStatement.Append(strSeparator);
        }

        /// <summary>
        /// Dispatches on the action. Any action other than insert, update or delete writes nothing.
        /// </summary>
        private void WriteScript(Record record, DatabaseAction action, bool bWithExistsCheck, bool bOriginalDataMustMatch, bool bForceCrtUpdDat, bool bOnlyCrtUpdDelInUpdateSet)
        {
            switch (action)
            {
                case DatabaseAction.Insert:
                    {
                        // Wraps the insert in IF NOT EXISTS on the record's own key, so running
                        // the script twice does not insert twice.
                        if (bWithExistsCheck)
                        {
                            WriteStartOfLine("IF NOT EXISTS (SELECT 0 FROM ");
                            WriteName(record.Set.Table.Schema);
                            Write(".");
                            WriteName(record.Set.Table.Name);
                            Write(" WHERE ");
                            WritePKeyClause(record, RecordVersion.Container);
                            WriteLine(")");
                            WriteLine("BEGIN");
                            ++Indent;
                        }

                        WriteInsertStatement(record, bForceCrtUpdDat);

                        if (bWithExistsCheck)
                        {
                            --Indent;
                            WriteLine("END");
                        }
                        break;
                    }

                case DatabaseAction.Update:
                    {
                        WriteUpdateStatement(record, false, bOriginalDataMustMatch, bOnlyCrtUpdDelInUpdateSet);
                        break;
                    }

                case DatabaseAction.Delete:
                    {
                        WriteDeleteStatement(record);
                        break;
                    }
            }
        }

        /// <summary>
        /// The record's action is forced to Update for the duration, so the column filter and
        /// GetContainerValue apply the update rules. The finally block restores the action even if
        /// writing throws.
        /// </summary>
        private void WriteUpdateStatement(Record record, bool bIgnorePKeyColumns, bool bOriginalDataMustMatch, bool bOnlyCrtUpdDelInUpdateSet)
        {
            var oldAction = record.Action;
            try
            {
                if (record.Action != DatabaseAction.Update)
                {
                    record.Action = DatabaseAction.Update;
                }

                // Without columns to set, no statement is written, because "SET  WHERE" would be
                // invalid SQL.
                if (!GetColumnsToUpdate(record, bIgnorePKeyColumns, bOnlyCrtUpdDelInUpdateSet).Any())
                {
                    return;
                }

                WriteStartOfLine("UPDATE ");
                WriteName(record.Set.Table.Schema);
                Write(".");
                WriteName(record.Set.Table.Name);
                Write(" SET ");
                if (bIgnorePKeyColumns)
                {
                    WriteNonPKeyColumns(record);
                }
                else
                {
                    WriteColumns(record, true, true, false, bOnlyCrtUpdDelInUpdateSet);
                }
                Write(" WHERE ");
                // The upsert path matches on the file's key values, while change updates match on
                // the key read from the database.
                WritePKeyClause(record, bIgnorePKeyColumns ? RecordVersion.Container : RecordVersion.Current);
                if (bOriginalDataMustMatch)
                {
                    // Appends " AND column = original value" for each updatable column, so the
                    // update affects no rows if the data changed since it was read.
                    WriteSameOrignalContentClause(record, RecordVersion.Current);
                }
                WriteLine(string.Empty);
            }
            finally
            {
                record.Action = oldAction;
            }
        }

        /// <summary>
        /// Uses the same column selection as the SET list that follows, so the emptiness check and
        /// the statement agree.
        /// </summary>
        private IEnumerable<Column> GetColumnsToUpdate(Record record, bool bIgnorePKeyColumns, bool bOnlyCrtUpdDelInUpdateSet)
        {
            if (bIgnorePKeyColumns)
            {
                return GetNonPKeyColumnsForWriting(record);
            }
            else
            {
                return GetColumnsForWriting(record, false, true, false, bOnlyCrtUpdDelInUpdateSet);
            }
        }

        private void WriteDeleteStatement(Record record)
        {
            // Tables tracked with history and carrying DelDat, and history tables themselves, are
            // soft-deleted. Their stamps are set and the row is kept.
            bool bContainsDelDate = record.Set.Table.Columns.Any(row => row.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase));
            if (record.Set.UpdateHistory & bContainsDelDate || record.Set.Table.IsHistoryTable)
            {
                WriteStartOfLine("UPDATE ");
                WriteName(record.Set.Table.Schema);
                Write(".");
                WriteName(record.Set.Table.Name);
                Write(" SET ");
                WriteHistoryUpdDatUpdUsrDelDatColumns(record);
            }
            else
            {
                WriteStartOfLine("DELETE FROM ");
                WriteName(record.Set.Table.Schema);
                Write(".");
                WriteName(record.Set.Table.Name);
            }

            // Continues the current line. The indent only adds spaces before WHERE.
            WriteStartOfLine(" WHERE ");
            // Always use the values from the original data from the database, to not update any rows that are newer in the database than the new data.
            WritePKeyClause(record, RecordVersion.Current);
            WriteLine(string.Empty);
        }

        /// <summary>
        /// Always a hard delete, keyed by the version the caller chooses.
        /// </summary>
        private void WriteDeleteStatement(Record record, RecordVersion version)
        {
            WriteStartOfLine("DELETE FROM ");
            WriteName(record.Set.Table.Schema);
            Write(".");
            WriteName(record.Set.Table.Name);

            WriteStartOfLine(" WHERE ");
            WritePKeyClause(record, version);
            WriteLine(string.Empty);
        }

        /// <summary>
        /// Sets whichever of UpdDat, UpdUsr and DelDat the table has. Each is found
        /// case-insensitively, and the list flag joins them with commas.
        /// </summary>
        private void WriteHistoryUpdDatUpdUsrDelDatColumns(Record record)
        {
            BeginNewList();
            Column? crtUpdDatColumn = record.Set.Table.Columns.FirstOrDefault(row => row.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase));
            if (crtUpdDatColumn != null)
            {
                WriteListSeparator(", ");
                WriteName(crtUpdDatColumn.Name);
                Write(" = ");
                WriteValue(UseGetDateFunction ? GETDATE : CurrentDateTime, crtUpdDatColumn);
            }
            Column? crtUpdUsrColumn = record.Set.Table.Columns.FirstOrDefault(row => row.Name.Equals("UpdUsr", StringComparison.InvariantCultureIgnoreCase));
            if (crtUpdUsrColumn != null)
            {
                WriteListSeparator(", ");
                WriteName(crtUpdUsrColumn.Name);
                Write(" = ");
                WriteValue(CrtUpdUser, crtUpdUsrColumn);
            }
            Column? delDatColumn = record.Set.Table.Columns.FirstOrDefault(row => row.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase));
            if (delDatColumn != null)
            {
                WriteListSeparator(", ");
                WriteNameValuePair("DelDat", UseGetDateFunction ? GETDATE : CurrentDateTime, delDatColumn);
            }
        }

        /// <summary>
        /// Both lists come from the same filter, so names and values line up one to one.
        /// </summary>
        private void WriteInsertStatement(Record record, bool bForceCrtUpdDat)
        {
            WriteStartOfLine("INSERT INTO ");
            WriteName(record.Set.Table.Schema);
            Write(".");
            WriteName(record.Set.Table.Name);
            Write(" (");
            WriteColumns(record, true, false, bForceCrtUpdDat, false);
            Write(") VALUES (");
            WriteColumns(record, false, true, bForceCrtUpdDat, false);
            Write(")");
            WriteLine(string.Empty);
        }

        private void WriteColumns(Record record, bool bGenerateName, bool bGenerateValue)
        {
            WriteColumns(record, bGenerateName, bGenerateValue, false, false);
        }

        /// <summary>
        /// A column is left out when it is untyped, identity, has no value, is excluded by the
        /// record's update rules, is not an audit column while only audit columns are allowed, or
        /// when neither names nor values are requested.
        /// </summary>
        private IEnumerable<Column> GetColumnsForWriting(Record record, bool bGenerateName, bool bGenerateValue, bool bForceCrtUpdDat, bool bOnlyCrtUpdDelInUpdateSet)
        {
            foreach (var column in record.Set.Table.Columns)
            {
                object? oValue = GetContainerValue(record, column, bForceCrtUpdDat);

                if (column.Type == null || column.IsIdentity || oValue == null
                    || (record.Action == DatabaseAction.Update && !record.ShouldUpdate(column))
                    || bOnlyCrtUpdDelInUpdateSet && !column.IsUpdCrtColumn
                    || !(bGenerateName || bGenerateValue))
                {
                    continue;
                }
                yield return column;
            }
        }
        /// <summary>
        /// With names and values together this writes "[col] = value" pairs for a SET list. With
        /// only one of them it writes a plain list for INSERT.
        /// </summary>
        private void WriteColumns(Record record, bool bGenerateName, bool bGenerateValue, bool bForceCrtUpdDat, bool bOnlyCrtUpdDelInUpdateSet)
        {
            BeginNewList();
            foreach (var column in GetColumnsForWriting(record, bGenerateName, bGenerateValue, bForceCrtUpdDat, bOnlyCrtUpdDelInUpdateSet))
            {
                // Called with the same inputs as the filter, so a column that passed the filter
                // still has a non-null value.
                object? oValue = GetContainerValue(record, column, bForceCrtUpdDat);
                WriteListSeparator(", ");

                if (bGenerateName)
                {
                    WriteName(column.Name);
                }

                if (bGenerateValue)
                {
                    if (bGenerateName)
                    {
                        Write(" = ");
                    }
                    WriteValue(oValue, column);
                }
            }
        }

        /// <summary>
        /// On insert with audit stamping: CrtDat gets the stamp, CrtUsr the user, UpdDat and UpdUsr
        /// become null and are omitted, and DelDat gets DataFileConsts.DELDAT. On update: CrtDat
        /// and CrtUsr are dropped so they are never overwritten, UpdDat and UpdUsr are stamped, and
        /// DelDat is stamped only on history tables.
        /// </summary>
        private object? GetContainerValue(Record record, Column column, bool bForceCrtUpdDat)
        {
            object? oValue = record.GetContainerValue(column);
            if (record.Action == DatabaseAction.Insert && (record.Set.UpdateCrtUpd || bForceCrtUpdDat))
            {
                if (column.Name.Equals("CrtDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = UseGetDateFunction ? GETDATE : CurrentDateTime; }
                if (column.Name.Equals("CrtUsr", StringComparison.InvariantCultureIgnoreCase)) { oValue = CrtUpdUser; }
                if (column.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = null; }
                if (column.Name.Equals("UpdUsr", StringComparison.InvariantCultureIgnoreCase)) { oValue = null; }
                if (column.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = GalmeZo.DataFile.Common.DataFileConsts.DELDAT; }
            }

            if (record.Action == DatabaseAction.Update)
            {
                if (record.Set.UpdateCrtUpd || record.Set.Table.IsHistoryTable)
                {
                    // crtdat and crtusr columns are never updated
                    if (column.Name.Equals("CrtDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = null; }
                    if (column.Name.Equals("CrtUsr", StringComparison.InvariantCultureIgnoreCase)) { oValue = null; }

                    if (column.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = UseGetDateFunction ? GETDATE : CurrentDateTime; }
                    if (column.Name.Equals("UpdUsr", StringComparison.InvariantCultureIgnoreCase)) { oValue = CrtUpdUser; }
                    if (column.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase) && record.Set.Table.IsHistoryTable) { oValue = UseGetDateFunction ? GETDATE : CurrentDateTime; }
                }
            }
            return oValue;
        }

        /// <summary>
        /// Returns the fixed stamp for CrtDat and UpdDat and the user for CrtUsr and UpdUsr
        /// whatever the action, and the record's value for any other column.
        /// </summary>
        private object? GetContainerValue(Record record, Column column)
        {
            if (column.Name.Equals("CrtDat", StringComparison.InvariantCultureIgnoreCase) || column.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase))
            {
                return CurrentDateTime;
            }
            if (column.Name.Equals("CrtUsr", StringComparison.InvariantCultureIgnoreCase) || column.Name.Equals("UpdUsr", StringComparison.InvariantCultureIgnoreCase))
            {
                return CrtUpdUser;
            }

            return record.GetContainerValue(column);
        }

        /// <summary>
        /// Writes "[name] = literal". The bracketed name is strName, while the column is used only
        /// to format the value.
        /// </summary>
        private void WriteNameValuePair(string strName, object oValue, Column column)
        {
            WriteName(strName);
            Write(" = ");
            WriteValue(oValue, column);
        }

        /// <summary>
        /// Key columns are never set, so the upsert cannot change which row it matched. Columns
        /// whose update rule is KeepChanges keep their database value.
        /// </summary>
        private IEnumerable<Column> GetNonPKeyColumnsForWriting(Record record)
        {
            var arPrimaryKeyColumns = record.Set.Table.PrimaryKeyConstraint.Columns;

            foreach (var column in record.Set.Table.Columns)
            {
                object? oValue = GetContainerValue(record, column, false);

                if (arPrimaryKeyColumns.Contains(column))
                {
                    continue;
                }
                if (column.Type == null || column.IsIdentity || oValue == null)
                {
                    continue;
                }
                if (record.GetEvaluatedUpdateRule(column) == UpdateRule.KeepChanges)
                {
                    continue;
                }
                yield return column;
            }
        }
        /// <summary>
        /// Writes the SET list for the upsert's ELSE branch.
        /// </summary>
        private void WriteNonPKeyColumns(Record record)
        {
            var arPrimaryKeyColumns = record.Set.Table.PrimaryKeyConstraint.Columns;

            BeginNewList();
            foreach (var column in GetNonPKeyColumnsForWriting(record))
            {
                object? oValue = GetContainerValue(record, column, false);
                WriteListSeparator(", ");
                WriteName(column.Name);
                Write(" = ");
                // When the set stamps audit columns, UpdDat and UpdUsr get the current stamp and
                // user whatever value the record carried.
                if (record.Set.UpdateCrtUpd && column.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase)) { oValue = UseGetDateFunction ? GETDATE : CurrentDateTime; }
                if (record.Set.UpdateCrtUpd && column.Name.Equals("UpdUsr", StringComparison.InvariantCultureIgnoreCase)) { oValue = CrtUpdUser; }
                WriteValue(oValue, column);
            }
        }

        /// <summary>
        /// Writes "[A] = 1 AND [B] = 2" from the chosen version. A table without a primary key
        /// makes the script fail, and a null key value makes WriteValue throw.
        /// </summary>
        private void WritePKeyClause(Record record, RecordVersion version)
        {
            if (record.Set.Table.PrimaryKeyConstraint == null)
            {
                throw new Exception("Table '" + record.Set.Table.Name + "' doesn't have a primary key constraint.");
            }

            BeginNewList();
            foreach (var pkColumn in record.Set.Table.PrimaryKeyConstraint.Columns)
            {
                WriteListSeparator(" AND ");
                WriteName(pkColumn.Name);
                object? oValue = record.GetValue(pkColumn, version);
                Write(" = ");
                WriteValue(oValue, pkColumn);
            }
        }

        /// <summary>
        /// This clause does not reset the list flag. It continues the list left by WritePKeyClause,
        /// so its first column also gets " AND ".
        /// </summary>
        private void WriteSameOrignalContentClause(Record record, RecordVersion version)
        {
            foreach (var column in record.Set.Table.Columns)
            {
                if (column.IsUpdCrtColumn || !record.ShouldUpdate(column))
                {
                    continue;
                }

                WriteListSeparator(" AND ");
                WriteName(column.Name);
                object? oValue = record.GetValue(column, version);
                // DBNull is compared with IS, giving "IS NULL", because "= NULL" is never true.
                Write(oValue == DBNull.Value ? " IS " : " = ");
                WriteValue(oValue, column);
            }
        }

        /// <summary>
        /// Compares every column except the creation/update stamps, identity columns and columns
        /// without a value, so two history rows count as equal on data alone.
        /// </summary>
        private void WriteContentClause(Record record, RecordVersion version)
        {
            // Unlike the original-content clause, this one starts its own list.
            BeginNewList();
            foreach (var column in record.Set.Table.Columns)
            {
                object? oValue = record.GetValue(column, version);
                if (column.IsUpdCrtColumn || column.IsIdentity || oValue == null)
                {
                    continue;
                }

                WriteListSeparator(" AND ");
                WriteName(column.Name);
                // A null in the record matches only a null in the row.
                Write(oValue == DBNull.Value ? " IS " : " = ");
                WriteValue(oValue, column);
            }
        }

        private string GetKeysForComment(Record record, RecordVersion version)
        {
            // Only the primary key columns are listed.
            string returnString = string.Empty;
            // Without a primary key the comment carries no key text.
            if (record.Set.Table.PrimaryKeyConstraint == null)
            {
                return returnString;
            }

            foreach (var column in record.Set.Table.PrimaryKeyConstraint.Columns)
            {
                if (!string.IsNullOrEmpty(returnString))
                {
                    returnString += ", ";
                }

                // Gives text such as "Id=5, Code=AB". A null value shows as nothing after the
                // equals sign.
                returnString += column.Name + "=" + record.GetValue(column, version)?.ToString();
            }
            return returnString;
        }

        private static bool IsColumnEditable(Column col)
        {
            // True for typed columns that are neither in the primary key, identity, CrtDat nor
            // CrtUsr. The table's primary key constraint must be set.
            return !col.Table.PrimaryKeyConstraint.Columns.Contains(col) && !col.IsIdentity &&
                   !col.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase) &&
                   !col.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase) &&
                   col.Type != null;
        }
    }
}
