/*
 * Defines the "vb" / "verbose" switch. It sets the command's Verbose to the result of
 * CommandLineParser.ExistsOption(args, option).
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class VerboseOption : CommandLineOption
    {
        public VerboseOption()
        {
            Option = (command, args, option) =>
            {
                command.Verbose = CommandLineParser.ExistsOption(args, option);
            };

            ShortCommand = "vb";
            LongCommand = "verbose";

            Description = "Verbose output.";
            Usages = new string[] { "-vb" };
        }
    }
}
