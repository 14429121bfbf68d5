/*
 * Defines the "owt"/"outputwithouttimestamp" flag, which sets OutputWithoutTimeStamp from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class OutputWithoutTimeStampOption : CommandLineOption
    {
        public OutputWithoutTimeStampOption()
        {
            // Only the switch is recorded; no output is written or formatted here.
            Option = (c, a, co) => c.OutputWithoutTimeStamp = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "owt";
            LongCommand = "outputwithouttimestamp";
            Description = "Output doesn't print timestamp before the message.";
            Usages = new String[] {
                "-owt",
            };
        }
    }
}
