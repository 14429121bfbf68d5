/*
 * Registers "rstapp"/"restartapplicationpool", whose action creates a WebManager and restarts an
 * application pool without positional arguments.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class RestartApplicationPoolOperation : CommandLineOperation
    {
        public RestartApplicationPoolOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // The web directory whose pool is restarted is given by the optional -w option in
                // the usages, which is not passed here and can reach the manager through c.
                webManager.RestartApplicationPool();
            };
            ShortCommand = "rstapp";
            LongCommand = "restartapplicationpool";
            Description = "Restarts the application pool of the web application of the specified web directory. The directory name has to match with the directory name configured in the iis.";
            TotalActions = 1;
            Usages = new string[]
            {
                "-rstapp",
                "-rstapp -w <workingdirectory>"
            };
        }
    }
}
