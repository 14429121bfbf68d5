/*
 * Value option: Parse stores the first argument after -adb or -archivedatabase as ArchiveDatabase.
 * It is null when the flag is missing or directly followed by another flag, and further values are
 * ignored.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;

namespace GalmeZo.CommandLine.Options
{
    public class ArchiveDatabaseOption : CommandLineOption
    {
        public ArchiveDatabaseOption()
            : base()
        {
            Option = (c, a, co) =>
            {
                c.ArchiveDatabase = CommandLineParser.GetOptionParameter(a, co);
            };

            ShortCommand = "adb";
            LongCommand = "archivedatabase";
            Description = "Name of the archive database on the same sql server as specified in the connectionstring.";
            Usages = new[] { PREFIX + ShortCommand + " <archive database name>" };
        }
    }
}
