/*
 * Defines the "iic"/"includeindivconfig" flag, which stores the result of
 * CommandLineParser.ExistsOption in IncludeIndivConfig.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IncludeIndivConfigOption : CommandLineOption
    {
        public IncludeIndivConfigOption()
        {
            // Only the flag is set; this lambda does not clean up indiv.config or add it to the
            // environment version.
            Option = (c, a, co) => c.IncludeIndivConfig = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "iic";
            LongCommand = "includeindivconfig";
            Description = "If set, the indiv.config will be cleaned up and included in the environment version.";
            // Both command forms are listed as usages.
            Usages = new String[] {
                "-iic",
                "-includeindivconfig",
            };
        }
    }
}
