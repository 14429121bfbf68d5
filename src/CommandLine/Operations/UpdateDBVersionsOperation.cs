using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Database;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that writes the versions of the installed packages into the version table
    /// of the database.
    /// </summary>
    public class UpdateDBVersionsOperation : CommandLineOperation
    {
        public UpdateDBVersionsOperation()
        {
            Operation = (Command c, IOutput i) => {
                var databaseVersionManager = new DatabaseVersionManager(c, i);
                // The packages come from -w; -wf rolls the changes back.
                databaseVersionManager.UpdateDBVersions();
            };
            ShortCommand = "udbv";
            LongCommand = "updatedbversions";
            Description = "Updates the version table (adnVersion) of the database with the versions of the installed packages. The table is created if it doesn't exist.";
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}updatedbversions -cs <connectionstring> -w <directory>",
                $"{CommandLineParser.CommandPrefix}updatedbversions -cs <connectionstring> -w <directory> -ipkg <PackageId1;PackageId2>"
            };
        }
    }
}
