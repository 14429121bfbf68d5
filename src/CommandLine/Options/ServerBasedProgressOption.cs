/*
 * Defines the "sbp"/"serverbasedprogress" flag, which stores the result of
 * CommandLineParser.ExistsOption in ServerBasedProgress.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ServerBasedProgressOption : CommandLineOption
    {
        public ServerBasedProgressOption()
        {
            // Only the switch is recorded; this class does not decide how the progress webserver
            // determines state.
            Option = (c, a, co) => c.ServerBasedProgress = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "sbp";
            LongCommand = "serverbasedprogress";
            Description = "If set, the progress webserver will check the state based on the states of the servers and not if the application is offline or not.";
            Usages = new String[] {
                "-sbp",
            };
        }
    }
}
