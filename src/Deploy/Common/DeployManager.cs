/*
 * DeployManager brings a working directory in line with a set of packages and records the outcome
 * in a local package repository. Each Deploy or Uninstall entry point compares the requested
 * packages with the versions recorded in the repository and turns them into PackageOperation
 * objects, each with an Install, Update, Uninstall or None action. ExecuteOperations then touches
 * web.config, runs every uninstall step before any install or update step (sequentially or as
 * parallel tasks), optionally removes unknown files, rebuilds web.config, and finally disposes
 * every operation's zip packages. A snapshot of the working directory's files is taken once, in
 * the constructor, and is shared by the operations and by the unknown-file search.
 */
using GalmeZo.Common;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Common;
using GalmeZo.Indiv;
using GalmeZo.Indiv.Common;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository.Common;
using GalmeZo.Web;
using NuGet.Versioning;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace GalmeZo.Deploy.Common
{
    public class DeployManager
    {
        private Command Command { get; }

        private IOutput Output { get; }
        
        private LocalRepository LocalRepository { get; }

        private PackageExtractor PackageExtractor { get; }
        
        /// <summary>
        /// Full paths of every file found under the working directory when this instance was built.
        /// It is passed to the operations built by Deploy and PreparePackageOperations, while the
        /// Uninstall paths pass null instead.
        /// </summary>
        private ICollection<LocalFile> LocalFiles { get; }
        
        public DeployManager(Command command, IOutput output, LocalRepository localRepository)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            if (localRepository == null)
            {
                throw new ArgumentNullException("localRepository");
            }

            this.Command = command;
            this.Output = output;
            this.LocalRepository = localRepository;
            // Lists files recursively. A missing working directory gives an empty list, so a clean
            // installation then finds no unknown files.
            this.LocalFiles = Directory.Exists(this.Command.WorkingDirectory) ? Directory.GetFiles(this.Command.WorkingDirectory, "*", SearchOption.AllDirectories).Select(f => new LocalFile(f)).ToList() : new List<LocalFile>();
            // The extractor shares the command and output, so its file work uses the same
            // directories and progress counters.
            this.PackageExtractor = new PackageExtractor(command, output);
        }

        public void Deploy(IPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            var operations = new List<PackageOperation>();
            // Ordering ascending and taking the first means that when several versions of an id
            // are recorded, the lowest one is compared. Example: 1.0.0 and 2.0.0 are recorded and
            // 2.0.0 is deployed, which still produces an Update from 1.0.0.
            var installedPackage = this.LocalRepository.GetPackageById(package.Id).OrderBy(p => p.Version).FirstOrDefault();
            // Nothing recorded means Install. A different version means Update. An equal version
            // adds nothing, so the list stays empty.
            if (installedPackage == null)
            {
                operations.Add(new PackageOperation(package, null, PackageAction.Install, this.Command, this.LocalFiles));
            }
            else if (installedPackage.Version != package.Version)
            {
                operations.Add(new PackageOperation(package, installedPackage, PackageAction.Update, this.Command, this.LocalFiles));
            }
            this.ExecuteOperations(operations);
        }

        public void Deploy(ICollection<PackageEntry> packages)
        {
            if (packages == null)
            {
                throw new ArgumentNullException("packages");
            }
            var operations = this.PreparePackageOperations(packages);
            this.ExecuteOperations(operations);
        }

        public void Uninstall(IPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            // The package is passed as both the target and the installed package. Local files are
            // not passed, so this operation is not compared with the working-directory snapshot.
            var operations = new List<PackageOperation>() { new PackageOperation(package, package, PackageAction.Uninstall, this.Command, null) };
            this.ExecuteOperations(operations);
        }

        public void UninstallAll(ICollection<PackageEntry> packages)
        {
            if (packages == null)
            {
                throw new ArgumentNullException("packages");
            }
            // Entries with the "Local" configuration, and ids the repository does not know, are
            // dropped first. For the rest, First follows the Exists check and picks the lowest
            // recorded version as the one to remove.
            var operations = packages.Where(e => e.Configuration != "Local").Where(e => this.LocalRepository.Exists(e.Package.Id)).Select(e => new PackageOperation(e.Package, this.LocalRepository.GetPackageById(e.Package.Id).OrderBy(p => p.Version).First(), PackageAction.Uninstall, this.Command, null)).ToList();

            this.ExecuteOperations(operations);
        }

        private List<PackageOperation> PreparePackageOperations(ICollection<PackageEntry> packages)
        {
            // A ConcurrentBag is used because Parallel.ForEach adds operations from several
            // threads. The result is therefore in no fixed order.
            var operations = new ConcurrentBag<PackageOperation>();
            // The action counter moves once for this whole check, while the step counter is sized
            // to the number of entries.
            this.Command.Progress[ProgressType.Action].Increase();
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], string.Format("Checking {0} packages for actions...", packages.Count));
            this.Command.Progress[ProgressType.Step].Initialize(packages.Count);
            Parallel.ForEach(packages, entry =>
            {
                try
                {
                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Step].Increase,
                        string.Format("Checking package '{0}'...", entry.Package));
                    // Entries with the "Local" configuration produce no operation at all, not even
                    // None.
                    if (entry.Configuration == "Local")
                    {
                         return;
                    }
                    var installedPackage =
                        this.LocalRepository.GetPackageById(entry.Package.Id).OrderBy(p => p.Version).FirstOrDefault();
                    // A marked entry is only uninstalled when it is recorded locally. A marked
                    // entry with no installed version is skipped.
                    if (entry.MarkToUninstall)
                    {
                        if (installedPackage != null)
                        {
                            operations.Add(new PackageOperation(entry.Package, installedPackage, PackageAction.Uninstall, this.Command, this.LocalFiles));
                        }
                        return;
                    }
                    // An unavailable package is reported as an error but not thrown. It gets no
                    // operation, and checking of the other entries continues.
                    if (entry.Package is NotAvailablePackage)
                    {
                        this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Step],
                            string.Format("Package '{0}' isn't available.", entry.Package));
                        return;
                    }
                    // Example: nothing recorded gives Install, recorded 1.0.0 against requested
                    // 1.2.0 gives Update, and an equal version gives None.
                    if (installedPackage == null)
                    {
                        operations.Add(new PackageOperation(entry.Package, null, PackageAction.Install, this.Command, this.LocalFiles));
                    }
                    else if (installedPackage.Version != entry.Package.Version)
                    {
                        operations.Add(new PackageOperation(entry.Package, installedPackage, PackageAction.Update, this.Command, this.LocalFiles));
                    }
                    else
                    {
                        // None operations are kept so that a clean installation can count their
                        // files as known. ExecuteOperations drops them when clean installation is
                        // off.
                        operations.Add(new PackageOperation(entry.Package, installedPackage, PackageAction.None, this.Command, this.LocalFiles));
                    }
                }
                catch (Exception ex)
                {
                    this.Output.Print(OutputLevel.Error, this.Command.Progress[ProgressType.Step].Increase, string.Format("Failed to check package '{0}'. Reason: {1}", entry.Package, ex.Message));
                    // The error is rethrown after being printed. Parallel.ForEach surfaces it
                    // wrapped in an AggregateException, so no list is returned.
                    throw;
                }
            });
            var suffix = string.Empty;
            // Per-file totals are only summed, and the suffix only filled, when clean installation
            // is on. Otherwise the summary ends right after the package counts.
            if (this.Command.CleanInstallation)
            {
                suffix = string.Format(" {0} files to add, {1} files to update and {2} files to remove.",
                    operations.Sum(o => o.FilesToAdd.Count), operations.Sum(o => o.FilesToUpdate.Count),
                    operations.Sum(o => o.FilesToDelete.Count));
            }
            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action],
                string.Format("{0} packages to install, {1} packages to update and {2} packages to uninstall.{3}",
                    operations.Count(o => o.Action == PackageAction.Install),
                    operations.Count(o => o.Action == PackageAction.Update),
                    operations.Count(o => o.Action == PackageAction.Uninstall), suffix));
            return operations.ToList();
        }

        private void EnsurePackages(ICollection<PackageEntry> packages)
        {
            // Works on a copy of the given entries and adds each installed dependency whose id
            // (compared case-insensitively) and exact version are not already listed. An empty
            // result skips the download.
            IList<PackageEntry> enripedPackages = new List<PackageEntry>(packages);
            var dependencyManager = new DependencyManager(this.Command, this.Output);
            foreach (var installedPackage in dependencyManager.GetInstalledDependenciesWithoutIgnoredPackages())
            {
                if (!enripedPackages.Any(p => p.Id.Equals(installedPackage.Id, StringComparison.OrdinalIgnoreCase) && p.Version.Equals(installedPackage.Version)))
                {
                    enripedPackages.Add(installedPackage);
                }
            }
            if (!enripedPackages.Any())
            {
                return;
            }
            var downloader = new PackageDownloader(this.Command, this.Output);
            downloader.EnsurePackages(enripedPackages);
        }

        private void ExecuteOperations(List<PackageOperation> operations)
        {
            // The unfiltered list is kept so that the outer finally disposes the zip packages of
            // every operation, including None operations that are filtered out below.
            List<PackageOperation> allOperations = operations;
            try
            {
                var unknownFiles = new LocalFile[]{};

                if (this.Command.CleanInstallation)
                {
                    // This check throws before any file or web.config work. The outer finally
                    // still disposes the operations.
                    if (this.Command.IsDevelopement)
                    {
                        throw new Exception("The clean installation option is not supported together with the development option.");
                    }
                    // Unknown files are computed from the unfiltered list, so files of None
                    // operations count as known and are not removed.
                    unknownFiles = this.GetUnknownFiles(operations);
                }
                else
                {
                    // Without clean installation, operations with nothing to do are dropped here.
                    operations = operations?.Where(o => o.Action != PackageAction.None).ToList();
                }

                // An operation is kept if it has file changes or an Install, Update or Uninstall
                // action, so a None operation survives only when it carries file changes.
                var packageFileOperations = operations?.Where(o => HasPackageFilesToInstallOrUpdate(o) || HasPackageFilesToUninstall(o)).ToList();

                if (packageFileOperations != null && (packageFileOperations.Count == 0 && unknownFiles.Length == 0))
                {
                    // Advances the action counter to two short of its total. Example: with a total
                    // of 10 and a current value of 4, it moves by 4 to 8. The method then returns
                    // without touching or rebuilding web.config.
                    this.Command.Progress[ProgressType.Action].Increase(this.Command.Progress[ProgressType.Action].Total - this.Command.Progress[ProgressType.Action].Current - 2);
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Web is up to date.");
                    return;
                }

                this.Command.Progress[ProgressType.Action].Increase();
                var webManager = new WebManager(this.Command, this.Output);
                // web.config is touched before any package file is written. A missing file is only
                // reported.
                if (webManager.ExistsWebConfig())
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Touching web.config...");
                    webManager.TouchWebConfig();
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Web.config touched.");
                }
                else
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No web.config to update.");
                }

                // The inner finally rebuilds web.config even when deploying or cleanup throws. If
                // touching web.config throws, this block is never reached.
                try
                {
                    this.Command.Progress[ProgressType.Action].Increase();
                    if(packageFileOperations != null && packageFileOperations.Any())
                    {
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], string.Format("Deploying {0} packages...", packageFileOperations.Count));
                        // DisableParallelProcessing switches to the sequential path. Both paths
                        // run all uninstall steps before any install or update step.
                        if (this.Command.DisableParallelProcessing)
                        {
                            this.ExecuteSync(packageFileOperations);
                        }
                        else
                        {
                            this.ExecuteAsync(packageFileOperations);
                        }
                        this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Packages deployed.");
                    }
                    
                    if (this.Command.CleanInstallation)
                    {
                        if (unknownFiles.Any())
                        {
                            this.Command.Progress[ProgressType.Step].Initialize(unknownFiles.Length);
                            // In WhatIf mode, unknown files are only listed, each at trace level,
                            // and nothing is deleted.
                            if (this.Command.WhatIf)
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], string.Format("{0} unknown files would be removed.", unknownFiles.Length));
                                foreach (var f in unknownFiles)
                                {
                                    this.Output.Print(OutputLevel.Trace, this.Command.Progress[ProgressType.Action], "Unknown file '" + f.Path + "' would be removed while cleaning installation.");
                                }
                            }
                            else
                            {
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Removing unknown files...");
                                this.PackageExtractor.RemoveUnknownFiles(unknownFiles);
                                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Unknown files removed.");
                            }
                        }
                        else
                        {
                            this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "No unknown files found to remove.");
                        }
                    }
                }
                finally
                {
                    this.Command.Progress[ProgressType.Action].Increase();
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Building web.config...");
                    webManager.BuildWebConfigInternal();
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Action], "Web.config built.");
                }
            }
            finally
            {
                // Disposal covers every operation, including any that were filtered out or never
                // executed because of an exception.
                if (allOperations != null)
                {
                    foreach (var operation in allOperations)
                    {
                        operation.DisposeZipPackages();
                    }
                }
            }
        }

        /// <summary>
        /// Gathers the full target paths of all package files and of all files due for deletion. A
        /// snapshot file is unknown if it matches none of these paths, ignoring case, and is not
        /// one of the protected paths.
        /// </summary>
        private LocalFile[] GetUnknownFiles(List<PackageOperation> operations)
        {
            var packageFiles = operations.SelectMany(o => o.Files).Select(pf => PackageExtractor.GetFullPath(this.Command, pf.GetPath())).ToList();
            packageFiles.AddRange(operations.SelectMany(o => o.FilesToDelete).Select(pf => PackageExtractor.GetFullPath(this.Command, pf.GetPath())));
            // Protected paths are everything under IndivDirectory, paths starting with the web
            // directory's App_Data, and the app.config, web.config, app_offline.htm, packages.json
            // and licence.json files in the web directory. Path.Combine with one element returns
            // it unchanged, and the added separator limits that prefix to files inside
            // IndivDirectory. Example: with WebDirectory C:\web, C:\web\App_Data\db.mdf is kept,
            // while C:\web\old.dll, which no package lists, is returned.
            return this.LocalFiles.Where(file => !packageFiles.Exists(packageFile => string.Equals(packageFile, file.Path, StringComparison.OrdinalIgnoreCase))
                && !file.Path.StartsWith(Path.Combine(new string[] { this.Command.IndivDirectory }) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                && !file.Path.StartsWith(Path.Combine(this.Command.WebDirectory, "App_Data"), StringComparison.OrdinalIgnoreCase)
                && !file.Path.Equals(Path.Combine(this.Command.WebDirectory, "app.config"), StringComparison.OrdinalIgnoreCase)
                && !file.Path.Equals(Path.Combine(this.Command.WebDirectory, "web.config"), StringComparison.OrdinalIgnoreCase)
                && !file.Path.Equals(Path.Combine(this.Command.WebDirectory, "app_offline.htm"), StringComparison.OrdinalIgnoreCase)
                && !file.Path.Equals(Path.Combine(this.Command.WebDirectory, "packages.json"), StringComparison.OrdinalIgnoreCase)
                && !file.Path.Equals(Path.Combine(this.Command.WebDirectory, "licence.json"), StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private void ExecuteSync(List<PackageOperation> operations)
        {
            // The step counter is sized to the sum of TotalFileChanges over all operations. An
            // Update with both deletions and additions is visited in both loops.
            this.Command.Progress[ProgressType.Step].Initialize(operations.Sum(o => o.TotalFileChanges));
            foreach (var operation in operations.Where(HasPackageFilesToUninstall))
            {
                this.UninstallPackage(operation);
            }
            foreach (var operation in operations.Where(HasPackageFilesToInstallOrUpdate))
            {
                this.InstallOrUpdatePackage(operation);
            }
        }

        private void ExecuteAsync(List<PackageOperation> operations)
        {
            // The uninstall tasks all finish before any install task starts, so deletions cannot
            // race with writes from the second phase.
            this.Command.Progress[ProgressType.Step].Initialize(operations.Sum(o => o.TotalFileChanges));
            try
            {
                Task.WaitAll(operations.Where(HasPackageFilesToUninstall).Select(o => Task.Factory.StartNew(() => this.UninstallPackage(o))).ToArray());
            }
            catch (AggregateException ex)
            {
                var messages = new System.Text.StringBuilder();
                foreach (var exx in ex.InnerExceptions)
                {
                    messages.AppendLine(exx.Message);
                }
                throw new Exception(string.Format("Uninstall of package files failed. Reason: {0}", messages));
            }
            try
            {
                // Each operation gets its own task. The repository and extractor are therefore
                // called from several threads at once.
                Task.WaitAll(operations.Where(HasPackageFilesToInstallOrUpdate).Select(o => Task.Factory.StartNew(() => this.InstallOrUpdatePackage(o))).ToArray());
            }
            catch (AggregateException ex)
            {
                var messages = new System.Text.StringBuilder();
                foreach (var exx in ex.InnerExceptions)
                {
                    messages.AppendLine(exx.Message);
                }
                throw new Exception(string.Format("Installation of packages failed. Reason: {0}", messages));
            }
        }

        /// <summary>
        /// The second half of an operation. When the operation also has an uninstall part,
        /// UninstallPackage has already printed the before message, so it is not printed twice.
        /// </summary>
        private void InstallOrUpdatePackage(PackageOperation operation)
        {
            if (operation == null)
            {
                return;
            }
            if (this.Command.WhatIf)
            {
                if (!HasPackageFilesToUninstall(operation))
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetWhatIfProcessingMessage());
                }
            }
            else
            {
                if (!HasPackageFilesToUninstall(operation))
                {
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetBeforeProcessingMessage());
                }
                // New files are written before changed files are overwritten, and only after that
                // is the repository record changed.
                if (operation.FilesToAdd.Count > 0)
                {
                    this.PackageExtractor.InstallFiles(operation.FilesToAdd);
                }
                if (operation.FilesToUpdate.Count > 0)
                {
                    this.PackageExtractor.UpdateFiles(operation.FilesToUpdate);
                }
                // For an update, the old version's record is removed before the new one is added.
                // For an install, the record is only added.
                if (operation.Action == PackageAction.Update)
                {
                    this.LocalRepository.RemovePackage(operation.InstalledPackage);
                }
                this.LocalRepository.AddPackage(operation.Package);
                operation.DisposeZipPackages();
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetAfterProcessingMessage());
            }
        }

        /// <summary>
        /// The first half of an operation. It prints the before message and deletes files, or, for
        /// IndivPackage, deletes by id through IndivPackageManager instead of using the file list.
        /// </summary>
        private void UninstallPackage(PackageOperation operation)
        {
            if (operation == null)
            {
                return;
            }
            if (this.Command.WhatIf)
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetWhatIfProcessingMessage());
            }
            else
            {
                this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetBeforeProcessingMessage());
                if (operation.Package is IndivPackage)
                {
                    var indivManager = new IndivPackageManager(this.Command, this.Output);
                    indivManager.DeleteIndivPackage(operation.Package.Id);
                }
                else if (operation.FilesToDelete.Count > 0)
                {
                    this.PackageExtractor.UninstallFiles(operation.FilesToDelete);
                }
                // The repository is updated here only when no install step follows, meaning a
                // plain uninstall or an update with no files to add or update. Otherwise
                // InstallOrUpdatePackage records the package and prints the after message.
                if (operation.Action == PackageAction.Uninstall || (operation.Action == PackageAction.Update && operation.FilesToAdd.Count == 0 && operation.FilesToUpdate.Count == 0))
                {
                    this.LocalRepository.RemovePackage(operation.InstalledPackage);
                    if (operation.Action == PackageAction.Update)
                    {
                        this.LocalRepository.AddPackage(operation.Package);
                    }
                    operation.DisposeZipPackages();
                    this.Output.Print(OutputLevel.Info, this.Command.Progress[ProgressType.Step], operation.GetAfterProcessingMessage());
                }
            }
        }

        /// <summary>
        /// Install and Update actions count even without file changes, so the repository record
        /// still gets written.
        /// </summary>
        private static bool HasPackageFilesToInstallOrUpdate(PackageOperation o)
        {
            return o.FilesToAdd.Count > 0 || o.FilesToUpdate.Count > 0 || o.Action == PackageAction.Install ||
                   o.Action == PackageAction.Update;
        }

        /// <summary>
        /// An Uninstall action counts even with no files to delete, so the record is still removed.
        /// </summary>
        private static bool HasPackageFilesToUninstall(PackageOperation o)
        {
            return o.FilesToDelete.Count > 0 || o.Action == PackageAction.Uninstall;
        }
        
    }
}
