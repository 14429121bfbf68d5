/*
 * TM-side delete and update rules of a relation, nullable like those on SQLRelation.
 */
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/************************/
	/*  Model.TMRelation	*/
	/************************/
	public class TMRelation
	{
		public RelationRule? DeleteRule { get; set; }
		public RelationRule? UpdateRule { get; set; }
		public bool Exists { get; set; }
		public Relation Relation { get; set; }
	}
}
