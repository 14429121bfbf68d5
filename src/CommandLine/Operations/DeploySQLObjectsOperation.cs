/*
 * Registers the deploy-SQL-objects command. The constructor only sets the names, help text and
 * usage lines, and it stores a delegate that does the work when invoked. Each invocation builds a
 * new SQLObjectManager from the parsed command and the output sink.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.SQLObjects;

    /// <summary>
    /// Represents the DeploySQLObjects operation.
    /// </summary>
    public class DeploySQLObjectsOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="DeploySQLObjectsOperation"/> class.
        /// </summary>
        public DeploySQLObjectsOperation()
        {
            Operation = (command, output) =>
            {
                var sqlObjMngr = new SQLObjectManager(command, output);
                // Arg1 is the optional object type. The bare usage gives no type, and the value is
                // forwarded unchanged either way.
                sqlObjMngr.DeploySQLObjects(command.Arg1);
            };

            ShortCommand = "ds";
            LongCommand = "deploysqlobjects";
            Description = "Installs sql objects. As optional type are 'storedprocedure', 'function', 'view', 'viewindex', 'trigger' allowed.";
            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
                $"{Prefix}{LongCommand} <type>",
            };
        }

        #endregion  // Constructor
    }
}
