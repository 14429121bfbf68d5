/*
 * Registers "cw"/"cleanupiis", forwarding Arg1 as the web directory to a new WebManager's
 * CleanupIIS.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class CleanupIISOperation : CommandLineOperation
    {
        public CleanupIISOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // Arg1 is forwarded unchecked, so with the second usage, which gives no directory,
                // CleanupIIS receives whatever value Command holds for a missing argument.
                webManager.CleanupIIS(c.Arg1);
            };
            ShortCommand = "cw";
            LongCommand = "cleanupiis";
            Description = "Removes a virtual directory for a given path.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}cleanupiis <Web-Directory>",
                $"{CommandLineInterface.ShortCommandPrefix}cleanupiis"
            };
        }
    }
}
