using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that writes the model's tables, fields, relations and indexes into the
    /// legacy infrastructure tables (adeTABELLE, adeFELD, adeFKEY, adeFKEYCOL, adeINDEX).
    /// </summary>
    public class UpdateLegacyInfrastructureOperation : CommandLineOperation
    {
        public UpdateLegacyInfrastructureOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Arg1 is an optional model XML file; without it every model of the installed
                // packages is written.
                dataModelManager.UpdateLegacyInfrastructure(c.Arg1);
            };
            ShortCommand = "uli";
            LongCommand = "updatelegacyinfrastructure";
            TotalActions = 3;
            Description = "Updates the legacy infrastructure tables of the database with the data models of the installed packages, or with one data model file.";

            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand} -cs <connectionstring> -w <workingdirectory>",
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand} <model xml file> -cs <connectionstring> -w <workingdirectory>"
            };
        }
    }
}
