/*
 * Registers "dl"/"delete", which removes a package from a repository through a new
 * RepositoryManager.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Repository;

namespace GalmeZo.CommandLine.Operations
{
    public class DeleteOperation : CommandLineOperation
    {
        public DeleteOperation()
        {
            Operation = (Command c, IOutput i) => {
                var repositoryManager = new RepositoryManager(c, i);
                // Arg1 is the package id, Arg2 the version and Arg3 the optional API key; when the
                // first usage omits the key, Arg3 is still passed.
                repositoryManager.DeletePackage(c.Arg1, c.Arg2, c.Arg3);
            };
            ShortCommand = "dl";
            LongCommand = "delete";
            Description = "Deletes a package on a repository.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}delete <PackageId> <Version>",
                $"{CommandLineInterface.ShortCommandPrefix}delete <PackageId> <Version> <API-Key>"
            };
        }
    }
}
