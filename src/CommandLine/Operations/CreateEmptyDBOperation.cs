/*
 * Registers "cedb"/"createemptydb"; its action builds a DatabaseManager for the command and output
 * and calls CreateEmptyDB with the optional database directory.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateEmptyDBOperation : CommandLineOperation
    {
        public CreateEmptyDBOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseManager = new DatabaseManager(c, i);
                // Arg1 is the database directory and is absent in the first usage; -cs and -w are
                // not forwarded and reach the manager via c.
                databaseManager.CreateEmptyDB(c.Arg1);
            };
            ShortCommand = "cedb";
            LongCommand = "createemptydb";
            Description = "Creates an empty database based on the connectionstring. The database will be generated into the optionally database directory. If no database directory is specified, the default pathes will be used.";
            // TotalActions is fixed at 4 for this command.
            TotalActions = 4;
            Usages = new string[]
            {
                "-createemptydb -cs <connectionstring> -w <directory>",
                "-createemptydb <database directory> -cs <connectionstring> -w <directory>"
            };
        }
    }
}
