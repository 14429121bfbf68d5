namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Manifests;

    /// <summary>
    /// Represents the MigrateManifest operation.
    /// </summary>
    public class MigrateManifestOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="MigrateManifestOperation"/> class.
        /// </summary>
        public MigrateManifestOperation()
        {
            // Arg1 is the legacy solution project file; the manifest is written to the working
            // directory.
            Operation = (command, output) =>
            {
                var manifestManager = new ManifestManager(command, output);
                manifestManager.MigrateManifest(command.Arg1);
            };

            ShortCommand = "mm";
            LongCommand = "migratemanifest";
            Description = "Creates a manifest (nuspec) file in the working directory from a legacy solution project (slnproj) file.";

            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Slnprojfile>",
            };
        }

        #endregion  // Constructor
    }
}
