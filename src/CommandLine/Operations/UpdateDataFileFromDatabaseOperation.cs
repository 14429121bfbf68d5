using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Reloads the records of an existing data file from the database and saves them over the same file.
    /// </summary>
    public class UpdateDataFileFromDatabaseOperation : CommandLineOperation
    {
        public UpdateDataFileFromDatabaseOperation()
        {
            Operation = (c, o) =>
            {
                var dataFileManager = new DataFileManager(c, o);
                // Arg1 is the data file; its sets, filters and parameters decide what is read.
                dataFileManager.UpdateDataFileFromDatabase(c.Arg1);
            };

            ShortCommand = "udf";
            LongCommand = "updatedatafile";
            Description = "Updates the records of a data file with the current data of the database (connection string required).";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <data file>" };
        }
    }
}
