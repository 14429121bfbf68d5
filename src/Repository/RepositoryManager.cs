/*
 * Three command actions run against package repositories, all driven by the same Command and
 * reporting through the same IOutput. Deleting checks the id and version, picks the push source
 * through a fallback chain, probes the repository, and turns repository errors into
 * CommandLineException codes before anything is deleted. Listing keeps the highest version of each
 * package id from the source, sorted by id. Writing the installed-packages file resolves a
 * licence, filters its dependencies and passes the remaining packages to InstalledPackagesFile. In
 * both the delete and the file write, WhatIf stops just before the change and prints what would
 * happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.CommandLine;
using GalmeZo.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.License;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository.Common;
using GalmeZo.Settings;
using NuGet.Versioning;

namespace GalmeZo.Repository
{
    /// <summary>
    /// Operations on repositories: deleting a package from the push repository, listing the
    /// packages of the source and writing the installed-packages file from a licence.
    /// </summary>
    public class RepositoryManager
    {
        private Command Command { get; }

        private IOutput Output { get; }

        public RepositoryManager(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Command = command;
            Output = output;
        }

        /// <summary>
        /// Deletes one version of a package from the push repository: -ps, else "PushSource" of
        /// GalmeZo.config, else the source (-s or "Source").
        /// </summary>
        public void DeletePackage(string packageId, string version, string apiKey)
        {
            if (string.IsNullOrWhiteSpace(packageId))
            {
                throw new CommandLineException(Result.WrongArguments, "No package id specified.");
            }

            if (string.IsNullOrWhiteSpace(version))
            {
                throw new CommandLineException(Result.WrongArguments, "No version specified.");
            }

            NuGetVersion nuGetVersion;
            // The parse only validates the text; the probe and the delete below both take the
            // original version string, for example "1.0.0-beta".
            if (!NuGetVersion.TryParse(version, out nuGetVersion))
            {
                throw new CommandLineException(Result.WrongArguments, $"'{version}' isn't a valid version.");
            }

            string strSource = GetPushSource();
            // This repository is built from the push source with credentials but no cache path;
            // -nauth passes null for both credentials.
            var repository = new PackageRepository(strSource, Command.NoAuthentication ? null : Command.Username, Command.NoAuthentication ? null : Command.Password);

            bool bExists;
            bool bOtherVersions;
            try
            {
                bExists = repository.Exists(packageId, new LegacyNuGetVersion(version));
                // Other versions are only asked for when the exact version is missing, so the
                // result can tell "deleted before" apart from "never there".
                bOtherVersions = !bExists && repository.GetVersions(packageId).Any();
            }
            catch (Exception ex)
            {
                // A failure in either probe becomes RepositoryError and carries the message of the
                // caught exception.
                throw new CommandLineException(Result.RepositoryError, $"Repository '{strSource}' isn't available. Reason: {ex.Message}");
            }

            // A package whose other versions are still there had this version deleted before.
            if (bOtherVersions)
            {
                throw new CommandLineException(Result.PackageAlreadyDeleted, $"Package '{packageId} ({version})' is already deleted from repository '{strSource}'.");
            }

            // Reached only when neither this version nor any other version of the id exists.
            if (!bExists)
            {
                throw new CommandLineException(Result.PackageNotFound, $"Package '{packageId}' not found in repository '{strSource}'.");
            }

            // The dry-run check comes after all probes, so a WhatIf run reports missing or already
            // deleted packages just as a real run does.
            if (Command.WhatIf)
            {
                Output.Print($"Package '{packageId} ({version})' would be deleted from repository '{strSource}'.");
                return;
            }

            Output.Print($"Deleting package '{packageId} ({version})' from repository '{strSource}'...");
            try
            {
                repository.Delete(packageId, version, apiKey);
            }
            catch (ArgumentException ex)
            {
                // The repository reports a package that is gone meanwhile as not found.
                throw new CommandLineException(Result.PackageAlreadyDeleted, $"Package '{packageId} ({version})' is already deleted. Reason: {ex.Message}");
            }
            catch (Exception ex)
            {
                throw new CommandLineException(Result.RepositoryError, $"Deleting package '{packageId} ({version})' failed. Reason: {ex.Message}");
            }

            Output.Print($"Package '{packageId} ({version})' deleted.");
        }

        /// <summary>
        /// Lists the packages of the source, the newest version of each (pre-releases included);
        /// a search text narrows the list.
        /// </summary>
        public void ListPackages(string searchText)
        {
            var repository = ServerRepositoryFactory.GetPackageSource(Command);

            IList<IPackage> packages;
            try
            {
                // A null search text becomes an empty one. Ids are grouped case-insensitively, so
                // "Foo" and "foo" end up as one entry. Example: versions 1.0.0, 1.5.0 and
                // 2.0.0-beta of one id give 2.0.0-beta, because pre-releases are included and the
                // highest version wins.
                packages = repository.GetPackages(searchText ?? string.Empty, true, true)
                    .GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (IPackage)g.OrderByDescending(p => p.Version).First())
                    .OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                throw new CommandLineException(Result.RepositoryError, $"Listing the packages of the repository failed. Reason: {ex.Message}");
            }

            Output.Print(packages);
        }

        /// <summary>
        /// Writes packages.json in the working directory with the packages that the licence
        /// resolves to (without packages to uninstall, not available or local ones).
        /// </summary>
        public void CreateInstalledPackagesFile(string strInput)
        {
            var licenceManager = new LicenceManager(Command, Output);
            var licence = licenceManager.GetResolvedLicence(strInput);
            // With nothing found, GetResolvedLicence gives an empty licence, which would empty packages.json.
            if (licence?.Packages == null || !licence.Packages.Any())
            {
                throw new Exception("No valid licence or manifest found.");
            }

            var dependencyManager = new DependencyManager(Command, Output);
            // Dependencies marked to uninstall or with configuration "Local" drop out first; the
            // comparison is case-sensitive, so "local" stays. Then entries without a package, or
            // whose package is a NotAvailablePackage or LocalPackage, drop out.
            var packages = dependencyManager.GetDependenciesWithoutIgnoredPackages(licence)
                .Where(p => !p.MarkToUninstall && p.Configuration != "Local")
                .Select(p => p.Package)
                .Where(p => p != null && !(p is NotAvailablePackage) && !(p is LocalPackage))
                .ToList();

            var installedPackagesFile = new InstalledPackagesFile(Command);
            // The licence and dependencies are resolved even in a dry run, so resolution errors
            // show up either way; only the write is skipped.
            if (Command.WhatIf)
            {
                Output.Print($"File '{installedPackagesFile.PackagesFile}' would be written with {packages.Count} packages.");
                return;
            }

            installedPackagesFile.UpdatePackages(packages);
            Output.Print($"File '{installedPackagesFile.PackagesFile}' written with {packages.Count} packages.");
        }

        /// <summary>
        /// The first non-blank value wins, in this order: -ps, then PushSource, then -s, then
        /// Source. Example: with no -ps and no PushSource but -s "./feed", the source is ./feed.
        /// </summary>
        private string GetPushSource()
        {
            string strSource = Command.PushRepository;
            if (string.IsNullOrWhiteSpace(strSource))
            {
                strSource = SettingsManager.GetValue(SettingsManager.PUSH_SOURCE_KEY);
            }

            if (string.IsNullOrWhiteSpace(strSource))
            {
                strSource = Command.Repository;
            }

            if (string.IsNullOrWhiteSpace(strSource))
            {
                strSource = SettingsManager.GetValue(SettingsManager.SOURCE_KEY);
            }

            // A value that is only whitespace counts as unset at each step, so this is reached
            // only when all four are blank.
            if (string.IsNullOrWhiteSpace(strSource))
            {
                throw new CommandLineException(Result.RepositoryError, $"No push repository defined. Use the option -ps or set '{SettingsManager.PUSH_SOURCE_KEY}' in '{SettingsManager.SettingsFile}'.");
            }

            // The chosen value is trimmed, and an existing folder is turned into its full path;
            // any other value, such as a URL, is only trimmed.
            return ServerRepositoryFactory.GetSourcePath(strSource);
        }
    }
}
