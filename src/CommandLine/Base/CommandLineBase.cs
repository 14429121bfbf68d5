/*
 * Base for operations and options: each has a short and long name, matched after the '-' prefix,
 * plus help text and usages.
 */
namespace GalmeZo.CommandLine.Base
{
    public abstract class CommandLineBase
    {
        public const string PREFIX = "-"; //currently hardcoded as option and opertation prefix.
        public static string Prefix => PREFIX;

        public string ShortCommand { get; set; }
        public string LongCommand { get; set; }
        public string Description { get; set; }
        public string[] Usages { get; set; }
    }
}
