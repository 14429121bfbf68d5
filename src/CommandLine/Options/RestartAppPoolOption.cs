/*
 * Defines the "rap"/"restartapppool" flag, which sets RestartAppPool from
 * CommandLineParser.ExistsOption.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class RestartAppPoolOption : CommandLineOption
    {
        public RestartAppPoolOption()
        {
            // Only the switch is stored; no application pool is touched here.
            Option = (c, a, co) => c.RestartAppPool = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "rap";
            LongCommand = "restartapppool";
            Description = "If set, the application pool of the web directory will be restarted.";
            Usages = new String[] {
                "-rap",
            };
        }
    }
}
