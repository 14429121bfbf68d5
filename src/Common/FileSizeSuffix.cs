namespace GalmeZo.Common
{
	/// <summary>
	/// Units of FileSizeInfo.GetSizeString; the value is the index into its suffixes.
	/// </summary>
	public enum FileSizeSuffix
	{
		Bytes = 0,
		KB = 1,
		MB = 2,
		GB = 3,
		TB = 4,
		PB = 5,
		EB = 6,
		ZB = 7,
		YB = 8
	}
}
