/*
 * Derives indiv packages from the folder layout of the indiv directory by comparing it against the
 * top-level names of the web directory. Subfolders that share a name with a web item, the indiv
 * directory's own files and the database folder named Indiv go into a default package called
 * Indiv. Every other subfolder, merged with its same-named folder under the database directory,
 * becomes its own package that depends on Indiv. The public methods all call the private
 * GetIndivPackages, which rereads the file system each time, and differ only in filtering by
 * LogDBName.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using GalmeZo.Common;
using GalmeZo.Indiv.Common;

namespace GalmeZo.Repository.Common
{
    public class IndivPackageRepository
    {
        private Command Command { get; }

        public IndivPackageRepository
        (
            Command command
        )
        {
            if (command == null)
                throw new ArgumentNullException("command");

            Command = command;
        }

        public IndivPackage GetIndivPackage
        (
            string strIndivPackageId
        )
        {
            // Searches all packages without the LogDBName filter and ignores case. It returns null
            // when no id matches, and "Indiv" finds the default package.
            return GetIndivPackages(false).FirstOrDefault(p => p.Id.Equals(strIndivPackageId, StringComparison.OrdinalIgnoreCase));
        }

        public List<IndivPackage> GetAllIndivPackages()
        {
            return GetIndivPackages(false);
        }

        public List<IndivPackage> GetIndivPackages()
        {
            return GetIndivPackages(true);
        }

        /// <summary>
        /// With bWithLogDBName set, the only specific package kept is the one whose key equals
        /// Command.LogDBName, ignoring case, and the default package is added either way when it
        /// exists. Example: indiv holds bin, CustA, Database and a.txt, web holds bin, and
        /// Indiv\Database holds CustA and CustB. The result is CustA with Indiv\CustA and
        /// Indiv\Database\CustA, CustB with Indiv\Database\CustB, then Indiv with Indiv\bin,
        /// Indiv\a.txt and Indiv\Database\Indiv when ExistsDatabaseDirectory reports it.
        /// </summary>
        private List<IndivPackage> GetIndivPackages
        (
            bool bWithLogDBName
        )
        {
            // A missing indiv directory yields an empty list before any other directory is read.
            if (!Directory.Exists(Command.IndivDirectory))
                return new List<IndivPackage>();

            List<IndivPackage> indivPackages = new List<IndivPackage>();

            // Ermittlung aller Verzeichnisse und Dateien im Verzeichnis "Web":
            List<string> lstTopLevelItems = GetTopLevelItems(Command.WebDirectory);

            // Das Verzeichnis "Indiv" entfernen:
            string strDir = lstTopLevelItems.FirstOrDefault(d => d.Equals("Indiv", StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrWhiteSpace(strDir))
                lstTopLevelItems.Remove(strDir);

            // Ermittlung aller Verzeichnisse in den Verzeichnissen "Indiv" und "Indiv\\Database":
            var dicMapping = new Dictionary<string, List<string>>();
            DirectoryInfo di = new DirectoryInfo(Command.IndivDirectory);

            var lstDirs = di.GetDirectories("*", SearchOption.TopDirectoryOnly).Select(d => d.Name).Where(d => !d.Equals("Database", StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (string strDir2 in lstDirs)
            {
                bool bIsTopLevelItem = lstTopLevelItems.Any(i => i.Equals(strDir2, StringComparison.OrdinalIgnoreCase));

                // Folders whose names match a web top-level item, ignoring case, are left for the
                // default package instead.
                if (!bIsTopLevelItem)
                {
                    dicMapping.Add(strDir2, new List<string>()
                    {
                        Path.Combine("Indiv", strDir2)
                    });
                }
            }

            var indivDatabaseDirectory = new DirectoryInfo(Command.IndivDatabaseDirectory);

            if (indivDatabaseDirectory.Exists)
            {
                foreach (string strDir2 in indivDatabaseDirectory.GetDirectories("*", SearchOption.TopDirectoryOnly).Select(d => d.Name).ToList())
                {
                    // The database folder named Indiv is skipped here because it is added to the
                    // default package further down.
                    if (strDir2.Equals("Indiv", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string path = Path.Combine("Indiv", "Database", strDir2);

                    // The key is matched ignoring case, so Indiv\Database\custa joins the mapping
                    // created for Indiv\CustA rather than adding a second key.
                    var item = dicMapping.Where(c => c.Key.Equals(strDir2, StringComparison.OrdinalIgnoreCase))
                        .Select(p => new { Pathes = p.Value }).FirstOrDefault();

                    if (item == null)
                    {
                        dicMapping.Add(strDir2, new List<string>()
                        {
                            path
                        });
                    }
                    else
                    {
                        // The anonymous type holds the same list instance as the dictionary
                        // value, so the path is added to the existing mapping.
                        item.Pathes.Add(path);
                    }
                }
            }

            IndivPackage indivPackage = null;

            // Zuordnung zu dem Package "Indiv":
            List<string> lstPathes = new List<string>();
            lstPathes.AddRange(lstDirs.Where(i => lstTopLevelItems.Any(t => t.Equals(i, StringComparison.OrdinalIgnoreCase))).Select(i => Path.Combine("Indiv", i)));

            List<string> lstFiles = di.GetFiles("*", SearchOption.TopDirectoryOnly).Select(d => d.Name).ToList();
            lstPathes.AddRange(lstFiles.Select(i => Path.Combine("Indiv", i)));

            if (IndivPackage.ExistsDatabaseDirectory(Command, "Indiv"))
                lstPathes.Add(Path.Combine("Indiv", "Database", "Indiv"));

            // The default package is created here only when it has at least one path. Otherwise it
            // may still be created empty below, so that specific packages have a version to depend
            // on.
            if (lstPathes.Any())
            {
                indivPackage = CreateDefaultIndivPackage();
                indivPackage.Files = lstPathes.Select(c => new IndivFile() { Path = c }).ToArray();
            }

            // Zuordnung zu weiteren spezifischen Packages:
            foreach (KeyValuePair<string, List<string>> kp in dicMapping)
            {
                // Package "Indiv" bereits vorhanden, daher nicht noch einmal hinzufügen:
                if (kp.Key.Equals("Indiv", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (bWithLogDBName && !kp.Key.Equals(Command.LogDBName, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (indivPackage == null)
                {
                    // A default package without files is created so the dependency below can take
                    // its version.
                    indivPackage = CreateDefaultIndivPackage();
                }

                // Each specific package is named after its folder and depends on Indiv, with the
                // default package's Version as minimum.
                IndivPackage ip = new IndivPackage(kp.Key)
                {
                    Description = $"Custom indiv package for logdbname '{kp.Key}'.",
                    Files = kp.Value.Select(c => new IndivFile() { Path = c }).ToArray(),
                    DependencyGroups = new List<NuGet.Packaging.PackageDependencyGroup> {new NuGet.Packaging.PackageDependencyGroup(
                        NuGet.Frameworks.NuGetFramework.AnyFramework,
                        new[]
                        {
                            new NuGet.Packaging.Core.PackageDependency("Indiv",
                                new NuGet.Versioning.VersionRange(new LegacyNuGetVersion(indivPackage.Version)))
                        })
                    }
                };

                indivPackages.Add(ip);
            }

            // The default package is appended after all specific ones, so it is last whenever
            // present.
            if (indivPackage != null)
            {
                indivPackages.Add(indivPackage);
            }

            return indivPackages;
        }

        private IndivPackage CreateDefaultIndivPackage()
        {
            return new IndivPackage("Indiv")
            {
                Description = "Default indiv package for all databases of the environment."
            };
        }

        /// <summary>
        /// Returns the bare names of the directory's immediate subfolders followed by its files. It
        /// returns an empty list for a missing directory and throws ArgumentNullException for a
        /// blank path.
        /// </summary>
        private List<string> GetTopLevelItems
        (
            string strDir
        )
        {
            if (string.IsNullOrWhiteSpace(strDir))
                throw new ArgumentNullException("strDir");

            if (!Directory.Exists(strDir))
                return new List<string>();

            DirectoryInfo di = new DirectoryInfo(strDir);
            List<string> lstDirs = di.GetDirectories("*", SearchOption.TopDirectoryOnly).Select(d => d.Name).ToList();
            List<string> lstFiles = di.GetFiles("*", SearchOption.TopDirectoryOnly).Select(d => d.Name).ToList();

            lstDirs.AddRange(lstFiles);

            return lstDirs;
        }
    }
}
