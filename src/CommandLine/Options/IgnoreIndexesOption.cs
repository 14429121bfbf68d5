/*
 * Defines the "iix"/"ignoreindexes" flag, which sets IgnoreIndexes from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreIndexesOption : CommandLineOption
    {
        public IgnoreIndexesOption()
        {
            // Only the switch is stored; no index checking happens in this class.
            Option = (c, a, co) => c.IgnoreIndexes = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "iix";
            LongCommand = "ignoreindexes";
            Description = "Ignores checking the indexes of all entities during database migration.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}iix",
            };
        }
    }
}
