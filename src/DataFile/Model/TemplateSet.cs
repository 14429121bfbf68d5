using System.Collections.Generic;
using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents a set in a template.
	/// </summary>
	public class TemplateSet
	{
		/// <summary>
		/// Name of set.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Filter of table.
		/// </summary>
		public string Filter { get; set; }

		/// <summary>
		/// The update rule of the set.
		/// </summary>
		public UpdateRule UpdateRule { get; set; }

		/// <summary>
		/// Ind if the history table has to be maintained.
		/// </summary>
		public bool UpdateHistory { get; set; }

		/// <summary>
		/// Ind if _CRT_UPD has to be updated.
		/// </summary>
		public bool UpdateCrtUpd { get; set; }

		/// <summary>
		/// Columns of the set.
		/// </summary>
		public ICollection<TemplateColumn> Columns { get; set; }

		/// <summary>
		/// Constructs a new template set.
		/// </summary>
		/// <param name="strName">Name of the set.</param>
		/// <param name="strFilter">Definition of filter.</param>
		/// <param name="updateRule">The update rule applicable to the set.</param>
		public TemplateSet(string strName, string strFilter, UpdateRule updateRule)
		{
			// Columns starts empty, and UpdateHistory and UpdateCrtUpd default to false until they
			// are set.
			Name = strName;
			Filter = strFilter;
			UpdateRule = updateRule;
			Columns = new List<TemplateColumn>();
		}
	}
}
