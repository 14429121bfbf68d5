/*
 * Defines the "gddss" / "generatedatafilediffsqlscript" operation. Its delegate creates a
 * DataFileManager and passes three arguments: two data files to compare and an optional output sql
 * file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class GenerateDataFileDiffSQLScriptOperation : CommandLineOperation
    {
        public GenerateDataFileDiffSQLScriptOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dfi = new DataFileManager(c, o);
                // c.Arg3 is forwarded even in the two-argument usage form, where no sql file is
                // named.
                dfi.GenerateDataFileDiffSQLScript(c.Arg1, c.Arg2, c.Arg3);
            };

            ShortCommand = "gddss";
            LongCommand = "generatedatafilediffsqlscript";
            Description = "Generates a difference sql script based on a two data files.";

            Usages = new string[] { $"{CommandLineParser.CommandPrefix}{LongCommand} <data file> <data file to compare to>",
                $"{CommandLineParser.CommandPrefix}{LongCommand} <data file> <data file to compare to> <sql file>" };
        }
    }
}
