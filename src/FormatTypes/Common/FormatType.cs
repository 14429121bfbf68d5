/*
 * Describes one format type as a plain set of properties: the standard type and storage type it
 * maps to, value limits, display, edit and sort formats, UI sizing and alignment hints, list
 * binding, converter class, captions, and the SQL and ADE type strings. FormatTypeManager fills
 * most of these properties from reflection. It then sets SQLType, ADEDatentyp and ADESQLTyp from
 * the values already filled in.
 */
using System;

namespace GalmeZo.FormatTypes.Common
{
	public class FormatType : IFormatType
	{
		#region Properties
		public String ClassName { get; set; }
		public String DisplayName { get; set; }
		public String ShortName { get; set; }
		#region Standard format type definition
		public Type StdFormatType { get; set; }
		public Type StorageType { get; set; }
		public IFormatType BaseFormatType { get; set; }

		public Boolean Nullable { get; set; }
		public Object DefaultValue { get; set; }

		public String DisplayFormat { get; set; }
		public String EditFormat { get; set; }
		public String SortFormat { get; set; }

		public Object MinValueInclusive { get; set; }
		public Object MaxValueInclusive { get; set; }
		public UInt32 MinLength { get; set; }
		/// <summary>
		/// SQLDataTypeMapper treats 2147483647 here as the SQL length "max" and caps or widens
		/// other lengths per character or binary type.
		/// </summary>
		public UInt32 MaxLength { get; set; }
		public Byte Scale { get; set; }
		/// <summary>
		/// Zero makes SQLDataTypeMapper emit a bare "decimal" with no precision or scale.
		/// </summary>
		public Byte Precision { get; set; }
		public Boolean SignificantZero { get; set; }
		#endregion

		#region UI hints
		public Int32 ControlType { get; set; }

		public Byte CellWidth { get; set; }
		public Byte CellHeight { get; set; }

		public Byte EditWidth { get; set; }
		public Byte EditHeight { get; set; }

		public Byte MinCellWidth { get; set; }
		public Byte MaxCellWidth { get; set; }
		public String MaxEditMode { get; set; }

		public Int32 Alignment { get; set; }
		#endregion

		#region List extensions
		public String ListDataSource { get; set; }
		public String ListValueMember { get; set; }
		public String ListDisplayMember { get; set; }
		#endregion

		#region Converter extensions
		public String Converter { get; set; }
		#endregion

		#region ADE extensions
		public String ShortCaption { get; set; }
		public String Caption { get; set; }
		public String Description { get; set; }
		public Boolean AutoPostBack { get; set; }
		#endregion
		public Type WrappedType { get; set; }

		public string SQLType { get; set; }
		#region ADE Data Type
		public string ADEDatentyp { get; set; }
		public string ADESQLTyp { get; set; }
		#endregion
		#endregion

		/// <summary>
		/// True only when StorageType derives from the common library's ComplexStorageType; a null
		/// StorageType gives false.
		/// </summary>
		public bool ComplexStorageType { get; set; }
	}
}
