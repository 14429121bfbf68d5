/*
 * Registers "cdb"/"createdb", the command that builds a database from a connection string. Its
 * action creates a DatabaseManager over the command and output and passes only the optional
 * database directory; every other choice in the usages travels as an option.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateDBOperation : CommandLineOperation
    {
        public CreateDBOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseManager = new DatabaseManager(c, i);
                // Arg1 is the database directory and is absent in the first usage; -cs, -w, -idb,
                // -wd and -rpldb are not arguments of CreateDB and reach it via c.
                databaseManager.CreateDB(c.Arg1);
            };
            ShortCommand = "cdb";
            LongCommand = "createdb";
            Description = "Creates a database based on the connectionstring. The database will be generated into the optionally database directory. If no database directory is specified, the default pathes will be used. The base data can optionally ignored and additional data can specified with arguments. With the option replacedb an existing database will be dropped and recreated.";
            // TotalActions is a fixed 23 here, not computed from the chosen options.
            TotalActions = 23;
            Usages = new string[]
            {
                "-createdb -cs <connectionstring>",
                "-createdb <database directory> -cs <connectionstring>",
                "-createdb <database directory> -cs <connectionstring> -w <directory>",
                "-createdb -cs <connectionstring> -w <directory> -idb",
                "-createdb -cs <connectionstring> -w <directory> -wd <Type>;<PackageId>",
                "-createdb -cs <connectionstring> -w <directory> -rpldb",
            };
        }
    }
}
