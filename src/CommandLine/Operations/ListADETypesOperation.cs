/*
 * Binds the short and long command names to a handler that, on each run, creates a
 * FormatTypeManager from the parsed command and output and lets it print the ADE types.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.FormatTypes;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Command-line entry that lists the ADE data types with their SQL types.
    /// </summary>
    public class ListADETypesOperation : CommandLineOperation
    {
        public ListADETypesOperation()
        {
            Operation = (Command c, IOutput i) => {
                var formatTypeManager = new FormatTypeManager(c, i);
                formatTypeManager.ListADETypes();
            };
            ShortCommand = "lat";
            LongCommand = "listadetypes";
            Description = "Lists the ADE data types and the SQL type each one stands for.";

            // Only one usage, with no argument.
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}{LongCommand}"
            };
        }
    }
}
