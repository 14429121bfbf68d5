/*
 * Defines the "rss"/"restoresqlscript" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into RestoreSQLScript.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class RestoreSQLScriptOption : CommandLineOption
    {
        public RestoreSQLScriptOption()
        {
            // The script is stored as a string; nothing here reads or runs it.
            Option = (c, a, co) => c.RestoreSQLScript = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "rss";
            LongCommand = "restoresqlscript";
            Description = "Additional sql script after the creation or restore of a database.";
            // Because ShortCommand is interpolated, the usage follows any rename of "rss".
            Usages = new String[] {
                $"-{ShortCommand} <sql script>",
            };
        }
    }
}
