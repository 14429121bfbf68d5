/*
 * Converts file-style wildcards into an anchored regular expression.
 */
using System.Text.RegularExpressions;

namespace GalmeZo.Common
{
	public class SearchPattern
	{
		/// <summary>
		/// Escapes the text first, then turns * and % into .* and ? into a single dot. For example,
		/// "ab*c?" gives "^ab.*c.$", while "abc" gets ".*" appended and matches as a prefix:
		/// "^abc.*$". Null or empty input is returned as it is.
		/// </summary>
		public static string WildcardToRegex(string strPattern)
		{
			if (string.IsNullOrEmpty(strPattern)) return strPattern;

			strPattern = "^" + Regex.Escape(strPattern).Replace("%", ".*").Replace(@"\*", ".*").Replace(@"\?", ".");

			if (!strPattern.EndsWith(".*") && !strPattern.EndsWith("."))
				strPattern += ".*";

			strPattern += "$";

			return strPattern;
		}
	}
}
