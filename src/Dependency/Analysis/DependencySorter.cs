/*
 * Orders dependencies by assigning each one a Level and sorting on it. Every top-level item starts
 * a recursive walk at level 1 that pushes each referenced item at least one level deeper than its
 * referrer. Afterwards the top-level item is moved to sit just above its shallowest reference.
 * Indiv items are then given levels above every other item. Levels are written onto the caller's
 * objects and never reset, so existing Level values act as lower bounds for the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;

namespace GalmeZo.Dependency.Analysis
{
    public class DependencySorter<T> where T : class, IDependency
    {
        public IList<T> SortDependencyList(ICollection<T> dependencies)
        {
            if (dependencies == null)
            {
                throw new ArgumentNullException(nameof(dependencies));
            }

            // An item reachable from several roots ends at the deepest level that any of those
            // walks gives it.
            foreach (T dependency in dependencies.Where(p => p.IsTopLevel))
            {
                CreateLevel(dependencies, dependency, 1);
                string[] references = dependency.GetReferences();
                if (references.Any())
                {
                    // The top-level package is then placed one level below its lowest reference,
                    // which can differ from the 1 that CreateLevel just gave it; with none of its
                    // references in the list (ignored packages) it keeps that 1.
                    long minimumLevel = int.MaxValue;
                    foreach (string referenceId in references)
                    {
                        // Ids are matched with case-sensitive equality here, and when several
                        // items share an id the first match wins.
                        T reference = dependencies.FirstOrDefault(x => x.Id == referenceId);
                        if (reference != null && reference.Level < minimumLevel)
                        {
                            minimumLevel = reference.Level;
                        }
                    }
                    // With references at levels 3 and 5, the item becomes 2.
                    if (minimumLevel < int.MaxValue)
                        dependency.Level = minimumLevel - 1;
                }
            }

            //// Inverse level of Indiv packages.
            var indivPackages = dependencies.Where(d => d.Indiv).ToList();
            if (indivPackages.Any())
            {
                var nonIndivPackages = dependencies.Where(d => !d.Indiv).ToList();
                var minimumLevel = nonIndivPackages.Any() ? nonIndivPackages.Min(d => d.Level) : 0;
                // The walk is in reverse order, so the indiv items keep their relative order at
                // the front. With a non-indiv minimum of 1 and indiv items X, Y, Z, Z gets 0, Y
                // gets -1 and X gets -2. With no non-indiv items the count starts at 0, giving -1,
                // -2, -3.
                foreach (var package in indivPackages.ToArray().Reverse())
                {
                    package.Level = --minimumLevel;
                }
            }

            // OrderBy is stable, so items at the same level keep their collection order.
            return dependencies.OrderBy(p => p.Level).ToList();
        }

        /// <summary>
        /// Raises the current item to at least nLevel, then recurses into each referenced item that
        /// is not already deeper, passing one level more.
        /// </summary>
        private void CreateLevel(ICollection<T> dependencies, T current, long nLevel)
        {
            // Check if the references already has higher level 
            // and use it.
            if (current.Level <= nLevel)
            {
                current.Level = nLevel;
            }
            else
            {
                nLevel = current.Level;
            }

            if (nLevel > 1000)
            {
                // In a cycle each pass around raises the levels again, so the depth climbs past
                // 1000 and this stops the recursion.
                throw new Exception("There seems to be a cyclic dependency. Please check your informations.");
            }

            string[] references = current.GetReferences();
            foreach (string referenceId in references)
            {
                T reference = dependencies.FirstOrDefault(x => x.Id == referenceId);
                // A reference already below nLevel is left alone along with everything it
                // references.
                if (reference != null && reference.Level <= nLevel)
                {
                    CreateLevel(dependencies, reference, nLevel + 1);
                }
            }
        }
    }
}
