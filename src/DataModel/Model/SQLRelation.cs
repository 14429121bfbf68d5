/*
 * SQL-side foreign key settings with delete and update rules, plus conversions between
 * RelationRule values, integer action codes and SQL referential action keywords.
 */
using System;
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/**********************/
	/*  Model.SQLRelation	*/
	/**********************/
	public class SQLRelation
	{
		public string Name { get; set; }
		public RelationRule? DeleteRule { get; set; }
		public RelationRule? UpdateRule { get; set; }
		public bool Exists { get; set; }
		public Relation Relation { get; set; }

		/// <summary>
		/// Returns null unless the relation exists and is named; then the first underscore part
		/// that is "FK" followed by digits, or digits alone, gives the number, e.g. "FK_Order_5"
		/// gives 5.
		/// </summary>
		public int? GetRelationNumber()
		{
			int? _Result = null;
			if (!this.Exists | string.IsNullOrEmpty(this.Name)) { return _Result; }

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

		/// <summary>
		/// Maps codes 0 to 3 to None, Cascade, SetNull and SetDefault; any other code throws.
		/// </summary>
		public static RelationRule GetRelationRule(int nAction)
		{
			switch (nAction)
			{
				case 0: return RelationRule.None;
				case 1: return RelationRule.Cascade;
				case 2: return RelationRule.SetNull;
				case 3: return RelationRule.SetDefault;
				default: throw new Exception(string.Format("Unknow Action '{0}' to map to relation rule.", nAction));
			}
		}

		/// <summary>
		/// Reverse of GetRelationRule for Cascade, SetNull and SetDefault; null and None give 0.
		/// </summary>
		public static int GetRelationActionAsInt(RelationRule? relationRule)
		{
			if (relationRule == null) { return 0; }
			if (relationRule != null) { switch (relationRule.Value) { case RelationRule.Cascade: return 1; case RelationRule.SetNull: return 2; case RelationRule.SetDefault: return 3; } }
			return 0;
		}

		/// <summary>
		/// Gives the SQL keyword for the rule; null and None both give "NO ACTION".
		/// </summary>
		public static string GetRelationAction(RelationRule? relationRule)
		{
			if (relationRule == null) { return "NO ACTION"; }
			if (relationRule != null) { switch (relationRule.Value) { case RelationRule.None: return "NO ACTION"; case RelationRule.Cascade: return "CASCADE"; case RelationRule.SetNull: return "SET NULL"; case RelationRule.SetDefault: return "SET DEFAULT"; } }
			return "NO ACTION";
		}
	}
}
