namespace GalmeZo.CommandLine.Operations
{
    using GalmeZo.Common;
    using GalmeZo.CommandLine.Base;
    using GalmeZo.Manifests;

    /// <summary>
    /// Represents the UpdateManifest operation.
    /// </summary>
    public class UpdateManifestOperation : CommandLineOperation
    {
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateManifestOperation"/> class.
        /// </summary>
        public UpdateManifestOperation()
        {
            // Arg1 is the manifest file to update, Arg2 the JSON content of the new manifest data.
            Operation = (command, output) =>
            {
                var manifestManager = new ManifestManager(command, output);
                manifestManager.UpdateManifest(command.Arg1, command.Arg2);
            };

            ShortCommand = "um";
            LongCommand = "updatemanifest";
            Description = "Updates the manifest (nuspec) file with the data of the JSON content (Id, Version, Title, Summary, Authors, Owners, Tags, Description, ReleaseNotes, Dependencies, Files).";

            Usages = new[]
            {
                $"{Prefix}{LongCommand} <Manifestfile> <JSONContent>",
            };
        }

        #endregion  // Constructor
    }
}
