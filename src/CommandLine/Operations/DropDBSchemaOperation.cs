/*
 * Defines the "ddbsch" / "dropdbschema" operation. Its delegate creates a DatabaseSchemaManager
 * and passes the schema name from c.Arg1. The help text holds only a data-loss warning.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class DropDBSchemaOperation : CommandLineOperation
    {
        public DropDBSchemaOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbm = new DatabaseSchemaManager(c, o);
                // There is no confirmation step in this delegate. The call runs as soon as the
                // delegate is invoked.
                dbm.DropDBSchema(c.Arg1);
            };

            ShortCommand = "ddbsch";
            LongCommand = "dropdbschema";
            Description = "WARNING: This operation leads to data lost!";
            TotalActions = 1;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <schema> -cs <connectionstring>" };
        }
    }

}
