/*
 * Defines the "wm" / "withmanifest" switch. It sets WithManifest on the command to the result of
 * CommandLineParser.ExistsOption(args, option).
 */
using GalmeZo.CommandLine.Base;

namespace GalmeZo.CommandLine.Options
{
    public class WithManifestOption : CommandLineOption
    {
        public WithManifestOption()
        {
            Option = (command, args, option) =>
            {
                command.WithManifest = CommandLineParser.ExistsOption(args, option);
            };

            ShortCommand = "wm";
            LongCommand = "withmanifest";

            Description = "Installs the manifest file.";
            Usages = new string[] { "-wm" };
        }
    }
}
