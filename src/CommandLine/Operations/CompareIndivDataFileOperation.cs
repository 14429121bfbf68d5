/*
 * Defines the "cmidf" / "compareindivdatafile" operation. Its delegate creates a DataFileManager
 * and passes the indiv data file and an optional standard data file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class CompareIndivDataFileOperation : CommandLineOperation
    {
        public CompareIndivDataFileOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dfi = new DataFileManager(c, o);
                // In the first usage form only the indiv file is given, so c.Arg2 names no
                // standard file. The -w and -cs options are not read in this delegate.
                dfi.CompareIndivDataFile(c.Arg1, c.Arg2);
            };

            ShortCommand = "cmidf";
            LongCommand = "compareindivdatafile";
            Description = "Compares an indiv data file with the standard data file.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <indiv data file> -w <workingdirectory> -cs <connectionstring>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <indiv data file> <standard data file> -w <workingdirectory> -cs <connectionstring>" };
        }
    }
}
