/*
 * Registers "cidf"/"createindivdatafile"; its action creates a DataFileManager and derives an
 * indiv data file from an existing data file and the database.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateIndivDataFileOperation : CommandLineOperation
    {
        public CreateIndivDataFileOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataFileManager = new DataFileManager(c, i);
                // Arg1 is the data file, Arg2 the package id and Arg3 the indiv package id; the
                // -cs connection string is not passed and is available through c.
                dataFileManager.CreateIndivDataFile(c.Arg1, c.Arg2, c.Arg3);
            };
            ShortCommand = "cidf";
            LongCommand = "createindivdatafile";
            Description = "Creates an indiv data file based on an existing data file and a database.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createindivdatafile <Data-File> <PackageId> <IndivPackageId> -cs <connectionstring>"
            };
        }
    }
}
