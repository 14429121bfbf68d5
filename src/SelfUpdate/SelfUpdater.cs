/*
 * Updates the running program file from a package repository. It compares the current version from
 * an IAssemblyResolver with the newest newer 'GalmeZo.Exe' package and finds the package file
 * named like the program file. It then renames the current file to '.old' and extracts the new one
 * in its place. Nothing changes on disk if no newer package or no matching file is found.
 */
using System;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using GalmeZo.Repository.Common;
using GalmeZo.SelfUpdate.Resolver;
using NuGet.Versioning;


namespace GalmeZo.SelfUpdate
{
    public class SelfUpdater
    {
        private const string ExeName = "GalmeZo.exe";

        internal IAssemblyResolver AssemblyResolver
        {
            // Uses an AssemblyResolver on first use unless another resolver was assigned.
            get => _assemblyResolver ?? (_assemblyResolver = new AssemblyResolver());
            set => _assemblyResolver = value;
        }

        private IAssemblyResolver _assemblyResolver;

        private PackageRepository Repository { get; }
        private IOutput Output { get; }
        private Command Command { get; }

        public SelfUpdater(PackageRepository repository, IOutput output, Command command)
        {
            if (repository == null)
            {
                throw new ArgumentNullException(nameof(repository));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Output = output;
            Command = command;

            Repository = repository;
        }

        public void UpdateSelf()
        {
            var currentVersion = AssemblyResolver.GetVersion();

            // -e <version> asks for that version; empty or "*" means the latest.
            var newPackage = Repository.GetPackageById("GalmeZo.Exe", string.IsNullOrWhiteSpace(Command.SelfVersion) || Command.SelfVersion == "*" ? null : new LegacyNuGetVersion(Command.SelfVersion))
                .Where(p => (SemanticVersion) p.Version > (SemanticVersion) currentVersion)
                .OrderByDescending(p => p.Version)
                .FirstOrDefault();

            // Only strictly newer packages pass the filter, so asking -e for an older or equal
            // version also ends here; e.g. current 1.2.0 with 1.1.0, 1.3.0 and 1.4.0 available
            // picks 1.4.0.
            if (newPackage == null || (SemanticVersion) currentVersion == (SemanticVersion) newPackage.Version)
            {
                Output.Print($"{ExeName} ({currentVersion}) is up to date.");
                return;
            }

            Output.Print($"Updating {ExeName} to version '{newPackage.Version}'.");

            // The package's entry and the file it replaces are the running program file (GalmeZo.dll on .NET).
            var exePath = AssemblyResolver.GetAssemblyPath();
            // Matches by file name only, ignoring case and any folder inside the package.
            var exeFile = newPackage.GetFiles()
                .FirstOrDefault(f => Path.GetFileName(exePath).Equals(Path.GetFileName(f), StringComparison.OrdinalIgnoreCase));

            if (exeFile == null)
            {
                Output.Print($"Update failed. {Path.GetFileName(exePath)} not found in package.");
                return;
            }

            var oldExePath = exePath + ".old";

            // The running file is renamed first to free its path; if extraction then throws, the
            // program remains only as the '.old' file.
            Move(exePath, oldExePath);
            newPackage.ExtractFile(exePath, exeFile);

            Output.Print("Update successful.");
        }

        private static void Move(string oldPath, string newPath)
        {
            // File.Move fails when the target exists, so an existing '.old' file is deleted first.
            if (File.Exists(newPath))
            {
                File.Delete(newPath);
            }

            File.Move(oldPath, newPath);
        }
    }
}
