/*
 * Describes a database index on an entity, with logical settings, optional SQL and TM
 * counterparts, and IndexField entries that link it to its column Fields. Physical names prefer
 * the SQL side when it exists and has a name, and fall back to the logical name. Columns are split
 * into key and included lists by IsInclude.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/****************/
	/*  Model.Index	*/
	/****************/
	public class Index
	{
		public Entity Entity { get; set; }

		// logical meta data
		public string Name { get; set; }
		public bool IsUniqueConstraint { get; set; }
		public bool IsFullText { get; set; }
		public bool IsXML { get; set; }
		public bool History { get; set; }
		public string Comment { get; set; }

		// physical meta data
		public SQLIndex SQLIndex { get; set; }
		public TMIndex TMIndex { get; set; }
		public ICollection<IndexField> Fields { get; set; }

		public int IndexNumber { get; set; }

		public string PhysName
		{
			get
			{
				// Uses SQLIndex.Name only when SQLIndex is present, marked Exists and non-empty;
				// otherwise Name, which may itself be null.
				return (SQLIndex != null && SQLIndex.Exists && !string.IsNullOrEmpty(SQLIndex.Name)) ? SQLIndex.Name : Name;
			}
		}

		public List<string> PhysColumns
		{
			get
			{
				// Keeps non-include fields whose SQLField exists, in Fields order, and takes each
				// one's SQL name or, if that is empty, the logical field name.
				return Fields.Where(f => f.Field.SQLField != null && f.Field.SQLField.Exists && !f.IsInclude)
								.Select(f => !string.IsNullOrEmpty(f.Field.SQLField.Name) ? f.Field.SQLField.Name : f.Field.Name).ToList();
			}
		}

		public List<string> PhysIncludedColumns
		{
			get
			{
				return Fields.Where(f => f.Field.SQLField != null && f.Field.SQLField.Exists && f.IsInclude)
								.Select(f => !string.IsNullOrEmpty(f.Field.SQLField.Name) ? f.Field.SQLField.Name : f.Field.Name).ToList();
			}
		}
		public bool IsDefaultIndex { get; set; } = false;

		public override string ToString()
		{
			return Name;
		}

        /// <summary>
        /// Reads the number after the last underscore, e.g. "IX_Order_3" gives 3, while "IX_Order"
        /// or a name without an underscore gives null; IndexNumber is not set.
        /// </summary>
        public int? GetIndexNumber()
        {
            int? _Result = null;
            if (string.IsNullOrEmpty(this.Name)) { return _Result; }

            string[] splitName = Name.Split('_');
            if (splitName.Length > 1)
            {
                int _relationNumber;
                if (int.TryParse(splitName.Last<string>(), out _relationNumber))
                {
                    _Result = _relationNumber;
                }
            }

            return _Result;
        }
    }

	/*********************/
	/*  Model.IndexField */
	/*********************/
	public class IndexField
	{
		public Index Index { get; set; }

		public Field Field { get; set; }
		public bool IsInclude { get; set; }
		public string Options { get; set; }
	}
}
