/*
 * Registers "dr"/"deployrelations"; its action builds a DataModelManager and calls DeployRelations
 * to create foreign keys from an optional model xml file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployRelationsOperation : CommandLineOperation
    {
        public DeployRelationsOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Arg1 is the model file; with the first usage it is absent and is passed as is.
                dataModelManager.DeployRelations(c.Arg1);
            };
            ShortCommand = "dr";
            LongCommand = "deployrelations";
            Description = "Create the foreign key constraints between the tables.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deployrelations",
                $"{CommandLineInterface.ShortCommandPrefix}deployrelations <model xml file>"
            };
        }
    }
}
