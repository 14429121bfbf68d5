/*
 * Registers the migration-script command. Each invocation creates a DataModelManager from the
 * parsed command and the output sink, then forwards the data model file and the optional target
 * argument.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.DataModel;

    /// <summary>
    /// Represents the GenerateMigrationScript operation.
    /// </summary>
    public class GenerateMigrationScriptOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GenerateMigrationScriptOperation"/> class.
        /// </summary>
        public GenerateMigrationScriptOperation()
        {
            Operation = (command, output) =>
            {
                var dataModelManager = new DataModelManager(command, output);
                // Per the second usage, Arg2 is a single argument holding an SQL file and a
                // history file joined by a semicolon. It is forwarded as one string, so any
                // splitting happens in the manager.
                dataModelManager.GenerateMigrationScript(command.Arg1, command.Arg2);
            };

            ShortCommand = "gms";
            LongCommand = "generatemigrationscript";
            Description = "Generates a migration script based on a data model file.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand} <data model file>",
                $"{Prefix}{LongCommand} <data model file> <sql file;sql hist file>",
            };
        }

        #endregion  // Constructor
    }
}
