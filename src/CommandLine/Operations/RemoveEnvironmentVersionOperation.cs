/*
 * Registers "rev"/"removeenvironmentversion", whose action creates an EnvironmentVersionManager
 * and removes the environment version at a path.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Environment;

namespace GalmeZo.CommandLine.Operations
{
    public class RemoveEnvironmentVersionOperation : CommandLineOperation
    {
        public RemoveEnvironmentVersionOperation()
        {
            Operation = (Command c, IOutput i) => {
                var environmentVersionManager = new EnvironmentVersionManager(c, i);
                // Arg1 is that path; both usages list the same single value, once under each
                // command name.
                environmentVersionManager.RemoveEnvironmentVersion(c.Arg1);
            };
            ShortCommand = "rev";
            LongCommand = "removeenvironmentversion";
            Description = "Removes an environment version.";
            // TotalActions is fixed at 1.
            TotalActions = 1;
            Usages = new string[]
            {
                "-rev <path>",
                "-removeenvironmentversion <path>"
            };
        }
    }
}
