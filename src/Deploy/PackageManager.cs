/*
 * Deploys, installs, uninstalls and updates packages, and builds offline repositories, by turning
 * a licence or a single package into a list of package entries through DependencyManager and
 * handing that list to DeployManager. Deploy runs its stages in a fixed order and advances the
 * Action progress counter at each one: back up the indiv directory, check the licence, optionally
 * clean the working directory, resolve dependencies, optionally write metadata, deploy packages,
 * deploy the source indiv content, and clean the listed directories. Source indiv content can be a
 * plain directory or an Indiv.zip archive. Both paths find target items missing from the source,
 * size the Step counter to the work, copy newer files, and then delete or only report the extras
 * depending on ForceSourceIndivDirectory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Deploy.Common;
using GalmeZo.License;
using GalmeZo.Output.JSON;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository;
using GalmeZo.Repository.Common;
using GalmeZo.SelfUpdate;
using NuGet.Configuration;
using NuGet.Versioning;

namespace GalmeZo.Deploy
{
	public class PackageManager
	{
		/// <summary>
		/// These back the lazily built repository properties below; each stays null until its
		/// property is first read and is then reused for the life of this instance.
		/// </summary>
		private LocalRepository _localPackageRepository;
		private PackageRepository _sourcePackageRepository;
		private PackageRepository _feedPackageRepository;

		/// <summary>
		/// Building the local repository reads SourceRepository, so the first access here also
		/// creates and caches the source repository.
		/// </summary>
		private LocalRepository LocalRepository => _localPackageRepository ?? (_localPackageRepository = new LocalRepository(Command, SourceRepository));

		private PackageRepository SourceRepository => _sourcePackageRepository ?? (_sourcePackageRepository = ServerRepositoryFactory.GetPackageSource(Command));

		/// <summary>
		/// Only the self-update path reads this, so the feed source is never created unless
		/// UpdatePackage is called with bSelf set.
		/// </summary>
		private PackageRepository FeedRepository => _feedPackageRepository ?? (_feedPackageRepository = ServerRepositoryFactory.GetPackageFeedSource(Command));

		private Command Command { get; }

		private IOutput Output { get; }

		private LicenceManager LicenceManager { get; }

		private DependencyManager DependencyManager { get; }

		/// <summary>
		/// A new DeployManager is built on every access, each sharing the cached LocalRepository,
		/// so nothing about a deployment is held in this class between calls.
		/// </summary>
		private DeployManager DeployManager => new DeployManager(Command, Output, LocalRepository);

		/// <summary>
		/// Both arguments are required. The dependency and licence managers are created eagerly,
		/// but no repository is contacted until a method first needs one.
		/// </summary>
		public PackageManager(Command command, IOutput output)
		{
			if (command == null) throw new ArgumentNullException(nameof(command));
			if (output == null) throw new ArgumentNullException(nameof(output));

			Command = command;
			Output = output;

			DependencyManager = new DependencyManager(command, output);
			LicenceManager = new LicenceManager(command, output);
		}

		public void Deploy(string strInput)
		{
			// Any failure below is handled by the catch, which pushes the Action counter to its
			// total so the progress display finishes, and then rethrows so the caller still sees
			// the original exception.
			try
			{
				if (!Directory.Exists(Command.WorkingDirectory))
				{
					throw new Exception($"Working directory '{Command.WorkingDirectory}' doesn't exist.");
				}

				// This runs before the working-directory cleanup further down, so the backup is
				// taken from the indiv directory as it was before that cleanup.
				BackupIndivDirectory();

				Command.Progress[ProgressType.Action].Increase();
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Checking licence...");

				// GetLicence may return null. The run continues as long as GetResolvedLicence
				// produces something, and that is the only condition checked here.
				var licence = LicenceManager.GetLicence(strInput);
				if (LicenceManager.GetResolvedLicence(strInput) == null)
				{
					throw new Exception("No valid licence or manifest found.");
				}

				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Licence informations successfully loaded.");

				Command.Progress[ProgressType.Action].Increase();
				if (Command.CleanupWorkingDirectory)
				{
					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Cleaning up working directory '{Command.WorkingDirectory}'...");
					DirectoryHelper.CleanUpWebDirectory(Command, Output);
				}
				else
				{
					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No working directory to clean up.");
				}

				//We have to update the licence if we got a manifest file after cleaning up.
				if (licence != null)
				{
					LicenceManager.UpdateLicence(licence);
				}

				// The licence is resolved again after the cleanup and UpdateLicence, so dependency
				// analysis uses the post-cleanup state rather than the result of the check above.
				var resolvedlicence = LicenceManager.GetResolvedLicence(strInput);

				Command.Progress[ProgressType.Action].Increase();
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Analyzing dependencies...");

				var packages = DependencyManager.GetDependenciesWithoutIgnoredPackages(resolvedlicence);

				// An empty result returns early and skips package deployment, indiv deployment and
				// directory cleanup. The Action counter is left where it stands rather than set to
				// total.
				if (packages == null || !packages.Any())
				{
					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No packages to deploy.");
					return;
				}

				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Dependencies of {packages.Count} packages analyzed.");

				Command.Progress[ProgressType.Action].Increase();

				// Metadata is written from the resolved package list before any package is
				// deployed, so the file exists even if DeployManager fails later.
				if (Command.CreatePackageMetadata)
				{
					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Creating package metadata file 'package-metadata.json'.");
					CreatePackageMetadata(packages);
				}
				else
				{
					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Skipping package metadata creation.");
				}

				// The order matters: packages go in first, the source indiv content is layered on
				// top of them, and the configured directories are cleaned last.
				DeployManager.Deploy(packages);

				DeploySourceIndivDirectory();

				CleanUpDirectories();
			}
			catch
			{
				Command.Progress[ProgressType.Action].SetToTotal();

				throw;
			}
		}

		/// <summary>
		/// Repeats the licence load, update and resolve steps of Deploy, but without the
		/// working-directory check, the backup or the cleanup, and then writes only the metadata
		/// file.
		/// </summary>
		public void CreatePackageMetadata(string strInput)
		{
			var licence = LicenceManager.GetLicence(strInput);
			if (licence != null)
			{
				LicenceManager.UpdateLicence(licence);
			}

			var resolvedlicence = LicenceManager.GetResolvedLicence(strInput);
			var packages = DependencyManager.GetDependenciesWithoutIgnoredPackages(resolvedlicence);

			CreatePackageMetadata(packages);
		}

		/// <summary>
		/// The licence is built from what is already installed, so an empty installation throws
		/// before any dependency resolution. Uninstall works on the full dependency list, not on
		/// the ignored-filtered one.
		/// </summary>
		public void UninstallAll()
		{
			var licence = LicenceManager.CreateLicenceFromInstalledPackages();

			if (licence.Packages == null || !licence.Packages.Any())
			{
				throw new Exception("No packages are installed. Nothing to uninstall.");
			}

			ICollection<PackageEntry> packages = DependencyManager.GetDependencies(licence);

			DeployManager.UninstallAll(packages);
		}

		/// <summary>
		/// strVersion is optional. When it is empty, version stays null and FindPackage picks the
		/// highest version the source repository returns for the id.
		/// </summary>
		public void InstallPackage(string strInput, string strVersion)
		{
			if (string.IsNullOrEmpty(strInput))
			{
				throw new Exception("No valid input.");
			}

			NuGetVersion version = null;
			if (!string.IsNullOrEmpty(strVersion))
			{
				version = new LegacyNuGetVersion(strVersion);
			}

			// For example, input "Foo" with no version: every Foo returned by the source
			// repository is sorted by version, descending, and the first one, the highest, is
			// installed.
			var package = FindPackage(strInput, version);

			if (package == null)
			{
				throw new Exception($"Package '{strInput}' in repository not found.");
			}

			InstallPackage(package);
		}

		/// <summary>
		/// Installation is refused if any version of the id is already present, because the local
		/// lookup passes a null version. With ResolveDependencies set, the whole dependency list is
		/// deployed; otherwise only this package is deployed.
		/// </summary>
		public void InstallPackage(IPackage package)
		{
			if (package == null)
			{
				throw new ArgumentNullException(nameof(package));
			}

			if (LocalRepository.GetPackageById(package.Id, null).Any())
			{
				throw new Exception($"Package '{package.Id}' is already installed.");
			}

			if (Command.ResolveDependencies)
			{
				var packages = DependencyManager.GetDependencies(package);

				DeployManager.Deploy(packages);
			}
			else
			{
				DeployManager.Deploy(package);
			}
		}

		public void UninstallPackage(string strInput)
		{
			if (string.IsNullOrEmpty(strInput))
			{
				throw new Exception("No valid input.");
			}

			// When several versions are installed, the ascending sort makes the lowest one the
			// uninstall target, unlike UpdatePackage, which sorts descending.
			var localPackage = LocalRepository.GetPackageById(strInput)
				.OrderBy(p => p.Version).FirstOrDefault();

			if (localPackage == null)
			{
				throw new Exception($"Package '{strInput}' is not installed.");
			}

			// With ResolveDependencies set, the package's dependency entries are removed together
			// through UninstallAll; otherwise only the single local package is removed.
			if (Command.ResolveDependencies)
			{
				var packages = DependencyManager.GetDependencies(localPackage);

				DeployManager.UninstallAll(packages);
			}
			else
			{
				DeployManager.Uninstall(localPackage);
			}
		}

		public void UpdatePackage(string strInput, string strVersion, bool bSelf)
		{
			// A self-update ignores strInput and strVersion entirely and returns without touching
			// the local or source repositories.
			if (bSelf)
			{
				var selfUpdater = new SelfUpdater(FeedRepository, Output, Command);
				selfUpdater.UpdateSelf();
				return;
			}

			if (string.IsNullOrEmpty(strInput))
			{
				throw new Exception("No valid input.");
			}

			// This lookup only confirms that some version is installed. The variable is then
			// replaced by the repository result below, so the version deployed depends on
			// strVersion and the source repository, not on what is installed.
			var package = LocalRepository.GetPackageById(strInput)
				.OrderByDescending(p => p.Version).FirstOrDefault();

			if (package == null)
			{
				throw new Exception($"Package '{strInput}' is not installed.");
			}

			NuGetVersion version = null;
			if (!string.IsNullOrEmpty(strVersion))
			{
				version = new LegacyNuGetVersion(strVersion);
			}

			package = FindPackage(strInput, version);

			if (package == null)
			{
				throw new Exception($"Package '{strInput}' in repository not found.");
			}

			if (Command.ResolveDependencies)
			{
				var packages = DependencyManager.GetDependencies(package);

				DeployManager.Deploy(packages);
			}
			else
			{
				DeployManager.Deploy(package);
			}
		}

		/// <summary>
		/// Resolves the given licence and delegates to the licence overload, which writes one
		/// package file per resolved entry.
		/// </summary>
		public void CreateOfflineRepository(string strLicence)
		{
			if (string.IsNullOrEmpty(strLicence))
			{
				throw new ArgumentException("No licence specified.");
			}

			var licence = LicenceManager.GetResolvedLicence(strLicence);

			CreateOfflineRepository(licence);
		}

		public void CreateOfflineRepository(string strPackageId, string strVersion)
		{
			if (string.IsNullOrEmpty(strPackageId))
			{
				throw new ArgumentException("No package id specified.");
			}

			if (string.IsNullOrEmpty(strVersion))
			{
				throw new ArgumentException("No version specified.");
			}

			// SingleOrDefault throws if the repository returns more than one match for this id and
			// version, and it yields null when there is none, which leads to the exception below.
			var package = (IPackage)SourceRepository.GetPackageById(strPackageId, new LegacyNuGetVersion(strVersion)).SingleOrDefault();

			if (package == null)
			{
				throw new Exception("No packages found.");
			}

			// With ResolveDependencies set, a one-package licence is built so that the package and
			// its dependencies follow the same path as the licence overload. Otherwise only this
			// package's stream is written.
			if (Command.ResolveDependencies)
			{
				var licence = LicenceManager.CreateLicence(new List<IPackage> { package });

				CreateOfflineRepository(licence);
			}
			else
			{
				Output.Print($"Getting package '{package.Id} ({package.Version})'...");

				using (var stream = package.GetStream())
				{
					// For example, id "Foo" at version 1.2.0 becomes "Foo.1.2.0.nupkg" in the
					// working directory. File.Create overwrites a file that already has that name.
					using (var file = File.Create(Path.Combine(Command.WorkingDirectory, package.Id + "." + package.Version + NuGetConstants.PackageExtension)))
					{
						stream.CopyTo(file);
					}
				}
			}
		}

		/// <summary>
		/// Merges the dependencies of the installed packages with those resolved from the licence
		/// and passes the union to PackageDownloader. Unlike Deploy, nothing is installed here.
		/// </summary>
		public void PreloadPackages(string strLicence)
		{
			if (string.IsNullOrEmpty(strLicence))
			{
				throw new ArgumentException("No licence specified.");
			}

			Command.Progress[ProgressType.Action].Increase();
			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Resolving dependencies of installed packages ...");

			var packages = DependencyManager.GetInstalledDependenciesWithoutIgnoredPackages();

			Command.Progress[ProgressType.Action].Increase();
			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Resolving dependencies...");

			var resolvedlicence = LicenceManager.GetResolvedLicence(strLicence);

			// An entry is added only if no existing entry matches both its id, ignoring case, and
			// its version. For example, with Foo 1.0 installed and a licence needing foo 1.0 and
			// Foo 2.0, only Foo 2.0 is added.
			foreach (var newPackage in DependencyManager.GetDependenciesWithoutIgnoredPackages(resolvedlicence))
			{
				if (!packages.Any(p => p.Id.Equals(newPackage.Id, StringComparison.InvariantCultureIgnoreCase) && p.Version.Equals(newPackage.Version)))
				{
					packages.Add(newPackage);
				}
			}

			if (packages == null || !packages.Any())
			{
				Output.Print("No packages found.");
				return;
			}

			var downloader = new PackageDownloader(Command, Output);
			downloader.EnsurePackages(packages);
		}

		/// <summary>
		/// Only NuGetPackage entries contribute. Each becomes an object with Name set to the
		/// package id and Dlls set to the bare file names of files under WebContent/bin whose names
		/// end in ".dll", with a case-sensitive suffix test. The lazy Dlls sequence is read while
		/// serializing.
		/// </summary>
		private void CreatePackageMetadata(IEnumerable<PackageEntry> packages)
		{
			var content = System.Text.Json.JsonSerializer.Serialize(packages.Select(p => p.Package).OfType<NuGetPackage>().Select(p => new PackageMetadata()
			{
				Name = p.Id,
				Dlls = p.GetFiles("WebContent/bin").Where(f => f.EndsWith(".dll")).Select(Path.GetFileName)
			}));
			// The JSON array is written to the working directory and replaces any earlier
			// package-metadata.json.
			File.WriteAllText(Path.Combine(Command.WorkingDirectory, "package-metadata.json"), content);
		}

		private void BackupIndivDirectory()
		{
			// The Action step is counted before the early returns, so each of the three skip cases
			// still uses up its stage of the Deploy progress.
			Command.Progress[ProgressType.Action].Increase();

			if (string.IsNullOrWhiteSpace(Command.SourceIndivDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"No source indiv directory defined. Therefore no backup for the indiv directory is needed.");
				return;
			}

			if (string.IsNullOrWhiteSpace(Command.BackupIndivDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"No backup indiv directory defined.");
				return;
			}

			if (!Directory.Exists(Command.IndivDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Indiv directory doesn't exist. No backup needed.");
				return;
			}

			// A relative backup path is resolved against the web directory. For example,
			// "IndivBackup" with a web directory of C:\web gives C:\web\IndivBackup, while a
			// rooted path is used as given.
			var backupDirectory = Command.BackupIndivDirectory;
			if (!Path.IsPathRooted(Command.BackupIndivDirectory))
			{
				backupDirectory = Path.Combine(Command.WebDirectory, Command.BackupIndivDirectory);
			}

			// Any previous backup is removed completely first. A failure here is wrapped and
			// rethrown, which aborts Deploy before the licence check.
			if (Directory.Exists(backupDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Removing existing backup directory '{backupDirectory}'.");
				try
				{
					Directory.Delete(backupDirectory, true);
				}
				catch (Exception ex)
				{
					throw new Exception($"Failed to remove existing backup directory '{backupDirectory}'. Reason: {ex.Message}", ex);
				}
			}

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Creating backup of indiv directory '{Command.IndivDirectory}' in directory '{backupDirectory}'.");

			// The Step counter is sized to every file in the indiv tree, subfolders included, just
			// before DirectoryHelper.Copy runs.
			var stepCount = Directory.GetFiles(Command.IndivDirectory, "*", SearchOption.AllDirectories).Length;
			Command.Progress[ProgressType.Step].Initialize(stepCount);

			DirectoryHelper.Copy(Command, Output, Command.IndivDirectory, backupDirectory);

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Backup of indiv directory '{Command.IndivDirectory}' in directory '{backupDirectory}' created.");
		}

		private void DeploySourceIndivDirectory()
		{
			// When ForceSourceIndivDirectory is set, this method continues even with no source. In
			// that case the source lists are empty and every indiv file except Indiv.config
			// becomes a deletion candidate.
			Command.Progress[ProgressType.Action].Increase();

			if (!Command.ForceSourceIndivDirectory && string.IsNullOrWhiteSpace(Command.SourceIndivDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No source indiv directory defined to deploy.");
				return;
			}

			var strSourceIndivDirectory = Command.SourceIndivDirectory;
			if (!string.IsNullOrWhiteSpace(Command.SourceIndivDirectory) && !Path.IsPathRooted(Command.SourceIndivDirectory))
			{
				strSourceIndivDirectory = Path.Combine(Command.WebDirectory, Command.SourceIndivDirectory);
			}
			// A trailing separator would shift the relative paths cut below by one character.
			strSourceIndivDirectory = Path.TrimEndingDirectorySeparator(strSourceIndivDirectory);

			// The source may name an Indiv.zip file directly, or a directory that holds one. In
			// both cases the archive path is taken, and any other files in that directory are not
			// deployed.
			if (File.Exists(strSourceIndivDirectory) && Path.GetFileName(strSourceIndivDirectory).Equals("Indiv.zip", StringComparison.OrdinalIgnoreCase))
			{
				ExtractSourceIndivArchive(strSourceIndivDirectory);
				return;
			}

			if (!string.IsNullOrWhiteSpace(strSourceIndivDirectory))
			{
				var indivZip = Path.Combine(strSourceIndivDirectory, "Indiv.zip");
				if (File.Exists(indivZip))
				{
					ExtractSourceIndivArchive(indivZip);
					return;
				}
			}
			if (!string.IsNullOrWhiteSpace(strSourceIndivDirectory) && !Directory.Exists(strSourceIndivDirectory))
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Source indiv directory '{strSourceIndivDirectory}' not found.");
				return;
			}

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Deploying source indiv directory '{strSourceIndivDirectory}'...");

			// Indiv.config is left out of both listings, so it is never copied from the source and
			// never counted as an extra in the target.
			var filesInSourceIndivDirectory = string.IsNullOrWhiteSpace(strSourceIndivDirectory) ? Array.Empty<string>() : Directory.GetFiles(strSourceIndivDirectory, "*", SearchOption.AllDirectories)
				.Where(f => !new FileInfo(f).Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)).ToArray();

			var filesInIndivDirectory = Directory.Exists(Command.IndivDirectory) ? Directory.GetFiles(Command.IndivDirectory, "*", SearchOption.AllDirectories)
				.Where(f => !new FileInfo(f).Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)).ToArray() : Array.Empty<string>();

			var filesToDelete = string.IsNullOrWhiteSpace(strSourceIndivDirectory) ? filesInIndivDirectory : filesInIndivDirectory.Where(i => !filesInSourceIndivDirectory.Any(f => f.Substring(strSourceIndivDirectory.Length).Equals(i.Substring(Command.IndivDirectory.Length), StringComparison.OrdinalIgnoreCase))).ToArray();

			var directoriesInSourceIndivDirectory = string.IsNullOrWhiteSpace(strSourceIndivDirectory) ? Array.Empty<string>() : Directory.GetDirectories(strSourceIndivDirectory, "*", SearchOption.AllDirectories); ;

			var directoriesInIndivDirectory = Directory.Exists(Command.IndivDirectory) ? Directory.GetDirectories(Command.IndivDirectory, "*", SearchOption.AllDirectories) : Array.Empty<string>();

			// The extra 1 also cuts the separator after each root, so directories are compared as
			// "css" against "css".
			var directoriesToDelete = string.IsNullOrWhiteSpace(strSourceIndivDirectory) ? directoriesInIndivDirectory : directoriesInIndivDirectory
				.Where(i => !directoriesInSourceIndivDirectory.Any(d => d.Substring(strSourceIndivDirectory.Length + 1).Equals(i.Substring(Command.IndivDirectory.Length + 1), StringComparison.OrdinalIgnoreCase))).ToArray();

			// Step total is the number of source files, plus the deletion candidates only when
			// they will be processed. For example, 10 source files, 3 extra files and 1 extra
			// folder give 14 with Force set and 10 without.
			Command.Progress[ProgressType.Step].Initialize(filesInSourceIndivDirectory.Length + (Command.ForceSourceIndivDirectory ? filesToDelete.Length + directoriesToDelete.Length : 0));

			if (!string.IsNullOrWhiteSpace(strSourceIndivDirectory))
			{
				DeployIndivDirectories(new DirectoryInfo(strSourceIndivDirectory), new DirectoryInfo(Command.IndivDirectory));
			}

			// Without Force, extra files are only reported at trace level and extra directories
			// are not mentioned. With Force, both are removed, subject to the ignore list.
			if (Command.ForceSourceIndivDirectory)
			{
				CleanupIndivDirectory(filesToDelete, directoriesToDelete);
			}
			else
			{
				foreach (var strFile in filesToDelete)
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Exisiting indiv file '{strFile}' isn't in the source indiv directory '{strSourceIndivDirectory}'. Check the file if it is necessary.");
				}
			}

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Source indiv directory '{strSourceIndivDirectory}' deployed.");
		}

		/// <summary>
		/// Works on a copy of the archive named Indiv.zip in the web directory. The finally block
		/// deletes that copy whether extraction succeeds or fails.
		/// </summary>
		private void ExtractSourceIndivArchive(string strIndivZip)
		{
			if (string.IsNullOrWhiteSpace(strIndivZip))
			{
				return;
			}

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Deploying source indiv directory '{strIndivZip}'...");

			var webIndivZip = Path.Combine(Command.WebDirectory, "Indiv.zip");
			// A source that already is the web directory's Indiv.zip is neither copied nor deleted.
			var copyIndivZip = !Path.GetFullPath(strIndivZip).Equals(Path.GetFullPath(webIndivZip));

			try
			{
				if (copyIndivZip) File.Copy(strIndivZip, webIndivZip, true);

				using (var archive = ZipFile.OpenRead(webIndivZip))
				{
					// The filter uses the entry's Name, its last segment, so an Indiv.config
					// anywhere in the archive is neither extracted nor protected from deletion by
					// this list.
					var entries = archive.Entries.Where(f => !f.Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)).ToArray();

					// A target file is kept when its path below the indiv directory equals some
					// entry's path with '/' turned into the platform separator. For example, entry
					// "css/site.css" keeps D:\web\Indiv\css\site.css on Windows.
					var filesToDelete = (Directory.Exists(Command.IndivDirectory) ? Directory.GetFiles(Command.IndivDirectory, "*", SearchOption.AllDirectories)
					.Where(f => !new FileInfo(f).Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)).ToArray() : Array.Empty<string>())
					.Where(i => !entries.Any(f => f.FullName.Replace('/', Path.DirectorySeparatorChar).Equals(i.Substring(Command.IndivDirectory.Length + 1), StringComparison.OrdinalIgnoreCase))).ToArray();

					// A target folder is kept when any entry lies beneath it. For example,
					// D:\web\Indiv\css survives because "css\site.css" starts with "css\", while
					// D:\web\Indiv\old is a candidate if no entry starts with "old\".
					var directoriesToDelete = (Directory.Exists(Command.IndivDirectory) ? Directory.GetDirectories(Command.IndivDirectory, "*", SearchOption.AllDirectories) : Array.Empty<string>())
						.Where(i => !entries.Any(f => f.FullName.Replace('/', Path.DirectorySeparatorChar).StartsWith(i.Substring(Command.IndivDirectory.Length + 1) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))).ToArray();

					// Directory entries end in a separator and are counted only in WhatIf mode,
					// because ExtractIndivZip advances the step progress for them only there;
					// deletions are counted only when they will actually be attempted.
					Command.Progress[ProgressType.Step].Initialize(entries.Count(e => Command.WhatIf || !e.FullName.Replace('/', Path.DirectorySeparatorChar).EndsWith(Path.DirectorySeparatorChar)) + (Command.ForceSourceIndivDirectory ? filesToDelete.Length + directoriesToDelete.Length : 0));

					// Extraction runs inside the using block because the entries can only be read
					// while the archive is open, and it runs before cleanup so deletions act on
					// the final state.
					ExtractIndivZip(entries);

					if (Command.ForceSourceIndivDirectory)
					{
						CleanupIndivDirectory(filesToDelete, directoriesToDelete);
					}
					else
					{
						foreach (var strFile in filesToDelete)
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Exisiting indiv file '{strFile}' isn't in the source indiv directory. Check the file if it is necessary.");
						}
					}

					Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Source indiv directory '{strIndivZip}' deployed.");
				}
			}
			finally
			{
				if (copyIndivZip && File.Exists(webIndivZip))
				{
					File.Delete(webIndivZip);
				}
			}
		}

		private void ExtractIndivZip(ZipArchiveEntry[] entries)
		{
			foreach (var entry in entries)
			{
				var fileRelativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

				// In WhatIf mode a directory entry falls through to the file branch, where it is
				// counted and logged like a file but nothing is written.
				if (fileRelativePath.EndsWith(Path.DirectorySeparatorChar) && !Command.WhatIf)
				{
					var dirTarget = new DirectoryInfo(Path.Combine(Command.IndivDirectory, fileRelativePath.TrimEnd(Path.DirectorySeparatorChar)));

					// Entry names are not trusted as relative paths. A name with ".." or a rooted
					// name can resolve outside the indiv directory, and such entries are skipped
					// with a warning.
					if (!IsInsideIndivDirectory(dirTarget.FullName))
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Skipping directory '{fileRelativePath}' because it is outside of the indiv directory.");
						continue;
					}

					// Ignore entries are matched as a text prefix of the relative path, so an
					// ignore entry "img" covers "img\a.png" and also "img2\a.png".
					if (Command.IgnoreIndiv.Any(i => DirectoryHelper.GetRelativePath(Command.IndivDirectory, dirTarget.FullName).StartsWith(i, StringComparison.OrdinalIgnoreCase)))
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping directory '{fileRelativePath}' because it is specified to be ignored.");
						continue;
					}
					if (!dirTarget.Exists)
					{
						dirTarget.Create();
					}
				}
				else
				{
					Command.Progress[ProgressType.Step].Increase();

					var targetPath = Path.Combine(Command.IndivDirectory, fileRelativePath);

					if (!IsInsideIndivDirectory(targetPath))
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Skipping file '{fileRelativePath}' because it is outside of the indiv directory.");
						continue;
					}

					if (Command.IgnoreIndiv.Any(i => DirectoryHelper.GetRelativePath(Command.IndivDirectory, targetPath).StartsWith(i, StringComparison.OrdinalIgnoreCase)))
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping file '{fileRelativePath}' because it is specified to be ignored.");
						continue;
					}

					// Without Force, an existing target that is strictly newer wins. For example,
					// a target written at 10:05 UTC blocks an entry stamped 10:00, while equal
					// timestamps lead to an overwrite.
					if (!Command.ForceSourceIndivDirectory && File.Exists(targetPath))
					{
						if (entry.LastWriteTime.UtcDateTime < File.GetLastWriteTimeUtc(targetPath))
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping source indiv file '{fileRelativePath}' because existing indiv file '{targetPath}' is newer.");
							continue;
						}
					}

					if (!File.Exists(targetPath))
					{
						if (Command.WhatIf)
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would copy source indiv file '{fileRelativePath}' to '{targetPath}'.");
						}
						else
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Copy source indiv file '{fileRelativePath}' to '{targetPath}'.");
						}
					}
					else
					{
						if (Command.WhatIf)
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would replace existing '{targetPath}' with source indiv file '{fileRelativePath}'.");
						}
						else
						{
							Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Replace existing '{targetPath}' with source indiv file '{fileRelativePath}'.");
						}
					}

					// An existing read-only target has that flag cleared first, because
					// overwriting a read-only file fails. A missing parent folder is created,
					// since the archive may list no entry for it.
					if (!Command.WhatIf)
					{
						try
						{
							var fileTarget = new FileInfo(targetPath);
							if (fileTarget.Exists)
							{
								var fileAttributes = File.GetAttributes(targetPath);

								if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
								{
									Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"File '{targetPath}' is read only. Making it writeable...");
									File.SetAttributes(targetPath, fileAttributes & ~FileAttributes.ReadOnly);
								}
							}
							else if (fileTarget.Directory != null && !fileTarget.Directory.Exists)
							{
								fileTarget.Directory.Create();
							}

							entry.ExtractToFile(targetPath, true);
						}
						catch (Exception ex)
						{
							Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Copying file '{fileRelativePath}' to '{targetPath}' failed. Reason: {ex.Message}");
						}
					}
				}
			}
		}

		/// <summary>
		/// Both paths are made absolute and given a single trailing separator, so the prefix test
		/// matches whole folder names. Base D:\web\Indiv\ accepts D:\web\Indiv\a.txt but rejects
		/// D:\web\Indiv2\a.txt, and it accepts the base itself. An empty indiv directory means the
		/// current directory.
		/// </summary>
		private bool IsInsideIndivDirectory(string strPath)
		{
			var basePath = Path.GetFullPath(string.IsNullOrEmpty(Command.IndivDirectory) ? "." : Command.IndivDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var fullPath = Path.GetFullPath(strPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Walks depth-first, handling every subfolder before the files at this level. The
		/// recursion mirrors the source tree under the target.
		/// </summary>
		private void DeployIndivDirectories(DirectoryInfo sourceDirectory, DirectoryInfo targetDirectory)
		{
			foreach (var sourceSubDirectory in sourceDirectory.GetDirectories())
			{
				var targetSubDirectory = new DirectoryInfo(Path.Combine(targetDirectory.FullName, sourceSubDirectory.Name));

				// Here the ignore list needs an exact match on the folder's relative path. The
				// skipped subtree's file count is still added to Step progress, so the total set
				// by the caller is reached.
				if (Command.IgnoreIndiv.Any(i => i.Equals(DirectoryHelper.GetRelativePath(Command.IndivDirectory, targetSubDirectory.FullName), StringComparison.OrdinalIgnoreCase)))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping directory '{sourceSubDirectory.FullName}' because it is specified to be ignored.");
					Command.Progress[ProgressType.Step].Increase(sourceSubDirectory.GetFiles("*", SearchOption.AllDirectories).Length);
					continue;
				}
				Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Deploying indiv directory '{sourceSubDirectory}'...");

				if (!Command.WhatIf && !Directory.Exists(targetSubDirectory.FullName))
				{
					try
					{
						Directory.CreateDirectory(targetSubDirectory.FullName);
					}
					catch (Exception ex)
					{
						// When a folder cannot be created, its file count is added to progress
						// instead. The Exists check below then prevents recursion into the missing
						// folder.
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Creating indiv directory '{targetSubDirectory.FullName}' failed. Reason: {ex.Message}");

						var files = Directory.GetFiles(sourceSubDirectory.FullName, "*", SearchOption.AllDirectories).Where(f => !new FileInfo(f).Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)).ToArray();
						Command.Progress[ProgressType.Step].Increase(files.Length);
					}
				}

				// Recursion into a folder happens when it exists or, in WhatIf mode, where it would
				// have been created, so its files are listed and counted too.
				if (Command.WhatIf || Directory.Exists(targetSubDirectory.FullName))
				{
					DeployIndivDirectories(sourceSubDirectory, targetSubDirectory);
				}

			}

			DeployIndivFiles(sourceDirectory, targetDirectory);
		}


		/// <summary>
		/// Progress advances once per source file before any skip, so each file counted by the
		/// caller is consumed exactly once.
		/// </summary>
		private void DeployIndivFiles(DirectoryInfo sourceDirectory, DirectoryInfo targetDirectory)
		{
			foreach (var sourceFile in sourceDirectory.GetFiles().Where(f => !f.Name.Equals("Indiv.config", StringComparison.OrdinalIgnoreCase)))
			{
				Command.Progress[ProgressType.Step].Increase();

				var targetPath = Path.Combine(targetDirectory.FullName, sourceFile.Name);

				// Ignore entries must equal the file's path relative to the indiv directory
				// exactly, for example "css\site.css".
				if (Command.IgnoreIndiv.Any(i => i.Equals(DirectoryHelper.GetRelativePath(Command.IndivDirectory, targetPath), StringComparison.OrdinalIgnoreCase)))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping file '{sourceFile.FullName}' because it is specified to be ignored.");
					continue;
				}

				// Without Force, a target whose UTC write time is strictly later than the source's
				// is kept. Equal times lead to an overwrite.
				if (!Command.ForceSourceIndivDirectory && File.Exists(targetPath) && File.GetLastWriteTimeUtc(sourceFile.FullName) < File.GetLastWriteTimeUtc(targetPath))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping source indiv file '{sourceFile.FullName}' because existing indiv file '{targetPath}' is newer.");
					continue;
				}

				if (!File.Exists(targetPath))
				{
					if (Command.WhatIf)
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would copy source indiv file '{sourceFile.FullName}' to '{targetPath}'.");
					}
					else
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Copy source indiv file '{sourceFile.FullName}' to '{targetPath}'.");
					}
				}
				else
				{
					if (Command.WhatIf)
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would replace existing '{targetPath}' with source indiv file '{sourceFile.FullName}'.");
					}
					else
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Replace existing '{targetPath}' with source indiv file '{sourceFile.FullName}'.");
					}
				}


				if (!Command.WhatIf)
				{
					// The read-only flag is cleared before CopyTo with overwrite, which would
					// otherwise fail on such a file. Failures only log a warning.
					try
					{
						if (File.Exists(targetPath))
						{
							var fileAttributes = File.GetAttributes(targetPath);

							if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
							{
								Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"File '{targetPath}' is read only. Making it writeable...");
								File.SetAttributes(targetPath, fileAttributes & ~FileAttributes.ReadOnly);
							}
						}
						sourceFile.CopyTo(targetPath, true);
					}
					catch (Exception ex)
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Copying file '{sourceFile.FullName}' to '{targetPath}' failed. Reason: {ex.Message}");
					}
				}

			}
		}

		/// <summary>
		/// Files are processed before directories, and each item advances Step progress once,
		/// whether it is skipped, missing or deleted, matching the deletion count used when the
		/// total was set.
		/// </summary>
		private void CleanupIndivDirectory(string[] filesToDelete, string[] directoriesToDelete)
		{
			foreach (var strFile in filesToDelete)
			{
				Command.Progress[ProgressType.Step].Increase();

				if (Command.IgnoreIndiv.Any(i => DirectoryHelper.GetRelativePath(Command.IndivDirectory, strFile).StartsWith(i, StringComparison.OrdinalIgnoreCase)))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping indiv file '{strFile}' because it is specified to be ignored.");
					continue;
				}

				// A file can already be gone, for example because an earlier step or another
				// process removed it, so this case is treated as a skip rather than an error.
				if (!File.Exists(strFile))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping indiv file '{strFile}' to delete because it doesn't exist any longer.");
					continue;
				}

				if (Command.WhatIf)
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would delete indiv file '{strFile}'.");
				}
				else
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Delete indiv file '{strFile}'.");
					try
					{
						var fileAttributes = File.GetAttributes(strFile);

						if (fileAttributes.HasFlag(FileAttributes.ReadOnly))
						{
							File.SetAttributes(strFile, fileAttributes & ~FileAttributes.ReadOnly);
						}
						File.Delete(strFile);
					}
					catch (Exception ex)
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Deleting indiv file '{strFile}' failed. Reason: {ex.Message}");
					}
				}
			}

			foreach (var strDir in directoriesToDelete)
			{
				Command.Progress[ProgressType.Step].Increase();

				// A folder is kept if it lies inside an ignored path or contains one. Each side
				// gets a trailing separator, so with ignore entry "a\b", Indiv\a and Indiv\a\b\c
				// are kept but Indiv\a\bc is not.
				if (Command.IgnoreIndiv.Any(i => (strDir.Trim(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(Path.Combine(Command.IndivDirectory, i).Trim(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || (Path.Combine(Command.IndivDirectory, i).Trim(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(strDir.Trim(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping indiv directory '{strDir}' because it is specified to be ignored.");
					continue;
				}

				if (!Directory.Exists(strDir))
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Skipping indiv directory '{strDir}' to delete because it doesn't exist any longer.");
					continue;
				}

				if (Command.WhatIf)
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Would delete indiv directory '{strDir}'.");
				}
				else
				{
					Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Delete indiv directory '{strDir}'.");
					try
					{
						// The delete is recursive, so any child folder listed after its deleted
						// parent then takes the "doesn't exist any longer" branch above.
						Directory.Delete(strDir, true);
					}
					catch (Exception ex)
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step], $"Deleting indiv directory '{strDir}' failed. Reason: {ex.Message}");
					}
				}
			}
		}

		private void CleanUpDirectories()
		{
			Command.Progress[ProgressType.Action].Increase();
			// Step total is the number of listed directories. Empty entries are passed over
			// without any log line.
			if (Command.DirectoryList.Length == 0)
			{
				Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "No directories to clean up.");
				return;
			}

			Command.Progress[ProgressType.Step].Initialize(Command.DirectoryList.Length);

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Cleaning up directories...");
			foreach (var directory in Command.DirectoryList)
			{
				if (!string.IsNullOrEmpty(directory))
				{
					if (!Directory.Exists(directory))
					{
						Output.Print(OutputLevel.Warning, Command.Progress[ProgressType.Step].Increase, $"Directory '{directory}' doesn't exist.");
						continue;
					}

					// In WhatIf mode the directory's file count is added to Step progress so the
					// counter moves as if the cleanup ran. Otherwise DirectoryHelper does the
					// actual cleanup.
					if (Command.WhatIf)
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Would clean up directory '{directory}'.");
						Command.Progress[ProgressType.Step].Increase(Directory.GetFiles(directory, "*", SearchOption.AllDirectories).Length);
					}
					else
					{
						Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Cleaning up directory '{directory}'...");
						DirectoryHelper.CleanUpDirectory(directory, Command, Output);
					}
				}
			}

			Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], "Directories cleaned up.");
		}

		/// <summary>
		/// Writes one file per resolved entry into the working directory, named id.version.nupkg.
		/// Existing files with the same name are overwritten, and each source stream and file is
		/// disposed after its copy.
		/// </summary>
		private void CreateOfflineRepository(ILicence licence)
		{
			var packages = DependencyManager.GetDependenciesWithoutIgnoredPackages(licence);

			if (packages == null || !packages.Any())
			{
				Output.Print("No packages found.");
				return;
			}

			Output.Print($"Creating offline repository with {packages.Count} packages:");

			foreach (var package in packages)
			{
				Output.Print($"Getting package '{package.Package.Id} ({package.Package.Version})'...");

				using (var stream = package.Package.GetStream())
				{
					using (var file = File.Create(Path.Combine(Command.WorkingDirectory, package.Package.Id + "." + package.Package.Version + NuGetConstants.PackageExtension)))
					{
						stream.CopyTo(file);
					}
				}
			}

			Output.Print($"Offline repository with {packages.Count} packages created.");
		}

		/// <summary>
		/// Sorts whatever GetPackageById returns for the id and version in descending version order
		/// and returns the first, the highest, or null when nothing matched.
		/// </summary>
		private IPackage FindPackage(string strPackageId, NuGetVersion version)
		{
			return (IPackage)SourceRepository.GetPackageById(strPackageId, version)
				.OrderByDescending(p => p.Version).FirstOrDefault();
		}
	}
}
