/*
 * Registers "cm"/"createmanifest", whose action creates a ManifestManager over the command and
 * output and calls CreateManifest.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Manifests;

namespace GalmeZo.CommandLine.Operations
{
    public class CreateManifestOperation : CommandLineOperation
    {
        public CreateManifestOperation()
        {
            Operation = (Command c, IOutput i) => {
                var manifestManager = new ManifestManager(c, i);
                // Arg1 is the manifest (nuspec) file to create, the only positional value the
                // usage lists.
                manifestManager.CreateManifest(c.Arg1);
            };
            ShortCommand = "cm";
            LongCommand = "createmanifest";
            Description = "Creates an empty manifest (nuspec) file.";
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}createmanifest <Manifestfile>",
            };
        }
    }
}
