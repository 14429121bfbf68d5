/*
 * Registers "twoff"/"takeweboffline", whose action creates a WebManager and takes the web offline,
 * optionally tagging the maintenance page with an operation and task id. Both usages set the web
 * root with -w.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Web;

namespace GalmeZo.CommandLine.Operations
{
    public class TakeWebOfflineOperation : CommandLineOperation
    {
        public TakeWebOfflineOperation()
        {
            Operation = (Command c, IOutput i) => {
                var webManager = new WebManager(c, i);
                // Arg1 and Arg2 are the optional operation and task id, sent as GalmeZo-Operation
                // and GalmeZo-TaskId headers on the maintenance page.
                webManager.TakeWebOffline(c.Arg1, c.Arg2);
            };
            ShortCommand = "twoff";
            LongCommand = "takeweboffline";
            Description = "Takes the web offline by creating a app_offline.htm file. It will copy an existing maintenance.htm file from the indiv directory in the web root directory. If not, it will create a default app_offline.htm file. Optionally an operation can be added as parameter to set the http headers GalmeZo-Operation and GalmeZo-TaskId for the maintenance page.";
            // In the first usage both positional values are absent and only -w is given; -w is not
            // a call argument and reaches the manager through c.
            Usages = new string[]
            {
                "-twoff -w <workingdirectory>",
                "-twoff <operation> <taskid> -w <workingdirectory>"
            };
        }
    }
}
