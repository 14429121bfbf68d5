/*
 * Keeps the list of packages installed in the command's working directory in memory and mirrors it
 * to a packages.json file there. The constructor opens the legacy file named by
 * NuGetConstants.PackageReferenceFile if it exists. LoadInstalledPackages then fills the list from
 * packages.json. If that file is missing, it migrates the legacy references through dependency
 * analysis against the remote source, and otherwise starts empty. Afterwards the legacy file is
 * renamed with a ".migrated" suffix. AddPackage, RemovePackage and UpdatePackages change the list
 * and rewrite the JSON through SavePackagesConfigFile. ReplacePackage changes only the in-memory
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.Dependency.Analysis;
using GalmeZo.Packaging.Package;
using NuGet.Packaging;
using NuGet.Versioning;
using NuGet.Configuration;
using NuGet.Packaging.Core;
using Newtonsoft.Json;

namespace GalmeZo.Repository.Common
{
    public class InstalledPackagesFile
    {
        public string PackagesFile { get; }

        /// <summary>
        /// Null only until LoadInstalledPackages runs; every branch there assigns a list, so it is
        /// non-null once the constructor returns.
        /// </summary>
        private List<IPackage> Packages { get; set; }
        /// <summary>
        /// Set only when the legacy file existed at construction. RemovePackageReferenceFile clears
        /// it after a successful rename, so a non-null value means the legacy file may still need
        /// renaming.
        /// </summary>
        private PackagesConfigReader ConfigReader { get; set; }
        private string PackagesReferencePath { get; }

        private Command Command { get; }

        public InstalledPackagesFile(Command command)
        {
            if (command == null)
            { 
                throw new ArgumentNullException(nameof(command));
            }

            Command = command;

            PackagesFile = Path.Combine(Command.WorkingDirectory, "packages.json");
            PackagesReferencePath = Path.Combine(Command.WorkingDirectory, NuGetConstants.PackageReferenceFile);

            if (File.Exists(PackagesReferencePath))
            {
                // Opened read-only with FileShare.Read so other readers of the legacy file are not
                // blocked.
                using (FileStream packagesReferenceStream = new FileStream(PackagesReferencePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // for backwards compatibility
                    ConfigReader = new PackagesConfigReader(packagesReferenceStream, false);
                }
            }

            // Must follow the reader setup, because migration and the legacy-file rename both
            // depend on ConfigReader.
            LoadInstalledPackages();
        }

        public IList<IPackage> GetPackages()
        {
            // Returns the live list, not a copy; edits made through it reach packages.json only
            // when a later Add, Remove or Update call saves.
            return Packages;
        }

        public void AddPackage(IPackage package)
        {
            if (package == null)
            {
                return;
            }

            // A match needs the same id ignoring case and a version equal by ==. So "Foo" 1.0 is
            // not added twice, but "Foo" 2.0 is added next to an installed "Foo" 1.0.
            var installedPackage = Packages.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.InvariantCultureIgnoreCase) && p.Version == package.Version);
            if (installedPackage == null)
            {
                Packages.Add(package);
            }

            // Saves even when nothing was added, so the file is rewritten from the current list
            // every time.
            SavePackagesConfigFile();
        }

        public void RemovePackage(IPackage package)
        {
            if (package == null)
            {
                return;
            }

            var installedPackage = Packages.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.InvariantCultureIgnoreCase) && p.Version == package.Version);
            if (installedPackage != null)
            {
                Packages.Remove(installedPackage);
            }

            SavePackagesConfigFile();
        }

        /// <summary>
        /// Makes the list match the given collection by id. Example: installed A 1.0 and B 2.0,
        /// given A 1.1 and C 1.0. A becomes 1.1, C is added and B is removed. Given A 0.9 instead,
        /// the installed A 1.0 stays. An empty collection removes everything, and the save then
        /// deletes packages.json.
        /// </summary>
        public void UpdatePackages(ICollection<IPackage> packages)
        {
            if (packages == null)
            {
                return;
            }

            foreach (IPackage package in packages)
            {
                IPackage installedPackage = Packages.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.InvariantCultureIgnoreCase));
                if (installedPackage != null)
                {
                    // Both versions are rebuilt from their string form as PackageVersion values
                    // before comparing. Because of >=, an equal version also replaces the entry
                    // with the passed instance.
                    if (new PackageVersion(package.Version.ToString()) >= new PackageVersion(installedPackage.Version.ToString()))
                    {
                        Packages.Remove(installedPackage);
                        Packages.Add(package);
                    }
                }
                else
                {
                    Packages.Add(package);
                }
            }

            // Iterates over a copy so removing from Packages does not break the enumeration.
            foreach (IPackage installedPackage in Packages.ToList())
            {
                IPackage updatedPackage = packages.FirstOrDefault(p => p.Id.Equals(installedPackage.Id, StringComparison.InvariantCultureIgnoreCase));
                if (updatedPackage == null)
                {
                    Packages.Remove(installedPackage);
                }
            }

            SavePackagesConfigFile();
        }

        public void RemoveFile()
        {
            if (File.Exists(PackagesFile))
            {
                try
                {
                    // A failed delete is swallowed, and the legacy file is still handled below.
                    File.Delete(PackagesFile);
                }
                catch
                {
                    // ignored
                }
            }

            RemovePackageReferenceFile();
        }

        /// <summary>
        /// Swaps an entry for a loaded package with the same id (ignoring case) and the same
        /// version; mismatches throw. Nothing is saved here, so the swap reaches disk only with a
        /// later save.
        /// </summary>
        public void ReplacePackage(LocalRepositoryPackage package, NuGetPackage loadedPackage)
        {
            if (package == null)
            { 
                return;
            }

            if (loadedPackage == null)
            {
                return;
            }

            if (!package.Id.Equals(loadedPackage.Id, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("Replacement package has not the same package id.");
            }

            if (package.Version != loadedPackage.Version)
            {
                throw new Exception("Replacement package has not the same version.");
            }

            // List.Remove uses the list's equality for the given instance; the loaded package is
            // added regardless of whether anything was removed.
            this.Packages.Remove(package);
            this.Packages.Add(loadedPackage);
        }

        private void LoadInstalledPackages()
        {
            // Makes repeated calls do nothing once the list exists.
            if (this.Packages != null)
            {
                return;
            }

            List<IPackage> packages = null;

            // packages.json takes priority: when it exists, the legacy references are never
            // migrated, even if that legacy file is also present.
            if (File.Exists(this.PackagesFile))
            {
                packages = new List<IPackage>();
                InstalledPackage[] installedPackages = ReadFile(this.PackagesFile);
                if (installedPackages != null)
                {
                    foreach (InstalledPackage package in installedPackages)
                    {
                        // The Indiv flag selects the package type, mirroring the Indiv = package
                        // is IndivPackage mapping used when saving.
                        if (package.Indiv)
                        {
                            packages.Add(new IndivPackage(package));
                        }
                        else
                        {
                            packages.Add(new LocalRepositoryPackage(package));
                        }
                    }
                }

                this.Packages = packages;
            }

            // Migration runs only without packages.json. The result is saved at once, so the next
            // load reads JSON instead of migrating again, unless the result was empty.
            if (packages == null && this.ConfigReader != null)
            {
                packages = MigratePackages().ToList();

                this.Packages = packages;
                SavePackagesConfigFile();
            }

            if (packages == null)
            {
                this.Packages = new List<IPackage>();
            }

            // Renames the legacy file after migration, and also when packages.json already
            // existed, so the legacy list is not consulted again.
            if (this.ConfigReader != null && File.Exists(this.PackagesReferencePath))
            {
                RemovePackageReferenceFile();
            }
        }

        /// <summary>
        /// Turns each legacy reference into a dependency whose version range has the listed version
        /// as its minimum, and wraps them in one TopLevelPackage. The graph is resolved against the
        /// remote source and sorted. Any resolved entry whose id is not among the legacy references
        /// is then dropped, so transitive dependencies are left out and only listed ids remain, in
        /// sorted order.
        /// </summary>
        private IEnumerable<IPackage> MigratePackages()
        {
            IList<PackageReference> packageReferences = this.ConfigReader.GetPackages().ToList();
            if (!packageReferences.Any())
            {
                return new List<IPackage>();
            }

            Collection<PackageDependency> dependencies = new Collection<PackageDependency>();

            foreach (PackageReference packageReference in packageReferences)
            {
                dependencies.Add(new PackageDependency(packageReference.PackageIdentity.Id, new VersionRange(new LegacyNuGetVersion(packageReference.PackageIdentity.Version))));
            }

            IPackage masterPackage = new TopLevelPackage(dependencies);
            IRepository<IPackage> remoteRepository = ServerRepositoryFactory.GetPackageSource(this.Command);

            var analyzer = new DependencyAnalyzer<PackageEntry>(remoteRepository, this.Command, null);
            ICollection<PackageEntry> unsortedPackages = analyzer.Analyze(masterPackage, true);
            var sorter = new DependencySorter<PackageEntry>();
            unsortedPackages = sorter.SortDependencyList(unsortedPackages);

            foreach (PackageEntry package in unsortedPackages)
            {
                if (packageReferences.FirstOrDefault(p => p.PackageIdentity.Id.Equals(package.Id, StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    package.MarkToUninstall = true;
                }
            }

            // A lazy query; the caller's ToList forces it.
            return unsortedPackages.Where(p => !p.MarkToUninstall).Select(p => p.Package);
        }

        private void RemovePackageReferenceFile()
        {
            if (this.ConfigReader == null)
            {
                return;
            }

            if (!File.Exists(this.PackagesReferencePath))
            {
                return;
            }

            try
            {
                // An older ".migrated" backup is deleted first so the move does not fail on an
                // existing target.
                string packagesReferenceBackupPath = this.PackagesReferencePath + ".migrated";
                if (File.Exists(packagesReferenceBackupPath))
                {
                    File.Delete(packagesReferenceBackupPath);
                }

                File.Move(this.PackagesReferencePath, packagesReferenceBackupPath);

                // Cleared only after the move succeeds. Any failure is swallowed and leaves the
                // reader set, so a later call tries again.
                this.ConfigReader = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty or null path throws, and a missing file gives null. A parse failure is rethrown
        /// with the path and the full file content in the message.
        /// </summary>
        private InstalledPackage[] ReadFile(string strFile)
        {
            if (string.IsNullOrEmpty(strFile))
            { 
                throw new ArgumentNullException(nameof(strFile));
            }

            if (!File.Exists(strFile))
            { 
                return null;
            }

            string strContent = File.ReadAllText(strFile);
            try
            {
                // The text is re-encoded as UTF-8 bytes because DataContractJsonSerializer reads
                // from a stream.
                using (MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strContent)))
                {
                    var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(InstalledPackage[]));
                    return (InstalledPackage[])serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Reading file '" + strFile + "' failed. Reason: " + ex.Message + " (Content: " + strContent + ")", ex);
            }
        }

        /// <summary>
        /// Flattens each package into an InstalledPackage record. Only the first dependency group
        /// is kept, and each dependency's version is stored as its range minimum, so a range like
        /// [1.0, 2.0) is saved as "1.0".
        /// </summary>
        private void SavePackagesConfigFile()
        {
            List<InstalledPackage> unifiedPackages = new List<InstalledPackage>();
            if (this.Packages != null && this.Packages.Any())
            {
                foreach (IPackage package in this.Packages)
                {
                    List<InstalledPackageDependency> dependencies = new List<InstalledPackageDependency>();
                    if (package.DependencyGroups != null && package.DependencyGroups.Any())
                    {
                        PackageDependencyGroup dependencyGroup = package.DependencyGroups.FirstOrDefault();
                        if (dependencyGroup?.Packages != null && dependencyGroup.Packages.Any())
                        {
                            dependencies.AddRange(dependencyGroup.Packages.Select(packageDependency => new InstalledPackageDependency
                            {
                                Id = packageDependency.Id,
                                Version = packageDependency.VersionRange?.MinVersion?.ToString()
                            }));
                        }
                    }

                    unifiedPackages.Add(new InstalledPackage()
                    {
                        Id = package.Id,
                        Version = package.Version?.ToString(),
                        Indiv = package is IndivPackage,
                        Description = package.Description,
                        Title = package.Title,
                        Authors = package.Authors?.ToArray(),
                        Owners = package.Owners?.ToArray(),
                        IconUrl = package.IconUrl,
                        LicenseUrl = package.LicenseUrl,
                        Summary = package.Summary,
                        ReleaseNotes = package.ReleaseNotes,
                        Tags = package.Tags,
                        Copyright = package.Copyright,
                        Dependencies = dependencies.ToArray()
                    });
                }
            }

            string strJsonNew;
            using (var stream = new MemoryStream())
            {
                var serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(InstalledPackage[]));
                serializer.WriteObject(stream, unifiedPackages.ToArray());
                stream.Flush();
                stream.Position = 0;

                using (var strReader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    strJsonNew = strReader.ReadToEnd();
                    // DataContractJsonSerializer writes "/" as "\/", so URLs such as IconUrl would
                    // otherwise appear escaped in the file.
                    strJsonNew = strJsonNew.Replace("\\/", "/"); // replace escape for slash sign
                }
            }

            try
            {
                // An empty list deletes packages.json instead of writing "[]". While the legacy
                // reader is still set, the next load then migrates again.
                if (unifiedPackages.Count == 0)
                {
                    // remove packages.json to reset migrated packages
                    if (File.Exists(this.PackagesFile))
                    {
                        File.Delete(this.PackagesFile);
                    }
                }
                else
                {
                    File.WriteAllText(this.PackagesFile, strJsonNew);
                }
            }
            catch (Exception ex)
            {
                // Wraps write or delete failures with the file path; the in-memory list has
                // already changed by then.
                throw new Exception("Saving file '" + this.PackagesFile + "' failed. Reason: " + ex.Message, ex);
            }
        }
    }
}
