/*
 * Ties a foreign key on this table's columns to a unique key on the referenced table, and resolves
 * a record to the record it references. FindReferenced builds the key from this constraint's own
 * columns and searches the matching unique key's index for the same record version. That unique
 * key is the one whose columns equal the referenced columns in count, order and instance.
 */
using System.Collections.Generic;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Constraints
{
	public class ForeignKeyConstraint : Constraint
	{
		public Table ReferencedTable { get; set; }

		private readonly List<Column> _referencedColumns = new List<Column>();
		private UniqueKeyConstraint _referencedConstraint;

		/// <summary>
		/// Found on first use and cached. If no unique key matches, the field stays null and the
		/// search runs again on the next access.
		/// </summary>
		private UniqueKeyConstraint ReferencedConstraint
		{
			get
			{
				if (_referencedConstraint == null)
				{
					foreach (var constraint in ReferencedTable.Constraints)
					{
						if (constraint is UniqueKeyConstraint uniqueKeyConstraint)
						{
							var constraintColumns = uniqueKeyConstraint.Columns;
							if (_referencedColumns.Count == constraintColumns.Count)
							{
								int i = 0;
								for (; i < _referencedColumns.Count; i++)
								{
									if (_referencedColumns[i] != constraintColumns[i])
										break;
								}
								if (i >= _referencedColumns.Count)
								{
									_referencedConstraint = uniqueKeyConstraint;
									break;
								}
							}
						}
					}
				}
				return _referencedConstraint;
			}
		}

		public ForeignKeyConstraint(string strName, Table table, IEnumerable<Column> columns, Table referencedTable, IEnumerable<Column> referencedColumns)
			: base(strName, table, columns)
		{
			ReferencedTable = referencedTable;

			_referencedColumns.AddRange(referencedColumns);
		}

		public Record FindReferenced(Record record, RecordVersion version)
		{
			Key key = GetKey(record, version);
			// A null key returns null without looking up the referenced constraint.
			return key != null ? ReferencedConstraint.Find(key, null, version) : null;
		}

		public Key GetReferencedKey(Record record, RecordVersion version)
		{
			// Builds the key from the referenced columns rather than from this constraint's own
			// columns.
			return Key.CreateFromRecord(record, _referencedColumns, version);
		}

		public override string ToString()
		{
			return $"FOREIGN KEY {Table.Name}.{Name}";
		}
	}
}
