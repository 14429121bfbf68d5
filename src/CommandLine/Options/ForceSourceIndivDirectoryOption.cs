/*
 * Defines the "fsid" / "forceindivdirectory" switch. Its handler sets ForceSourceIndivDirectory on
 * the command to the result of CommandLineParser.ExistsOption for this option in args.
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class ForceSourceIndivDirectoryOption : CommandLineOption
    {
        public ForceSourceIndivDirectoryOption()
        {
            Option = (command, args, option) =>
            {
                // No parameter is read after the switch; the result of ExistsOption is stored
                // directly.
                command.ForceSourceIndivDirectory = CommandLineParser.ExistsOption(args, option);
            };

            ShortCommand = "fsid";
            LongCommand = "forceindivdirectory";

            Description = "If set, then the files of the source indiv directory will always copied to the indiv directory, also when the files in the indiv directory are newer.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand}" };
        }

    }
}
