/*
 * Defines the "cdbsch" / "createdbschema" operation. Its delegate creates a DatabaseSchemaManager
 * and passes c.Arg1, the schema name. The connection string is given through -cs.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateDBSchemaOperation : CommandLineOperation
    {
        public CreateDBSchemaOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbm = new DatabaseSchemaManager(c, o);
                dbm.CreateDBSchema(c.Arg1);
            };

            ShortCommand = "cdbsch";
            LongCommand = "createdbschema";
            Description = "Creates a database schema in an existing database. The schema with all its content will be generated.";
            // This is the largest count among these operations. Operations that leave TotalActions
            // unassigned keep the base value.
            TotalActions = 17;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <db schema> -cs <connectionstring>" };
        }
    }
}
