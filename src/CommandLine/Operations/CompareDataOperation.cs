/*
 * Registers "cd"/"comparedata", which builds a DataFileManager for the command and output and
 * compares the data file named by Arg1.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class CompareDataOperation : CommandLineOperation
    {
        public CompareDataOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataFileManager = new DataFileManager(c, i);
                // Only Arg1 is forwarded; the database to compare against is not an argument of
                // this call.
                dataFileManager.CompareData(c.Arg1);
            };
            ShortCommand = "cd";
            LongCommand = "comparedata";
            Description = "Compares a data file to a database.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}comparedata <data file>"
            };
        }
    }
}
