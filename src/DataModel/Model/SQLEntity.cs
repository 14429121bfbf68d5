/*
 * SQL table settings for an entity, with the schema defaulting to dbo and a derived primary key
 * name.
 */
using GalmeZo.DataModel.Common;

namespace GalmeZo.DataModel.Model
{
	/*********************/
	/*  Model.SQLEntity  */
	/*********************/
	public class SQLEntity
	{
		public string Schema { get; set; } = "dbo";
		public string Alias { get; set; }
		public string PhysName { get; set; }
		public string PhysPKeyName
		{
			get
			{
				// Prefers the owning Entity's RelationIndexName, then Alias, then PhysName, and
				// appends "_P", e.g. alias "Ord" gives "Ord_P".
				return (Entity != null ? Entity.RelationIndexName : ((!string.IsNullOrEmpty(this.Alias)) ? this.Alias : this.PhysName)) + "_P";
			}
		}
		public bool IsPKeyClustered { get; set; }
		public bool Exists { get; set; }
		public Entity Entity { get; set; }

		/// <summary>
		/// The copy leaves Entity unset, so its PhysPKeyName uses Alias or PhysName.
		/// </summary>
		public SQLEntity Clone()
		{
			return new SQLEntity()
			{
				Alias = this.Alias,
				PhysName = this.PhysName,
				Schema = this.Schema,
				IsPKeyClustered = this.IsPKeyClustered,
				Exists = this.Exists
			};
		}
	}
}
