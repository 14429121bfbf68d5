using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.FormatTypes;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that lists the format converters of the web application's common
    /// libraries.
    /// </summary>
    public class ListFormatConvertersOperation : CommandLineOperation
    {
        public ListFormatConvertersOperation()
        {
            Operation = (Command c, IOutput i) => {
                var formatTypeManager = new FormatTypeManager(c, i);
                // The libraries are read from the bin folder of the web directory (-w, with -dev
                // its Web folder).
                formatTypeManager.ListFormatConverters();
            };
            ShortCommand = "lfc";
            LongCommand = "listformatconverters";
            Description = "Lists the format converters found in GalmeZo.Common.dll and the other *.Common*.dll libraries of the web application's bin folder.";

            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand} -w <workingdirectory>"
            };
        }
    }
}
