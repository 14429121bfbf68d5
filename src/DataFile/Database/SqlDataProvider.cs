/*
 * Reads SQL Server table contents into in-memory record sets and writes queued changes back, one
 * at a time, in batched scripts, or by bulk copy plus T-SQL MERGE. Every SQL call obtains its
 * command from CreateCommand, which lazily opens an owned connection and transaction.
 * ReleaseConnection later commits that transaction and closes the connection. When a caller
 * supplies an open connection instead, release is a no-op and the caller keeps ownership. Because
 * release commits, each public operation that ends in ReleaseConnection forms its own commit unit
 * in owned mode. A nested reader feeds change values, paired with per-column KeepChanges flags,
 * into SqlBulkCopy.
 */
using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Constraints;
using GalmeZo.DataFile.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
namespace GalmeZo.DataFile.Database {
	public class SqlDataProvider {
		/// <summary>
		/// Only a SqlException with a known command is replaced, by a plain Exception whose message
		/// ends with the failing SQL text, so the original exception type is lost to callers; any
		/// other exception is returned unchanged for the caller to throw.
		/// </summary>
		internal static Exception MaskSqlException(Exception ex, IDbCommand command) {
			if (ex is SqlException && command != null) {
				return new Exception(ex.Message + ":\r\n" + command.CommandText);
			}
			return ex;
		}
		/// <summary>
		/// Owned-connection mode: Connection stays null until the first CreateCommand, and
		/// PublicConnection stays false so ReleaseConnection commits and disposes.
		/// </summary>
		public SqlDataProvider(Command command, IOutput output) {
			if (command == null) {
				throw new ArgumentNullException("command");
			}
			if (output == null) {
				throw new ArgumentNullException("output");
			}
			this.Command = command;
			this.Output = output;
		}
		/// <summary>
		/// Borrowed-connection mode: the caller's open connection and its optional transaction are
		/// used as given, and PublicConnection makes ReleaseConnection leave both untouched.
		/// </summary>
		public SqlDataProvider(Command command, IOutput output, SqlConnection connection, SqlTransaction transaction) : this(command, output) {
			if (connection == null) {
				throw new ArgumentNullException("connection");
			}
			if (connection.State != System.Data.ConnectionState.Open) {
				throw new ArgumentException("Only open connections allowed");
			}
			this.Command = command;
			this.Connection = connection;
			this.Transaction = transaction;
			this.PublicConnection = true;
		}
		public Command Command { get; }
		/// <summary>
		/// Set by CreateCommand when it opens an owned connection, and cleared by
		/// ReleaseConnection; the bulk-copy helpers read it directly, so a command must have been
		/// created first.
		/// </summary>
		internal SqlConnection Connection { get; set; }
		/// <summary>
		/// May be null; CreateCommand also drops it once it no longer has a connection.
		/// </summary>
		internal SqlTransaction Transaction { get; set; }
		private IOutput Output { get; }
		private bool PublicConnection { get; }
		/// <summary>
		/// Returns, for each requested schema and each mapped versioned schema, the set of tables
		/// whose heap or clustered index holds zero rows; all keys and table names compare
		/// case-insensitively.
		/// </summary>
		public IDictionary<string, ISet<string>> GetEmptyTables(string[] strSchemata) {
			IDictionary<string, ISet<string>> result = new Dictionary<string, ISet<string>>(StringComparer.OrdinalIgnoreCase);
			if (strSchemata == null || strSchemata.Length == 0) {
				return result;
			}
			// Adds the mapped partner of each requested schema, e.g. requesting "dbo" with a map
			// entry ("dbo", "dbo_v2") queries both "dbo" and "dbo_v2".
			string[] strVersionedSchemata = Command.MapDBSchemas.Where((m) => strSchemata.Contains(m.Item1, StringComparer.OrdinalIgnoreCase)).Select((m) => m.Item2).ToArray();
			// Every queried schema gets an entry, even an empty one, so callers can look up any of
			// them without a missing-key check.
			foreach (string strSchema in strSchemata.Concat(strVersionedSchemata).Distinct(StringComparer.OrdinalIgnoreCase)) {
				result[strSchema] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			}
			SqlCommand cmd = null;
			try {
				cmd = this.CreateCommand();
				// Schema names are inlined as literals with single quotes doubled; index ids 0 and
				// 1 restrict the row sum to the heap or clustered index, so rows are not counted
				// again for each nonclustered index.
				cmd.CommandText =
					"SELECT OBJECT_NAME(T.OBJECT_ID) AS TABLE_NAME, OBJECT_SCHEMA_NAME(T.OBJECT_ID) AS TABLE_SCHEMA FROM SYS.TABLES T WITH(NOLOCK) INNER JOIN SYS.PARTITIONS P WITH(NOLOCK) ON T.OBJECT_ID = P.OBJECT_ID "
					+ "WHERE P.INDEX_ID IN (0,1) "
					+ "AND OBJECT_SCHEMA_NAME(T.OBJECT_ID) IN " + $"({string.Join(",", result.Keys.Select((schema) => "'" + schema.Replace("'", "''") + "'"))}) "
					+ "GROUP BY T.OBJECT_ID HAVING SUM(P.ROWS) = 0";
				using (SqlDataReader result1 = cmd.ExecuteReader()) {
					while (result1.Read()) {
						string tableName = result1.GetString(0);
						string tableSchema = result1.GetString(1);
						// The schema returned by the server always matches a key here, because
						// only those schemas were queried and the dictionary ignores case.
						result[tableSchema].Add(tableName);
					}
				}
			} catch (SqlException ex) {
				throw MaskSqlException(ex, cmd);
			} finally {
				// In owned mode this commits and closes the connection, so a later CreateCommand
				// starts a fresh connection and transaction.
				this.ReleaseConnection();
			}
			return result;
		}
		/// <summary>
		/// Fills the set with the table's current database rows and gives each record an action.
		/// Rows that have no matching container record become Delete records. Matching records get
		/// Ignore when marked for deletion and None otherwise, and SetCurrentValueAndUpdateAction
		/// may then change that action.
		/// </summary>
		public void LoadRecords(Model.Set set, bool bIgnoreRecordsFromXmlInDB, bool bKeepUserModifiedRows) {
			if (set == null) {
				return;
			}
			// Only columns with a resolved Type are loaded; reader ordinals are read positionally,
			// so ordinal i is taken to be columns[i].
			List<Column> columns = set.Table.Columns.Where((column) => column.Type != null).ToList();
			if (columns.Count == 0) {
				throw new Exception("Table '" + set.Table.Name + "' does not exist.");
			}
			UniqueKeyConstraint ukPrimaryKeyConstraint = set.Table.PrimaryKeyConstraint;
			if (ukPrimaryKeyConstraint == null) {
				throw new Exception(string.Concat("Table '", set.Table.Name, "' does not have a primary key."));
			}
			// Maps each primary-key column to its position in the loaded column list so key values
			// can be pulled from the same reader row.
			int[] keyColumnIndexes = new int[ukPrimaryKeyConstraint.Columns.Count];
			for (int keyIndex = 0; keyIndex < keyColumnIndexes.Length; keyIndex++) {
				keyColumnIndexes[keyIndex] = columns.IndexOf(ukPrimaryKeyConstraint.Columns[keyIndex]);
			}
			SqlWriter writer = new SqlWriter(Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser);
			writer.WriteLoadRecordScript(set, $"[{set.Table.Schema}].[{set.Table.Name}]", null, columns, keyColumnIndexes, bIgnoreRecordsFromXmlInDB);
			try {
				SqlCommand cmd = this.CreateCommand();
				cmd.CommandText = writer.ToString();
				try {
					using (SqlDataReader result = cmd.ExecuteReader()) {
						// Computed once per result set from the server type names, so char, nchar
						// and binary values are trimmed in both the key lookup and the value copy.
						bool[] fixedLengthColumns = new bool[columns.Count];
						for (int i = 0; i < columns.Count; i++) {
							fixedLengthColumns[i] = IsFixedLength(result.GetDataTypeName(i));
						}
						object[] keys = new object[keyColumnIndexes.Length];
						while (result.Read()) {
							for (int k = 0; k < keyColumnIndexes.Length; k++) {
								// Key values are trimmed the same way as the stored values;
								// otherwise padded char keys would not match container keys.
								object oValue = TrimFixedLengthValue(fixedLengthColumns[keyColumnIndexes[k]], result[keyColumnIndexes[k]]);
								keys[k] = oValue;
							}
							Key key = Key.Create(keys);
							Record record = set.Find(key, ukPrimaryKeyConstraint, RecordVersion.Container);
							// If the set is not from the container, create a record with the same key that will be deleted later.
							if (record == null) {
								record = set.AddRecord(UpdateRule.Unspecified);
								record.Action = DatabaseAction.Delete;
							} else {
								// Records flagged for deletion are set to Ignore before their
								// current values are applied.
								record.Action = record.Delete ? DatabaseAction.Ignore : DatabaseAction.None;
							}
							for (int iColumn = 0; iColumn < columns.Count; iColumn++) {
								object oValue = TrimFixedLengthValue(fixedLengthColumns[iColumn], result[iColumn]);
								Column column = columns[iColumn];
								record.SetCurrentValueAndUpdateAction(column, oValue);
							}
							// Only applies when the set tracks creation and update columns and is
							// configured to update them; a user-changed row then gets None, so it
							// is left as is.
							if (bKeepUserModifiedRows && record.Set.HasCrtColumns && record.Set.UpdateCrtUpd) {
								if (HasUserChangedRecord(record)) {
									record.Action = DatabaseAction.None;
								}
							}
						}
					}
				} catch (Exception ex) {
					throw MaskSqlException(ex, cmd);
				}
			} finally {
				ReleaseConnection();
			}
		}
		/// <summary>
		/// Delegates the whole multi-table merge to TSQLMergeOrchestrator, which receives this
		/// provider along with the timeout and connection string.
		/// </summary>
		public void TSQLMergeOperation(List<Model.Table> tables, System.Collections.ObjectModel.ReadOnlyCollection<Model.Data> dataCollection, bool withUserCheck) {
			var orchestrator = new TSQLMergeOrchestrator(this, Output, Command.DefaultCommandTimeout, Command.ConnectionString);
			orchestrator.Execute(tables, dataCollection, withUserCheck);
		}
		public void ApplyChanges(List<Change> changes, bool bIgnoreFailedDeletes, int nMaxErrors) {
			// Strategy precedence: T-SQL merge if enabled, otherwise batched scripts, otherwise
			// one round trip per change; any counted error makes the whole call throw after all
			// processing stops.
			int nErrors = Command.ApplyDataWithTSQLMerge ? ApplyChangesMerged(changes, bIgnoreFailedDeletes, nMaxErrors)
				: this.Command.EnableBatchProcessing ? ApplyChangesBatched(changes, bIgnoreFailedDeletes, nMaxErrors)
					: ApplyChangesIndividually(changes, bIgnoreFailedDeletes, nMaxErrors);
			if (nErrors > 0) {
				throw new Exception("Applying data to database failed.");
			}
		}
		/// <summary>
		/// Applies all inserts and updates table by table first, then all deletes, counting one
		/// error per failing table and stopping once the count reaches nMaxErrors.
		/// </summary>
		private int ApplyChangesMerged(List<Change> changes, bool bIgnoreFailedDeletes, int nMaxErrors) {
			var changesByTable = changes
				.GroupBy(c => c.Record.Set.Table)
				.ToList();

			// Budgets two progress steps per table, one for each phase, though a table only
			// advances in the phases where it has changes.
			Command.Progress[ProgressType.Step].Initialize(changesByTable.Count * 2);
			int nErrors = 0;

			try {
				var currentDateTime = Command.CurrentCrtUpdDate;

				var firstUpsertIndex = new Dictionary<Model.Table, int>();
				var firstDeleteIndex = new Dictionary<Model.Table, int>();
				// Records where each table first appears for each action kind, e.g. [B Delete, A
				// Insert, B Update] gives the upsert order A, B and the delete order B.
				for (int i = 0; i < changes.Count; i++) {
					var t = changes[i].Record.Set.Table;
					if (changes[i].Action == DatabaseAction.Insert || changes[i].Action == DatabaseAction.Update || changes[i].Action == DatabaseAction.None) {
						if (!firstUpsertIndex.ContainsKey(t)) firstUpsertIndex[t] = i;
					} else if (changes[i].Action == DatabaseAction.Delete) {
						if (!firstDeleteIndex.ContainsKey(t)) firstDeleteIndex[t] = i;
					}
				}

				var upsertGroups = changesByTable
					.Where(g => firstUpsertIndex.ContainsKey(g.Key))
					.OrderBy(g => firstUpsertIndex[g.Key])
					.ToList();

				var deleteGroups = changesByTable
					.Where(g => firstDeleteIndex.ContainsKey(g.Key))
					.OrderBy(g => firstDeleteIndex[g.Key])
					.ToList();
				// Empty tables are detected before any writes, so tables that start empty take the
				// direct bulk path even if earlier tables in this run filled them.
				var schemas = changesByTable.Select(g => g.Key.Schema).Distinct().ToArray();
				var emptyTables = GetEmptyTables(schemas);
				// Created after GetEmptyTables, which releases an owned connection.
				var cmd = CreateCommand();
				// Build set of keys: "Schema.TableName" for empty tables present in this batch
				var emptyTableKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Keys use "Schema.Name", so equal table names in different schemas stay distinct.
				foreach (var grouping in changesByTable) {
					ISet<string> names;
					if (emptyTables.TryGetValue(grouping.Key.Schema, out names) && names.Contains(grouping.Key.Name))
						emptyTableKeys.Add(grouping.Key.Schema + "." + grouping.Key.Name);
				}
				// --- UPSERT PHASE: process tables in order of their first insert/update ---
				foreach (var groupByTable in upsertGroups) {
					Command.Progress[ProgressType.Step].Increase();
					Model.Table table = groupByTable.Key;
					var tableChanges = groupByTable
						.Where(c => c.Action == DatabaseAction.Insert
								 || c.Action == DatabaseAction.Update
								 || c.Action == DatabaseAction.None)
						.ToList();

					if (tableChanges.Any()) {
						try {
							// An empty target needs no merge, so rows are bulk copied straight
							// into it; otherwise they are staged in a temp table and merged with
							// insert and update only, with the user check enabled.
							if (emptyTableKeys.Contains(table.Schema + "." + table.Name)) {
								BulkLoadChangesToOriginalTable(table, tableChanges, currentDateTime);
							} else {
								using (var tempTable = new TempSQLTable(cmd, table)) {
									BulkLoadChangesToTempTable(table, tableChanges, tempTable.TableName);
									MergeTempToOriginalTable(cmd, table, new List<string>(), tempTable.TableName, true,
										includeUpdateInsert: true, includeDelete: false);
								}
							}
							foreach (var change in tableChanges) {
								change.MarkAsExecuted();
							}
						} catch (Exception ex) {
							// All changes of the failed table are marked failed; earlier tables
							// remain applied and are committed by the release in the finally
							// block.
							nErrors = HandleMergeError(table, tableChanges, ex, nErrors, nMaxErrors);
							if (nErrors >= nMaxErrors) {
								return nErrors;
							}
						}
					}
				}
				// --- DELETE PHASE: process tables in order of their first delete ---
				foreach (var groupByTable in deleteGroups) {
					Command.Progress[ProgressType.Step].Increase();
					Model.Table table = groupByTable.Key;
					// Tables that were empty at the start had no existing rows to delete, so their
					// delete phase is skipped and their delete changes are left unmarked.
					if (emptyTableKeys.Contains(table.Schema + "." + table.Name)) continue;
					var deleteChanges = groupByTable
						.Where(c => c.Action == DatabaseAction.Delete)
						.ToList();

					if (deleteChanges.Any()) {
						try {
							ApplyDeletesMerged(cmd, table, deleteChanges, bIgnoreFailedDeletes);
							foreach (var change in deleteChanges) {
								change.MarkAsExecuted();
							}
						} catch (Exception ex) {
							nErrors = HandleMergeError(table, deleteChanges, ex, nErrors, nMaxErrors);
							if (nErrors >= nMaxErrors) {
								return nErrors;
							}
						}
					}
				}
			} finally {
				// In owned mode this commits every table that succeeded, even when the method
				// returns early because of errors.
				this.ReleaseConnection();
			}
			return nErrors;
		}

		/// <summary>
		/// Deletes are wrapped between disabling and re-enabling self-referencing foreign keys so
		/// that rows referencing each other within the table can be removed.
		/// </summary>
		private void ApplyDeletesMerged(SqlCommand cmd, Model.Table table,
			List<Change> deleteChanges, bool bIgnoreFailedDeletes) {
			SqlWriter writer = new SqlWriter(Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser);
			writer.WriteDisableSelfReferencingFKs(table);
			foreach (Change change in deleteChanges)
				writer.WriteRecordsOnlyDelete(change.Record);
			writer.WriteEnableSelfReferencingFKs(table);

			if (writer.IsEmpty) return;
			foreach (string strSQL in writer.Batches) {
				cmd.CommandText = strSQL;
				try {
					cmd.ExecuteNonQuery();
				} catch (Exception ex) {
					// With bIgnoreFailedDeletes each failing batch is only logged as a warning and
					// the loop continues, so the re-enable batch still runs; without it, the first
					// failure propagates and the caller counts it as one table error.
					if (!bIgnoreFailedDeletes) throw;
					this.Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step],
						"Failed to delete record in table '" + table.Name + "'. Reason: " + ex.Message);
				}
			}
		}

		/// <summary>
		/// Logs the failure and each individual SQL error number, marks every change in the group
		/// failed, and returns the error count increased by exactly one, whatever the group size.
		/// </summary>
		private int HandleMergeError(Model.Table table, List<Change> tableChanges,
			Exception ex, int nErrors, int nMaxErrors) {
			string strMessage = $"Failed to merge table '{table.Name}'. Reason: {ex.Message}";
			this.Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step], strMessage);
			if (ex is SqlException sqlEx) {
				foreach (SqlError err in sqlEx.Errors) {
					this.Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step],
						string.Format("SQL Error: {0}, {1}", err.Number, err.Message));
				}
			}
			foreach (var change in tableChanges) {
				change.MarkAsFailed(ex);
			}
			return nErrors + 1;
		}

		/// <summary>
		/// KeepIdentity preserves identity values from the records, and TableLock takes a bulk
		/// table lock; columns are mapped by name from the reader's column list.
		/// </summary>
		private void BulkLoadChangesToOriginalTable(Model.Table table,
			List<Change> tableChanges, DateTime currentDateTime) {
			List<Record> records = tableChanges.Select(c => c.Record).ToList();
			if (!records.Any()) return;

			using (RecordDataReader reader = new RecordDataReader(
				table, records, currentDateTime, Command.CurrentCrtUpdUser, false)) {
				using (var bulkCopy = new SqlBulkCopy(Connection,
					SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.TableLock, Transaction) {
					DestinationTableName = $"[{table.Schema}].[{table.Name}]",
					BatchSize = 5000,
					BulkCopyTimeout = Command.DefaultCommandTimeout
				}) {
					foreach (Column column in reader.Columns) {
						bulkCopy.ColumnMappings.Add(column.Name, column.Name);
					}
					bulkCopy.WriteToServer(reader);
				}
			}
		}

		/// <summary>
		/// Stages values and KeepChanges flags in the temp table that MergeTempToOriginalTable
		/// reads as the merge source.
		/// </summary>
		private void BulkLoadChangesToTempTable(Model.Table table,
			List<Change> tableChanges, string strTempTableName) {
			var changes = tableChanges
				.Where(c => c.Action == DatabaseAction.Insert || c.Action == DatabaseAction.Update
					|| c.Action == DatabaseAction.None || c.Action == DatabaseAction.Ignore)
				.ToList();

			if (!changes.Any()) return;

			using (ChangeDataReader reader = new ChangeDataReader(
				table, changes, Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser)) {
				using (var bulkCopy = new SqlBulkCopy(Connection,
					SqlBulkCopyOptions.TableLock, Transaction) {
					DestinationTableName = strTempTableName
				}) {
					// Each typed column is mapped together with its "_KeepChanges" companion, so
					// the temp table must contain both names for every column ChangeDataReader
					// emits.
					foreach (Column column in table.Columns.Where(c => c.Type != null)) {
						bulkCopy.ColumnMappings.Add(column.Name, column.Name);
						bulkCopy.ColumnMappings.Add(column.Name + "_KeepChanges", column.Name + "_KeepChanges");
					}
					bulkCopy.WriteToServer(reader);
				}
			}
		}


		/// <summary>
		/// Processes changes one at a time with a SQL round-trip each.
		/// </summary>
		private int ApplyChangesIndividually(List<Change> changes, bool bIgnoreFailedDeletes, int nMaxErrors) {
			// Each change is applied and committed separately through ApplyChange, and each is
			// marked executed or failed.
			Command.Progress[ProgressType.Step].Initialize(changes.Count);
			int nErrors = 0;
			foreach (Change clc in changes) {
				Command.Progress[ProgressType.Step].Increase();
				try {
					ApplyChange(clc, bIgnoreFailedDeletes);
					clc.MarkAsExecuted();
				} catch (Exception ex) {
					clc.MarkAsFailed(ex);
					// Failed deletes are marked failed but not counted when they are to be
					// ignored.
					if (bIgnoreFailedDeletes && clc.Action == DatabaseAction.Delete) {
						continue;
					}
					// Stops when the count reaches nMaxErrors exactly; changes after the stop stay
					// unmarked.
					if (++nErrors == nMaxErrors) {
						break;
					}
				}
			}
			return nErrors;
		}

		/// <summary>
		/// Groups changes into batches of similar Action and DataFile, then applies each batch
		/// as a single SQL script.
		/// </summary>
		private int ApplyChangesBatched(List<Change> changes, bool bIgnoreFailedDeletes, int nMaxErrors) {
			// One progress step per batch; a failed batch adds its full size to the error count.
			List<List<Change>> batches = CreateBatches(changes);
			Command.Progress[ProgressType.Step].Initialize(batches.Count);
			int nErrors = 0;
			foreach (List<Change> batch in batches) {
				Command.Progress[ProgressType.Step].Increase();
				// Only batches made entirely of deletes can have their failure downgraded to a
				// warning and left uncounted.
				bool bLogErrorAsWarning = batch.All(change => change.Action == DatabaseAction.Delete);
				try {
					// Two arguments select the private overload, which sends the whole batch as
					// one script; its second parameter decides warning versus error logging.
					ApplyChanges(batch, bIgnoreFailedDeletes & bLogErrorAsWarning);
					foreach (Change clc in batch) {
						clc.MarkAsExecuted();
					}
				} catch (Exception ex) {
					foreach (Change clc in batch) {
						clc.MarkAsFailed(ex);
					}
					if (bIgnoreFailedDeletes & bLogErrorAsWarning) {
						continue;
					}
					nErrors += batch.Count;
					if (nErrors >= nMaxErrors) {
						break;
					}
				}
			}
			return nErrors;
		}

		/// <summary>
		/// Groups consecutive changes into batches where each batch has a similar Action and DataFile.
		/// A new batch starts when the Action or DataFile changes.
		/// </summary>
		private static List<List<Change>> CreateBatches(List<Change> changes) {
			// Example: [Insert f1, Update f1, Delete f1, Delete f2] becomes [[Insert, Update],
			// [Delete f1], [Delete f2]]; null entries are skipped and never reach a batch.
			List<List<Change>> batches = new List<List<Change>>();
			Change previous = null;
			List<Change> current = null;
			foreach (Change change in changes) {
				if (change == null) {
					continue;
				}
				// Each change is compared with the previous one, not the first of the batch, and a
				// file or delete boundary starts a new batch.
				if (current == null || !IsSimilarChange(change, previous)) {
					current = new List<Change>();
					batches.Add(current);
				}
				current.Add(change);
				previous = change;
			}
			return batches;
		}

		/// <summary>
		/// Similar means the same data file name (ordinal comparison) and either both actions are
		/// Delete or neither is.
		/// </summary>
		private static bool IsSimilarChange(Change self, Change other) {
			return self.Record.Set.Data.FileName == other.Record.Set.Data.FileName
				&& (self.Action == other.Action || (self.Action != DatabaseAction.Delete && other.Action != DatabaseAction.Delete));
		}

		/// <summary>
		/// Public entry that writes one change as SQL and runs each generated batch on a fresh
		/// command; nothing is sent when the writer produced no SQL.
		/// </summary>
		public void ApplyChange(Change change, bool bIgnoreFailedDeletes) {
			SqlWriter writer = new SqlWriter(Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser);
			writer.WriteChange(change, false, false, false, false);
			if (writer.IsEmpty) {
				return;
			}
			try {
				this.Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], string.Format("Apply change '{0}' for record '{1}' in table '{2}.{3}' from data file '{4}'.", change.Action, change.Record.ContainerKey ?? change.Record.CurrentKey, change.Record.Set.Table.Schema, change.Record.Set.Table, change.Record.Set.Data.FileName));
				SqlCommand cmd = this.CreateCommand();
				foreach (string strSQL in writer.Batches) {
					cmd.CommandText = strSQL;
					try {
						cmd.ExecuteNonQuery();
					} catch (Exception ex) {
						// Failed deletes are logged as warnings when ignored, otherwise as errors,
						// but the masked exception is rethrown in both cases, leaving counting to
						// the caller.
						OutputLevel level = (bIgnoreFailedDeletes && change.Action == DatabaseAction.Delete) ? OutputLevel.Warning : OutputLevel.Error;
						this.Output.Print(level, Command.Progress[ProgressType.Step], string.Format("Failed to apply change '{0}' for record '{1}' in table '{2}.{3}' from data file '{4}'. Reason: {5}", change.Action, change.Record.ContainerKey ?? change.Record.CurrentKey, change.Record.Set.Table.Schema, change.Record.Set.Table, change.Record.Set.Data.FileName, ex.Message));
						throw MaskSqlException(ex, cmd);
					}
				}
			} finally {
				// In owned mode each single change is committed here on its own.
				ReleaseConnection();
			}
		}

		/// <summary>
		/// Sends multiple changes to the database in a single round-trip as a concatenated SQL script.
		/// </summary>
		private void ApplyChanges(List<Change> changes, bool bLogErrorAsWarning) {
			if (changes == null || changes.Count <= 0) {
				return;
			}
			SqlWriter writer = new SqlWriter(Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser);
			foreach (Change change in changes) {
				writer.WriteChange(change, false, false, false, false);
			}
			if (writer.IsEmpty) {
				return;
			}
			// The file name for the log message comes from the first change; CreateBatches keeps
			// all changes of a batch on the same file.
			string strFileName = changes.First().Record.Set.Data.FileName;
			string strMessage = string.Concat("changes from data file '", strFileName, "'");
			this.Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], "Apply " + strMessage + ".");
			SqlCommand cmd = null;
			try {
				cmd = this.CreateCommand();
				foreach (string strSql in writer.Batches) {
					cmd.CommandText = strSql;
					cmd.ExecuteNonQuery();
				}
			} catch (SqlException ex) {
				// Only SqlException is logged here; other exceptions propagate without a log line,
				// though the connection is still released.
				OutputLevel level = bLogErrorAsWarning ? OutputLevel.Warning : OutputLevel.Error;
				this.Output.Print(level, Command.Progress[ProgressType.Step], "Failed to apply " + strMessage + ". Reason: " + ex.Message);
				throw MaskSqlException(ex, cmd);
			} finally {
				ReleaseConnection();
			}
		}
		/// <summary>
		/// Fixed-length char types come back space-padded, e.g. "AB  " becomes "AB"; binary values
		/// are not strings and pass through unchanged.
		/// </summary>
		private static Object TrimFixedLengthValue(bool bFixedLength, Object oValue) {
			if (!bFixedLength) {
				return oValue;
			}
			String strValue = oValue as String;
			if (strValue != null) {
				oValue = strValue.TrimEnd(' ');
			}
			return oValue;
		}
		/// <summary>
		/// In owned mode the first call opens a connection and begins a transaction that every
		/// later command joins until ReleaseConnection.
		/// </summary>
		public SqlCommand CreateCommand() {
			if (this.Connection == null) {
				this.Connection = new SqlConnection(this.Command.ConnectionString);
				this.Connection.Open();
				this.Transaction = this.Connection.BeginTransaction();
			}
			// A SqlTransaction whose Connection is null has already been committed or rolled back,
			// so it is dropped and the command runs without a transaction.
			if (this.Transaction != null) {
				if (this.Transaction.Connection == null) {
					this.Transaction = null;
				}
			}
			SqlCommand result = this.Connection.CreateCommand();
			result.CommandTimeout = this.Command.DefaultCommandTimeout;
			if (this.Transaction != null) {
				result.Transaction = this.Transaction;
			}
			return result;
		}
		public SqlCommand CreateCommand(string strSQL, string strDBSchema, string strTableName) {
			SqlCommand result = this.CreateCommand();
			result.CommandText = strSQL;
			result.Parameters.AddWithValue("@DBSchema", strDBSchema);
			result.Parameters.AddWithValue("@Table", strTableName);
			return result;
		}
		/// <summary>
		/// Does nothing for a borrowed connection; otherwise commits any live transaction, then
		/// disposes and clears the connection so the next CreateCommand reopens it.
		/// </summary>
		public void ReleaseConnection() {
			if (this.PublicConnection) {
				return;
			}
			if (this.Connection == null) {
				return;
			}
			if (this.Transaction != null && this.Transaction.Connection != null) {
				this.Transaction?.Commit();
			}
			this.Connection.Dispose();
			this.Connection = null;
		}
		/// <summary>
		/// Compares the server type name case-insensitively against binary, char and nchar only;
		/// other types such as varchar return false.
		/// </summary>
		private static bool IsFixedLength(String strDataType) {
			String type = strDataType.ToLowerInvariant();
			if (type == "binary" || type == "char" || type == "nchar") {
				return true;
			}
			return false;
		}
		/// <summary>
		/// True when a row has CrtUsr set to a non-deploy account and no UpdUsr, or has UpdUsr set
		/// to a non-deploy account; rows touched only by the deploy account, or with neither user
		/// set, return false.
		/// </summary>
		private static bool HasUserChangedRecord(Model.Record record) {
			string createUser = record.GetCurrentValue("CrtUsr") as string;
			// UpdUsr may not exist in this container version — only read it when the column exists
			string updateUser = record.Set.HasUpdColumns ? record.GetCurrentValue("UpdUsr") as string : null;

			// CrtUsr-only path: ignore known deploy accounts that broadly update CrtUsr
			bool createOnly = string.IsNullOrWhiteSpace(updateUser)
				&& !string.IsNullOrWhiteSpace(createUser)
				&& !"EXAMPLEDOMAIN\\deploy".Equals(createUser, StringComparison.OrdinalIgnoreCase);
			// UpdUsr path: any non-null, non-deploy value counts as a real user edit.
			// This does NOT require CrtUsr to be non-null — covers forms created directly by a user.
			bool updatedByUser = !string.IsNullOrWhiteSpace(updateUser)
				&& !"EXAMPLEDOMAIN\\deploy".Equals(updateUser, StringComparison.OrdinalIgnoreCase);

			return createOnly || updatedByUser;
		}
		/// <summary>
		/// Overrides the creation stamp columns with the run's fixed date and user, so loaded rows
		/// carry this run's values; all other columns use the record's container value.
		/// </summary>
		private static object GetContainerValue(Record record, Column column, DateTime currentDateTime, string crtUpdUser) {
			if (column.Name.Equals("CrtDat", StringComparison.InvariantCultureIgnoreCase)) {
				return currentDateTime;
			}
			if (column.Name.Equals("CrtUsr", StringComparison.InvariantCultureIgnoreCase)) {
				return crtUpdUser;
			}
			return record.GetContainerValue(column);
		}
		/// <summary>
		/// Builds the merge script and runs its batches in order on the shared command; a failed
		/// batch stops the rest and is rethrown through MaskSqlException.
		/// </summary>
		private void MergeTempToOriginalTable(SqlCommand cmd, Model.Table table, List<string> XMLFilters, string strSourceTableName, bool withUserCheck, bool includeUpdateInsert = true, bool includeDelete = true) {
			TSQLMergeWriter writer = new TSQLMergeWriter(Command.CurrentCrtUpdDate, Command.CurrentCrtUpdUser);
			// Uses the table's full record list, not the temp table contents, and All is also true
			// when there are no records, in which case only delete statements would be written.
			if (table.Records.All(x => x.Delete)) {
				foreach (Model.Record record in table.Records) {
					writer.WriteRecordsOnlyDelete(record);
				}
			} else {
				// Deduplicates the temp table for unique indexes and suspends unique
				// non-primary-key indexes and self-referencing foreign keys around the MERGE, then
				// restores them in reverse order.
				writer.WriteDeduplicateTempTableForUniqueIndexes(table, strSourceTableName);
				writer.WriteDisableUniqueNonPKIndexes(table);
				writer.WriteDisableSelfReferencingFKs(table);
				writer.WriteTSQLMerge(table, XMLFilters, strSourceTableName, withUserCheck, includeUpdateInsert, includeDelete);
				writer.WriteEnableSelfReferencingFKs(table);
				writer.WriteRebuildUniqueNonPKIndexes(table);
			}
			if (writer.IsEmpty) {
				return;
			}
			foreach (string s in writer.Batches) {
				cmd.CommandText = s;
				try {
					cmd.ExecuteNonQuery();
				} catch (Exception e) {
					throw MaskSqlException(e, cmd);
				}
			}
		}
		/// <summary>
		/// An <see cref="IDataReader"/> to use with the SqlBulkCopy, for changes. It can output the *_KeepChanges columns.
		/// </summary>
		private class ChangeDataReader : IDataReader, IDisposable {
			/// <summary>
			/// Columns are fixed at construction to those with a Type, in the same order as the
			/// mappings in BulkLoadChangesToTempTable.
			/// </summary>
			private readonly Model.Table _table;
			private readonly List<Change> _changes;
			private readonly List<Column> _columns;
			private readonly DateTime _currentDateTime;
			private readonly string _crtUpdUser;

			/// <summary>
			/// Starts before the first change; Read must be called before any GetValue.
			/// </summary>
			private int _currentIndex = -1;
			private bool _isClosed;

			/// <summary>
			/// Fields are interleaved: for columns [Id, Name], ordinals 0 to 3 are Id,
			/// Id_KeepChanges, Name, Name_KeepChanges.
			/// </summary>
			public int FieldCount {
				// Attribute and additional KeepChanges-column
				get { return this._columns.Count * 2; }
			}

			public int Depth {
				get { return 0; }
			}

			public bool IsClosed {
				get { return this._isClosed; }
			}

			public int RecordsAffected {
				get { return -1; }
			}

			/// <summary>
			/// Lookup by name throws; consumers must resolve names through GetOrdinal, which scans
			/// GetName case-insensitively.
			/// </summary>
			public object this[int i] {
				get { return this.GetValue(i); }
			}

			public object this[string name] {
				get {
					throw new InvalidOperationException();
				}
			}

			/// <summary>
			/// Initializes a new instance of the <see cref="ChangeDataReader"/> class.
			/// </summary>
			/// <param name="table">The table being handled.</param>
			/// <param name="changes">The changes to transfer.</param>
			/// <param name="currentDateTime">The current fixed date and time.</param>
			/// <param name="crtUpdUser">The CrtUpd user.</param>
			public ChangeDataReader(Model.Table table, List<Change> changes, DateTime currentDateTime, String crtUpdUser) {
				// Stores the changes list itself, so it must not change while the reader is in
				// use.
				this._table = table;
				this._changes = changes;
				this._currentDateTime = currentDateTime;
				this._crtUpdUser = crtUpdUser;
				this._columns = table.Columns.Where((c) => c.Type != null).ToList();
			}

			/// <summary>
			/// Odd ordinals return whether the column's evaluated update rule is KeepChanges; even
			/// ordinals return the container value after the adjustments below.
			/// </summary>
			public Object GetValue(int i) {
				int iColumn = i / 2;
				Boolean bIsKeepChanges = i % 2 != 0;
				Column column = this._columns[iColumn];
				Record record = this._changes[this._currentIndex].Record;
				if (bIsKeepChanges) {
					return record.GetEvaluatedUpdateRule(column) == UpdateRule.KeepChanges;
				}

				Object oValue = GetContainerValue(record, column, this._currentDateTime, this._crtUpdUser);
				// For table DOF, column ContainsForm is always sent as false, whatever the record
				// holds.
				if (String.Equals(this._table.Name, "DOF", StringComparison.OrdinalIgnoreCase)
					&& String.Equals(column.Name, "ContainsForm", StringComparison.OrdinalIgnoreCase)) {
					oValue = false;
				}
				if (oValue == null) {
					return DBNull.Value;
				}
				String strValue = oValue as String;
				// Strings longer than a positive MaxLength are cut, e.g. 12 characters with
				// MaxLength 10 keep the first 10; a MaxLength of zero or less means no limit.
				if (strValue != null && column.MaxLength > 0 && strValue.Length > column.MaxLength) {
					oValue = strValue.Substring(0, column.MaxLength);
				}
				// DateTime columns holding text are parsed with the current culture; text that
				// fails to parse is passed on unchanged.
				if (column.Type == typeof(DateTime)) {
					strValue = oValue as String;
					DateTime result;

					if (strValue != null && DateTime.TryParse(strValue, out result)) {
						return result;
					}
				}
				return oValue;
			}

			/// <summary>
			/// Advances one change per call and reports false once past the last one; an empty list
			/// yields no rows.
			/// </summary>
			public Boolean Read() {
				this._currentIndex++;
				return this._currentIndex < this._changes.Count;
			}

			/// <summary>
			/// Only flags the reader closed; it holds no resources of its own.
			/// </summary>
			public void Dispose() {
				this._isClosed = true;
			}

			public String GetName(int i) {
				int iColumn = i / 2;
				if (i % 2 == 0) {
					return this._columns[iColumn].Name;
				}
				return this._columns[iColumn].Name + "_KeepChanges";
			}

			public String GetDataTypeName(int i) {
				int iColumn = i / 2;
				if (i % 2 == 0) {
					return this._columns[iColumn].Type.Name;
				}
				return typeof(Boolean).Name;
			}

			public Type GetFieldType(int i) {
				int iColumn = i / 2;
				if (i % 2 == 0) {
					return this._columns[iColumn].Type;
				}
				return typeof(Boolean);
			}

			public int GetOrdinal(string name) {
				for (int i = 0; i < this.FieldCount; i++) {
					if (this.GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase)) {
						return i;
					}
				}
				throw new ArgumentException("Column '" + name + "' not found");
			}

			public Boolean GetBoolean(int i) {
				return (Boolean)this.GetValue(i);
			}

			public Byte GetByte(int i) {
				return (Byte)this.GetValue(i);
			}

			/// <summary>
			/// Streaming access, nested readers, bulk value reads and schema tables are not
			/// supported and throw.
			/// </summary>
			public long GetBytes(int i, long fieldOffset, Byte[] buffer, int bufferoffset, int length) {
				throw new InvalidOperationException();
			}

			public char GetChar(int i) {
				return (char)this.GetValue(i);
			}

			public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) {
				throw new InvalidOperationException();
			}

			public Guid GetGuid(int i) {
				return (Guid)this.GetValue(i);
			}

			public Int16 GetInt16(int i) {
				return (Int16)this.GetValue(i);
			}

			public Int32 GetInt32(int i) {
				return (Int32)this.GetValue(i);
			}

			public Int64 GetInt64(int i) {
				return (Int64)this.GetValue(i);
			}

			public float GetFloat(int i) {
				return (float)this.GetValue(i);
			}

			public double GetDouble(int i) {
				return (Double)this.GetValue(i);
			}

			public String GetString(int i) {
				return (String)this.GetValue(i);
			}

			public Decimal GetDecimal(int i) {
				return (Decimal)this.GetValue(i);
			}

			public DateTime GetDateTime(int i) {
				return (DateTime)this.GetValue(i);
			}

			public IDataReader GetData(int i) {
				throw new InvalidOperationException();
			}

			/// <summary>
			/// True only for the DBNull that GetValue substitutes for null container values.
			/// </summary>
			public bool IsDBNull(int i) {
				return this.GetValue(i) == DBNull.Value;
			}

			public int GetValues(object[] values) {
				throw new InvalidOperationException();
			}

			public void Close() {
				this._isClosed = true;
			}

			public DataTable GetSchemaTable() {
				throw new InvalidOperationException();
			}

			/// <summary>
			/// Exposes exactly one result set, so there is never a next one.
			/// </summary>
			public bool NextResult() {
				return false;
			}
		}
	}
}
