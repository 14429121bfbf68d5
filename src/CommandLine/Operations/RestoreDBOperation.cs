using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that restores a database from one or more dump files (*.bak) or uris.
    /// </summary>
    public class RestoreDBOperation : CommandLineOperation
    {
        public RestoreDBOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseManager = new DatabaseManager(c, i);
                // Arg1 lists the files or uris separated by semicolons; Arg2 is an optional JSON
                // file with the restore configuration (paths, Azure retention and waiting).
                databaseManager.RestoreDB(c.Arg1, c.Arg2);
            };
            ShortCommand = "rdb";
            LongCommand = "restoredb";
            Description = "Restores the database of the connectionstring from one or more dump files (*.bak) or uris. The files or uris have to be seperated by a semicolon. Optionally a JSON configuration file with the data and log pathes and the Azure settings can be specified. Load scripts can be run afterwards with -rss.";
            // Three progress steps are reported for a restore.
            TotalActions = 3;
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}restoredb <bakfile> -cs <connectionstring>",
                $"{CommandLineParser.CommandPrefix}restoredb <bakfile_1;bakfile_2> -cs <connectionstring>",
                $"{CommandLineParser.CommandPrefix}restoredb <bakfile> <config json file> -cs <connectionstring> -cdir",
                $"{CommandLineParser.CommandPrefix}restoredb <bakfile> -cs <connectionstring> -rss <sql file>"
            };
        }
    }
}
