/*
 * Defines the "lfo"/"logfileonly" flag, which stores the result of CommandLineParser.ExistsOption
 * in LogFileOnly.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class LogFileOnlyOption : CommandLineOption
    {
        public LogFileOnlyOption()
        {
            // The flag is set on its own; this lambda does not check whether a log file was given
            // through LogOption.
            Option = (c, a, co) => c.LogFileOnly = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "lfo";
            LongCommand = "logfileonly";
            Description = "If set, the output will only written in the log file (if the logfile option is set).";
            Usages = new String[] {
                $"-{LongCommand}",
            };
        }
    }
}
