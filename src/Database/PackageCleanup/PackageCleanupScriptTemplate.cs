using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalmeZo.DataModel.Model;
using GalmeZo.SQLObjects.Common;
using GalmeZo.SQLObjects.Model;

namespace GalmeZo.Database.PackageCleanup
{
    /// <summary>
    /// Runtime text template (in the form of a preprocessed T4 template) of the script that removes
    /// the database objects of one package: its sql objects, the foreign keys on and to its tables,
    /// its tables and its open row in the version table. Entities and sql objects that are also
    /// defined by another package are only listed as comments.
    /// </summary>
    public partial class PackageCleanupScriptTemplate : PackageCleanupScriptTemplateBase
    {
        /// <summary>
        /// Sql objects are dropped in this order: triggers and view indexes first, functions last,
        /// because views may be bound to functions.
        /// </summary>
        private static readonly SQLObjectType[] SQLOBJECT_DROP_ORDER = { SQLObjectType.Trigger, SQLObjectType.ViewIndex, SQLObjectType.View, SQLObjectType.StoredProcedure, SQLObjectType.Function };

        public string PackageId { get; set; }

        public ICollection<SQLObject> SQLObjects { get; set; }

        public ICollection<Entity> Entities { get; set; }

        public IDictionary<Entity, ICollection<Entity>> IgnoredEntities { get; set; }

        public IDictionary<SQLObject, ICollection<SQLObject>> IgnoredSQLObjects { get; set; }

        public virtual string TransformText()
        {
            var sqlObjects = (SQLObjects ?? new List<SQLObject>()).OrderBy(s => Array.IndexOf(SQLOBJECT_DROP_ORDER, s.Type)).ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var tables = (Entities ?? new List<Entity>()).Where(e => e.SQLEntity != null && !string.IsNullOrWhiteSpace(e.SQLEntity.PhysName)).OrderBy(e => e.SQLEntity.PhysName, StringComparer.OrdinalIgnoreCase).ToList();

            this.Write("-- Cleanup script for the database objects of package '");
            this.Write(this.ToStringHelper.ToStringWithCulture(Comment(PackageId)));
            this.Write("'.\r\n-- Sql objects: ");
            this.Write(this.ToStringHelper.ToStringWithCulture(sqlObjects.Count));
            this.Write(", tables: ");
            this.Write(this.ToStringHelper.ToStringWithCulture(tables.Count));
            this.Write(".\r\n");

            if (IgnoredEntities != null && IgnoredEntities.Any())
            {
                this.Write("--\r\n-- Entities that are not dropped, because they are also defined by another package:\r\n");
                foreach (var ignored in IgnoredEntities)
                {
                    this.Write("--   ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(ignored.Key.Name + (ignored.Key.SQLEntity != null ? " (" + ignored.Key.SQLEntity.PhysName + ")" : string.Empty))));
                    this.Write(": ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(string.Join(", ", (ignored.Value ?? new List<Entity>()).Select(e => e.PackageId + " " + e.Path)))));
                    this.Write("\r\n");
                }
            }

            if (IgnoredSQLObjects != null && IgnoredSQLObjects.Any())
            {
                this.Write("--\r\n-- Sql objects that are not dropped, because they are also defined by another package:\r\n");
                foreach (var ignored in IgnoredSQLObjects)
                {
                    this.Write("--   ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(ignored.Key.Name + " (" + ignored.Key.Type + ")")));
                    this.Write(": ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(string.Join(", ", (ignored.Value ?? new List<SQLObject>()).Select(s => s.PackageId + " " + s.File)))));
                    this.Write("\r\n");
                }
            }

            if (sqlObjects.Any())
            {
                this.Write("\r\n-- Sql objects\r\n");
                foreach (var sqlObject in sqlObjects)
                {
                    this.Write("\r\n-- ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(sqlObject.Type + " " + sqlObject.Name)));
                    this.Write("\r\n");
                    this.Write(this.ToStringHelper.ToStringWithCulture(sqlObject.DropDefinition));
                    this.Write("\r\n");
                }
            }

            if (tables.Any())
            {
                this.Write("\r\n-- Foreign keys of the tables and foreign keys of other tables referencing them\r\nDECLARE @Tables TABLE ([ObjectId] int NOT NULL PRIMARY KEY)\r\nINSERT INTO @Tables ([ObjectId])\r\nSELECT DISTINCT OBJECT_ID(t.[Name], N'U') FROM (VALUES\r\n");
                for (int i = 0; i < tables.Count; i++)
                {
                    this.Write("    (");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Literal(QuoteName(tables[i].SQLEntity.Schema) + "." + QuoteName(tables[i].SQLEntity.PhysName))));
                    this.Write(i < tables.Count - 1 ? "),\r\n" : ")\r\n");
                }
                this.Write(@") AS t([Name])
WHERE OBJECT_ID(t.[Name], N'U') IS NOT NULL

DECLARE @SQL nvarchar(max) = N''
SELECT @SQL = @SQL + N'ALTER TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(fk.[parent_object_id])) + N'.' + QUOTENAME(OBJECT_NAME(fk.[parent_object_id])) + N' DROP CONSTRAINT ' + QUOTENAME(fk.[name]) + N';' + NCHAR(13) + NCHAR(10)
FROM sys.foreign_keys fk
WHERE fk.[parent_object_id] IN (SELECT [ObjectId] FROM @Tables) OR fk.[referenced_object_id] IN (SELECT [ObjectId] FROM @Tables)

IF LEN(@SQL) > 0
BEGIN
    EXEC sp_executesql @SQL
END
GO

-- Tables
");
                foreach (var entity in tables)
                {
                    var strTable = QuoteName(entity.SQLEntity.Schema) + "." + QuoteName(entity.SQLEntity.PhysName);
                    this.Write("\r\n-- Entity ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Comment(entity.Name + (string.IsNullOrEmpty(entity.File) ? string.Empty : " (" + entity.File + ")"))));
                    this.Write("\r\nIF OBJECT_ID(");
                    this.Write(this.ToStringHelper.ToStringWithCulture(Literal(strTable)));
                    this.Write(", N'U') IS NOT NULL\r\nBEGIN\r\n    DROP TABLE ");
                    this.Write(this.ToStringHelper.ToStringWithCulture(strTable));
                    this.Write("\r\nEND\r\nGO\r\n");
                }
            }

            this.Write("\r\n-- Version of the package\r\nIF OBJECT_ID(N'[dbo].[adnVersion]', N'U') IS NOT NULL\r\nBEGIN\r\n    DECLARE @PackageId varchar(255) = ");
            this.Write(this.ToStringHelper.ToStringWithCulture(Literal(PackageId)));
            this.Write(@"
    UPDATE [dbo].[adnVersion] SET [UpdDat] = SYSDATETIME(), [UpdUsr] = SUBSTRING(SUSER_SNAME(), 1, 10), [DelDat] = SYSDATETIME() WHERE [PackageId] = @PackageId AND [DelDat] = '99991231'
END
GO
");
            return this.GenerationEnvironment.ToString();
        }

        /// <summary>
        /// Quoted identifier: ] is doubled inside the brackets.
        /// </summary>
        private static string QuoteName(string strName)
        {
            return "[" + (strName ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Unicode string literal: ' is doubled.
        /// </summary>
        private static string Literal(string strValue)
        {
            return "N'" + (strValue ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// Text for a line comment: line breaks would end the comment.
        /// </summary>
        private static string Comment(string strValue)
        {
            return (strValue ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
        }
    }

    #region Base class

    /// <summary>
    /// Base class of the text template, as a preprocessed T4 template has it.
    /// </summary>
    public class PackageCleanupScriptTemplateBase
    {
        private StringBuilder generationEnvironmentField;
        private ToStringInstanceHelper toStringHelperField = new ToStringInstanceHelper();

        /// <summary>
        /// The string builder that generation-time code is using to assemble generated output
        /// </summary>
        protected StringBuilder GenerationEnvironment
        {
            get
            {
                if (this.generationEnvironmentField == null)
                {
                    this.generationEnvironmentField = new StringBuilder();
                }
                return this.generationEnvironmentField;
            }
            set
            {
                this.generationEnvironmentField = value;
            }
        }

        /// <summary>
        /// Helper to produce culture-oriented representation of an object as a string
        /// </summary>
        public ToStringInstanceHelper ToStringHelper
        {
            get
            {
                return this.toStringHelperField;
            }
        }

        /// <summary>
        /// Write text directly into the generated output
        /// </summary>
        public void Write(string textToAppend)
        {
            if (string.IsNullOrEmpty(textToAppend))
            {
                return;
            }
            this.GenerationEnvironment.Append(textToAppend);
        }

        /// <summary>
        /// Utility class to produce culture-oriented representation of an object as a string.
        /// </summary>
        public class ToStringInstanceHelper
        {
            private IFormatProvider formatProviderField = System.Globalization.CultureInfo.InvariantCulture;

            /// <summary>
            /// This is called from the compile/run appdomain to convert objects within an expression block to a string
            /// </summary>
            public string ToStringWithCulture(object objectToConvert)
            {
                if (objectToConvert == null)
                {
                    return string.Empty;
                }

                System.Reflection.MethodInfo method = objectToConvert.GetType().GetMethod("ToString", new Type[] { typeof(IFormatProvider) });
                if (method == null)
                {
                    return objectToConvert.ToString();
                }
                return (string)method.Invoke(objectToConvert, new object[] { this.formatProviderField });
            }
        }
    }

    #endregion
}
