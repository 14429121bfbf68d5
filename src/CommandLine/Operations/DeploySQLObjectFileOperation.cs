/*
 * Registers "dsf"/"deploysqlobjectfile", whose action creates a SQLObjectManager and installs the
 * sql object found in one file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.SQLObjects;

namespace GalmeZo.CommandLine.Operations
{
    public class DeploySQLObjectFileOperation : CommandLineOperation
    {
        public DeploySQLObjectFileOperation()
        {
            Operation = (Command c, IOutput i) => {
                var sqlObjectManager = new SQLObjectManager(c, i);
                // Arg1 is the sql object file; CreateSQLObjectOperation uses the same manager type
                // for the opposite direction, from database to file.
                sqlObjectManager.DeploySQLObjectFile(c.Arg1);
            };
            ShortCommand = "dsf";
            LongCommand = "deploysqlobjectfile";
            Description = "Installs a sql object from a given sql object file.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deploysqlobjectfile <sql object file>"
            };
        }
    }
}
