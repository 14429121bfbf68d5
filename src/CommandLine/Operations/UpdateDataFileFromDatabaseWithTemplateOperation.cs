using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Rebuilds a data file from the template it names, with its stored parameters and type, and
    /// fills it with the current data of the database.
    /// </summary>
    public class UpdateDataFileFromDatabaseWithTemplateOperation : CommandLineOperation
    {
        public UpdateDataFileFromDatabaseWithTemplateOperation()
        {
            Operation = (c, o) =>
            {
                var dataFileManager = new DataFileManager(c, o);
                // Arg1 is the data file; its template attribute names the template to use.
                dataFileManager.UpdateDataFileFromDatabaseWithTemplate(c.Arg1);
            };

            ShortCommand = "udft";
            LongCommand = "updatedatafilewithtemplate";
            Description = "Updates a data file based on the template named in the data file and the current data of the database (connection string required).";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <data file>" };
        }
    }
}
