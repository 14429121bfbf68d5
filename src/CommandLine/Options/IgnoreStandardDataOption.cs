/*
 * Defines the "isd"/"ignorestandarddata" flag, which sets IgnoreStandardData from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreStandardDataOption : CommandLineOption
    {
        public IgnoreStandardDataOption()
        {
            Option = (c, a, co) => c.IgnoreStandardData = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "isd";
            LongCommand = "ignorestandarddata";
            Description = "Ignores all the standard data.";
            // The usage text hardcodes "-" instead of CommandLineParser.OptionPrefix.
            Usages = new String[] {
                "-isd",
            };
        }
    }
}
