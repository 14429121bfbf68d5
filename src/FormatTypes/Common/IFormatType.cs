using System;

namespace GalmeZo.FormatTypes.Common
{
	/// <summary>
	/// What FormatType (flat description) and FormatTypeHelper (reflection proxy over a format
	/// type of the web application) have in common for mapping a format type to SQL and ADE types.
	/// </summary>
	public interface IFormatType
	{
		Type WrappedType { get; }
		Type StdFormatType { get; }
		UInt32 MaxLength { get; }
		Byte Precision { get; }
		Byte Scale { get; }
	}
}
