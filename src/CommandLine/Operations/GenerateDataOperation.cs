/*
 * Registers the data-file generation command. On invocation the delegate creates a DataFileManager
 * from the parsed command and the output sink. It then hands the manager the first four positional
 * arguments in order.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.DataFile;

    /// <summary>
    /// Represents the GenerateData operation.
    /// </summary>
    public class GenerateDataOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateDataOperation"/> class.
        /// </summary>
        public GenerateDataOperation()
        {
            Operation = (command, output) =>
            {
                var dataFileManager = new DataFileManager(command, output);
                // The arguments map by position to template file, parameter string, type and data
                // file name. Arg4 is not supplied under the first usage and is forwarded as the
                // command holds it.
                dataFileManager.GenerateDataFile(command.Arg1, command.Arg2, command.Arg3, command.Arg4);
            };

            ShortCommand = "g";
            LongCommand = "generatedata";
            Description = "Generates a data file based on the given template. The parameters are semicolon separated key-value pairs, for example: 'DokutypCd=1000;Spcd=1'. The type is optional. If no type is provided, then the type 'Base' will be used.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Template file> <Parameter> <Type>",
                $"{Prefix}{LongCommand} <Template file> <Parameter> <Type> <data file name>",
            };
        }

        #endregion  // Constructor
    }
}
