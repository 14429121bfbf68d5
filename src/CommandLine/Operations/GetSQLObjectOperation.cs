/*
 * Registers the command that reads information about one SQL object. The delegate builds a
 * SQLObjectManager per invocation and passes only the object name or file name. The working
 * directory and connection string options reach the manager inside command.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.SQLObjects;

    /// <summary>
    /// Represents the GetSQLObject operation.
    /// </summary>
    public class GetSQLObjectOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetSQLObjectOperation"/> class.
        /// </summary>
        public GetSQLObjectOperation()
        {
            Operation = (command, output) =>
            {
                var sqlObjectManager = new SQLObjectManager(command, output);
                // Arg1 may be either an object name or a file name, and the delegate does not
                // distinguish between them.
                sqlObjectManager.GetSQLObject(command.Arg1);
            };

            ShortCommand = "gso";
            LongCommand = "getsqlobject";
            Description = "Gets the informations of a sql object based on a name or filename. When the connectionstring is specified, the informations are comming from the database.";
            // These usage lines spell out the short name 'gso' rather than using LongCommand.
            Usages = new[]
            {
                $"{Prefix}gso <sql object name> -w <working directory>",
                $"{Prefix}gso <sql object name> -cs <connectionstring>",
                $"{Prefix}gso <sql object file name> -w <working directory>",
                $"{Prefix}gso <sql object file name> -cs <connectionstring> -w <working directory>",
            };
        }

        #endregion  // Constructor
    }
}
