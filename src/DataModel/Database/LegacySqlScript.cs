/*
 * Generates a T-SQL script that rewrites the metadata rows describing one entity in the
 * adeTABELLE, adeFELD, adeFKEY, adeFKEYCOL and adeINDEX tables, appending its lines through the
 * inherited WriteLine and Indent members into the StringBuilder given to the constructor.
 * WriteLegacyInfrastructureScript is the main path: it deletes every row for the entity's alias
 * and then inserts fresh ones through the private statement writers, in a fixed order. Text values
 * are cut to the column widths held in the constants before they are written. Relation and index
 * numbers are assigned during generation and stored back on the model objects, so the values
 * written depend on that pass.
 */
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using GalmeZo.FormatTypes.ADE;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalmeZo.DataModel.Database
{
    /// <summary>
    /// Represents a script to write infrastructure tables.
    /// </summary>
    public class LegacySqlScript : ScriptBase
    {
        #region Fields

        /// <summary>
        /// Column widths of the metadata tables; values go through Substring with these limits, so
        /// longer text is cut silently rather than rejected.
        /// </summary>
        private const int MAX_ADETABELLE_ALIAS_LENGTH = 25;
        private const int MAX_ADETABELLE_SSCD_LENGTH = 10;
        private const int MAX_ADETABELLE_TABELLE_LENGTH = 20;
        private const int MAX_ADETABELLE_PHYSNAME_LENGTH = 50;
        private const int MAX_ADETABELLE_BEZEICHNUNG_LENGTH = 50;
        private const int MAX_ADETABELLE_BEMERKUNG_LENGTH = 7000;
        private const int MAX_ADEFELD_FELD_LENGTH = 30;
        private const int MAX_ADEFELD_DATENTYP_LENGTH = 15;
        private const int MAX_ADEFELD_REFTAB_LENGTH = 80;
        private const int MAX_ADEFELD_BESCHREIBUNG1_LENGTH = 80;
        private const int MAX_ADEFELD_STANDARD_LENGTH = 25;
        private const int MAX_ADEFELD_KOMMENTAR_LENGTH = 255;
        private const int MAX_ADEFELD_SQLTYPE_LENGTH = 25;
        private const int MAX_ADEFKEYCOL_SPALTE_LENGTH = 30;
        private const int MAX_ADEINDEX_INDEXFELDER_LENGTH = 255;
        private const int MAX_ADEINDEX_INCLUDESPALTEN_LENGTH = 2000;
        private const int MAX_ADEINDEX_FILTER_LENGTH = 2000;
        private const int MAX_ADEINDEX_KOMMENTAR_LENGTH = 255;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the current user constrained to maximum length of the SSCd column.
        /// </summary>
        public override string CurrentUser
        {
            // Every CrtUsr column receives this value, so a user name longer than 10 characters is
            // stored as its first 10.
            get { return Substring(base.CurrentUser, MAX_ADETABELLE_SSCD_LENGTH); }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LegacySqlScript"/> class.
        /// </summary>
        /// <param name="entity">An instance of an <see cref="Entity"/> object, which is the source for all data.</param>
        /// <param name="content">An instance of a <see cref="StringBuilder"/> object, which is the target for the whole script.</param>
        /// <exception cref="ArgumentNullException">
        /// <para>Exception condition: <paramref name="entity"/> parameter is null.</para>
        /// <para>Exception condition: <paramref name="content"/> parameter is null.</para>
        /// </exception>
        public LegacySqlScript(Entity entity, StringBuilder content)
            : base(entity)
        {
            // The entity argument is handed to the base constructor; only the output builder is
            // checked here.
            if (content == null)
            {
                throw new ArgumentNullException("content");
            }

            Content = content;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Writes the legacy infrastructure script.
        /// </summary>
        public void WriteLegacyInfrastructureScript()
        {
            // Nothing at all is written when the entity has no SQL counterpart, it does not exist,
            // or its alias is empty, so the caller gets no IF block either.
            if (Entity.SQLEntity == null || !Entity.SQLEntity.Exists || string.IsNullOrEmpty(Entity.SQLEntity.Alias))
            {
                return;
            }

            // The whole block runs only on databases where adeTABELLE exists, making the script a
            // no-op elsewhere.
            WriteLine("IF(OBJECT_ID('[dbo].[adeTABELLE]') IS NOT NULL)");
            WriteLine("BEGIN");
            Indent++;
            // Truncation happens before quote doubling, so the 25-character limit counts stored
            // characters: a 25-character alias containing one quote becomes 26 characters in the
            // literal but still 25 in the column.
            string alias = EscapeSqlLiteral(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH));

            // Cleaning
            WriteLine("-- Cleaning old infrastructure");
            // Rows are removed in the reverse of the insert order below (index, foreign key
            // columns, foreign keys, fields, then the table row), and all are keyed only by alias.
            WriteLine("DELETE FROM [dbo].[adeINDEX] WHERE [Alias] = '" + alias + "'");
            WriteLine("DELETE FROM [dbo].[adeFKEYCOL] WHERE [Alias] = '" + alias + "'");
            WriteLine("DELETE FROM [dbo].[adeFKEY] WHERE [Alias] = '" + alias + "'");
            WriteLine("DELETE FROM [dbo].[adeFELD] WHERE [Alias] = '" + alias + "'");
            WriteLine("DELETE FROM [dbo].[adeTABELLE] WHERE [Alias] = '" + alias + "'");
            WriteLine();

            // Replacing
            WriteLine("-- Update old infrastructure");
            // Insert order is table row, fields, foreign keys with their columns, then indexes.
            WriteAdeTabelleStatement();
            WriteLine();
            WriteAdeFeldStatements();
            WriteAdeFKeyStatements();
            WriteAdeIndexStatements();

            Indent--;
            WriteLine("END");
        }

        /// <summary>
        /// Writes the statements to execute the sp "ade_crtFkeyReferences" if it exists.
        /// </summary>
        public void WriteExecutionAdeCrtFKeyReferences()
        {
            // The alias is prepared the same way as in WriteLegacyInfrastructureScript so the
            // procedure is called with the same key the metadata rows were written under.
            string alias = EscapeSqlLiteral(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH));

            // The procedure is executed only when it exists in the target database.
            WriteLine("IF(OBJECT_ID('[dbo].[ade_crtFkeyReferences]') IS NOT NULL)");
            WriteLine("BEGIN");
            Indent++;
            WriteLine("EXEC ade_crtFkeyReferences @Alias = '" + alias + "'");
            Indent--;
            WriteLine("END");
        }

        /// <summary>
        /// Writes the check for router view.
        /// </summary>
        public void WriteCheckForRouterView()
        {
            string physName = Entity.SQLEntity.PhysName;

            WriteLine("-- Check if view (routerview)");
            // The view name is compared as a string literal, so only quotes are doubled here.
            WriteLine("IF EXISTS (SELECT 0 FROM sys.views WHERE name = '" + EscapeSqlLiteral(physName) + "')");
            WriteLine("BEGIN");
            Indent++;
            // The name sits inside brackets inside an EXECUTE string, so closing brackets are
            // doubled first for the identifier and then quotes are doubled for the literal; e.g.
            // a]b'c becomes a]]b''c.
            WriteLine("EXECUTE('DROP VIEW [" + EscapeSqlLiteral(physName == null ? null : physName.Replace("]", "]]")) + "]')");
            Indent--;
            WriteLine("END");
        }

        #region Statements

        /// <summary>
        /// Writes the ade TABELLE statement.
        /// </summary>
        private void WriteAdeTabelleStatement()
        {
            // Writes the single adeTABELLE row; SSCd falls back to 'DB' and Tabelle and
            // Bezeichnung fall back to '-' in SQL when the value is null, while Typ and
            // Fuellfaktor are fixed.
            WriteLine("-- adeTABELLE");
            WriteLine("INSERT INTO [dbo].[adeTABELLE]([Alias], [SSCd], [Tabelle], [PhysName], [Bezeichnung], [Typ], [Bemerkung], [ClustKey], [Fuellfaktor], [CrtDat], [CrtUsr])");
            Indent++;
            WriteLine("VALUES(" +
                GetValue(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)) + ", " + // [Alias]
                "ISNULL(" + GetValue(Substring(Entity.GetSubsystem(), MAX_ADETABELLE_SSCD_LENGTH)) + ", 'DB'), " + // [SSCd]
                "ISNULL(" + GetValue(Substring(Entity.ShortDescription, MAX_ADETABELLE_TABELLE_LENGTH)) + ", '-'), " + // [Tabelle]
                GetValue(Substring(Entity.SQLEntity.PhysName, MAX_ADETABELLE_PHYSNAME_LENGTH)) + ", " + // [PhysName]
                "ISNULL(" + GetValue(Substring(Entity.Description, MAX_ADETABELLE_BEZEICHNUNG_LENGTH)) + ", '-'), " + // [Bezeichnung]
                "'---', " + // [Typ]
                GetValue(Substring(Entity.Comment, MAX_ADETABELLE_BEMERKUNG_LENGTH), true) + ", " + // [Bemerkung]
                GetValue(Entity.SQLEntity.IsPKeyClustered) + ", " + // [ClustKey]
                "0, " + // [Fuellfaktor]
                "CURRENT_TIMESTAMP, " + // [CrtDat]
                GetValue(CurrentUser) + ")"); // [CrtUsr]
            // Indent is restored after each INSERT so the next statement lines up with the header.
            Indent--;
        }

        /// <summary>
        /// Writes the ade FELD statements.
        /// </summary>
        private void WriteAdeFeldStatements()
        {
            // Supplies the pairs of ADE data type and SQL type used below to decide whether SQL
            // type details are redundant.
            DatentypEvaluator datentypEvaluator = new DatentypEvaluator();
            // Field numbers start at 10 and grow by the same constant, giving 10, 20, 30 and so on
            // for the fields actually written; skipped fields use no number.
            int feldNr = MAX_ADETABELLE_SSCD_LENGTH; // That's right. Make your own conclusions.

            WriteLine("-- adeFELD");
            foreach (var field in Entity.Fields)
            {
                // Fields without an existing SQL part, without an ADE part or with an empty ADE
                // data type get no adeFELD row.
                if (field.SQLField == null || !field.SQLField.Exists || field.ADEField == null ||
                    String.IsNullOrEmpty(field.ADEField.Datentyp))
                {
                    continue;
                }

                // Parse SQL field type.
                SQLType sqlType;
                // A type that cannot be parsed stops the whole script with an exception naming the
                // field, entity and raw type; the parser's own exception is not kept.
                try
                {
                    sqlType = SQLType.Parse(field.SQLField.DataType);
                }
                catch
                {
                    throw new Exception("Field '" + field.Name + "' of entity '" + Entity.Name + "' has no valid type. Current type: '" + field.SQLField.DataType + "'.");
                }

                string sqlFieldType = null;
                string sqlLength = null;
                string sqlScale = null;

                // Find tuple which fits the ADE type AND SQL type (e.g. VARCHAR AS T-TEXT). Otherwise no SQL data will be written.
                Tuple<string, string> tuple = datentypEvaluator.ADEDatentypen
                    .FirstOrDefault(t => t.Item1.Equals(field.ADEField.Datentyp, StringComparison.InvariantCultureIgnoreCase));
                // When the ADE type is known and its paired SQL type equals the field's SQL type,
                // SQLType, SQLLaenge and SQLScale stay null; otherwise the SQL type is recorded.
                if (tuple == null || !tuple.Item2.Equals(field.SQLField.DataType, StringComparison.InvariantCultureIgnoreCase))
                {
                    sqlFieldType = sqlType.FullType;
                    // A full type with parentheses is split into base type, length and scale; e.g.
                    // varchar(max) gives type varchar with a null length, because "max" and blank
                    // lengths are both written as null.
                    if (sqlFieldType.IndexOf("(") >= 0)
                    {
                        sqlFieldType = sqlType.Type;
                        sqlLength = String.IsNullOrWhiteSpace(sqlType.Length) ? (string)null : sqlType.Length.Equals("max", StringComparison.OrdinalIgnoreCase) ? (string)null : sqlType.Length;
                        sqlScale = sqlType.Scale == null ? (string)null : sqlType.Scale.ToString();
                    }
                }

                // Column names prefer the SQL field name and fall back to the model field name.
                WriteLine("INSERT INTO [dbo].[adeFELD]([Alias], [FeldNr], [Feld], [Datentyp], [RefTab], [PKey], [Beschreibung1], [Zwingend], [Standard], [Kommentar], [SQLLaenge], [SQLScale], [SQLType], [CrtDat], [CrtUsr])");
                Indent++;
                // Zwingend is the inverse of AllowsNull and stays null when nullability is
                // unknown.
                WriteLine(string.Format("VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9}, {10}, {11}, {12}, CURRENT_TIMESTAMP, {13})",
                    GetValue(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [Alias]
                    feldNr, // [FeldNr]
                    GetValue(Substring(!String.IsNullOrEmpty(field.SQLField.Name) ? field.SQLField.Name : field.Name, MAX_ADEFELD_FELD_LENGTH)), // [Feld]
                    GetValue(Substring(field.ADEField.Datentyp, MAX_ADEFELD_DATENTYP_LENGTH)), // [Datentyp]
                    GetValue(Substring(field.ADEField.RefTab, MAX_ADEFELD_REFTAB_LENGTH), true), // [RefTab]
                    GetValue(field.IsPrimaryKey), // [PKey]
                    GetValue(Substring(field.Description, MAX_ADEFELD_BESCHREIBUNG1_LENGTH)), // [Beschreibung1]
                    GetValue(field.SQLField.AllowsNull == null ? (bool?)null : !field.SQLField.AllowsNull.GetValueOrDefault()), // [Zwingend]
                    GetValue(Substring(field.SQLField.DefaultValue, MAX_ADEFELD_STANDARD_LENGTH), true), // [Standard]
                    GetValue(Substring(field.Comment, MAX_ADEFELD_KOMMENTAR_LENGTH)), // [Kommentar]
                    GetValue(sqlLength, true), // [SQLLaenge]
                    GetValue(sqlScale, true), // [SQLScale]
                    GetValue(Substring(sqlFieldType, MAX_ADEFELD_SQLTYPE_LENGTH), true), // [SQLType]
                    GetValue(CurrentUser))); // [CrtUsr]
                Indent--;

                // Advances to the next field number only after a row was written.
                feldNr += MAX_ADETABELLE_SSCD_LENGTH;
            }
        }

        /// <summary>
        /// Writes the FKEY statements.
        /// </summary>
        private void WriteAdeFKeyStatements()
        {
            // Only relations with an existing SQL relation take part in numbering and output; with
            // none, not even the section comment is written.
            var relations = Entity.Relations.Where(r => r.SQLRelation != null && r.SQLRelation.Exists).ToList();
            if (relations.Count == 0)
            {
                return;
            }

            // Shared counter for numbers of relations that have no own number and for resolving
            // clashes.
            int relationNumber = 0;
            foreach (var relation in relations)
            {
                // Find the correct relation number.
                int? number = relation.GetRelationNumber();
                if (number != null)
                {
                    relation.RelationNumber = (int)number;
                }
                else
                {
                    // A relation without its own number takes the next counter value.
                    relation.RelationNumber = ++relationNumber;
                }

                // Check if number already assigned. If yes, increment SeqNr.
                while (relations.Any(r => r != relation && r.RelationNumber == relation.RelationNumber))
                {
                    // A clash is checked against all listed relations, including ones not yet
                    // numbered in this pass, and is resolved by moving this relation to the next
                    // counter value; e.g. A without a number gets 1, then B with own number 1
                    // clashes and becomes 2.
                    relation.RelationNumber = ++relationNumber;
                }
            }

            WriteLine();
            WriteLine("-- adeFKEY/adeFKEYCOL");
            foreach (var relation in relations)
            {
                // Relations whose referenced entity cannot be resolved or has no existing SQL
                // entity are skipped, though they already received a number above.
                Entity referedEntity = ResolveEntity(relation.RefEntity);
                if (referedEntity?.SQLEntity == null || !referedEntity.SQLEntity.Exists)
                {
                    continue;
                }

                // Main
                WriteLine("INSERT INTO [dbo].[adeFKEY]([Alias], [RefAlias], [SeqNr], [CascadingDelete], [CascadingUpdate], [Aktiv], [CrtDat], [CrtUsr])");
                Indent++;
                WriteLine(string.Format("VALUES({0}, {1}, {2}, {3}, {4}, 1 , CURRENT_TIMESTAMP, {5})",
                    GetValue(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [Alias]
                    GetValue(Substring(referedEntity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [RefAlias]
                    relation.RelationNumber, // [SeqNr]
                    GetValue((int)(relation.SQLRelation.DeleteRule == RelationRule.Cascade ? 1 : 0)), // [CascadingDelete]
                    GetValue((int)(relation.SQLRelation.UpdateRule == RelationRule.Cascade ? 1 : 0)), // [CascadingUpdate]
                    GetValue(CurrentUser))); // [CrtUsr]
                Indent--;

                // Cols
                int seqNr = 1;
                foreach (var relationField in relation.Fields)
                {
                    // Referenced columns are matched by model field name, ignoring case; a
                    // relation field without a match gets no adeFKEYCOL row.
                    Field referedField = referedEntity.Fields.FirstOrDefault(f => f.Name.Equals(relationField.RefField, StringComparison.InvariantCultureIgnoreCase));
                    if (referedField == null)
                    {
                        continue;
                    }

                    WriteLine("INSERT INTO [dbo].[adeFKEYCOL]([Alias], [RefAlias], [SeqNr], [Spalte], [RefSpalte], [SpaltenSeqNr], [CrtDat], [CrtUsr])");
                    Indent++;
                    WriteLine(string.Format("VALUES({0}, {1}, {2}, {3}, {4}, {5}, CURRENT_TIMESTAMP, {6})",
                        GetValue(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [Alias]
                        GetValue(Substring(referedEntity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [RefAlias]
                        relation.RelationNumber, // [SeqNr]
                        GetValue(Substring(relationField.Field.SQLField != null && !String.IsNullOrEmpty(relationField.Field.SQLField.Name) ? relationField.Field.SQLField.Name : relationField.Field.Name, MAX_ADEFKEYCOL_SPALTE_LENGTH)), // [Spalte]
                        GetValue(Substring(referedField.SQLField != null && !String.IsNullOrEmpty(referedField.SQLField.Name) ? referedField.SQLField.Name : referedField.Name, MAX_ADEFKEYCOL_SPALTE_LENGTH)), // [RefSpalte]
                        seqNr, // [SpaltenSeqNr]
                        GetValue(CurrentUser))); // [CrtUsr]
                    Indent--;

                    // The column sequence advances only for written rows, so SpaltenSeqNr stays 1,
                    // 2, 3 without gaps even when fields are skipped.
                    seqNr++;
                }

                WriteLine();
            }
        }

        /// <summary>
        /// Writes the ade INDEX statements.
        /// </summary>
        private void WriteAdeIndexStatements()
        {
            // Indexes are filtered and numbered exactly like relations in WriteAdeFKeyStatements,
            // with their own counter.
            var indexes = Entity.Indexes.Where(i => i.SQLIndex != null && i.SQLIndex.Exists).ToList();
            if (indexes.Count == 0)
            {
                return;
            }

            int indexNumber = 0;
            foreach (var index in indexes)
            {
                // Find the correct index number.
                int? number = index.GetIndexNumber();
                if (number != null)
                {
                    index.IndexNumber = (int)number;
                }
                else
                {
                    index.IndexNumber = ++indexNumber;
                }

                // Check if number already assigned. If yes, increment SeqNr.
                while (indexes.Any(i => i != index && i.IndexNumber == index.IndexNumber))
                {
                    index.IndexNumber = ++indexNumber;
                }
            }

            WriteLine();
            WriteLine("-- adeINDEX");
            foreach (var index in indexes)
            {
                WriteLine("INSERT INTO [dbo].[adeINDEX]([Alias], [SeqNr], [Eindeutig], [Gruppiert], [Fuellfaktor], [Indexfelder], [Includespalten], [Filter], [Kommentar], [CrtDat], [CrtUsr])");
                Indent++;
                // Key columns and include columns are each joined with ", " and the length limit
                // applies to the joined string, not to each name. Includespalten is null when the
                // index has no include columns, and a missing fill factor is written as 0.
                WriteLine(string.Format("VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, CURRENT_TIMESTAMP, {9})",
                    GetValue(Substring(Entity.SQLEntity.Alias, MAX_ADETABELLE_ALIAS_LENGTH)), // [Alias]
                    index.IndexNumber, // [SeqNr]
                    GetValue(index.IsUniqueConstraint), // [Eindeutig]
                    GetValue(index.SQLIndex.IsClustered), // [Gruppiert]
                    index.SQLIndex.FillFactor ?? 0, // [Fuellfaktor]
                    GetValue(Substring(string.Join(", ", index.Fields
                        .Where(f => !f.IsInclude)
                        .Select(f => f.Field.SQLField != null && f.Field.SQLField.Exists && !String.IsNullOrEmpty(f.Field.SQLField.Name) ? f.Field.SQLField.Name : f.Field.Name)), MAX_ADEINDEX_INDEXFELDER_LENGTH)), // [Indexfelder]
                    index.Fields.Any(f => f.IsInclude) ? GetValue(Substring(string.Join(", ", index.Fields
                        .Where(f => f.IsInclude)
                        .Select(f => f.Field.SQLField != null && f.Field.SQLField.Exists && !String.IsNullOrEmpty(f.Field.SQLField.Name) ? f.Field.SQLField.Name : f.Field.Name)), MAX_ADEINDEX_INCLUDESPALTEN_LENGTH)) : GetValue(null), // [Includespalten]
                    GetValue(Substring(index.SQLIndex.Filter, MAX_ADEINDEX_FILTER_LENGTH)), // [Filter]
                    GetValue(Substring(index.Comment, MAX_ADEINDEX_KOMMENTAR_LENGTH)), // [Kommentar]
                    GetValue(CurrentUser))); // [CrtUsr]
                Indent--;
            }
        }

        #endregion

        /// <summary>
        /// Gets the substring of the <paramref name="strSource"/> (if it exists).
        /// </summary>
        /// <param name="strSource">The string source.</param>
        /// <param name="nLength">The wished length.</param>
        /// <returns>Returns the substring (if it is longer than the wished length), otherwise the original string.</returns>
        private static string Substring(string strSource, int nLength)
        {
            // Null passes through as null, so callers can truncate optional values without
            // checking them first.
            if (strSource == null)
            {
                return null;
            }

            // Strings at or under the limit are returned unchanged; e.g. "ABCDEFGHIJKL" with limit
            // 10 becomes "ABCDEFGHIJ".
            if (strSource.Length > nLength)
            {
                strSource = strSource.Substring(0, nLength);
            }

            return strSource;
        }

        /// <summary>
        /// Escapes a value for use inside a SQL string literal.
        /// </summary>
        /// <param name="value">The value to escape.</param>
        /// <returns>Returns the value with doubled single quotes, or null.</returns>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes lets the value sit inside a '...' literal; e.g. it's becomes
            // it''s. Null stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        #endregion
    }
}
