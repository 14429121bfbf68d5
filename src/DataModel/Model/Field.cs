namespace GalmeZo.DataModel.Model
{
    /// <summary>
    /// Represents an entity field definition.
    /// </summary>
    public class Field
    {
        /// <summary>
        /// Gets or sets the entity definition.
        /// </summary>
        public Entity Entity { get; set; }

        /// <summary>
        /// Gets or sets the field name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type name of a custom format class.
        /// </summary>
        public string FormatType { get; set; }

        /// <summary>
        /// Gets or sets whether the field is part of the primary key.
        /// </summary>
        public bool IsPrimaryKey { get; set; }

        /// <summary>
        /// Gets or sets the minimum value of the field interval.
        /// </summary>
        public string MinValueInclusive { get; set; }

        /// <summary>
        /// Gets or sets the maximum value of the field interval.
        /// </summary>
        public string MaxValueInclusive { get; set; }

        /// <summary>
        /// Gets or sets the minimum length of the field.
        /// </summary>
        public int? MinLength { get; set; }

        /// <summary>
        /// Gets or sets the maximum length of the field.
        /// </summary>
        public int? MaxLength { get; set; }

        /// <summary>
        /// Gets or sets the precision (scale of the numerical field).
        /// </summary>
        public int? Precision { get; set; }

        /// <summary>
        /// Gets or sets the scale (decimal places of the numeric field).
        /// </summary>
        public int? Scale { get; set; }

        /// <summary>
        /// Gets or sets the short caption.
        /// </summary>
        public string ShortCaption { get; set; }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets whether the field allows null values.
        /// </summary>
        public bool? AllowsNull { get; set; }

        /// <summary>
        /// Gets or sets a default value.
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets an additional comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the ade designer column definitions.
        /// </summary>
        public ADEField ADEField { get; set; }

        /// <summary>
        /// Gets or sets the physical column definitions.
        /// </summary>
        public SQLField SQLField { get; set; }

        /// <summary>
        /// Gets or sets the table module column definitions.
        /// </summary>
        public TMField TMField { get; set; }

        /// <summary>
        /// Gets the physical name of the field.
        /// </summary>
        public string PhysName
        {
            get
            {
                // An empty SQL name counts as unset, the same as a missing SQLField.
                if (this.SQLField == null || string.IsNullOrEmpty(this.SQLField.Name))
                {
                    return this.Name;
                }

                return this.SQLField.Name;
            }
        }

        /// <summary>
        /// @inherit
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Parts and Entity are not copied; callers must clone and link ADEField, SQLField and
        /// TMField themselves.
        /// </summary>
        public Field Clone()
        {
            return new Field
            {
                Name = Name,
                FormatType = FormatType,
                MinValueInclusive = MinValueInclusive,
                MaxValueInclusive = MaxValueInclusive,
                ShortCaption = ShortCaption,
                Caption = Caption,
                Description = Description,
                DefaultValue = DefaultValue,
                Comment = Comment,
                IsPrimaryKey = IsPrimaryKey,
                AllowsNull = AllowsNull,
                MinLength = MinLength,
                MaxLength = MaxLength,
                Precision = Precision,
                Scale = Scale
            };
        }
    }
}
