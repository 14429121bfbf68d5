/*
 * Defines the "ii"/"ignoreindiv" option, which copies the parameter read by
 * CommandLineParser.GetOptionParameter into InputIgnoreIndiv.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class IgnoreIndivOption : CommandLineOption
    {
        public IgnoreIndivOption()
        {
            // The semicolon-separated paths are kept as one string; they are not split here or
            // resolved against the indiv folder.
            Option = (c, a, co) => c.InputIgnoreIndiv = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "ii";
            LongCommand = "ignoreindiv";
            Description = "Ignores all specified files and folders. The pathes has to be relativ to the indiv folder.";
            // Because LongCommand is interpolated, the usage line follows any rename of the long
            // command.
            Usages = new String[] {
                $"-{LongCommand} <indiv-file>;<indiv-subfolder>",
            };
        }
    }
}
