/*
 * Defines the "dgoonerr"/"disablegoonlineonerror" flag, which sets DisableGoOnlineOnError from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class DisableGoOnlineOnErrorOption : CommandLineOption
    {
        public DisableGoOnlineOnErrorOption()
        {
            // Only the switch is recorded; this class does not decide how the progress web behaves
            // when a server fails.
            Option = (c, a, co) => c.DisableGoOnlineOnError = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "dgoonerr";
            LongCommand = "disablegoonlineonerror";
            Description = "Disable the possibility to go online in the progress web, when at least on server failed.";
            Usages = new String[] {
                $"-dgoonerr",
            };
        }
    }
}
