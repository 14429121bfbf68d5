/*
 * Builds T-SQL that loads data into a session temp table and merges it into a target table keyed
 * on the primary key. WriteTempTableCreate emits the temp table, where each visible typed column
 * is paired with a _KeepChanges BIT flag and the primary-key columns get a clustered index.
 * WriteTSQLMerge then emits one MERGE from the source table. Its UPDATE branch honours those flags
 * and can be limited to rows last touched by the deploy user, and its INSERT branch fills create
 * columns and defaults with COALESCE. When filters are given, a NOT MATCHED BY Source branch
 * soft-deletes or deletes target rows. Those filters are parsed with ScriptDom, merged where
 * several differ in a single subquery value, and rewritten by WhereClauseVisitor so that target
 * columns read Target.[col].
 */
using GalmeZo.DataFile.Common;
using GalmeZo.DataFile.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalmeZo.DataFile.Database
{
    public class TSQLMergeWriter : SqlWriter
    {
        public TSQLMergeWriter(string crtUpdUser = null) : base(crtUpdUser)
        {
        }

        /// <summary>
        /// Same as the other constructor, but also forwards a date time to the base writer
        /// alongside the optional user name.
        /// </summary>
        public TSQLMergeWriter(DateTime dtCurrentDateTime, string crtUpdUser = null) : base(dtCurrentDateTime, crtUpdUser)
        {
        }

        /// <summary>
        /// Returns the temp table name in every case, even when nothing is written. Only columns
        /// with a Type that are not hidden are included, in Ordinal order. Each one yields a value
        /// column plus a flag column, so a column Code of nvarchar(20) becomes "[Code]
        /// nvarchar(20), [Code_KeepChanges] BIT".
        /// </summary>
        public string WriteTempTableCreate(Table table)
        {
            var strTableName = GetTempTableName(table.Name);
            var columns = table.Columns
                               .Where(c => c.Type != null && !c.IsHidden)
                               .OrderBy(c => c.Ordinal)
                               .ToList();
            // With no usable columns, neither the CREATE TABLE nor the index is emitted, but the
            // name is still returned.
            if (columns.Count == 0) return strTableName;

            var crtTable = new StringBuilder();
            crtTable.Append("CREATE TABLE " + strTableName + " (");
            for (int i = 0; i < columns.Count; i++)
            {
                if (i > 0) crtTable.Append(", ");
                var column = columns[i];
                crtTable.Append("[" + column.Name + "] " + GetSqlTypeSpec(column) + ", " + "[" + column.Name + "_KeepChanges] BIT");
            }
            crtTable.Append(')');
            WriteStartOfLine(crtTable.ToString());

            // Without a primary key the table is still created, only the index is skipped.
            if (table.PrimaryKeyConstraint is null) return strTableName;

            // SEE-2138: a clustered index over the PK columns is required for
            // an efficient MERGE.
            var pkClause = string.Join(", ", table.PrimaryKeyConstraint.Columns.Select(c => "[" + c.Name + "]"));
            SQLStatement.AppendLine();
            // The '#' is stripped for the index name, so "#Orders_TMP" gives
            // "[IX_Orders_TMP_PKey]". The statement goes straight into SQLStatement after a blank
            // line rather than through Write.
            SQLStatement.AppendLine("CREATE CLUSTERED INDEX " + "[IX_" + strTableName.Replace("#", "") + "_PKey] ON " + strTableName + " (" + pkClause + ")");

            return strTableName;
        }

        /// <summary>
        /// Filters must be non-null because Where is called on it directly. withUserCheck limits
        /// updates and deletes to rows whose last user, UpdUsr or else CrtUsr, is the deploy user.
        /// Every path that writes anything ends the statement with ";".
        /// </summary>
        public void WriteTSQLMerge(Table table, List<string> Filters, string strSourceTableName, bool withUserCheck, bool includeUpdateInsert = true, bool includeDelete = true)
        {
            // Null and empty entries are dropped, so a list holding only empty strings counts as
            // having no filters.
            var effectiveFilters = Filters.Where(f => !string.IsNullOrEmpty(f)).ToList();



            // Writes nothing when there is no UPDATE/INSERT part and no delete branch could be
            // emitted. The delete branch needs at least one filter, so the NOT MATCHED BY Source
            // clause is never written unscoped.
            if (!includeUpdateInsert && (!includeDelete || !effectiveFilters.Any()))
            {
                return;
            }

            WriteStartOfLine("MERGE INTO [" + table.Schema + "].[" + table.Name + "] AS Target " );

            // The source is addressed under the target table's schema with the given name.
            Write("USING [" + table.Schema + "].[" + strSourceTableName + "] AS Source ON ");
            // Throws when the table has no primary key, before any branch is written.
            WriteTSQLMergePKeyClause(table);

            if (includeUpdateInsert)
            {
                // HasUpdateableColumns uses the same column criteria as the SET list in
                // WriteTSQLMergeUpdate. The WHEN MATCHED clause is skipped exactly when that list
                // would be empty.
                if (HasUpdateableColumns(table))
                {
                    Write(" WHEN MATCHED THEN UPDATE SET ");
                    WriteTSQLMergeUpdate(table, withUserCheck);
                }

                Write(" WHEN NOT MATCHED BY Target THEN ");
                WriteTSQLMergeInsert(table);
            }

            if (includeDelete && effectiveFilters.Any())
            {
                Write(" WHEN NOT MATCHED BY Source ");
                if (withUserCheck)
                {
                    // Chooses the user guard from the columns present. With UpdUsr it compares
                    // IsNull(UpdUsr, CrtUsr), with only CrtUsr it compares CrtUsr, and with
                    // neither it adds no guard.
                    Write(table.Columns.Any(col => col.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase))
                        ? " AND IsNull(Target.[UpdUsr], Target.[CrtUsr]) = " + DeployUserSqlLiteral
                        : table.Columns.Any(col => col.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase))
                            ? " AND Target.[CrtUsr] = " + DeployUserSqlLiteral
                            : "");
                }
                Write("AND (");
                // The filters are written inside the parentheses, joined with OR.
                WriteFilters(table, effectiveFilters);
                Write(") THEN ");


                // A table with a DelDat column is soft-deleted by stamping UpdDat, UpdUsr and
                // DelDat. Any other table gets a physical DELETE.
                if (table.Columns.Any(row => row.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase)))
                {
                    Write("UPDATE SET ");

                    // Starts a new list, because a separator is written before every item below
                    // and each of the three columns is optional.
                    BeginNewList();
                    Column updDat = table.Columns.FirstOrDefault(row => row.Name.Equals("UpdDat", StringComparison.InvariantCultureIgnoreCase));
                    if (updDat != null)
                    {
                        WriteListSeparator(", ");
                        Write("[" + updDat.Name + "] = ");
                        WriteValue(CurrentDateTime, updDat);
                    }
                    Column updUsr = table.Columns.FirstOrDefault(row => row.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase));
                    if (updUsr != null)
                    {
                        WriteListSeparator(", ");
                        Write("[" + updUsr.Name + "] = ");
                        WriteValue(CrtUpdUser, updUsr);
                    }
                    Column delDat = table.Columns.FirstOrDefault(row => row.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase));
                    if (delDat != null)
                    {
                        WriteListSeparator(", ");
                        Write("[" + delDat.Name + "] = ");
                        WriteValue(CurrentDateTime, delDat);
                    }
                    Write(";");
                }
                else
                {
                    Write("DELETE;");
                }
            }
            else
            {
                // With no delete branch the MERGE is still closed here, since T-SQL requires a
                // MERGE to end with a semicolon.
                Write(";");
            }
        }

        /// <summary>
        /// Replaces groups of IN-subquery filters that differ in exactly one condition value with a
        /// single filter using an IN list. For example, "[Id] IN (SELECT [Id] FROM [S].[T] WHERE
        /// [Kind] = 'A' AND [Ver] = 1)" and the same filter with 'B' become "... WHERE [Kind] IN
        /// ('A', 'B') AND [Ver] = 1)". Merged filters come first in the result, followed by the
        /// untouched ones in their original order.
        /// </summary>
        private static List<string> ConsolidateFilters(List<string> filters)
        {
            if (filters.Count <= 1)
                return filters;

            // Parse each filter and identify which ones have the "IN (subquery)" pattern
            var parsed = filters.Select(f => (Filter: f, Info: TryParseSimpleInSubquery(f))).ToList();

            // Group parsed subqueries by a fingerprint (everything except the varying subquery item)
            var groups = parsed.Where(p => p.Info != null)
                               .GroupBy(p => p.Info.GetFingerprint())
                               .Where(g => g.Count() > 1)
                               .ToList();

            // No two parseable filters share a fingerprint, so the list is returned as given.
            if (groups.Count == 0)
                return filters;

            // Holds the original texts that were merged, so they can be left out of the result at
            // the end.
            var consolidatedFilters = new HashSet<string>(StringComparer.Ordinal);
            var newFilters = new List<string>();

            foreach (var group in groups)
            {
                var items = group.ToList();
                // The fingerprint lists every condition's column and string flag in order, so all
                // members have the same number of conditions in the same order.
                int itemCount = items[0].Info.Conditions.Count;

                // Find which positions vary across the group
                var varies = new bool[itemCount];
                foreach (var member in items.Skip(1))
                {
                    for (int i = 0; i < itemCount; i++)
                    {
                        // Values are compared as raw text. A number and a string cannot meet at
                        // the same position because the string flag is part of the fingerprint.
                        if (member.Info.Conditions[i].Value != items[0].Info.Conditions[i].Value)
                            varies[i] = true;
                    }
                }

                // Identical filters vary nowhere, and filters differing in two or more places
                // cannot be expressed with one IN list. Both cases are skipped and kept unchanged.
                var variableIndices = Enumerable.Range(0, itemCount).Where(i => varies[i]).ToList();
                if (variableIndices.Count != 1)
                    continue; // Bail: 0 or 2+ varying items

                int varyIdx = variableIndices[0];

                // Deduplicate values
                var uniqueValues = items.Select(item => item.Info.Conditions[varyIdx].Value).Distinct().ToList();

                // Rebuild the consolidated filter
                var first = items[0].Info;
                var whereBuilder = new StringBuilder();
                whereBuilder.Append($"[{first.OuterColumn}] IN (SELECT [{first.InnerColumn}] FROM ");
                if (!string.IsNullOrEmpty(first.InnerSchema))
                    whereBuilder.Append($"[{first.InnerSchema}].");
                whereBuilder.Append($"[{first.InnerTable}] WHERE ");

                for (int i = 0; i < itemCount; i++)
                {
                    if (i > 0) whereBuilder.Append(" AND ");
                    var cond = first.Conditions[i];

                    if (i == varyIdx)
                    {
                        // Values taken from string literals are stored without their quotes, so
                        // here they are re-quoted with embedded single quotes doubled. Integer
                        // values are written bare.
                        var inValues = string.Join(", ", uniqueValues.Select(v => cond.IsString ? $"'{v.Replace("'", "''")}'" : v));
                        whereBuilder.Append($"[{cond.Column}] IN ({inValues})");
                    }
                    else
                    {
                        whereBuilder.Append(cond.IsString
                            ? $"[{cond.Column}] = '{cond.Value.Replace("'", "''")}'"
                            : $"[{cond.Column}] = {cond.Value}");
                    }
                }
                whereBuilder.Append(")");

                newFilters.Add(whereBuilder.ToString());
                // Each member is marked as consumed, which means only the new merged filter
                // represents the group in the result.
                foreach (var item in items)
                    consolidatedFilters.Add(item.Filter);
            }

            // Every group bailed out, so the original list is returned unchanged.
            if (consolidatedFilters.Count == 0)
                return filters;

            var result = new List<string>(newFilters);
            foreach (var p in parsed)
            {
                if (!consolidatedFilters.Contains(p.Filter))
                    result.Add(p.Filter);
            }

            return result;
        }

        /// <summary>
        /// Parses a simple "Col IN (SELECT Col FROM [Schema.]Table WHERE C1=V1 AND C2=V2 ...)" filter.
        /// Returns null if the filter doesn't match this pattern.
        /// </summary>
        private static InSubqueryInfo TryParseSimpleInSubquery(string filter)
        {
            // Wrapping the filter in a dummy SELECT lets the parser read it as a WHERE clause, in
            // the same way WriteFilters does. With initialQuotedIdentifiers false, double-quoted
            // text parses as string literals.
            var sql = "SELECT * FROM DUMMY WHERE " + filter;
            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql150Parser(initialQuotedIdentifiers: false);
            var fragment = parser.Parse(new System.IO.StringReader(sql), out var parseErrors);

            // Any failed check below returns null, which only means the filter is left out of
            // consolidation and kept as it is.
            if (parseErrors.Any())
                return null;

            var script = fragment as Microsoft.SqlServer.TransactSql.ScriptDom.TSqlScript;
            if (script == null || script.Batches.Count != 1)
                return null;

            var batch = script.Batches[0];
            if (batch.Statements.Count != 1)
                return null;

            var selectStmt = batch.Statements[0] as Microsoft.SqlServer.TransactSql.ScriptDom.SelectStatement;
            if (selectStmt == null)
                return null;

            var queryExpr = selectStmt.QueryExpression as Microsoft.SqlServer.TransactSql.ScriptDom.QuerySpecification;
            if (queryExpr == null || queryExpr.WhereClause == null)
                return null;

            var searchCond = queryExpr.WhereClause.SearchCondition;

            // Unwrap parenthesis expressions
            while (searchCond is Microsoft.SqlServer.TransactSql.ScriptDom.BooleanParenthesisExpression parenExpr)
                searchCond = parenExpr.Expression;

            // Must be InPredicate
            if (!(searchCond is Microsoft.SqlServer.TransactSql.ScriptDom.InPredicate inPred))
                return null;
            // NOT IN filters and IN filters with a literal value list are not consolidated.
            if (inPred.NotDefined)
                return null;
            if (inPred.Subquery == null)
                return null;
            if (!(inPred.Expression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression outerCol))
                return null;
            // The outer column must be a single unqualified name, because the rebuilt filter
            // writes it back as [name] alone.
            if (outerCol.MultiPartIdentifier.Identifiers.Count != 1)
                return null;

            var outerColumn = outerCol.MultiPartIdentifier.Identifiers[0].Value;

            // Parse subquery
            var subQuery = inPred.Subquery.QueryExpression as Microsoft.SqlServer.TransactSql.ScriptDom.QuerySpecification;
            if (subQuery == null)
                return null;
            if (subQuery.SelectElements.Count != 1)
                return null;
            if (!(subQuery.SelectElements[0] is Microsoft.SqlServer.TransactSql.ScriptDom.SelectScalarExpression selectScalar))
                return null;
            if (!(selectScalar.Expression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression selElem))
                return null;
            if (selElem.MultiPartIdentifier.Identifiers.Count != 1)
                return null;

            var innerColumn = selElem.MultiPartIdentifier.Identifiers[0].Value;

            // Requires exactly one table in the FROM clause. A missing FROM clause also fails,
            // since null compared with 1 is not equal.
            if (subQuery.FromClause?.TableReferences?.Count != 1)
                return null;
            if (!(subQuery.FromClause.TableReferences[0] is Microsoft.SqlServer.TransactSql.ScriptDom.NamedTableReference tableRef))
                return null;
            // Reject aliased table references: ExtractAndChainedEqualities doesn't capture
            // alias-prefixed columns and the serializer doesn't re-emit the alias either,
            // so the consolidated SQL would reference undefined tables/columns.
            if (tableRef.Alias != null)
                return null;

            string innerTable, innerSchema = null;
            var ids = tableRef.SchemaObject.Identifiers;
            // A one-part name is the table and a two-part name is schema.table. Names with three
            // or more parts are rejected.
            if (ids.Count == 1)
            {
                innerTable = ids[0].Value;
            }
            else if (ids.Count == 2)
            {
                innerSchema = ids[0].Value;
                innerTable = ids[1].Value;
            }
            else
            {
                return null;
            }

            if (subQuery.WhereClause == null)
                return null;

            // Extract AND-chained equalities from the subquery WHERE
            var conditions = ExtractAndChainedEqualities(subQuery.WhereClause.SearchCondition);
            // Null means some part of the WHERE clause was not an AND chain of simple equalities.
            if (conditions == null || conditions.Count == 0)
                return null;

            return new InSubqueryInfo
            {
                OuterColumn = outerColumn,
                InnerColumn = innerColumn,
                InnerTable = innerTable,
                InnerSchema = innerSchema,
                Conditions = conditions
            };
        }

        /// <summary>
        /// Walks the AND tree left to right and flattens it into (column, value, isString) triples.
        /// It returns null as soon as any part is an OR, a non-equality, a column-to-column
        /// comparison, a qualified column or a value that is not a string or integer literal. For
        /// example, "[A] = 'x' AND (1 = [B])" gives (A, x, true) and (B, 1, false).
        /// </summary>
        private static List<(string Column, string Value, bool IsString)> ExtractAndChainedEqualities(Microsoft.SqlServer.TransactSql.ScriptDom.BooleanExpression expr)
        {
            if (expr is Microsoft.SqlServer.TransactSql.ScriptDom.BooleanParenthesisExpression paren)
                return ExtractAndChainedEqualities(paren.Expression);

            if (expr is Microsoft.SqlServer.TransactSql.ScriptDom.BooleanBinaryExpression binary
                && binary.BinaryExpressionType == Microsoft.SqlServer.TransactSql.ScriptDom.BooleanBinaryExpressionType.And)
            {
                var left = ExtractAndChainedEqualities(binary.FirstExpression);
                var right = ExtractAndChainedEqualities(binary.SecondExpression);
                // One unsupported branch rejects the whole chain, so a partial list is never
                // returned.
                if (left == null || right == null)
                    return null;
                left.AddRange(right);
                return left;
            }

            if (expr is Microsoft.SqlServer.TransactSql.ScriptDom.BooleanComparisonExpression cmp
                && cmp.ComparisonType == Microsoft.SqlServer.TransactSql.ScriptDom.BooleanComparisonType.Equals)
            {
                // Handle in either SQL orientation (column on left or right) and normalise to (column, value, isString)
                Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression col;
                Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression val;

                // Exactly one side must be a column. When both or neither side is a column, the
                // comparison is rejected.
                if (cmp.FirstExpression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression colLeft
                    && !(cmp.SecondExpression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression))
                {
                    col = colLeft;
                    val = cmp.SecondExpression;
                }
                else if (cmp.SecondExpression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression colRight
                         && !(cmp.FirstExpression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression))
                {
                    col = colRight;
                    val = cmp.FirstExpression;
                }
                else
                {
                    return null;
                }

                if (col.MultiPartIdentifier.Identifiers.Count != 1)
                    return null;

                var columnName = col.MultiPartIdentifier.Identifiers[0].Value;

                if (val is Microsoft.SqlServer.TransactSql.ScriptDom.StringLiteral strLit)
                    return new List<(string, string, bool)> { (columnName, strLit.Value, true) };

                if (val is Microsoft.SqlServer.TransactSql.ScriptDom.IntegerLiteral intLit)
                    return new List<(string, string, bool)> { (columnName, intLit.Value, false) };

                return null;
            }

            return null;
        }

        /// <summary>
        /// Holds the parts of one parsed IN-subquery filter, which ConsolidateFilters needs to
        /// group filters and rebuild the merged one.
        /// </summary>
        private class InSubqueryInfo
        {
            public string OuterColumn;
            public string InnerColumn;
            public string InnerTable;
            public string InnerSchema;
            public List<(string Column, string Value, bool IsString)> Conditions;

            /// <summary>
            /// Covers everything except the condition values. A null schema concatenates as empty
            /// text, so column Id on table T with conditions Kind (string) and Ver (integer) gives
            /// "Id||T|Id|Kind:True|Ver:False".
            /// </summary>
            public string GetFingerprint()
            {
                return OuterColumn + "|" + InnerSchema + "|" + InnerTable + "|" + InnerColumn + "|" +
                       string.Join("|", Conditions.Select(c => $"{c.Column}:{c.IsString}"));
            }
        }

        /// <summary>
        /// Turns a column's SQL type into a column definition for the temp table, keeping the
        /// original casing of the type name. For example, nvarchar with MaxLength 50 gives
        /// "nvarchar(50)", MaxLength -1 gives "nvarchar(MAX)", and decimal with precision 18 and
        /// scale 2 gives "decimal(18,2)". A missing type name falls back to sql_variant.
        /// </summary>
        private static string GetSqlTypeSpec(Column col)
        {
            var sqlTypeName = col.SqlTypeName;
            if (string.IsNullOrEmpty(sqlTypeName)) return "sql_variant";
            
            var lower = sqlTypeName.ToLowerInvariant();
            switch (lower)
            {
                case "varchar":
                case "nvarchar":
                case "char":
                case "nchar":
                case "varbinary":
                case "binary":
                    return sqlTypeName + "(" + (col.MaxLength != -1 ? col.MaxLength.ToString() : "MAX") + ")";
                case "decimal":
                case "numeric":
                    return $"{sqlTypeName}({col.Precision},{col.Scale})";
                default:
                    return sqlTypeName;
            }
        }

        /// <summary>
        /// Writes the filter expression used by the delete branch. The steps are: merge filters
        /// where possible, parenthesise each one, join them with OR, parse the result, rewrite the
        /// tree with WhereClauseVisitor, regenerate the SQL, and write the text after WHERE. Parse
        /// errors throw with all parser messages joined.
        /// </summary>
        private void WriteFilters(Table table, IEnumerable<string> filters)
        {
            if (table.PrimaryKeyConstraint is null)
                throw new Exception("Table '" + table.Name + "' doesn't have a primary key constraint.");

            // Try to consolidate N subquery filters that differ only in a single IN-list value
            var consolidatedFilters = ConsolidateFilters(filters.ToList());

            // The parentheses keep each filter's own AND/OR precedence once the filters are joined
            // with OR.
            var wrappedFilters = consolidatedFilters.Select(f => $"({f})");
            var combinedFilter = string.Join(" OR ", wrappedFilters);

            var wrapper = new System.Text.StringBuilder();
            wrapper.Append("SELECT * FROM DUMMY WHERE ");
            wrapper.Append(combinedFilter);
            string sql = wrapper.ToString();

            var parser = new Microsoft.SqlServer.TransactSql.ScriptDom.TSql150Parser(initialQuotedIdentifiers: false);
            var fragment = parser.Parse(new System.IO.StringReader(sql), out var parseErrors);

            if (parseErrors.Any())
                throw new Exception("Error parsing filters: " + string.Join(", ", parseErrors.Select(e => e.Message)));

            // The visitor changes the parsed tree in place, so the script generated next already
            // contains the Target prefixes and casts.
            var visitor = new WhereClauseVisitor("Target", table.Name, table.Schema, table);
            fragment.Accept(visitor);

            var generator = new Microsoft.SqlServer.TransactSql.ScriptDom.Sql150ScriptGenerator();
            generator.GenerateScript(fragment, out string updatedSql);

            // The dummy SELECT is the first thing in the generated text, so the first WHERE found
            // is the dummy's own. Everything after it is the rewritten filter.
            var whereIndex = updatedSql.IndexOf("WHERE", StringComparison.OrdinalIgnoreCase);
            if (whereIndex >= 0)
            {
                // Removes the keyword, surrounding whitespace and any trailing semicolon the
                // generator adds. If WHERE is not found, nothing is written.
                var newFilter = updatedSql.Substring(whereIndex + "WHERE".Length).Trim().TrimEnd(';').Trim();
                Write(newFilter);
            }
        }
        
        /// <summary>
        /// Writes a test that is true when any column would change: Source is not marked to keep
        /// changes, Source is not null, and Target is null or different. Columns A and B give
        /// "(...A...) OR (...B...)". An empty list writes nothing, so callers check Count first.
        /// </summary>
        private void WriteDataChangedCondition(List<Column> changeTrackableColumns)
        {
            for (int i = 0; i < changeTrackableColumns.Count; i++)
            {
                if (i > 0) Write(" OR ");
                Column col = changeTrackableColumns[i];
                Write("(Source.[" + col.Name + "_KeepChanges] = 0 AND Source.[" + col.Name + "] IS NOT NULL AND (Target.[" + col.Name + "] IS NULL OR Target.[" + col.Name + "] != Source.[" + col.Name + "]))");
            }
        }

        /// <summary>
        /// Returns false without a primary key. Otherwise it checks the same column criteria
        /// WriteTSQLMergeUpdate uses for its SET list.
        /// </summary>
        private static bool HasUpdateableColumns(Table table)
        {
            if (table.PrimaryKeyConstraint is null) return false;

            // Check if there's at least one "regular" column that can be updated.
            return table.Columns.Any(col =>
                col.Type != null &&
                !col.IsHidden &&
                !IsCreateInfoColumn(col) &&
                !col.IsIdentity &&
                !table.PrimaryKeyConstraint.Columns.Contains(col));
        }

        /// <summary>
        /// Create columns are never overwritten by the UPDATE branch. The INSERT branch fills them
        /// through COALESCE.
        /// </summary>
        private static bool IsCreateInfoColumn(Column col) =>
            col.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase) ||
            col.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Writes the SET list in one of three forms. Tables without UpdUsr take each column from
        /// Source unless its flag is set or Source is null. Update-info columns of tables with
        /// UpdUsr get a new stamp. Other columns of those tables follow the same Source rule,
        /// optionally limited to rows last touched by the deploy user.
        /// </summary>
        private void WriteTSQLMergeUpdate(Table table, bool withUserCheck)
        {
            if (table.PrimaryKeyConstraint is null) throw new Exception("Table '" + table.Name + "' doesn't have a primary key constraint.");

            BeginNewList();

            // Columns are picked by their type, not by a list of upper-case extension names.
            Column[] columns = table.Columns.Where(col => col.Type != null && !col.IsHidden).ToArray();
            // User UpdUsr column only exists for managed files. All other files shall use Deploy User in the managed files manner.
            // If the UpdUsr exists, it shall not be updated, but monitored if the user is deploy or not
            bool isManagedFile = columns.Any(col => col.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase));

            var pkColumns = new HashSet<Column>(table.PrimaryKeyConstraint.Columns);
            // Update-info columns are excluded, so a new stamp does not count as a data change in
            // WriteDataChangedCondition.
            var changeTrackableColumns = table.Columns
                .Where(c => c.Type != null
                    && !c.IsHidden
                    && !IsCreateInfoColumn(c)
                    && !c.IsUpdateInfoColumn
                    && !c.IsIdentity
                    && !pkColumns.Contains(c))
                .ToList();

            foreach (Column col in columns.Where(col => !IsCreateInfoColumn(col) && !col.IsIdentity && !table.PrimaryKeyConstraint.Columns.Contains(col)))
            {
                WriteListSeparator(", ");
                WriteName(col.Name);
                Write(" = ");

                if (!isManagedFile)
                {
                    Write("CASE WHEN (Source.[" + col.Name + "_KeepChanges] = 0 AND Source.[" + col.Name + "] IS NOT NULL) THEN Source.[" + col.Name + "] ELSE  Target.[" + col.Name + "] END ");
                }
                else if (col.IsUpdateInfoColumn)
                {
                    // UpdUsr gets CrtUpdUser, and any other update-info column gets
                    // CurrentDateTime.
                    object updateValue = col.Name.Equals("UpdUsr", StringComparison.OrdinalIgnoreCase) ? CrtUpdUser : CurrentDateTime;

                    // For rows last touched by the deploy user, the stamp is written only when
                    // data changed. For other rows, the old stamp is kept when the change test is
                    // true and the new value is written otherwise. Without trackable columns the
                    // change test would be empty, so the stamp is written unconditionally.
                    if (withUserCheck && changeTrackableColumns.Count > 0)
                    {
                        Write("CASE WHEN ISNULL(Target.[UpdUsr], Target.[CrtUsr]) = " + DeployUserSqlLiteral + " THEN CASE WHEN (");
                        WriteDataChangedCondition(changeTrackableColumns);
                        Write(") THEN ");
                        WriteValue(updateValue, col);
                        Write(" ELSE Target.[" + col.Name + "] END ELSE CASE WHEN (");
                        WriteDataChangedCondition(changeTrackableColumns);
                        Write(") THEN Target.[" + col.Name + "] ELSE ");
                        WriteValue(updateValue, col);
                        Write(" END END");
                    }
                    else
                    {
                        WriteValue(updateValue, col);
                    }
                }
                else
                {
                    Write("CASE WHEN (Source.[" + col.Name + "_KeepChanges] = 0 AND Source.[" + col.Name + "] IS NOT NULL");
                    if (withUserCheck) Write(" AND ISNULL(Target.[UpdUsr], Target.[CrtUsr]) = " + DeployUserSqlLiteral);
                    Write(") THEN Source.[" + col.Name + "] ELSE Target.[" + col.Name + "] END");
                }
            }
        }

        /// <summary>
        /// A key of (Id, Ver) gives "Target.[Id] = Source.[Id] AND Target.[Ver] = Source.[Ver]".
        /// </summary>
        private void WriteTSQLMergePKeyClause(Table table)
        {
            if (table.PrimaryKeyConstraint is null) throw new Exception("Table '" + table.Name + "' doesn't have a primary key constraint.");

            BeginNewList();
            Write(string.Join(" AND ", table.PrimaryKeyConstraint.Columns.Select(col => "Target.[" + col.Name + "] = Source.[" + col.Name + "]")));
        }

        /// <summary>
        /// The column list and the value list are produced by the same filter in the same order, so
        /// they line up position by position.
        /// </summary>
        private void WriteTSQLMergeInsert(Table table)
        {
            WriteStartOfLine("INSERT (");
            WriteTSQLMergeInsertColumns(table, false);
            Write(") VALUES (");
            WriteTSQLMergeInsertColumns(table, true);
            Write(")");
        }

        private void WriteTSQLMergeInsertColumns(Table table, bool bValueSet)
        {
            BeginNewList();
            // Update-info and identity columns are left out of INSERT. Primary-key and create
            // columns are included.
            foreach (Column col in table.Columns.Where(col => !col.IsUpdateInfoColumn && !col.IsIdentity && col.Type != null && !col.IsHidden))
            {
                WriteListSeparator(", ");
                if (bValueSet)
                {
                    // CrtDat, CrtUsr and DelDat take the Source value when present and otherwise
                    // CurrentDateTime, CrtUpdUser and DataFileConsts.DELDAT respectively.
                    if (col.Name.Equals("CrtDat", StringComparison.OrdinalIgnoreCase))
                    {
                        Write("COALESCE(Source.[" + col.Name + "], ");
                        WriteValue(CurrentDateTime, col);
                        Write(")");
                    }
                    else if (col.Name.Equals("CrtUsr", StringComparison.OrdinalIgnoreCase))
                    {
                        Write("COALESCE(Source.[" + col.Name + "], ");
                        WriteValue(CrtUpdUser, col);
                        Write(")");
                    }
                    else if (col.Name.Equals("DelDat", StringComparison.OrdinalIgnoreCase))
                    {
                        Write("COALESCE(Source.[" + col.Name + "], ");
                        WriteValue(DataFileConsts.DELDAT, col);
                        Write(")");
                    }
                    else
                    {
                        string defVal = GetDefaultSQLValueForColumn(col);
                        // Only non-nullable columns whose type has a typed default get a COALESCE.
                        // Nullable columns and unmapped types pass the Source value through, NULL
                        // included.
                        if (defVal != "NULL" && !col.IsNullable)
                        {
                            Write("COALESCE(Source.[" + col.Name + "], " + defVal + ")");
                        }
                        else
                        {
                            Write("Source.[" + col.Name + "]");
                        }
                    }
                }
                else
                    WriteName(col.Name);
            }
        }

        /// <summary>
        /// Returns a SQL literal used as a fallback in INSERT for non-nullable columns. The UID
        /// check comes before the "Id" suffix check because "UID" also ends with "ID". A string
        /// column named OrderId therefore gets the empty GUID text, while UID gets ''. Numbers and
        /// bool get 0, DateTime gets '19000101' and byte[] gets an empty binary 0x. Anything else
        /// returns "NULL", which callers treat as "no default".
        /// </summary>
        private string GetDefaultSQLValueForColumn(Column column)
        {
            if (column.Type == typeof(string))
            {
                if (column.Name.Equals("UID", StringComparison.OrdinalIgnoreCase)) return "''";
                if (column.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) ||
                    column.Name.Equals("Referenz", StringComparison.OrdinalIgnoreCase) ||
                    column.Name.EndsWith("Guid", StringComparison.OrdinalIgnoreCase))
                    return "'00000000-0000-0000-0000-000000000000'";
                return "''";
            }
            else if (column.Type == typeof(int) || column.Type == typeof(long) || column.Type == typeof(short) || column.Type == typeof(byte)) return "0";
            else if (column.Type == typeof(decimal) || column.Type == typeof(double) || column.Type == typeof(float)) return "0";
            else if (column.Type == typeof(bool)) return "0";
            else if (column.Type == typeof(DateTime)) return "'19000101'";
            else if (column.Type == typeof(Guid)) return "'" + Guid.Empty.ToString() + "'";
            else if (column.Type == typeof(byte[])) return "0x";
            return "NULL";
        }

        /// <summary>
        /// "Orders" gives "#Orders_TMP". The leading '#' makes it a session-local temporary table
        /// in SQL Server.
        /// </summary>
        private static string GetTempTableName(string strTableName) => "#" + strTableName + "_TMP";

        // SEE-2138: the MERGE UPDATE's CASE WHEN guard evaluates to NULL (treated as false)
        // for rows whose UpdUsr is NULL, which kept stale UpdUsr values on overwritten rows.
        // IsNull() falls back to CrtUsr for rows with an empty UpdUsr.
        private static readonly string DeployUserSqlLiteral = "'" + "EXAMPLE\\deploy".Replace("'", "''") + "'";

        /// <summary>
        /// Rewrites a parsed filter in place. Target columns become Target.[col], Referenz compared
        /// with an Id or Guid column gets a CAST to VARCHAR(36), and the column selected by an IN
        /// subquery gets a TRY_CAST to the type of the outer column.
        /// </summary>
        private class WhereClauseVisitor : Microsoft.SqlServer.TransactSql.ScriptDom.TSqlFragmentVisitor
        {
            private readonly string _targetPrefix;
            private readonly string _tableName;
            private readonly string _schemaName;
            private readonly Table _table;
            /// <summary>
            /// Counts how deeply the visitor is nested inside subqueries. IN and EXISTS subqueries
            /// are also ScalarSubquery nodes, so unqualified columns inside them are not prefixed.
            /// </summary>
            private int _subqueryDepth;

            public WhereClauseVisitor(string targetPrefix, string tableName, string schemaName, Table table = null)
            {
                _targetPrefix = targetPrefix;
                _tableName = tableName;
                _schemaName = schemaName;
                _table = table;
            }

            public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.ScalarSubquery node)
            {
                // The depth is raised around the base visit, so column references inside see a
                // value above zero and it drops back after the subquery.
                _subqueryDepth++;
                base.ExplicitVisit(node);
                _subqueryDepth--;
            }

            public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.FunctionCall node)
            {
                // The first argument of these functions is a date-part keyword such as day, which
                // parses as a column reference. Skipping index 0 keeps it from becoming
                // Target.day.
                if (node.FunctionName.Value.Equals("DATEPART", StringComparison.OrdinalIgnoreCase) || 
                    node.FunctionName.Value.Equals("DATEDIFF", StringComparison.OrdinalIgnoreCase) ||
                    node.FunctionName.Value.Equals("DATEADD", StringComparison.OrdinalIgnoreCase) ||
                    node.FunctionName.Value.Equals("DATENAME", StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 1; i < node.Parameters.Count; i++)
                    {
                        node.Parameters[i].Accept(this);
                    }
                }
                else
                {
                    base.ExplicitVisit(node);
                }
            }

            public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.BooleanComparisonExpression node)
            {
                // Children are visited first, so prefixes are already applied when the cast is
                // added. "Referenz = OrderId" becomes "Target.Referenz = CAST(Target.OrderId AS
                // VARCHAR(36))", 36 being the length of a GUID's text form.
                base.ExplicitVisit(node);

                if (node.ComparisonType == Microsoft.SqlServer.TransactSql.ScriptDom.BooleanComparisonType.Equals)
                {
                    if (IsReferenzColumn(node.FirstExpression) && IsGuidColumn(node.SecondExpression))
                    {
                        node.SecondExpression = CreateCastToVarChar36(node.SecondExpression);
                    }
                    else if (IsReferenzColumn(node.SecondExpression) && IsGuidColumn(node.FirstExpression))
                    {
                        node.FirstExpression = CreateCastToVarChar36(node.FirstExpression);
                    }
                }
            }

            public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.InPredicate node)
            {
                // Children are visited first, so the outer column may already read Target.Col. The
                // column name is still its last identifier.
                base.ExplicitVisit(node);

                if (_table == null) return;
                var subquery = node.Subquery?.QueryExpression as Microsoft.SqlServer.TransactSql.ScriptDom.QuerySpecification;
                if (subquery == null) return;
                if (!(node.Expression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression outerColumnRef)) return;

                // Column name is always the LAST identifier in a ColumnReferenceExpression.
                // For unqualified names (Code, Version) this is the only identifier.
                // For source-qualified names (NTWR00_Order.Version) the schema/table prefix
                // comes first and the column name — what _table.GetColumn expects — is last.
                string outerColumnName = outerColumnRef.MultiPartIdentifier?.Identifiers?.LastOrDefault()?.Value;
                // The lookup is null-safe, and a column not found in the table model or without a
                // SqlTypeName leaves the subquery untouched.
                var outerColumn = outerColumnName != null ? _table.GetColumn(outerColumnName) : null;
                if (outerColumn?.SqlTypeName == null) return;
                if (subquery.SelectElements.Count != 1) return;
                if (!(subquery.SelectElements[0] is Microsoft.SqlServer.TransactSql.ScriptDom.SelectScalarExpression selectElement)) return;
                // A select that is already a TRY_CAST is skipped, so visiting the same tree twice
                // does not wrap it twice.
                if (selectElement.Expression == null || selectElement.Expression is Microsoft.SqlServer.TransactSql.ScriptDom.TryCastCall) return;

                var sqlType = MapSqlTypeName(outerColumn.SqlTypeName);
                if (sqlType == null) return;

                var tryCast = new Microsoft.SqlServer.TransactSql.ScriptDom.TryCastCall
                {
                    Parameter = selectElement.Expression,
                    DataType = new Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference
                    {
                        SqlDataTypeOption = sqlType.Value
                    }
                };

                // A length is added only for character types with MaxLength above zero, so a -1
                // (MAX) column gets no length parameter. For example, nvarchar(20) gives
                // TRY_CAST([Code] AS NVARCHAR(20)).
                if (NeedsLength(sqlType.Value) && outerColumn.MaxLength > 0)
                {
                    ((Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference)tryCast.DataType).Parameters.Add(new Microsoft.SqlServer.TransactSql.ScriptDom.IntegerLiteral { Value = outerColumn.MaxLength.ToString() });
                }
                if (NeedsPrecisionScale(sqlType.Value) && outerColumn.Precision > 0)
                {
                    ((Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference)tryCast.DataType).Parameters.Add(new Microsoft.SqlServer.TransactSql.ScriptDom.IntegerLiteral { Value = outerColumn.Precision.ToString() });
                    ((Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference)tryCast.DataType).Parameters.Add(new Microsoft.SqlServer.TransactSql.ScriptDom.IntegerLiteral { Value = outerColumn.Scale.ToString() });
                }

                selectElement.Expression = tryCast;
            }

            /// <summary>
            /// Rewrites column references that point at the target table. A bare name is prefixed
            /// only at depth 0. Table.col and schema.table.col are rewritten at any depth when they
            /// match the target's names, compared case-insensitively. References to other tables,
            /// and longer names, keep their form.
            /// </summary>
            public override void ExplicitVisit(Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression node)
            {
                if (node.MultiPartIdentifier?.Identifiers == null || node.MultiPartIdentifier.Identifiers.Count == 0)
                {
                    base.ExplicitVisit(node);
                    return;
                }

                var idPrefix = new Microsoft.SqlServer.TransactSql.ScriptDom.Identifier { Value = _targetPrefix };

                if (node.MultiPartIdentifier.Identifiers.Count == 1)
                {
                    // For Columns without prefix in ALL subquery scopes - we force the outer prefix for correlated columns (e.g. Version=XXX or Order_Code = Code).
                    if (_subqueryDepth == 0)
                    {
                        var originalCol = node.MultiPartIdentifier.Identifiers[0];
                        node.MultiPartIdentifier.Identifiers.Clear();
                        node.MultiPartIdentifier.Identifiers.Add(idPrefix);
                        node.MultiPartIdentifier.Identifiers.Add(originalCol);
                    }
                }
                else if (node.MultiPartIdentifier.Identifiers.Count == 2)
                {
                    if (string.Equals(node.MultiPartIdentifier.Identifiers[0].Value, _tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        var originalCol = node.MultiPartIdentifier.Identifiers[1];
                        node.MultiPartIdentifier.Identifiers.Clear();
                        node.MultiPartIdentifier.Identifiers.Add(idPrefix);
                        node.MultiPartIdentifier.Identifiers.Add(originalCol);
                    }
                }
                else if (node.MultiPartIdentifier.Identifiers.Count == 3)
                {
                    if (string.Equals(node.MultiPartIdentifier.Identifiers[0].Value, _schemaName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(node.MultiPartIdentifier.Identifiers[1].Value, _tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        var originalCol = node.MultiPartIdentifier.Identifiers[2];
                        node.MultiPartIdentifier.Identifiers.Clear();
                        node.MultiPartIdentifier.Identifiers.Add(idPrefix);
                        node.MultiPartIdentifier.Identifiers.Add(originalCol);
                    }
                }

                base.ExplicitVisit(node);
            }

            /// <summary>
            /// Matches on the last identifier only, so Referenz with any table prefix counts.
            /// </summary>
            private bool IsReferenzColumn(Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression expression)
            {
                return expression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression col &&
                       col.MultiPartIdentifier.Identifiers.Last().Value.Equals("Referenz", StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Decided purely by name: a column reference ending in Id or Guid matches, regardless
            /// of its actual type.
            /// </summary>
            private bool IsGuidColumn(Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression expression)
            {
                if (expression is Microsoft.SqlServer.TransactSql.ScriptDom.ColumnReferenceExpression col)
                {
                    var colName = col.MultiPartIdentifier.Identifiers.Last().Value;
                    return colName.EndsWith("Id", StringComparison.OrdinalIgnoreCase) ||
                           colName.EndsWith("Guid", StringComparison.OrdinalIgnoreCase);
                }
                return false;
            }

            /// <summary>
            /// Returns null for types not listed, such as varbinary, and then no TRY_CAST is added
            /// for that IN subquery.
            /// </summary>
            private static Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption? MapSqlTypeName(string sqlTypeName)
            {
                switch (sqlTypeName.ToLowerInvariant())
                {
                    case "int": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Int;
                    case "bigint": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.BigInt;
                    case "smallint": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.SmallInt;
                    case "tinyint": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.TinyInt;
                    case "bit": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Bit;
                    case "decimal": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Decimal;
                    case "numeric": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Numeric;
                    case "float": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Float;
                    case "real": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Real;
                    case "varchar": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.VarChar;
                    case "nvarchar": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.NVarChar;
                    case "char": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Char;
                    case "nchar": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.NChar;
                    case "date": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Date;
                    case "datetime": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.DateTime;
                    case "datetime2": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.DateTime2;
                    case "uniqueidentifier": return Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.UniqueIdentifier;
                    default: return null;
                }
            }

            private static bool NeedsLength(Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption type)
            {
                switch (type)
                {
                    case Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.VarChar:
                    case Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.NVarChar:
                    case Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Char:
                    case Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.NChar:
                        return true;
                    default:
                        return false;
                }
            }

            private static bool NeedsPrecisionScale(Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption type)
            {
                return type == Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Decimal ||
                       type == Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.Numeric;
            }

            /// <summary>
            /// Wraps the expression in CAST(... AS VARCHAR(36)). It is used only for Referenz
            /// comparisons.
            /// </summary>
            private Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression CreateCastToVarChar36(Microsoft.SqlServer.TransactSql.ScriptDom.ScalarExpression expression)
            {
                var castCall = new Microsoft.SqlServer.TransactSql.ScriptDom.CastCall
                {
                    Parameter = expression,
                    DataType = new Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference
                    {
                        SqlDataTypeOption = Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeOption.VarChar
                    }
                };
                ((Microsoft.SqlServer.TransactSql.ScriptDom.SqlDataTypeReference)castCall.DataType).Parameters.Add(new Microsoft.SqlServer.TransactSql.ScriptDom.IntegerLiteral { Value = "36" });
                return castCall;
            }
        }
    }
}
