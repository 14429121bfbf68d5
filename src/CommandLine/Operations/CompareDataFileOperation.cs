/*
 * Defines the "cdd" / "comparedatafile" operation. Its delegate creates a DataFileManager and
 * passes two arguments in order: the data file, then the file it is compared to.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class CompareDataFileOperation : CommandLineOperation
    {
        public CompareDataFileOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dfi = new DataFileManager(c, o);
                // Argument order is kept as typed: c.Arg1 is the first file and c.Arg2 the file it
                // is compared to.
                dfi.CompareDataFile(c.Arg1, c.Arg2);
            };

            ShortCommand = "cdd";
            LongCommand = "comparedatafile";
            Description = "Compares a data file to an other datafile.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <data file1> <data file to compare to>" };
        }
    }
}
