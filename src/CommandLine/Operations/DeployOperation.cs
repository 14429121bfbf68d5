/*
 * Registers "d"/"deploy", whose action creates a PackageManager and calls Deploy with one optional
 * source: a licence file, a manifest file or JSON content.
 */
using GalmeZo.CommandLine.Base;
using GalmeZo.Common;
using GalmeZo.Deploy;

namespace GalmeZo.CommandLine.Operations
{
    public class DeployOperation : CommandLineOperation
    {
        public DeployOperation()
        {
            Operation = (Command c, IOutput i) => {
                var packageManager = new PackageManager(c, i);
                // Arg1 is passed unchanged whatever its form, and this lambda does not tell file
                // paths from JSON content; the withdata and dlst options are not call arguments
                // and travel in c.
                packageManager.Deploy(c.Arg1);
            };
            ShortCommand = "d";
            LongCommand = "deploy";
            Description = "Deploy all packages of a licence file or manifest file (nuspec) in development. In development all types of data will be extracted, in production an additional type can specified with the withdata-option. Directories, which have to be cleaned up can be added with the dlst-option.";
            // TotalActions is a fixed 11.
            TotalActions = 11;
            Usages = new string[]
            {
                $"{CommandLineInterface.ShortCommandPrefix}deploy",
                $"{CommandLineInterface.ShortCommandPrefix}deploy <Licence file>",
                $"{CommandLineInterface.ShortCommandPrefix}deploy <Manifest file>",
                $"{CommandLineInterface.ShortCommandPrefix}deploy <JSONContent>"
            };
        }
    }
}
