/*
 * Compares the packages resolved for a licence, or the installed packages when no input is given,
 * with the package versions recorded in a database schema, and prints the result as JSON.
 * GetDBSchemaDependencies gathers both lists and passes the dependencies in reverse order to
 * GetDifferences, which marks each package as install, update, uninstall or unchanged. Only when
 * no licence was resolved are the differences handed to GetDBPackages, which collects migration
 * packages newer than the database version and sorts them by their dependencies. The migration
 * package repository is created on first use and reused by the instance.
 */
using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.Database.Dependency;
using GalmeZo.Database.Package;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Repository.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalmeZo.Database
{
	public class DBDependencyManager
	{
		private DBPackageRepository _dbPackageRepository;

		private Command Command { get; }

		private IOutput Output { get; }

		/// <summary>
		/// Created on first access and cached in the field, so repeated GetDBPackages calls on one
		/// instance share a single repository.
		/// </summary>
		private DBPackageRepository DBPackageRepository => _dbPackageRepository ?? (_dbPackageRepository = new DBPackageRepository(Command, Output));

		public DBDependencyManager(Command command, IOutput output)
        {
			if (command == null)
				throw new ArgumentNullException("command");

			if (output == null)
				throw new ArgumentNullException("output");

			Command = command;
			Output = output;
        }

		public void GetDBDependencies(string strInput)
		{
			GetDBSchemaDependencies("dbo", strInput);
		}

		public void GetDBSchemaDependencies(string strDBSchema, string strInput)
		{
			if (string.IsNullOrEmpty(strDBSchema))
				throw new Exception("No db schema defined.");

			if (string.IsNullOrEmpty(Command.ConnectionString))
				throw new Exception("No connection string defined.");

			ILicence licence = null;
			// Whitespace-only input counts as no input: no licence is looked up and the installed
			// packages are compared instead.
			if (!string.IsNullOrWhiteSpace(strInput))
			{
				var licenceManager = new GalmeZo.License.LicenceManager(Command, Output);
				licence = licenceManager.GetLicence(strInput);
			}

			var dependencyManager = new DependencyManager(Command, Output);
			var dependencies = licence != null ? dependencyManager.GetDependencies(licence) : dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();
			if (!dependencies.Any())
				throw new Exception("No packages found.");

			var dbDependencyManager = new DatabaseVersionManager(Command, Output);
			var dbPackages = dbDependencyManager.GetPackageVersions(strDBSchema);

			// The dependency list is reversed before comparison, so the differences come out in
			// the reverse of the order the dependency manager returned.
			var ds = dependencies.Reverse().ToList();
			var diffs = GetDifferences(ds, dbPackages);

			ICollection<DBPackageEntry> dbPackageDependencies = null;
			// Migration packages are collected only without a licence and with at least one
			// difference; otherwise DBPackages in the JSON stays null.
			if (licence == null && diffs.Any())
				dbPackageDependencies = GetDBPackages(diffs, false);

			// A version missing from a difference, NewVersion for an uninstall or OldVersion for
			// an install, is written as null.
			var result = new JSONDBDependencies
			{
				Packages = diffs.Select(p => new JSONDBDifference
				{
					Id = p.Id,
					Version = p.NewVersion != null ? p.NewVersion.ToString() : null,
					DBVersion = p.OldVersion != null ? p.OldVersion.ToString() : null,
					Action = p.Action.ToString(),
					Indiv = p.PackageEntry.Indiv
				}).ToArray(),
				DBPackages = dbPackageDependencies != null ? dbPackageDependencies.Select(p => new JSONDBDependencyInfo
				{
					Package = new JSONDBPackage
					{
						Id = p.Id,
						Version = p.Version.ToString()
					},
					Dependents = p.Dependents.Select(d => new JSONDBPackage
					{
						Id = d.Id,
						Version = d.Version.ToString()
					}).ToArray(),
					References = p.References.Select(d => new JSONDBPackage
					{
						Id = d.Id,
						Version = d.Version.ToString()
					}).ToArray()
				}).ToArray() : null
			};

			Output.Print(result);
		}

		/// <summary>
		/// Builds one difference per dependency, then one Uninstall entry per database package with
		/// no matching dependency, matching ids case-insensitively. Example: dependency A 1.2
		/// against database A 1.1 gives Update 1.1 to 1.2, dependency B missing from the database
		/// gives Install, and database package C with no dependency gives Uninstall.
		/// </summary>
		public IList<PackageDifference> GetDifferences(IList<PackageEntry> dependencies, IList<Tuple<string, string>> dbPackages)
		{
			var result = new List<PackageDifference>();

			foreach (var dependency in dependencies)
			{
				// Indiv packages are reported as unchanged, with both versions set to the
				// dependency version, whatever the database holds.
				if (dependency.Indiv)
				{
					result.Add(new PackageDifference
					{
						Id = dependency.Id,
						PackageEntry = dependency,
						OldVersion = new PackageVersion(dependency.Version.ToString()),
						NewVersion = new PackageVersion(dependency.Version.ToString()),
						Action = MigrationAction.None
					});
					
					continue;
				}

				// If the database list holds an id twice, only the first match is compared.
				var dbPackage = dbPackages.FirstOrDefault(p => p.Item1.Equals(dependency.Id, StringComparison.InvariantCultureIgnoreCase));

				if (dbPackage == null)
				{
					result.Add(new PackageDifference
					{
						Id = dependency.Id,
						PackageEntry = dependency,
						NewVersion = new PackageVersion(dependency.Version.ToString()),
						Action = MigrationAction.Install
					});
				}
				else if (dependency.Version.ToString() != dbPackage.Item2)
				{
					// Versions are compared as strings, so any textual difference, such as 1.0
					// against 1.0.0, counts as an update.
					result.Add(new PackageDifference
					{
						Id = dependency.Id,
						PackageEntry = dependency,
						OldVersion = new PackageVersion(dbPackage.Item2),
						NewVersion = new PackageVersion(dependency.Version.ToString()),
						Action = MigrationAction.Update
					});
				}
				else
				{
					result.Add(new PackageDifference
					{
						Id = dependency.Id,
						PackageEntry = dependency,
						OldVersion = new PackageVersion(dependency.Version.ToString()),
						NewVersion = new PackageVersion(dependency.Version.ToString()),
						Action = MigrationAction.None
					});
				}
			}

			foreach (var dbPackage in dbPackages)
			{
				var packageEntry = dependencies.FirstOrDefault(p => p.Id.Equals(dbPackage.Item1, StringComparison.InvariantCultureIgnoreCase));
				if (packageEntry == null)
				{
					// A database-only package has no dependency entry, so one is built from its id
					// and version so that the difference still carries a PackageEntry; it gets no
					// NewVersion.
					var installedPackage = new InstalledPackage
					{
						Id = dbPackage.Item1,
						Version = dbPackage.Item2
					};

					var package = new PackageEntry();
					package.Init(new LocalRepositoryPackage(installedPackage));

					result.Add(new PackageDifference
					{
						Id = dbPackage.Item1,
						PackageEntry = package,
						OldVersion = new PackageVersion(dbPackage.Item2),
						Action = MigrationAction.Uninstall
					});
				}
			}

			// during development local package version doesn't matter.
			var localPackage = dependencies.FirstOrDefault(p => p.Local);
			// If local development and the local package isn't found in the differences, it won't install the local package
			// as there are no changes. But as in Dev mode the local Package may not be in the list
			if (Command.IsDevelopement && localPackage != null)
			{
				// check if the local package was already included
				var packageDifference = result.FirstOrDefault(d => d.Id == localPackage.Id);
				// In development mode the local package is always migrated: an unchanged entry
				// becomes Update, and if it is missing, an Update entry with equal old and new
				// versions is added.
				if (packageDifference != null)
				{
					// if no difference was found just install it.
					if (packageDifference.Action == MigrationAction.None)
						packageDifference.Action = MigrationAction.Update;
				}
				else
				{
					result.Add(new PackageDifference
					{
						Id = localPackage.Id,
						PackageEntry = localPackage,
						Action = MigrationAction.Update,
						OldVersion = new PackageVersion(localPackage.Version.ToString()),
						NewVersion = new PackageVersion(localPackage.Version.ToString())
					});
				}
			}

			return result;
		}

		/// <summary>
		/// Handles Update differences, and Install differences only when ForceMigrationScripts is
		/// set, taking every repository package with the same id and a version strictly above the
		/// old one; for example, old 1.1 selects 1.2 and 2.0 but not 1.1. The collected packages
		/// are analyzed for dependencies and then topologically sorted, and bOutput decides whether
		/// the analyzer and sorter receive Output or null.
		/// </summary>
		public ICollection<DBPackageEntry> GetDBPackages(ICollection<PackageDifference> differences, bool bOutput)
		{
			List<DBPackage> dbPackages = new List<DBPackage>();

			foreach (var difference in differences)
			{
				if (difference.Action == MigrationAction.Update || (difference.Action == MigrationAction.Install && Command.ForceMigrationScripts))
				{
					// Installs have no old version, so 0.0 serves as the lower bound and every
					// repository version above it qualifies.
					var minVersion = new PackageVersion(difference.OldVersion == null ? "0.0" : difference.OldVersion.ToString());

					var packages = DBPackageRepository.GetPackages().Where(p => p.Id.Equals(difference.Id, StringComparison.InvariantCultureIgnoreCase) &&
						new PackageVersion(p.Version.ToString()) > minVersion).ToArray();
					if (packages.Any())
						dbPackages.AddRange(packages.Select(p => DBPackage.ConvertFromPackage(p, Command)));
				}
			}

			IDBPackageDependencyAnalyzer dependencyAnalyzer = new DBPackageTopologicalAnalyzer(DBPackageRepository, bOutput == true ? Output : null);
			var dependencies = dependencyAnalyzer.Analyze(dbPackages);

			IDBDependencySorter dependencySorter = new DBPackageTopologicalSorter(bOutput == true ? Output : null);
			return dependencySorter.SortDependencyList(dependencies);
		}
	}
}
