/*
 * Registers "cor"/"createofflinerepository", whose action creates a PackageManager and picks one
 * of two CreateOfflineRepository overloads depending on whether a second value was given.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateOfflineRepositoryOperation : CommandLineOperation
    {
        public CreateOfflineRepositoryOperation()
        {
            Operation = (Command c, IOutput i) => {
                var packageManager = new PackageManager(c, i);
                // The choice rests on Arg2 alone: a call with only a licence file leaves Arg2 null
                // or empty and uses the one-argument overload, while "Pkg 1.0.0" sets Arg1 to
                // "Pkg" and Arg2 to "1.0.0" and uses the two-argument one.
                if (string.IsNullOrEmpty(c.Arg2))
                {
                    packageManager.CreateOfflineRepository(c.Arg1);
                }
                else
                {
                    packageManager.CreateOfflineRepository(c.Arg1, c.Arg2);
                }
            };
            ShortCommand = "cor";
            LongCommand = "createofflinerepository";
            Description = "Creates an offline repository based on a licence or a packageid and version. An offline repository is a copy of a selection of nuget packages.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createofflinerepository <Licence file>",
                $"{CommandLineInterface.ShortCommandPrefix}createofflinerepository <PackageId> <Version>"
            };
        }
    }
}
