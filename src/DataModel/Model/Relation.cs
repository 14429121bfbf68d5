/*
 * Describes a foreign key from an entity to a referenced entity named by a string, with
 * RelationField pairs that map local fields to referenced field names. PhysName and
 * GetRelationNumber both prefer an existing SQL relation over the logical Name.
 */
using System;
using System.Collections.Generic;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/********************/
	/*  Model.Relation	*/
	/********************/
	public class Relation
	{
		// logical meta data
		public string Name { get; set; }
		public Entity Entity { get; set; }
		public string RefEntity { get; set; }
		public bool IsForeignKeyConstraint { get; set; }
		public string Comment { get; set; }

		public SQLRelation SQLRelation { get; set; }
		public TMRelation TMRelation { get; set; }
		public ICollection<RelationField> Fields { get; set; }

		public int RelationNumber { get; set; }

		// physical meta data

		public string PhysName
		{
			get
			{
				// Same fallback as Index.PhysName: the SQL name is used only if the SQL relation
				// exists and is named.
				return (SQLRelation != null && SQLRelation.Exists && !string.IsNullOrEmpty(SQLRelation.Name)) ? SQLRelation.Name : Name;
			}
		}

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// A number from the SQL relation wins; otherwise the first underscore part that is "FK"
		/// plus digits, or digits alone, gives it, e.g. "Order_FK_7" gives 7 because a bare "FK" is
		/// skipped.
		/// </summary>
		public int? GetRelationNumber()
		{
			int? _Result = null;
			if (SQLRelation != null) { _Result = SQLRelation.GetRelationNumber(); }
			if (_Result != null) { return _Result; }
			if (string.IsNullOrEmpty(this.Name)) { return _Result; }

			string[] splitName = Name.Split('_');
			foreach (string part in splitName)
			{
				int _relationNumber;
				if ((part.StartsWith("FK", StringComparison.CurrentCultureIgnoreCase) && part.Length > 2) && int.TryParse(part.Substring(2, part.Length - 2), out _relationNumber)) { _Result = _relationNumber; break; }
				else if (int.TryParse(part, out _relationNumber))
				{
					_Result = _relationNumber;
					break;
				}
			}
			return _Result;
		}
	}

	/*************************/
	/*  Model.RelationField  */
	/*************************/
	public class RelationField
	{
		public string RefField { get; set; }
		public Relation Relation { get; set; }
		public Field Field { get; set; }
	}
}
