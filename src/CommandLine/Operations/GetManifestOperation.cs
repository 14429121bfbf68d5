/*
 * Registers the manifest display command. Each invocation creates a ManifestManager from the
 * parsed command and the output sink and passes it the first positional argument.
 */
namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Manifests;

    /// <summary>
    /// Represents the GetManifest operation.
    /// </summary>
    public class GetManifestOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GetManifestOperation"/> class.
        /// </summary>
        public GetManifestOperation()
        {
            Operation = (command, output) =>
            {
                var manifestManager = new ManifestManager(command, output);
                // Arg1 is the manifest file path. With the bare usage it is not supplied, and
                // either way the value goes to GetManifest unchanged.
                manifestManager.GetManifest(command.Arg1);
            };

            ShortCommand = "gm";
            LongCommand = "getmanifest";
            Description = "Shows the content of the manifest (nuspec) file.";

            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Manifestfile>",
                $"{Prefix}{LongCommand}",
            };
        }

        #endregion  // Constructor
    }
}
