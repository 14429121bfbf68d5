/*
 * Registers the help command. On each invocation its delegate creates a new CommandLineParser and
 * asks it to write help to the output sink, optionally for a single operation.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;

    /// <summary>
    /// Represents the help operation.
    /// </summary>
    public class HelpOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpOperation"/> class.
        /// </summary>
        public HelpOperation()
        {
            Operation = (command, output) =>
            {
                var galmeZo = new CommandLineParser();
                // Arg1 carries the operation name from the third usage. With the bare forms it is
                // not supplied and is passed on as the command holds it.
                galmeZo.DisplayHelp(output, command.Arg1);
            };

            ShortCommand = "h";
            LongCommand = "help";
            Description = "Shows this help.";

            Usages = new[]
            {
                $"{Prefix}help",
                $"{Prefix}h",
                $"{Prefix}help <Operation>"
            };
        }

        #endregion  // Constructor
    }
}
