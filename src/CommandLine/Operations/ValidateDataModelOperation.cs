using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.DataModel;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that checks a data model file against the entity model schema.
    /// </summary>
    public class ValidateDataModelOperation : CommandLineOperation
    {
        public ValidateDataModelOperation()
        {
            Operation = (Command c, IOutput i) => {
                var dataModelManager = new DataModelManager(c, i);
                // Arg1 is the model XML file; every schema error is printed before the job fails.
                dataModelManager.ValidateDataModel(c.Arg1);
            };
            ShortCommand = "vdm";
            LongCommand = "validatedatamodel";
            Description = "Validates a data model file against the entity model schema and prints every error found.";

            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand} <model xml file>"
            };
        }
    }
}
