/*
 * Registers "twon"/"takewebonline", the counterpart of "twoff", whose action creates a WebManager
 * and calls TakeWebOnline without positional arguments.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class TakeWebOnlineOperation : CommandLineOperation
    {
        public TakeWebOnlineOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // The web to bring online is named through the -w option in the usage, which can
                // reach the manager through c.
                webManager.TakeWebOnline();
            };
            ShortCommand = "twon";
            LongCommand = "takewebonline";
            Description = "Takes the web online again by removing the app_offline.htm file.";
            Usages = new string[]
            {
                "-twon -w <workingdirectory>"
            };
        }
    }
}
