/*
 * Models one SQL Server programmable object, built either from a name, type code and definition or
 * from a .sql file. The file constructor stores the raw text as FullDefinition, takes the name
 * from the file name and the type from the nearest matching ancestor folder. ParseContent then
 * splits FullDefinition into batches, and the last batch with a CREATE PROC/FUNCTION/TRIGGER/VIEW
 * header replaces Definition, Name and Type. DropDefinition builds an IF EXISTS ... DROP ... GO
 * script. CompareDefinition compares token-normalized definitions before listing finer
 * differences.
 */
using GalmeZo.Common;
using GalmeZo.Database;
using GalmeZo.SQLObjects.Common;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalmeZo.SQLObjects.Model
{
	public class SQLObject
	{
		public const string STOREDPROCEDURE_TYPE = "P";
		public const string SCALARFUNCTION_TYPE = "FN";
		public const string TABLEFUNCTION_TYPE = "TF";
		public const string INLINETABLEFUNCTION_TYPE = "IF";
		public const string VIEW_TYPE = "V";
		public const string VIEWINDEX_TYPE = "VI";
		public const string TRIGGER_TYPE = "TR";

		private const RegexOptions REGEX_OPTIONS = RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant;
		/// <summary>
		/// Captures the keyword in type and the object name in name, each part a run of word and
		/// @#$- characters or a bracketed identifier. For example, "CREATE PROCEDURE [dbo].[Get
		/// Order]" gives type "PROCEDURE" and name "[Get Order]". Multiline lets the header start
		/// on any line of a batch, so leading comment lines do not prevent a match.
		/// </summary>
		private static readonly Regex SQL_METHOD_START_REGEX = new Regex(@"^\s*CREATE\s+(?<type>PROC(EDURE)?|FUNCTION|TRIGGER|VIEW)\s+((?<schema>([\w\d_@#$-]+)|(\[[^\]]+\]))\.)?(?<name>([\w\d_@#$-]+|(\[[^\]]+\]))+)", REGEX_OPTIONS);
		/// <summary>
		/// Splits off a trailing underscore-and-digits suffix: "OrderTotals_1" gives name
		/// "OrderTotals". A name not ending in an underscore plus digits does not match, and
		/// ViewName is then empty.
		/// </summary>
		private static readonly Regex VIEW_INDEX_NAME = new Regex(@"(?<name>\w*)(?<number>_\d*$)");
		private SQLObjectType? _sqlObjectType;
		private string _strFullDefinition;

		public string Name { get; private set; }

		/// <summary>
		/// Keeps the name given at construction (the file name for file-based objects), while Name
		/// may be replaced by the parsed CREATE name. CompareDefinition reports a mismatch between
		/// the two.
		/// </summary>
		public string ObjectName { get; }

		public string SQLType { get; }

		public string PackageId { get; set; }

		public string File { get; set; }

		public bool Indiv { get; set; }

		public bool Overriden { get; set; }

		public SQLObjectType Type
		{
			// Lazily maps SQLType through the static GetSQLObjectType and caches the result. That
			// mapping throws on a null or empty SQLType, and the file constructor never sets
			// SQLType, so it assigns Type directly.
			get => _sqlObjectType ?? (_sqlObjectType = GetSQLObjectType(SQLType)).Value;
			set => _sqlObjectType = value;
		}

		public bool QuotedIdentifier { get; set; }

		public bool ANSINulls { get; set; }

		public string DropDefinition
		{
			get
			{
				string strDrop;
				// A view index is dropped with DROP INDEX name ON view, so its existence is
				// checked in sys.indexes against the view that ViewName derives from Name.
				if (Type == SQLObjectType.ViewIndex)
				{
					strDrop = "IF EXISTS (SELECT * FROM sys.objects o join sys.indexes i on o.object_id = i.object_id WHERE o.object_id = OBJECT_ID('[" + Schema + "].[" + ViewName + "]') AND o.type='V' AND i.name = N'" + Name?.Replace("'", "''") + "')\r\n";
					strDrop += "BEGIN\r\n";
					strDrop += "\tDROP " + GetDropOjectName() + " " + Name + " ON [dbo].[" + ViewName + "]\r\n";
					strDrop += "END\r\n";
					strDrop += "GO";
					return strDrop;
				}

				// Example: a function GetUser yields "IF EXISTS (SELECT * FROM sys.objects WHERE
				// object_id = OBJECT_ID('[dbo].[GetUser]') AND type IN ('FN','TF','IF'))", then
				// BEGIN, a tab-indented "DROP FUNCTION [dbo].[GetUser]", END and a final GO.
				strDrop = "IF EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID('[" + Schema + "].[" + Name?.Replace("'", "''") + "]') AND type IN (" + string.Join(",", GetSqlTypes(Type).Select(t => "'" + t + "'")) + "))\r\n";
				strDrop += "BEGIN\r\n";
				strDrop += "\tDROP " + GetDropOjectName() + " [" + Schema + "].[" + Name + "]\r\n";
				strDrop += "END\r\n";
				strDrop += "GO";
				return strDrop;
			}
		}

		public string Definition { get; set; }

		public string FullDefinition
		{
			get
			{
				// Built once on demand from DropDefinition and Definition; the content of an empty
				// file stays empty, so callers can skip it.
				if (_strFullDefinition == null)
				{
					var strFullContent = DropDefinition;
					strFullContent += "\r\n\r\n";
					// Definition may be null, which the name/type constructor allows for an
					// empty definition.
					strFullContent += Definition?.Trim();

					_strFullDefinition = strFullContent;
				}

				return _strFullDefinition;
			}
			set => _strFullDefinition = value;
		}

		/// <summary>
		/// Recomputed on every read, so each access parses FullDefinition again.
		/// </summary>
		public string[] SQLBatches => GetBatches();

		public string Schema => "dbo";

		private string ViewName
		{
			get
			{
				if (Type != SQLObjectType.ViewIndex)
				{
					return string.Empty;
				}

				var match = VIEW_INDEX_NAME.Match(Name);
				var strViewName = "";
				if (match.Success)
				{
					strViewName = match.Groups["name"].Value;
				}

				return strViewName;
			}
		}

		public SQLObject(string strName, string strType, string strDefinition)
			: this()
		{
			if (string.IsNullOrEmpty(strName))
			{
				throw new ArgumentNullException(nameof(strName));
			}

			if (string.IsNullOrEmpty(strType))
			{
				throw new ArgumentNullException(nameof(strType));
			}

			var strTempDefinition = string.IsNullOrEmpty(strDefinition) ? strDefinition : strDefinition.Trim();
			Definition = strTempDefinition;
			Name = strName;
			ObjectName = strName;
			SQLType = strType;
			// Name, SQLType and Definition must already be set. ParseContent reads SQLBatches,
			// which builds FullDefinition from DropDefinition (needing Name and Type) plus
			// Definition, and caches it; later changes to Name or Definition leave that cached
			// text as it is.
			ParseContent(strTempDefinition);
		}

		public SQLObject(string strFile)
			: this()
		{
			if (string.IsNullOrEmpty(strFile))
			{
				throw new ArgumentNullException(nameof(strFile));
			}

			if (!System.IO.File.Exists(strFile))
			{
				throw new FileNotFoundException("SQL Object file '" + strFile + "' not found.");
			}

			var strContent = SQLFile.ReadAllText(strFile);
			// The raw file text is assigned before parsing, so SQLBatches splits the file itself
			// rather than generating a drop script for a not-yet-known name and type.
			FullDefinition = strContent;
			File = Path.GetFullPath(strFile);
			Name = Path.GetFileNameWithoutExtension(File);
			ObjectName = Path.GetFileNameWithoutExtension(File);
			Type = GetSQLObjectType();
			ParseContent(strContent);
		}

		private SQLObject()
		{
			QuotedIdentifier = true;
			ANSINulls = true;
		}

		public bool CompareDefinition(SQLObject sqlObject)
		{
			return CompareDefinition(sqlObject, false).Item1;
		}

		/// <summary>
		/// Returns false with an empty list when the other object is null, this Definition is blank
		/// or the normalized forms differ. Returns true with an empty list when they match and
		/// trivial differences are ignored. Otherwise the list names each difference, and the flag
		/// is true only if the list is empty.
		/// </summary>
		public Tuple<bool, List<string>> CompareDefinition(SQLObject sqlObject, bool bIgnoreTrivialDifferences)
		{
			var differences = new List<string>();

			if (sqlObject == null)
			{
				return new Tuple<bool, List<string>>(false, differences);
			}

			if (string.IsNullOrWhiteSpace(Definition))
			{
				return new Tuple<bool, List<string>>(false, differences);
			}

			// Convert the definition so that we get a standard definition we can compare using trivial string comparison
			if (!string.Equals(ConvertForTrivialComparison(this), ConvertForTrivialComparison(sqlObject)))
			{
				return new Tuple<bool, List<string>>(false, differences);
			}

			if (bIgnoreTrivialDifferences)
			{
				return new Tuple<bool, List<string>>(true, differences);
			}

			// Check for trivial differences like with or without create, permissions etc.
			if (!StringNormalizer.NormalizeNewLines(Definition.Trim()).Equals(StringNormalizer.NormalizeNewLines(sqlObject.Definition.Trim())))
			{
				// The normalized forms already matched here, so this only flags differences in
				// case, whitespace or comments.
				differences.Add("Trivial");
			}

			if (QuotedIdentifier != sqlObject.QuotedIdentifier)
			{
				differences.Add("QuotedIdentifier");
			}

			if (ANSINulls != sqlObject.ANSINulls)
			{
				differences.Add("ANSINulls");
			}

			// Check on upgrade if SqlObject.Name != filename
			if (!string.IsNullOrWhiteSpace(sqlObject.ObjectName) && !string.Equals(sqlObject.ObjectName, sqlObject.Name, StringComparison.OrdinalIgnoreCase))
			{
				differences.Add("InconstistentMetadata");
			}

			// Set definition state to true (no differences) or to false when differennces were found.
			return new Tuple<bool, List<string>>(!differences.Any(), differences);
		}

		public override string ToString()
		{
			return $"{Name} ({(Indiv ? "Indiv, " : string.Empty)}{(Overriden ? "Overriden, " : string.Empty)}{Type}, {PackageId}), {File}";
		}

		/// <summary>
		/// Concatenates tokens with no separators, dropping whitespace and comments and lowercasing
		/// every token except ASCII string literals. For example, "CREATE PROC  dbo.X AS SELECT 'A'
		/// -- c" becomes "createprocdbo.xasselect'A'". A blank definition gives an empty string; a
		/// parse error gives a message text that is then compared like any other result.
		/// </summary>
		private string ConvertForTrivialComparison(SQLObject sqlObject)
		{
			var result = string.Empty;
			if (sqlObject == null || string.IsNullOrWhiteSpace(sqlObject.Definition))
			{
				return result;
			}

			// Parse the Definition so that we can create the dacpac version of the Definition
			var parser = new TSql150Parser(false);
			var def = parser.Parse(new StringReader(sqlObject.Definition), out var parseResult);
			if (parseResult != null && parseResult.Count > 0)
			{
				// The file could not be parsed, cannot lower-case compare now...
				var fileSuffix = string.IsNullOrWhiteSpace(sqlObject.File) ? string.Empty : " of sql file '" + sqlObject.File + "'";
				return "Could not parse definition '" + sqlObject.Definition + "'" + fileSuffix + ". Reason: " + string.Join(", ", parseResult.Select(e => $"{e.Message} (Line {e.Line})"));
			}

			foreach (var token in def.ScriptTokenStream)
			{
				if (string.IsNullOrEmpty(token.Text) || token.TokenType == TSqlTokenType.WhiteSpace || token.TokenType == TSqlTokenType.SingleLineComment || token.TokenType == TSqlTokenType.MultilineComment)
				{
					continue;
				}

				if (token.TokenType == TSqlTokenType.AsciiStringLiteral)
				{
					result += token.Text;
				}
				else
				{
					result += token.Text.ToLower();
				}
			}

			return StringNormalizer.NormalizeNewLines(result);
		}

		/// <summary>
		/// Each batch matching the CREATE header overwrites Definition, Type and Name, so the last
		/// such batch wins. A CREATE INDEX batch never matches, so view index files keep their file
		/// name as Name, which ViewName relies on.
		/// </summary>
		private void ParseContent(string strContent)
		{
			if (string.IsNullOrEmpty(strContent))
			{
				return;
			}

			foreach (var strBatch in SQLBatches)
			{
				var methodMatch = SQL_METHOD_START_REGEX.Match(strBatch);
				if (!methodMatch.Success)
				{
					continue;
				}

				Definition = string.IsNullOrEmpty(strBatch) ? strBatch : strBatch.Trim();
				var type = methodMatch.Groups["type"].Value;
				var name = methodMatch.Groups["name"].Value;

				if (!string.IsNullOrEmpty(type))
				{
					Type = GetSQLObjectType(type);
				}

				if (string.IsNullOrEmpty(name))
				{
					continue;
				}

				// Only the name part is kept and the schema is discarded, e.g. "[sales].[Order
				// Lines]" becomes "Order Lines".
				name = name.Replace("[", string.Empty);
				name = name.Replace("]", string.Empty);
				Name = name;
			}
		}

		/// <summary>
		/// Walks up from the file's folder, upper-casing each folder name, and returns the first
		/// match. For example, ...\SQL\StoredProcedures\Sales\X.sql skips Sales and returns
		/// StoredProcedure. The loop ends, and the method throws, once Path.GetFileName yields an
		/// empty name, as it does for a drive root.
		/// </summary>
		private SQLObjectType GetSQLObjectType()
		{
			//Initialize the SQLObject Type
			var strPath = Path.GetDirectoryName(File);
			if (string.IsNullOrEmpty(strPath))
			{
				throw new Exception("Unknown sql object type for file '" + File + "'.");
			}

			var parentFolder = new DirectoryInfo(strPath);
			var strFolderName = Path.GetFileName(parentFolder.FullName);
			while (!string.IsNullOrEmpty(strFolderName))
			{
				strFolderName = strFolderName.ToUpper();
				switch (strFolderName)
				{
					case "STOREDPROCEDURES":
						return SQLObjectType.StoredProcedure;
					case "FUNCTIONS":
						return SQLObjectType.Function;
					case "VIEWS":
						return SQLObjectType.View;
					case "VIEWINDEXES":
						return SQLObjectType.ViewIndex;
					case "TRIGGERS":
						return SQLObjectType.Trigger;
				}

				parentFolder = Directory.GetParent(parentFolder.FullName);
				strFolderName = Path.GetFileName(parentFolder.FullName);
			}

			throw new Exception("Unknown sql object type for file '" + File + "'.");
		}

		/// <summary>
		/// Accepts both the CREATE keywords captured by the header regex and sys.objects type
		/// codes, after trimming and upper-casing. Anything else throws.
		/// </summary>
		private static SQLObjectType GetSQLObjectType(string strType)
		{
			if (string.IsNullOrEmpty(strType))
			{
				throw new Exception("No valid type.");
			}

			switch (strType.Trim().ToUpper())
			{
				case "PROC":
				case "PROCEDURE":
				case STOREDPROCEDURE_TYPE:
					return SQLObjectType.StoredProcedure;

				case "FUNCTION":
				case INLINETABLEFUNCTION_TYPE:
				case SCALARFUNCTION_TYPE:
				case TABLEFUNCTION_TYPE:
					return SQLObjectType.Function;

				case "VIEW":
				case VIEW_TYPE:
					return SQLObjectType.View;

				case "VIEWINDEX":
				case VIEWINDEX_TYPE:
					return SQLObjectType.ViewIndex;

				case TRIGGER_TYPE:
				case "TRIGGER":
					return SQLObjectType.Trigger;

				default:
					throw new Exception("Unknown type: '" + strType + "'.");
			}
		}

		private static string[] GetSqlTypes(SQLObjectType type)
		{
			switch (type)
			{
				case SQLObjectType.StoredProcedure:
					return new[] { STOREDPROCEDURE_TYPE };
				case SQLObjectType.Function:
					return new[] { SCALARFUNCTION_TYPE, TABLEFUNCTION_TYPE, INLINETABLEFUNCTION_TYPE };
				case SQLObjectType.View:
					return new[] { VIEW_TYPE };
				case SQLObjectType.ViewIndex:
					return new[] { VIEWINDEX_TYPE };
				case SQLObjectType.Trigger:
					return new[] { TRIGGER_TYPE };
			}

			throw new Exception(string.Format("Unknown type: '{0}'.", type));
		}

		private string GetDropOjectName()
		{
			//Get the full script to drop the item in the drop-folder
			switch (Type)
			{
				case SQLObjectType.StoredProcedure:
					return "PROCEDURE";
				case SQLObjectType.Function:
					return "FUNCTION";
				case SQLObjectType.View:
					return "VIEW";
				case SQLObjectType.ViewIndex:
					return "INDEX";
				case SQLObjectType.Trigger:
					return "TRIGGER";
				default:
					throw new Exception(string.Format("Unkown type '{0}'.", Type));
			}
		}

		private string[] GetBatches()
		{
			//Create the scriptdom parser
			var parser = new TSql150Parser(false);

			//Check for parse-errors
			var parsed = parser.Parse(new StringReader(FullDefinition), out var parseResult) as TSqlScript;
			if (parseResult != null
			    && parseResult.Count > 0)
			{
				// If the script contains parse errors, ScriptDom becomes unreliable.
				// In that case fall back on regex splitting which handles conditional compilation directives.
				return ScriptExecutor.SplitBatchScript(FullDefinition);
			}

			if (parsed == null)
			{
				return new string[0];
			}

			//Loop through the batches
			var batches = new List<string>();
			for (var i = 0; i < parsed.Batches.Count; i++)
			{
				//Initialize the SB for the current batch
				var sb = new StringBuilder();

				//Add tokens for the batchtext
				for (int j = parsed.Batches[i].FirstTokenIndex; j <= parsed.Batches[i].LastTokenIndex; j++)
				{
					sb.Append(parsed.Batches[i].ScriptTokenStream[j].Text);
				}

				//Search for a potential error message (transact 'batch')
				var iLastIndex = i < parsed.Batches.Count - 1 ? parsed.Batches[i + 1].FirstTokenIndex : parsed.LastTokenIndex;
				for (int j = parsed.Batches[i].LastTokenIndex + 1; j <= iLastIndex; j++)
				{
					if (parsed.Batches[i].ScriptTokenStream[j].TokenType == TSqlTokenType.Go)
					{
						break;
					}

					sb.Append(parsed.Batches[i].ScriptTokenStream[j].Text);
				}

				batches.Add(sb.ToString());
			}

			// Demand non-empty and trimmed batches.
			return batches.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).ToArray();
		}
	}
}
