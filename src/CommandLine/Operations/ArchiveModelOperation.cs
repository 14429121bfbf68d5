/*
 * Defines the "archm" / "archivemodel" operation. Its delegate creates a DataModelManager and
 * passes c.Arg1, the table name according to the usage line.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class ArchiveModelOperation : CommandLineOperation
    {
        public ArchiveModelOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dms = new DataModelManager(c, o);
                dms.ArchiveModel(c.Arg1);
            };

            ShortCommand = "archm";
            LongCommand = "archivemodel";
            Description = "Copies a sql table to the archive database on the same sql server, then drops it from the database.";
            // The -cs and -adb options appear only in this help text. The delegate passes c and o
            // along whole rather than reading them.
            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{ShortCommand} <sql table name> -cs <connectionstring> -adb <archive database name>" };
        }
    }
}
