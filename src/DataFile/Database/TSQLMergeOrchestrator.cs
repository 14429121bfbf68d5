/*
 * Merges imported records into a SQL Server database in two passes: first inserts and updates,
 * then deletes of rows that the import no longer contains. Execute groups the tables into
 * foreign-key tiers so that referenced tables are upserted before the tables that reference them,
 * and FilterTiers reverses that order for the delete pass. In create-database mode each table gets
 * its own connection and transaction, and tables in the same tier run in parallel. Otherwise every
 * table runs one at a time on a single command from the provider. For each table, deduplicated
 * records are bulk copied into a temp table, merged into the target through TSQLMergeWriter
 * batches, and then written to the history table.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.DataFile.Model;
using Constants = GalmeZo.Common.Constants;
using DatabaseAction = GalmeZo.DataFile.Common.DatabaseAction;
using ForeignKeyConstraint = GalmeZo.DataFile.Constraints.ForeignKeyConstraint;
using Microsoft.Data.SqlClient;

namespace GalmeZo.DataFile.Database
{
    internal class TSQLMergeOrchestrator
    {
        /// <summary>
        /// Supplies the run's current date and user, the shared connection and command, and the
        /// empty-table lookup. Execute releases its connection at the end.
        /// </summary>
        private readonly SqlDataProvider _provider;
        private readonly IOutput _output;
        /// <summary>
        /// Applied to per-table commands and to every bulk copy.
        /// </summary>
        private readonly int _commandTimeout;
        /// <summary>
        /// Used only by ProcessTable to open a separate connection for each table in
        /// create-database mode.
        /// </summary>
        private readonly string _connectionString;

        public TSQLMergeOrchestrator(SqlDataProvider provider, IOutput output, int commandTimeout, string connectionString)
        {
            _provider = provider;
            _output = output;
            _commandTimeout = commandTimeout;
            _connectionString = connectionString;
        }

        /// <summary>
        /// Any failure is printed and then rethrown. The finally block releases the provider
        /// connection on success and on failure, in both modes.
        /// </summary>
        public void Execute(List<Table> tables, ReadOnlyCollection<Data> dataCollection, bool withUserCheck)
        {
            try
            {
                // Captured once so that every table, temp row and history row in this run gets the
                // same timestamp.
                DateTime currentDateTime = _provider.Command.CurrentCrtUpdDate;
                // Tables without records are dropped here, so they never appear in tiers, filters
                // or either pass.
                var tablesToMerge = tables.Where(table => table.Records.Any()).ToList();

                // Keys are "schema.name" compared case-insensitively, so sets for "dbo.Item" and
                // "DBO.item" fall into one group.
                var setsByTable = dataCollection
                    .SelectMany(d => d.Sets)
                    .GroupBy(s => s.Table.Schema + "." + s.Table.Name, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                // Every table to merge gets an entry, even an empty list. The pass-2 filters and
                // the merge methods use the indexer on this dictionary and would throw on a
                // missing key.
                var filtersByTable = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var table in tablesToMerge)
                {
                    string fullName = table.Schema + "." + table.Name;
                    if (setsByTable.TryGetValue(fullName, out var sets))
                    {
                        // One evaluated filter per set. Empty strings are kept, but pass 2 only
                        // takes a table that has at least one non-empty filter.
                        filtersByTable[fullName] = sets.Select(set => set.GetEvaluatedFilter()).ToList();
                    }
                    else
                    {
                        filtersByTable[fullName] = new List<string>();
                    }
                }

                var emptyTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var schemas = tablesToMerge.Select(t => t.Schema).Distinct().ToArray();
                // Queried once for all distinct schemas. The result maps a schema to the names of
                // its empty tables.
                var emptyTablesBySchema = _provider.GetEmptyTables(schemas);
                foreach (var table in tablesToMerge)
                {
                    if (emptyTablesBySchema.TryGetValue(table.Schema, out var emptySet) && emptySet.Contains(table.Name))
                    {
                        emptyTables.Add(table.Schema + "." + table.Name);
                    }
                }

                // Tier N holds only tables whose in-set foreign keys point at tiers below N.
                var tiers = ComputeTiers(tablesToMerge);

                if (_provider.Command.IsCreateDB)
                {
                    // Commit the provider's open transaction so that
                    // each table's parallel task can manage its own connections.
                    if (_provider.Connection != null && _provider.Transaction != null && _provider.Transaction.Connection != null)
                    {
                        _provider.Transaction.Commit();
                    }

                    // Pass 1: UPSERT-only for all tables (tier by tier)
                    // This populates all records (both new rows and changed data) in the main tables.
                    foreach (var tier in tiers)
                    {
                        // A one-table tier runs on the calling thread. Each tier finishes, and its
                        // per-table transactions commit, before the next tier starts.
                        if (tier.Count == 1)
                        {
                            ProcessTable(tier[0], currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: true);
                        }
                        else
                        {
                            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Constants.MaxDbParallelism };
                            // Tables in one tier do not reference each other through in-set
                            // foreign keys, so they can commit independently. A failure inside the
                            // loop surfaces as an AggregateException.
                            Parallel.ForEach(tier, parallelOptions, table =>
                            {
                                ProcessTable(table, currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: true);
                            });
                        }
                    }

                    // Pass 2: DELETE-only for tables with explicit filters (tier by tier)
                    // This removes records that exist in the database but are no longer in the imported data.
                    var pass2Tables = tablesToMerge.Where(table =>
                        !emptyTables.Contains(table.Schema + "." + table.Name) && 
                        filtersByTable[table.Schema + "." + table.Name].Any(f => !string.IsNullOrEmpty(f))
                    ).ToList();

                    // Tables are taken in reverse tier order, so referencing tables lose their
                    // rows before the tables they reference.
                    foreach (var tier in FilterTiers(tiers, new HashSet<Table>(pass2Tables)))
                    {
                        if (tier.Count == 1)
                        {
                            ProcessTable(tier[0], currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: false);
                        }
                        else
                        {
                            var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = Constants.MaxDbParallelism };
                            Parallel.ForEach(tier, parallelOptions, table =>
                            {
                                ProcessTable(table, currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: false);
                            });
                        }
                    }
                }
                else
                {
                    // Update mode: sequential UPSERT-only loop then sequential DELETE-only loop
                    var cmd = _provider.CreateCommand();

                    // Pass 1: UPSERT-only for all tables
                    foreach (var tier in tiers)
                    {
                        // Flattening the tiers keeps the dependency order while every table shares
                        // the provider's single command, connection and transaction.
                        foreach (var table in tier)
                        {
                            ProcessTableSequential(cmd, table, currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: true);
                        }
                    }

                    // Pass 2: DELETE-only for tables with explicit filters
                    var pass2Tables = tablesToMerge.Where(table =>
                        !emptyTables.Contains(table.Schema + "." + table.Name) && 
                        filtersByTable[table.Schema + "." + table.Name].Any(f => !string.IsNullOrEmpty(f))
                    ).ToList();

                    // Same reversed tier order as the parallel branch.
                    foreach (var tier in FilterTiers(tiers, new HashSet<Table>(pass2Tables)))
                    {
                        foreach (var table in tier)
                        {
                            ProcessTableSequential(cmd, table, currentDateTime, filtersByTable, emptyTables, withUserCheck, isUpsertPass: false);
                        }
                    }
                }
            }
            catch (AggregateException aggEx)
            {
                // Flatten unwraps nested aggregates so that each task's exception is printed on
                // its own line. The bare throw keeps the original stack.
                foreach (var ex in aggEx.Flatten().InnerExceptions)
                    _output.Print(OutputLevel.Error, ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                _output.Print(OutputLevel.Error, ex.ToString());
                throw;
            }
            finally
            {
                // Runs even in create-database mode, where the provider's transaction was already
                // committed before the passes.
                _provider.ReleaseConnection();
            }
        }

        /// <summary>
        /// Fixed-point iteration: a table's tier is one more than the highest tier among the tables
        /// it references in this set. Self-references and tables outside the set are ignored.
        /// Example with input order C, B, A, where C references B and B references A: sweep 1 sets
        /// C=1, B=1, A=0; sweep 2 sets C=2; sweep 3 changes nothing. The result is [[A],[B],[C]].
        /// </summary>
        private static List<List<Table>> ComputeTiers(List<Table> sortedTables)
        {
            var tablesSet = new HashSet<Table>(sortedTables);
            var tierOf = new Dictionary<Table, int>();

            foreach (var table in sortedTables)
                tierOf[table] = 0;

            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var table in sortedTables)
                {
                    int maxDependencyTier = -1;
                    foreach (var constraint in table.Constraints.OfType<ForeignKeyConstraint>())
                    {
                        if (ReferenceEquals(constraint.ReferencedTable, table)) continue;
                        if (!tablesSet.Contains(constraint.ReferencedTable)) continue;
                        if (tierOf.TryGetValue(constraint.ReferencedTable, out int dependencyTier) && dependencyTier > maxDependencyTier)
                            maxDependencyTier = dependencyTier;
                    }
                    // The cap of Count-1 bounds foreign-key cycles. Two tables that reference each
                    // other keep raising each other's tier until both reach the cap, and then the
                    // loop stops changing.
                    int newTier = Math.Min(maxDependencyTier + 1, sortedTables.Count - 1);
                    if (tierOf[table] != newTier)
                    {
                        tierOf[table] = newTier;
                        changed = true;
                    }
                }
            }

            // With no tables, maxTier is -1, and an empty list of tiers is returned.
            int maxTier = tierOf.Count > 0 ? tierOf.Values.Max() : -1;
            var tiers = new List<List<Table>>();
            for (int i = 0; i <= maxTier; i++)
                tiers.Add(new List<Table>());

            foreach (var table in sortedTables)
                tiers[tierOf[table]].Add(table);

            // Capped cycle tables can leave unused indices. For example, with four tables where B
            // and C reference each other, both sit at tier 3, and tiers 1 and 2 stay empty.
            tiers.RemoveAll(tier => tier.Count == 0);
            return tiers;
        }

        /// <summary>
        /// Walks the tiers from last to first and keeps only the included tables. Within each tier,
        /// every self-referencing table gets its own one-table tier, ahead of a shared tier holding
        /// the rest. Example: [[A],[B,S]] with S self-referencing becomes [[S],[B],[A]].
        /// </summary>
        private static List<List<Table>> FilterTiers(List<List<Table>> tiers, HashSet<Table> tablesToInclude)
        {
            var result = new List<List<Table>>();
            for (int i = tiers.Count - 1; i >= 0; i--)
            {
                var filteredTier = tiers[i].Where(t => tablesToInclude.Contains(t)).ToList();
                if (filteredTier.Count == 0) continue;

                var delayedTables = new List<Table>();
                foreach (var table in filteredTier)
                {
                    // Check if table has a self-referencing FK (references itself)
                    bool hasSelfRefFK = table.Constraints.OfType<ForeignKeyConstraint>()
                        .Any(fk => ReferenceEquals(fk.ReferencedTable, table));

                    if (hasSelfRefFK)
                    {
                        // Run self-referencing tables in their own separate sub-tier
                        result.Add(new List<Table> { table });
                    }
                    else
                    {
                        delayedTables.Add(table);
                    }
                }

                if (delayedTables.Count > 0)
                {
                    result.Add(delayedTables);
                }
            }
            return result;
        }

        /// <summary>
        /// Bulk copies use the command's own connection and transaction, so they belong to the same
        /// provider transaction as the merge batches. Nothing is committed here.
        /// </summary>
        private void ProcessTableSequential(SqlCommand cmd, Table table, DateTime currentDateTime, Dictionary<string, List<string>> filtersByTable, HashSet<string> emptyTables, bool withUserCheck, bool isUpsertPass)
        {
            var deduplicatedRecords = DeduplicateRecords(table);
            // Applies to both passes: if every record is a delete or an ignored delete, the table
            // is skipped entirely.
            if (deduplicatedRecords.Count == 0)
                return;

            var connection = cmd.Connection;
            var transaction = cmd.Transaction;

            if (isUpsertPass)
            {
                _output.Print("Merging table (Upsert): " + table.Name);
                // An empty target table is bulk copied directly, with no temp table or merge.
                if (emptyTables.Contains(table.Schema + "." + table.Name))
                    BulkLoadToOriginalTable(table, deduplicatedRecords, currentDateTime, connection, transaction);
                else
                    ExecuteUpsertPass(cmd, table, deduplicatedRecords, filtersByTable, currentDateTime, connection, transaction, withUserCheck);

                BulkLoadHistoryRecords(table, deduplicatedRecords, currentDateTime, connection, transaction);
            }
            else
            {
                ExecuteDeletePass(cmd, table, deduplicatedRecords, filtersByTable, currentDateTime, connection, transaction, withUserCheck);
            }
        }

        /// <summary>
        /// Opens, commits and disposes its own connection and transaction per table, so a failure
        /// rolls back only this table's pass. Unlike ProcessTableSequential, the upsert here always
        /// goes through a temp table.
        /// </summary>
        private void ProcessTable(Table table, DateTime currentDateTime, Dictionary<string, List<string>> filtersByTable, HashSet<string> emptyTables, bool withUserCheck, bool isUpsertPass)
        {
            var deduplicatedRecords = DeduplicateRecords(table);
            if (deduplicatedRecords.Count == 0)
                return;

            using var connection = new SqlConnection(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            try
            {
                var cmd = connection.CreateCommand();
                cmd.Transaction = transaction;
                // The timeout from the constructor; the provider's command is not used here.
                cmd.CommandTimeout = _commandTimeout;

                if (isUpsertPass)
                {
                    _output.Print("Merging table (Upsert): " + table.Name);
                    ExecuteUpsertPass(cmd, table, deduplicatedRecords, filtersByTable, currentDateTime, connection, transaction, withUserCheck);
                    BulkLoadHistoryRecords(table, deduplicatedRecords, currentDateTime, connection, transaction);
                }
                else
                {
                    ExecuteDeletePass(cmd, table, deduplicatedRecords, filtersByTable, currentDateTime, connection, transaction, withUserCheck);
                }

                transaction.Commit();
            }
            catch
            {
                // A failing rollback is swallowed, so the original exception is the one rethrown.
                try { transaction.Rollback(); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Merges only inserts and updates; foreign-key errors are not tolerated. The temp table is
        /// dropped before the transaction ends.
        /// </summary>
        private void ExecuteUpsertPass(SqlCommand cmd, Table table, List<Record> deduplicatedRecords, Dictionary<string, List<string>> filtersByTable, DateTime currentDateTime, SqlConnection connection, SqlTransaction transaction, bool withUserCheck)
        {
            string strTempTableName = CreateTempTable(cmd, table);
            BulkLoadToTempTable(table, deduplicatedRecords, strTempTableName, currentDateTime, connection, transaction);
            MergeTempToOriginalTable(cmd, table, filtersByTable[table.Schema + "." + table.Name], strTempTableName, withUserCheck, currentDateTime, includeUpdateInsert: true, includeDelete: false, ignoreFKViolations: false);
            DropTempTable(cmd, strTempTableName);
        }

        /// <summary>
        /// The temp table is rebuilt from the same deduplicated records because the upsert pass
        /// already dropped its own. Only the delete part of the merge runs, and foreign-key
        /// violations become warnings.
        /// </summary>
        private void ExecuteDeletePass(SqlCommand cmd, Table table, List<Record> deduplicatedRecords, Dictionary<string, List<string>> filtersByTable, DateTime currentDateTime, SqlConnection connection, SqlTransaction transaction, bool withUserCheck)
        {
            _output.Print("Merging table (Delete): " + table.Name);
            string strTempTableName = CreateTempTable(cmd, table);
            BulkLoadToTempTable(table, deduplicatedRecords, strTempTableName, currentDateTime, connection, transaction);
            MergeTempToOriginalTable(cmd, table, filtersByTable[table.Schema + "." + table.Name], strTempTableName, withUserCheck, currentDateTime, includeUpdateInsert: false, includeDelete: true, ignoreFKViolations: true);
            DropTempTable(cmd, strTempTableName);
        }

        /// <summary>
        /// The writer picks the temp table name and produces the batches, which run in order on
        /// cmd. Errors are wrapped by MaskSqlException. An empty string is returned when the writer
        /// produced nothing, and DropTempTable then does nothing.
        /// </summary>
        private string CreateTempTable(SqlCommand cmd, Table table)
        {
            var writer = new TSQLMergeWriter(_provider.Command.CurrentCrtUpdDate, _provider.Command.CurrentCrtUpdUser);
            string tempTableName = writer.WriteTempTableCreate(table);
            if (writer.IsEmpty)
                return string.Empty;

            foreach (string batch in writer.Batches)
            {
                cmd.CommandText = batch;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw SqlDataProvider.MaskSqlException(ex, cmd);
                }
            }
            return tempTableName;
        }

        /// <summary>
        /// Keeps the first record seen for each primary key, after excluding delete actions. A
        /// single-column key is used as the raw value. A composite key is joined with "|", with
        /// null written as empty, so a key of (1, "a") becomes "1|a". CrtDat and CrtUsr values come
        /// from GetContainerValue below.
        /// </summary>
        private List<Record> DeduplicateRecords(Table table)
        {
            var seenKeys = new HashSet<object>();
            var uniqueRecords = new List<Record>();
            var pkColumns = table.PrimaryKeyConstraint.Columns;
            
            foreach (var record in table.Records.Where(r => r.Action != DatabaseAction.Delete && r.Action != DatabaseAction.IgnoreDelete))
            {
                object key;
                if (pkColumns.Count == 1)
                {
                    key = GetContainerValue(record, pkColumns[0]);
                }
                else
                {
                    key = string.Join("|", pkColumns.Select(col => GetContainerValue(record, col)?.ToString() ?? string.Empty));
                }

                if (seenKeys.Add(key))
                {
                    uniqueRecords.Add(record);
                }
            }
            return uniqueRecords;
        }

        /// <summary>
        /// KeepIdentity writes the supplied identity values instead of generated ones. Each reader
        /// column maps by name. This path is used for empty targets and for history tables.
        /// </summary>
        private void BulkLoadToOriginalTable(Table table, List<Record> deduplicatedRecords, DateTime currentDateTime, SqlConnection connection, SqlTransaction transaction)
        {
            using var reader = new RecordDataReader(table, deduplicatedRecords, currentDateTime, _provider.Command.CurrentCrtUpdUser);
            using var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, transaction)
            {
                DestinationTableName = "[" + table.Schema + "].[" + table.Name + "]",
                BatchSize = 5000,
                BulkCopyTimeout = _commandTimeout
            };

            foreach (Column column in reader.Columns)
            {
                bulk.ColumnMappings.Add(column.Name, column.Name);
            }

            bulk.WriteToServer(reader);
        }

        /// <summary>
        /// Each column and its "_KeepChanges" companion, which the reader supplies because
        /// includeKeepChanges is true, are both mapped into the temp table.
        /// </summary>
        private void BulkLoadToTempTable(Table table, List<Record> deduplicatedRecords, string strTempTableName, DateTime currentDateTime, SqlConnection connection, SqlTransaction transaction)
        {
            using var reader = new RecordDataReader(table, deduplicatedRecords, currentDateTime, _provider.Command.CurrentCrtUpdUser, includeKeepChanges: true);
            using var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.TableLock, transaction)
            {
                DestinationTableName = strTempTableName,
                BatchSize = 5000,
                BulkCopyTimeout = _commandTimeout
            };

            foreach (Column column in reader.Columns)
            {
                bulk.ColumnMappings.Add(column.Name, column.Name);
                bulk.ColumnMappings.Add(column.Name + "_KeepChanges", column.Name + "_KeepChanges");
            }

            bulk.WriteToServer(reader);
        }
        /// <summary>
        /// When every record of the table (before deduplication) is marked Delete, one delete
        /// statement is written per record, and the pass flags are not consulted. Otherwise, the
        /// merge is bracketed by temp-table deduplication, disabling unique non-PK indexes and
        /// self-referencing foreign keys, and then re-enabling and rebuilding them.
        /// </summary>
        private void MergeTempToOriginalTable(SqlCommand cmd, Table table, List<string> xmlFragments, string strSourceTableName, bool withUserCheck, DateTime currentDateTime, bool includeUpdateInsert = true, bool includeDelete = true, bool ignoreFKViolations = false)
        {
            var writer = new TSQLMergeWriter(currentDateTime, _provider.Command.CurrentCrtUpdUser);
            
            if (table.Records.All(x => x.Delete))
            {
                // Delete-only batch: one delete statement per record
                foreach (Record record in table.Records)
                {
                    writer.WriteRecordsOnlyDelete(record);
                }
            }
            else
            {
                writer.WriteDeduplicateTempTableForUniqueIndexes(table, strSourceTableName);
                writer.WriteDisableUniqueNonPKIndexes(table);
                writer.WriteDisableSelfReferencingFKs(table);
                writer.WriteTSQLMerge(table, xmlFragments, strSourceTableName, withUserCheck, includeUpdateInsert, includeDelete);
                writer.WriteEnableSelfReferencingFKs(table);
                writer.WriteRebuildUniqueNonPKIndexes(table);
            }

            // An empty writer means no SQL to send.
            if (writer.IsEmpty) return;

            foreach (string batch in writer.Batches)
            {
                cmd.CommandText = batch;
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    // Only happens in the delete pass. On constraint error 547, a warning is
                    // printed and the remaining batches of this writer are still run.
                    if (ignoreFKViolations && IsForeignKeyViolation(ex))
                    {
                        _output.Print(OutputLevel.Warning, "Could not delete from table '" + table.Name + "' due to foreign key constraint: " + ex.Message);
                        continue;
                    }
                    throw SqlDataProvider.MaskSqlException(ex, cmd);
                }
            }
        }

        /// <summary>
        /// Every error in the collection is checked, not only the first one.
        /// </summary>
        private static bool IsForeignKeyViolation(Exception ex)
        {
            if (ex is SqlException sqlEx)
            {
                foreach (SqlError error in sqlEx.Errors)
                {
                    if (error.Number == 547) // Foreign Key Constraint Violation
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The OBJECT_ID check in tempdb lets the drop succeed even if the temp table is already
        /// gone.
        /// </summary>
        private static void DropTempTable(SqlCommand cmd, string tempName)
        {
            if (string.IsNullOrEmpty(tempName))
                return;
            cmd.CommandText = "IF OBJECT_ID('tempdb.." + tempName + "') IS NOT NULL DROP TABLE " + tempName;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs only for tables with a history table, and only for records whose set has
        /// UpdateHistory. Existing matching rows are deleted first, then one new history row per
        /// record is bulk inserted in the same transaction.
        /// </summary>
        private void BulkLoadHistoryRecords(Table table, List<Record> deduplicatedRecords, DateTime currentDateTime, SqlConnection connection, SqlTransaction transaction)
        {
            if (!table.HasHistoryTable)
                return;

            var historyRecords = deduplicatedRecords.Where(r => r.Set.UpdateHistory).ToList();
            if (historyRecords.Count == 0)
                return;

            string strHistoryTableName = Table.GetHistoryTableName(table.Name);

            // Only rows whose DelDat equals the fixed literal in the statement, and whose keys are
            // among these records, are removed.
            DeleteExistingCurrentHistoryRows(table, historyRecords, strHistoryTableName, connection, transaction);

            var historyTable = table.CreateHistoryTable(table.Schema, strHistoryTableName);
            var historySet = new Set(null, historyTable);

            var historyInsertRecords = historyRecords.Select(snapshotRecord =>
                historySet.CreateHistoryInsertRecord(snapshotRecord, currentDateTime, _provider.Command.CurrentCrtUpdUser)).ToList();

            _output.Print("Merging table (History): " + strHistoryTableName);
            BulkLoadToOriginalTable(historyTable, historyInsertRecords, currentDateTime, connection, transaction);
        }

        /// <summary>
        /// Keys are sent 500 records per DELETE, so 1200 records give three statements covering
        /// 500, 500 and 200 records. A single-column key uses an IN list; a composite key uses
        /// OR-joined groups of ANDed equalities. Values come straight from the record, without the
        /// CrtDat and CrtUsr substitution used in deduplication.
        /// </summary>
        private static void DeleteExistingCurrentHistoryRows(Table mainTable, List<Record> records, string strHistoryTableName, SqlConnection connection, SqlTransaction transaction)
        {
            var pkColumns = mainTable.PrimaryKeyConstraint.Columns;
            using var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;

            for (int i = 0; i < records.Count; i += 500)
            {
                var chunk = records.Skip(i).Take(500).ToList();

                string whereClause;
                if (pkColumns.Count == 1)
                {
                    var pkLiterals = string.Join(", ", chunk.Select(
                        r => FormatSqlLiteral(r.GetContainerValue(pkColumns[0]), pkColumns[0])));
                    whereClause = "[" + pkColumns[0].Name + "] IN (" + pkLiterals + ")";
                }
                else
                {
                    var orConditions = string.Join(" OR ", chunk.Select(record =>
                        "(" + string.Join(" AND ", pkColumns.Select(
                            c => "[" + c.Name + "] = " + FormatSqlLiteral(record.GetContainerValue(c), c))) + ")"));
                    whereClause = orConditions;
                }

                cmd.CommandText = "DELETE FROM [" + mainTable.Schema + "].[" + strHistoryTableName +
                                  "] WHERE [DelDat] = '99991231' AND (" + whereClause + ")";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds an inline literal for the history DELETE. Decimal 1.5 becomes 1.5 under any
        /// culture, and the string it's becomes 'it''s'.
        /// </summary>
        private static string FormatSqlLiteral(object value, Column column)
        {
            if (value == null || value == DBNull.Value)
                return "NULL";

            // Strings, dates and GUIDs are quoted, with embedded apostrophes doubled. Every other
            // type is written with the invariant culture.
            if (value is DateTime dateTimeValue)
                return "'" + dateTimeValue.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
            // Decided by the column type, so a non-DateTime value in a DateTime or Guid column is
            // still quoted.
            if (column.Type == typeof(string) || column.Type == typeof(DateTime) || column.Type == typeof(Guid))
                return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// CrtDat and CrtUsr, matched case-insensitively, always yield the current run's values. If
        /// either is part of the primary key, that part is the same for every record, so
        /// deduplication effectively ignores it.
        /// </summary>
        private object GetContainerValue(Record record, Column column)
        {
            if (column.Name.Equals("CrtDat", StringComparison.InvariantCultureIgnoreCase))
                return _provider.Command.CurrentCrtUpdDate;
            if (column.Name.Equals("CrtUsr", StringComparison.InvariantCultureIgnoreCase))
                return _provider.Command.CurrentCrtUpdUser;
            return record.GetContainerValue(column);
        }
    }
}
