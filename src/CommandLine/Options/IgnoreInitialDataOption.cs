/*
 * Defines the "iid"/"ignoreinitialdata" flag, which sets IgnoreInitialData from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreInitialDataOption : CommandLineOption
    {
        public IgnoreInitialDataOption()
        {
            // Only the switch is stored; this class skips no initial data itself.
            Option = (c, a, co) => c.IgnoreInitialData = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "iid";
            LongCommand = "ignoreinitialdata";
            Description = "Ignores all the initial data.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}iid",
            };
        }
    }
}
