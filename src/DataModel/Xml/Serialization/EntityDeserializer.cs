/*
 * Builds an in-memory Entity graph from a loaded XML entity model document. It reads the first
 * Entity element, then that element's SQL, TM, field, relation and index sections. Deserialize
 * drives the whole pass: each Read helper creates one model object, sets its back-reference to the
 * parent, and reads nested sections through further helpers. Fields must be read before relations
 * and indexes, because relation and index fields are resolved by name against the entity's Fields
 * collection. Attribute access goes through the Get helpers, which turn missing or unparseable
 * values into defaults or null, except required enums, which throw an XmlException carrying the
 * element's line position.
 */
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace GalmeZo.DataModel.Xml.Serialization
{
    internal class EntityDeserializer
    {
        /// <summary>
        /// Both arguments are checked before any parsing. The file name is used only to set the
        /// absolute Path on the entity and on its history entity. Returns null when the document
        /// has no Entity element.
        /// </summary>
        internal static Entity Deserialize(XDocument document, string strEntityModelFile)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (string.IsNullOrWhiteSpace(strEntityModelFile))
            {
                throw new ArgumentNullException(nameof(strEntityModelFile));
            }
            // Descendants searches the whole tree, so the Entity element need not be the root; if
            // several exist, only the first in document order is read.
            XElement element = document.Descendants("Entity").FirstOrDefault();
            if (element is null) return null;
            // Type is read as required, so a missing or unknown value stops deserialization with
            // an XmlException. HistoryType is optional and stays null when it is absent or
            // invalid.
            Entity entity = new Entity
            {
                Name = GetStringAttribute(element, nameof(Entity.Name)),
                Type = GetEnumAttribute<TableType>(element, nameof(Entity.Type), true),
                HistoryType = GetEnumAttribute<HistoryType>(element, nameof(Entity.HistoryType), false),
                ShortDescription = GetStringAttribute(element, nameof(Entity.ShortDescription)),
                Description = GetStringAttribute(element, nameof(Entity.Description)),
                Comment = GetStringAttribute(element, nameof(Entity.Comment)),
                Subsystem = GetStringAttribute(element, nameof(Entity.Subsystem)),
                Path = Path.GetFullPath(strEntityModelFile)
            };
            // SQLEntity and TMEntity are read before fields; ReadTMEntity may rewrite
            // entity.Subsystem.
            entity.SQLEntity = ReadSQLEntity(element, entity);
            entity.TMEntity = ReadTMEntity(element, entity);
            // This order matters: ReadRelations and ReadIndexes look up field names in
            // entity.Fields, which would fail on a null collection if fields were not assigned
            // first.
            entity.Fields = ReadFields(element, entity);
            entity.Relations = ReadRelations(element, entity);
            // Only indexes without History="true" are kept for the main entity.
            entity.Indexes = ReadIndexes(element, entity, false);
            if (entity.HistoryType.HasValue)
            {
                if (entity.HistoryType.Value == HistoryType.SnapshotHistory)
                {
                    // For example, a SnapshotHistory entity whose fields are Id and Name, with no
                    // DelDat field in any letter case, is switched to ClassicSnapshotHistory here,
                    // before the history entity is built.
                    if (!entity.Fields.Any(f => f.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        entity.HistoryType = HistoryType.ClassicSnapshotHistory;
                    }
                }
            }
            // No history entity is built when HistoryType is unset or plain History.
            if (!entity.HistoryType.HasValue || entity.HistoryType.Value == HistoryType.History) return entity;
            // BuildHistoryEntity works on the entity in place, and the result is read back through
            // entity.HistoryEntity, which may stay null.
            HistoryEntityBuilder.BuildHistoryEntity(entity);
            if (entity.HistoryEntity != null)
            {
                entity.HistoryEntity.Path = Path.GetFullPath(strEntityModelFile);
                // History indexes come from the same Entity element. They are filtered to
                // History="true" and resolved against the history entity's own fields.
                entity.HistoryEntity.Indexes = ReadIndexes(element, entity.HistoryEntity, true);
            }
            return entity;
        }

        /// <summary>
        /// Exists is set to true on every SQL- and TM-side object created from XML; IsPKeyClustered
        /// defaults to false when absent.
        /// </summary>
        private static SQLEntity ReadSQLEntity(XElement element, Entity entity)
        {
            XElement element0 = element.Descendants("SQLEntity").FirstOrDefault();
            if (element0 is null) return null;
            return new SQLEntity
            {
                Alias = GetStringAttribute(element0, nameof(SQLEntity.Alias)),
                PhysName = GetStringAttribute(element0, nameof(SQLEntity.PhysName)),
                IsPKeyClustered = GetBooleanAttribute(element0, nameof(SQLEntity.IsPKeyClustered), false),
                Exists = true,
                Entity = entity
            };
        }

        private static TMEntity ReadTMEntity(XElement element, Entity entity)
        {
            XElement element0 = element.Descendants("TMEntity").FirstOrDefault();
            if (element0 is null) return null;
            TMEntity result = new TMEntity
            {
                PKeyType = GetEnumAttribute<PKeyType>(element0, nameof(TMEntity.PKeyType), true),
                QueryEntity = GetStringAttribute(element0, nameof(TMEntity.QueryEntity)),
                Subsystem = GetStringAttribute(element0, nameof(TMEntity.Subsystem)),
                Exists = true,
                Entity = entity
            };
            result.Generate = ReadTMEntityGenerate(element0, result);
            // Subsystem is normalised onto the entity. If the entity has none, the TM value moves
            // to it and is cleared on the TM side; if both match ignoring case, the TM copy is
            // cleared. For example, entity "Sales" with TM "Stock" keeps "Stock" on TMEntity,
            // while entity "Sales" with TM "SALES" leaves TMEntity.Subsystem null.
            if (string.IsNullOrEmpty(entity.Subsystem))
            {
                entity.Subsystem = result.Subsystem;
                result.Subsystem = null;
            }
            else if (entity.Subsystem.Equals(result.Subsystem, StringComparison.InvariantCultureIgnoreCase))
            {
                result.Subsystem = null;
            }
            return result;
        }

        /// <summary>
        /// ValidateDataTable is read from a child element named ValidateTable, since
        /// "ValidateDataTable".Replace("DataT", "T") yields that name; every other setting uses its
        /// property name unchanged.
        /// </summary>
        private static Generate ReadTMEntityGenerate(XElement element, TMEntity tmEntity)
        {
            // Element reads only a direct Generate child, not deeper ones. When it is missing,
            // element0 is null and every setting falls back to its default: NullableTypes false
            // and each generation type Public.
            XElement element0 = element.Element(nameof(Generate));
            return new Generate
            {
                NullableTypes = GetBooleanAttribute(element0?.Element("NullableTypes"), "Enable", false),
                TableModule = GetGenerationType(element0, nameof(Generate.TableModule)),
                PrePersist = GetGenerationType(element0, nameof(Generate.PrePersist)),
                PostPersist = GetGenerationType(element0, nameof(Generate.PostPersist)),
                ValidateDataTable = GetGenerationType(element0, nameof(Generate.ValidateDataTable).Replace("DataT", "T")),
                DataRowValidate = GetGenerationType(element0, nameof(Generate.DataRowValidate)),
                DataRowComplete = GetGenerationType(element0, nameof(Generate.DataRowComplete)),
                DynamicProperty = GetGenerationType(element0, nameof(Generate.DynamicProperty)),
                DynamicExpression = GetGenerationType(element0, nameof(Generate.DynamicExpression)),
                TMEntity = tmEntity
            };
        }

        /// <summary>
        /// Each generation setting is a child element of Generate named after the property, with
        /// its value in a GenerationType attribute. A missing child, a missing attribute or an
        /// unknown value gives Public.
        /// </summary>
        private static GenerationType GetGenerationType(XElement element, string strName)
        {
            return GetEnumAttribute(element?.Element(strName), nameof(GenerationType), GenerationType.Public);
        }

        /// <summary>
        /// Descendants collects Field elements at any depth under the entity element, in document
        /// order.
        /// </summary>
        private static ICollection<Field> ReadFields(XElement element, Entity entity)
        {
            Field[] fields = element.Descendants("Field").Select(e => ReadField(entity, e)).ToArray();
            // Primary key fields are forced to disallow null whatever their AllowsNull attributes
            // say. This applies to the field and, when one was read, to its SQL field.
            foreach (Field field in fields.Where(f => f.IsPrimaryKey))
            {
                field.AllowsNull = false;
                if (field.SQLField != null && field.SQLField.Exists)
                {
                    field.SQLField.AllowsNull = false;
                }
            }
            return fields;
        }

        /// <summary>
        /// Every field attribute is optional: strings stay null, AllowsNull defaults to true,
        /// IsPrimaryKey to false, and integer settings to null when missing or not parseable.
        /// </summary>
        private static Field ReadField(Entity entity, XElement e)
        {
            Field field = new Field
            {
                Name = GetStringAttribute(e, nameof(Field.Name)),
                FormatType = GetStringAttribute(e, nameof(Field.FormatType)),
                MinValueInclusive = GetStringAttribute(e, nameof(Field.MinValueInclusive)),
                MaxValueInclusive = GetStringAttribute(e, nameof(Field.MaxValueInclusive)),
                ShortCaption = GetStringAttribute(e, nameof(Field.ShortCaption)),
                Caption = GetStringAttribute(e, nameof(Field.Caption)),
                Description = GetStringAttribute(e, nameof(Field.Description)),
                DefaultValue = GetStringAttribute(e, nameof(Field.DefaultValue)),
                Comment = GetStringAttribute(e, nameof(Field.Comment)),
                IsPrimaryKey = GetBooleanAttribute(e, nameof(Field.IsPrimaryKey), false),
                AllowsNull = GetBooleanAttribute(e, nameof(Field.AllowsNull), true),
                MinLength = GetIntegerAttribute(e, nameof(Field.MinLength)),
                MaxLength = GetIntegerAttribute(e, nameof(Field.MaxLength)),
                Precision = GetIntegerAttribute(e, nameof(Field.Precision)),
                Scale = GetIntegerAttribute(e, nameof(Field.Scale)),
                Entity = entity
            };
            // Sub-elements are searched only within this Field element, and the first match of
            // each kind is taken.
            field.ADEField = ReadADEField(e, field);
            field.SQLField = ReadSQLField(e, field);
            field.TMField = ReadTMField(e, field);
            return field;
        }

        private static ICollection<Relation> ReadRelations(XElement element, Entity entity)
        {
            return element.Descendants("Relation").Select(e => ReadRelation(e, entity)).ToArray();
        }

        private static Relation ReadRelation(XElement element, Entity entity)
        {
            Relation relation = new Relation
            {
                Name = GetStringAttribute(element, nameof(Relation.Name)),
                RefEntity = GetStringAttribute(element, nameof(Relation.RefEntity)),
                Comment = GetStringAttribute(element, nameof(Relation.Comment)),
                IsForeignKeyConstraint = GetBooleanAttribute(element, nameof(Relation.IsForeignKeyConstraint), false),
                Entity = entity
            };
            relation.SQLRelation = ReadSQLRelation(element, relation);
            relation.TMRelation = ReadTMRelation(element, relation);
            // Relation fields are searched only within this Relation element. Each resolves its
            // Field by name against the owning entity's fields, so a name with no matching field
            // leaves RelationField.Field null.
            relation.Fields = ReadRelationFields(element, relation);
            return relation;
        }

        private static ICollection<Index> ReadIndexes(XElement element, Entity entity, bool bHistory)
        {
            // An index is kept only when its History flag matches bHistory and every one of its
            // IndexField entries resolved to an existing field. An index naming an unknown field
            // is dropped without notice.
            Index[] indexes = element.Descendants("Index").Select(e => ReadIndex(e, entity)).Where(i => i.History == bHistory && i.Fields.All(f => f.Field != null)).ToArray();
            // When nothing is kept, the entity keeps any Indexes it already holds, and a null
            // collection is replaced by an empty list, so the returned collection is never null.
            if (indexes.Length > 0)
            {
                entity.Indexes = indexes;
            }
            return entity.Indexes ?? (entity.Indexes = new List<Index>());
        }

        private static Index ReadIndex(XElement element, Entity entity)
        {
            Index index = new Index
            {
                Name = GetStringAttribute(element, nameof(Index.Name)),
                IsUniqueConstraint = GetBooleanAttribute(element, nameof(Index.IsUniqueConstraint), false),
                IsFullText = GetBooleanAttribute(element, nameof(Index.IsFullText), false),
                IsXML = GetBooleanAttribute(element, nameof(Index.IsXML), false),
                History = GetBooleanAttribute(element, nameof(Index.History), false),
                Comment = GetStringAttribute(element, nameof(Index.Comment)),
                Entity = entity
            };
            // Fields are read before the SQL and TM parts so that the resolvability check in
            // ReadIndexes can inspect them.
            index.Fields = ReadIndexFields(element, index);
            index.SQLIndex = ReadSQLIndex(element, index);
            index.TMIndex = ReadTMIndex(element, index);
            return index;
        }

        private static ADEField ReadADEField(XElement element, Field field)
        {
            XElement element0 = element.Descendants("ADEField").FirstOrDefault();
            if (element0 is null) return null;
            return new ADEField
            {
                Datentyp = GetStringAttribute(element0, nameof(ADEField.Datentyp)),
                RefTab = GetStringAttribute(element0, nameof(ADEField.RefTab)),
                Field = field
            };
        }

        /// <summary>
        /// SQLField.AllowsNull defaults to true independently of the field-level AllowsNull;
        /// ReadFields later overrides it for primary keys.
        /// </summary>
        private static SQLField ReadSQLField(XElement element, Field field)
        {
            XElement element0 = element.Descendants("SQLField").FirstOrDefault();
            if (element0 is null) return null;
            return new SQLField
            {
                Name = GetStringAttribute(element0, nameof(SQLField.Name)),
                DataType = GetStringAttribute(element0, nameof(SQLField.DataType)),
                DefaultValue = GetStringAttribute(element0, nameof(SQLField.DefaultValue)),
                AllowsNull = GetBooleanAttribute(element0, nameof(SQLField.AllowsNull), true),
                ANSIPaddingOff = GetBooleanAttribute(element0, nameof(SQLField.ANSIPaddingOff), false),
                Exists = true,
                Field = field
            };
        }

        /// <summary>
        /// ControlType, MaxEditMode and Alignment are optional enums and stay null when absent or
        /// unparseable; the integer sizes and SortNr stay null likewise.
        /// </summary>
        private static TMField ReadTMField(XElement element, Field field)
        {
            XElement element0 = element.Descendants("TMField").FirstOrDefault();
            if (element0 is null) return null;
            return new TMField
            {
                DisplayFormat = GetStringAttribute(element0, nameof(TMField.DisplayFormat)),
                EditFormat = GetStringAttribute(element0, nameof(TMField.EditFormat)),
                SortFormat = GetStringAttribute(element0, nameof(TMField.SortFormat)),
                ListDataSource = GetStringAttribute(element0, nameof(TMField.ListDataSource)),
                ListValueMember = GetStringAttribute(element0, nameof(TMField.ListValueMember)),
                ListDisplayMember = GetStringAttribute(element0, nameof(TMField.ListDisplayMember)),
                Converter = GetStringAttribute(element0, nameof(TMField.Converter)),
                Expression = GetStringAttribute(element0, nameof(TMField.Expression)),
                SortDirection = GetStringAttribute(element0, nameof(TMField.SortDirection)),
                SuppressFill = GetBooleanAttribute(element0, nameof(TMField.SuppressFill), false),
                AutoPostBack = GetBooleanAttribute(element0, nameof(TMField.AutoPostBack), false),
                ControlType = GetEnumAttribute<ControlType>(element0, nameof(TMField.ControlType), false),
                MaxEditMode = GetEnumAttribute<MaxEditMode>(element0, nameof(TMField.MaxEditMode), false),
                Alignment = GetEnumAttribute<Alignment>(element0, nameof(TMField.Alignment), false),
                CellWidth = GetIntegerAttribute(element0, nameof(TMField.CellWidth)),
                CellHeight = GetIntegerAttribute(element0, nameof(TMField.CellHeight)),
                EditWidth = GetIntegerAttribute(element0, nameof(TMField.EditWidth)),
                EditHeight = GetIntegerAttribute(element0, nameof(TMField.EditHeight)),
                MinCellWidth = GetIntegerAttribute(element0, nameof(TMField.MinCellWidth)),
                MaxCellWidth = GetIntegerAttribute(element0, nameof(TMField.MaxCellWidth)),
                SortNr = GetIntegerAttribute(element0, nameof(TMField.SortNr)),
                Exists = true,
                Field = field
            };
        }

        private static SQLRelation ReadSQLRelation(XElement element, Relation relation)
        {
            XElement element0 = element.Descendants("SQLRelation").FirstOrDefault();
            if (element0 is null) return null;
            // The rules are first read as raw strings. A value that parses as a boolean yields
            // RelationRule.None either way, and any other value is parsed as a RelationRule name,
            // falling back to None.
            string strDeleteRule = GetStringAttribute(element0, nameof(SQLRelation.DeleteRule));
            string strUpdateRule = GetStringAttribute(element0, nameof(SQLRelation.UpdateRule));
            return new SQLRelation
            {
                Name = GetStringAttribute(element0, nameof(SQLRelation.Name)),
                DeleteRule = bool.TryParse(strDeleteRule, out bool bDelNoActionOld) ? bDelNoActionOld ? RelationRule.None : RelationRule.None : GetEnumAttribute<RelationRule>(element0, nameof(SQLRelation.DeleteRule), RelationRule.None),
                UpdateRule = bool.TryParse(strUpdateRule, out bool bUpdateNoActionOld) ? bUpdateNoActionOld ? RelationRule.None : RelationRule.None : GetEnumAttribute<RelationRule>(element0, nameof(SQLRelation.UpdateRule), RelationRule.None),
                Exists = true,
                Relation = relation
            };
        }

        /// <summary>
        /// Unlike the SQL relation, both TM rules default to Cascade when missing or invalid.
        /// </summary>
        private static TMRelation ReadTMRelation(XElement element, Relation relation)
        {
            XElement element0 = element.Descendants("TMRelation").FirstOrDefault();
            if (element0 is null) return null;
            return new TMRelation
            {
                DeleteRule = GetEnumAttribute<RelationRule>(element0, nameof(TMRelation.DeleteRule), RelationRule.Cascade),
                UpdateRule = GetEnumAttribute<RelationRule>(element0, nameof(TMRelation.UpdateRule), RelationRule.Cascade),
                Exists = true,
                Relation = relation
            };
        }

        private static ICollection<RelationField> ReadRelationFields(XElement element, Relation relation)
        {
            return element.Descendants("RelationField").Select(e => ReadRelationField(relation, e)).ToArray();
        }

        private static RelationField ReadRelationField(Relation relation, XElement e)
        {
            RelationField field = new RelationField
            {
                RefField = GetStringAttribute(e, nameof(RelationField.RefField)),
                Relation = relation
            };
            // Field names are matched ignoring case with ordinal comparison, so "custno" resolves
            // a field named "CustNo". With no match, or a missing Field attribute, Field is null.
            field.Field = GetRelationFieldField(GetStringAttribute(e, nameof(RelationField.Field)), field);
            return field;
        }

        /// <summary>
        /// FillFactor stays null when it is absent or not an integer.
        /// </summary>
        private static SQLIndex ReadSQLIndex(XElement element, Index index)
        {
            XElement element0 = element.Descendants("SQLIndex").FirstOrDefault();
            if (element0 is null) return null;
            return new SQLIndex
            {
                Name = GetStringAttribute(element0, nameof(SQLIndex.Name)),
                Filter = GetStringAttribute(element0, nameof(SQLIndex.Filter)),
                IsClustered = GetBooleanAttribute(element0, nameof(SQLIndex.IsClustered), false),
                FillFactor = GetIntegerAttribute(element0, nameof(SQLIndex.FillFactor)),
                FullTextKeyIndex = GetStringAttribute(element0, nameof(SQLIndex.FullTextKeyIndex)),
                Exists = true,
                Index = index
            };
        }

        /// <summary>
        /// TMIndex has no attributes; the presence of the element only marks the index as existing
        /// on the TM side.
        /// </summary>
        private static TMIndex ReadTMIndex(XElement element, Index index)
        {
            XElement element0 = element.Descendants("TMIndex").FirstOrDefault();
            if (element0 is null) return null;
            return new TMIndex
            {
                Exists = true,
                Index = index
            };
        }

        /// <summary>
        /// IndexField elements are collected from anywhere under this Index element.
        /// </summary>
        private static ICollection<IndexField> ReadIndexFields(XElement element, Index index)
        {
            return element.Descendants("IndexField").Select(e => ReadIndexField(e, index)).ToArray();
        }

        private static IndexField ReadIndexField(XElement element, Index index)
        {
            IndexField field = new IndexField
            {
                IsInclude = GetBooleanAttribute(element, nameof(IndexField.IsInclude), false),
                Options = GetStringAttribute(element, nameof(IndexField.Options)),
                Index = index
            };
            field.Field = GetIndexFieldField(GetStringAttribute(element, nameof(IndexField.Field)), field);
            return field;
        }

        /// <summary>
        /// Relies on Relation.Entity.Fields being assigned; if several field names differ only by
        /// case, the first one wins.
        /// </summary>
        private static Field GetRelationFieldField(string strField, RelationField relationField)
        {
            return relationField.Relation.Entity.Fields.FirstOrDefault(row => string.Equals(row.Name, strField, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Same lookup as for relations, but through the index's entity, which is the history
        /// entity when history indexes are read.
        /// </summary>
        private static Field GetIndexFieldField(string strField, IndexField indexField)
        {
            return indexField.Index.Entity.Fields.FirstOrDefault(row => string.Equals(row.Name, strField, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case. Anything else, such as "1"
        /// or "yes", gives bDefault, and so does a missing attribute.
        /// </summary>
        private static bool GetBooleanAttribute(XElement element, string strName, bool bDefault)
        {
            string strValue = GetStringAttribute(element, strName);
            return string.IsNullOrEmpty(strValue) || !bool.TryParse(strValue, out bool bValue) ? bDefault : bValue;
        }

        /// <summary>
        /// Optional-enum form: it calls the nullable overload with bRequired false, so it never
        /// throws, and substitutes defaultValue for null.
        /// </summary>
        private static T GetEnumAttribute<T>(XElement element, string strName, T defaultValue) where T : struct
        {
            return GetEnumAttribute<T>(element, strName, false) ?? defaultValue;
        }

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings, so "5" parses
        /// even if no member has that value.
        /// </summary>
        private static T? GetEnumAttribute<T>(XElement element, string strName, bool bRequired) where T : struct
        {
            string strValue = GetStringAttribute(element, strName);
            T? value = null;
            if (!string.IsNullOrEmpty(strValue))
            {
                if (!Enum.TryParse(strValue, out T enumValue))
                {
                    if (!bRequired) return null;
                }
                else
                {
                    value = enumValue;
                }
            }
            // A required attribute that is missing, empty or unparseable falls through to the
            // throw; an optional one returns null.
            if (value.HasValue) return value.Value;
            if (!bRequired) return null;
            // Line numbers are available because EntityModelReader loads with
            // LoadOptions.SetLineInfo. When element itself is null, line and position are reported
            // as 0.
            IXmlLineInfo lineInfo = element;
            throw new XmlException("Attribute '" + strName + "' must be specified and of type '" + typeof(T).Name + "'.", null, lineInfo?.LineNumber ?? 0, lineInfo?.LinePosition ?? 0);
        }

        /// <summary>
        /// Missing, empty or non-integer values all yield nDefault, which is null for every caller
        /// here. For example, "12" gives 12 and "12.5" gives null.
        /// </summary>
        private static int? GetIntegerAttribute(XElement element, string strName, int? nDefault = null)
        {
            string strValue = GetStringAttribute(element, strName);
            int? value = null;
            if (!string.IsNullOrEmpty(strValue))
            {
                if (!int.TryParse(strValue, out int iValue))
                {
                    return nDefault;
                }
                value = iValue;
            }
            return value ?? nDefault;
        }

        /// <summary>
        /// Null-safe on both the element and the attribute, so callers can pass a missing child
        /// element. An attribute that is present but empty returns an empty string, not null.
        /// </summary>
        private static string GetStringAttribute(XElement element, string strName)
        {
            return element?.Attribute(strName)?.Value;
        }
    }
}
