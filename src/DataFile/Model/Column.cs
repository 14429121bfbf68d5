/*
 * Holds one table column's schema details and, per record index, its Container and Current values
 * and an update rule, each kept in a growable array. The setters check a value's type against the
 * column Type, double an array's capacity when the index is past its end, and tell the table which
 * version changed; update rules report New. ApplySchemaData and ApplyType fold read schema into
 * the column, and ApplyType also turns string container values into the column type once that type
 * is known.
 */
using System;
using System.Collections.Generic;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
	public class Column
	{
		public Table Table { get; }
		public string Name { get; private set; }
		public int Ordinal { get; private set; }
		public Type Type { get; private set; }
		public bool IsUpdCrtColumn { get; }
		public bool IsUpdateInfoColumn { get; }
		public bool IsIdentity { get; set; }
		public bool IsUnicode { get; set; }
		public bool IsDateTime2 { get; set; }
		public bool IsNullable { get; set; }
		public string SqlTypeName { get; set; }
		public byte Precision { get; set; }
		public byte Scale { get; set; }

		/// <summary>
		/// A column whose Ordinal equals int.MaxValue reports itself as hidden.
		/// </summary>
		private const int HIDDEN_ORDINAL = int.MaxValue;
		private const int INITIAL_CAPACITY = 16;

		/// <summary>
		/// Indexed by record index; through GetUpdateRule, slots past the end read as Unspecified.
		/// </summary>
		private UpdateRule[] _updateRules = new UpdateRule[INITIAL_CAPACITY];
		public int MaxLength { get; set; } = -1;

		public bool IsHidden => Ordinal == HIDDEN_ORDINAL;

		private object[] ContainerValues { get; set; } = new object[INITIAL_CAPACITY];
		private object[] CurrentValues { get; set; } = new object[INITIAL_CAPACITY];


		public Column(Table table, string strName, int nOrdinal, bool bIdentity)
		{
			if (table == null)
				throw new ArgumentNullException(nameof(table));
			if (string.IsNullOrEmpty(strName))
				throw new ArgumentNullException(nameof(strName));

			this.Table = table;
			Name = strName;
			Ordinal = nOrdinal;
			IsIdentity = bIdentity;
			// Names are compared ignoring case. UpdDat and UpdUsr count as update-info columns and
			// as update/create columns, while CrtDat, CrtUsr and DelDat count only as
			// update/create columns.
			IsUpdateInfoColumn = Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase) || Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase);
			IsUpdCrtColumn = Name.Equals("UpdDat", StringComparison.OrdinalIgnoreCase) || Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase) || Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase) || Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase) || Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase);
		}

		public override string ToString()
		{
			string strResult = $"{Ordinal}: {Table.Name}.{Name}";
			if (Type != null)
			{
				strResult += " [" + Type.Name + "]";
			}
			return strResult;
		}

		/// <summary>
		/// An index past the array returns null instead of throwing.
		/// </summary>
		public object GetContainerValue(int nIndex)
		{
			return nIndex < ContainerValues.Length ? ContainerValues[nIndex] : null;
		}
		public void SetContainerValue(int nIndex, object oValue)
		{
			// Strings are accepted even when Type is something else, because they are converted
			// later in ApplyType; null and DBNull also pass, and any other value must be exactly
			// Type.
			if (oValue != null && !ReferenceEquals(oValue, DBNull.Value) && !(oValue is string) && oValue.GetType() != Type)
				throw new InvalidOperationException(string.Format("Invalid type in container for column '{0}.{1}' and value '{2}'.", Table.Name, Name, oValue));

			// Storing null past the end is a no-op because that slot already reads as null.
			// Otherwise the capacity doubles until it covers the index, e.g. a length of 16 and
			// index 40 grows to 32 and then 64.
			if (nIndex >= ContainerValues.Length)
			{
				if (oValue == null)
					return; // nothing to do
				// resize needed
				int nNewCapacity = ContainerValues.Length * 2;
				while (nIndex >= nNewCapacity)
					nNewCapacity *= 2;

				var containerValues = new object[nNewCapacity];
				ContainerValues.CopyTo(containerValues, 0);
				ContainerValues = containerValues;
			}

			// The table is notified on every store that reaches the array, even when the value has
			// not changed.
			ContainerValues[nIndex] = oValue;
			Table.ColumnValueChanged(RecordVersion.Container);
		}

		public object GetCurrentValue(int nIndex)
		{
			return nIndex < CurrentValues.Length ? CurrentValues[nIndex] : null;
		}
		public void SetCurrentValue(int nIndex, object oValue)
		{
			// Unlike container values, a string is accepted here only when Type is string; if Type
			// is null, any value other than null or DBNull throws.
			if (oValue != null && !ReferenceEquals(oValue, DBNull.Value) && oValue.GetType() != Type)
				throw new InvalidOperationException(string.Format("Invalid current type or type not specified for column '{0}.{1}' and value '{2}'.", Table.Name, Name, oValue));

			if (nIndex >= CurrentValues.Length)
			{
				if (oValue == null)
					return; // nothing to do
				// resize needed
				int nNewCapacity = CurrentValues.Length * 2;
				while (nIndex >= nNewCapacity)
					nNewCapacity *= 2;

				var currentValues = new object[nNewCapacity];
				CurrentValues.CopyTo(currentValues, 0);
				CurrentValues = currentValues;
			}

			CurrentValues[nIndex] = oValue;
			Table.ColumnValueChanged(RecordVersion.Current);
		}

		public UpdateRule GetUpdateRule(int nIndex)
		{
			return nIndex < _updateRules.Length ? _updateRules[nIndex] : UpdateRule.Unspecified;
		}
		/// <summary>
		/// Uses the same growth rule as the value arrays; storing Unspecified past the end is a
		/// no-op.
		/// </summary>
		public void SetUpdateRule(int nIndex, UpdateRule updateRule)
		{
			if (nIndex >= _updateRules.Length)
			{
				if (updateRule == UpdateRule.Unspecified)
					return; // nothing to do
				// resize needed
				int nNewCapacity = _updateRules.Length * 2;
				while (nIndex >= nNewCapacity)
					nNewCapacity *= 2;

				var updateRules = new UpdateRule[nNewCapacity];
				_updateRules.CopyTo(updateRules, 0);
				_updateRules = updateRules;
			}

			_updateRules[nIndex] = updateRule;
			Table.ColumnValueChanged(RecordVersion.New);
		}


		/// <summary>
		/// Only the letter case of the name may change; any other name throws.
		/// </summary>
		public void ApplyName(string strName)
		{
			if (!string.Equals(Name, strName, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Cannot change column name of column '" + Table.Name + "." + Name + "' to name '" + strName + "'.");
			Name = strName;
		}

		/// <summary>
		/// Ordinal, Unicode, DateTime2 and MaxLength take the schema values, but a type is applied
		/// only when none is set yet, so an existing type is kept even if the schema differs.
		/// </summary>
		public void ApplySchemaData(string strName, int nOrdinal, Type type, bool bIsUnicode, bool bIsDateTime2, int nMaxLength = -1)
		{
			ApplyName(strName);
			if (Ordinal != nOrdinal)
				ApplyOrdinal(nOrdinal);
			if (Type == null)
				ApplyType(type);
			if (IsUnicode != bIsUnicode)
				IsUnicode = bIsUnicode;
			if (IsDateTime2 != bIsDateTime2)
				IsDateTime2 = bIsDateTime2;
			if (MaxLength != nMaxLength)
				MaxLength = nMaxLength;
		}
		public void ApplyType(Type type)
		{
			if (Type != null && Type != type)
				throw new ArgumentException($"Cannot change column type of column '{Table.Name}.{Name}' to type '{type}'.");
			Type = type;

			// Convert from string to other type (performed during read)
			if (Type != typeof(string))
			{
				// Every string slot is converted to the column type; a failure is rethrown with
				// the value, the column and the data file of the record at that same index.
				for (int i = 0; i < ContainerValues.Length; i++)
				{
					try
					{
						if (ContainerValues[i] is string value)
							ContainerValues[i] = TypeConverter.ConvertToType(value, Type);
					}
					catch (Exception ex)
					{
						throw new Exception(string.Format("Applying type '{0}' for value '{1}' in '{2}.{3}' ({4}) failed: {5}", type, ContainerValues[i], Table.Name, Name, GetDataFileName(i), ex.Message));
					}
				}
				Table.ColumnValueChanged(RecordVersion.Container);
			}
		}
		private void ApplyOrdinal(int nOrdinal)
		{
			Ordinal = nOrdinal;
			Table.ColumnOrdinalChanged();
		}

		/// <summary>
		/// Finds the file of the record at the same position in Table.Records, returning an empty
		/// string when the index is out of range or any link is null.
		/// </summary>
		private string GetDataFileName(int i)
		{
			if (Table?.Records == null)
				return string.Empty;
			if (i < 0 || Table.Records.Count <= i)
				return string.Empty;
			if (Table.Records[i] != null && Table.Records[i].Set != null && Table.Records[i].Set.Data != null)
				return Table.Records[i].Set.Data.FileName;
			return string.Empty;
		}
	}
}
