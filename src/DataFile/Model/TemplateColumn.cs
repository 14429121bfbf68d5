using GalmeZo.DataFile.Common;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents a column in a template.
	/// </summary>
	public class TemplateColumn
	{
		/// <summary>
		/// Name of column.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// The update rule of the column.
		/// </summary>
		public UpdateRule UpdateRule { get; set; }

		/// <summary>
		/// Constructs a new template column.
		/// </summary>
		/// <param name="strName">Name of the column.</param>
		/// <param name="updateRule">The update rule applicable to the column.</param>
		public TemplateColumn(string strName, UpdateRule updateRule)
		{
			// No checks are made here, so a null name or a None rule is kept as given.
			Name = strName;
			UpdateRule = updateRule;
		}
	}
}
