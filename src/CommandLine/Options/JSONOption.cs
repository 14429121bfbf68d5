/*
 * Defines the "j"/"json" flag, which sets JSONOutput from CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class JSONOption : CommandLineOption
    {
        public JSONOption()
        {
            // Only the switch is stored; no output is formatted here.
            Option = (c, a, co) => c.JSONOutput = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "j";
            LongCommand = "json";
            Description = "Output as JSON.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}j",
            };
        }
    }
}
