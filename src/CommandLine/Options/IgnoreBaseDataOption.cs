/*
 * Defines the "ibd"/"ignorebasedata" flag, whose lambda assigns the result of
 * CommandLineParser.ExistsOption to IgnoreBaseData.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreBaseDataOption : CommandLineOption
    {
        public IgnoreBaseDataOption()
        {
            // Only the flag is recorded; this class skips no base data itself.
            Option = (c, a, co) => c.IgnoreBaseData = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "ibd";
            LongCommand = "ignorebasedata";
            Description = "Ignores all the base data.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}ibd",
            };
        }
    }
}
