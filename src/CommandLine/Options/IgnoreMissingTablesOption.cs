/*
 * Defines the "imt"/"ignoremissingtables" flag, which stores the result of
 * CommandLineParser.ExistsOption in IgnoreMissingTables.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreMissingTablesOption : CommandLineOption
    {
        public IgnoreMissingTablesOption()
        {
            // Only the switch is recorded; this class does not handle missing entities during
            // migration.
            Option = (c, a, co) => c.IgnoreMissingTables = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "imt";
            LongCommand = "ignoremissingtables";
            Description = "Ignores missing entities of new packages during database migration.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}imt",
            };
        }
    }
}
