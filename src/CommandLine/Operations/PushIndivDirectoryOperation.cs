/*
 * Registers "pid"/"pushindivdirectory", whose action creates an IndivPackageManager and copies the
 * current indiv directory to a target.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Indiv;

namespace GalmeZo.CommandLine.Operations
{
    public class PushIndivDirectoryOperation : CommandLineOperation
    {
        public PushIndivDirectoryOperation()
        {
            Operation = (Command c, IOutput i) => {
                var indivPackageManager = new IndivPackageManager(c, i);
                // Arg1 is the target directory; the usage line is built from LongCommand and reads
                // "-pushindivdirectory <target directory>".
                indivPackageManager.PushIndivDirectory(c.Arg1);
            };
            ShortCommand = "pid";
            LongCommand = "pushindivdirectory";
            Description = "Copies the current indiv directory to the target directory.";
            Usages = new string[]
            {
                "-" + LongCommand + " <target directory>"
            };
        }
    }
}
