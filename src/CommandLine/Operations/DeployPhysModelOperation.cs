/*
 * Defines the "dpm" / "deployphysmodel" operation. Its delegate creates a DataModelManager and
 * passes c.Arg1. According to the usage lines, c.Arg1 is either omitted or a semicolon-separated
 * list of physical model names.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployPhysModelOperation : CommandLineOperation
    {
        public DeployPhysModelOperation() : base()
        {
            Operation = (c, o) =>
            {
                var dms = new DataModelManager(c, o);
                // The list stays one string here. No splitting on ";" is done in this delegate.
                dms.DeployPhysModel(c.Arg1);
            };

            ShortCommand = "dpm";
            LongCommand = "deployphysmodel";
            Description = "Create the tables with primary key, unique constraints and default constraints. The indexes and relations are also created, but this can be disabled by the responding options.";
            Usages = new string[] { "-deployphysmodel", "-deployphysmodel <PhysName1;PhysName2;...PhysNameN of model>" };
        }
    }
}
