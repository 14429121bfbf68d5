/*
 * Converts an in-memory Entity model into an XML document made of one entity element. That element
 * holds the entity's attributes, optional SQL and TM sub-elements, and lists of field, relation
 * and index elements. Serialize is the entry point and drives a tree of private builders, each
 * turning one model object into an XElement or an attribute list. Optional values go through
 * CreateAttribute, which yields null for null or empty strings. LINQ to XML skips null content, so
 * absent values and missing sub-elements drop out of the output. Flags are written only in their
 * non-default state, which keeps the XML minimal.
 */
using GalmeZo.Common;
using GalmeZo.DataModel.Common;
using GalmeZo.DataModel.Model;
using Index = GalmeZo.DataModel.Model.Index;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using static GalmeZo.DataModel.Xml.Serialization.EntityXmlConstants;

namespace GalmeZo.DataModel.Xml.Serialization
{
    /// <summary>
    /// Holds no state; every member is static and they share only the EntityXmlConstants names
    /// imported above.
    /// </summary>
    internal class EntitySerializer
    {
        /// <summary>
        /// Builds the full document for one entity and throws ArgumentNullException for a null
        /// entity. It may also change the entity passed in, not just read it.
        /// </summary>
        internal static XDocument Serialize(Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            // A SnapshotHistory entity with no field named DelDat is downgraded to
            // ClassicSnapshotHistory. The name check ignores case, so "deldat" also counts. The
            // assignment lands on the caller's object, so the change outlives this call, and it
            // must run before GetEntityAttributes reads HistoryType below.
            if (entity.HistoryType.HasValue && entity.HistoryType.Value == HistoryType.SnapshotHistory)
            {
                if (!entity.Fields.Any(f => f.Name.Equals("DelDat", StringComparison.InvariantCultureIgnoreCase)))
                {
                    // The SnapshotHistory type doesn't support physical deletion.
                    entity.HistoryType = HistoryType.ClassicSnapshotHistory;
                }
            }

            // The XElement constructor ignores null builder results, such as a missing SQL or TM
            // part or a null field list, so the entity element only contains parts that exist.
            // Children appear in the argument order shown.
            return new XDocument(
                new XElement(EntityElements.EntityContainer,
                    new XElement(EntityElements.Entity,
                        GetEntityAttributes(entity),
                        GetSQLEntityElement(entity.SQLEntity),
                        GetTMEntityElement(entity.TMEntity),
                        GetFields(entity),
                        GetRelations(entity),
                        GetIndexes(entity)
                        )
                    )
            );
        }

        /// <summary>
        /// The Name attribute keeps only the file name without its last extension, e.g.
        /// "Customer.xml" becomes "Customer" and "Models/Order.entity.xml" becomes "Order.entity".
        /// HistoryType is written only when it has a value.
        /// </summary>
        private static ICollection<XAttribute> GetEntityAttributes(Entity entity)
        {
            return new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Name, Path.GetFileNameWithoutExtension(entity.Name)),
                CreateAttribute(EntityAttributes.Type, entity.Type.ToString()),
                CreateAttribute(EntityAttributes.HistoryType, entity.HistoryType.HasValue ? entity.HistoryType.ToString() : null),
                CreateAttribute(EntityAttributes.ShortDescription, entity.ShortDescription),
                CreateAttribute(EntityAttributes.Description, entity.Description),
                CreateAttribute(EntityAttributes.Comment, entity.Comment),
                CreateAttribute(EntityAttributes.Subsystem, entity.Subsystem),
            };
        }

        /// <summary>
        /// Returns null, so no element is written, when the SQL part is missing or flagged as not
        /// existing. IsPKeyClustered appears only when true.
        /// </summary>
        private static XElement GetSQLEntityElement(SQLEntity sqlEntity)
        {
            if (sqlEntity == null || !sqlEntity.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Alias, sqlEntity.Alias),
                CreateAttribute(EntityAttributes.PhysName, sqlEntity.PhysName),
                CreateAttribute(EntityAttributes.IsPKeyClustered, sqlEntity.IsPKeyClustered ? TrueString : null)
            };

            return new XElement(EntityElements.SQLEntity, xmlAttributes);
        }

        /// <summary>
        /// Uses the same existence gate as the SQL part. PKeyType is written via ToString, and the
        /// nested Generate element is added only when GetGenerateElement returns one.
        /// </summary>
        private static XElement GetTMEntityElement(TMEntity tmEntity)
        {
            if (tmEntity == null || !tmEntity.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.PKeyType, tmEntity.PKeyType.ToString()),
                CreateAttribute(EntityAttributes.QueryEntity, tmEntity.QueryEntity)
            };

            return new XElement(EntityElements.TMEntity, xmlAttributes, GetGenerateElement(tmEntity.Generate));
        }

        /// <summary>
        /// Returns null unless HasAnyEnabled reports an enabled option, so an all-default Generate
        /// block is left out. Inside, NullableTypes becomes a child element with an Enable
        /// attribute only when true. Each other option becomes a child only when its GenerationType
        /// differs from Default, via the two-argument overload below.
        /// </summary>
        private static XElement GetGenerateElement(Generate generate)
        {
            if (generate == null || !generate.HasAnyEnabled)
            {
                return null;
            }

            var xmlAttributes = new List<XElement>()
            {
                generate.NullableTypes ? new XElement( EntityElements.NullableTypes, CreateAttribute(EntityAttributes.Enable, TrueString)) : null,
                GetGenerateElement(EntityElements.TableModule, generate.TableModule),
                GetGenerateElement(EntityElements.PrePersist,  generate.PrePersist),
                GetGenerateElement(EntityElements.PostPersist, generate.PostPersist),
                GetGenerateElement(EntityElements.ValidateTable, generate.ValidateDataTable),
                GetGenerateElement(EntityElements.DataRowValidate, generate.DataRowValidate),
                GetGenerateElement(EntityElements.DataRowComplete, generate.DataRowComplete),
                GetGenerateElement(EntityElements.DynamicProperty, generate.DynamicProperty),
                GetGenerateElement(EntityElements.DynamicExpression, generate.DynamicExpression)
            };

            return new XElement(EntityElements.Generate, xmlAttributes);
        }

        /// <summary>
        /// Builds one named child that carries the generation type's enum name in a GenerationType
        /// attribute. For example, a non-default PrePersist value yields a PrePersist element with
        /// that name, while Default yields null and no element.
        /// </summary>
        private static XElement GetGenerateElement(string strXMLElement, GenerationType generationType)
        {
            if (generationType == GenerationType.Default)
            {
                return null;
            }

            return new XElement(strXMLElement, CreateAttribute(EntityAttributes.GenerationType, generationType.ToString()));
        }

        /// <summary>
        /// Returns null when the entity or its field list is null, and the caller's XElement
        /// ignores that null. Each field becomes one element with its attributes, followed by
        /// optional ADE, SQL and TM children in that order.
        /// </summary>
        private static ICollection<XElement> GetFields(Entity entity)
        {
            return entity?.Fields?.Select(field =>
                new XElement(EntityElements.Field,
                    GetFieldAttributes(field),
                    GetADEFieldElement(field.ADEField),
                    GetSQLFieldElement(field.SQLField),
                    GetTMFieldElement(field.TMField)
                    ))
                .ToList();
        }

        /// <summary>
        /// Attribute order in the XML follows the order in which attributes are added here.
        /// </summary>
        private static ICollection<XAttribute> GetFieldAttributes(Field field)
        {
            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Name, field.Name),
                CreateAttribute(EntityAttributes.FormatType, field.FormatType),
            };

            // Flags are written only when true. Length, precision and scale values are written
            // whenever they have a value, so a MaxLength of 0 still appears as "0" because only
            // HasValue is checked.
            xmlAttributes.Add(CreateAttribute(EntityAttributes.IsPrimaryKey, field.IsPrimaryKey ? TrueString : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MinValueInclusive, field.MinValueInclusive));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MaxValueInclusive, field.MaxValueInclusive));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MinLength, field.MinLength.HasValue ? field.MinLength.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MaxLength, field.MaxLength.HasValue ? field.MaxLength.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Precision, field.Precision.HasValue ? field.Precision.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Scale, field.Scale.HasValue ? field.Scale.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.ShortCaption, field.ShortCaption));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Caption, field.Caption));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Description, field.Description));
            // AllowsNull is inverted: null or true is the default and produces no attribute, and
            // only an explicit false writes FalseString.
            xmlAttributes.Add(CreateAttribute(EntityAttributes.AllowsNull, field.AllowsNull == null || field.AllowsNull.Value ? null : FalseString));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.DefaultValue, field.DefaultValue));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Comment, field.Comment));

            return xmlAttributes;
        }

        /// <summary>
        /// Written only when the ADE part exists, the owning field's SQL part exists and is flagged
        /// as existing, and at least one of Datentyp and RefTab is non-empty. For example, an ADE
        /// part with both strings empty yields nothing even when the SQL part exists.
        /// </summary>
        private static XElement GetADEFieldElement(ADEField adeField)
        {
            if (adeField?.Field.SQLField == null || !adeField.Field.SQLField.Exists || (string.IsNullOrEmpty(adeField.Datentyp) && string.IsNullOrEmpty(adeField.RefTab)))
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Datentyp, adeField.Datentyp),
                CreateAttribute(EntityAttributes.RefTab, adeField.RefTab)
            };

            return new XElement(EntityElements.ADEField, xmlAttributes);
        }

        /// <summary>
        /// Gated on existence like the other parts. AllowsNull follows the same rule as on the
        /// field itself: null or true means the attribute is omitted.
        /// </summary>
        private static XElement GetSQLFieldElement(SQLField sqlField)
        {
            if (sqlField == null || !sqlField.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>
            {
                CreateAttribute(EntityAttributes.Name, sqlField.Name),
                CreateAttribute(EntityAttributes.DataType, sqlField.DataType)
            };

            xmlAttributes.Add(CreateAttribute(EntityAttributes.AllowsNull, sqlField.AllowsNull == null || sqlField.AllowsNull.Value ? null : FalseString));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.DefaultValue, sqlField.DefaultValue));

            // ANSIPaddingOff is written only for data types that SQLType reports as supporting
            // ANSI padding. On any other type the flag is dropped from the output even when set.
            if (SQLType.SupportsANSIPadding(sqlField.DataType) && sqlField.ANSIPaddingOff)
            {
                xmlAttributes.Add(CreateAttribute(EntityAttributes.ANSIPaddingOff, TrueString));
            }

            return new XElement(EntityElements.SQLField, xmlAttributes);
        }

        private static XElement GetTMFieldElement(TMField tmField)
        {
            if (tmField == null || !tmField.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>
            {
                CreateAttribute(EntityAttributes.DisplayFormat, tmField.DisplayFormat),
                CreateAttribute(EntityAttributes.EditFormat, tmField.EditFormat),
                CreateAttribute(EntityAttributes.SortFormat, tmField.SortFormat),
            };

            // Nullable numeric and enum settings are written via ToString only when they have a
            // value.
            xmlAttributes.Add(CreateAttribute(EntityAttributes.ControlType, tmField.ControlType.HasValue ? tmField.ControlType.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.CellWidth, tmField.CellWidth.HasValue ? tmField.CellWidth.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.CellHeight, tmField.CellHeight.HasValue ? tmField.CellHeight.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.EditWidth, tmField.EditWidth.HasValue ? tmField.EditWidth.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.EditHeight, tmField.EditHeight.HasValue ? tmField.EditHeight.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MinCellWidth, tmField.MinCellWidth.HasValue ? tmField.MinCellWidth.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MaxCellWidth, tmField.MaxCellWidth.HasValue ? tmField.MaxCellWidth.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.MaxEditMode, tmField.MaxEditMode.HasValue ? tmField.MaxEditMode.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Alignment, tmField.Alignment.HasValue ? tmField.Alignment.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.ListDataSource, tmField.ListDataSource));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.ListValueMember, tmField.ListValueMember));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.ListDisplayMember, tmField.ListDisplayMember));
            // SuppressFill and AutoPostBack are written only when explicitly true, and then as
            // lower-case "true" because bool's ToString gives "True". Null and false both omit the
            // attribute.
            xmlAttributes.Add(CreateAttribute(EntityAttributes.SuppressFill, !tmField.SuppressFill.HasValue || !tmField.SuppressFill.Value ? null : tmField.SuppressFill.ToString().ToLower()));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Converter, tmField.Converter));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.AutoPostBack, !tmField.AutoPostBack.HasValue || !tmField.AutoPostBack.Value ? null : tmField.AutoPostBack.ToString().ToLower()));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Expression, tmField.Expression));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.SortNr, tmField.SortNr.HasValue ? tmField.SortNr.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.SortDirection, tmField.SortDirection));

            return new XElement(EntityElements.TMField, xmlAttributes);
        }

        /// <summary>
        /// Returns null for a missing relation list. Each relation element holds its attributes,
        /// optional SQL and TM parts, and one RelationField element per entry in relation.Fields.
        /// Select throws if any relation's Fields is null.
        /// </summary>
        private static ICollection<XElement> GetRelations(Entity entity)
        {
            return entity?.Relations?.Select(relation =>
                new XElement(EntityElements.Relation,
                    GetRelationAttributes(relation),
                    GetSQLRelationElement(relation.SQLRelation),
                    GetTMRelationElement(relation.TMRelation),
                    relation.Fields.Select(field => new XElement(EntityElements.RelationField, GetRelationFieldAttributes(field)))
                    ))
                .ToList();
        }

        private static ICollection<XAttribute> GetRelationAttributes(Relation relation)
        {
            return new List<XAttribute>
            {
                CreateAttribute(EntityAttributes.Name, relation.Name),
                CreateAttribute(EntityAttributes.RefEntity, relation.RefEntity),
                CreateAttribute(EntityAttributes.IsForeignKeyConstraint, relation.IsForeignKeyConstraint ? TrueString : null),
                CreateAttribute(EntityAttributes.Comment, relation.Comment),
            };
        }

        /// <summary>
        /// DeleteRule and UpdateRule are omitted when they equal None, the default on the SQL side.
        /// </summary>
        private static XElement GetSQLRelationElement(SQLRelation sqlRelation)
        {
            if (sqlRelation == null || !sqlRelation.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Name, sqlRelation.Name),
                CreateAttribute(EntityAttributes.DeleteRule, sqlRelation.DeleteRule == RelationRule.None ? null : sqlRelation.DeleteRule.ToString()),
                CreateAttribute(EntityAttributes.UpdateRule, sqlRelation.UpdateRule == RelationRule.None ? null : sqlRelation.UpdateRule.ToString())
            };

            return new XElement(EntityElements.SQLRelation, xmlAttributes);
        }

        private static XElement GetTMRelationElement(TMRelation tmRelation)
        {
            if (tmRelation == null || !tmRelation.Exists)
            {
                return null;
            }

            // The TM side treats Cascade as the default instead of None. A Cascade rule is
            // omitted, and any other value, None included, is written by name.
            var xmlAttributes = new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.DeleteRule, tmRelation.DeleteRule != RelationRule.Cascade ? tmRelation.DeleteRule.ToString() : null),
                CreateAttribute(EntityAttributes.UpdateRule, tmRelation.UpdateRule != RelationRule.Cascade ? tmRelation.UpdateRule.ToString() : null)
            };

            return new XElement(EntityElements.TMRelation, xmlAttributes);
        }

        /// <summary>
        /// Writes the name of the local Field object alongside the referenced field string, so
        /// relationField.Field must not be null.
        /// </summary>
        private static ICollection<XAttribute> GetRelationFieldAttributes(RelationField relationField)
        {
            return new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Field, relationField.Field.Name),
                CreateAttribute(EntityAttributes.RefField, relationField.RefField),
            };
        }

        /// <summary>
        /// Returns null when there is no index list. Otherwise it builds the entity's own index
        /// elements first and may then append those of the history entity to the same list.
        /// </summary>
        private static ICollection<XElement> GetIndexes(Entity entity)
        {
            if (entity?.Indexes == null)
            {
                return null;
            }

            var indexElements = GetIndexElements(entity.Indexes);

            // The indexes of the history entity has to be appended too.
            if ((entity.HistoryEntity != null) && !entity.HistoryEntity.Indexes.All(i => i.IsDefaultIndex))
            {
                // History indexes are added only when the history entity has at least one
                // non-default index. All is true for an empty list, so a history entity with no
                // indexes adds nothing. Once the condition holds, every history index is appended,
                // default ones included.
                var historyIndexElements = GetIndexElements(entity.HistoryEntity.Indexes);
                if (historyIndexElements.Any())
                {
                    // Appends in place to the list built above, so the result lists the entity's
                    // indexes before the history indexes.
                    indexElements.AddRange(historyIndexElements);
                }
            }

            return indexElements;
        }

        private static ICollection<XElement> GetIndexElements(IEnumerable<Index> indexes)
        {
            return indexes.Select(GetIndexElement)
                .ToList();
        }

        /// <summary>
        /// Each index element holds its flag attributes, optional SQL and TM parts, and one
        /// IndexField element per entry in index.Fields.
        /// </summary>
        private static XElement GetIndexElement(Index index)
        {
            return new XElement(EntityElements.Index,
                GetIndexAttributes(index),
                GetSQLIndexElement(index.SQLIndex),
                GetTMIndexElement(index.TMIndex),
                index.Fields.Select(indexField => new XElement(EntityElements.IndexField, GetIndexFieldAttributes(indexField)))
                );
        }

        private static ICollection<XAttribute> GetIndexAttributes(Index index)
        {
            return new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Name, index.Name),
                CreateAttribute(EntityAttributes.Comment, index.Comment),
                CreateAttribute(EntityAttributes.IsUniqueConstraint, index.IsUniqueConstraint ? TrueString : null),
                CreateAttribute(EntityAttributes.IsFullText, index.IsFullText ? TrueString : null),
                CreateAttribute(EntityAttributes.IsXML, index.IsXML ? TrueString : null),
                CreateAttribute(EntityAttributes.History, index.History ? TrueString : null)
            };
        }

        /// <summary>
        /// Gated on existence. A FillFactor of 0 is treated as unset and omitted, while a value
        /// such as 80 is written as "80".
        /// </summary>
        private static XElement GetSQLIndexElement(SQLIndex sqlIndex)
        {
            if (sqlIndex == null || !sqlIndex.Exists)
            {
                return null;
            }

            var xmlAttributes = new List<XAttribute>
            {
                CreateAttribute(EntityAttributes.Name, sqlIndex.Name)
            };

            xmlAttributes.Add(CreateAttribute(EntityAttributes.IsClustered, sqlIndex.IsClustered ? TrueString : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.FillFactor, sqlIndex.FillFactor != 0 ? sqlIndex.FillFactor.ToString() : null));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.Filter, sqlIndex.Filter));
            xmlAttributes.Add(CreateAttribute(EntityAttributes.FullTextKeyIndex, sqlIndex.FullTextKeyIndex));

            return new XElement(EntityElements.SQLIndex, xmlAttributes);
        }

        /// <summary>
        /// When the TM part exists the element is written empty, so its presence alone carries the
        /// information.
        /// </summary>
        private static XElement GetTMIndexElement(TMIndex tmIndex)
        {
            if (tmIndex == null || !tmIndex.Exists)
            {
                return null;
            }

            return new XElement(EntityElements.TMIndex);
        }

        /// <summary>
        /// A null index field yields an empty attribute list, so an IndexField element without
        /// attributes is still written rather than skipped.
        /// </summary>
        private static ICollection<XAttribute> GetIndexFieldAttributes(IndexField indexField)
        {
            if (indexField == null)
            {
                return new List<XAttribute>();
            }

            return new List<XAttribute>()
            {
                CreateAttribute(EntityAttributes.Field, indexField.Field.Name),
                CreateAttribute(EntityAttributes.IsInclude, indexField.IsInclude ? TrueString : null),
                CreateAttribute(EntityAttributes.Options, indexField.Options)
            };
        }

        /// <summary>
        /// Central helper for optional attributes: null or empty values return null instead of an
        /// attribute, e.g. an empty Comment produces no Comment attribute. The null is dropped once
        /// the list reaches an XElement. Because empty strings are dropped as well, the output
        /// cannot tell an empty value from a missing one.
        /// </summary>
        private static XAttribute CreateAttribute(string strName, string strvalue)
        {
            if (!string.IsNullOrEmpty(strvalue))
            {
                return new XAttribute(strName, strvalue);
            }
            return null;
        }
    }
}
