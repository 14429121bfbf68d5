/*
 * Presents the records of one Table as a forward-only IDataReader over a single result set. The
 * constructor picks the exposed columns once and gives each a role and a converter, indexed like
 * Columns. GetValue then resolves each cell by role: create date and user, delete date, a fixed
 * DOF flag, or a normal value that is truncated, defaulted and converted from text to the column's
 * type. With includeKeepChanges every data column is followed by a Boolean column telling whether
 * the record's evaluated update rule is KeepChanges, so ordinals are doubled. Read only advances
 * an index, and Close and Dispose only set a flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;

namespace GalmeZo.DataFile.Database
{
    internal class RecordDataReader : IDataReader, IDataRecord
    {
        public List<Column> Columns { get; }

        public int FieldCount
        {
            get
            {
                // With KeepChanges columns each data column is paired with a flag column, so 3
                // data columns give 6 fields.
                if (!_toTempTable)
                {
                    return Columns.Count;
                }
                return Columns.Count * 2;
            }
        }

        public int Depth => 0;

        public bool IsClosed => _isClosed;

        public int RecordsAffected => -1;

        public object this[int i] => GetValue(i);

        public object this[string name]
        {
            get
            {
                // Lookup by name is not supported; callers use ordinals, which GetOrdinal can find
                // by name.
                throw new InvalidOperationException();
            }
        }

        public RecordDataReader(Table table, List<Record> records, DateTime currentDateTime, string crtUpdUser, bool includeKeepChanges = false)
        {
            _table = table;
            _records = records;
            _currentDateTime = currentDateTime;
            _crtUpdUser = crtUpdUser;
            _toTempTable = includeKeepChanges;
            // The KeepChanges layout keeps update-info and identity columns and sorts by Ordinal;
            // the plain layout drops both and keeps the table's column order. Both layouts drop
            // hidden columns and columns with no Type.
            Columns = (_toTempTable ? (from c in table.Columns
                where c.Type != null && !c.IsHidden
                orderby c.Ordinal
                select c).ToList() : (from col in table.Columns
                where col.Type != null && !col.IsHidden && !col.IsUpdateInfoColumn && !col.IsIdentity
                select col).ToList());

            // Only the ContainsForm column of a table named DOF, in any case, gets the special
            // role; in other tables that column is Normal.
            bool tableIsDOF = string.Equals(table.Name, "DOF", StringComparison.OrdinalIgnoreCase);

            _columnRoles = new ColumnRole[Columns.Count];
            _typeConverters = new Func<string, Column, object>[Columns.Count];

            for (int i = 0; i < Columns.Count; i++)
            {
                Column col = Columns[i];

                // Names match case-insensitively and the first match wins; roles do not depend on
                // the layout.
                if (col.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase))
                    _columnRoles[i] = ColumnRole.CrtDat;
                else if (col.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase))
                    _columnRoles[i] = ColumnRole.CrtUsr;
                else if (col.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
                    _columnRoles[i] = ColumnRole.DelDat;
                else if (tableIsDOF && col.Name.Equals("ContainsForm", StringComparison.OrdinalIgnoreCase))
                    _columnRoles[i] = ColumnRole.DofContainsForm;
                else
                    _columnRoles[i] = ColumnRole.Normal;

                // String columns get no converter, so their values pass through after truncation
                // only.
                if (col.Type == typeof(string))
                {
                    _typeConverters[i] = null;
                }
                else
                {
                    _typeConverters[i] = BuildTypeConverter(col.Type);
                }
            }
        }

        public bool Read()
        {
            // _currentIndex starts at -1, so the first call moves to record 0; with an empty list
            // the first call already returns false.
            _currentIndex++;
            return _currentIndex < _records.Count;
        }

        public object GetValue(int i)
        {
            int columnIndex;
            Column column;
            Record record;

            if (_toTempTable)
            {
                // Even ordinals are data columns and odd ones their flags: ordinal 5 is the
                // KeepChanges flag of column 2, ordinal 4 its value.
                columnIndex = i / 2;
                bool bKeepChangesColumn = i % 2 == 1;
                column = Columns[columnIndex];
                record = _records[_currentIndex];
                if (bKeepChangesColumn)
                {
                    // The flag is always a boxed bool, never DBNull.
                    return record.GetEvaluatedUpdateRule(column) == UpdateRule.KeepChanges;
                }
                return GetValueForColumn(record, columnIndex);
            }

            // Read must have returned true first; at index -1 or past the end the list indexer
            // throws ArgumentOutOfRangeException.
            Record normalRecord = _records[_currentIndex];
            return GetValueForColumn(normalRecord, i);
        }

        public string GetName(int i)
        {
            if (!_toTempTable)
            {
                return Columns[i].Name;
            }
            int columnIndex = i / 2;
            if (i % 2 == 0)
            {
                return Columns[columnIndex].Name;
            }
            return Columns[columnIndex].Name + "_KeepChanges";
        }

        public string GetDataTypeName(int i)
        {
            // Data columns report the .NET type name, such as "Int32" or "DateTime", not an SQL
            // type name.
            if (_toTempTable && i % 2 == 1)
            {
                return "Boolean";
            }
            int columnIndex = (_toTempTable ? (i / 2) : i);
            return Columns[columnIndex].Type.Name;
        }

        public Type GetFieldType(int i)
        {
            if (_toTempTable && i % 2 == 1)
            {
                return typeof(bool);
            }
            int columnIndex = (_toTempTable ? (i / 2) : i);
            return Columns[columnIndex].Type;
        }

        public int GetOrdinal(string name)
        {
            // A linear, case-insensitive search over GetName, so "Name_KeepChanges" is found in
            // the KeepChanges layout; a name that matches nothing throws ArgumentException.
            for (int i = 0; i < FieldCount; i++)
            {
                if (GetName(i).Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            throw new ArgumentException("Column '" + name + "' not found");
        }

        public bool GetBoolean(int i)
        {
            // Each typed getter unboxes GetValue directly, so a DBNull or a differently boxed
            // value throws InvalidCastException; check IsDBNull first.
            return (bool)GetValue(i);
        }

        public byte GetByte(int i)
        {
            return (byte)GetValue(i);
        }

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            // Chunked reads throw; byte[] values come back whole through GetValue.
            throw new InvalidOperationException();
        }

        public char GetChar(int i)
        {
            return (char)GetValue(i);
        }

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
        {
            throw new InvalidOperationException();
        }

        public Guid GetGuid(int i)
        {
            return (Guid)GetValue(i);
        }

        public short GetInt16(int i)
        {
            return (short)GetValue(i);
        }

        public int GetInt32(int i)
        {
            return (int)GetValue(i);
        }

        public long GetInt64(int i)
        {
            return (long)GetValue(i);
        }

        public float GetFloat(int i)
        {
            return (float)GetValue(i);
        }

        public double GetDouble(int i)
        {
            return (double)GetValue(i);
        }

        public string GetString(int i)
        {
            return (string)GetValue(i);
        }

        public decimal GetDecimal(int i)
        {
            return (decimal)GetValue(i);
        }

        public DateTime GetDateTime(int i)
        {
            return (DateTime)GetValue(i);
        }

        public IDataReader GetData(int i)
        {
            throw new InvalidOperationException();
        }

        public bool IsDBNull(int i)
        {
            // GetValueForColumn turns every null into DBNull.Value, so this catches all missing
            // values.
            return GetValue(i) == DBNull.Value;
        }

        public int GetValues(object[] values)
        {
            // Bulk reading into an array throws; consumers must read field by field.
            throw new InvalidOperationException();
        }

        public void Close()
        {
            // Only sets the flag; Read does not check it, so reading after Close still works.
            _isClosed = true;
        }

        public DataTable GetSchemaTable()
        {
            throw new InvalidOperationException();
        }

        public bool NextResult()
        {
            // Records form one result set, so there is never a next one.
            return false;
        }

        public void Dispose()
        {
            _isClosed = true;
        }

        /// <summary>
        /// Resolves the value for a single column using role-based dispatch instead of
        /// repeated string comparisons.
        /// </summary>
        private object GetValueForColumn(Record record, int columnIndex)
        {
            // Roles and converters were built in the constructor with the same index as Columns,
            // so columnIndex addresses all three arrays.
            Column column = Columns[columnIndex];
            ColumnRole role = _columnRoles[columnIndex];
            object value;

            switch (role)
            {
                case ColumnRole.CrtDat:
                    // If the record's set has UpdateCrtUpd, the current time replaces any stored
                    // value; otherwise the stored value stays and the current time fills only a
                    // null.
                    value = (record.Set.UpdateCrtUpd ? _currentDateTime : (record.GetContainerValue(column) ?? _currentDateTime));
                    break;

                case ColumnRole.CrtUsr:
                    // Same rule as the create date, with the user passed to the constructor.
                    value = (record.Set.UpdateCrtUpd ? _crtUpdUser : (record.GetContainerValue(column) ?? _crtUpdUser));
                    break;

                case ColumnRole.DelDat:
                    // A missing delete date becomes DataFileConsts.DELDAT in both layouts.
                    value = record.GetContainerValue(column) ?? DataFileConsts.DELDAT;
                    break;

                case ColumnRole.DofContainsForm:
                    value = false;
                    // Returns at once, so neither truncation nor conversion touches this value.
                    return value; // Skip string truncation check

                default:
                    value = record.GetContainerValue(column);
                    // Strings longer than a positive MaxLength are cut: with MaxLength 10 a
                    // 14-character value keeps its first 10; a MaxLength of 0 or less turns
                    // truncation off.
                    if (value is string text && column.MaxLength > 0 && text.Length > column.MaxLength)
                    {
                        value = text.Substring(0, column.MaxLength);
                    }
                    // Only the plain layout replaces a null in a non-nullable column with a type
                    // default; the KeepChanges layout keeps it null, so it is sent as DBNull.
                    if (!_toTempTable && value == null && !column.IsNullable)
                    {
                        value = GetDefaultValueForColumn(column);
                    }
                    break;
            }

            // Apply type conversion for non-string columns
            Func<string, Column, object> converter = _typeConverters[columnIndex];
            // Only text is converted; values that are already typed, such as a default chosen
            // above for a non-string column, pass through unchanged.
            if (converter != null && value is string rawString)
            {
                value = converter(rawString, column);
            }

            // A null left by a nullable column or a converter becomes DBNull.Value.
            return value ?? DBNull.Value;
        }

        /// <summary>
        /// Pre-builds per-column type converter delegates to avoid repeated string switch + type comparison chains.
        /// </summary>
        private static Func<string, Column, object> BuildTypeConverter(Type type)
        {
            // Each converter follows one pattern: null or empty text gives null for nullable
            // columns and the type default otherwise; text that fails to parse gives null or a
            // fixed value; types not listed here get a converter that returns the text itself.
            if (type == typeof(DateTime))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    // Invariant culture is tried first, then the current culture, so
                    // culture-neutral formats parse everywhere and local formats still get a
                    // chance.
                    if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dtResult))
                        return dtResult;
                    if (DateTime.TryParse(str, out DateTime dtResult2))
                        return dtResult2;
                    // Unparsable text in a non-nullable column gets the same fixed date that
                    // GetDefaultValueForColumn uses.
                    return col.IsNullable ? null : (object)new DateTime(1900, 1, 1);
                };
            }
            if (type == typeof(Guid))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (Guid.TryParse(str, out Guid guidResult))
                        return guidResult;
                    return col.IsNullable ? null : (object)Guid.Empty;
                };
            }
            if (type == typeof(bool))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (bool.TryParse(str, out bool boolResult))
                        return boolResult;
                    // Boolean conversion never yields null for bad text: after TryParse fails only
                    // "1" gives true, so "0", "yes" or "x" all give false even for nullable
                    // columns.
                    return str == "1" || str.Equals("true", StringComparison.OrdinalIgnoreCase);
                };
            }
            if (type == typeof(int))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    // Integer parsing uses the default style, so text like "12.5" fails and gives
                    // null or 0.
                    if (int.TryParse(str, out int intResult))
                        return intResult;
                    return col.IsNullable ? null : (object)0;
                };
            }
            if (type == typeof(long))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (long.TryParse(str, out long longResult))
                        return longResult;
                    return col.IsNullable ? null : (object)0L;
                };
            }
            if (type == typeof(short))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (short.TryParse(str, out short shortResult))
                        return shortResult;
                    return col.IsNullable ? null : (object)(short)0;
                };
            }
            if (type == typeof(byte))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (byte.TryParse(str, out byte byteResult))
                        return byteResult;
                    return col.IsNullable ? null : (object)(byte)0;
                };
            }
            if (type == typeof(decimal))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    // NumberStyles.Any with invariant culture reads "1,234.5" as 1234.5; a comma
                    // is a thousands separator, never a decimal point.
                    if (decimal.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal decResult))
                        return decResult;
                    return col.IsNullable ? null : (object)decimal.Zero;
                };
            }
            if (type == typeof(double))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (double.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out double dblResult))
                        return dblResult;
                    return col.IsNullable ? null : (object)0.0;
                };
            }
            if (type == typeof(float))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    if (float.TryParse(str, NumberStyles.Any, CultureInfo.InvariantCulture, out float fltResult))
                        return fltResult;
                    return col.IsNullable ? null : (object)0f;
                };
            }
            if (type == typeof(byte[]))
            {
                return (str, col) =>
                {
                    if (string.IsNullOrEmpty(str))
                        return col.IsNullable ? null : GetDefaultValueForColumn(col);
                    try
                    {
                        // Binary columns expect Base64 text; invalid text gives null or an empty
                        // array instead of throwing.
                        return Convert.FromBase64String(str);
                    }
                    catch
                    {
                        return col.IsNullable ? null : Array.Empty<byte>();
                    }
                };
            }
            // Fallback: return raw string for any unhandled type
            return (str, col) => str;
        }

        private static object GetDefaultValueForColumn(Column column)
        {
            if (column.Type == typeof(string))
            {
                // UID must be checked first: it ends in "ID", which the case-insensitive suffix
                // test below would otherwise match.
                if (column.Name.Equals("UID", StringComparison.OrdinalIgnoreCase))
                    return string.Empty;
                // Names ending in Id or Guid, in any case, and the name Referenz get the fixed
                // GUID text below instead of an empty string.
                if (column.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) ||
                    column.Name.Equals("Referenz", StringComparison.OrdinalIgnoreCase) ||
                    column.Name.EndsWith("Guid", StringComparison.OrdinalIgnoreCase))
                    return "00000000-0000-0000-0000-000000000000";
                return string.Empty;
            }

            if (column.Type == typeof(int) || column.Type == typeof(long) || column.Type == typeof(short) || column.Type == typeof(byte))
                return 0;
            if (column.Type == typeof(decimal))
                return 0M;
            if (column.Type == typeof(double))
                return 0.0;
            if (column.Type == typeof(float))
                return 0f;
            if (column.Type == typeof(bool))
                return false;
            if (column.Type == typeof(DateTime))
                return new DateTime(1900, 1, 1);
            if (column.Type == typeof(Guid))
                return Guid.Empty;
            if (column.Type == typeof(byte[]))
                return Array.Empty<byte>();

            // Types not listed have no default, so the value stays null and is sent as DBNull.
            return null;
        }

        private readonly Table _table;
        private readonly List<Record> _records;
        private readonly DateTime _currentDateTime;
        private readonly string _crtUpdUser;
        /// <summary>
        /// Set from includeKeepChanges; it fixes the column layout and the null-default rule for
        /// the reader's whole life.
        /// </summary>
        private readonly bool _toTempTable;
        private bool _isClosed;
        /// <summary>
        /// -1 means before the first row; only Read moves it.
        /// </summary>
        private int _currentIndex = -1;

        /// <summary>Pre-built column role for O(1) dispatch instead of 4x StringComparison per column per row.</summary>
        private readonly ColumnRole[] _columnRoles;

        /// <summary>Pre-built type converters indexed by Columns index to avoid repeated type checks.</summary>
        private readonly Func<string, Column, object>[] _typeConverters;

        /// <summary>Identifies the special role a column plays for value resolution.</summary>
        private enum ColumnRole
        {
            /// <summary>
            /// Every column not matched by name in the constructor.
            /// </summary>
            Normal,
            CrtDat,
            CrtUsr,
            DelDat,
            DofContainsForm
        }
    }
}
