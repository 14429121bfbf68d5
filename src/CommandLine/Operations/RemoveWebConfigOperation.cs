using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that deletes the web.config of the web.
    /// </summary>
    public class RemoveWebConfigOperation : CommandLineOperation
    {
        public RemoveWebConfigOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // Takes no positional argument; the target web comes from the optional -w working
                // directory. A missing web.config is no error.
                webManager.RemoveWebConfig();
            };
            ShortCommand = "rwc";
            LongCommand = "removewebconfig";
            Description = "Deletes the web.config of the web. The config files it is built from stay.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}removewebconfig",
                $"{CommandLineInterface.ShortCommandPrefix}removewebconfig -w <WorkingDirectory>"
            };
        }
    }
}
