/*
 * Formats byte counts as size strings, either scaled automatically to the largest fitting unit or
 * divided into a unit chosen by the caller.
 */
using System;
using System.IO;

namespace GalmeZo.Common
{
	public class FileSizeInfo
	{
		public static string GetSizeString(FileInfo file)
		{
			if (file == null || !file.Exists || file.Length < 0) return "-";
			return GetSizeString(file.Length);
		}
		/// <summary>
		/// Divides by 1024 while the rounded quotient is at least 1. Decimal rounding is to even,
		/// so 600 scales because 0.586 rounds to 1 and prints "1 KB", while 512 stays "512 bytes"
		/// because 0.5 rounds to 0.
		/// </summary>
		public static string GetSizeString(decimal dValue)
		{
			int i = 0;
			while (Math.Round(dValue / 1024) >= 1)
			{
				dValue /= 1024;
				i++;
			}

			return string.Format("{0:N0} {1}", dValue, SizeSuffixes[i]);
		}
		/// <summary>
		/// The suffix's integer value is both the number of divisions by 1024 and the index into
		/// SizeSuffixes, printed with two decimals.
		/// </summary>
		public static string GetSizeString(decimal dValue, FileSizeSuffix suffix)
		{
			for (var i = 0; i < (int)suffix; i++)
				dValue /= 1024;

			return string.Format("{0:n} {1}", dValue, SizeSuffixes[(int)suffix]);
		}

		private static readonly string[] SizeSuffixes = { "bytes", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB" };
	}
}
