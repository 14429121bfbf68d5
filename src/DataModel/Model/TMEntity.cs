/*
 * TM settings for an entity. Clone copies the values but not Generate or Entity, so the copy
 * starts without them.
 */
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/********************/
	/*  Model.TMEntity  */
	/********************/
	public class TMEntity
	{
		public PKeyType? PKeyType { get; set; }
		public string QueryEntity { get; set; }
		public string Subsystem { get; set; }
		public bool Exists { get; set; }
		public Generate Generate { get; set; }
		public Entity Entity { get; set; }

		public TMEntity Clone()
		{
			return new TMEntity()
			{
				PKeyType = this.PKeyType,
				QueryEntity = this.QueryEntity,
				Subsystem = this.Subsystem,
				Exists = this.Exists
			};
		}
	}
}
