/*
 * Maps a table column or a format type to an ADE datatype, given as a pair of ADE name and SQL
 * type text. The pairs come from a fixed table that is built once per instance and then cached.
 * The column overload matches the SQL type text against the table, then falls back to a switch on
 * a few fixed column names. The format-type overload tries the wrapped type name and then the
 * standard format type name as ADE names, then a switch on known standard names. Last, it strips
 * fixed prefixes and suffixes and retries by ADE name, by bare SQL type and by SQL type with the
 * given length. Both overloads return an Unknown pair instead of null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.FormatTypes.Common;


namespace GalmeZo.FormatTypes.ADE
{
    /// <summary>
    /// Identifies ADE datatypes
    /// </summary>
    public class DatentypEvaluator
    {
        /// <summary>
        /// Table of (ADE name, SQL type) pairs; null until ADEDatentypen is first read, after which
        /// the same list is reused for the life of this instance.
        /// </summary>
        private List<Tuple<String, String>> _listDatentypen;

        /// <summary>
        /// Datentyp der zurückgegeben wird, falls kein Treffer
        /// </summary>
        public const string UNKNOWN_DATENTYP = "Unknown";

        /// <summary>
        /// Gets the list with all ADE datatypes
        /// </summary>
        public List<Tuple<String, String>> ADEDatentypen
        {
            get
            {
                // Builds the table on first access only; because the same list object is handed
                // out, callers that add or remove entries change every later lookup on this
                // instance.
                return _listDatentypen ?? (_listDatentypen = CreateDatentypDictionary());
            }
        }

        /// <summary>
        /// Gets the namen based on name and type from SQL-table
        /// </summary>
        /// <param name="strColumnName">Name of the column.</param>
        /// <param name="strSQLType">Type of the SQL.</param>
        /// <returns></returns>
        public Tuple<String, String> GetDatentyp(String strColumnName, String strSQLType)
        {
            // Matches the SQL type text exactly, ignoring case, so it must carry the length or
            // precision as stored in the table: 'VARCHAR(30)' finds ('Bez', 'varchar(30)'), while
            // 'varchar' alone finds nothing. Several entries share a SQL type and the earliest in
            // table order wins, so 'int' yields 'Anzahl' and 'money' yields 'Betrag'.
            // FirstOrDefault gives null on a miss, which the check below relies on.
            Tuple<String, String> datentyp = ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                                              {
                                                  return a.Item2.Equals(strSQLType, StringComparison.InvariantCultureIgnoreCase);
                                              });
            if (null == datentyp)
            {
                // The column name is consulted only when the SQL type is not in the table: column
                // 'CrtDat' typed 'datetime' resolves to ('LogDatum', 'datetime2'), but 'CrtDat'
                // typed 'datetime2' has already matched 'DatumZeit' above.
                datentyp = MapExplicitSQLDatatypes(strColumnName);
            }

            // Never returns null; a miss yields a pair with both items set to UNKNOWN_DATENTYP.
            return datentyp ?? new Tuple<string, string>(UNKNOWN_DATENTYP, UNKNOWN_DATENTYP);
        }


        /// <summary>
        /// Gets the namen based on name and type from SQL-table
        /// </summary>
        /// <param name="formatType">Typ of the format.</param>
        /// <param name="nMaxLength">Länge der Spalte</param>
        /// <returns></returns>
        public Tuple<String, String> GetDatentyp(IFormatType formatType, UInt32 nMaxLength)
        {
            // formatType and the type from its StdFormatType must be non-null, since Name is read
            // on both; Name is the plain type name without its namespace.
            String strFormatType = formatType.WrappedType.Name;
            String strStdFormatType = formatType.StdFormatType.Name;

            // First choice is the concrete type's own name as an ADE name, ignoring case; a type
            // named 'Betrag' maps straight to ('Betrag', 'money').
            Tuple<String, String> datentyp = ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                                              {
                                                  return a.Item1.Equals(strFormatType, StringComparison.InvariantCultureIgnoreCase);
                                              });
            if (null == datentyp)
            {
                // Second choice is the standard format type's name, so a type without its own
                // table entry takes its standard type's entry, e.g. 'StdDecimal' gives
                // ('StdDecimal', 'decimal(28,10)').
                datentyp = ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                {
                    return a.Item1.Equals(strStdFormatType, StringComparison.InvariantCultureIgnoreCase);
                });
            }
            if (null == datentyp)
            {
                // Third choice is the fixed name mapping; note the standard name is passed as the
                // first argument.
                datentyp = MapExplicitDatatypes(strStdFormatType, strFormatType);
            }

            // Try to find datatype by removing predefined prefixes and postfixes
            if (null == datentyp)
            {
                // The wrapped type name is tried before the standard name and the loop stops at
                // the first hit, so a match derived from the wrapped name wins even if the
                // standard name would also match.
                String[] astrSQLTypes = new String[] { strFormatType, strStdFormatType };
                String[] astrPrefixes = new[] { "Std", "PreDef" };
                String[] astrPostfixes = new[] { "Long", "Short" };

                foreach (String strSQLType in astrSQLTypes)
                {
                    // Each name is stripped on its own; the lookup text starts again from the
                    // untouched name on every pass.
                    String strLookupDataType = strSQLType;

                    // suche SQLType ohne Prefix
                    foreach (String strPrefix in astrPrefixes)
                    {
                        // StartsWith here is case-sensitive, and the prefixes are checked in array
                        // order: 'StdPreDefX' loses both and becomes 'X', while 'PreDefStdX' loses
                        // only 'PreDef' and becomes 'StdX'.
                        if (strLookupDataType.StartsWith(strPrefix))
                            strLookupDataType = strLookupDataType.Remove(0, strPrefix.Length);
                    }

                    // suche SQLType ohne Postfix
                    foreach (String strPostfix in astrPostfixes)
                    {
                        // Suffixes work the same way, in the order 'Long' then 'Short':
                        // 'StdTextLong' becomes 'Text'. A name that is exactly 'Long' becomes
                        // empty and then matches nothing.
                        if (strLookupDataType.EndsWith(strPostfix))
                            strLookupDataType = strLookupDataType.Remove(strLookupDataType.Length - strPostfix.Length, strPostfix.Length);
                    }

                    // Teste ADE-Datentypen nach SQLType im Format "varchar" (ohne Length)
                    datentyp = ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                    {
                        // Retries the stripped name as an ADE name; 'Text' now finds ('Text',
                        // 'varchar(max)').
                        return a.Item1.Equals(strLookupDataType, StringComparison.InvariantCultureIgnoreCase);
                    });
                    if (null != datentyp)
                        break;

                    // Retries as a bare SQL type. OrderBy is stable, so among entries with the
                    // same SQL type the one listed first in the table still wins: 'smallmoney'
                    // gives 'Faktor', not 'Prozent'.
                    datentyp = ADEDatentypen.OrderBy(a => a.Item2).FirstOrDefault(delegate(Tuple<String, String> a)
                    {
                        return a.Item2.Equals(strLookupDataType,
                                              StringComparison.InvariantCultureIgnoreCase);
                    });
                    if (null != datentyp)
                        break;
                    // The last retry appends the column length: 'varchar' with nMaxLength 30
                    // becomes 'varchar(30)' and finds 'Bez', while a length of 0 gives
                    // 'varchar(0)', which matches nothing. Entries written with precision or max,
                    // such as 'decimal(14,2)' or 'varchar(max)', cannot be reached this way.
                    String strLookupWithLength = String.Format("{0}({1})", strLookupDataType, nMaxLength);
                    datentyp = ADEDatentypen.OrderBy(a => a.Item2).FirstOrDefault(delegate(Tuple<String, String> a)
                    {
                        return a.Item2.Equals(strLookupWithLength,
                                              StringComparison.InvariantCultureIgnoreCase);
                    });
                    if (null != datentyp)
                        break;
                }
            }
            // If neither name matched in any form, datentyp is still null from the last attempt
            // and the Unknown pair is returned.
            return datentyp ?? new Tuple<String, String>(UNKNOWN_DATENTYP, UNKNOWN_DATENTYP);
        }

        /// <summary>
        /// For explicit matching of standard format types
        /// use FormatTypes if possible, SQL-types otherwise
        /// </summary>
        /// <param name="strStdFormatType">Type of the std format.</param>
        /// <param name="strFormatType">Type of the format.</param>
        /// <returns></returns>
        private Tuple<String, String> MapExplicitDatatypes(String strStdFormatType, String strFormatType)
        {
            String strDatentyp = null;
            // A string switch compares exactly and case-sensitively, so only these spellings map;
            // 'stddate' falls through to default.
            switch (strStdFormatType)
            {
                case "StdDate":
                case "StdSmallDate":
                    strDatentyp = "Datum";
                    break;
                case "StdDateTime":
                    strDatentyp = "DatumZeit";
                    break;
                case "StdCrtDat":
                case "StdUpdDat":
                case "StdDelDat":
                    strDatentyp = "LogDatum";
                    break;
                case "StdCrtUsr":
                case "StdUpdUsr":
                    strDatentyp = "Kuerzel";
                    break;
                case "StdXML":
                    strDatentyp = "Text";
                    break;
                default:
                    break;
            }
            // This switch runs after the first one and overrides it: a PreDefSUBKey or
            // PreDefSUBFKey format maps to 'SubNr', whatever its standard name mapped to.
            switch (strFormatType)
            {
                case "PreDefSUBKey":
                case "PreDefSUBFKey":
                    strDatentyp = "SubNr";
                    break;
                default:
                    break;
            }
            Tuple<String, String> datentyp = null;
            if (null != strDatentyp)
            {
                // Resolves the chosen ADE name to its table pair, e.g. 'StdCrtDat' gives
                // ('LogDatum', 'datetime2').
                datentyp =
                    ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                                                     {
                                                         return a.Item1.Equals(strDatentyp,
                                                             StringComparison.
                                                                 InvariantCultureIgnoreCase);
                                                     });
            }
            // Null when neither switch chose a name, which lets the caller go on to prefix and
            // suffix stripping.
            return datentyp;
        }

        /// <summary>
        /// For explicit matching of known columnnames
        /// </summary>
        /// <param name="strColumnName">Name of the column.</param>
        /// <returns></returns>
        private Tuple<String, String> MapExplicitSQLDatatypes(String strColumnName)
        {
            String strDatentyp = null;
            // Exact, case-sensitive column names only: 'CrtUsr' maps to ('Kuerzel', 'char(10)'),
            // while 'crtusr' returns null. It is used only by the column overload, after its
            // SQL-type lookup misses.
            switch (strColumnName)
            {
                case "CrtDat":
                case "UpdDat":
                case "DelDat":
                    strDatentyp = "LogDatum";
                    break;
                case "CrtUsr":
                case "UpdUsr":
                    strDatentyp = "Kuerzel";
                    break;
                case "SubNr":
                    strDatentyp = "SubNr";
                    break;
            }

            Tuple<String, String> datentyp = null;
            if (null != strDatentyp)
            {
                datentyp =
                    ADEDatentypen.FirstOrDefault(delegate(Tuple<String, String> a)
                                                     {
                                                         return a.Item1.Equals(strDatentyp,
                                                             StringComparison.InvariantCultureIgnoreCase);
                                                     });
            }
            return datentyp;
        }

        /// <summary>
        /// Creates the datentypen.
        /// </summary>
        /// <returns></returns>
        private List<Tuple<String, String>> CreateDatentypDictionary()
        {
            // Order matters because every lookup takes the first match, and many SQL types appear
            // more than once (int, smallint, money, datetime2, real, tinyint and others).
            // Inserting an entry above an existing one with the same SQL type changes which ADE
            // name those lookups return. SQL types are stored lowercase, with length, precision or
            // max in parentheses, which is the form GetDatentyp compares against. Each call builds
            // a new list; the property keeps the first one.
            var dictAltDatentypen = new List<Tuple<string, string>>
                                    {
                                        new Tuple<String, String>("AbrNr",			"varchar(15)"),
                                        new Tuple<String, String>("Adresse",        "varchar(35)"),
                                        new Tuple<String, String>("AHVNr",			"char(16)"),
                                        new Tuple<String, String>("Anzahl",			"int"),
                                        new Tuple<String, String>("AppCode",		"smallint"),
                                        new Tuple<String, String>("BelNr",			"int"),
                                        new Tuple<String, String>("Betrag",			"money"),
                                        new Tuple<String, String>("Bez",			"varchar(30)"),
                                        new Tuple<String, String>("BIC",			"varchar(11)"),
                                        new Tuple<String, String>("BigInt",			"bigint"),
                                        new Tuple<String, String>("Binär2",			"binary(2)"),
                                        new Tuple<String, String>("Bit",			"bit"),
                                        new Tuple<String, String>("BVFormelName",	"varchar(26)"),
                                        new Tuple<String, String>("CharFlag",		"char(1)"),
                                        new Tuple<String, String>("Code",			"smallint"),
                                        new Tuple<String, String>("CodeTyp",		"char(3)"),
                                        new Tuple<String, String>("CTxt1",			"char(1)"),
                                        new Tuple<String, String>("CTxt16",			"char(16)"),
                                        new Tuple<String, String>("CTxt30",			"char(30)"),
				                        new Tuple<String, String>("CTxt4",			"char(4)"),
				                        new Tuple<String, String>("CTxt50",			"char(50)"),
				                        new Tuple<String, String>("CTxt7",			"char(7)"),
				                        new Tuple<String, String>("DACrLf",			"char(2)"),
				                        new Tuple<String, String>("DASeg120",		"char(120)"),
				                        new Tuple<String, String>("DASeg125",		"char(125)"),
				                        new Tuple<String, String>("Datum",			"date"),
				                        new Tuple<String, String>("DatumZeit",		"datetime2"),
				                        new Tuple<String, String>("Dec_14_2",		"decimal(14,2)"),
				                        new Tuple<String, String>("Dec_18_6",		"decimal(18,6)"),
				                        new Tuple<String, String>("Decimal",		"money"),
				                        new Tuple<String, String>("DokId",			"char(14)"),
				                        new Tuple<String, String>("ESRZeile",		"char(27)"),
				                        new Tuple<String, String>("ESRZeileVar",	"varchar(27)"),
				                        new Tuple<String, String>("Faktor",			"smallmoney"),
				                        new Tuple<String, String>("FaktorFloat",	"float"),
				                        new Tuple<String, String>("FaktorReal",		"real"),
				                        new Tuple<String, String>("FremdNr",		"char(20)"),
				                        new Tuple<String, String>("Frist",			"smallint"),
				                        new Tuple<String, String>("GdeNr",			"int"),
				                        new Tuple<String, String>("Gewicht",		"money"),
				                        new Tuple<String, String>("Guid",			"uniqueidentifier"),
				                        new Tuple<String, String>("IBAN",			"varchar(34)"),
				                        new Tuple<String, String>("Identity",		"int identity(1,1)"),
				                        new Tuple<String, String>("IdNr",			"int"),
                                        new Tuple<String, String>("Image",          "varbinary(max)"),
				                        new Tuple<String, String>("IVSAHVNr",		"varchar(13)"),
				                        new Tuple<String, String>("IVSNummer",		"varchar(16)"),
				                        new Tuple<String, String>("Jahr",			"smallint"),
				                        new Tuple<String, String>("Konto",			"char(10)"),
				                        new Tuple<String, String>("KtoNr",			"char(6)"),
				                        new Tuple<String, String>("Kuerzel",		"char(10)"),
				                        new Tuple<String, String>("KurzBez",		"char(15)"),
				                        new Tuple<String, String>("KurzName",		"char(25)"),
				                        new Tuple<String, String>("LogDatum",		"datetime2"),
				                        new Tuple<String, String>("MitZeile",		"char(28)"),
				                        new Tuple<String, String>("MitZeileVar",	"varchar(28)"),
				                        new Tuple<String, String>("Notiz",			"varchar(255)"),
				                        new Tuple<String, String>("PatchNr",		"char(6)"),
				                        new Tuple<String, String>("PCNr",			"varchar(34)"),
				                        new Tuple<String, String>("Periode",		"smalldatetime"),
				                        new Tuple<String, String>("Plz",			"char(10)"),
				                        new Tuple<String, String>("PlzZusatz",		"char(2)"),
				                        new Tuple<String, String>("Prozent",		"smallmoney"),
				                        new Tuple<String, String>("Prozent10Digits","real"),
				                        new Tuple<String, String>("Prozent4Digits",	"real"),
				                        new Tuple<String, String>("ProzentExakt",	"real"),
				                        new Tuple<String, String>("PVRegNr",		"char(20)"),
				                        new Tuple<String, String>("RKNr",			"char(5)"),
				                        new Tuple<String, String>("RWBetrag",		"money"),
				                        new Tuple<String, String>("SekNr",			"char(20)"),
				                        new Tuple<String, String>("SeqNr",			"tinyint"),
				                        new Tuple<String, String>("SmallInt",		"smallint"),
				                        new Tuple<String, String>("SSCd",			"varchar(10)"),
				                        new Tuple<String, String>("Status",			"smallint"),
				                        new Tuple<String, String>("StatusShort",	"tinyint"),
				                        new Tuple<String, String>("StdDecimal",		"decimal(28,10)"),
				                        new Tuple<String, String>("SubNr",			"int"),
				                        new Tuple<String, String>("SysCode",		"tinyint"),
				                        new Tuple<String, String>("Text",			"varchar(max)"),
				                        new Tuple<String, String>("Text10",			"varchar(10)"),
				                        new Tuple<String, String>("Text100",		"varchar(100)"),
				                        new Tuple<String, String>("Text1000",		"varchar(1000)"),
				                        new Tuple<String, String>("Text12",			"char(12)"),
				                        new Tuple<String, String>("Text153",		"char(153)"),
				                        new Tuple<String, String>("Text17",			"char(17)"),
				                        new Tuple<String, String>("Text185",		"char(185)"),
				                        new Tuple<String, String>("Text186",		"char(186)"),
				                        new Tuple<String, String>("Text2",			"varchar(2)"),
				                        new Tuple<String, String>("Text2000",		"varchar(2000)"),
				                        new Tuple<String, String>("Text218",		"char(218)"),
				                        new Tuple<String, String>("Text25",			"varchar(25)"),
				                        new Tuple<String, String>("Text3",			"varchar(3)"),
				                        new Tuple<String, String>("Text3000",		"varchar(3000)"),
				                        new Tuple<String, String>("Text31",			"char(31)"),
				                        new Tuple<String, String>("Text32",			"varchar(32)"),
				                        new Tuple<String, String>("Text40",			"varchar(40)"),
				                        new Tuple<String, String>("Text4000",		"varchar(4000)"),
				                        new Tuple<String, String>("Text5",			"varchar(5)"),
				                        new Tuple<String, String>("Text50",			"varchar(50)"),
				                        new Tuple<String, String>("Text55",			"varchar(55)"),
				                        new Tuple<String, String>("Text60",			"varchar(60)"),
				                        new Tuple<String, String>("Text70",			"varchar(70)"),
				                        new Tuple<String, String>("Text7000",		"varchar(7000)"),
				                        new Tuple<String, String>("Text72",			"varchar(72)"),
				                        new Tuple<String, String>("Text8",			"char(8)"),
				                        new Tuple<String, String>("Text80",			"varchar(80)"),
				                        new Tuple<String, String>("Text8000",		"varchar(8000)"),
				                        new Tuple<String, String>("NText",			"nvarchar(max)"),
				                        new Tuple<String, String>("Tf",				"varchar(20)"),
				                        new Tuple<String, String>("TimeStamp",		"timestamp"),
				                        new Tuple<String, String>("TinyInt",		"tinyint"),
				                        new Tuple<String, String>("UID",			"varchar(18)"),
				                        new Tuple<String, String>("ZASName",		"char(40)"),
				                        new Tuple<String, String>("ZASVerfNr",		"varchar(27)"),
				                        new Tuple<String, String>("Zeit",			"time")
                                    };
            return dictAltDatentypen;
        }
    }
}
