/*
 * Defines the "log"/"logfile" option, which fills two properties from the same arguments: Log from
 * CommandLineParser.ExistsOption and LogFile from GetOptionParameter.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class LogOption : CommandLineOption
    {
        public LogOption()
        {
            // Usages lists the option both with and without a file, so the flag and the file
            // parameter are recorded separately.
            Option = (c, a, co) => {
                c.Log = CommandLineParser.ExistsOption(a, co);
                c.LogFile = CommandLineParser.GetOptionParameter(a, co);
            };
            ShortCommand = "log";
            LongCommand = "logfile";
            Description = "File to log output.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}log",
                $"{CommandLineParser.OptionPrefix}log <file>",
            };
        }
    }
}
