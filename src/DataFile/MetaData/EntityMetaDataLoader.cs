/*
 * Fills each table of a Container with schema metadata taken from a model repository: columns with
 * ordinal and .NET type, primary key and unique index constraints, and whether a history entity
 * exists. Tables are resolved by physical name, and an unknown name aborts loading with an
 * exception. Foreign keys come in a second pass over all tables, because a relation needs the
 * columns of its target table in the same container, which the first pass loads.
 */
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
    public class EntityMetaDataLoader : IMetaDataLoader
    {
        private IModelRepository Repository { get; }

        public EntityMetaDataLoader(IModelRepository repository)
        {
            // A null repository is rejected here, so later calls never have to check it.
            if (repository == null)
            {
                throw new ArgumentNullException("repository");
            }
            Repository = repository;
        }

        public void LoadMetaData(Container container)
        {
            foreach (Table datContainerTable in container.Tables)
            {
                // Each table is reset before its metadata is loaded again.
                datContainerTable.Reset();
                Entity entity = Repository.ResolveByPhysName(datContainerTable.Name);
                if (entity == null)
                {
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

        private static void LoadColumns(Table table, Entity entity)
        {
            // Ordinals start at 1 and count only fields whose SQL field exists: with fields A, B
            // (not existing) and C, A gets 1 and C gets 2.
            int nOrdinal = 1;
            foreach (Field field in entity.Fields.Where((Field f) => f.SQLField != null && f.SQLField.Exists))
            {
                SQLType sqlType;
                try
                {
                    sqlType = SQLType.Parse(field.SQLField.DataType);
                }
                catch
                {
                    // An unparsable type stops the whole load with a message naming the entity,
                    // the field and its type text.
                    throw new Exception("Field '" + entity.SQLEntity.PhysName + "." + field.PhysName + "' has no valid type. Current type: '" + field.SQLField.DataType + "'.");
                }
                Column column = table.EnsureColumn(field.PhysName, sqlType.Identity);
                int maxLength = -1;
                column.ApplySchemaData(field.PhysName, nOrdinal, SQLType.ConvertToType(sqlType.Type), sqlType.Unicode, sqlType.DateTime2, maxLength);
                nOrdinal++;
            }
        }

        private static void LoadUniqueKeyConstraints(Table table, Entity entity)
        {
            if (entity.SQLEntity != null && entity.SQLEntity.Exists)
            {
                // A primary key is added only when the SQL entity exists and at least one field is
                // marked as key; its columns follow the order of PhysPKeyColumns.
                if (entity.Fields.Any((Field f) => f.IsPrimaryKey))
                {
                    List<Column> keyColumns = new List<Column>();
                    foreach (string strColumn in entity.PhysPKeyColumns)
                    {
                        Column column = table.GetColumn(strColumn);
                        keyColumns.Add(column);
                    }
                    table.AddUniqueKeyConstraint(entity.SQLEntity.PhysPKeyName, true, keyColumns, false);
                }
            }
            // Only indexes that are unique constraints and exist in SQL become constraints, each
            // added with the flag that marks it as not primary.
            foreach (Index index in entity.Indexes.Where((Index i) => i.IsUniqueConstraint && i.SQLIndex != null && i.SQLIndex.Exists))
            {
                List<Column> indexColumns = new List<Column>();
                foreach (string physColumn in index.PhysColumns)
                {
                    Column column = table.GetColumn(physColumn);
                    indexColumns.Add(column);
                }
                table.AddUniqueKeyConstraint(index.PhysName, false, indexColumns, false);
            }
        }

        private static void LoadExistsHistoryTable(Table table, Entity entity)
        {
            if (table != null)
            {
                table.HasHistoryTable = entity.HistoryEntity != null;
            }
        }

        private void LoadForeignKeyConstraints(Table table, Container container)
        {
            // The entity is resolved again by physical name; the first pass has already thrown for
            // any name the repository did not resolve.
            foreach (Relation relation in Repository.ResolveByPhysName(table.Name).Relations.Where((Relation r) => r.SQLRelation != null && r.SQLRelation.Exists))
            {
                Entity refEntity = Repository.Resolve(relation.RefEntity);
                if (refEntity != null)
                {
                    // Relations whose target table is not in this container are skipped, so
                    // foreign keys only link tables loaded together.
                    Table refTable = container.FindTable(refEntity.SQLEntity.PhysName);
                    if (refTable != null)
                    {
                        List<Column> columns = new List<Column>();
                        List<Column> refColumns = new List<Column>();
                        foreach (RelationField field in relation.Fields)
                        {
                            Column column = table.GetColumn(field.Field.PhysName);
                            columns.Add(column);
                            // A referenced field missing from the model drops the whole relation
                            // by clearing refTable, so no partial foreign key is built.
                            Field refField = refEntity.Fields.FirstOrDefault((Field f) => f.Name == field.RefField);
                            if (refField == null)
                            {
                                refTable = null;
                                break;
                            }
                            Column refColumn = refTable.GetColumn(refField.PhysName);
                            // A referenced column absent from the target table also drops the
                            // whole relation, so both lists always match in length.
                            if (refColumn != null)
                            {
                                refColumns.Add(refColumn);
                            }
                            else
                            {
                                refTable = null;
                                break;
                            }
                        }
                        // A relation without fields leaves both lists empty and adds no
                        // constraint.
                        if (refTable != null && columns.Any() && refColumns.Any())
                        {
                            table.AddForeignKeyConstraint(relation.PhysName, columns, refTable, refColumns);
                        }
                    }
                }
            }
        }
    }
}
