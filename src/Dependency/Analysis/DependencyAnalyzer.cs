/*
 * Builds a flat list of entries of type T for a package and every package it depends on, directly
 * or transitively. Analyze resets the per-run state, adds an entry for the root unless it is a
 * TopLevelPackage, and then walks the dependency tree through ResolveDependencies. ResolvePackage
 * finds each dependency by trying, in order, the ResolvedPackages cache, a local manifest,
 * IndivPackages, and then the feed or source repository, and falls back to a NotAvailablePackage.
 * After the walk, IndivPackages are forced into the result and the fixed top-level id is dropped.
 * Missing packages raise a CommandLineException unless the caller ignores them.
 */
using GalmeZo.CommandLine;
using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository;
using GalmeZo.Repository.Common;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeZo.Dependency.Analysis
{
    public class DependencyAnalyzer<T> where T : PackageEntry, new()
    {
        #region Properties

        /// <summary>
        /// When set, every package built from a local manifest in ResolvePackage takes this version
        /// instead of the one in its manifest.
        /// </summary>
        public PackageVersion LocalPackageVersionOverride { get; set; }

        /// <summary>
        /// Used twice: during resolution, as an exact id and version match, and after the walk,
        /// where each entry is added to the result whether or not the walk reached it.
        /// </summary>
        public IList<IndivPackage> IndivPackages { get; set; }

        /// <summary>
        /// Holds the result entries; they are looked up by id without regard to case in
        /// GetPackageEntry and in the IndivPackages merge.
        /// </summary>
        private IList<T> Packages { get; }
        /// <summary>
        /// Holds every package that ResolveDependencies was entered with in the current run; the
        /// walk uses it to avoid walking the same id and version twice and to skip transitive
        /// requests for lower versions.
        /// </summary>
        private IList<IPackage> CheckedPackages { get; }
        /// <summary>
        /// Caches the packages found by ResolvePackage, matched by id and version. Analyze never
        /// clears it, so lookups are reused across calls on the same instance; NotAvailablePackage
        /// results are never added.
        /// </summary>
        private IList<IPackage> ResolvedPackages { get; }
        private IRepository<IPackage> SourceRepository { get; }
        private IRepository<IPackage> FeedRepository { get; }
        /// <summary>
        /// Counts every ResolveDependencies call in a run, not the recursion depth, so the limit of
        /// 1000 caps the total number of packages walked in one run.
        /// </summary>
        private int CyclicDependencyCounter { get; set; }

        private Command Command { get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Takes the feed repository from ServerRepositoryFactory for the given command.
        /// </summary>
        public DependencyAnalyzer(IRepository<IPackage> sourcePackageRepository, Command command)
            : this(sourcePackageRepository, command, ServerRepositoryFactory.GetPackageFeedSource(command))
        {
        }

        /// <summary>
        /// feedRepository is not checked; when it is null, ResolvePackage always queries the source
        /// repository.
        /// </summary>
        public DependencyAnalyzer(IRepository<IPackage> sourcePackageRepository, Command command, IRepository<IPackage> feedRepository)
        {
            #region Check parameters

            if (sourcePackageRepository == null)
            {
                throw new ArgumentNullException("sourcePackageRepository");
            }

            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            #endregion

            this.SourceRepository = sourcePackageRepository;
            this.Command = command;

            this.FeedRepository = feedRepository;

            this.Packages = new List<T>();
            this.CheckedPackages = new List<IPackage>();
            this.ResolvedPackages = new List<IPackage>();
        }

        #endregion

        #region Method

        public IList<T> Analyze(IPackage package)
        {
            return Analyze(package, false);
        }

        /// <summary>
        /// When bIgnoreNotAvailablePackages is true, unresolved dependencies stay in the result as
        /// NotAvailablePackage entries instead of causing an exception.
        /// </summary>
        public IList<T> Analyze(IPackage package, bool bIgnoreNotAvailablePackages)
        {
            #region Check parameters

            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            #endregion

            // Init
            this.CheckedPackages.Clear();
            // Both lists are cleared so entries from an earlier run don't leak in;
            // ResolvedPackages is kept on purpose as a cache.
            this.Packages.Clear();

            this.CyclicDependencyCounter = 0;

            // A TopLevelPackage root gets no entry, so ResolveDependencies finds no parent entry
            // for it and records no references from it.
            if (package is TopLevelPackage == false)
            {
                var packageEntry = new T();
                packageEntry.Init(package);
                Packages.Add(packageEntry);
            }

            // Analyze recursivley
            ResolveDependencies(package, true); // set package as root package

            // Add indiv packages
            if (IndivPackages != null)
            {
                // An entry that is already an IndivPackage is kept. Any other entry with the same
                // id is replaced by a fresh entry built from the indiv package, which loses the
                // references and dependents gathered during the walk.
                foreach (IndivPackage indivPackage in IndivPackages)
                {
                    // Check if already exists
                    var existingPackageEntry = Packages.FirstOrDefault(p => p.Id.Equals(indivPackage.Id, StringComparison.OrdinalIgnoreCase));

                    if (existingPackageEntry?.Package is IndivPackage == false)
                    {
                        if (existingPackageEntry != null)
                        {
                            Packages.Remove(existingPackageEntry);
                        }

                        var packageEntry = new T();
                        packageEntry.Init(indivPackage);
                        Packages.Add(packageEntry);
                    }
                }
            }

            // Compared with ==, so only an exact, case-sensitive match on this id is removed from
            // the result.
            var topLevelPackageEntry = Packages.FirstOrDefault(p => p.Id == "GALMEZO_EXE_TOP_LEVEL_PACKAGE");
            if (topLevelPackageEntry != null)
            {
                Packages.Remove(topLevelPackageEntry);
            }

            if (!bIgnoreNotAvailablePackages &&
                Packages.Any(d => d.Package is NotAvailablePackage))
            {
                // Lists each missing package as 'id (version)'; the version is the minimum that
                // was requested, or empty when none was given.
                throw new CommandLineException(Result.PackageResolvingError, "Resolving dependencies failed (Not available packages: " + string.Join(", ", Packages.Where(d => d.Package is NotAvailablePackage).Select(d => $"'{d.Id} ({d.Version})'")) + ")");
            }

            // Return
            return this.Packages.ToList();
        }

        /// <summary>
        /// bDirectlyReferenced is true only for the root's own dependencies; every recursive call
        /// passes false.
        /// </summary>
        private void ResolveDependencies(IPackage parentPackage, bool bDirectlyReferenced)
        {
            #region Check preconditions

            CyclicDependencyCounter++;

            // mark as checked
            CheckedPackages.Add(parentPackage);

            // The check runs after the package is marked as checked, so the 1001st call throws.
            if (CyclicDependencyCounter > 1000)
            {
                throw new Exception("There seems to be a cyclic dependency. Please check your informations.");
            }

            #endregion

            // Matched with a case-sensitive ==, unlike GetPackageEntry; it can be null, for
            // example for a TopLevelPackage root, and then no reference is recorded.
            PackageEntry parentPackageEntry = Packages.FirstOrDefault(p => p.Id == parentPackage.Id);

            foreach (var dependency in GetDependencies(parentPackage))
            {
                // Only the lower bound of the range is used; it is null when there is no range or
                // no minimum, and ResolvePackage then looks for the latest version.
                NuGetVersion version = dependency.VersionRange?.MinVersion;

                // Resolve only after all directly referenced packages have been determined or if the package (with a higher version) hasn't yet already been determined
                if (bDirectlyReferenced == true ||
                    version == null ||
                    CheckedPackages.Any(p => p.Id.Equals(dependency.Id, StringComparison.OrdinalIgnoreCase) && p.Version > version) == false)
                {
                    // A transitive request is skipped when a checked package with the same id has
                    // a strictly higher version. For example, if A 2.0 was already checked, a
                    // request for A >= 1.5 is skipped, but a request for A >= 2.0 is still
                    // resolved.
                    IPackage package = ResolvePackage(dependency.Id, version);

                    if (package != null)
                    {
                        parentPackageEntry?.AddReference(parentPackage, package);

                        T packageEntry = GetPackageEntry(package.Id);

                        // A new entry for a direct reference is initialised from the package
                        // alone; a transitive one also records the parent that pulled it in.
                        if (packageEntry == null)
                        {
                            packageEntry = new T();

                            if (bDirectlyReferenced)
                            {
                                packageEntry.Init(package);
                            }
                            else
                            {
                                packageEntry.Init(parentPackage, package);
                            }

                            Packages.Add(packageEntry);
                        }
                        else
                        {
                            // For an existing entry, a direct reference only updates
                            // DirectVersion, while every reference adds the parent as a dependent.
                            if (bDirectlyReferenced)
                            {
                                packageEntry.DirectVersion = package.Version;
                            }

                            packageEntry.AddDependent(parentPackage, package);
                        }

                        // Recursion happens only when this exact id and version has not been
                        // walked yet, which stops loops between packages whose versions match.
                        if (CheckedPackages.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.OrdinalIgnoreCase) && p.Version == package.Version) == null)
                        {
                            ResolveDependencies(package, false);
                        }
                    }
                }
            }
        }

        private T GetPackageEntry(string strPackageId)
        {
            if (string.IsNullOrEmpty(strPackageId))
            {
                return null;
            }

            return this.Packages.Where(p => p.Id.Equals(strPackageId, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        }

        /// <summary>
        /// Returns null only for an empty id; otherwise it always returns a package, and a
        /// NotAvailablePackage when no source has it.
        /// </summary>
        private IPackage ResolvePackage(string strPackageId, NuGetVersion version)
        {
            if (string.IsNullOrEmpty(strPackageId))
            {
                return null;
            }

            // Check if already determined
            IPackage package = ResolvedPackages.FirstOrDefault(p => p.Id.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(version));

            if (package != null)
            {
                return package;
            }

            // First try to get from local manifest
            if (ManifestHelper.ExistsManifestFile(Command.WorkingDirectory, strPackageId))
            {
                // The manifest file is looked up by package id inside the command's working
                // directory; a local package wins over every repository.
                Manifest manifest = ManifestHelper.GetManifest(ManifestHelper.GetManifestFile(Command.WorkingDirectory, strPackageId));

                if (manifest != null)
                {
                    LocalPackage localPackage = new LocalPackage(manifest);

                    if (this.LocalPackageVersionOverride != null)
                    {
                        localPackage.SetVersion(this.LocalPackageVersionOverride);
                    }

                    package = localPackage;
                }
            }

            if (package == null)
            {
                // Try IndivPackage
                package = GetIndivPackage(strPackageId, version);
            }

            // The feed is used only when no minimum version is known, and then it yields its
            // highest version. Otherwise the source repository is asked for that version, and the
            // highest of its results is taken.
            if (package == null)
            {
                // Try to find package from feed
                if (FeedRepository != null &&
                    version == null)
                {
                    package = FeedRepository.GetPackageById(strPackageId, null).OrderByDescending(p => p.Version).FirstOrDefault();
                }
                else
                {
                    package = SourceRepository.GetPackageById(strPackageId, version).OrderByDescending(p => p.Version).FirstOrDefault();
                }
            }

            // Not cached, so a later request for the same id and version searches every source
            // again.
            if (package == null)
            {
                // As last resort
                return new NotAvailablePackage(strPackageId, version);
            }

            ResolvedPackages.Add(package);

            return package;
        }

        /// <summary>
        /// Returns the first entry that matches, or null when there are no indiv packages.
        /// </summary>
        private IPackage GetIndivPackage(string strPackageId, SemanticVersion version)
        {
            if (IndivPackages == null || IndivPackages.Any() == false)
            {
                return null;
            }

            // With a null version no indiv package matches, so the lookup falls back to the feed.
            // Versions are compared after normalising both sides to PackageVersion.
            return IndivPackages.FirstOrDefault(p => version != null && p.Id.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && new PackageVersion(p.Version.ToString()) == new PackageVersion(version.ToString()));
        }

        /// <summary>
        /// Only the first dependency group is read. A null package, a package with no groups, or a
        /// first group with no packages all give an empty list.
        /// </summary>
        private IEnumerable<PackageDependency> GetDependencies(IPackage package)
        {
            if (package == null ||
                package.DependencyGroups.Any() == false ||
                package.DependencyGroups.First().Packages.Any() == false)
            {
                return new List<PackageDependency>();
            }
            else
            {
                return package.DependencyGroups.First().Packages;
            }
        }
        #endregion
    }
}
