using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Repository;

namespace GalmeZo.CommandLine.Operations
{
    /// <summary>
    /// Lists the packages of the repository (newest version of each). checkenvironment runs it on
    /// every server to check that the repository can be reached.
    /// </summary>
    public class ListPackagesOperation : CommandLineOperation
    {
        public ListPackagesOperation() : base()
        {
            Operation = (c, o) =>
            {
                var repositoryManager = new RepositoryManager(c, o);
                // Arg1 is an optional search text.
                repositoryManager.ListPackages(c.Arg1);
            };

            ShortCommand = "l";
            LongCommand = "list";
            Description = "Lists the packages of the repository (newest version of each package).";
            Usages = new string[]
            {
                $"{CommandLineParser.CommandPrefix}list",
                $"{CommandLineParser.CommandPrefix}list <Search text>"
            };
        }
    }
}
