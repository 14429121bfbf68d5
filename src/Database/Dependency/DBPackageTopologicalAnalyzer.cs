/*
 * Builds a dependency graph of DB packages and reports ordering problems in it. Each input
 * package, and every package it depends on, gets a DBPackageEntry linked to its references and
 * dependents; a dependency is taken from the input set, then the source repository, else created
 * as a placeholder. The versions of each id are then chained newest to oldest, and older versions
 * whose references jump to a higher major version are warned about and unlinked. Finally,
 * references to an outdated major version are either linked to the next breaking version or
 * flagged as inconsistent. Analyze only prints warnings to the optional output, while Validate
 * throws on the first problem found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using GalmeZo.Database.Package;
using GalmeZo.Repository.Common;

namespace GalmeZo.Database.Dependency
{
	public class DBPackageTopologicalAnalyzer : IDBPackageDependencyAnalyzer
	{
		/// <summary>
		/// Input set of the current call, replaced on each Analyze and searched by ResolvePackage
		/// before the repository.
		/// </summary>
		private ICollection<DBPackage> DBPackages { get; set; }
		private IList<DBPackageEntry> Packages { get; }
		/// <summary>
		/// Lookup cache filled by ResolvePackage; unlike the other lists it is not cleared between
		/// calls.
		/// </summary>
		private IList<DBPackage> ResolvedPackages { get; }
		/// <summary>
		/// Packages whose dependencies were already walked, so shared or cyclic dependencies are
		/// visited only once.
		/// </summary>
		private IList<DBPackage> CheckedPackages { get; }
		private DBPackageRepository SourceRepository { get; }
		private IOutput Output { get; }

		public DBPackageTopologicalAnalyzer(DBPackageRepository sourcePackageRepository) : this(sourcePackageRepository, null) { }

		public DBPackageTopologicalAnalyzer(DBPackageRepository sourcePackageRepository, IOutput output)
		{
			if (sourcePackageRepository == null)
			{
				throw new ArgumentNullException(nameof(sourcePackageRepository));
			}

			this.SourceRepository = sourcePackageRepository;
			this.Output = output;
			this.Packages = new List<DBPackageEntry>();
			this.ResolvedPackages = new List<DBPackage>();
			this.CheckedPackages = new List<DBPackage>();
		}

		public ICollection<DBPackageEntry> Analyze(ICollection<DBPackage> packages)
		{
			if (packages == null)
			{
				throw new ArgumentNullException(nameof(packages));
			}

			return this.Analyze(packages, false);
		}

		public ICollection<DBPackageEntry> Validate(ICollection<DBPackage> packages)
		{
			if (packages == null)
			{
				throw new ArgumentNullException(nameof(packages));
			}

			return this.Analyze(packages, true);
		}

		/// <summary>
		/// Entries created as dependencies of earlier input packages already exist and were already
		/// walked, so they are skipped here. The version chaining must run before the reverse pass,
		/// because it may remove references the transitive cache would otherwise include.
		/// </summary>
		private ICollection<DBPackageEntry> Analyze(ICollection<DBPackage> packages, bool bThrowException)
		{
			if (packages == null)
			{
				throw new ArgumentNullException(nameof(packages));
			}

			DBPackages = packages;
			Packages.Clear();
			CheckedPackages.Clear();
			foreach (DBPackage package in this.DBPackages)
			{
				if (this.GetPackageEntry(package) == null)
				{
					Packages.Add(new DBPackageEntry(package));
					ResolveDependencies(package);
				}
			}
			ResolveDependenciesBetweenVersions(bThrowException);
			ResolveReverseDependencies(bThrowException);
			return this.Packages.ToList();
		}

		private void ResolveDependenciesBetweenVersions(bool bThrowException)
		{
			var packageIds = this.Packages.Select(p => p.Id).Distinct().ToArray();
			for (var i = 0; i < packageIds.Length; ++i)
			{
				var strId = packageIds[i];
				// Newest first, so each iteration links the previous (newer) entry to the current
				// (older) one. For versions 3, 2 and 1, version 3 references 2 and 2 references 1.
				var packageVersions = this.Packages.Where(p => p.Id.Equals(strId, StringComparison.OrdinalIgnoreCase)).OrderByDescending(p => p.Package.PackageVersion).ToArray();
				DBPackageEntry newerVersion = null;
				DBPackageEntry lastValidVersion = null;

				foreach (var package in packageVersions)
				{
					if (newerVersion != null)
					{
						newerVersion.AddOwnVersionReference(package);
						package.AddOwnVersionDependent(newerVersion);
					}
					newerVersion = package;

					// The newest version is the first baseline and is never checked.
					if (lastValidVersion == null)
					{
						lastValidVersion = package;
						continue;
					}

					// reference must be smaller than or equal to lastValidVersion
					var illegalReferences = package.References
						.Where(r => !r.Id.Equals(strId, StringComparison.OrdinalIgnoreCase) && lastValidVersion.References.Any(r2 => r2.Id.Equals(r.Id, StringComparison.OrdinalIgnoreCase) && !IsNewerOrEqualWithBreakingChange(r.Package.PackageVersion, r2.Package.PackageVersion))).ToList();
					// A reference to another id is illegal when its major version exceeds the
					// major of the same id referenced by lastValidVersion. For example, if
					// baseline 2.0 references X 1.5 and this 1.0 references X 2.0, then 2 <= 1
					// fails.
					if (!illegalReferences.Any())
					{
						lastValidVersion = package;
						continue;
					}

					var message = string.Format("DB package {0} doesn't have valid references ({1}), because they are not smaller or equal to the references to the next version {2}.", package, string.Join(", ",  illegalReferences), lastValidVersion);
					if (bThrowException)
					{
						throw new Exception(message);
					}
					// The baseline is not advanced here, so later older versions are still
					// compared with the last valid one.
					Output?.Print(OutputLevel.Warning, message);

					// remove dependency order between the two packages
					foreach (var reference in package.References.Where(p => !p.Id.Equals(strId, StringComparison.OrdinalIgnoreCase)).ToList())
					{
						// Every cross-id link of the offending version is dropped in both
						// directions, covering the own-version and the direct lists. The sequence
						// is snapshotted with ToList before the removals.
						reference.OwnVersionDependents.Remove(package);
						package.OwnVersionReferences.Remove(reference);
						reference.DirectDependents.Remove(package);
						package.DirectReferences.Remove(reference);
					}
				}
			}
		}

		/// <summary>
		/// Recursive depth-first walk. The parent is marked as checked before its children are
		/// visited, so a cycle ends the recursion instead of repeating.
		/// </summary>
		private void ResolveDependencies(DBPackage parentPackage)
		{
			CheckedPackages.Add(parentPackage);
			var parentEntry = this.GetPackageEntry(parentPackage);
			var dependencies = GetDependencies(parentPackage);
			foreach (var dependency in dependencies)
			{
				// Yields null only for an empty id; such dependencies are skipped.
				var childPackage = this.ResolvePackage(dependency.Id, dependency.Version);
				if (childPackage != null)
				{
					var childPackageEntry = this.GetPackageEntry(childPackage);
					if (childPackageEntry == null)
					{
						childPackageEntry = new DBPackageEntry(childPackage);
						Packages.Add(childPackageEntry);
					}
					parentEntry?.AddReference(childPackageEntry);
					childPackageEntry.AddDependent(parentEntry);
					// A package counts as checked when its id matches case-insensitively and its
					// version string matches exactly.
					if (CheckedPackages.FirstOrDefault(p => p.Id.Equals(childPackage.Id, StringComparison.OrdinalIgnoreCase) && p.Version == childPackage.Version) == null)
					{
						ResolveDependencies(childPackage);
					}
				}
			}
		}

		private void ResolveReverseDependencies(bool bThrowException)
		{
			var errors = new List<string>();
			// Must run first, because the loop below reads TransitiveReferences for every entry.
			CacheTransitiveReferences();
			foreach (var package in Packages)
			{
				var refs = package.References.Where(p => !p.Id.Equals(package.Id, StringComparison.OrdinalIgnoreCase));  // ignore references between same packages, because their order is already resolved
				foreach (var reference in refs)
				{
					// newer versions of the referenced package with a breaking change
					var newerVersionOfReferences = this.Packages.Where(p => p.Id.Equals(reference.Id, StringComparison.OrdinalIgnoreCase) && IsNewerWithBreakingChange(reference.Package.PackageVersion, p.Package.PackageVersion))
						                               .OrderBy(p => p.Package.PackageVersion).ToArray();
					if (!newerVersionOfReferences.Any())
					{
						continue;
					}
					// check whether the package indirectly references one of the newer versions
					var indirectRefsToNewer = package.TransitiveReferences.Where(t => newerVersionOfReferences.Contains(t)).ToList();
					// If A already reaches X 2.0 or X 3.1 through other packages, it mixes two
					// major versions of X. Otherwise X 2.0, the lowest breaking version, gets a
					// breaking-change reference to A.
					if (indirectRefsToNewer.Any())
					{
						// the package contains two or more references over code of two different versions of some packages - throw an error
						errors.Add(string.Format("DB package {0} directly references {1}, but indirectly references {2}. To fix it, please directly reference {3} from {4}.", package, reference, string.Join(", ", indirectRefsToNewer), indirectRefsToNewer.Last(), package));
						package.InconsistentReferences = true;
					}
					else
					{
						// resolve the breaking change - make the both packages dependent
						var newerVersionOfReference = newerVersionOfReferences.First();
						newerVersionOfReference.AddBreakingChangeReference(package);
						package.AddBreakingChangeDependent(newerVersionOfReference);
					}
				}
			}

			// Errors are collected so that every inconsistency is reported in one message, or
			// thrown as one exception.
			if (errors.Any())
			{
				var message = string.Join("\r\n", errors.ToArray());
				if (bThrowException)
				{
					throw new Exception(message);
				}
				Output?.Print(OutputLevel.Warning, message);
			}
		}

		// cache transitive references for each package so that we don't need to call TransitiveReferences so many times
		private void CacheTransitiveReferences()
		{
			// Repeatedly picks an unmarked entry whose references are all marked, which handles
			// leaves first. Its closure is then the union of its references' closures plus itself.
			// Entries in a reference cycle, or depending on one, never qualify and are left
			// unprocessed when the loop ends. Each round rescans Packages.
			var markedPackages = new System.Collections.Generic.HashSet<DBPackageEntry>();
			while (true)
			{
				// get the first package that is not in markedPackages and all of its references are already in markedPackages
				var firstPackage = Packages.FirstOrDefault(p => !markedPackages.Contains(p) && p.References.All(markedPackages.Contains));
				if (firstPackage == null)
				{
					break;
				}
				// copy transitive references of references
				foreach (var reference in firstPackage.References)
				{
					foreach (var transitiveReference in reference.TransitiveReferences)
					{
						firstPackage.AddTransitiveReference(transitiveReference);
					}
				}
				// add itself
				firstPackage.AddTransitiveReference(firstPackage);
				markedPackages.Add(firstPackage);
			}
		}

		/// <summary>
		/// Only major numbers count: 1.9 versus 2.0 is true, while 2.0 versus 2.5 is false.
		/// </summary>
		private bool IsNewerWithBreakingChange(PackageVersion v1, PackageVersion v2)
		{
			return v1.Version.Major < v2.Version.Major;
		}

		/// <summary>
		/// 2.0 versus 2.5 is true, while 3.0 versus 2.9 is false.
		/// </summary>
		private bool IsNewerOrEqualWithBreakingChange(PackageVersion v1, PackageVersion v2)
		{
			return v1.Version.Major <= v2.Version.Major;
		}

		/// <summary>
		/// Looks up the cache first, then the input set, then the repository, and every package
		/// found there is cached. Packages built from the repository are also marked PlaceHolder.
		/// Their dependencies come from the first dependency group only, using each range's minimum
		/// version, which is null when the range has none. SingleOrDefault throws if the repository
		/// returns more than one match.
		/// </summary>
		private DBPackage ResolvePackage(string strPackageId, string strVersion)
		{
			if (string.IsNullOrEmpty(strPackageId))
			{
				return null;
			}

			var resolvedPackage = this.ResolvedPackages.FirstOrDefault(p => p.Id.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(strVersion, StringComparison.OrdinalIgnoreCase));
			if (resolvedPackage != null)
			{
				return resolvedPackage;
			}
			resolvedPackage = this.DBPackages.FirstOrDefault(p => p.Id.Equals(strPackageId, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(strVersion, StringComparison.OrdinalIgnoreCase));
			if (resolvedPackage == null)
			{
				var package = this.SourceRepository.GetPackageById(strPackageId, new LegacyNuGetVersion(strVersion)).SingleOrDefault();
				if (package == null)
				{
					resolvedPackage = new DBPackage() {Id = strPackageId, Version = strVersion, PlaceHolder = true};
				}
				else
				{
					var dependencies = package.DependencyGroups.Any() ? package.DependencyGroups.First().Packages
						.Select(d => new DBDependency() {Id = d.Id, Version = d.VersionRange.MinVersion?.ToString()}).ToArray() : Array.Empty<DBDependency>();
					resolvedPackage = new DBPackage() {Id = package.Id, Version = package.Version.ToString(), Dependencies = dependencies, PlaceHolder = true};
				}
			}

			this.ResolvedPackages.Add(resolvedPackage);
			return resolvedPackage;
		}

		/// <summary>
		/// Matches id and version string case-insensitively; a null package yields null rather than
		/// throwing.
		/// </summary>
		private DBPackageEntry GetPackageEntry(DBPackage package)
		{
			return package != null ? this.Packages.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.OrdinalIgnoreCase) && p.Package.Version.Equals(package.Version, StringComparison.OrdinalIgnoreCase)) : null;
		}

		/// <summary>
		/// Null or empty dependencies become an empty list, so callers can iterate without checks.
		/// </summary>
		static private IEnumerable<DBDependency> GetDependencies(DBPackage package)
		{
			if (package?.Dependencies != null && package.Dependencies.Any())
			{
				return package.Dependencies;
			}
			else
			{
				return new List<DBDependency>();
			}
		}
	}
}
