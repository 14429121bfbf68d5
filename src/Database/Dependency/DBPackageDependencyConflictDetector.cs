using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Database.Package;
using GalmeZo.Repository.Common;

namespace GalmeZo.Database.Dependency
{
    /// <summary>
    /// Checks that the references between database packages (Dependency.xml files of the migration
    /// folders) can be satisfied: no older version needs a newer major of another package than its
    /// next version does, no package mixes two majors of one package, and there is no cycle.
    /// </summary>
    public static class DBPackageDependencyConflictDetector
    {
        /// <summary>
        /// Throws an exception describing the first kind of conflict found. References to packages
        /// that are not among the given ones are resolved through the repository; unknown ones
        /// only take part in the ordering.
        /// </summary>
        public static void DetectConflicts(IEnumerable<DBPackage> packages, DBPackageRepository repository, IOutput output)
        {
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }

            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            var dbPackages = packages.ToList();

            // Two folders such as "1.0" and "1.0.0" name the same version.
            var duplicates = dbPackages.GroupBy(p => new { Id = p.Id.ToUpperInvariant(), Version = new LegacyNuGetVersion(p.Version) })
                .Where(g => g.Count() > 1).Select(g => g.First().ToString()).ToList();
            if (duplicates.Any())
            {
                throw new Exception("DB packages are defined more than once: " + string.Join(", ", duplicates) + ".");
            }

            // Validate throws on conflicting references instead of only warning like Analyze.
            IDBPackageDependencyAnalyzer analyzer = new DBPackageTopologicalAnalyzer(repository, output);
            ICollection<DBPackageEntry> entries = analyzer.Validate(dbPackages);

            // The sorter throws when the references form a cycle.
            IDBDependencySorter sorter = new DBPackageTopologicalSorter(output);
            ICollection<DBPackageEntry> sortedEntries = sorter.SortDependencyList(entries);

            output?.Print(OutputLevel.Trace, "Evaluated migration folder sort order: " + string.Join(", ", sortedEntries.Where(p => !p.Package.PlaceHolder)) + ".");
        }
    }
}
