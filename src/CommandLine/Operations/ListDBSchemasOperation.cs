/*
 * Defines the "ldbsch" / "listdbschemas" operation. Its delegate creates a DatabaseSchemaManager
 * and calls ListDBSchemas without arguments. The usage line pairs the operation with -cs
 * <connectionstring>.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    public class ListDBSchemasOperation : CommandLineOperation
    {
        public ListDBSchemasOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dbm = new DatabaseSchemaManager(c, o);
                dbm.ListDBSchemas();
            };

            ShortCommand = "ldbsch";
            LongCommand = "listdbschemas";
            Description = "Lists all schemas in the current database.";
            TotalActions = 1;
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} -cs <connectionstring>" };
        }
    }
}
