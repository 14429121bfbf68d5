/*
 * Registers "cso"/"createsqlobject"; its action builds a SQLObjectManager and writes the named sql
 * object from a database to a file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.SQLObjects;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateSQLObjectOperation : CommandLineOperation
    {
        public CreateSQLObjectOperation()
        {
            Operation = (Command c, IOutput i) => {
                var sqlObjectManager = new SQLObjectManager(c, i);
                // Arg1 is the sql object name; neither the target file nor the database is passed
                // as an argument here.
                sqlObjectManager.CreateSQLObject(c.Arg1);
            };
            ShortCommand = "cso";
            LongCommand = "createsqlobject";
            Description = "Creates a file with the content of the specified sql object name from a database.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createsqlobject <sql object name>"
            };
        }
    }
}
