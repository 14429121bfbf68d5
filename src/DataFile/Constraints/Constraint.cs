/*
 * Keeps one lazily built, sorted index of the table's records for each record version, keyed on
 * the constraint's columns, and looks records up in it by key. EnsureIndex builds the index from
 * Table.Records, leaves out records whose key is null, sorts by key and then by record index, and
 * caches the result in a three-slot array indexed by the version value. GetIndexRange
 * binary-searches that index and widens the hit to the whole run of equal keys, and Find and
 * FindAll walk that run. Reset clears one version's slot so the next lookup rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Constraints
{
	public abstract class Constraint
	{
		public string Name { get; protected set; }
		public Table Table { get; }
		public ReadOnlyCollection<Column> Columns
		{
			get { return _columns.AsReadOnly(); }
		}

		private readonly List<Column> _columns = new List<Column>();
		/// <summary>
		/// A null slot means that version's index is not built yet; the slot is chosen by casting
		/// the RecordVersion to int, so only values 0 to 2 fit.
		/// </summary>
		private readonly List<IndexEntry>[] _index = new List<IndexEntry>[3];

		protected Constraint(string strName, Table table, IEnumerable<Column> columns)
		{
			Name = strName;
			Table = table;
			_columns.AddRange(columns);
		}

		public Key GetKey(Record record, RecordVersion version)
		{
			return Key.CreateFromRecord(record, _columns, version);
		}
		/// <summary>
		/// Returns the first record in the key's run whose Action is below Ignore and, when a set
		/// is given, that belongs to it. The run is ordered by record index, so the earliest match
		/// wins. A null or unmatched key gives null.
		/// </summary>
		public Record Find(Key key, Set set, RecordVersion version)
		{
			List<IndexEntry> index;
			int nIndexStart;
			int nIndexEnd;
			if ((index = GetIndexRange(key, version, out nIndexStart, out nIndexEnd)) != null)
			{
				for (int i = nIndexStart; i <= nIndexEnd; i++)
				{
					var record = index[i].Record;
					if (record.Action < DatabaseAction.Ignore) // skip ignored records
					{
						if (set == null || set == record.Set)
							return record;
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Collects the key's run in record-index order and skips ignored records unless
		/// bIncludeIgnored is true. A null or unmatched key gives an empty list, never null.
		/// </summary>
		public List<Record> FindAll(Key key, RecordVersion version, bool bIncludeIgnored)
		{
			var result = new List<Record>();
			List<IndexEntry> index;
			int i;
			int nEnd;
			if ((index = GetIndexRange(key, version, out i, out nEnd)) != null)
			{
				for (; i <= nEnd; i++)
				{
					var record = index[i].Record;
					if (bIncludeIgnored || record.Action < DatabaseAction.Ignore) // skip ignored records
					{
						result.Add(record);
					}
				}
			}
			return result;
		}
		public List<Record> FindAll(Key key, RecordVersion version)
		{
			return FindAll(key, version, false);
		}

		public void Reset(RecordVersion version)
		{
			// Drops only this version's cached index, and the next lookup rebuilds it from the
			// table.
			_index[(int)version] = null;
		}

		protected List<IndexEntry> EnsureIndex(RecordVersion version)
		{
			// Runs before the cache check on every call, so the table's constraints are brought up
			// to date even when a cached index is about to be reused.
			Table.EnsureConstraintsUpToDate();

			List<IndexEntry> index;
			if ((index = _index[(int)version]) != null)
				return index;

			index = new List<IndexEntry>(Table.Records.Count);
			// Records whose key comes back null get no entry and can never be found through this
			// constraint.
			index.AddRange(Table.Records.Select(record => new { record, key = GetKey(record, version) }).Where(a => a.key != null).Select(a => new IndexEntry(a.key, a.record)));
			// Sorting uses IndexEntry.CompareTo, by key and then by record index, which is the
			// order the binary search in GetIndexRange depends on.
			index.Sort();

			_index[(int)version] = index;
			return index;
		}

		private List<IndexEntry> GetIndexRange(Key key, RecordVersion version, out int nStart, out int nEnd)
		{
			if (key == null)
			{
				nStart = -1;
				nEnd = -1;
				return null;
			}

			List<IndexEntry> index = EnsureIndex(version);
			// The probe has no record, so it compares by key alone and BinarySearch may land
			// anywhere inside the run of equal keys.
			var o = new IndexEntry(key, null);
			nStart = index.BinarySearch(o);
			nEnd = nStart;
			if (nStart >= 0)
			{
				// Walks outward using Key's == to cover the full run, e.g. a hit at 5 among equal
				// entries 3 to 7 gives nStart 3 and nEnd 7.
				while (nStart > 0 && index[nStart - 1].Key == key)
					nStart--;
				while (nEnd < index.Count - 1 && index[nEnd + 1].Key == key)
					nEnd++;
				return index;
			}
			else
				return null;
		}

		/// <summary>
		/// Pairs a key with its record; equal keys are ordered by Record.Index when both entries
		/// have a record, otherwise only the keys are compared.
		/// </summary>
		protected class IndexEntry : IComparable<IndexEntry>
		{
			public Key Key { get; }
			public Record Record { get; }

			public IndexEntry(Key key, Record record)
			{
				Key = key;
				Record = record;
			}

			public int CompareTo(IndexEntry other)
			{
				int diff = Key.CompareTo(other.Key);
				if (diff == 0 && Record != null && other.Record != null)
				{
					diff = Record.Index.CompareTo(other.Record.Index);
				}
				return diff;
			}
		}
	}
}
