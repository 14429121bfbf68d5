/*
 * Defines the "ldbn"/"logdbname" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into LogDBName.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class LogDBNameOption : CommandLineOption
    {
        public LogDBNameOption()
        {
            Option = (c, a, co) => c.LogDBName = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "ldbn";
            LongCommand = "logdbname";
            Description = "Name of the database, which will be used for indiv packages in the indiv directory.";
            // Because ShortCommand is interpolated, a rename of "ldbn" carries into the usage
            // text.
            Usages = new String[] {
                $"-{ShortCommand} <logdbname>",
            };
        }
    }
}
