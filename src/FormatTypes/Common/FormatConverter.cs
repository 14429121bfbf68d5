/*
 * Holds the class name, display name and short name of one format converter.
 */
namespace GalmeZo.FormatTypes.Common
{
    public class FormatConverter
    {
		#region Properties
		public string ClassName { get; set; }
		public string DisplayName { get; set; }
		public string ShortName { get; set; }
		#endregion
	}
}
