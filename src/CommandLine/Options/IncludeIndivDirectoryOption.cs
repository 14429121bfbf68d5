/*
 * Defines the "ici"/"includeindivdirectory" flag, which sets IncludeIndivDirectory from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IncludeIndivDirectoryOption : CommandLineOption
    {
        public IncludeIndivDirectoryOption()
        {
            // Only the flag is recorded; this class does not copy or include the indiv directory.
            Option = (c, a, co) => c.IncludeIndivDirectory = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "ici";
            LongCommand = "includeindivdirectory";
            Description = "If set, the indiv directory will be included in the environment version.";
            // Both command forms are listed as usages.
            Usages = new String[] {
                "-ici",
                "-includeindivdirectory",
            };
        }
    }
}
