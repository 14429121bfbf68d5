/*
 * Defines the "dropsqlo" / "dropsqlobject" operation. Its delegate creates a SQLObjectManager and
 * passes c.Arg1. According to the help text, c.Arg1 names a procedure, function, view or trigger.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.SQLObjects;

namespace GalmeZo.CommandLine.Operations
{
    public class DropSQLObjectOperation : CommandLineOperation
    {
        public DropSQLObjectOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dms = new SQLObjectManager(c, o);
                // The object kind is not passed; only the name goes to DropSQLObject.
                dms.DropSQLObject(c.Arg1);
            };

            ShortCommand = "dropsqlo";
            LongCommand = "dropsqlobject";
            Description = "Drops an sql object (procedure, function, view or trigger) from the database.";
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <sql object name> -cs <connectionstring>" };
        }
    }
}
