using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalmeZo.Common
{
    /// <summary>
    /// A SQL Server column type as written in a model file or read from sys.types, e.g.
    /// "nvarchar(50)", "decimal(18,2)", "varchar(max)" or "int identity(1,1)".
    /// </summary>
    public class SQLType
    {
        /// <summary>
        /// Type name (optionally in brackets), optional "(length)" or "(precision, scale)", optional
        /// "identity" with optional "(seed, increment)".
        /// </summary>
        private static readonly Regex TYPE_REGEX = new Regex(
            @"^\s*\[?(?<type>[a-z][a-z0-9_]*)\]?\s*(\(\s*(?<length>max|\d+)\s*(,\s*(?<scale>\d+)\s*)?\))?\s*(?<identity>identity\s*(\(\s*-?\d+\s*,\s*-?\d+\s*\))?)?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// CLR type of every SQL Server system type.
        /// </summary>
        private static readonly Dictionary<string, Type> CLR_TYPES = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "bigint", typeof(long) },
            { "int", typeof(int) },
            { "smallint", typeof(short) },
            { "tinyint", typeof(byte) },
            { "bit", typeof(bool) },
            { "decimal", typeof(decimal) },
            { "numeric", typeof(decimal) },
            { "money", typeof(decimal) },
            { "smallmoney", typeof(decimal) },
            { "float", typeof(double) },
            { "real", typeof(float) },
            { "date", typeof(DateTime) },
            { "datetime", typeof(DateTime) },
            { "datetime2", typeof(DateTime) },
            { "smalldatetime", typeof(DateTime) },
            { "datetimeoffset", typeof(DateTimeOffset) },
            { "time", typeof(TimeSpan) },
            { "uniqueidentifier", typeof(Guid) },
            { "char", typeof(string) },
            { "varchar", typeof(string) },
            { "text", typeof(string) },
            { "nchar", typeof(string) },
            { "nvarchar", typeof(string) },
            { "ntext", typeof(string) },
            { "sysname", typeof(string) },
            { "xml", typeof(string) },
            { "binary", typeof(byte[]) },
            { "varbinary", typeof(byte[]) },
            { "image", typeof(byte[]) },
            { "timestamp", typeof(byte[]) },
            { "rowversion", typeof(byte[]) },
            { "sql_variant", typeof(object) },
            { "hierarchyid", typeof(object) },
            { "geometry", typeof(object) },
            { "geography", typeof(object) }
        };

        /// <summary>Types that take a length; the three marked true also take "max".</summary>
        private static readonly Dictionary<string, bool> LENGTH_TYPES = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            { "char", false }, { "nchar", false }, { "binary", false },
            { "varchar", true }, { "nvarchar", true }, { "varbinary", true }
        };

        /// <summary>Types that take a precision (fractional seconds or mantissa bits) and no scale.</summary>
        private static readonly HashSet<string> PRECISION_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "float", "datetime2", "datetimeoffset", "time"
        };

        /// <summary>Types that take a precision and a scale.</summary>
        private static readonly HashSet<string> SCALE_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "decimal", "numeric"
        };

        /// <summary>Types an identity column can have.</summary>
        private static readonly HashSet<string> IDENTITY_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tinyint", "smallint", "int", "bigint", "decimal", "numeric"
        };

        private static readonly HashSet<string> UNICODE_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nchar", "nvarchar", "ntext", "sysname"
        };

        /// <summary>Types whose storage depends on SET ANSI_PADDING.</summary>
        private static readonly HashSet<string> ANSIPADDING_TYPES = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "char", "varchar", "binary", "varbinary"
        };

        private SQLType()
        {
        }

        /// <summary>Base type name as written, e.g. "decimal".</summary>
        public string Type { get; private set; }

        /// <summary>Type with its parenthesised part, without identity, e.g. "decimal(18,2)".</summary>
        public string FullType { get; private set; }

        /// <summary>Length (or precision), "max" for max types; null when none is given.</summary>
        public string Length { get; private set; }

        /// <summary>Scale of decimal/numeric; null when none is given.</summary>
        public string Scale { get; private set; }

        public bool Identity { get; private set; }

        public bool Unicode => IsUnicode(Type);

        public bool DateTime2 => IsDataTime2(Type);

        /// <summary>
        /// Parses a type text; throws an ArgumentException when the text is no SQL Server type or
        /// its length, scale or identity does not fit the type.
        /// </summary>
        public static SQLType Parse(string dataType)
        {
            if (string.IsNullOrWhiteSpace(dataType))
                throw new ArgumentException("No data type given.", nameof(dataType));

            Match match = TYPE_REGEX.Match(dataType);
            if (!match.Success)
                throw new ArgumentException("Invalid data type '" + dataType + "'.", nameof(dataType));

            string type = match.Groups["type"].Value;
            if (!CLR_TYPES.ContainsKey(type))
                throw new ArgumentException("Unknown data type '" + type + "'.", nameof(dataType));

            string length = match.Groups["length"].Success ? match.Groups["length"].Value.ToLowerInvariant() : null;
            string scale = match.Groups["scale"].Success ? match.Groups["scale"].Value : null;
            bool identity = match.Groups["identity"].Success;

            if (length != null)
            {
                bool allowsMax;
                bool takesLength = LENGTH_TYPES.TryGetValue(type, out allowsMax) || PRECISION_TYPES.Contains(type) || SCALE_TYPES.Contains(type);
                if (!takesLength)
                    throw new ArgumentException("Data type '" + type + "' takes no length.", nameof(dataType));
                if (length == "max" && !allowsMax)
                    throw new ArgumentException("Data type '" + type + "' takes no length max.", nameof(dataType));
                // Fractional seconds may be 0, e.g. time(0) or datetime2(0).
                if (length != "max" && int.Parse(length, CultureInfo.InvariantCulture) == 0 && (!PRECISION_TYPES.Contains(type) || type.Equals("float", StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("Invalid length in data type '" + dataType + "'.", nameof(dataType));
            }
            if (scale != null && !SCALE_TYPES.Contains(type))
                throw new ArgumentException("Data type '" + type + "' takes no scale.", nameof(dataType));
            if (identity && !IDENTITY_TYPES.Contains(type))
                throw new ArgumentException("Data type '" + type + "' cannot be an identity.", nameof(dataType));

            string fullType = type;
            if (length != null)
                fullType += "(" + length + (scale != null ? "," + scale : string.Empty) + ")";

            return new SQLType
            {
                Type = type,
                FullType = fullType,
                Length = length,
                Scale = scale,
                Identity = identity
            };
        }

        /// <summary>
        /// The CLR type of a SQL type name (a full type text is accepted too).
        /// </summary>
        public static Type ConvertToType(string sqlType)
        {
            Type type;
            if (sqlType != null && CLR_TYPES.TryGetValue(GetTypeName(sqlType), out type))
                return type;
            throw new ArgumentException("Unknown data type '" + sqlType + "'.", nameof(sqlType));
        }

        public static bool IsUnicode(string sqlType)
        {
            return sqlType != null && UNICODE_TYPES.Contains(GetTypeName(sqlType));
        }

        public static bool IsDataTime2(string sqlType)
        {
            return sqlType != null && GetTypeName(sqlType).Equals("datetime2", StringComparison.OrdinalIgnoreCase);
        }

        public static bool SupportsANSIPadding(string sqlType)
        {
            return sqlType != null && ANSIPADDING_TYPES.Contains(GetTypeName(sqlType));
        }

        /// <summary>
        /// Normalised text for comparing two types: lower case, no blanks, the SQL Server default
        /// filled in where no length is given (datetime2 is datetime2(7), decimal is
        /// decimal(18,0), varchar is varchar(1)), identity written as " identity" (seed and
        /// increment are not part of the column type).
        /// </summary>
        public override string ToString()
        {
            string type = Type.ToLowerInvariant();
            string length = Length;
            string scale = Scale;
            if (SCALE_TYPES.Contains(type))
            {
                length = length ?? "18";
                scale = scale ?? "0";
            }
            else if (PRECISION_TYPES.Contains(type))
            {
                length = length ?? (type == "float" ? "53" : "7");
            }
            else if (LENGTH_TYPES.ContainsKey(type))
            {
                length = length ?? "1";
            }

            string text = length == null ? type : type + "(" + length + (scale != null ? "," + scale : string.Empty) + ")";
            return text + (Identity ? " identity" : string.Empty);
        }

        /// <summary>
        /// The base name of a type text: "nvarchar(50)" and "[nvarchar]" give "nvarchar".
        /// </summary>
        private static string GetTypeName(string sqlType)
        {
            string name = sqlType.Trim();
            int index = name.IndexOfAny(new[] { '(', ' ', '\t' });
            if (index >= 0)
                name = name.Substring(0, index);
            return name.Trim('[', ']');
        }
    }
}
