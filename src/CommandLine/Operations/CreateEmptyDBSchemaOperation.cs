/*
 * Defines the "cedbsch" / "createemptydbschema" operation. Like "cdbsch", it creates a
 * DatabaseSchemaManager and passes the schema name from c.Arg1, but it calls CreateEmptyDBSchema
 * instead.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateEmptyDBSchemaOperation : CommandLineOperation
    {
        public CreateEmptyDBSchemaOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbm = new DatabaseSchemaManager(c, o);
                dbm.CreateEmptyDBSchema(c.Arg1);
            };

            ShortCommand = "cedbsch";
            LongCommand = "createemptydbschema";
            Description = "Creates an empty database schema in an existing database based on the connectionstring.";
            // No TotalActions is assigned, so this operation keeps the value the base constructor
            // sets.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <db schema> -cs <connectionstring>" };
        }
    }
}
