using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Repository;

namespace GalmeZo.Packaging.Package
{
    /// <summary>
    /// Loads the .nupkg files of resolved packages into the package cache, so that a later deploy
    /// needs no source. Packages without content on a source (local manifest, indiv, not available)
    /// are skipped. Packages are fetched by id and version, because installed packages carry no
    /// content of their own.
    /// </summary>
    public class PackageDownloader
    {
        private Command Command { get; }

        private IOutput Output { get; }

        public PackageDownloader(Command command, IOutput output)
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

        public void EnsurePackages(IList<PackageEntry> packages)
        {
            if (packages == null)
            {
                throw new ArgumentNullException(nameof(packages));
            }

            // One source serves all packages, and its cache is where they are stored.
            var repository = ServerRepositoryFactory.GetPackageSource(Command);

            Command.Progress[ProgressType.Action].Increase();
            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"Loading {packages.Count} packages into the cache '{repository.CachePath}'...");
            // Every entry below calls Increase exactly once in each branch, so the step count ends
            // at packages.Count.
            Command.Progress[ProgressType.Step].Initialize(packages.Count);

            int nLoaded = 0;
            var failed = new List<string>();
            foreach (var entry in packages)
            {
                var package = entry.Package;
                // An entry configured as "Local" is skipped whatever the type of its package.
                if (package == null || entry.Configuration == "Local" || package is LocalPackage || package is IndivPackage
                    || package is NotAvailablePackage || package is TopLevelPackage)
                {
                    // The cast lets ?? fall back to the entry id when there is no package.
                    Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Package '{(object)package ?? entry.Id}' has no content on the repository. Skipped.");
                    continue;
                }

                try
                {
                    // The cache is checked before WhatIf, so a dry run still reports cached
                    // packages as cached.
                    if (repository.ExistsInCache(package.Id, package.Version))
                    {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Package '{package}' is already in the cache.");
                    }
                    else if (Command.WhatIf)
                    {
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Package '{package}' would be loaded into the cache.");
                    }
                    else
                    {
                        repository.DownloadIntoCache(package.Id, package.Version);
                        // Counts real downloads only. Cached packages and WhatIf packages are not
                        // in the total.
                        nLoaded++;
                        Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Package '{package}' loaded into the cache.");
                    }
                }
                catch (Exception ex)
                {
                    // One failure does not stop the loop. Every package is tried, and all failures
                    // are reported together.
                    failed.Add(package.ToString());
                    Output.Print(OutputLevel.Error, Command.Progress[ProgressType.Step].Increase, $"Loading package '{package}' failed. Reason: {ex.Message}");
                }
            }

            if (failed.Any())
            {
                // Thrown after the loop, so the step progress is complete. The final Info line is
                // then not printed.
                throw new Exception($"{failed.Count} packages could not be loaded into the cache: {string.Join(", ", failed)}");
            }

            Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Action], $"{nLoaded} packages loaded into the cache.");
        }
    }
}
