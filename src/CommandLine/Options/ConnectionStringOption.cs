/*
 * Defines the "cs"/"connectionstring" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into InputConnectionString.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class ConnectionStringOption : CommandLineOption
    {
        public ConnectionStringOption()
        {
            // The connection string is kept as raw text; nothing here parses it or opens a
            // connection.
            Option = (c, a, co) => c.InputConnectionString = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "cs";
            LongCommand = "connectionstring";
            Description = "Connection string for the database.";
            Usages = new String[] {
                $"{CommandLineParser.OptionPrefix}cs <ConnectionString>",
            };
        }
    }
}
