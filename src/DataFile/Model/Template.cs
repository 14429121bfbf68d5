using System;
using System.Collections.Generic;

namespace GalmeZo.DataFile.Model
{
	/// <summary>
	/// Represents an custom template.
	/// </summary>
	public class Template
	{
		/// <summary>
		/// File name of template.
		/// </summary>
		public string FileName { get; set; }

		/// <summary>
		/// File path of template.
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// Caption of template.
		/// </summary>
		public string Caption { get; set; }

		/// <summary>
		/// Type of template.
		/// </summary>
		public string Type { get; set; }

		/// <summary>
		/// File pattern of template.
		/// </summary>
		public string FilePattern { get; set; }

		/// <summary>
		/// Sets included in the template.
		/// </summary>
		public ICollection<TemplateSet> Sets { get; set; }

		/// <summary>
		/// Parameters included to configure the template.
		/// </summary>
		public ICollection<Parameter> Parameters { get; set; }

		/// <summary>
		/// Id of package containing the template.
		/// </summary>
		public string PackageId { get; set; }

		/// <summary>
		/// Constructs a new Template.
		/// </summary>
		public Template()
		{
			// Both collections start empty, so callers can add to them without a null check.
			Sets = new List<TemplateSet>();
			Parameters = new List<Parameter>();
		}
	}
}
