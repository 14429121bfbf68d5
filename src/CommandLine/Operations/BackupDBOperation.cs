/*
 * Registers the "bdb"/"backupdb" command; each run creates a DatabaseManager over the Command and
 * output and calls BackupDB with the first two positional values.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class BackupDBOperation : CommandLineOperation
    {
        public BackupDBOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseManager = new DatabaseManager(c, i);
                // Arg2 is optional, as the first two usages show. Options such as -cs are not
                // arguments of this call, so they can reach the manager through c, which its
                // constructor receives.
                databaseManager.BackupDB(c.Arg1, c.Arg2);
            };
            ShortCommand = "bdb";
            LongCommand = "backupdb";
            Description = "Creates one ore more dump file (*.bak) of a database. The files or uri has to be seperated by a semicolon. Optionally a placeholder-file for the bak file can be generated in azure scenarios.";
            TotalActions = 3;
            Usages = new string[]
            {
                "-backupdb <bakfile> -cs <connectionstring>",
                "-backupdb <bakfile_1;backfile_2> -cs <connectionstring>",
                "-backupdb <bakfile> <bakplaceholderfile> -cs <connectionstring>"
            };
        }
    }
}
