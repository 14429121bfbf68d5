/*
 * Registers "cmgd"/"comparemergeddata"; its action creates a DataFileManager and calls
 * CompareMergedData with the data file and an optional file selection.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class CompareMergedDataOperation : CommandLineOperation
    {
        public CompareMergedDataOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataFileManager = new DataFileManager(c, i);
                // Arg1 is the data file and Arg2 the <files> restriction; the -w and -cs options
                // from the usage are not passed here and are available to the manager through c.
                dataFileManager.CompareMergedData(c.Arg1, c.Arg2);
            };
            ShortCommand = "cmgd";
            LongCommand = "comparemergeddata";
            Description = "Compares a data file with all merged data files with same sets to a database. If files are set, only this files will be considered.";
            Usages = new string[]
            {
                "-comparemergeddata <data file> <files> -w <workingdirectory> -cs <connectionstring>"
            };
        }
    }
}
