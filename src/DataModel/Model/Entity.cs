using GalmeZo.DataModel.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeZo.DataModel.Model
{
    /// <summary>
    /// Represents an abstract entity definition.
    /// </summary>
    public class Entity
    {
        /// <summary>
        /// Gets or sets the entity name.
        /// <para>This name is used as a default execution type name.</para>
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the entity type.
        /// </summary>
        public TableType? Type { get; set; }

        /// <summary>
        /// Gets or sets the history type.
        /// </summary>
        public HistoryType? HistoryType { get; set; }

        /// <summary>
        /// Gets or sets the short description.
        /// </summary>
        public string ShortDescription { get; set; }

        /// <summary>
        /// Gets or sets a detailed description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets an additional comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the related subsystem.
        /// </summary>
        [Obsolete("Use corresponding TableModuleEntity Subsystem")]
        public string Subsystem { get; set; }

        /// <summary>
        /// Gets or sets the physical column definitions.
        /// </summary>
        public SQLEntity SQLEntity { get; set; }

        /// <summary>
        /// Gets or sets the table module column definitions.
        /// </summary>
        public TMEntity TMEntity { get; set; }

        /// <summary>
        /// Gets or sets a collection of field definitions.
        /// </summary>
        public ICollection<Field> Fields { get; set; }

        /// <summary>
        /// Gets or sets a collection of relations to other entities.
        /// </summary>
        public ICollection<Relation> Relations { get; set; }

        /// <summary>
        /// Gets or sets a collection of table indexes.
        /// </summary>
        public ICollection<Index> Indexes { get; set; }

        /// <summary>
        /// Gets the physical primary key fields.
        /// </summary>
        public System.Collections.Generic.List<Field> PhysPKeyFields
        {
            // Only fields with an existing physical column count; Fields must not be null.
            get { return Fields.Where(f => f.IsPrimaryKey && f.SQLField != null && f.SQLField.Exists).ToList(); }
        }

        /// <summary>
        /// Gets the physical default constraints.
        /// </summary>
        public System.Collections.Generic.List<Field> PhysDefaultConstraints
        {
            get
            {
                return Fields.Where(f => f.SQLField != null && f.SQLField.Exists && string.IsNullOrEmpty(f.SQLField.DefaultValue) == false).ToList();
            }
        }

        /// <summary>
        /// Gets the physical primary key column names.
        /// </summary>
        public System.Collections.Generic.List<string> PhysPKeyColumns
        {
            // Falls back to the logical name when the SQL name is null or empty.
            get { return PhysPKeyFields.Select(f => (string.IsNullOrEmpty(f.SQLField.Name)) ? f.Name : f.SQLField.Name).ToList(); }
        }

        ///<summary>
        /// Gets the name that will be used in the definition of relations and indexes.
        /// </summary>
        public string RelationIndexName
        {
            // Without an existing SQL table the logical Name is used; otherwise Alias, or PhysName
            // when the Alias is blank.
            get
            {
                if (this.SQLEntity == null || this.SQLEntity.Exists == false)
                {
                    return Name;
                }

                if (string.IsNullOrWhiteSpace(this.SQLEntity.Alias))
                {
                    return this.SQLEntity.PhysName;
                }

                return this.SQLEntity.Alias;
            }
        }

        public string PackageId { get; set; }

        public string UniqueName
        {
            get
            {
                // Example: Name "Order" with PhysName "tOrder" gives "Order/tOrder"; without an
                // existing SQL table it gives just "Order".
                return this.SQLEntity != null && this.SQLEntity.Exists ? Name + "/" + this.SQLEntity.PhysName : Name;
            }
        }

        /// <summary>
        /// Gets the file containing the definition.
        /// </summary>
        public string File
        {
            get
            {
                return System.IO.Path.GetFileName(Path);
            }
        }

        /// <summary>
        /// Gets or sets the path to the file containing the definition.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// Gets or sets the entity snapshot.
        /// </summary>
        public Entity SnapshotEntity { get; set; }

        /// <summary>
        /// Gets or sets the history entity derived from current entity.
        /// </summary>
        /// <remarks>
        /// If initialized, this entity is also a history relevant entity.
        /// </remarks>
        public Entity HistoryEntity { get; set; }

        /// <summary>
        /// Gets or sets whether this entity overrides the same entity with a different file path.
        /// </summary>
        public bool Overridden { get; set; }

        /// <summary>
        /// @inherit
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Copies scalar values only. SQL and TM parts, fields, relations, indexes and both links
        /// are left null for the caller to set.
        /// </summary>
        public Entity Clone()
        {
            return new Entity
            {
                Name = Name,
                Type = Type,
                HistoryType = HistoryType,
                ShortDescription = ShortDescription,
                Description = Description,
                Comment = Comment,
                Subsystem = Subsystem,
                Path = Path
            };
        }

        public string GetSubsystem()
        {
            // A non-empty TMEntity subsystem takes precedence over the obsolete entity-level
            // value.
            if (!string.IsNullOrEmpty(TMEntity?.Subsystem))
            {
                return TMEntity.Subsystem;
            }

#pragma warning disable CS0618 // Type or member is obsolete
            return Subsystem;
#pragma warning restore CS0618 // Type or member is obsolete
        }
    }
}
