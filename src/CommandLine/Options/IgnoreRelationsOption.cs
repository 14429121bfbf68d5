/*
 * Defines the "irel"/"ignorerelations" flag, which sets IgnoreRelations from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreRelationsOption : CommandLineOption
    {
        public IgnoreRelationsOption()
        {
            // Only the switch is recorded; this class runs no relation checks during migration.
            Option = (c, a, co) => c.IgnoreRelations = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "irel";
            LongCommand = "ignorerelations";
            Description = "Ignores checking the relations of all entities during database migration.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}irel",
            };
        }
    }
}
