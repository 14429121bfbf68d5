using GalmeZo.Common;
using GalmeZo.DataFile.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents a row of data in a set.
	/// </summary>
	public class Record
	{
		/// <summary>
		/// The set to which this record belongs.
		/// </summary>
		public Set Set { get; }

		/// <summary>
		/// The update rule to be used for the current
		/// record; if null, a cascaded value will be used.
		/// </summary>
		public UpdateRule UpdateRule { get; }

		/// <summary>
		/// Ind if we have to delete the record.
		/// </summary>
		public bool Delete { get; set; }

		/// <summary>
		/// The database action to perform (insert, update
		/// or no change) when populating the data file.
		/// </summary>
		public DatabaseAction Action { get; set; }

		/// <summary>
		/// Returns the key for the record based on its
		/// original values (the values just after loading).
		/// </summary>
		public Key ContainerKey { get { return GetKey(RecordVersion.Container); } }

		/// <summary>
		/// Returns the key for the record based on its
		/// current values (after editing).
		/// </summary>
		public Key CurrentKey { get { return GetKey(RecordVersion.Current); } }

		/// <summary>
		/// Returns the key for the record based on its its
		/// current values minded by the action intended.
		/// </summary>
		public Key NewKey { get { return GetKey(RecordVersion.New); } }

		/// <summary>
		/// The zero-based index of the row corresponding to
		/// this record into the arrays of container/current
		/// column values and column update rules.
		/// </summary>
		public int Index { get; }

		/// <summary>
		/// Ud during file loading if one or more records with
		/// the same primary key were found in other data files.
		/// </summary>
		public List<Record> DuplicatedRecords { get; set; }

		/// <summary>
		/// Constructs a new data file record.
		/// </summary>
		/// <param name="set">The container set, it must not be null.</param>
		/// <param name="nIndex">Value index (must be greater than or equal to zero).</param>
		/// <param name="updateRule">Update rule; if not null it overwrites the update rule of the parent set and table.</param>
		/// <param name="bDelete">Ind if we have to delete the record.</param>
		public Record(Set set, int nIndex, UpdateRule updateRule, bool bDelete)
		{
			// Check the arguments.
			if (set == null)
				throw new ArgumentNullException("set");

			// The index addresses the per-row arrays kept by each column, so a negative value
			// could never name a cell.
			if (nIndex < 0)
				throw new ArgumentOutOfRangeException("nIndex");

			// Assign the arguments to the properties.
			Set = set;
			Index = nIndex;
			UpdateRule = updateRule;
			Delete = bDelete;
			// Stays null until loading finds the same primary key in other data files.
			DuplicatedRecords = null;
		}

		/// <summary>
		/// Returns the value containerized for given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		public object GetContainerValue(string strName)
		{
			// Check the argument.
			if (String.IsNullOrEmpty(strName))
				throw new ArgumentException("No column name specified.");

			// Get the column.
			Column column = Set.Table.GetColumn(strName);

			// See if we have not found the column.
			if (column == null)
				throw new Exception("No column found with name '" + strName + "' on table '" + Set.Table.Name + "'.");

			// Get the containerized value for the column.
			return GetContainerValue(column);
		}

		/// <summary>
		/// Returns the value containerized for given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		public object GetContainerValue(Column column)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Get the containerized value for the column.
			return column.GetContainerValue(Index);
		}

		/// <summary>
		/// Sets the containerized (i.e. original) value of given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		/// <param name="oValue">The value to set for the column.</param>
		public void SetContainerValue(string strName, object oValue)
		{
			// Get the column, if it doesn't exist, add a template column
			// with a Keep Changes update rule.
			Column column = Set.Table.EnsureColumn(strName);

			// Set the value for the column.
			SetContainerValue(column, oValue);
		}

		/// <summary>
		/// Sets the containerized (i.e. original) value of given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		/// <param name="oValue">The value to set for the column.</param>
		public void SetContainerValue(Column column, object oValue)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Set the value to the column.
			column.SetContainerValue(Index, oValue);
		}

		/// <summary>
		/// Returns the current value of given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		public object GetCurrentValue(string strName)
		{
			// Check the argument.
			if (String.IsNullOrEmpty(strName))
				throw new ArgumentException("No column name specified.");

			// Get the column.
			Column column = Set.Table.GetColumn(strName);

			// See if we have not found the column.
			if (column == null)
				throw new Exception("No column found with name '" + strName + "' on table '" + Set.Table.Name + "'.");

			// Get the current value for the column.
			return GetCurrentValue(column);
		}

		/// <summary>
		/// Returns the current value of given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		public object GetCurrentValue(Column column)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Get the current value for the column.
			return column.GetCurrentValue(Index);
		}

		/// <summary>
		/// Sets the current value of given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		/// <param name="oValue">The value to set for the column.</param>
		public void SetCurrentValue(string strName, object oValue)
		{
			// Get the column, if it doesn't exist, add a template column
			// with a Keep Changes update rule.
			Column column = Set.Table.EnsureColumn(strName);

			// Set the value for the column.
			SetCurrentValue(column, oValue);
		}

		/// <summary>
		/// Sets the current value of given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		/// <param name="oValue">The value to set for the column.</param>
		public void SetCurrentValue(Column column, object oValue)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Set the value to the column.
			column.SetCurrentValue(Index, oValue);
		}

		/// <summary>
        /// Returns the update rule for given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		public UpdateRule GetUpdateRule(string strName)
		{
			// Look for the column.
			Column column = Set.Table.GetColumn(strName);

			// Get the update rule for the column.
			return GetUpdateRule(column);
		}

		/// <summary>
		/// Returns the update rule for given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		public UpdateRule GetUpdateRule(Column column)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Get the update rule for the column.
			return column.GetUpdateRule(Index);
		}

		/// <summary>
		/// Sets the update rule of given column.
		/// </summary>
		/// <param name="strName">Name of the column in set; must not be null or empty.</param>
		/// <param name="updateRule">The update rule to set for the column.</param>
		public void SetUpdateRule(string strName, UpdateRule updateRule)
		{
			// Get the column, if it doesn't exist, add a template column
			// with a Keep Changes update rule.
			Column column = Set.Table.EnsureColumn(strName);

			// Set the update rule for the column.
			SetUpdateRule(column, updateRule);
		}

		/// <summary>
		/// Sets the update rule of given column.
		/// </summary>
		/// <param name="column">The column; must not be null.</param>
		/// <param name="updateRule">The update rule to set for the column.</param>
		public void SetUpdateRule(Column column, UpdateRule updateRule)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Set the update rule to the column.
			column.SetUpdateRule(Index, updateRule);
		}

		/// <summary>
		/// Returns the value in the cell at the intersection of
		/// the column and row of this value according to the given version.
		/// </summary>
		/// <param name="strName">The name of the column; must not be null or empty.</param>
		/// <param name="version">The edit version to return.</param>
		public object GetValue(string strName, RecordVersion version)
		{
			// Look for the column.
			Column column = Set.Table.GetColumn(strName);

			// An unknown name gives a null column here, so the call below throws
			// ArgumentNullException rather than the descriptive exception used by GetCurrentValue.
			return GetValue(column, version);
		}
    
		/// <summary>
		/// Returns the value in the cell at the intersection of
		/// the column and row of this value according to the given version.
		/// </summary>
		/// <param name="column">The column; must not be null, it must belong to this set and data file.</param>
		/// <param name="version">The edit version to return.</param>
		public object GetValue(Column column, RecordVersion version)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Return the value according to the version.
			switch (version)
			{
				// Return the containerized value.
				case RecordVersion.Container:
					return column.GetContainerValue(Index);
				// Return the current value.
				case RecordVersion.Current:
					return column.GetCurrentValue(Index);
				// Return either the container or current value,
				// depending on the database action.
				case RecordVersion.New:
					{
						// See if we have an insert action, or an update action that does not keep changes;
						// in that case the containerized value is returned when available.
						if ((Action == DatabaseAction.Insert) || (Action == DatabaseAction.Update && GetEvaluatedUpdateRule(column) != UpdateRule.KeepChanges))
						{
							// On an insert, or an update whose rule is not KeepChanges, the
							// original value wins, and the current value is used only when no
							// original value exists.
							object value = column.GetContainerValue(Index);
							if (value != null)
							{
								return value;
							}
						}

						// Return the current value, even if it's null.
						return column.GetCurrentValue(Index);
					}
			}

			// We should never reach this point, but in case we do.
			return null;
		}

		/// <summary>
		/// Sets the current value of the given column
		/// and evaluates a potential database action.
		/// </summary>
		public void SetCurrentValueAndUpdateAction(Column column, Object oValue)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// Set the new current value.
			SetCurrentValue(column, oValue);

			// See if the column should be updated in the record.
			UpdateRule updateRule = GetEvaluatedUpdateRule(column);

			// See if we have the _CRT_UPD column and it needs to be updated.
			if (column.IsUpdCrtColumn && Set.UpdateCrtUpd && updateRule != UpdateRule.KeepChanges)
			{
				// A _CRT_UPD column that has to be updated does not change the action on its own,
				// even though ShouldUpdate returns true for it.
				return;
			}

			// If we have already an insert or a delete action pending, don't change it. In case of a delete we hope nobody changes
			// a value in a Delete record (it should actually be disallowed from the UI). In case of an insert, the row needs to be
			// inserted first, regardless of whether we have modifications afterwards.
			if (Action != DatabaseAction.None)
			{
				// An action that is already set (insert, update or delete) is never overwritten,
				// so editing a row that is to be inserted keeps Insert.
				return;
			}

			// If the column needs to be updated to preserve the data integrity, set an update action on the row.
			// If not, do not set any update action since we don't want to change (update) the files if the maintainer
			// doesn't need to explicitly.
			if (ShouldUpdate(column))
			{
				Action = DatabaseAction.Update;
			}
		}

		/// <summary>
		/// Returns ind if the value should be updated to the database
		/// according to the primary/foreign keys of the set/row.
		/// </summary>
		/// <param name="column">The column to check; must not be null and it must be in the same table as the record.</param>
		public bool ShouldUpdate(Column column)
		{
			// Check the argument.
			if (column == null)
				throw new ArgumentNullException("column");

			// See if the column should be updated in the record.
			UpdateRule updateRule = GetEvaluatedUpdateRule(column);

			// See if we have the _CRT_UPD column and it needs to be updated.
			if (column.IsUpdCrtColumn && Set.UpdateCrtUpd && updateRule != UpdateRule.KeepChanges)
			{
				// This comes before the value comparison, so a _CRT_UPD column under such a rule
				// counts as changed even when its values are equal.
				return true;
			}

			// See if we have a primary/unique key column and no original value,
			// which indicates a new value for which an INSERT command should be performed.
			object original = GetContainerValue(column);
			if (original == null)
			{
				// No original value means the row has nothing to update against, so only an insert
				// can apply.
				return false;
			}

			// See if we have a current value.
			object value = GetCurrentValue(column);
			if (value == null)
			{
				// A null current value leaves the row unchanged, whereas DBNull is still compared
				// below.
				return false;
			}

			// If either the container or the current value were DBNull,
			// replace it with a C# null to allow further comparison.
			if (original == DBNull.Value)
				original = null;

			// After this, DBNull and null compare as equal, so DBNull against DBNull needs no
			// update.
			if (value == DBNull.Value)
				value = null;

			// Special comparison is required for byte arrays because
			// 'Comparer.DefaultInvariant' doesn't support byte arrays.
			byte[] originalByteArray = original as byte[];
			byte[] valueByteArray = value as byte[];

			// If only one side is a byte array, or the lengths differ, the loop is skipped and the
			// values count as different.
			if (originalByteArray != null || valueByteArray != null)
			{
				// Byte array comparison, because Comparer.DefaultInvariant doesn't support byte arrays.
				if (originalByteArray != null && valueByteArray != null && originalByteArray.Length == valueByteArray.Length)
				{
					int nByte = 0;
					for (; nByte < originalByteArray.Length; nByte++)
					{
						if (originalByteArray[nByte] != valueByteArray[nByte])
						{
							break;
						}
					}

					// Check the byte array result.
					if (nByte == originalByteArray.Length)
					{
						// We need no update, since both byte arrays are identical.
						return false;
					}
				}
			}
			else
			{
				// The new verison of the Comparer requires that the the values are of the same type.
				// Normalize the string values to avoid an exception if the values are of the same type.
				string strValue = value as string;
				if (strValue != null)
				{
					string strOriginal = original as string;
					if (strOriginal != null)
					{
						// Normalize the new lines to CrLF for future comparison.
						value = StringNormalizer.NormalizeNewLines(strValue);
						// Both sides are normalised only when both are strings, so line-ending
						// differences alone never cause an update. Mixed types go to the comparer
						// as they are.
						original = StringNormalizer.NormalizeNewLines(strOriginal);
					}
				}

				// Perform a comparison of the values.
				if (Comparer.DefaultInvariant.Compare(original, value) == 0)
				{
					// We need no update, since both values are identical.
					return false;
				}
			}

			// See if we have an explicit UpdateRule.KeepChanges which prevents data replacement.
			return updateRule != UpdateRule.KeepChanges;
		}

		/// <summary>
		/// Returns the evaluated update rule of given column
		/// by taking in account the cascaded update rules
		/// at record, set and table levels.
		/// </summary>
		/// <param name="column">The column for which the update rule should be evaluated; must not be null.</param>
		/// <returns></returns>
		public UpdateRule GetEvaluatedUpdateRule(Column column)
		{
			// Check if the record defines a specific update rule for the column.
			UpdateRule updateRule = GetUpdateRule(column);
			// Cascade order: column rule of the record, then the record rule, then the set column
			// rule, then the set rule. None means not defined at that level.
			if (updateRule != UpdateRule.Unspecified)
				return updateRule;

			// Check if the record has a specific update rule.
			updateRule = UpdateRule;
			if (updateRule != UpdateRule.Unspecified)
				return updateRule;

			// Check if the set defines a specific update rule for the column.
			updateRule = Set.GetUpdateRule(column);
			if (updateRule != UpdateRule.Unspecified)
				return updateRule;

			// A _CRT_UPD column that has to be updated does not cascade to the set's update rule.
			if (column.IsUpdCrtColumn && Set.UpdateCrtUpd)
				return updateRule;

			// Use table level as cascaded update rule.
			return Set.UpdateRule;
		}

		/// <summary>
		/// Ensures that the instance can be used as a string.
		/// </summary>
		/// <returns>A user-friendly representation of the file.</returns>
		public override string ToString()
		{
			// NewKey is null when the table has no primary key, and the key then appears empty.
			return String.Format("[{0}] {1} ({2})",
				Action, Set.Table.Name, NewKey);
		}

		/// <summary>
		/// Gets a pretty string of the new (or current if unknown) key in the record for reporting purposes
		/// </summary>
		/// <returns>A user-friendly representation of the file.</returns>
		public string GetPrettyKeyString()
		{

			// Values are matched to key columns by position, so they must be in the same order as
			// the constraint columns.
			Object[] values = this.NewKey?.Values;
			if (values == null)
			{
				return "Unknown key";
			}

			String result = "";
			ReadOnlyCollection<Column> keyColumns = Set.Table.PrimaryKeyConstraint.Columns;
			for (int i = 0; i < keyColumns.Count; i++)
			{
				if (result.Length > 0)
				{
					result += ", ";
				}

				result += String.Format("{0}: {1}", keyColumns[i].Name, values[i]);
			}

			return result;
		}

		/// <summary>
		/// Gets a set of columns with changed values for this record
		/// </summary>
		/// <returns>An array of changed columns.</returns>
		public Column[] GetColumnsWithChanges(bool bWithUpdCrtColumns)
		{
			// ShouldUpdate is evaluated for each column, and _CRT_UPD columns are excluded unless
			// requested.
			return Set.Table.Columns.Where((c) => (bWithUpdCrtColumns || !c.IsUpdCrtColumn) && ShouldUpdate(c)).ToArray();
		}

		/// <summary>
		/// Gets a set of files which were loaded to add this record
		/// </summary>
		/// <returns>An array containing all file paths from which this record was loaded.</returns>
		public string[] GetFilesToLoad()
		{
			List<string> result = new List<string>();

			foreach (Set set in Set.Data.Sets)
			{
				foreach (Record record in set.Records)
				{
					if (record.DuplicatedRecords != null)
					{
						// This collects the duplicate files for every record in the data file, not
						// just this record. Distinct removes repeated paths.
						result.AddRange(record.DuplicatedRecords.Select((r) => r.Set.Data.FileName));
					}
				}
			}

			return result.Distinct().ToArray<string>();
		}

		/// <summary>
		/// Builds a primary key instance with values taken from this value.
		/// </summary>
		/// <param name="version">The version to retrieve for the key.</param>
		private Key GetKey(RecordVersion version)
		{
			// Check if we have no primary key constraint.
			if (this.Set.Table.PrimaryKeyConstraint == null)
				return null;

			// The key is rebuilt on every access and is not cached.
			return this.Set.Table.PrimaryKeyConstraint.GetKey(this, version);
		}
	}
}
