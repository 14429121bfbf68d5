/*
 * Keeps the record of installed packages that is held in an InstalledPackagesFile, and answers id
 * and version queries against it. When a server repository is supplied, each
 * LocalRepositoryPackage entry is swapped for its server counterpart at construction. Adding and
 * removing run under one lock, while reads enumerate the file's current package list without
 * locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuGet.Versioning;
using GalmeZo.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Packaging.Package;

namespace GalmeZo.Repository.Common
{
    public class LocalRepository : IRepository<IPackage>
    {
        /// <summary>
        /// Serialises only AddPackage and RemovePackage; the query methods never take this lock.
        /// </summary>
        private readonly object _lockObject = new object();

        private InstalledPackagesFile InstalledPackagesFile { get; }

        /// <summary>
        /// Evaluated on every access, so each query runs against whatever
        /// InstalledPackagesFile.GetPackages returns at that moment.
        /// </summary>
        private IEnumerable<IPackage> Packages => InstalledPackagesFile.GetPackages();

        private PackageRepository ServerRepository { get; }

        public LocalRepository(Command command, PackageRepository serverRepository = null)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));
            ServerRepository = serverRepository;
            InstalledPackagesFile = new InstalledPackagesFile(command);
            if (ServerRepository != null)
                LoadPackagesFromServerRepository();
        }

        public bool Exists(string id, NuGetVersion version = null)
        {
            return GetPackageById(id, version).Any();
        }

        public IEnumerable<IPackage> GetPackageById(string id, NuGetVersion version = null)
        {
            // Ids match case-insensitively, so "Foo" and "foo" are the same package. The query is
            // lazy and runs only when the caller enumerates it.
            var result = Packages.Where(p => p.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase));
            // Without a version every installed version of the id is returned; with one, only
            // exact version equality matches.
            if (version != null)
                result = result.Where(p => p.Version == version);
            return result;
        }

        public IEnumerable<IPackage> GetPackages()
        {
            return Packages;
        }

        public void AddPackage(IPackage package)
        {
            if (package == null)
                return;

            lock (_lockObject)
            {
                // The top-level marker id and Indiv packages are never written to the installed
                // file, so Exists stays false for them after adding.
                if (package.Id != "GALMEZO_EXE_TOP_LEVEL_PACKAGE" && !(package is IndivPackage))
                    InstalledPackagesFile.AddPackage(package);
            }
        }

        public void RemovePackage(IPackage package)
        {
            if (package == null)
                return;

            lock (_lockObject)
            {
                // Only the marker id is excluded here, so an IndivPackage already present in the
                // file can still be removed.
                if (package.Id != "GALMEZO_EXE_TOP_LEVEL_PACKAGE")
                    InstalledPackagesFile.RemovePackage(package);
            }
        }

        private void LoadPackagesFromServerRepository()
        {
            if (ServerRepository == null)
                return;

            // ToList takes a snapshot before the loop, because ReplacePackage changes the
            // installed file while the loop runs.
            foreach (LocalRepositoryPackage localPackage in Packages.Where(p => p is LocalRepositoryPackage).Cast<LocalRepositoryPackage>().ToList())
            {
                if (localPackage == null)
                    return;

                // Asks the server for the same id and version and takes the lowest-versioned
                // match. If nothing is found, the local entry is left unchanged.
                var serverPackage = ServerRepository.GetPackageById(localPackage.Id, localPackage.Version).OrderBy(p => p.Version).FirstOrDefault();
                if (serverPackage != null)
                {
                    InstalledPackagesFile.ReplacePackage(localPackage, serverPackage);
                }
            }
        }
    }
}
