/*
 * Wraps one record's pending database action together with its result and error, and orders
 * changes for execution. Callers link dependents with AddChangeToExecuteAfter; EvaluateSort then
 * pushes each dependent's SortNumber past its predecessor's, recursing through the chain.
 * CompareTo sorts by SortNumber and then by the original Number. CreateHistoryChanges derives the
 * extra changes that write a record's history rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
	public class Change : IComparable<Change>
	{
		public int SortNumber { get; private set; }
		public Record Record { get; private set; }
		public int Number { get; private set; }
		public ChangeResult Result { get; private set; }
		public Exception Error { get; private set; }
		public DatabaseAction Action => this.Record.Action;

		/// <summary>
		/// Changes that must run after this one; it stays null until the first one is added.
		/// </summary>
		List<Change> ChangesToExecuteAfter { get; set; }

		public Change(Record record, int nNumber)
		{
			this.Record = record;
			Number = nNumber;
			Result = ChangeResult.Pending;
			Error = null;
			SortNumber = nNumber;
		}

		/// <summary>
		/// Equal SortNumbers fall back to Number, so changes not raised by any dependency keep
		/// their creation order.
		/// </summary>
		public int CompareTo(Change other)
		{
			int diff = SortNumber;
			int order = diff.CompareTo(other.SortNumber);
			if (order == 0)
			{
				diff = Number;
				return diff.CompareTo(other.Number);
			}
			return order;
		}

		public override string ToString()
		{
			string strResult = $"{Number}-{Result}: {Record}";
			if (Error != null)
				strResult += $" [{Error.Message}]";
			return strResult;
		}

		public void AddChangeToExecuteAfter(Change change)
		{
			if (change == null)
				throw new ArgumentNullException(nameof(change));
			// A change cannot be made to run after itself.
			if (change == this)
				throw new ArithmeticException(nameof(change));

			if (ChangesToExecuteAfter == null)
				ChangesToExecuteAfter = new List<Change>();

			ChangesToExecuteAfter.Add(change);
		}
		/// <summary>
		/// SortNumber starts equal to Number, so a value above Number means a predecessor has
		/// already placed this change and it is skipped as a root. Each dependent is evaluated one
		/// level deeper with a new, empty path.
		/// </summary>
		public void EvaluateSort(int nMaxDepth)
		{
			if (SortNumber > Number)
				return; // evaluated already

			if (ChangesToExecuteAfter == null)
				return; // nothing recursive to do

			foreach (var change in ChangesToExecuteAfter)
			{
				change.EvaluateRecursive(SortNumber + 1, nMaxDepth - 1, new List<Change>());
			}
		}

		public void MarkAsExecuted()
		{
			Result = ChangeResult.Executed;
			Error = null;
		}
		public void MarkAsFailed(Exception ex)
		{
			Result = ChangeResult.Failed;
			Error = ex;
		}

		/// <summary>
		/// Returns an empty list when the set does not update history or the table has no history
		/// table. Insert and Delete each yield one history change numbered 0; Update yields an
		/// update change numbered 0 and then an insert numbered 1; any other action yields none.
		/// </summary>
		public ICollection<Change> CreateHistoryChanges(DateTime dtCurrentDateTime, bool bWithCurrentVersion, string crtUpdUser)
		{
			ICollection<Change> changes = new List<Change>();
			if (!this.Record.Set.UpdateHistory || !this.Record.Set.Table.HasHistoryTable)
				return changes;

			var historyTable = this.Record.Set.Table.CreateHistoryTable(this.Record.Set.Table.Schema, Table.GetHistoryTableName(this.Record.Set.Table.Name));
			var historySet = this.Record.Set.CreateHistorySet(historyTable, this.Record);

			switch (Action)
			{
				case DatabaseAction.Insert:
					Record historyInsertRecord = historySet.CreateHistoryInsertRecord(this.Record, dtCurrentDateTime, crtUpdUser);
					changes.Add(new Change(historyInsertRecord, 0));
					break;
				case DatabaseAction.Update:
					Record historyUpdateRecord = historySet.CreateHistoryUpdateRecord(this.Record, dtCurrentDateTime, bWithCurrentVersion, crtUpdUser);
					changes.Add(new Change(historyUpdateRecord, 0));
					Record historyInsertRecord2 = historySet.CreateHistoryInsertRecord(this.Record, dtCurrentDateTime, crtUpdUser);
					changes.Add(new Change(historyInsertRecord2, 1));
					break;
				case DatabaseAction.Delete:
					Record historyDeleteRecord = historySet.CreateHistoryDeleteRecord(this.Record, dtCurrentDateTime, crtUpdUser);
					changes.Add(new Change(historyDeleteRecord, 0));
					break;
			}
			return changes;
		}

		/// <summary>
		/// Raises SortNumber to nSort and passes nSort + 1 down, e.g. root A at 1 gives B 2 and
		/// then C 3 unless they already sort that late. A branch stops at any change already at or
		/// past nSort.
		/// </summary>
		private void EvaluateRecursive(int nSort, int nMaxDepth, IList<Change> path)
		{
			if (SortNumber >= nSort)
				return; // sortnumber is already greater, skip processing in this path

			SortNumber = nSort;
			path.Add(this);

			if (ChangesToExecuteAfter == null)
				return;

			// Throws when the depth budget is used up or this change appears twice on the current
			// path, listing the path with each change's data file. Each child gets its own copy of
			// the path, so sibling branches do not see each other.
			if (nMaxDepth <= 0 || path.Count(c => c == this) > 1)
				throw new Exception($"Cyclic dependencies in data found:\r\n{string.Join("\r\n", path.Select(c => $"{c}, {c.Record.Set.Data.FileName}"))}");

			foreach (var change in ChangesToExecuteAfter)
			{
				change.EvaluateRecursive(nSort + 1, nMaxDepth - 1, new List<Change>(path.ToList()));
			}
		}
	}
}
