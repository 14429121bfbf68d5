/*
 * Orders database packages so that each package comes before every package that depends on it. A
 * depth-first visitor walks dependent links, fails on a cycle with a readable chain, and builds
 * the order in its Visited list. The sorter then numbers the packages by position and, when an
 * output sink is set, traces order problems without changing the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalmeZo.Common;
using GalmeZo.Database.Package;

namespace GalmeZo.Database.Dependency
{
    public class DBPackageTopologicalSorter : IDBDependencySorter
    {
        private class SortVisitorDepthFirstSearch : IVisitor
        {
            /// <summary>
            /// Visited collects finished packages in final order. PossibleCycle collects every
            /// package entered since the last outer restart. A package found in PossibleCycle but
            /// not yet in Visited is still on the recursion stack, so reaching it again means a
            /// cycle.
            /// </summary>
            public void Visit(IDependency dependency)
            {
                var dependencyAsDBPackage = (DBPackageEntry)(dependency as DBPackageEntry);
                if (dependencyAsDBPackage == null)
                {
                    return;
                }

                if (Visited.Contains(dependencyAsDBPackage))
                {
                    return;
                }

                bool oldPossibleCycle = PossibleCycle.Contains(dependencyAsDBPackage);
                // Added before the throw so the repeated package sits at the end of the list,
                // where GenerateCycleOutput starts its chain.
                PossibleCycle.Add(dependencyAsDBPackage);
                if (oldPossibleCycle)
                {
                    string cycleOutput = GenerateCycleOutput();
                    throw new Exception("The existing database packages (migration folder) contain a cycle: " + cycleOutput);
                }

                IEnumerable<DBPackageEntry> ownVersionDependentsAndBreakingChangeDependents =
                    dependencyAsDBPackage.OwnVersionDependents.Concat(dependencyAsDBPackage.BreakingChangeDependents);
                // The Where filter runs lazily during the loop, so it sees packages that earlier
                // recursive calls in this loop have already finished.
                foreach (DBPackageEntry referrer in ownVersionDependentsAndBreakingChangeDependents.Concat(dependencyAsDBPackage.DirectDependents).Where(p => !Visited.Contains(p)))
                {
                    referrer.Accept(this);
                }

                // Inserting at the front after all dependents are finished yields reverse
                // postorder. For A with dependent B, B is finished first and Visited is [B], then
                // A makes it [A, B].
                Visited.Insert(0, dependencyAsDBPackage);
            }

            /// <summary>
            /// Reverses PossibleCycle in place, so the repeated package comes first. It then walks
            /// backwards and keeps only packages whose Dependents or BreakingChangeDependents
            /// contain the last kept package. isEnd is checked before the append, so the walk stops
            /// once it returns to a package already in the chain, which closes the loop.
            /// </summary>
            private string GenerateCycleOutput()
            {
                StringBuilder stringBuilder = new StringBuilder();
                PossibleCycle.Reverse();
                List<DBPackageEntry> reversedPackageChain = new List<DBPackageEntry>();
                reversedPackageChain.Add(PossibleCycle.First());
                stringBuilder.Append(PossibleCycle.First());
                foreach(DBPackageEntry possibleChainDependency in PossibleCycle.Skip(1))
                {
                    bool isEnd = reversedPackageChain.Contains(possibleChainDependency);
                    if (possibleChainDependency.Dependents.Contains(reversedPackageChain.Last()))
                    {
                        reversedPackageChain.Add(possibleChainDependency);
                        stringBuilder.Append(" --ref--> ");
                        stringBuilder.Append(possibleChainDependency);
                    }
                    else if (possibleChainDependency.BreakingChangeDependents.Contains(reversedPackageChain.Last()))
                    {
                        reversedPackageChain.Add(possibleChainDependency);
                        stringBuilder.Append(" --break--> ");
                        stringBuilder.Append(possibleChainDependency);
                    }
                    if (isEnd)
                    {
                        break;
                    }
                }
                return stringBuilder.ToString();
            }
            public List<DBPackageEntry> Visited { get; } = new List<DBPackageEntry>();

            public List<DBPackageEntry> PossibleCycle { get; } = new List<DBPackageEntry>();
        }

        private IOutput Output { get; }

        public DBPackageTopologicalSorter()
            : this(null)
        {
        }

        public DBPackageTopologicalSorter(IOutput output)
        {
            Output = output;
        }

        /// <summary>
        /// Each round clears PossibleCycle and starts a search from the first unvisited package.
        /// Rounds stop once Visited is as large as the input. An empty collection returns an empty
        /// list.
        /// </summary>
        public ICollection<DBPackageEntry> SortDependencyList(ICollection<DBPackageEntry> dependencies)
        {
            if (dependencies == null)
            {
                throw new ArgumentNullException(nameof(dependencies));
            }

            SortVisitorDepthFirstSearch visitor = new SortVisitorDepthFirstSearch();
            while (visitor.Visited.Count < dependencies.Count)
            {
                visitor.PossibleCycle.Clear();
                dependencies.First(dependency => !visitor.Visited.Contains(dependency)).Accept(visitor);
            }

            List<DBPackageEntry> sortedPackages = visitor.Visited.ToList();

            SetPackageLevel(sortedPackages);

            ValidateSortOrder(sortedPackages);

            return sortedPackages;
        }

        /// <summary>
        /// Assigns 1-based positions in sorted order, so three packages get levels 1, 2 and 3.
        /// </summary>
        private static void SetPackageLevel(ICollection<DBPackageEntry> packages)
        {
            int level = 1;
            foreach (DBPackageEntry p in packages)
            {
                p.Level = level++;
            }
        }

        /// <summary>
        /// Only traces; the order and levels are not changed. It groups packages by Id because one
        /// Id can appear in several versions. Every referenced Id must be among the sorted
        /// packages, or the dictionary indexer throws.
        /// </summary>
        private void ValidateSortOrder(ICollection<DBPackageEntry> sortedPackages)
        {
            if (Output == null)
            {
                return;
            }

            Dictionary<string, List<DBPackageEntry>> idToPackageMapping = new Dictionary<string, List<DBPackageEntry>>();
            foreach (DBPackageEntry p in sortedPackages)
            {
                if (!idToPackageMapping.ContainsKey(p.Id))
                {
                    idToPackageMapping.Add(p.Id, new List<DBPackageEntry>());
                }
                idToPackageMapping[p.Id].Add(p);
            }

            HashSet<DBPackageEntry> encounteredPackages = new HashSet<DBPackageEntry>();
            foreach (DBPackageEntry p in sortedPackages)
            {
                foreach (DBPackageEntry reference in p.References)
                {
                    // Flags a higher-major version of the referenced package that already appeared
                    // earlier in the order. The message differs when the package is marked as
                    // having inconsistent references.
                    foreach (DBPackageEntry wronglyEncounteredVersion in idToPackageMapping[reference.Id].Where(candidate => IsNewerWithBreakingChange(reference, candidate)))
                    {
                        if (encounteredPackages.Contains(wronglyEncounteredVersion))
                        {
                            Output?.Print(OutputLevel.Trace, p.InconsistentReferences ? $"Expected package sort order problem for {p}: It references {reference}, but the scripts will execute after the scripts of {wronglyEncounteredVersion}. This is due to inconsistent references from {p.Id} to {reference.Id}." : $"Unexpected package sort order problem for {p}: It references {reference}, but the scripts will execute after the scripts of {wronglyEncounteredVersion}.");
                        }
                    }
                }
                // A dependent that was already seen sits before the package it depends on, which
                // breaks the ordering rule.
                foreach (DBPackageEntry dependant in p.Dependents)
                {
                    if (encounteredPackages.Contains(dependant))
                    {
                        Output?.Print(OutputLevel.Trace, $"Package sort order problem: Dependant package {dependant} of {p} was already encountered.");
                    }
                }
                encounteredPackages.Add(p);
            }
        }

        /// <summary>
        /// Compares only the major part. Base 1.4 against 2.0 gives true, while 1.4 against 1.9
        /// gives false.
        /// </summary>
        private static bool IsNewerWithBreakingChange(DBPackageEntry baseVersion, DBPackageEntry potentiallyHigherVersion)
        {
            Version baseVersionVersion = baseVersion.Version.Version;
            Version potentiallyHigherVersionVersion = potentiallyHigherVersion.Version.Version;
            return baseVersionVersion.Major < potentiallyHigherVersionVersion.Major;
        }
    }
}
