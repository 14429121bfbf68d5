/*
 * Collects everything known about one package id across a dependency graph. It keeps the distinct
 * package instances seen for the id, the parents that depend on each version, and the packages
 * each version references. Version is the directly requested version when there is one, and
 * otherwise the highest version any parent asked for. Package resolves that version against the
 * collected instances, and GetReferences and the Local and Indiv flags build on it. One of the
 * Init overloads must run first to set Id and Configuration; until then Package is null.
 */
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Packaging.Package;

namespace GalmeZo.Dependency.Common
{
    public class PackageEntry : IDependencyElement, IDependency
    {
        public string Id { get; private set; }
        public bool MarkToUninstall { get; set; }
        public long Level { get; set; }
        /// <summary>
        /// Parents of type TopLevelPackage are never recorded as dependents, so an entry that only
        /// they require still counts as top-level.
        /// </summary>
        public bool IsTopLevel => !Dependents.Any();
        public bool IsBottomLevel => !References.Any();
        public string Configuration { get; set; }
        public NuGetVersion LocalVersion { get; set; }
        public string LocalConfiguration { get; set; }
        public NuGetVersion ReferencedVersion { get; set; }
        public string UnreferencedVersion { get; set; }

        /// <summary>
        /// Keyed by the version of this id that the parents require, with the requiring parent
        /// packages as the value.
        /// </summary>
        public IDictionary<NuGetVersion, ICollection<IPackage>> Dependents { get; } = new Dictionary<NuGetVersion, ICollection<IPackage>>();
        /// <summary>
        /// Keyed by a version of this id, with the packages that version references as the value;
        /// AddReference fills it.
        /// </summary>
        public IDictionary<NuGetVersion, ICollection<IPackage>> References { get; } = new Dictionary<NuGetVersion, ICollection<IPackage>>();
        /// <summary>
        /// The result is null when Version is null or no collected instance has that id and
        /// version.
        /// </summary>
        public IPackage Package { get { return PackageVersions.FirstOrDefault(p => p.Id.Equals(Id, StringComparison.OrdinalIgnoreCase) && p.Version == Version); } }
        public NuGetVersion Version
        {
            get
            {
                // A direct version always wins over anything the dependents ask for.
                if (DirectVersion != null)
                {
                    return DirectVersion;
                }
                if (!Dependents.Any())
                {
                    return null;
                }

                // Each key is re-parsed through PackageVersion, and the highest by its > operator
                // is returned as a new LegacyNuGetVersion, not as the stored key.
                var highestVersion = new PackageVersion(Dependents.Keys.First().ToString());
                foreach (var dependentVersion in Dependents.Keys.Select(x => new PackageVersion(x.ToString())))
                {
                    if (dependentVersion > highestVersion)
                    {
                        highestVersion = dependentVersion;
                    }
                }
                return new LegacyNuGetVersion(highestVersion.ToString());
            }
        }
        public bool IsDirectlyReferenced { get { return DirectVersion != null; } }
        public NuGetVersion DirectVersion { get; set; }
        private ICollection<IPackage> PackageVersions { get; } = new List<IPackage>();
        public bool Local => (Package as LocalPackage) != null;
        public bool Indiv => (Package as IndivPackage) != null;

        public override string ToString()
        {
            return string.Format("{0} {1} (Configuration: {2})", Id, Version, Configuration);
        }

        public void Init(IPackage package)
        {
            // This is the direct form: it sets DirectVersion and records no dependent.
            Init(package, true);
        }

        public void Init(IPackage parentPackage, IPackage package)
        {
            if (parentPackage == null)
            {
                throw new ArgumentNullException(nameof(parentPackage));
            }

            // This is the transitive form: DirectVersion stays as it was, and the parent is
            // recorded as a dependent of the package's version.
            Init(package, false);
            AddDependent(parentPackage, package);
        }

        public string[] GetReferences()
        {
            // The ids come from the first dependency group of the resolved Package, and the result
            // is an empty array when nothing resolves.
            return Package == null || !Package.DependencyGroups.Any() ? new string[] { } : Package.DependencyGroups.First().Packages.Select(p => p.Id).ToArray();
        }

        public string[] GetReferences(NuGetVersion version)
        {
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }
            // An unknown version gives an empty array rather than an error.
            return References.TryGetValue(version, out var references) ? references.Select(p => p.Id).ToArray() : new string[] { };
        }

        public void AddDependent(IPackage parentPackage, IPackage package)
        {
            // The package is stored as a version even when the parent is null or skipped.
            AddPackageVersion(package);
            // The exact-type check skips only TopLevelPackage itself, not types derived from it.
            if (parentPackage == null || package == null || parentPackage.GetType() == typeof(TopLevelPackage))
            {
                return;
            }

            // The key is searched with NuGetVersion ==; when nothing matches, the default pair's
            // Key is null, so a new bucket is created.
            var dependents = Dependents.Where(d =>
            {
                return d.Key == package.Version;
            }).FirstOrDefault();
            if (dependents.Key == null)
            {
                Dependents.Add(package.Version, new List<IPackage> { parentPackage });
            }
            else if (!(Dependents[dependents.Key]).Contains(parentPackage))
            {
                Dependents[dependents.Key].Add(parentPackage);
            }
        }

        public void AddReference(IPackage parentPackage, IPackage package)
        {
            // Here the parent is the version of this id, so that is what gets stored, not the
            // referenced package.
            AddPackageVersion(parentPackage);
            if (parentPackage == null || package == null)
            {
                return;
            }

            var references = References.Where(d =>
            {
                return d.Key == parentPackage.Version;
            }).FirstOrDefault();
            if (references.Key == null)
            {
                References.Add(parentPackage.Version, new List<IPackage> { package });
            }
            else if (!(References[references.Key]).Contains(package))
            {
                References[references.Key].Add(package);
            }
        }

        public void Accept(IVisitor visitor)
        {
            visitor.Visit(this);
        }

        public ICollection<IPackage> GetDependentPackages()
        {
            ICollection<IPackage> packages = new List<IPackage>();
            foreach (var dependents in Dependents)
            {
                foreach (var package in dependents.Value)
                {
                    // Entries are flattened across all versions, and duplicates are removed by
                    // case-sensitive Id; the first one seen is kept.
                    if (packages.FirstOrDefault(p => p.Id == package.Id) == null)
                    {
                        packages.Add(package);
                    }
                }
            }
            return packages;
        }

        public ICollection<IPackage> GetReferencedPackages()
        {
            ICollection<IPackage> packages = new List<IPackage>();
            foreach (var references in References)
            {
                foreach (var package in references.Value)
                {
                    if (packages.FirstOrDefault(p => p.Id == package.Id) == null)
                    {
                        packages.Add(package);
                    }
                }
            }
            return packages;
        }

        public string[] GetDatabaseDirectories(Command command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            var directories = new List<string>();
            // "Local" is never set by Init, which only assigns "Indiv" or "Release", so it has to
            // be set on Configuration from outside.
            if (Configuration == "Local")
            {
                if (!command.IsDevelopement)
                {
                    throw new Exception($"Local package id '{Id}' is only allowed in development.");
                }
                var manifestFile = ManifestHelper.GetManifestFile(command.WorkingDirectory, Id);
                directories.AddRange(ManifestHelper.GetDatabaseDirectories(command.WorkingDirectory, manifestFile));
            }
            else if (Configuration == "Indiv")
            {
                var indivDbDirectory = IndivPackage.GetDatabaseDirectory(command, Id);
                // A missing directory gives an empty array rather than an error, here and for the
                // release path.
                if (Directory.Exists(indivDbDirectory))
                {
                    directories.Add(indivDbDirectory);
                }
            }
            else
            {
                var databaseDirectory = Path.Combine(command.DatabaseDirectory, Id);
                if (Directory.Exists(databaseDirectory))
                {
                    directories.Add(databaseDirectory);
                }
            }
            return directories.ToArray();
        }

        public void RemoveDependent(IPackage dependent)
        {
            // The keys are copied first because emptied buckets are removed while the loop runs.
            // Dropping the version also removes it from the Version calculation and can make
            // IsTopLevel true.
            foreach (var version in Dependents.Keys.ToList())
            {
                if (Dependents[version].Contains(dependent))
                {
                    Dependents[version].Remove(dependent);
                    if (!Dependents[version].Any())
                    {
                        Dependents.Remove(version);
                    }
                }
            }
        }

        public void RemoveReference(IPackage reference)
        {
            foreach (var version in References.Keys.ToList())
            {
                if (References[version].Contains(reference))
                {
                    References[version].Remove(reference);
                    if (!References[version].Any())
                    {
                        References.Remove(version);
                    }
                }
            }
        }

        private void Init(IPackage package, bool bDirectlyReferenced)
        {
            if (package == null)
            {
                throw new ArgumentNullException(nameof(package));
            }

            Id = package.Id;
            // This overwrites any earlier Configuration, including "Local", each time Init runs.
            Configuration = package is IndivPackage ? "Indiv" : "Release";

            if (bDirectlyReferenced)
            {
                DirectVersion = package.Version;
            }

            AddPackageVersion(package);
        }

        private void AddPackageVersion(IPackage package)
        {
            if (package == null)
            {
                return;
            }
            // Instances are kept distinct by case-sensitive Id together with version equality, and
            // the first instance of a pair is kept.
            if (PackageVersions.FirstOrDefault(p => p.Id == package.Id && p.Version == package.Version) == null)
            {
                PackageVersions.Add(package);
            }
        }
    }
}
