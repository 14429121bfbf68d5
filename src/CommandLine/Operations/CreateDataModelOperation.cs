/*
 * Registers "cdm"/"createdatamodel", which turns a database table into a data model file. The
 * action creates a DataModelManager and passes up to three positional values, while the connection
 * string and working directory come as options.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateDataModelOperation : CommandLineOperation
    {
        public CreateDataModelOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Arg1 is the table, Arg2 the target file and Arg3 the files used to load
                // referenced entities; Arg2 and Arg3 are missing in a call such as
                // "-createdatamodel <table>" and are still passed.
                dataModelManager.CreateDataModel(c.Arg1, c.Arg2, c.Arg3);
            };
            ShortCommand = "cdm";
            LongCommand = "createdatamodel";
            Description = "Creates a data model file based on a table in the database. The second argument is the filename for storing the data model. The optional third argument is for loading the referenced entities.";

            Usages = new string[]
            {
                "-createdatamodel <table>",
                "-createdatamodel <table> <file>",
                "-createdatamodel <table> <file> <files>",
                "-createdatamodel <table> <file> -cs <connectionstring> -w <workingdirectory>",
                "-createdatamodel <table> <file> <files> -cs <connectionstring> -w <workingdirectory>",
            };
        }
    }
}
