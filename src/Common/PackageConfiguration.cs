/*
 * Parses a build configuration name case-insensitively into one of four constants.
 */
using System;

namespace GalmeZo.Common
{
	public class PackageConfiguration
	{
		public const string RELEASE = "Release";
		public const string DEBUG = "Debug";
		public const string LOCAL = "Local";
		public const string INDIV = "Indiv";

		/// <summary>
		/// Blank input defaults to Release; a match returns the constant's own spelling, and
		/// unknown text throws.
		/// </summary>
		public static string Parse(string strInput)
		{
			if (string.IsNullOrWhiteSpace(strInput)) return RELEASE;

			if (strInput.Equals(RELEASE, StringComparison.InvariantCultureIgnoreCase))
				return RELEASE;

			if (strInput.Equals(DEBUG, StringComparison.InvariantCultureIgnoreCase))
				return DEBUG;

			if (strInput.Equals(LOCAL, StringComparison.InvariantCultureIgnoreCase))
				return LOCAL;

			if (strInput.Equals(INDIV, StringComparison.InvariantCultureIgnoreCase))
				return INDIV;

			throw new Exception($"Unknown configuration '{strInput}'.");
		}
	}
}
