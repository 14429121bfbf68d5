/*
 * Registers "bw"/"buildwebconfig", whose action creates a WebManager for the command and output
 * and calls BuildWebConfig with no arguments.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class BuildWebConfigOperation : CommandLineOperation
    {
        public BuildWebConfigOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // No positional value is forwarded, so the optional -w working directory from the
                // second usage can reach the build only through c.
                webManager.BuildWebConfig();
            };
            ShortCommand = "bw";
            LongCommand = "buildwebconfig";
            Description = "Creates or updateds the web.config based on the installed config files.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}buildwebconfig",
                $"{CommandLineInterface.ShortCommandPrefix}buildwebconfig -w <WorkingDirectory>"
            };
        }
    }
}
