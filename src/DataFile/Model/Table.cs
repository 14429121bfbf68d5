using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Constraints;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents a table in a data file.
	/// </summary>
	public class Table
	{
		#region Fields

		#region Private

		/// <summary>
		/// The list of columns defined in this table.
		/// </summary>
		private readonly List<Column> _columns = new List<Column>();

		/// <summary>
		/// The list of constraints defined in this table.
		/// </summary>
		private readonly List<Constraint> _constraints = new List<Constraint>();

		/// <summary>
		/// The list of records defined in this table.
		/// </summary>
		private readonly List<Record> _records = new List<Record>();

		/// <summary>
		/// Rebuild constraints before evaluating.
		/// </summary>
		/// <remarks>Constraints can be modified by changing columns.</remarks>
		private readonly bool[] _rebuildConstraints = new bool[3];

		/// <summary>
		/// Columns are sorted (due to change in ordinal or new column).
		/// </summary>
		private bool _bColumnsSorted = true;

		/// <summary>
		/// The next index.
		/// </summary>
		private int _nNextIndex;

		#endregion

		#endregion

		#region Properties

		#region Public

		/// <summary>
		/// Gets or sets the schema
		/// </summary>
		public string Schema { get; set; } = "dbo";

		/// <summary>
		/// Gets the name.
		/// </summary>
		public string Name { get; }

		/// <summary>
		/// Gets or sets a boolean value indicating whether this table has a history table or not.
		/// </summary>
		public bool HasHistoryTable { get; set; }

		/// <summary>
		/// Gets a boolean value indicating whether this table is a history table or not.
		/// </summary>
		public bool IsHistoryTable { get; }

		/// <summary>
		/// The primary key constraint
		/// </summary>
		public UniqueKeyConstraint PrimaryKeyConstraint { get; private set; }

		/// <summary>
		/// All the columns.
		/// </summary>
		public IReadOnlyList<Column> Columns
		{
			get
			{
				if (!_bColumnsSorted)
				{
					// Sorting is deferred until the columns are read. List.Sort is unstable, so
					// columns with equal ordinals may change places.
					_columns.Sort((c1, c2) => c1.Ordinal.CompareTo(c2.Ordinal));

					_bColumnsSorted = true;
				}

				// The wrapper is a view of the live list and reflects later additions.
				return _columns.AsReadOnly();
			}
		}

		/// <summary>
		/// All the constraints.
		/// </summary>
		public IReadOnlyList<Constraint> Constraints
		{
			get { return _constraints.AsReadOnly(); }
		}

		/// <summary>
		/// All the records.
		/// </summary>
		public IReadOnlyList<Record> Records => _records.AsReadOnly();

		#endregion

		#endregion

		#region Constructors

		public Table(string strName) : this(strName, false) { }

		/// <summary>
		/// Initializes a new instance of the Table class.
		/// </summary>
		public Table(string strName, bool bIsHistory)
		{
			// An empty name is rejected too, with the same exception.
			if (string.IsNullOrEmpty(strName))
			{
				throw new ArgumentNullException(nameof(strName));
			}

			Name = strName;

			IsHistoryTable = bIsHistory;
		}

		#endregion

		#region Methods

		#region Public

		/// <summary>
		/// Returns the column with the specified name.
		/// </summary>
		/// <param name="strName">
		/// The name of the requested column.
		/// </param>
		/// <returns>
		/// The data column.
		/// </returns>
		public Column GetColumn(string strName)
		{
			if (string.IsNullOrEmpty(strName))
			{
				throw new ArgumentNullException(nameof(strName));
			}

			return _columns.Find(c => string.Equals(c.Name, strName, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Returns a <see cref="System.String"/> that represents this instance.
		/// </summary>
		/// <returns>
		/// A <see cref="System.String"/> that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return Name;
		}

		public void EnsureConstraintsUpToDate()
		{
			for (int i = 0; i < _rebuildConstraints.Length; ++i)
			{
				if (_rebuildConstraints[i])
				{
					foreach (Constraint c in _constraints)
					{
						// The loop index is turned back into a RecordVersion by its numeric value,
						// so flag slot i always stands for the version whose value is i.
						c.Reset((RecordVersion)Enum.Parse(typeof(RecordVersion), i.ToString()));

					}

					// The flag is cleared only after every constraint has been reset, so if a
					// Reset throws, the flag stays set and the next call retries.
					_rebuildConstraints[i] = false;
				}
			}
		}

		/// <summary>
		/// Returns a requested column. If the column does not already exist a new column will be created.
		/// </summary>
		/// <param name="strName">
		/// Name of the requested column.
		/// </param>
		/// <returns>
		/// A data column.
		/// </returns>
		/// <see cref="GetColumn" />
		public Column EnsureColumn(string strName)
		{
			// The lookup comes first so that an existing column keeps its identity flag instead of
			// having it cleared by the overload.
			Column column = GetColumn(strName);
			if (column != null)
			{
				return column;
			}

			return EnsureColumn(strName, false);
		}

		/// <summary>
		/// Returns a requested column. If the column does not already exist a new column will be created.
		/// </summary>
		/// <param name="strName">
		/// Name of the requested column.
		/// </param>
		/// <param name="bIdentity">
		/// A boolean value indicating whether the requested column is the identity column or not.
		/// </param>
		/// <returns>
		/// A data column.
		/// </returns>
		public Column EnsureColumn(string strName, bool bIdentity)
		{
			Column column = GetColumn(strName);
			if (column != null)
			{
				// An existing column's identity flag is overwritten, even with false.
				column.IsIdentity = bIdentity;
				return column;
			}

			// The ordinal grows with the column count, so the third column gets 1002. An appended
			// column therefore keeps the list sorted without clearing the sorted flag.
			column = new Column(this, strName, _columns.Count + 1000, bIdentity);
			_columns.Add(column);

			return column;
		}

		public int GetNextIndex()
		{
			// The first call returns 0.
			return _nNextIndex++;
		}

		public Record CreateRecord(Set set, UpdateRule updateRule, bool bDelete)
		{
			var record = new Record(set, GetNextIndex(), updateRule, bDelete);
			_records.Add(record);

			return record;
		}

		public void DestroyRecord(Record record)
		{
			_records.Remove(record);

			// A removed record may have held values of any version, so every version is marked for
			// a rebuild.
			for (int i = 0; i < _rebuildConstraints.Length; ++i)
			{
				_rebuildConstraints[i] = true;
			}
		}

		public void ColumnOrdinalChanged()
		{
			_bColumnsSorted = false;
		}

		public void ColumnValueChanged(RecordVersion recordVersion)
		{
			// The value must lie in 0..2, the length of the flag array, or this throws
			// IndexOutOfRangeException.
			_rebuildConstraints[(int)recordVersion] = true;
		}

		public void Reset()
		{
			// Records, columns and rebuild flags are left as they are.
			_constraints.Clear();
			PrimaryKeyConstraint = null;
		}

		public void AddUniqueKeyConstraint(string strName, bool bIsPrimaryKey, IList<Column> columns,
			bool bIsClustered = false)
		{
			IEnumerable<Column> enumerable = columns as Column[] ?? columns.ToArray();
			if (enumerable.Any(column => column.Table != this))
			{
				throw new InvalidOperationException(string.Concat("Invalid column found for table '", Name,
					"' (Column does not belong to this table)."));
			}

			// This is checked before anything is built, so a second primary key leaves the table
			// unchanged.
			if (bIsPrimaryKey && PrimaryKeyConstraint != null)
			{
				throw new Exception("Table '" + Name + "' has already a primary key constraint.");
			}

			var constraint = new UniqueKeyConstraint(strName, this, bIsPrimaryKey, enumerable, bIsClustered);

			_constraints.Add(constraint);
			if (constraint.IsPrimaryKey)
			{
				PrimaryKeyConstraint = constraint;
			}
		}

		public void AddForeignKeyConstraint(string strName, IList<Column> columns, Table referencedTable,
			IList<Column> referencedColumns)
		{
			IEnumerable<Column> enumerable = columns as Column[] ?? columns.ToArray();
			if (enumerable.Any(column => column.Table != this))
			{
				throw new InvalidOperationException(string.Concat("Invalid column found for table '", Name,
					"' (Column does not belong to this table)."));
			}

			IEnumerable<Column> referencedEnumerable = referencedColumns as Column[] ?? referencedColumns.ToArray();
			if (referencedEnumerable.Any(referencedColumn => referencedColumn.Table != referencedTable))
			{
				throw new InvalidOperationException(string.Concat("Invalid column found for table '", referencedTable.Name,
					"' (Column does not belong to referenced table)."));
			}

			var constraint = new ForeignKeyConstraint(strName, this, enumerable, referencedTable, referencedEnumerable);

			_constraints.Add(constraint);
		}

		public Table CreateHistoryTable(string strSchema, string strTableName)
		{
			if (string.IsNullOrEmpty(strSchema))
			{
				throw new ArgumentNullException(nameof(strSchema));
			}

			if (string.IsNullOrEmpty(strTableName))
			{
				throw new ArgumentNullException(nameof(strTableName));
			}
			var bqTable = new Table(strTableName, true) { Schema = strSchema };

			IList<Column> columns = new List<Column>();
			// The key name is derived by replacing every case-sensitive occurrence of the table
			// name. For example, "PK_Order" on "Order" becomes "PK_OrderHst" for "OrderHst". This
			// throws if the table has no primary key.
			string strPrimaryKeyName = PrimaryKeyConstraint.Name.Replace(Name, strTableName);
			foreach (Column column in Columns)
			{
				// Columns are read through the sorted view, so the history columns get increasing
				// ordinals in the source's order, not the source ordinals themselves.
				Column columnSnapshot = bqTable.EnsureColumn(column.Name, column.IsIdentity);
				columnSnapshot.ApplyType(column.Type);

				// The history key is the source primary key plus DelDat, taken in column order.
				if (PrimaryKeyConstraint.Columns.Contains(column) || columnSnapshot.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
				{
					columns.Add(columnSnapshot);
				}
			}

			// Ensure DelDat column exists
			if (GetColumn("DelDat") == null)
			{
				// The check is on the source table. A source DelDat was already copied and added
				// to the key in the loop above.
				Column columnSnapshot = bqTable.EnsureColumn("DelDat");
				columnSnapshot.ApplyType(typeof(DateTime));
				columns.Add(columnSnapshot);
			}

			bqTable.AddUniqueKeyConstraint(strPrimaryKeyName, true, columns);

			return bqTable;
		}

		public static string GetHistoryTableName(string strSnapshotTableName)
		{
			// For example, "Order" becomes "OrderHst".
			return strSnapshotTableName + "Hst";
		}

		#endregion

		#endregion
	}
}
