/*
 * Defines the "cud" / "cleanupdirectories" operation. Its delegate creates a WebManager and passes
 * c.Arg1. According to the usage lines, c.Arg1 can hold several directories joined by commas or
 * semicolons.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class CleanupDirectoriesOperation : CommandLineOperation
    {
        public CleanupDirectoriesOperation() : base()
        {
            Operation = (c, o) =>
            {
                var web = new WebManager(c, o);
                // The list is passed as one string. No splitting on "," or ";" happens in this
                // delegate.
                web.CleanupDirectories(c.Arg1);
            };

            ShortCommand = "cud";
            LongCommand = "cleanupdirectories";
            Description = "Deletes all directories and files in the specified directories (a list of directories, separated by comma or semicolon).";
            TotalActions = 1;

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <path_directory>", $"{CommandLineParser.CommandPrefix}{LongCommand} <path_directory>,<path_directory2>", $"{CommandLineParser.CommandPrefix}{LongCommand} <path_directory>;<path_directory2>" };
        }
    }
}
