/*
 * Defines the "cdir"/"createdirectory" flag, which stores the result of
 * CommandLineParser.ExistsOption in CreateDirectory.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class CreateDirectoryOption : CommandLineOption
    {
        public CreateDirectoryOption()
        {
            Option = (c, a, co) => c.CreateDirectory = CommandLineParser.ExistsOption(a, co);
            ShortCommand = "cdir";
            LongCommand = "createdirectory";
            Description = "Creates a directory for the given operation.";
            // Because LongCommand is interpolated, the usage text follows any rename of the long
            // command.
            Usages = new String[] {
                $"-{LongCommand}",
            };
        }
    }
}
