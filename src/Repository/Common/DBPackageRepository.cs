using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuGet.Versioning;
using GalmeZo.Common;
using GalmeZo.Database.Package;
using GalmeZo.Packaging.Package;

namespace GalmeZo.Repository.Common
{
    /// <summary>
    /// Source of the database (migration) packages: one package per Migration/&lt;version&gt; folder
    /// holding a Dependency.xml, in the database directories of the installed packages
    /// (&lt;web&gt;/Database/&lt;PackageId&gt;) and, in development, in the database directories of the
    /// manifest in the working directory. The local path of each package is its version folder,
    /// which holds the migration scripts.
    /// </summary>
    public class DBPackageRepository
    {
        private const string DEPENDENCY_FILENAME = "Dependency.xml";

        private IList<IPackage> _packages;

        private Command Command { get; }

        private IOutput Output { get; }

        /// <summary>
        /// Read once on first access.
        /// </summary>
        private IList<IPackage> Packages => _packages ?? (_packages = LoadPackages());

        public DBPackageRepository(Command command, IOutput output)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            Command = command;
            Output = output;
        }

        public IEnumerable<IPackage> GetPackages()
        {
            return Packages;
        }

        public IEnumerable<IPackage> GetPackageById(string id, NuGetVersion version = null)
        {
            var result = Packages.Where(p => p.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            if (version != null)
                result = result.Where(p => p.Version == version);
            return result;
        }

        private IList<IPackage> LoadPackages()
        {
            var packages = new List<IPackage>();

            foreach (string strDatabaseDirectory in GetDatabaseDirectories())
            {
                string strMigrationDirectory = Path.Combine(strDatabaseDirectory, Constants.MIGRATION_FOLDER);
                if (!Directory.Exists(strMigrationDirectory))
                    continue;

                foreach (string strVersionDirectory in Directory.GetDirectories(strMigrationDirectory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                {
                    string strDirectoryName = Path.GetFileName(strVersionDirectory);
                    // Begin and End hold the scripts around the migration, not a version.
                    if (strDirectoryName.Equals(Constants.MIGRATION_BEGIN_FOLDER, StringComparison.InvariantCultureIgnoreCase) ||
                        strDirectoryName.Equals(Constants.MIGRATION_END_FOLDER, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    string strDependencyFile = Path.Combine(strVersionDirectory, DEPENDENCY_FILENAME);
                    if (!File.Exists(strDependencyFile))
                    {
                        Output?.Print(OutputLevel.Trace, "Migration folder '" + strVersionDirectory + "' has no " + DEPENDENCY_FILENAME + " and is ignored.");
                        continue;
                    }

                    DBPackage dbPackage = ReadDBPackage(strDependencyFile);
                    dbPackage.LocalPath = strVersionDirectory;

                    // The first folder found for an id and version wins, so development directories
                    // come before the installed ones.
                    if (packages.Any(p => p.Id.Equals(dbPackage.Id, StringComparison.InvariantCultureIgnoreCase) && p.Version == new LegacyNuGetVersion(dbPackage.Version)))
                    {
                        Output?.Print(OutputLevel.Trace, "Migration folder '" + strVersionDirectory + "' of '" + dbPackage + "' is ignored, because the package was already found.");
                        continue;
                    }

                    packages.Add(new DBRepositoryPackage(dbPackage));
                }
            }

            return packages;
        }

        private IEnumerable<string> GetDatabaseDirectories()
        {
            var directories = new List<string>();

            if (Command.IsDevelopement && ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
                directories.AddRange(Command.DevelopmentDatabaseDirectories);

            if (Directory.Exists(Command.DatabaseDirectory))
                directories.AddRange(Directory.GetDirectories(Command.DatabaseDirectory).OrderBy(d => d, StringComparer.OrdinalIgnoreCase));

            return directories.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static DBPackage ReadDBPackage(string strDependencyFile)
        {
            // Checks id, version and the dependencies first and names the file in its message.
            DBPackage.IsValid(strDependencyFile);

            using (var stream = new FileStream(strDependencyFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(DBPackage));
                return (DBPackage)serializer.Deserialize(stream);
            }
        }
    }
}
