/*
 * Registers "df"/"deploydatafile"; its action builds a DataFileManager and installs or updates the
 * database from one xml data file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployDataFileOperation : CommandLineOperation
    {
        public DeployDataFileOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataFileManager = new DataFileManager(c, i);
                // Arg1 is the xml data file path; no other positional value is read.
                dataFileManager.DeployDataFile(c.Arg1);
            };
            ShortCommand = "df";
            LongCommand = "deploydatafile";
            Description = "Installs or updates database based on the specified xml data file.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deploydatafile <xml data file>"
            };
        }
    }
}
