/*
 * Defines the "dlst" option, which stores the parameter read by
 * CommandLineParser.GetOptionParameter in InputDirectoryList.
 */
using GalmeZo.CommandLine.Base;
using System;

namespace GalmeZo.CommandLine.Options
{
    public class DirectoryListOption : CommandLineOption
    {
        public DirectoryListOption()
        {
            // The whole comma- or semicolon-separated list is kept as one string; nothing here
            // splits it.
            Option = (c, a, co) => c.InputDirectoryList = CommandLineParser.GetOptionParameter(a, co);
            ShortCommand = "dlst";
            LongCommand = "directory list";
            Description = "List of directories which will be uses by the operation. The directories are separated by comma or semicolon.";
            Usages = new String[] {
                $"-dlst <directories>",
            };
        }
    }
}
