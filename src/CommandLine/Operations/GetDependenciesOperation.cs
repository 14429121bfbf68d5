/*
 * Registers the dependency analysis command. The delegate creates a DependencyManager, held in a
 * variable named licenceManager, and passes it the first positional argument for analysis of
 * dependencies and conflicts.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Dependency;

    /// <summary>
    /// Represents the GetDependencies operation.
    /// </summary>
    public class GetDependenciesOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetDependenciesOperation"/> class.
        /// </summary>
        public GetDependenciesOperation()
        {
            Operation = (command, output) =>
            {
                var licenceManager = new DependencyManager(command, output);
                // Per the usage lines, Arg1 may be a licence file path, inline JSON content or
                // absent. The delegate forwards it unchanged and leaves telling these cases apart
                // to the manager.
                licenceManager.AnalyseDependenciesAndConflicts(command.Arg1);
            };

            ShortCommand = "gd";
            LongCommand = "getdependencies";
            Description = "Get all dependencies of a licence file inclusive conflicts.";

            Usages = new[]
            {
                $"{Prefix}{LongCommand}",
                $"{Prefix}getdependencies <Licence file>",
                $"{Prefix}getdependencies <JSONContent>",
            };
        }

        #endregion  // Constructor
    }
}
