/*
 * Registers "di"/"deployindexes", whose action builds a DataModelManager and calls DeployIndexes
 * with an optional model xml file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployIndexesOperation : CommandLineOperation
    {
        public DeployIndexesOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Arg1 is the model file; with the first usage it is absent, and no default file
                // is chosen here.
                dataModelManager.DeployIndexes(c.Arg1);
            };
            ShortCommand = "di";
            LongCommand = "deployindexes";
            Description = "Create the indexes on the tables.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deployindexes",
                $"{CommandLineInterface.ShortCommandPrefix}deployindexes <model xml file>"
            };
        }
    }
}
