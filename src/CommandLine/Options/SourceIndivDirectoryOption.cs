/*
 * Defines the "sid"/"sourceindivdirectory" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into SourceIndivDirectory.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class SourceIndivDirectoryOption : CommandLineOption
    {
        public SourceIndivDirectoryOption()
        {
            // The path is stored as given, with no check that it exists.
            Option = (c, a, co) => c.SourceIndivDirectory = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "sid";
            LongCommand = "sourceindivdirectory";
            Description = "Path to the indiv directory, which will be used for deployment.";
            // Because ShortCommand is interpolated, the usage follows any rename of "sid".
            Usages = new String[] {
                $"-{ShortCommand} <indiv directory path>",
            };
        }
    }
}
