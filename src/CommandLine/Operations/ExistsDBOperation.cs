/*
 * Defines the "edb" / "existsdb" operation. Its delegate creates a DatabaseManager and passes
 * c.Arg1, the database name. The second usage form leaves that name out when the connection string
 * already holds it.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class ExistsDBOperation : CommandLineOperation
    {
        public ExistsDBOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbm = new DatabaseManager(c, o);
                // Any value ExistsDB returns is discarded by this delegate, which itself returns
                // nothing.
                dbm.ExistsDB(c.Arg1);
            };

            ShortCommand = "edb";
            LongCommand = "existsdb";
            Description = "Return true, if the database with the given name exists on the sql-server defined with the connectionstring.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}existsdb <Database-Name> -cs <connectionstring>",
                $"{CommandLineParser.CommandPrefix}existsdb -cs <connectionstring with database name>" };
        }
    }
}
