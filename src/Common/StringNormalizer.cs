/*
 * Turns CRLF and lone CR line endings into LF by deleting every carriage return.
 */
namespace GalmeZo.Common
{
    public static class StringNormalizer
    {
        public static string NormalizeNewLines(string str)
        {
            return str.Replace("\r", string.Empty);
        }
    }
}
