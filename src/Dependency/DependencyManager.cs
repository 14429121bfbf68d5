using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Dependency.Analysis;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.License;
using GalmeZo.Packaging.Package;
using PackageDependencyInfo = GalmeZo.Common.PackageDependencyInfo;
using GalmeZo.Repository;
using GalmeZo.Repository.Common;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace GalmeZo.Dependency
{
  /// <summary>
  /// The central entry point for handling dependencies.
  /// </summary>
  public class DependencyManager
  {
    #region Fields

    private PackageRepository _sourcePackageRepository;

    private IndivPackageRepository _indivPackageRepository;

    private DependencyAnalyzer<PackageEntry> _dependencyAnalyzer;

    #endregion

    #region Properties (incl. backing fields)

    private Command Command { get; }

    private IOutput Output { get; }
    
    private LicenceManager LicenceManager { get; }

    /// <summary>
    /// Created on first use, so a manager that never touches the remote source never builds its
    /// repository.
    /// </summary>
    private PackageRepository SourceRepository => _sourcePackageRepository ??= ServerRepositoryFactory.GetPackageSource(Command);

    private IndivPackageRepository IndivPackageRepository => _indivPackageRepository ??= new IndivPackageRepository(Command);

    /// <summary>
    /// The analyzer is built once and keeps the indiv package list read on first access; later
    /// changes to the indiv folder are not seen by this instance.
    /// </summary>
    private DependencyAnalyzer<PackageEntry> DependencyAnalyzer => _dependencyAnalyzer ??= new DependencyAnalyzer<PackageEntry>(SourceRepository, Command){ IndivPackages = IndivPackageRepository.GetIndivPackages() };

    #endregion

    #region Lifecycle

    /// <summary>
    /// Creates a new instance of the dependency manager.
    /// </summary>
    /// <param name="command"></param>
    /// <param name="output"></param>
    public DependencyManager(Command command, IOutput? output)
    {
      if (command == null) { throw new System.ArgumentNullException(nameof(command)); }
      if (output == null) { throw new System.ArgumentNullException(nameof(output)); }

      Command = command;
      Output = output;
      LicenceManager = new LicenceManager(command, output);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Analyses all dependencies and conflicts between them. 
    /// </summary>
    /// <param name="strInput"></param>
    public void AnalyseDependenciesAndConflicts(string? strInput)
    {
      var licence = LicenceManager.GetResolvedLicence(strInput);
      var result = GetDependencies(licence, bIgnoreNotAvailablePackages: true, bIgnorePackages: true, bWithoutIndivPackages: false);
      var analyzer = new ConflictAnalyzer();
      var conflicts = analyzer.Analyze(result);

      var packages = new List<PackageDependencyInfo>();
      foreach (var package in result)
      {
        // Packages with the "Local" configuration never report a conflict, even when the conflict
        // analyzer lists one for them.
        var conflict = conflicts.ContainsKey(package) && package.Configuration != "Local"
          ? conflicts[package]
          : null;

        packages.Add(new PackageDependencyInfo(package, conflict));
      }

      Output.Print(packages);
    }

    /// <summary>
    /// Gets the related dependencies including the local configuration.
    /// If a local repository is set, packages will be taken from this local
    /// directory.
    /// </summary>
    /// <returns></returns>
    public IList<PackageEntry> GetInstalledDependenciesWithoutIgnoredPackages()
    {
      // A fresh licence manager is built here instead of reusing the field.
      var manager = new LicenceManager(Command, Output);
      var license = manager.CreateLicenceFromInstalledPackages();
      var indivPackages = IndivPackageRepository.GetIndivPackages();

      // Without licensed and without indiv packages there is nothing to resolve, so an empty list
      // is returned rather than running the analyzer.
      if ((license?.Packages == null || !license.Packages.Any()) &&
          (indivPackages == null || !indivPackages.Any()))
        return new List<PackageEntry>();

      return GetLocalDependencies(license, true, true);
    }

    /// <summary>
    /// Gets all related dependencies for a specific package.
    /// Packages which are set to be ignored will not display any reference except
    /// other inherited packages.
    /// </summary>
    /// <param name="licence"></param>
    /// <returns></returns>
    public IList<PackageEntry> GetDependenciesWithoutIgnoredPackages(ILicence? licence)
    {
      if (licence == null) { throw new System.ArgumentNullException(nameof(licence)); }

      // Ignored packages are removed, and indiv packages are taken out together with their links.
      return GetDependencies(licence, Command.IgnoreNotAvailablePackages, true, true);
    }

    /// <summary>
    /// Gets all related dependencies for a specific package.
    /// </summary>
    /// <param name="licence"></param>
    /// <returns></returns>
    public IList<PackageEntry> GetDependencies(ILicence? licence)
    {
      if (licence == null) { throw new System.ArgumentNullException(nameof(licence)); }

      // Unlike the method above, ignored packages stay in the result; indiv packages are still
      // removed.
      return GetDependencies(licence, Command.IgnoreNotAvailablePackages, false, true);
    }

    /// <summary>
    /// Gets all related dependencies for a specific package.
    /// </summary>
    internal IList<PackageEntry> GetDependencies(IPackage? package)
    {
      if (package == null) { throw new System.ArgumentNullException(nameof(package)); }

      return DependencyAnalyzer.Analyze(package);
    }

    /// <summary>
    /// Removes dependents and references which are marked for uninstall from the remaining dependencies.
    /// </summary>
    /// <param name="dependencies"></param>
    private static void RemoveMarkedDependencies(IList<PackageEntry> dependencies)
    {
      // Only entries that stay installed are cleaned, so marked entries keep their links to each
      // other. Matching needs both id and version, so a marked entry with another version of the
      // same id does not remove the link.
      foreach (var dependency in dependencies.Where(dep => !dep.MarkToUninstall))
      {
        foreach (var dependent in dependency.GetDependentPackages()
          .Where(d => dependencies.FirstOrDefault(p => p.Id.Equals(d.Id) && p.Version.Equals(d.Version))?.MarkToUninstall ?? false))
        {
          dependency.RemoveDependent(dependent);
        }

        foreach (var reference in dependency.GetReferencedPackages()
          .Where(d => dependencies.FirstOrDefault(p => p.Id.Equals(d.Id) && p.Version.Equals(d.Version))?.MarkToUninstall ?? false))
        {
          dependency.RemoveReference(reference);
        }
      }
    }

    /// <summary>
    /// Gets all dependencies based on a local repository.
    /// </summary>
    /// <param name="licence"></param>
    /// <param name="bIgnoreNotAvailablePackages"></param>
    /// <param name="bIgnorePackages"></param>
    private IList<PackageEntry> GetLocalDependencies(ILicence licence, bool bIgnoreNotAvailablePackages, bool bIgnorePackages)
    {
      var package = licence.ConvertToTopLevelPackage();
      var localRepository = new LocalRepository(Command, null);
      // The local analyzer has no remote fallback repository, so only what is installed locally
      // can be resolved.
      var analyzer = new DependencyAnalyzer<PackageEntry>(localRepository, Command, null)
      {
        IndivPackages = IndivPackageRepository.GetIndivPackages()
      };
      var dependencies = analyzer.Analyze(package, bIgnoreNotAvailablePackages);
      if (bIgnorePackages)
        RemoveIgnoredPackages(dependencies);
      if (Command.IgnoreIndivPackages)
        dependencies = dependencies.Where(p => !p.Indiv).ToList();

      var sorter = new DependencySorter<PackageEntry>();
      // Sorting runs after all removals so the order covers only the entries that are returned.
      dependencies = sorter.SortDependencyList(dependencies);

      ApplyDeployInformations(licence, dependencies, localRepository);
      return dependencies;
    }

    /// <summary>
    /// Gets all dependencies based on a remote repository and a local repository.
    /// If some dependencies need uninstallation (because they are wrong installed (nuget)),
    /// they will be marked as unvalid.
    /// </summary>
    /// <param name="licence"></param>
    /// <param name="bIgnoreNotAvailablePackages"></param>
    /// <param name="bIgnorePackages"></param>
    /// <param name="bWithoutIndivPackages"></param>
    private IList<PackageEntry> GetDependencies(ILicence licence, bool bIgnoreNotAvailablePackages, bool bIgnorePackages,
      bool bWithoutIndivPackages)
    {
      var localRepository = new LocalRepository(Command, SourceRepository);
      var package = licence.ConvertToTopLevelPackage();
      // Ignored and indiv packages are removed before the local scan below, so a locally installed
      // ignored or indiv package counts as not needed and is marked for uninstall.
      var dependencies = DependencyAnalyzer.Analyze(package, bIgnoreNotAvailablePackages);
      if (bIgnorePackages)
        RemoveIgnoredPackages(dependencies);
      if (bWithoutIndivPackages)
        RemoveIndivPackages(dependencies);

      foreach (var localPackage in localRepository.GetPackages())
      {
        // The match is by id only, so a locally installed package of another version than the
        // resolved one is kept, not marked.
        if (dependencies.FirstOrDefault(p => p.Id == localPackage.Id) != null) continue;

        // The local package is analysed on its own, and only its own entry is kept; its references
        // are linked in AddPackageToUninstall.
        var dependency = DependencyAnalyzer
          .Analyze(localPackage, bIgnoreNotAvailablePackages)
          .FirstOrDefault(p => p.Id == localPackage.Id);
        if (dependency != null)
          AddPackageToUninstall(dependencies, dependency);
      }

      // This filter runs after the uninstall marking, so locally installed indiv packages marked
      // for uninstall are dropped as well.
      if (Command.IgnoreIndivPackages)
        dependencies = dependencies.Where(p => !p.Indiv).ToList();

      var sorter = new DependencySorter<PackageEntry>();
      dependencies = sorter.SortDependencyList(dependencies);
      ApplyDeployInformations(licence, dependencies, localRepository);
      // Removing links to marked entries comes last, after sorting and deploy details have been
      // applied to the whole list.
      RemoveMarkedDependencies(dependencies);
      return dependencies;
    }

    /// <summary>
    /// Removes packages which are setup in the ignore list. 
    /// Packages which are an inherited dependecies of ignored packages will also be removed.
    /// </summary>
    /// <param name="dependencies"></param>
    private void RemoveIgnoredPackages(IList<PackageEntry> dependencies)
    {
      // Ids are compared ignoring case here, while the relinking below compares ids exactly.
      if (Command.IgnorePackages.Count == 0) { return; }
      foreach (var strPackageId in Command.IgnorePackages)
      {
        var dependency = dependencies.FirstOrDefault(p => p.Id.Equals(strPackageId, System.StringComparison.InvariantCultureIgnoreCase));
        if (dependency != null)
        {
          // Related packages will only be connected to upper packages (package - referenced packages)
          foreach (var dependent in dependency.GetDependentPackages())
          {
            // Before the ignored entry is dropped, each package that depended on it is linked
            // straight to what it referenced, so the chain stays connected.
            var entry1 = dependencies.FirstOrDefault(p => p.Id == dependent.Id);
            if (entry1 != null)
            {
              foreach (var reference in dependency.GetReferencedPackages())
              {
                var entry2 = dependencies.FirstOrDefault(p => p.Id == reference.Id);
                if (entry2 != null)
                {
                  entry2.AddDependent(dependent, reference);
                  entry1.AddReference(dependent, reference);
                }
              }
            }
          }
          // Only the listed entry is removed; packages it referenced stay in the list, now linked
          // to its dependents.
          dependencies.Remove(dependency);
        }
      }
    }

    /// <summary>
    /// Removes packages which can be found in indiv folder.
    /// All packages which are an inherited dependency of indiv packages will also be removed.
    /// </summary>
    /// <param name="dependencies"></param>
    private void RemoveIndivPackages(IList<PackageEntry> dependencies)
    {
      // ToList takes a snapshot so entries can be removed from the list inside the loop.
      foreach (var indivPackage in dependencies.Where(d => d.Package is IndivPackage).ToList())
      {
        foreach (var dependent in indivPackage.GetDependentPackages())
        {
          var entry1 = dependencies.FirstOrDefault(p => p.Id == dependent.Id);
          if (entry1 != null)
          {
            foreach (var reference in indivPackage.GetReferencedPackages())
            {
              var entry2 = dependencies.FirstOrDefault(p => p.Id == reference.Id);
              if (entry2 != null)
              {
                entry2.AddDependent(dependent, reference);
                entry1.AddReference(dependent, reference);
              }
            }
          }
        }

        // Relinking uses the indiv entry's links as they are at this point, so links added by
        // earlier passes in this loop are carried on.
        dependencies.Remove(indivPackage);
      }
    }

    /// <summary>
    /// This method marks a package to uninstall.
    /// </summary>
    /// <param name="dependencies"></param>
    /// <param name="packageToUninstall"></param>
    private void AddPackageToUninstall(ICollection<PackageEntry> dependencies, PackageEntry packageToUninstall)
    {
      if (dependencies == null) { return; }
      if (packageToUninstall == null) { return; }

      packageToUninstall.MarkToUninstall = true;
      // An entry with the same id that is already in the list is not replaced, but the passed
      // entry is still marked.
      if (dependencies.FirstOrDefault(p => p.Id == packageToUninstall.Id) == null)
      {
        dependencies.Add(packageToUninstall);
      }

      foreach (var referenceSet in packageToUninstall.References)
      {
        foreach (var refPackage in referenceSet.Value)
        {
          // Referenced packages that are not in the list are skipped without error.
          dependencies.FirstOrDefault(x => x.Id == refPackage.Id)?.AddDependent(packageToUninstall.Package, refPackage);
        }
      }
    }

    /// <summary>
    /// The manifest based on the local configuration will be taken about other information.
    /// The configurations of source packages will also be used.
    /// </summary>
    /// <param name="licence"></param>
    /// <param name="dependencies"></param>
    /// <param name="localRepository"></param>
    private void ApplyDeployInformations(ILicence? licence, ICollection<PackageEntry> dependencies, LocalRepository localRepository)
    {
      var manifest = LicenceManager.GetManifestFromLocalConfiguration(licence);
      // Only the first dependency group of the local manifest is used; with no manifest or an
      // empty group the list stays empty.
      var packageDependencies = (manifest != null && manifest.Metadata.DependencyGroups.Any() &&
                                     manifest.Metadata.DependencyGroups.First().Packages.Any()
          ? manifest.Metadata.DependencyGroups.First().Packages.ToList()
          : new List<PackageDependency>());

      var tempLicence = LicenceManager.GetLicence();

      foreach (var package in dependencies)
      {
        if (string.IsNullOrEmpty(package.Configuration))
        {
          package.Configuration = package.Indiv ? "Indiv" : "Release";
        }

        // With several local versions the lowest is taken as the local version.
        var localPackage = localRepository.GetPackageById(package.Id, null)
          .OrderBy(p => p.Version).FirstOrDefault();
        package.LocalVersion = package.Indiv ? package.Version : localPackage?.Version;
        package.LocalConfiguration = package.Indiv ? "Indiv" : "Release";

        if (Command.IsDevelopement)
        {
          // In development mode the package that the local manifest itself describes takes the
          // manifest version and is marked "Local".
          if (manifest != null && manifest.Metadata.Id.Equals(package.Id, System.StringComparison.InvariantCultureIgnoreCase))
          {
            package.LocalVersion = new LegacyNuGetVersion(manifest.Metadata.Version);
            package.Configuration = "Local";
            package.LocalConfiguration = "Local";
          }
          else
          {
            var pDependency = packageDependencies.FirstOrDefault(d => d.Id == package.Id);
            if (pDependency != null)
            {
              package.ReferencedVersion = new LegacyNuGetVersion(pDependency.VersionRange.MinVersion ?? throw new System.InvalidOperationException());
            }
          }
        }

        // Values from the current licence override the configuration set above, but never for
        // "Local" packages.
        if (tempLicence?.Packages != null && tempLicence.Packages.Any() && package.Configuration != "Local")
        {
          var jsonPackage = tempLicence.Packages.FirstOrDefault(p => p.Id == package.Id);
          if (jsonPackage != null)
          {
            if (jsonPackage.IsDebugVersion)
              package.LocalConfiguration = "Debug";
            if (!string.IsNullOrEmpty(jsonPackage.Configuration))
              package.Configuration = jsonPackage.Configuration;
            if (!string.IsNullOrEmpty(jsonPackage.Version))
              package.UnreferencedVersion = jsonPackage.Version;
          }
        }
      }
    }

    #endregion
  }
}
