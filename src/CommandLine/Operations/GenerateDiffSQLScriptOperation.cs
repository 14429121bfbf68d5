/*
 * Registers the command that produces a difference SQL script from a data file compared against a
 * database. The delegate builds a DataFileManager on each invocation and passes it the data file
 * and the optional output file name.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.DataFile;

    /// <summary>
    /// Represents the GenerateDiffSQLScript operation.
    /// </summary>
    public class GenerateDiffSQLScriptOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateDiffSQLScriptOperation"/> class.
        /// </summary>
        public GenerateDiffSQLScriptOperation()
        {
            Operation = (command, output) =>
            {
                var dataFileManager = new DataFileManager(command, output);
                // Arg2 is the optional SQL file name. The -cs connection string is not a
                // positional argument and travels to the manager only inside command.
                dataFileManager.GenerateDiffSQLScript(command.Arg1, command.Arg2);
            };

            ShortCommand = "gdss";
            LongCommand = "generatediffsqlscript";
            Description = "Generates a difference sql script based on a data file and a database. If no sql file name is defined, the filename will be generated.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand} <data file> -cs <connectionstring>",
                $"{Prefix}{LongCommand} <data file> <sql file> -cs <connectionstring>",
            };
        }

        #endregion  // Constructor
    }
}
