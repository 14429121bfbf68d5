/*
 * Defines the "w" / "workingdirectory" option. It stores the parameter in InputWorkingDirectory.
 * The fallback to the current directory named in the description is not applied here.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class WorkingDirectoryOption : CommandLineOption
    {
        public WorkingDirectoryOption()
        {
            Option = (command, args, option) =>
            {
                command.InputWorkingDirectory = CommandLineParser.GetOptionParameter(args, option);
            };

            ShortCommand = "w";
            LongCommand = "workingdirectory";

            Description = "Directory to use for operation. If not specified, the current directory will be used.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}w <Directory>" };
        }
    }
}
