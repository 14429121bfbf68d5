using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Json;
using GalmeZo.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Migration;
using NuGet.Packaging;

namespace GalmeZo.Manifests
{
    /// <summary>
    /// Class <see cref="ManifestManager"/> is staff-function implementing methods dealing with manifests.
    /// </summary>
    public class ManifestManager
    {
        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestManager"/> class.
        /// </summary>
        /// <param name="command">Command line parameters.</param>
        /// <param name="output">Instance delivering all console outputs.</param>
        public ManifestManager(Command command, IOutput output)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            if (output == null)
                throw new ArgumentNullException(nameof(output));

            Command = command;
            Output = output;
        }

        #endregion
        #region properties

        /// <summary>
        /// Gets the command.
        /// </summary>
        /// <value>
        /// The command.
        /// </value>
        Command Command { get; set; }

        /// <summary>
        /// Gets the configured output instance.
        /// </summary>
        /// <value>
        /// The output.
        /// </value>
        IOutput Output { get; set; }

        #endregion
        #region public

        /// <summary>
        /// Prints manifest data to the <see cref="IOutput"/> instance of this <see cref="ManifestManager"/> instance.
        /// </summary>
        /// <param name="strManifestFile">The path to a manifest placeholder file (.nuspec).</param>
        public void GetManifest(string strManifestFile)
        {
            // Without a path, the manifest file is looked up in the working directory.
            if (string.IsNullOrEmpty(strManifestFile))
                strManifestFile = ManifestHelper.GetManifestFile(Command.WorkingDirectory);
            if (string.IsNullOrEmpty(strManifestFile) || !File.Exists(strManifestFile))
                throw new ArgumentException($@"Manifest file {strManifestFile} doesn't exist.");

            var manifest = ManifestHelper.GetManifest(strManifestFile);

            // Print data
            Output.Print(manifest);
        }

        /// <summary>
        /// Updates manifest data using a JSON string as input.
        /// </summary>
        /// <param name="strManifestFile">The path to a manifest placeholder file (.nuspec).</param>
        /// <param name="strJSONContent">A JSON string representation of a <see cref="JSONManifest"/> instance.</param>
        public void UpdateManifest(string strManifestFile, string strJSONContent)
        {
            if (string.IsNullOrEmpty(strManifestFile))
                throw new ArgumentException("Manifest file must be specified.");
            if (string.IsNullOrEmpty(strManifestFile) || !File.Exists(strManifestFile))
                throw new ArgumentException($@"Manifest file {strManifestFile} doesn't exist.");

            JSONManifest manifest;
            try
            {
                // A null JSON string fails in GetBytes inside the try block and is reported like
                // any parse error.
                using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONManifest));
                    manifest = (JSONManifest)serializer.ReadObject(memoryStream);
                }
            }
            catch (Exception exc)
            {
                // The message repeats the whole JSON input, and the original exception is kept as
                // the inner exception.
                throw new Exception($@"Reading Manifest failed. Reason: {exc.Message}, JSON-Input: {strJSONContent}", exc);
            }

            var fileManifest = ManifestHelper.GetManifest(strManifestFile);

            // The changes are applied to the in-memory manifest first, so a dry run still
            // exercises the update.
            ManifestHelper.UpdateManifest(fileManifest, manifest);

            // A dry run stops before the file is written.
            if (Command.WhatIf)
            {
                Output.Print($@"Updating manifest file '{strManifestFile}' should be OK.");
            }
            else
            {
                ManifestHelper.SaveManifest(strManifestFile, fileManifest);
            }
        }

        /// <summary>
        /// Creates a new manifest file.
        /// </summary>
        /// <param name="strFileName">The path to a manifest placeholder file (.nuspec).</param>
        public void CreateManifest(string strFileName)
        {
            if (string.IsNullOrEmpty(strFileName))
                throw new ArgumentException("Invalid file name.");

            // An existing file is refused even in a dry run.
            if (File.Exists(strFileName))
                throw new Exception($@"File {strFileName} already exists.");

            // The dry-run flag is passed on, so the helper decides whether a file is written.
            ManifestHelper.Createmanifest(strFileName, Command.WhatIf);

            if (Command.WhatIf)
            {
                Output.Print($@"Creating manifest file '{strFileName}' should be OK.");
            }
        }

        /// <summary>
        /// Transforms a manifest containg information with the outdated T1-style PackageReferences to a manifest containting PackageReferences with metadata, which are of the newer style introduced by Microsoft with .NET Core.
        /// </summary>
        /// <param name="strSLNProjFile">Path to the solution (.sln) for determining the base directory.</param>
        public void MigrateManifest(string strSLNProjFile)
        {
            if (string.IsNullOrEmpty(strSLNProjFile))
                throw new ArgumentException("Invalid file name.");

            // Update Manifest containing PackageReferences
            var manifestMigrator = new ManifestMigrator(Command.WorkingDirectory, Output, Command.WhatIf);
            // The migrator receives the working directory and the dry-run flag from the command,
            // so the dry-run handling is left to it.
            manifestMigrator.MigrateManifest(strSLNProjFile);
        }

        #endregion
    }
}
