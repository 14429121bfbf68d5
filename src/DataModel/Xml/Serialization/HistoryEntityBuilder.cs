/*
 * Builds a companion history entity for an entity whose HistoryType is set and is not History, and
 * links the pair through HistoryEntity and SnapshotEntity. BuildHistoryEntity clones the entity
 * and then derives the TM part, SQL part, fields, relations and indexes in that order, because
 * each helper reads what the earlier steps stored on the copy. Each cloned or newly made part has
 * its back-reference pointed at its new owner. The CrtDat column is made a key last, after the
 * relations and indexes have taken their key field lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;

namespace GalmeZo.DataModel.Xml.Serialization
{
    internal class HistoryEntityBuilder
    {
        /// <summary>
        /// DelDat and CrtDat are compared ignoring case; HISTORY_SUFFIX is appended to the entity
        /// name, the PhysName and a non-empty Alias.
        /// </summary>
        private const string DELDAT = "DelDat";
        private const string CRTDAT = "CrtDat";
        private const string HISTORY_SUFFIX = "Hst";

        internal static void BuildHistoryEntity(Entity entity)
        {
            // Null and History produce no companion. Because the copy's HistoryType is cleared
            // below, calling this on a history entity also returns here.
            if (entity.HistoryType == null || entity.HistoryType == HistoryType.History)
                return;

            // Entity.Clone copies only the descriptive scalar members and Path, so the helpers
            // below rebuild every part and collection; PackageId and Overridden are not carried
            // over.
            var histEntity = entity.Clone();

            histEntity.Name = entity.Name + HISTORY_SUFFIX;
            histEntity.HistoryType = null;
            histEntity.TMEntity = CreateHistoryTMEntity(histEntity, entity);
            histEntity.SQLEntity = CreateHistorySQLEntity(histEntity, entity);
            histEntity.Fields = CreateHistoryFields(histEntity, entity);
            histEntity.Relations = CreateHistoryRelations(histEntity, entity);
            // Indexes are built after Fields and SQLEntity because both index builders read the
            // copy's fields and its RelationIndexName.
            histEntity.Indexes = CreateHistoryIndexes(histEntity);
            // Runs after relations and indexes, so their key field lists hold only the keys copied
            // from the source. A CrtDat column that was not a key there becomes one only now.
            MarkCrtDatFieldAsPrimaryKey(histEntity);

            histEntity.SnapshotEntity = entity;
            entity.HistoryEntity = histEntity;

        }

        private static TMEntity CreateHistoryTMEntity(Entity hstEntity, Entity entity)
        {
            if (entity.TMEntity == null)
            {
                return null;
            }

            var tmEntity = entity.TMEntity.Clone();
            tmEntity.Entity = hstEntity;
            return tmEntity;
        }

        private static SQLEntity CreateHistorySQLEntity(Entity hstEntity, Entity entity)
        {

            if (entity.SQLEntity == null)
                return null;

            var sqlEntity = entity.SQLEntity.Clone();
            sqlEntity.Entity = hstEntity;

            // Example: PhysName "Order" becomes "OrderHst". A blank Alias stays blank, so the
            // history table, like its original, is named by its PhysName ("OrderHst_P").
            sqlEntity.PhysName = sqlEntity.PhysName + HISTORY_SUFFIX;
            sqlEntity.Alias = string.IsNullOrEmpty(sqlEntity.Alias) ? sqlEntity.Alias : sqlEntity.Alias + HISTORY_SUFFIX;

            return sqlEntity;
        }

        /// <summary>
        /// Copies each source field and, for the classic and trigger snapshot types, appends a
        /// DelDat column when the copy has no physical one; null source Fields give null.
        /// </summary>
        private static ICollection<Field> CreateHistoryFields(Entity hstEntity, Entity entity)
        {
            if (entity.Fields == null)
                return null;

            var hstFields = new System.Collections.ObjectModel.Collection<Field>();

            foreach (var field in entity.Fields)
            {
                hstFields.Add(CreateHistoryField(hstEntity, field));
            }

            // Only these two types gain a DelDat column. For SnapshotHistory the column has to
            // come from the source, and CreateHistoryRelations adds its foreign key only then.
            if (entity.HistoryType == HistoryType.ClassicSnapshotHistory || entity.HistoryType == HistoryType.TriggerSnapshotHistory)
            {
                // A field counts as DelDat only if its SQLField exists and its physical name, or
                // the field name when the physical name is null, equals DelDat; an empty physical
                // name matches neither.
                if (!hstFields.Any(f => f.SQLField != null && f.SQLField.Exists &&
                    ((f.SQLField.Name != null && f.SQLField.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)) ||
                    (f.SQLField.Name == null && f.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)))))
                {
                    hstFields.Add(AddDelDatField(hstEntity));
                }
            }

            return hstFields;
        }

        /// <summary>
        /// Field.Clone copies scalar members only, so each of the three parts is cloned separately
        /// and its Field back-reference is set to the copy.
        /// </summary>
        private static Field CreateHistoryField(Entity hstEntity, Field field)
        {
            var hstField = field.Clone();
            hstField.Entity = hstEntity;

            if (field.ADEField != null)
            {
                hstField.ADEField = field.ADEField.Clone();
                hstField.ADEField.Field = hstField;
            }

            if (field.SQLField != null)
            {
                hstField.SQLField = field.SQLField.Clone();
                hstField.SQLField.Field = hstField;
            }

            if (field.TMField != null)
            {
                hstField.TMField = field.TMField.Clone();
                hstField.TMField.Field = hstField;
            }

            return hstField;
        }

        /// <summary>
        /// Checks the source's fields, not the copy's, so a DelDat column added by
        /// CreateHistoryFields never leads to the foreign key; any other case returns an empty
        /// collection.
        /// </summary>
        private static ICollection<Relation> CreateHistoryRelations(Entity hstEntity, Entity entity)
        {
            var hstRelations = new System.Collections.ObjectModel.Collection<Relation>();

            if (entity.HistoryType == HistoryType.SnapshotHistory)
            {
                if (entity.Fields.Any(f => f.SQLField != null && f.SQLField.Exists &&
                    ((f.SQLField.Name != null && f.SQLField.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)) ||
                    (f.SQLField.Name == null && f.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)))))
                {
                    hstRelations.Add(CreateHistorySnapshotForeignKeyConstraint(hstEntity, entity));
                }
            }

            return hstRelations;
        }

        /// <summary>
        /// Always two indexes: unique constraint _1 on the key fields plus DelDat, and plain index
        /// _2 on CrtDat, DelDat and, for a nonclustered key, the key fields.
        /// </summary>
        private static ICollection<Index> CreateHistoryIndexes(Entity hstEntity)
        {
            return new System.Collections.ObjectModel.Collection<Index>
            {
                CreatePKeyDelDatUniqueConstraint(hstEntity),
                CreateCrtDatDelDatIndex(hstEntity)
            };
        }

        /// <summary>
        /// The new column has no SQLField name, so the DelDat match uses the field name and
        /// PhysName falls back to it as well; it is not a key and has no TM column.
        /// </summary>
        private static Field AddDelDatField(Entity entity)
        {
            var field = new Field
            {
                Name = DELDAT,
                FormatType = "GalmeZo.Common.StdDelDat",
                IsPrimaryKey = false,
                AllowsNull = false,
                Entity = entity,
                SQLField = new SQLField { DataType = "datetime2", Exists = true, AllowsNull = false },
                ADEField = new ADEField { Datentyp = "LogDatum" },
                TMField = new TMField { Exists = false }
            };

            field.SQLField.Field = field;
            field.ADEField.Field = field;
            field.TMField.Field = field;
            return field;
        }

        /// <summary>
        /// Example: copy "OrderHst" with an existing SQLEntity PhysName "T_OrderHst", no Alias and
        /// key Id gives "OrderHst_1", with SQL name "T_OrderHst_1", on Id and then DelDat.
        /// </summary>
        private static Index CreatePKeyDelDatUniqueConstraint(Entity hstEntity)
        { 
            var index = new Index
            {
                Name = hstEntity.Name + "_1",
                IsUniqueConstraint = true,
                Entity = hstEntity,
                IsDefaultIndex = true,
                SQLIndex = new SQLIndex
                {
                    Name = hstEntity.RelationIndexName + "_1",
                    IsClustered = false,
                    Exists = true
                },
                TMIndex = new TMIndex { Exists = false },
                Fields = new System.Collections.ObjectModel.Collection<IndexField>()
            };

            index.SQLIndex.Index = index;
            index.TMIndex.Index = index;

            // Key flags come from the copy, which Field.Clone carried over from the source; CrtDat
            // is not yet marked at this point.
            foreach (var field in hstEntity.Fields.Where(f => f.IsPrimaryKey && f.SQLField != null && f.SQLField.Exists))
            {
                var indexField = new IndexField
                {
                    Field = field,
                    Index = index
                };

                index.Fields.Add(indexField);
            }

            {
                // DelDat is looked up by field name only; if no field matches, this IndexField
                // holds a null Field.
                var indexField = new IndexField
                {
                    Field = hstEntity.Fields.FirstOrDefault(f => f.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)),
                    Index = index
                };

                index.Fields.Add(indexField);
                return index;
            }
        }

        private static Index CreateCrtDatDelDatIndex(Entity hstEntity)
        {
            var index = new Index
            {
                Name = hstEntity.Name + "_2",
                IsUniqueConstraint = false,
                Entity = hstEntity,
                IsDefaultIndex = true,
                SQLIndex = new SQLIndex
                {
                    Name = hstEntity.RelationIndexName + "_2",
                    IsClustered = false,
                    Exists = true
                },
                TMIndex = new TMIndex { Exists = false },
                Fields = new System.Collections.ObjectModel.Collection<IndexField>()
            };

            index.SQLIndex.Index = index;
            index.TMIndex.Index = index;

            // CrtDat and DelDat are found by field name, first match only; a missing one leaves a
            // null Field in the index.
            var indexField = new IndexField
            {
                Field = hstEntity.Fields.FirstOrDefault(f => f.Name.Equals(CRTDAT, StringComparison.InvariantCultureIgnoreCase)),
                Index = index
            };

            var indexField2 = new IndexField
            {
                Field = hstEntity.Fields.FirstOrDefault(f => f.Name.Equals(DELDAT, StringComparison.InvariantCultureIgnoreCase)),
                Index = index
            };

            index.Fields.Add(indexField);
            index.Fields.Add(indexField2);

            // With a clustered primary key the index stops at CrtDat and DelDat; otherwise the key
            // fields follow, giving for example CrtDat, DelDat, Id.
            if (hstEntity.SQLEntity.IsPKeyClustered)
                return index;

            foreach (var field in hstEntity.Fields.Where(f => f.IsPrimaryKey && f.SQLField != null && f.SQLField.Exists))
            {
                var pKeyIndexField = new IndexField
                {
                    Field = field,
                    Index = index
                };

                index.Fields.Add(pKeyIndexField);
            }

            return index;
        }

        private static Relation CreateHistorySnapshotForeignKeyConstraint(Entity hstEntity, Entity entity)
        {
            // Example: source "Order" with RelationIndexName "T_Order" gives "FK1_OrderHst_Order"
            // and SQL name "T_OrderHst_T_Order_1", referring to the source by its logical Name.
            var relation = new Relation
            {
                Name = "FK1_" + hstEntity.Name + "_" + entity.Name,
                RefEntity = entity.Name,
                IsForeignKeyConstraint = true,
                TMRelation = new TMRelation { Exists = false },
                SQLRelation = new SQLRelation { Name = hstEntity.RelationIndexName + "_" + entity.RelationIndexName + "_1", Exists = true },
                Entity = hstEntity,
                Fields = new System.Collections.ObjectModel.Collection<RelationField>()
            };

            relation.TMRelation.Relation = relation;
            relation.SQLRelation.Relation = relation;

            // Each key field of the copy refers to the same-named field of the source, because the
            // copy's fields keep the source's names.
            foreach (var field in hstEntity.Fields.Where(f => f.IsPrimaryKey && f.SQLField != null && f.SQLField.Exists))
            {
                var relationField = new RelationField
                {
                    Field = field,
                    RefField = field.Name,
                    Relation = relation
                };

                relation.Fields.Add(relationField);
            }

            return relation;
        }

        private static void MarkCrtDatFieldAsPrimaryKey(Entity entity)
        {
            // Matched the same way as DelDat: an existing SQLField whose physical name, or field
            // name when that is null, equals CrtDat. Only the first match is marked, and with no
            // match the keys stay as they are.
            var crtDatField = entity.Fields.FirstOrDefault(f => f.SQLField != null && f.SQLField.Exists && (
                    (f.SQLField.Name != null && f.SQLField.Name.Equals(CRTDAT, StringComparison.InvariantCultureIgnoreCase)) ||
                    (f.SQLField.Name == null && f.Name.Equals(CRTDAT, StringComparison.InvariantCultureIgnoreCase))));

            if (crtDatField == null)
                return;

            crtDatField.IsPrimaryKey = true;
        }
    }
}
