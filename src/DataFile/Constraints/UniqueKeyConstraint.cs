/*
 * Unique or primary key over a table's columns that can mark duplicate New-version records so only
 * one record per key is acted on.
 */
using System.Collections.Generic;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Constraints
{
	public class UniqueKeyConstraint : Constraint
	{
		public bool IsPrimaryKey { get; private set; }
		public bool IsClustered { get; private set; }

		public UniqueKeyConstraint(string strName, Table table, bool bIsPrimaryKey, IEnumerable<Column> columns, bool bIsClustered = false)
			: base(strName, table, columns)
		{
			IsPrimaryKey = bIsPrimaryKey;
			IsClustered = bIsClustered;
		}

		public override string ToString()
		{
			return $"{(IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE KEY")} {Table.Name}.{Name}";
		}

		/// <summary>
		/// In the New-version index equal keys sit together in record-index order, so the first
		/// record of each key is kept. Each later insert or update becomes Ignore, each later
		/// delete becomes IgnoreDelete, and any other action is left unchanged.
		/// </summary>
		public void SetDuplicatesToIgnore()
		{
			var index = EnsureIndex(RecordVersion.New);
			Key lastKey = null;
			foreach (var entry in index)
			{
				// lastKey changes only when a new run of keys starts, so every entry after the
				// first in a run counts as a duplicate.
				if (entry.Key == lastKey)
				{
					// duplicate --> ignore
					switch (entry.Record.Action)
					{
						case DatabaseAction.Insert:
						case DatabaseAction.Update:
						case DatabaseAction.UpdatePrimaryKey:
							// ignore duplicate
							entry.Record.Action = DatabaseAction.Ignore;
							break;
						case DatabaseAction.Delete:
							// two deletes on duplicate (FK Tree Deletion) --> delete only once
							entry.Record.Action = DatabaseAction.IgnoreDelete;
							break;
						default:
							// ignore
							break;
					}
				}
				else
				{
					lastKey = entry.Key;
				}
			}
		}
	}
}
