using System.Collections.Generic;

namespace GalmeZo.DataModel.Model
{
	/// <summary>
	/// Holds the entities read from one definition set.
	/// </summary>
	public class EntityContainer
	{
		/// <summary>
		/// Gets or sets a collection of entities.
		/// </summary>
		public ICollection<Entity> Entities
		{
			get;
			set;
		}
	}
}
