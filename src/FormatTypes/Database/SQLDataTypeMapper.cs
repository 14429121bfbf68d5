/*
 * Turns a format type into SQL Server column type text. The format type's StdFormatType class name
 * is looked up in a fixed table of SqlDbType values. The enum name is lowercased and, for
 * character and binary types, gets a length taken from MaxLength. That length is capped or widened
 * to "max" per type. Decimal types get a precision and scale instead. Names that are not in the
 * table give the text "Unknown".
 */
using GalmeZo.Common;
using GalmeZo.FormatTypes.Common;
using System;
using System.Data;

namespace GalmeZo.FormatTypes.Database
{
    public class SQLDataTypeMapper
    {
        /// <summary>
        /// Returned instead of a type when the StdFormatType name has no mapping.
        /// </summary>
        private const string UNKNOWN_SQLTYPE = "Unknown";
        private const string MAX_LENGTH = "max";
        private const string BINARY_TYPE = "binary";
        private const string NUMERIC_TYPE = "numeric";
        private const string DECIMAL_TYPE = "decimal";
        private const string CHAR_TYPE = "char";

        public static string ResolveSQLType(IFormatType formatType)
        {
            var sqlDbType = GetSQLType(formatType);
            if (!sqlDbType.HasValue)
            {
                return UNKNOWN_SQLTYPE;
            }
            string sqlType = sqlDbType.ToString().ToLower();
            // 2^31 - 1 = 2147483647 is read as "unbounded", so MaxLength 2147483647 gives "max"
            // and any other value is used as its decimal digits.
            string length = (formatType.MaxLength == (uint)(Math.Pow(2, 31) - 1)) ? MAX_LENGTH : formatType.MaxLength.ToString();
            // String and binary types
            if (sqlType.IndexOf(CHAR_TYPE, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                sqlType.IndexOf(BINARY_TYPE, StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                // nchar is capped rather than widened, e.g. nchar with MaxLength 5000 becomes
                // "nchar(4000)".
                if (sqlType.Equals("nchar", StringComparison.CurrentCultureIgnoreCase) && formatType.MaxLength > 4000)
                {
                    length = "4000";
                }
                // nvarchar above 4000 widens to max, e.g. MaxLength 5000 gives "nvarchar(max)".
                if (sqlType.Equals("nvarchar", StringComparison.CurrentCultureIgnoreCase) && formatType.MaxLength > 4000)
                {
                    length = MAX_LENGTH;
                }
                // Like nchar, char is capped, e.g. MaxLength 9000 gives "char(8000)".
                if (sqlType.Equals("char", StringComparison.CurrentCultureIgnoreCase) && formatType.MaxLength > 8000)
                {
                    length = "8000";
                }
                // The variable-length single-byte and binary types switch to "max" above 8000, so
                // varbinary with MaxLength 9000 gives "varbinary(max)".
                if (sqlType.Equals("varchar", StringComparison.CurrentCultureIgnoreCase) ||
                    sqlType.Equals("binary", StringComparison.CurrentCultureIgnoreCase) ||
                    sqlType.Equals("varbinary", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (formatType.MaxLength > 8000)
                    {
                        length = MAX_LENGTH;
                    }
                }
                // E.g. StdNVarCharShort with MaxLength 50 ends as "nvarchar(50)".
                sqlType = string.Format("{0}({1})", sqlType.ToLower(), length);
            }
            // Numeric type
            if (sqlType.IndexOf(DECIMAL_TYPE, StringComparison.InvariantCultureIgnoreCase) > -1 ||
                sqlType.IndexOf(NUMERIC_TYPE, StringComparison.InvariantCultureIgnoreCase) > -1)
            {
                // Precision 18 with Scale 2 gives "decimal(18,2)"; with Precision 0 the bare name
                // is returned.
                if (formatType.Precision > 0)
                {
                    sqlType = string.Format("{0}({1},{2})", sqlType.ToLower(), formatType.Precision, formatType.Scale);
                }
            }
            return sqlType;
        }

        /// <summary>
        /// StdFormatType must be non-null, since its Name is read directly.
        /// </summary>
        private static SqlDbType? GetSQLType(IFormatType formatType)
        {
            // Matches the simple class name only, so the namespace of the standard type plays no
            // part.
            switch (formatType.StdFormatType.Name)
            {
                case "StdBigInt":
                    return SqlDbType.BigInt;
                case "StdBit":

                    return SqlDbType.Bit;
                case "StdInt":

                    return SqlDbType.Int;
                case "StdSmallInt":

                    return SqlDbType.SmallInt;
                case "StdTinyInt":

                    return SqlDbType.TinyInt;
                case "StdFloat":

                    return SqlDbType.Float;
                case "StdReal":

                    return SqlDbType.Real;
                case "StdDecimal":

                    return SqlDbType.Decimal;

                case "StdMoney":

                    return SqlDbType.Money;
                case "StdSmallMoney":

                    return SqlDbType.SmallMoney;

                // Several names share one SQL type: both text names map to variable-length types,
                // and their length comes from MaxLength in ResolveSQLType.
                case "StdNText":

                    return SqlDbType.NVarChar;
                case "StdText":

                    return SqlDbType.VarChar;

                case "StdImage":

                    return SqlDbType.VarBinary;

                case "StdNVarCharLong":

                    return SqlDbType.NVarChar;
                case "StdVarCharLong":

                    return SqlDbType.VarChar;
                case "StdNVarCharShort":

                    return SqlDbType.NVarChar;
                case "StdVarCharShort":

                    return SqlDbType.VarChar;
                case "StdNCharLong":

                    return SqlDbType.NChar;
                case "StdCharLong":

                    return SqlDbType.Char;
                case "StdNCharShort":

                    return SqlDbType.NChar;
                case "StdCharShort":

                    return SqlDbType.Char;

                case "StdDateTime":

                    return SqlDbType.DateTime2;
                case "StdDate":

                    return SqlDbType.Date;
                case "StdTime":

                    return SqlDbType.Time;
                case "StdSmallDateTime":

                    return SqlDbType.SmallDateTime;
                case "StdSmallDate":

                    return SqlDbType.SmallDateTime;

                case "StdGuid":
                    
                    return SqlDbType.UniqueIdentifier;

                // The create, update and delete date names all map to datetime2, like StdDateTime.
                case "StdCrtDat":

                    return SqlDbType.DateTime2;
                case "StdUpdDat":

                    return SqlDbType.DateTime2;
                case "StdDelDat":

                    return SqlDbType.DateTime2;

                // The create and update user names map to char, so their column gets a fixed
                // length from MaxLength.
                case "StdCrtUsr":

                    return SqlDbType.Char;
                case "StdUpdUsr":

                    return SqlDbType.Char;

                case "StdXML":

                    return SqlDbType.Xml;
            }
            return null;
        }
    }
}
