/*
 * Defines the "rpldb"/"replacedb" flag, which sets ReplaceDatabase from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ReplaceDatabaseOption : CommandLineOption
    {
        public ReplaceDatabaseOption()
        {
            // Only the switch is recorded; this class drops no database itself.
            Option = (c, a, co) => c.ReplaceDatabase = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "rpldb";
            LongCommand = "replacedb";
            Description = "When creating a database, this option can be used, that the existing database will be dropped before.";
            Usages = new String[] {
                $"-rpldb",
            };
        }
    }
}
