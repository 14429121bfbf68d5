/*
 * Registers the command that turns a data file into an SQL script. On each invocation the delegate
 * builds a DataFileManager and forwards the data file and the optional output file name.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.DataFile;

    /// <summary>
    /// Represents the GenerateSQLScript operation.
    /// </summary>
    public class GenerateSQLScriptOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateSQLScriptOperation"/> class.
        /// </summary>
        public GenerateSQLScriptOperation()
        {
            Operation = (command, output) =>
            {
                var dataFileManager = new DataFileManager(command, output);
                // Arg2 is not supplied under the first usage and is forwarded as the command holds
                // it.
                dataFileManager.GenerateSQLScript(command.Arg1, command.Arg2);
            };

            ShortCommand = "gss";
            LongCommand = "generatesqlscript";
            Description = "Generates a sql script based on a data file. If no sql file name is defined, the filename will be generated.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand} <data file>",
                $"{Prefix}{LongCommand} <data file> <sql file>",
            };
        }

        #endregion  // Constructor
    }
}
