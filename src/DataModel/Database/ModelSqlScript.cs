/*
 * Builds T-SQL scripts for one entity's table: create scripts, migration scripts, and scripts that
 * bring keys, defaults, foreign keys, indexes and fulltext indexes in line with the model. Each
 * public Generate method appends text to the shared Content buffer through the Write helpers and
 * returns Content as a string. The migration path checks the live columns against the model,
 * rebuilds the table through a _MIG copy inside a transaction, and then re-adds its constraints.
 * The private Write methods take a flag: false writes plain CREATE/ALTER statements, and true
 * wraps them in existence checks and drops anything the model does not name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;

namespace GalmeZo.DataModel.Database
{
    /// <summary>
    /// Most writers read only Entity, its SQLEntity names and the Exists-flagged fields, relations
    /// and indexes. Nothing in this class clears Content, so each Generate call returns whatever
    /// the buffer holds when it finishes.
    /// </summary>
    public class ModelSqlScript : ScriptBase
    {
        /// <summary>
        /// Decimal and numeric are compared by precision and scale, not by max_length; these names
        /// pick that case in WriteCheckFieldDifference.
        /// </summary>
        private const string SQL_TYPE_DECIMAL = "decimal";
        private const string SQL_TYPE_NUMERIC = "numeric";
        /// <summary>
        /// Appended to the table's physical name to name its user-defined table type, so table
        /// Order gets type OrderTableType.
        /// </summary>
        private const string SQL_TABLE_TYPE_SUFFIX = "TableType";

        /// <summary>
        /// When non-empty, this text is written verbatim between the MIGRATION markers in place of
        /// the generated INSERT … SELECT into the _MIG table.
        /// </summary>
        public string MigrationScriptBlock { get; set; }

        public override DateTime? CurrentDateTime
        {
            get => base.CurrentDateTime;
            set
            {
                // The setter hands the value to LegacySqlScript before the base, so both writers
                // get the same date once it is set through this class.
                LegacySqlScript.CurrentDateTime = value;
                base.CurrentDateTime = value;
            }
        }

        public override IModelRepository Repository
        {
            get => base.Repository;
            set
            {
                // Forwarded the same way as CurrentDateTime, so LegacySqlScript gets the
                // repository given here and the two writers can resolve entities from the same
                // source.
                LegacySqlScript.Repository = value;
                base.Repository = value;
            }
        }

        public override int Indent
        {
            get => base.Indent;
            set
            {
                // LegacySqlScript gets the same indentation, so when both writers emit text into
                // one script their nesting depth matches.
                LegacySqlScript.Indent = value;
                base.Indent = value;
            }
        }

        /// <summary>
        /// Created once in the constructor and read-only afterwards; the three overridden setters
        /// keep its shared settings in step with this instance.
        /// </summary>
        private LegacySqlScript LegacySqlScript { get; }

        public ModelSqlScript(Entity entity) : base(entity)
        {
            // The legacy writer receives the same Content object this class writes into.
            LegacySqlScript = new LegacySqlScript(entity, Content);
        }

        public string GenerateLegacyInfrastructureScript()
        {
            WriteScriptHeader("Script for legacy infrastructure for the entity " + Entity.Name);
            WriteLine();

            // The header is written before the legacy writer is called, so the header comes first
            // in the returned text.
            LegacySqlScript.WriteLegacyInfrastructureScript();

            return Content.ToString();
        }

        public string GenerateMigrationScript()
        {
            WriteScriptHeader("Migration " + Entity.Name);
            WriteLine();

            // The legacy infrastructure block goes ahead of the migration so it comes before the
            // checks and the table rebuild.
            LegacySqlScript.WriteLegacyInfrastructureScript();
            WriteLine();

            WriteMigrationScript();

            return Content.ToString();
        }

        public string GenerateModelScript()
        {
            return GenerateModelScript(false);
        }

        /// <summary>
        /// Table creation is guarded by OBJECT_ID, so running the script on an existing table never
        /// re-creates it. With bOnlyCreate false, an existing table gets its primary key and
        /// default constraints reconciled as well. With bOnlyCreate true, or when the entity has no
        /// PK fields and no defaults, only a 'skipped' message is printed.
        /// </summary>
        public string GenerateModelScript(bool bOnlyCreate)
        {
            // An empty physical name would produce '[schema].[]' in every statement, so generation
            // stops here with an exception instead.
            if (string.IsNullOrWhiteSpace(Entity.SQLEntity.PhysName))
                throw new Exception("Entity '" + Entity.Name + "' has no physical name.");

            WriteLine("IF(OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') IS NULL)");
            WriteLine("BEGIN");
            Indent++;

            WriteLine("Print 'Creating table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");
            WriteCreateTable(Entity.SQLEntity.Schema, Entity.SQLEntity.PhysName);

            // The table was just created, so the unguarded forms are enough; no old constraints
            // can be on it yet.
            WritePrimaryConstraint(false);
            WriteDefaultConstraints(false);

            Indent--;
            WriteLine("END");

            // Example: bOnlyCreate false, PK fields [Id], no defaults → the ELSE branch calls
            // WritePrimaryConstraint(true) and WriteDefaultConstraints(true), which drop unknown
            // keys and defaults and add the expected ones if missing.
            if (bOnlyCreate == false && (Entity.PhysPKeyFields.Count > 0 || Entity.PhysDefaultConstraints.Count > 0))
            {
                WriteLine("ELSE");
                WriteLine("BEGIN");
                Indent++;

                WritePrimaryConstraint(true);
                WriteDefaultConstraints(true);

                Indent--;
                WriteLine("END");
            }
            else
            {
                WriteLine("ELSE");
                WriteLine("BEGIN");
                Indent++;

                WriteLine("Print 'Creating table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "'' skipped because it already exists.'");

                Indent--;
                WriteLine("END");
            }

            return Content.ToString();
        }

        /// <summary>
        /// bOnlyCreate is inverted into the exists-condition flag. With true, plain ALTER TABLE …
        /// ADD CONSTRAINT lines are written. With false, each relation is guarded and unknown
        /// foreign keys on the table are dropped first.
        /// </summary>
        public string GenerateRelationScript(bool bOnlyCreate)
        {
            WriteForeignKeyConstraints(!bOnlyCreate);
            return Content.ToString();
        }

        public string GenerateIndexScript(bool bOnlyCreate)
        {
            WriteIndexes(!bOnlyCreate);
            // The fulltext block always carries its own installation, catalog and existing-index
            // checks, so it takes no flag.
            WriteFullTextIndex();
            WriteXMLIndex(!bOnlyCreate);
            return Content.ToString();
        }

        /// <summary>
        /// The outer IF runs the rebuild when the table is missing, when its columns differ from
        /// the model, or when its fulltext index differs. The rebuild is wrapped in TRY and an
        /// explicit transaction, and the CATCH rolls back and raises the error text. The ELSE
        /// branch leaves the data alone but reconciles keys, defaults, foreign keys and indexes on
        /// a real table. The table type is checked last, after both branches.
        /// </summary>
        private void WriteMigrationScript()
        {
            WriteLine("-- Check to migrate");
            WriteLine("IF OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') IS NULL OR NOT (");
            Indent++;
            // The object id is passed as a SQL expression so the same column check can run against
            // the table type's object id in WriteTableType.
            WriteCheckFieldDifference("OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]')");
            // Appends one more AND condition to the NOT ( … ) list, so a fulltext change alone
            // also counts as a reason to migrate.
            WriteCheckFullTextDifferences();
            Indent--;
            WriteLine(")");

            // Start migration
            WriteLine("BEGIN");
            Indent++;

            WriteLine("print 'Migration started.'");
            WriteLine();
            // Written before BEGIN TRY, so this check runs outside the transaction.
            LegacySqlScript.WriteCheckForRouterView();
            WriteLine();

            WriteLine("BEGIN TRY");
            Indent++;

            WriteLine("BEGIN TRANSACTION");

            // The check comes after some lines are already in Content, so a failure here leaves a
            // partly written buffer behind the exception.
            if (string.IsNullOrWhiteSpace(Entity.SQLEntity.PhysName))
                throw new Exception("Entity '" + Entity.Name + "' has no physical name.");

            WriteLine("-- Create Table");
            WriteLine("IF(OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') IS NULL)");
            WriteLine("BEGIN");
            Indent++;

            WriteLine("print 'Table doesn''t exist. Creating table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");
            WriteCreateTable(Entity.SQLEntity.Schema, Entity.SQLEntity.PhysName);

            Indent--;
            WriteLine("END");
            WriteLine("ELSE");
            WriteLine("BEGIN");
            Indent++;

            WriteLine("print 'Table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "'' exists. Migrating data.'");
            // An existing table is copied into a fresh _MIG table, dropped and renamed. After that
            // the table has none of its old keys, defaults, foreign keys or indexes, which is why
            // the unguarded writers follow.
            WriteMigrateTableScript();

            Indent--;
            WriteLine("END");
            WriteLine();

            WriteLine("-- Add constraints");
            // WriteForeignKeyConstraints gets true even here. Its guards also check that the
            // referenced table exists, and it declares uniquely named variables so a second call
            // in this batch does not clash.
            WritePrimaryConstraint(false);
            WriteDefaultConstraints(false);
            WriteForeignKeyConstraints(true);
            WriteLine();

            // Indexes are written only when at least one index on the entity is flagged Exists.
            // WriteIndexes(false) would write nothing anyway, but this also leaves out the comment
            // and blank line.
            if (Entity.Indexes.Any(i => i.SQLIndex != null && i.SQLIndex.Exists))
            {
                WriteLine("-- Add indexes");
                WriteIndexes(false);
                WriteXMLIndex(false);
                WriteLine();
            }

            WriteLine("-- Add foreign keys (old infrastructure)");
            LegacySqlScript.WriteExecutionAdeCrtFKeyReferences();
            WriteLine();

            WriteLine("print 'Migration finished.'");

            // The transaction ends before the fulltext index block. That block creates the index
            // directly only when @@TRANCOUNT is 0, and SQL Server does not allow CREATE FULLTEXT
            // INDEX inside a user transaction.
            WriteLine("COMMIT");

            // Returns to the TRY level, so the fulltext block lines up with COMMIT's enclosing
            // block while still inside BEGIN TRY.
            Indent--;

            if (Entity.Indexes.Any(i => i.SQLIndex != null && i.SQLIndex.Exists && i.IsFullText))
                WriteFullTextIndex();

            WriteLine("END TRY");
            // A failure anywhere in the TRY, including the fulltext statement after COMMIT, lands
            // here. The error is re-raised with 'Migration failed. Reason:' in front of the
            // original message.
            WriteLine("BEGIN CATCH");
            Indent++;

            WriteLine("ROLLBACK");

            WriteLine("DECLARE @ErrorMessage varchar(max)");
            WriteLine("SET @ErrorMessage = 'Migration failed. Reason: ' + ERROR_MESSAGE()");
            WriteLine("raiserror(@ErrorMessage, 15,0)");

            Indent--;
            WriteLine("end catch");
            Indent--;
            WriteLine("END");

            // Maybe add changes without the table is changed
            WriteLine("ELSE");
            // This branch runs when the columns and fulltext already match, so no data is moved
            // and only constraints and indexes are reconciled.
            WriteLine("BEGIN");
            Indent++;

            // Write print string
            WriteLine("print 'No Migration for table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");
            WriteLine();

            // Check if table does exist / if the table is a routerview it does not exist
            WriteLine("-- Check if table (no routerview)");
            // OBJECT_ID also matches views, but sys.tables lists only tables, so a router view
            // with the entity's name skips the constraint and index checks.
            WriteLine("IF EXISTS (SELECT 0 FROM sys.tables WHERE name = '" + Entity.SQLEntity.PhysName +
                      "' and schema_id = SCHEMA_ID('" + Entity.SQLEntity.Schema + "'))");
            WriteLine("BEGIN");
            Indent++;

            // Full check of the table
            WriteLine("-- Check primary key constraint");
            // With the flag set, unknown or mismatched keys, defaults, foreign keys and indexes
            // are dropped before the expected ones are added. Each writer declares its own cursor
            // and variables, so each is called with true only once in this branch.
            WritePrimaryConstraint(true);
            WriteLine();
            WriteLine("-- Check constraints");
            WriteDefaultConstraints(true);
            WriteLine();
            WriteLine("-- Check foreign key constraints");
            WriteForeignKeyConstraints(true);
            WriteLine();
            WriteLine("-- Check indexes");
            WriteIndexes(true);
            WriteXMLIndex(true);
            // Unlike in the migration branch, the fulltext block is written here without first
            // checking that an Exists-flagged fulltext index is present. With none,
            // WriteFullTextIndex writes nothing.
            WriteFullTextIndex();

            Indent--;
            WriteLine("END");
            WriteLine();

            // Check foreign keys
            WriteLine("-- Check foreign keys (old infrastructure)");
            // Called in both branches of the outer IF, so the legacy foreign key step runs whether
            // or not the table was rebuilt.
            LegacySqlScript.WriteExecutionAdeCrtFKeyReferences();

            Indent--;
            WriteLine("END");
            WriteLine();

            // Add table type
            WriteLine("-- Add table type");
            // Written after the outer IF/ELSE, so the table type is checked on every run, migrated
            // or not.
            WriteTableType();
            WriteLine();
        }

        /// <summary>
        /// Only the first Exists-flagged fulltext index is compared. When there is none, the
        /// condition requires that the table has no fulltext index at all. When there is one, it
        /// requires a fulltext index whose column list and language list both match the model.
        /// </summary>
        private void WriteCheckFullTextDifferences()
        {
            var index = Entity.Indexes.FirstOrDefault(i => i.SQLIndex != null && i.SQLIndex.Exists && i.IsFullText);
            var bFullText = index != null;

            if (!bFullText)
                WriteLine("AND NOT EXISTS (SELECT 0 FROM sys.fulltext_indexes fi where fi.object_id = " +
                          "OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]'))");

            if (bFullText)
            {
                Write("AND EXISTS (SELECT 0 FROM sys.fulltext_indexes i WHERE i.object_id = OBJECT_ID('[" +
                      Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') ");
                // FOR XML PATH('') joins the rows as ', Title, Body'. SUBSTRING from position 3
                // drops the leading ', ', and the result is compared with the model's 'Title,
                // Body'.
                Write("AND ISNULL(SUBSTRING((SELECT ', ' + c.name FROM sys.columns c INNER JOIN sys.fulltext_index_columns ic ON ic.object_id = c.object_id " +
                      "AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id FOR XML PATH('')), 3, 8000), '') = '" +
                      string.Join(", ", index.Fields.Select(f => f.Field.PhysName)) + "' ");
                // Languages are matched the same way. A field with empty Options counts as '0', so
                // fields with Options '' and '2' are expected as '0, 2'.
                Write("AND ISNULL(SUBSTRING((SELECT ', ' + cast(ic.language_id as varchar) FROM sys.columns c INNER JOIN sys.fulltext_index_columns ic ON " +
                      "ic.object_id = c.object_id AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id FOR XML PATH('')), 3, 8000), '') = '" +
                      string.Join(", ", index.Fields.Select(f => string.IsNullOrWhiteSpace(f.Options) ? "0" : f.Options)) + "')");
            }
        }

        /// <summary>
        /// Writes an EXISTS that is true only when the object has exactly as many columns as the
        /// model has Exists-flagged fields. Then it writes one AND EXISTS per field that checks the
        /// name, type, size, nullability, identity and position of that column.
        /// </summary>
        private void WriteCheckFieldDifference(string strObjectId)
        {
            var fields = Entity.Fields.Where(f => f.SQLField != null && f.SQLField.Exists).ToList();
            // Example: four Exists-flagged fields → '… (SELECT COUNT(*) FROM sys.columns WHERE
            // object_id = X) = 4', so an added or removed column makes the whole check false.
            WriteLine(string.Format("EXISTS (SELECT 0 FROM sys.columns WHERE object_id = {0} " +
                                    "AND (SELECT COUNT(*) FROM sys.columns WHERE object_id = {0}) = {1})", strObjectId, fields.Count));

            // Starts at 1 because sys.columns.column_id is 1-based; the model's field order must
            // match the column order.
            int index = 1;
            foreach (var field in fields)
            {
                // The SQL-specific name wins when set; otherwise the logical field name is the
                // column name. WriteCreateTableFields picks the name the same way, so the check
                // and the created columns agree.
                string fieldName = string.IsNullOrEmpty(field.SQLField.Name) ? field.Name : field.SQLField.Name;

                SQLType type;
                // A type string that SQLType cannot parse is reported with the schema, table and
                // column name plus the bad type text, instead of the parser's own exception.
                try
                {
                    type = SQLType.Parse(field.SQLField.DataType);
                }
                catch
                {
                    throw new Exception("Field '" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "." + fieldName + "' has no valid type. Current type: '" + field.SQLField.DataType + "'.");
                }

                string length = null;
                // Without a parenthesis the full type string goes to TYPE_ID and no size condition
                // is added, so only type, nullability, identity and position are compared.
                string dataType = type.FullType;
                if (dataType.IndexOf("(") >= 0)
                {
                    dataType = type.Type;
                    // Example: decimal(18,2) → ' AND c.precision = 18 AND c.scale = 2'. With no
                    // length but a scale, only the scale condition is produced.
                    if (dataType.ToLower() == SQL_TYPE_DECIMAL || dataType.ToLower() == SQL_TYPE_NUMERIC)
                    {
                        length = type.Length == null ? null : " AND c.precision = " + type.Length;
                        if (type.Scale != null) { length += string.Format(" AND c.scale = {0}", type.Scale); }
                    }
                    else
                    {
                        length = type.Length;
                        // sys.columns reports max types with max_length -1, so varchar(max)
                        // becomes ' AND c.max_length = -1'.
                        if (!string.IsNullOrEmpty(length) && length.Equals("max", StringComparison.InvariantCultureIgnoreCase))
                            length = "-1";
                        else if (!string.IsNullOrEmpty(length) && (dataType.ToLower() == "nvarchar" || dataType.ToLower() == "nchar") && int.TryParse(length, out var iChars))
                            length = (iChars * 2).ToString();
                        // max_length is in bytes, so double-byte types are compared with twice
                        // the declared length.
                        length = " AND c.max_length = " + length;
                    }
                }

                // TYPE_ID gets the base type name without its size, such as 'nvarchar'. The size
                // goes into the separate max_length or precision condition built above.
                WriteLine(string.Format("AND EXISTS (SELECT 0 FROM sys.columns c INNER JOIN sys.types t ON t.user_type_id = c.user_type_id AND " +
                                        "t.user_type_id = TYPE_ID('{2}') WHERE c.object_id = {0} AND c.name = '{1}'{3} AND c.is_nullable = {4} " +
                                        "AND c.is_identity = {5} AND c.column_id = {6})", strObjectId, fieldName, dataType, string.IsNullOrEmpty(length) ? string.Empty : length,
                                        GetValue(field.SQLField.AllowsNull, false), GetValue(type.Identity, false), index));

                index++;
            }
        }

        /// <summary>
        /// With the flag set, first finds a primary key on the table that does not match the model.
        /// It drops every foreign key that points at that key, then drops the key itself. The
        /// expected key is then added only if the entity has PK fields and the table has no primary
        /// key left.
        /// </summary>
        private void WritePrimaryConstraint(bool bWithExistCondition)
        {
            if (bWithExistCondition)
            {
                // Variable names are built from schema and table name without a unique part, so
                // this guarded form can be written only once per batch.
                string strNamePrimKey = "unknown_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_PKey";
                string strNameForeignKey = "existing_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_FKeyName";
                string strSchemaForeignKey = "existing_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_FKeySchema";
                string strTableForeignKey = "existing_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_FKeyTable";
                string strNamePrimKeySchema = "pkey_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_Schema";

                WriteLine("-- Remove unknown primary key constraint");
                WriteLine("DECLARE @" + strNamePrimKey + " VARCHAR(max)");
                // Without model PK fields the NOT condition is left out, so any existing primary
                // key is treated as unknown and removed.
                WriteLine("SELECT @" + strNamePrimKey + " = i.name FROM sys.indexes i WHERE i.is_primary_key = 1 " +
                          "AND i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]')" +
                          (Entity.PhysPKeyFields.Any() ? " AND NOT " + GetPKeyCheckCondition(Entity.PhysPKeyColumns, Entity.SQLEntity.PhysPKeyName) : string.Empty));
                WriteLine("IF @" + strNamePrimKey + " IS NOT NULL");
                WriteLine("BEGIN");
                Indent++;

                // Write remove of all foreign keys to the table
                WriteLine("--Remove all foreign keys to the table");
                // SQL Server will not drop a primary key while foreign keys still reference it.
                // The cursor finds those keys through the referenced index's name and drops each
                // from its own parent table.
                WriteLine("DECLARE curFKeyExisting CURSOR FOR");
                WriteLine("SELECT fk.name as fkeyname, OBJECT_SCHEMA_NAME(fk.parent_object_id) as schemaname, OBJECT_NAME(fk.parent_object_id) as parent " +
                          "FROM sys.foreign_keys fk INNER JOIN sys.indexes i ON i.object_id = fk.referenced_object_id AND i.index_id = fk.key_index_id " +
                          "WHERE fk.referenced_object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') AND i.name = @" + strNamePrimKey);

                WriteLine("DECLARE @" + strNameForeignKey + " VARCHAR(max)");
                WriteLine("DECLARE @" + strSchemaForeignKey + " VARCHAR(max)");
                WriteLine("DECLARE @" + strTableForeignKey + " VARCHAR(max)");
                WriteLine("OPEN curFKeyExisting");
                WriteLine("FETCH curFKeyExisting INTO @" + strNameForeignKey + ", @" + strSchemaForeignKey + ", @" + strTableForeignKey);
                WriteLine("WHILE @@FETCH_STATUS = 0");
                WriteLine("BEGIN");
                Indent++;

                WriteLine("EXEC('ALTER TABLE [' + @" + strSchemaForeignKey + " + '].[' + @" + strTableForeignKey + " + '] DROP CONSTRAINT [' + @" + strNameForeignKey + " + ']');");

                WriteLine("FETCH curFKeyExisting INTO @" + strNameForeignKey + ", @" + strSchemaForeignKey + ", @" + strTableForeignKey);

                Indent--;
                WriteLine("END");
                WriteLine("CLOSE curFKeyExisting");
                WriteLine("DEALLOCATE curFKeyExisting");
                WriteLine();

                // Write drop of primary key constraint
                WriteLine("-- Remove primary key constraint");
                // The schema is read back from the catalog, so the DROP uses the schema the table
                // actually has.
                WriteLine("DECLARE @" + strNamePrimKeySchema + " VARCHAR(max)");
                WriteLine("SELECT @" + strNamePrimKeySchema + " = OBJECT_SCHEMA_NAME(OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]'))");
                WriteLine("EXEC('ALTER TABLE [' + @" + strNamePrimKeySchema + " + '].[" + Entity.SQLEntity.PhysName + "] DROP CONSTRAINT [' + @" + strNamePrimKey + " + ']');");

                Indent--;
                WriteLine("END");
                // The blank line is written only when an ADD section follows. Without PK fields
                // the method returns after the drop logic.
                if (Entity.PhysPKeyFields.Any())
                    WriteLine();
            }

            if (!Entity.PhysPKeyFields.Any())
                return;

            // After the drop step, any remaining primary key already matches the model, so 'no
            // primary key at all' is enough to decide whether to add one.
            if (bWithExistCondition)
            {
                WriteLine("IF NOT EXISTS (SELECT 0 FROM sys.indexes i WHERE i.is_primary_key = 1 " +
                          "AND i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]'))");
                WriteLine("BEGIN");
                Indent++;
            }

            // Example: clustered key on Id and Code named PK_Order → 'ADD CONSTRAINT [PK_Order]
            // PRIMARY KEY CLUSTERED([Id], [Code])'. A non-clustered key prefixes NON.
            WriteLine("ALTER TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] " +
                      "ADD CONSTRAINT [" + Entity.SQLEntity.PhysPKeyName + "] PRIMARY KEY " + (Entity.SQLEntity.IsPKeyClustered ? string.Empty : "NON") +
                      "CLUSTERED(" + string.Join(", ", Entity.PhysPKeyColumns.Select(c => "[" + c + "]")) + ")");

            if (bWithExistCondition)
            {
                Indent--;
                WriteLine("END");
            }
        }

        /// <summary>
        /// The returned EXISTS is true only for a primary key with the given name and clustering
        /// type, whose key columns in key_ordinal order join to exactly 'Id, Code'. Included
        /// columns are excluded by is_included_column = 0.
        /// </summary>
        private string GetPKeyCheckCondition(List<string> columns, string strName)
        {
            // In sys.indexes type 1 is clustered, so '= 1' requires a clustered key and '!= 1'
            // accepts any other type.
            return string.Format("EXISTS (SELECT 0 FROM sys.indexes i WHERE i.is_primary_key = 1 AND i.type {2} AND i.object_id = OBJECT_ID('{0}') " +
                                 "AND i.Name = '{3}' AND SUBSTRING((SELECT ', ' + c.name FROM sys.columns c " +
                                 "INNER JOIN sys.index_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id " +
                                 "AND ic.index_id = i.index_id AND ic.is_included_column = 0 ORDER BY ic.key_ordinal FOR XML PATH('')), 3, 8000) " +
                                 "= '{1}')", "[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]", string.Join(", ", columns),
                                 Entity.SQLEntity.IsPKeyClustered ? "= 1" : "!= 1", strName);
        }

        /// <summary>
        /// With the flag set, foreign keys on the table whose names are not among the model's
        /// relations are dropped first. Each relation is then dropped if its definition differs and
        /// created if it is missing between the two existing tables. Relations whose target cannot
        /// be resolved, or whose referenced fields cannot all be found, are skipped.
        /// </summary>
        private void WriteForeignKeyConstraints(bool bWithExistCondition)
        {
            IList<Relation> relations = Entity.Relations.Where(r => r.SQLRelation != null && r.SQLRelation.Exists).ToList();
            if (bWithExistCondition)
            {
                // A GUID without dashes makes the variable names unique for each call. This method
                // is written with true more than once in one migration batch, and T-SQL rejects a
                // variable declared twice in a batch.
                string strGuid = Guid.NewGuid().ToString().Replace("-", string.Empty);
                string strNameMacro = "unknown_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_" + strGuid + "_FKey";
                string strSchemaMacro = "unknown_" + Entity.SQLEntity.Schema + "_" + Entity.SQLEntity.PhysName + "_" + strGuid + "_Schema";

                WriteLine("-- Remove all unknown foreign keys");
                WriteLine("DECLARE curFKeyUnknown CURSOR FOR");
                // Example: relations FK_Order_Customer and FK_Order_Shop → 'AND fk.name NOT IN
                // ('FK_Order_Customer', 'FK_Order_Shop')'. With no relations, every foreign key on
                // the table is dropped.
                WriteLine("SELECT OBJECT_SCHEMA_NAME(fk.parent_object_id) as schemaname, fk.name as fkeyname FROM sys.foreign_keys fk WHERE " +
                          "fk.parent_object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]')" +
                          (relations.Any() ? " AND fk.name NOT IN (" + string.Join(", ", relations.Select(r => "'" + r.PhysName + "'")) + ")" : string.Empty));
                WriteLine();

                WriteLine("DECLARE @" + strSchemaMacro + " VARCHAR(max)");
                WriteLine("DECLARE @" + strNameMacro + " VARCHAR(max)");
                WriteLine("OPEN curFKeyUnknown");
                WriteLine("FETCH curFKeyUnknown INTO @" + strSchemaMacro + ", @" + strNameMacro );
                WriteLine("WHILE @@FETCH_STATUS = 0");
                WriteLine("BEGIN");

                Indent++;
                WriteLine("EXEC('ALTER TABLE [' + @" + strSchemaMacro + " + '].[" + Entity.SQLEntity.PhysName + "] DROP CONSTRAINT [' + @" + strNameMacro + " + ']');");
                WriteLine("FETCH curFKeyUnknown INTO @" + strSchemaMacro + ", @" + strNameMacro );
                Indent--;

                WriteLine("END");
                WriteLine("CLOSE curFKeyUnknown");
                WriteLine("DEALLOCATE curFKeyUnknown");
                if (relations.Any())
                    WriteLine();
            }

            // Holds the names already written, compared case-insensitively. A name is added only
            // after a successful write, so a later relation with the same name is still tried if
            // an earlier one was skipped.
            var bList = new List<string>();
            foreach (var relation in relations)
            {
                // Check if this relation is already written
                if (!bList.Any(i => i.Equals(relation.PhysName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    // When the referenced entity cannot be resolved, the relation produces no SQL.
                    var entityTo = ResolveEntity(relation.RefEntity);
                    if (entityTo != null)
                    {
                        var fKeyColumns = new List<string>();
                        var fKeyRefColumns = new List<string>();

                        // Relation fields without an SQL definition on their local field are
                        // ignored. If none qualify, the column lists stay empty and nothing is
                        // written.
                        foreach (var relationField in relation.Fields.Where(f => f.Field?.SQLField != null))
                        {
                            var fieldReferenced = entityTo.Fields.FirstOrDefault(f => f.Name.Equals(relationField.RefField, StringComparison.InvariantCultureIgnoreCase));
                            if (fieldReferenced == null)
                            {
                                // A single unresolved referenced field discards the whole
                                // relation, rather than creating a key over only some of its
                                // columns.
                                fKeyColumns = null;
                                fKeyRefColumns = null;
                                break;
                            }

                            var fieldName = !string.IsNullOrEmpty(relationField.Field.SQLField.Name) ? relationField.Field.SQLField.Name : relationField.Field.Name;
                            var refFieldName = !string.IsNullOrEmpty(fieldReferenced.SQLField.Name) ? fieldReferenced.SQLField.Name : fieldReferenced.Name;

                            fKeyColumns.Add(fieldName);
                            fKeyRefColumns.Add(refFieldName);
                        }

                        if (fKeyColumns != null && fKeyColumns.Any())
                        {
                            // Check existity of the current foreign key and if it must be updated
                            if (bWithExistCondition)
                            {
                                // Drops the same-named key in this schema when its parent table,
                                // target, delete and update actions, or column names differ from
                                // the model. The create check that follows then re-adds it.
                                WriteLine("IF EXISTS (SELECT 0 FROM sys.foreign_keys f WHERE f.name = '" + relation.PhysName + "' AND " +
                                          "f.schema_id = SCHEMA_ID('" + Entity.SQLEntity.Schema + "')) AND NOT " + GetForeignKeyCheckCondition(fKeyColumns, entityTo, relation));
                                WriteLine("BEGIN");
                                Indent++;

                                WriteLine("ALTER TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] DROP CONSTRAINT [" + relation.PhysName + "]");

                                Indent--;
                                WriteLine("END");

                                // The add step is guarded by both tables existing and by the
                                // absence of a key with this name between exactly these two
                                // tables.
                                WriteLine(string.Format("IF EXISTS (SELECT 0 FROM sys.tables t WHERE t.object_id = OBJECT_ID('{0}')) AND EXISTS (SELECT 0 FROM " +
                                                        "sys.tables t WHERE t.object_id = OBJECT_ID('{1}')) AND NOT EXISTS (SELECT 0 FROM " +
                                                        "sys.foreign_keys f WHERE f.parent_object_id = OBJECT_ID('{0}') AND f.referenced_object_id = " +
                                                        "OBJECT_ID('{1}') AND f.name = '{2}')", "[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]",
                                                        "[" + entityTo.SQLEntity.Schema + "].[" + entityTo.SQLEntity.PhysName + "]", relation.PhysName));
                                WriteLine("BEGIN");
                                Indent++;
                            }

                            WriteLine("Print 'Creating relation ''" + relation.PhysName + "'' on table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName +
                                      "'' to table ''" + entityTo.SQLEntity.Schema + "." + entityTo.SQLEntity.PhysName + "''.'");
                            // Delete and update rules are added only when set. A null rule leaves
                            // the clause out, so SQL Server's default action applies.
                            WriteLine("ALTER TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] " +
                                      "ADD CONSTRAINT [" + relation.PhysName + "] FOREIGN KEY(" + string.Join(", ", fKeyColumns.Select(f => "[" + f + "]")) + ")" +
                                      " REFERENCES [" + entityTo.SQLEntity.Schema + "].[" + entityTo.SQLEntity.PhysName + "](" + string.Join(", ", fKeyRefColumns.Select(f => "[" + f + "]")) + ")" +
                                      (relation.SQLRelation.DeleteRule == null ? string.Empty : " ON DELETE " + SQLRelation.GetRelationAction(relation.SQLRelation.DeleteRule)) +
                                      (relation.SQLRelation.UpdateRule == null ? string.Empty : " ON UPDATE " + SQLRelation.GetRelationAction(relation.SQLRelation.UpdateRule)));

                            if (bWithExistCondition)
                            {
                                Indent--;
                                WriteLine("END");
                            }

                            bList.Add(relation.PhysName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one EXISTS over sys.foreign_keys that matches the parent table, referenced table,
        /// name and both referential actions. Then one nested EXISTS per local column is appended
        /// inside it, and the closing parenthesis is added at the end.
        /// </summary>
        private string GetForeignKeyCheckCondition(List<string> fkeyColumns, Entity refEntity, Relation relation)
        {
            // The rules are written as integers because sys.foreign_keys stores the referential
            // actions as numbers.
            string strFKeySQL = string.Format("EXISTS (SELECT 0 FROM sys.foreign_keys f WHERE f.parent_object_id = OBJECT_ID('[{0}].[{1}]') AND " +
                                              "f.referenced_object_id = OBJECT_ID('[{2}].[{3}]') AND f.name = '{4}' AND f.delete_referential_Action = {5} AND " +
                                              "f.update_referential_action = {6}", Entity.SQLEntity.Schema, Entity.SQLEntity.PhysName, refEntity.SQLEntity.Schema,
                                              refEntity.SQLEntity.PhysName, relation.PhysName,
                                              SQLRelation.GetRelationActionAsInt(relation.SQLRelation.DeleteRule),
                                              SQLRelation.GetRelationActionAsInt(relation.SQLRelation.UpdateRule));

            // Each column only has to occur among the key's parent columns; order and referenced
            // columns are not part of this check.
            foreach (var strFKeyColumn in fkeyColumns)
            {
                strFKeySQL += " AND EXISTS (SELECT 0 FROM sys.columns cx INNER JOIN sys.foreign_key_columns fx ON fx.parent_object_id = cx.object_id and" +
                              " fx.parent_column_id = cx.column_id WHERE fx.constraint_object_id = f.object_id AND cx.name = '" + strFKeyColumn + "')";
            }

            strFKeySQL += ")";

            return strFKeySQL;
        }

        /// <summary>
        /// With the flag set, default constraints whose names the model does not list are dropped
        /// first. Then each modelled default is dropped if its definition differs and added if
        /// missing. Without the flag, only the ADD statements are written.
        /// </summary>
        private void WriteDefaultConstraints(bool bWithExistCondition)
        {
            if (bWithExistCondition)
            {
                string strSchemaMacro = "unknown_" + Entity.SQLEntity.PhysName + "_DefaultSchema";
                string strNameMacro = "unknown_" + Entity.SQLEntity.PhysName + "_DefaultName";

                WriteLine("-- Remove all unknown default constraints");
                WriteLine("DECLARE curDefaultUnknown CURSOR FOR");
                // Example: modelled default names DF_Order_State and DF_Order_Date → 'AND df.name
                // NOT IN ('DF_Order_State', 'DF_Order_Date')'. With none modelled, every default
                // on the table is dropped.
                WriteLine("SELECT OBJECT_SCHEMA_NAME(df.parent_object_id) as schemaname, df.name as defaultname FROM sys.default_constraints df " +
                          "WHERE df.parent_object_id = OBJECT_ID('" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "')" +
                          (Entity.PhysDefaultConstraints.Any() ? " AND df.name NOT IN (" + string.Join(", ", Entity.PhysDefaultConstraints.Select(d => "'" + d.SQLField.PhysDefaultConstraintName + "'")) + ")" : string.Empty));
                WriteLine();

                WriteLine("DECLARE @" + strSchemaMacro + " VARCHAR(max)");
                WriteLine("DECLARE @" + strNameMacro + " VARCHAR(max)");
                WriteLine("OPEN curDefaultUnknown");
                WriteLine("FETCH curDefaultUnknown INTO @" + strSchemaMacro + ", @" + strNameMacro);
                WriteLine("WHILE @@FETCH_STATUS = 0");
                WriteLine("BEGIN");

                Indent++;
                WriteLine("EXEC('ALTER TABLE [' + @" + strSchemaMacro + " + '].[" + Entity.SQLEntity.PhysName + "] DROP CONSTRAINT [' + @" + strNameMacro + " + ']');");
                WriteLine("FETCH curDefaultUnknown INTO @" + strSchemaMacro + ", @" + strNameMacro);
                Indent--;

                WriteLine("END");
                WriteLine("CLOSE curDefaultUnknown");
                WriteLine("DEALLOCATE curDefaultUnknown");
                if (Entity.PhysDefaultConstraints.Any())
                    WriteLine();
            }

            // The same column and constraint names are checked twice: first to drop a mismatching
            // definition, then, after that drop, to add the constraint if it is missing.
            foreach (var field in Entity.PhysDefaultConstraints)
            {
                if (bWithExistCondition)
                {
                    WriteLine("IF EXISTS (SELECT 0 FROM sys.columns c INNER JOIN sys.default_constraints df ON df.parent_object_id = c.object_id AND " +
                              "df.parent_column_id = c.column_id WHERE df.parent_object_id = OBJECT_ID('" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "') AND " +
                              "c.name = '" + field.PhysName + "' AND df.name = '" + field.SQLField.PhysDefaultConstraintName + "') AND NOT " + GetDefaultCheckContraint(field));
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("ALTER TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] DROP CONSTRAINT [" + field.SQLField.PhysDefaultConstraintName + "]");

                    Indent--;
                    WriteLine("END");
                    WriteLine("IF NOT EXISTS (SELECT 0 FROM sys.columns c INNER JOIN sys.default_constraints df ON df.parent_object_id = c.object_id AND " +
                              "df.parent_column_id = c.column_id WHERE df.parent_object_id = OBJECT_ID('" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "') AND " +
                              "c.name = '" + field.PhysName + "' AND df.name = '" + field.SQLField.PhysDefaultConstraintName + "')");
                    WriteLine("BEGIN");
                    Indent++;
                }

                // DefaultValue is written as-is inside DEFAULT ( … ), so it must already be a
                // valid SQL expression or literal.
                WriteLine("ALTER TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] " +
                          "ADD CONSTRAINT [" + field.SQLField.PhysDefaultConstraintName +
                          "] DEFAULT (" + field.SQLField.DefaultValue + ") FOR [" + field.PhysName + "]");

                if (bWithExistCondition)
                {
                    Indent--;
                    WriteLine("END");
                }
            }
        }

        private string GetDefaultCheckContraint(Field field)
        {
            // sys.default_constraints stores the definition wrapped in parentheses, so value 0 is
            // compared as '(0)'. Quotes are doubled so a value like 'A' stays inside the SQL
            // string literal.
            var strSubCond = "EXISTS (SELECT 0 FROM sys.columns c INNER JOIN sys.default_constraints df ON df.parent_object_id = c.object_id AND " +
                             "df.parent_column_id = c.column_id WHERE df.parent_object_id = OBJECT_ID('" + Entity.SQLEntity.PhysName + "') AND " +
                             "c.name = '" + field.PhysName + "' AND df.definition = '(" + field.SQLField.DefaultValue.Replace("'", "''") + ")')";
            return strSubCond;
        }

        /// <summary>
        /// Handles Exists-flagged XML indexes. With the flag set, it writes a guarded DROP for each
        /// one. It then creates each index whose first column also has an unfiltered XML index in
        /// the model. That unfiltered index becomes the primary XML index, and filtered ones become
        /// secondary indexes built on it.
        /// </summary>
        private void WriteXMLIndex(bool bWithExistCondition)
        {
            IList<Index> indexes = Entity.Indexes.Where(i => i.SQLIndex != null && i.SQLIndex.Exists && i.IsXML).ToList();
            if (bWithExistCondition)
            {
                foreach (var index in indexes)
                {
                    // In sys.indexes type 3 marks an XML index, so only XML indexes with this name
                    // are considered for dropping.
                    WriteLine("IF EXISTS (SELECT 0 FROM sys.indexes i WHERE i.type = 3 AND i.is_primary_key = 0 AND " +
                              "i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') and i.name = '" + index.PhysName + "')");
                    WriteLine(" AND NOT EXISTS (SELECT 0 FROM sys.indexes i WHERE i.is_unique = 0 AND i.is_primary_key = 0 " + "AND i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') AND i.name = '" + index.PhysName + "'");
                    WriteLine(" AND ISNULL(SUBSTRING((SELECT ', ' + c.name FROM sys.columns c INNER JOIN sys.index_columns ic ON ic.object_id = c.object_id " +
                              "AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0 " +
                              "ORDER BY ic.key_ordinal FOR XML PATH('')), 3, 8000), '') = '" + index.PhysColumns.First() + "'");
                    WriteLine(" AND ISNULL(SUBSTRING((SELECT ', ' + c.name FROM sys.columns c INNER JOIN sys.index_columns ic ON ic.object_id = c.object_id " +
                              "AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 1 " +
                              "ORDER BY ic.key_ordinal FOR XML PATH('')), 3, 8000), '') = '' AND i.type = 3)");
                    WriteLine("BEGIN");

                    Indent++;
                    WriteLine("DROP INDEX [" + index.PhysName + "] ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]");
                    Indent--;

                    WriteLine("END");
                }
            }

            // Create indexes that are required
            var list = new List<string>();
            foreach (var index in indexes)
            {
                // The first unfiltered index on the same first column serves as the primary XML
                // index. If there is none, this index is not written at all.
                var indexSecondary = indexes.FirstOrDefault(i => i.PhysColumns.First() == index.PhysColumns.First() && string.IsNullOrWhiteSpace(i.SQLIndex.Filter));
                // For an unfiltered index, indexSecondary can be the index itself. Secondary
                // indexes are written in list order, so the model must list the primary XML index
                // before the indexes that use it.
                if (indexSecondary != null && !list.Any(i => i.Equals(index.PhysName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (bWithExistCondition)
                    {
                        WriteLine("IF EXISTS (SELECT 0 FROM sys.tables t WHERE t.name = '" + Entity.SQLEntity.PhysName + "') AND " +
                                  "NOT EXISTS (SELECT 0 FROM sys.indexes i WHERE i.type = 3 AND i.is_primary_key = 0 AND i.object_id = OBJECT_ID('" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "') " +
                                  "AND i.name = '" + index.PhysName + "')");
                        WriteLine("BEGIN");

                        Indent++;
                    }

                    WriteLine("Print 'Creating index ''" + index.PhysName + "'' on table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");

                    // Example: primary PXML_Doc on column Body and a filtered index with Filter
                    // 'PATH' → 'CREATE XML INDEX … (Body) USING XML INDEX PXML_Doc FOR PATH'.
                    if (string.IsNullOrWhiteSpace(index.SQLIndex.Filter))
                        WriteLine("CREATE PRIMARY XML INDEX " + index.PhysName + " ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]" +
                                  "(" + index.PhysColumns.First() + ")");
                    else
                        WriteLine("CREATE XML INDEX " + index.PhysName + " ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]" +
                                  "(" + index.PhysColumns.First() + ") USING XML INDEX " + indexSecondary.PhysName + " FOR " + index.SQLIndex.Filter);

                    if (bWithExistCondition)
                    {
                        Indent--;
                        WriteLine("END");
                    }

                    list.Add(index.PhysName);
                }
            }
        }

        /// <summary>
        /// Writes one guarded block for each Exists-flagged fulltext index, with duplicate names
        /// skipped. The block runs only when fulltext is installed, a default catalog exists and
        /// the table has no fulltext index yet. Otherwise it prints which of the first two
        /// requirements is not met.
        /// </summary>
        private void WriteFullTextIndex()
        {
            var indexes = Entity.Indexes.Where(i => i.SQLIndex != null && i.SQLIndex.Exists && i.IsFullText).ToList();
            var list = new List<string>();
            foreach (var index in indexes)
            {
                if (!list.Any(i => i.Equals(index.PhysName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    WriteLine("IF(SERVERPROPERTY('IsFullTextInstalled') = 1) AND EXISTS (SELECT 0 FROM " +
                              "sys.fulltext_catalogs WHERE is_default = 1) AND NOT EXISTS (select 0 from sys.fulltext_indexes " +
                              "i join sys.tables t on i.object_id = t.object_id where i.object_id = OBJECT_ID('" +
                              "[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]" + "'))");
                    WriteLine("BEGIN");
                    Indent++;

                    // CREATE FULLTEXT INDEX cannot run inside a user transaction. So the statement
                    // runs directly only when no transaction is open; otherwise it is stored or
                    // printed.
                    WriteLine("IF @@TRANCOUNT = 0");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("Print 'Creating fulltext index on ''" + index.SQLIndex.FullTextKeyIndex + "'' table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");
                    var strStatement = new System.Text.StringBuilder();
                    strStatement.Append("CREATE FULLTEXT INDEX ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] (");
                    var bFirst = true;
                    foreach (var fIndex in index.Fields)
                    {
                        // Example: Title with empty Options and Body with Options '2' → '(Title
                        // LANGUAGE 0, Body LANGUAGE 2) KEY INDEX PK_Doc'.
                        var strLanguage = string.IsNullOrWhiteSpace(fIndex.Options) ? "0" : fIndex.Options;

                        // The separator is written before every field except the first, so the
                        // list has no leading or trailing comma.
                        if (!bFirst) strStatement.Append(", ");
                        strStatement.Append(fIndex.Field.PhysName + " LANGUAGE " + strLanguage);
                        if (bFirst) bFirst = false;
                    }
                    strStatement.Append(") KEY INDEX " + index.SQLIndex.FullTextKeyIndex);
                    WriteLine(strStatement.ToString());

                    Indent--;
                    WriteLine("END");
                    WriteLine("ELSE");
                    WriteLine("BEGIN");
                    Indent++;

                    // Inside a transaction the statement is inserted into [dbo].[adnStatements]
                    // once, if that table exists. Otherwise it is only printed.
                    WriteLine("IF (OBJECT_ID('[dbo].[adnStatements]') IS NOT NULL)");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine(string.Format("IF NOT EXISTS (SELECT 0 FROM [dbo].[adnStatements] WHERE [statement] = '{0}')", strStatement));
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("INSERT INTO [dbo].[adnStatements] ([Statement])");
                    WriteLine(string.Format("VALUES('{0}')", strStatement));

                    Indent--;
                    WriteLine("END");

                    Indent--;
                    WriteLine("END");
                    WriteLine("ELSE");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine(string.Format("PRINT('{0}')", strStatement));

                    Indent--;
                    WriteLine("END");

                    Indent--;
                    WriteLine("END");

                    Indent--;
                    WriteLine("END");
                    // Reached when a fulltext index already exists, or fulltext or the default
                    // catalog is missing. The two checks print a reason only for the missing
                    // prerequisites, so an existing index prints nothing.
                    WriteLine("ELSE");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("IF(SERVERPROPERTY('IsFullTextInstalled') = 0)");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("PRINT('The fulltext feature is not installed.')");

                    Indent--;
                    WriteLine("END");

                    WriteLine("IF(NOT EXISTS(SELECT 0 FROM sys.fulltext_catalogs WHERE is_default = 1))");
                    WriteLine("BEGIN");
                    Indent++;

                    WriteLine("PRINT('No default catalog for fulltext indexes exists.')");

                    Indent--;
                    WriteLine("END");

                    Indent--;
                    WriteLine("END");

                    list.Add(index.PhysName);
                }
            }
        }

        /// <summary>
        /// Handles Exists-flagged indexes that are not fulltext. With the flag set, it drops every
        /// named non-primary index the model does not list, then drops non-XML ones whose
        /// definition differs. After that it creates each missing non-XML index once by name; XML
        /// indexes are left to WriteXMLIndex.
        /// </summary>
        private void WriteIndexes(bool bWithExistCondition)
        {
            IList<Index> indexes = Entity.Indexes.Where(i => !i.IsFullText && i.SQLIndex != null && i.SQLIndex.Exists).ToList();
            if (bWithExistCondition)
            {
                string strMacroIndex = "unknown_" + Entity.SQLEntity.PhysName + "_Index";

                WriteLine("-- Drop all unknown indexes");
                WriteLine("DECLARE curIndexes CURSOR FOR");
                // i.name IS NOT NULL skips the heap row in sys.indexes. XML index names are part
                // of the NOT IN list, so this cursor leaves them in place.
                WriteLine("SELECT i.name FROM sys.indexes i WHERE i.is_primary_key = 0 AND i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') AND i.name IS NOT NULL" +
                          (indexes.Any() ? " AND i.name NOT IN(" + string.Join(", ", indexes.Select(i => "'" + i.PhysName + "'")) + ")" : string.Empty));
                WriteLine();

                WriteLine("DECLARE @" + strMacroIndex + " VARCHAR(MAX)");
                WriteLine("OPEN curIndexes");
                WriteLine("FETCH curIndexes INTO @" + strMacroIndex);
                WriteLine("WHILE(@@FETCH_STATUS = 0)");
                WriteLine("BEGIN");

                Indent++;
                // The drop goes through EXEC because the index name is known only from the cursor
                // at run time.
                WriteLine("EXEC('DROP INDEX [' + @" + strMacroIndex + " + '] ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]');");
                WriteLine("FETCH curIndexes INTO @" + strMacroIndex);
                Indent--;

                WriteLine("END");
                WriteLine("CLOSE curIndexes");
                WriteLine("DEALLOCATE curIndexes");
                if (indexes.Any())
                    WriteLine();

                // Remove obsolete indexes
                foreach (var index in indexes.Where(i => !i.IsXML))
                {
                    // Example: model index IX_Order_Date on [Date] including [State] → the
                    // existing index is dropped unless its uniqueness, filter, key list 'Date',
                    // included list 'State' and clustered type all match.
                    WriteLine("IF EXISTS (SELECT 0 FROM sys.indexes i WHERE i.is_primary_key = 0 AND i.object_id = OBJECT_ID('[" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]') and i.name = '" + index.PhysName + "') AND " +
                              "NOT " + GetIndexCheckConstraint(index.PhysIncludedColumns, index.PhysName, index.PhysColumns, index));
                    WriteLine("BEGIN");
                    Indent++;
                    WriteLine("DROP INDEX [" + index.PhysName + "] ON [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]");
                    Indent--;
                    WriteLine("END");
                }
            }

            // Create indexes that are required
            List<string> list = new List<string>();
            foreach (var index in indexes.Where(i => !i.IsXML))
            {
                if (!list.Any(i => i.Equals(index.PhysName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    if (bWithExistCondition)
                    {
                        // Matching on sys.tables by name alone lets the add run only when a table
                        // with this name exists in some schema.
                        WriteLine(string.Format("IF EXISTS (SELECT 0 FROM sys.tables t WHERE t.name = '{0}') AND NOT EXISTS" +
                                                " (SELECT 0 FROM sys.indexes i WHERE i.is_primary_key = 0 AND i.object_id = " +
                                                "OBJECT_ID('[{2}].[{0}]') AND i.name = '{1}')", Entity.SQLEntity.PhysName, index.PhysName, Entity.SQLEntity.Schema));
                        WriteLine("BEGIN");
                        Indent++;
                    }

                    WriteLine("Print 'Creating index ''" + index.PhysName + "'' on table ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "''.'");
                    // Example: unique, non-clustered, columns Date and State → 'CREATE UNIQUE
                    // NONCLUSTERED INDEX [IX] ON [dbo].[Order] ([Date], [State])'.
                    WriteLine(string.Format("CREATE {4}{0}CLUSTERED INDEX [{1}] ON [{5}].[{2}] ({3})", index.SQLIndex.IsClustered ? string.Empty : "NON", index.PhysName,
                            Entity.SQLEntity.PhysName, string.Join(", ", index.PhysColumns.Select(f => "[" + f + "]")), index.IsUniqueConstraint ? "UNIQUE " : string.Empty,
                            Entity.SQLEntity.Schema));
                    // The extra indent only shifts the optional INCLUDE, WHERE and FILLFACTOR
                    // lines, which continue the same CREATE INDEX statement.
                    Indent++;

                    if (index.PhysIncludedColumns.Any())
                        WriteLine("INCLUDE(" + string.Join(", ", index.PhysIncludedColumns.Select(f => "[" + f + "]")) + ")");

                    if (!string.IsNullOrEmpty(index.SQLIndex.Filter))
                        WriteLine("WHERE " + index.SQLIndex.Filter);

                    if (index.SQLIndex.FillFactor != null)
                        WriteLine("WITH FILLFACTOR = " + GetValue(index.SQLIndex.FillFactor, false));

                    Indent--;

                    if (bWithExistCondition)
                    {
                        Indent--;
                        WriteLine("END");
                    }

                    list.Add(index.PhysName);
                }
            }
        }

        /// <summary>
        /// Checks the table type's columns with the same column comparison used for the table. If
        /// the type is missing or differs, the script drops it and recreates it with the entity's
        /// current column list. This keeps the type's columns the same as the table's.
        /// </summary>
        private void WriteTableType()
        {
            var strTableTypeName = Entity.SQLEntity.PhysName + SQL_TABLE_TYPE_SUFFIX;
            // A table type has its own hidden object in sys.table_types, and its columns are
            // listed in sys.columns under type_table_object_id. That lets
            // WriteCheckFieldDifference compare them like table columns.
            var strSQLObjectID = "(SELECT tt.type_table_object_id FROM sys.table_types tt WHERE tt.name = '" + strTableTypeName + "' AND tt.schema_id = SCHEMA_ID('" + Entity.SQLEntity.Schema + "'))";

            WriteLine("-- Check to update table type");
            WriteLine("IF TYPE_ID('[" + Entity.SQLEntity.Schema + "].[" + strTableTypeName + "]') IS NULL OR NOT (");
            Indent++;
            WriteCheckFieldDifference(strSQLObjectID);
            Indent--;
            WriteLine(")");

            // Start migration
            WriteLine("BEGIN");
            Indent++;

            WriteLine("print 'Table type changed or doesn''t exist. Creating table type ''" + Entity.SQLEntity.Schema + "." + Entity.SQLEntity.PhysName + "TableType''.'");
            WriteLine();

            WriteLine("-- Drop table type");
            // DROP TYPE IF EXISTS needs SQL Server 2016 or later, and the drop fails while any
            // object still uses the type.
            WriteLine("DROP TYPE IF EXISTS" + " [" + Entity.SQLEntity.Schema + "].[" + strTableTypeName + "]");
            WriteLine();

            WriteLine("-- Create table type");
            WriteLine("CREATE TYPE" + " [" + Entity.SQLEntity.Schema + "].[" + strTableTypeName + "] AS TABLE(");
            Indent++;
            // WriteCreateTableFields closes the column list with ')' after the last field, so
            // nothing here writes the closing parenthesis.
            WriteCreateTableFields(strTableTypeName);
            Indent--;
            // The second Indent-- closes the BEGIN opened above, so END lines up with BEGIN.
            Indent--;

            WriteLine("END");
        }

        /// <summary>
        /// Returns an EXISTS that is true only when an index with this name matches the model's
        /// uniqueness, filter, key columns in key order, included columns and clustered or
        /// non-clustered type.
        /// </summary>
        private string GetIndexCheckConstraint(List<string> includeColumns, string strName, List<string> columns, Index index)
        {
            var strSubSelectInner = " AND ISNULL(SUBSTRING((SELECT ', ' + c.name FROM sys.columns c " +
                                    "INNER JOIN sys.index_columns ic ON ic.object_id = c.object_id AND ic.column_id = " +
                                    "c.column_id WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 1 " +
                                    "ORDER BY ic.key_ordinal FOR XML PATH('')), 3, 8000), '')";
            // With no included columns the expected value is '', and ISNULL turns an empty
            // subquery result into '' so the two compare equal.
            strSubSelectInner += " = '" + (!includeColumns.Any() ? string.Empty : string.Join(", ", includeColumns)) + "'";

            // SQL Server stores filter_definition in normalized form, such as '([State]=(1))', so
            // a filter must be modelled in that exact text to compare equal.
            var strFilter = string.IsNullOrEmpty(index.SQLIndex.Filter) ? " AND i.filter_definition IS NULL" : " AND i.filter_definition = '" + index.SQLIndex.Filter.Replace("'", "''") + "'";
            // sys.indexes type 1 is clustered and 2 is non-clustered; is_unique is written as 1 or
            // 0 from IsUniqueConstraint.
            return string.Format("EXISTS (SELECT 0 FROM sys.indexes i WHERE i.is_unique = {5} {6} AND " +
                                 "i.is_primary_key = 0 AND i.object_id = OBJECT_ID('[{7}].[{0}]') AND i.name = '{1}' AND " +
                                 "ISNULL(SUBSTRING((SELECT ', ' + c.name FROM sys.columns c INNER JOIN sys.index_columns ic ON ic.object_id = c.object_id " +
                                 "AND ic.column_id = c.column_id WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0 " +
                                 "ORDER BY ic.key_ordinal FOR XML PATH('')), 3, 8000), '') = '{2}'{3} AND i.type = {4})", Entity.SQLEntity.PhysName,
                                 strName, string.Join(", ", columns), strSubSelectInner, index.SQLIndex.IsClustered ? "1" : "2",
                                 index.IsUniqueConstraint ? "1" : "0", strFilter, Entity.SQLEntity.Schema);
        }

        /// <summary>
        /// Creates a _MIG table with the model's columns and fills it from the old table. It then
        /// drops every foreign key that references the old table, drops the old table and renames
        /// _MIG to the real name. None of the old constraints survive; WriteMigrationScript adds
        /// them again afterwards.
        /// </summary>
        private void WriteMigrateTableScript()
        {
            if (string.IsNullOrWhiteSpace(Entity.SQLEntity.PhysName))
                throw new Exception("Entity '" + Entity.Name + "' has no physical name.");

            // Example: table Order gets the temporary copy Order_MIG in the same schema.
            string strMigrationName = Entity.SQLEntity.PhysName + "_MIG";

            WriteCreateTable(Entity.SQLEntity.Schema, strMigrationName);
            WriteLine();

            WriteLine("-- Migration");
            WriteLine("-- <MIGRATION>");
            // A custom block replaces the generated copy completely, so it must fill the _MIG
            // table on its own.
            if (!string.IsNullOrEmpty(MigrationScriptBlock))
            {
                Write(MigrationScriptBlock);
            }
            else
            {
                // Both the target and the source use the model's column names. Each model column
                // must already exist in the old table for the generated copy to work.
                var fields = Entity.Fields.Where(f => f.SQLField != null && f.SQLField.Exists).ToList();
                var strColumns = string.Join(", ", fields.Select(f => !string.IsNullOrEmpty(f.SQLField.Name) ? "[" + f.SQLField.Name + "]" : "[" + f.Name + "]"));
                // If any column is an identity, IDENTITY_INSERT is switched on for the copy so the
                // old identity values are kept.
                var bIdentity = fields.Any(f => SQLType.Parse(f.SQLField.DataType).Identity == true);
                var strIdentityInsert = "SET IDENTITY_INSERT [" + Entity.SQLEntity.Schema + "].[" + strMigrationName + "]";

                // The SET and the INSERT share one EXEC string because a SET inside EXEC lasts
                // only until that EXEC ends. EXEC also compiles the copy only when it runs, after
                // _MIG exists.
                WriteLine("EXEC('" + (bIdentity ? strIdentityInsert + " ON; " : string.Empty) + "INSERT [" + Entity.SQLEntity.Schema + "].[" + strMigrationName + "] WITH (TABLOCK) (" + strColumns + ")");
                WriteLine("\t  SELECT " + strColumns + " FROM [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "] WITH (HOLDLOCK TABLOCK) OPTION (MAXDOP 1)" +
                          (bIdentity ? "; " + strIdentityInsert + " OFF" : string.Empty) + "')");
            }
            WriteLine("-- </MIGRATION>");
            WriteLine();

            WriteLine("-- Remove all foreign keys to old table (required for drop old table)");
            // DROP TABLE fails while any foreign key references the table, so every referencing
            // key is removed first.
            WriteLine("DECLARE curFKey CURSOR FOR");
            WriteLine("SELECT OBJECT_SCHEMA_NAME(parent_object_id) as schemaname, OBJECT_NAME(parent_object_id) as tablename, name as fkeyname");
            WriteLine("FROM sys.foreign_keys WHERE OBJECT_SCHEMA_NAME(referenced_object_id) = '" + Entity.SQLEntity.Schema + "' AND OBJECT_NAME(referenced_object_id) = '" + Entity.SQLEntity.PhysName + "'");
            WriteLine();

            WriteLine("DECLARE @schema VARCHAR(max)");
            WriteLine("DECLARE @table VARCHAR(max)");
            WriteLine("DECLARE @fkeyname VARCHAR(max)");
            WriteLine("OPEN curFKey");
            WriteLine("FETCH curFKey INTO @schema, @table, @fkeyname");
            WriteLine("WHILE @@FETCH_STATUS = 0");
            WriteLine("BEGIN");
            Indent++;
            WriteLine("EXEC('ALTER TABLE [' + @schema + '].[' + @table + '] DROP CONSTRAINT [' + @fkeyname + ']');");
            WriteLine("FETCH curFKey INTO @schema, @table, @fkeyname");
            Indent--;
            WriteLine("END");
            WriteLine("CLOSE curFKey");
            WriteLine("DEALLOCATE curFKey");
            WriteLine();

            WriteLine("-- Drop old Table");
            // The old data now lives only in _MIG. If the rename below fails, the enclosing
            // TRY/CATCH rolls everything back.
            WriteLine("DROP TABLE [" + Entity.SQLEntity.Schema + "].[" + Entity.SQLEntity.PhysName + "]");
            WriteLine();

            WriteLine("-- Rename migration table");
            // sp_rename takes the schema-qualified _MIG name and the new name without schema.
            WriteLine("EXECUTE sp_rename '[" + Entity.SQLEntity.Schema + "].[" + strMigrationName + "]', '" + Entity.SQLEntity.PhysName + "', 'OBJECT'");
        }

        /// <summary>
        /// Writes only the opening line; WriteCreateTableFields writes the columns and closes the
        /// list with ')' after the last one.
        /// </summary>
        private void WriteCreateTable(string strDBSchema, string strTableName)
        {
            WriteLine("CREATE TABLE [" + strDBSchema + "].[" + strTableName + "](");
            Indent++;
            WriteCreateTableFields(strTableName);
            Indent--;
        }

        /// <summary>
        /// Writes one definition per Exists-flagged field and checks that each field's type can be
        /// parsed. The table name is used only in error messages. With no Exists-flagged fields,
        /// nothing is written and the opening parenthesis stays unclosed.
        /// </summary>
        private void WriteCreateTableFields(string strTableName)
        {
            var iCount = 1;
            var fields = Entity.Fields.Where(f => f.SQLField != null && f.SQLField.Exists).ToList();

            foreach (var field in fields)
            {
                var fieldName = string.IsNullOrEmpty(field.SQLField.Name) ? field.Name : field.SQLField.Name;

                var strnullable = field.SQLField.AllowsNull == true ? "NULL" : "NOT NULL";
                // Example: three fields → the first two end with ',' and the third with ')', which
                // closes CREATE TABLE or CREATE TYPE.
                var strSpacer = iCount == fields.Count ? ")" : ",";

                // An empty type would produce a column with no type, so it is reported with the
                // table and column name.
                if (string.IsNullOrWhiteSpace(field.SQLField.DataType))
                    throw new Exception("Field '" + strTableName + "." + fieldName + "' has no valid type.");

                try
                {
                    // A null result and a parse exception both end in the same message. The inner
                    // exception is caught at once by the catch below and replaced.
                    if (SQLType.Parse(field.SQLField.DataType) == null)
                        throw new Exception("Invalid data type.");
                }
                catch
                {
                    throw new Exception("Field '" + strTableName + "." + fieldName + "' has no valid type. Current type: '" + field.SQLField.DataType + "'.");
                }

                // The type is written as the raw DataType text, not the parsed form. Only
                // AllowsNull == true gives NULL, so a null AllowsNull produces NOT NULL.
                WriteLine("[" + fieldName + "] " + field.SQLField.DataType + " " + strnullable + strSpacer);
                iCount++;
            }
        }
    }
}
