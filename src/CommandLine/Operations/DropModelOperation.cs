/*
 * Defines the "dropm" / "dropmodel" operation. Its delegate creates a DataModelManager and passes
 * the table name from c.Arg1. The connection string comes through -cs.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class DropModelOperation : CommandLineOperation
    {
        public DropModelOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dms = new DataModelManager(c, o);
                // The table name is forwarded unchecked, and no prompt is shown here.
                dms.DropModel(c.Arg1);
            };

            ShortCommand = "dropm";
            LongCommand = "dropmodel";
            Description = "Drops an sql table from the database.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <sql table name> -cs <connectionstring>" };
        }
    }
}
