/*
 * Registered under ShortCommand "prepsrv" and LongCommand "prepareserver", its action builds an
 * EnvironmentManager per run from the command and output and forwards one optional value to
 * PrepareServer.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that prepares a server to run the newest GalmeZo.exe.
    /// </summary>
    public class PrepareServerOperation : CommandLineOperation
    {
        public PrepareServerOperation()
        {
            Operation = (Command c, IOutput i) => {
                var environmentManager = new EnvironmentManager(c, i);
                // Arg1 is the optional tool directory; the -e version option is not a call
                // argument and is available through c.
                environmentManager.PrepareServer(c.Arg1);
            };
            ShortCommand = "prepsrv";
            LongCommand = "prepareserver";
            Description = "Prepares a server for having the newest GalmeZo.exe.";
            Usages = new string[]
            {
                "-prepsrv",
                "-prepsrv <tool directory>",
                "-prepsrv -e <adenetexe version>"
            };
        }
    }
}
