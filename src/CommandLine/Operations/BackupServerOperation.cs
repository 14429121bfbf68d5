/*
 * Defines the "bsrv" / "backupserver" operation. Its delegate creates an EnvironmentManager and
 * forwards c.Arg1 and c.Arg2, the destination directory and an optional key/value list of cleanup
 * entries.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class BackupServerOperation : CommandLineOperation
    {
        public BackupServerOperation() : base()
        {
            Operation = (c, o) =>
            {
                var env = new EnvironmentManager(c, o);
                // The first two usage forms give no second argument, yet c.Arg2 is still forwarded
                // as is.
                env.BackupServer(c.Arg1, c.Arg2);
            };

            ShortCommand = "bsrv";
            LongCommand = "backupserver";
            Description = "Copies the licence file and optionally the complete indiv directory as zip file to the given destination.";

            // Set to 2 for this operation. Operations that leave TotalActions unassigned keep the
            // value from the base constructor.
            TotalActions = 2;

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <destinationdirectory> -w <workingdirectory>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <destinationdirectory> -w <workingdirectory> -ici",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <destinationdirectory> <key/value list of indiv.config entries to cleanup> -w <workingdirectory> -ici" };
        }
    }
}
