using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.DataFile.Model;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;

namespace GalmeZo.DataFile.MetaData
{
    /// <summary>
    /// Fills a container's tables with column, unique-key, history and foreign-key metadata
    /// resolved from the data model by physical table name.
    /// </summary>
    public class EntityMetaDataLoader : IMetaDataLoader
    {
        private IModelRepository Repository { get; }

        public EntityMetaDataLoader(IModelRepository repository)
        {
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }
            Repository = repository;
        }

        /// <summary>
        /// Runs in two passes: every table gets its columns and keys first, so foreign keys in the
        /// second pass can find referenced columns in any table of the container, whatever the
        /// order of tables.
        /// </summary>
        public void LoadMetaData(Container container)
        {
            foreach (Table datContainerTable in container.Tables)
            {
                // Reset clears metadata from an earlier load, so loading the same container twice
                // does not add constraints twice.
                datContainerTable.Reset();
                Entity entity = Repository.ResolveByPhysName(datContainerTable.Name);
                if (entity == null)
                {
                    // A table with no entity in the model stops the whole load; nothing after it
                    // in the list is processed.
                    throw new Exception("Unknown table '" + datContainerTable.Name + "'.");
                }
                LoadColumns(datContainerTable, entity);
                LoadUniqueKeyConstraints(datContainerTable, entity);
                LoadExistsHistoryTable(datContainerTable, entity);
            }
            foreach (Table datContainerTable2 in container.Tables)
            {
                LoadForeignKeyConstraints(datContainerTable2, container);
            }
        }

        /// <summary>
        /// Only fields with an existing SQL field become columns, and ordinals count from 1 in
        /// model field order, skipping fields that are left out.
        /// </summary>
        private static void LoadColumns(Table table, Entity entity)
        {
            int num = 1;
            foreach (Field item in entity.Fields.Where((Field f) => f.SQLField != null && f.SQLField.Exists))
            {
                SQLType sQLType;
                try
                {
                    sQLType = SQLType.Parse(item.SQLField.DataType);
                }
                catch
                {
                    // The parse error is replaced, so the message carries the table, field and raw
                    // type text instead of the parser's own exception.
                    throw new Exception("Field '" + entity.SQLEntity.PhysName + "." + item.PhysName + "' has no valid type. Current type: '" + item.SQLField.DataType + "'.");
                }
                Column obj = table.EnsureColumn(item.PhysName, sQLType.Identity);
                // Always -1 here, so no length limit is taken from the model at this point.
                int maxLength = -1;
                obj.ApplySchemaData(item.PhysName, num, SQLType.ConvertToType(sQLType.Type), sQLType.Unicode, sQLType.DateTime2, maxLength);
                num++;
            }
        }

        /// <summary>
        /// The primary key is added only when the SQL entity exists and at least one field is
        /// marked as key; its columns follow PhysPKeyColumns order, not field order.
        /// </summary>
        private static void LoadUniqueKeyConstraints(Table table, Entity entity)
        {
            if (entity.SQLEntity != null && entity.SQLEntity.Exists)
            {
                if (entity.Fields.Any((Field f) => f.IsPrimaryKey))
                {
                    List<Column> list = new List<Column>();
                    foreach (string item in entity.PhysPKeyColumns)
                    {
                        Column column = table.GetColumn(item);
                        list.Add(column);
                    }
                    table.AddUniqueKeyConstraint(entity.SQLEntity.PhysPKeyName, true, list, false);
                }
            }
            // Unique indexes are added as non-primary unique keys, and only when their SQL index
            // exists.
            foreach (Index item2 in entity.Indexes.Where((Index i) => i.IsUniqueConstraint && i.SQLIndex != null && i.SQLIndex.Exists))
            {
                List<Column> list2 = new List<Column>();
                foreach (string physColumn in item2.PhysColumns)
                {
                    Column column2 = table.GetColumn(physColumn);
                    list2.Add(column2);
                }
                table.AddUniqueKeyConstraint(item2.PhysName, false, list2, false);
            }
        }

        private static void LoadExistsHistoryTable(Table table, Entity entity)
        {
            if (table != null)
            {
                table.HasHistoryTable = entity.HistoryEntity != null;
            }
        }

        /// <summary>
        /// Adds a foreign key only when the referenced entity's table is in the same container;
        /// references to tables outside the load are skipped.
        /// </summary>
        private void LoadForeignKeyConstraints(Table table, Container container)
        {
            foreach (Relation item in Repository.ResolveByPhysName(table.Name).Relations.Where((Relation r) => r.SQLRelation != null && r.SQLRelation.Exists))
            {
                Entity entity = Repository.Resolve(item.RefEntity);
                if (entity != null)
                {
                    Table table2 = container.FindTable(entity.SQLEntity.PhysName);
                    if (table2 != null)
                    {
                        List<Column> list = new List<Column>();
                        List<Column> list2 = new List<Column>();
                        foreach (RelationField field in item.Fields)
                        {
                            Column column = table.GetColumn(field.Field.PhysName);
                            list.Add(column);
                            // A referenced field missing from the model drops the whole relation
                            // by clearing table2, so no partial foreign key is built.
                            Field field2 = entity.Fields.FirstOrDefault((Field f) => f.Name == field.RefField);
                            if (field2 == null)
                            {
                                table2 = null;
                                break;
                            }
                            Column column2 = table2.GetColumn(field2.PhysName);
                            // A referenced column absent from the target table also drops the
                            // whole relation, so both lists always match in length.
                            if (column2 != null)
                            {
                                list2.Add(column2);
                            }
                            else
                            {
                                table2 = null;
                                break;
                            }
                        }
                        if (table2 != null && list.Any() && list2.Any())
                        {
                            table.AddForeignKeyConstraint(item.PhysName, list, table2, list2);
                        }
                    }
                }
            }
        }
    }
}
