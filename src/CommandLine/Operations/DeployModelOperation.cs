/*
 * Registers "dm"/"deploymodel"; its action builds a DataModelManager and calls DeployModel with an
 * optional model xml file.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployModelOperation : CommandLineOperation
    {
        public DeployModelOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Only Arg1 is forwarded, so the options that turn off index and relation creation
                // are not call arguments and can reach DeployModel through c.
                dataModelManager.DeployModel(c.Arg1);
            };
            ShortCommand = "dm";
            LongCommand = "deploymodel";
            Description = "Create the tables with primary key, unique constraints and default constraints. The indexes and relations are also created, but this can be disabled by the responding options.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deploymodel",
                $"{CommandLineInterface.ShortCommandPrefix}deploymodel <model xml file>"
            };
        }
    }
}
