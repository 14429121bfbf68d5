using GalmeZo.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository.Common;

using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;

using NuGet.Versioning;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalmeZo.Indiv.Common
{

    /// <summary>
    /// Provides member of the indiv metadata XML file.
    /// </summary>
    /// <seealso cref="GalmeZo.Packaging.Package.PackageBase" />
    public class IndivPackage : PackageBase
    {
        // DEFINITIONS

        public const string DEFAULT_INDIV_PACKAGE_ID = "Indiv";
        const string DEFAULT_INDIV_VERSION = "1.0";

        #region Properties

        /// <summary>
        /// Gets or sets the path.
        /// </summary>
        /// <value>
        /// The path.
        /// </value>
        public string Path { get; set; }

        /// <summary>
        /// Gets the file paths.
        /// </summary>
        /// <value>
        /// The file paths.
        /// </value>
        public GalmeZo.Indiv.Common.IndivFile[] Files { get; set; }

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="IndivPackage"/> class.
        /// </summary>
        public IndivPackage()
        {
            Authors = Array.Empty<string>();
            Files = Array.Empty<IndivFile>();
            // Default version 1.0 stays in place unless a later constructor overrides it.
            Version = new LegacyNuGetVersion(DEFAULT_INDIV_VERSION);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndivPackage"/> class.
        /// </summary>
        /// <param name="strPackageId">The string package identifier.</param>
        /// <exception cref="System.ArgumentNullException">strPackageId</exception>
        public IndivPackage(string strPackageId) : this()
        {
            // Whitespace-only ids are rejected as well, since the id also becomes the title and
            // the folder name of the database directory.
            if (string.IsNullOrWhiteSpace(strPackageId))
                throw new ArgumentNullException(nameof(strPackageId));

            Id = strPackageId;
            Title = strPackageId;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IndivPackage"/> class.
        /// </summary>
        /// <param name="installedPackage">The installed package.</param>
        /// <exception cref="ArgumentNullException">installedPackage</exception>
        public IndivPackage(InstalledPackage installedPackage) : this()
        {
            if (installedPackage == null)
                throw new ArgumentNullException(nameof(installedPackage));

            // Assign values from installed package to main package metadata of the given indiv package
            this.Id = installedPackage.Id;
            // Title falls back to the Id so that a package without a title still has a display
            // name.
            this.Title = installedPackage.Title ?? installedPackage.Id;
            Authors = installedPackage.Authors ?? Array.Empty<string>();
            this.Version = new LegacyNuGetVersion(installedPackage.Version);
            this.Description = installedPackage.Description;

            // The list is added to the group before it is filled; the loop below still reaches the
            // group because the group is built from this same list object.
            List<PackageDependencyGroup> dependencies = new List<PackageDependencyGroup>();
            List<PackageDependency> dependency = new List<PackageDependency>();
            // All dependencies go into a single group for any framework, so they apply whatever
            // the target framework is.
            dependencies.Add(new PackageDependencyGroup(NuGetFramework.AnyFramework, dependency));

            foreach (InstalledPackageDependency d in installedPackage.Dependencies)
            {
                // Each dependency is pinned to a range built from its installed version, so a
                // newer installed package would not be picked up by this metadata.
                dependency.Add(new PackageDependency(d.Id, new VersionRange(new LegacyNuGetVersion(d.Version))));
            }

            DependencyGroups = dependencies;
        }

        #endregion

        /// <summary>
        /// Returns the (package .nupkg) file stream associated with the package metadata.
        /// </summary>
        /// <returns></returns>
        public override Stream GetStream()
        {
            // Always throw not supported exception when trying to get package file stream.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets all files within the <see cref="IndivPackage"/> which is the content of the package.
        /// </summary>
        /// <returns></returns>
        public override IEnumerable<string> GetFiles()
        {
            // Files must not be null here; the constructors set an empty array, but the setter
            // accepts null.
            return Files.Select(f => f.Path);
        }

        /// <summary>
        /// Ensures that the database directory exists.
        /// </summary>
        /// <param name="command">The command.</param>
        public void EnsureDatabaseDirectory(Command command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            // Create directory when it not exists
            string databaseDirectory = GetDatabaseDirectory(command, Id);
            // Creating the folder on disk and recording it in Files are separate steps; a folder
            // that exists already is still added to the metadata when missing there.
            if (!Directory.Exists(databaseDirectory))
            {
                Directory.CreateDirectory(databaseDirectory);
            }

            // Add folder to metadata when it not exists
            if (Files == null || !Files.Any(f => f.Path.Equals(GetDatabaseRelativeDirectory(Id))))
            {
                // Files is rebuilt as a new array rather than changed in place, which keeps the
                // property an array and copes with a null value.
                List<IndivFile> lstFiles = Files == null ? new List<IndivFile>() : Files.ToList();
                lstFiles.Add(new IndivFile() { Path = GetDatabaseRelativeDirectory(Id) });
                Files = lstFiles.ToArray();
            }
        }

        /// <summary>
        /// Exists the database directory.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="strPackageId">The string package identifier.</param>
        /// <exception cref="ArgumentNullException">
        /// command
        /// or
        /// strPackageId
        /// </exception>
        public static bool ExistsDatabaseDirectory(Command command, string strPackageId)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (String.IsNullOrEmpty(strPackageId))
                throw new ArgumentNullException(nameof(strPackageId));

            return Directory.Exists(GetDatabaseDirectory(command, strPackageId));
        }

        /// <summary>
        /// Gets the database relative directory.
        /// </summary>
        /// <param name="strPackageId">The string package identifier.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">strPackageId</exception>
        public static string GetDatabaseRelativeDirectory(string strPackageId)
        {
            if (String.IsNullOrEmpty(strPackageId))
                throw new ArgumentNullException(nameof(strPackageId));

            // The path is relative to the package content, for example Indiv\Database\MyPkg for id
            // MyPkg, and it is what the metadata records.
            return System.IO.Path.Combine(DEFAULT_INDIV_PACKAGE_ID, "Database", strPackageId);
        }

        /// <summary>
        /// Gets the database directory.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="strPackageId">The string package identifier.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// command
        /// or
        /// strPackageId
        /// </exception>
        public static string GetDatabaseDirectory(Command command, string strPackageId)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            if (String.IsNullOrEmpty(strPackageId))
                throw new ArgumentNullException(nameof(strPackageId));

            // The absolute folder lies under the command's IndivDatabaseDirectory, named only by
            // package id, so packages with the same id share one folder.
            return System.IO.Path.Combine(command.IndivDatabaseDirectory, strPackageId);
        }
    }
}
