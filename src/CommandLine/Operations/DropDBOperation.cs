/*
 * Registers the drop-database command. On each invocation its delegate builds a DatabaseManager
 * from the parsed command and the output sink, then calls DropDB.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Database;

    /// <summary>
    /// Represents the DropDB operation.
    /// </summary>
    public class DropDBOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DropDBOperation"/> class.
        /// </summary>
        public DropDBOperation()
        {
            Operation = (command, output) =>
            {
                var dbManager = new DatabaseManager(command, output);
                // No positional argument is passed here. The connection string from the -cs option
                // reaches the manager only inside command.
                dbManager.DropDB();
            };

            ShortCommand = "ddb";
            LongCommand = "dropdb";
            Description = "WARNING: This operation leads to data lost! Drops a database based on the connectionstring.";
            // Of the operations in this set, only this one assigns TotalActions, here to 1.
            TotalActions = 1;
            Usages = new[]
            {
                $"-{LongCommand} -cs <connectionstring>",
            };
        }

        #endregion  // Constructor
    }
}
