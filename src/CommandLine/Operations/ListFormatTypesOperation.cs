using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.FormatTypes;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that lists the format types of the web application's common libraries
    /// with their SQL and ADE data types.
    /// </summary>
    public class ListFormatTypesOperation : CommandLineOperation
    {
        public ListFormatTypesOperation()
        {
            Operation = (Command c, IOutput i) => {
                var formatTypeManager = new FormatTypeManager(c, i);
                // The libraries are read from the bin folder of the web directory (-w, with -dev
                // its Web folder).
                formatTypeManager.ListFormatTypes();
            };
            ShortCommand = "lft";
            LongCommand = "listformattypes";
            Description = "Lists the format types found in GalmeZo.Common.dll and the other *.Common*.dll libraries of the web application's bin folder, with their SQL and ADE data types.";

            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand} -w <workingdirectory>"
            };
        }
    }
}
