/*
 * Reads the Dependency.xml migration files inside a package and returns those newer than a minimum
 * version. The public ExtractDBPackages takes the minimum from the old package's version, or uses
 * 0.0 when there is no old package. The private overload then validates each matching file and
 * deserializes it again, keeping only packages whose version is strictly greater than that
 * minimum.
 */
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace GalmeZo.Database.Package
{
    public class DBPackageExtractor
    {
        public IOutput Output
        {
            get;set;
        }

        public Command Command
        {
            get;set;
        }

        /// <summary>
        /// Output is required because read failures are reported through it. The command is stored
        /// without a null check.
        /// </summary>
        public DBPackageExtractor(IOutput output, Command command)
        {
            if(output == null)
            {
                throw new ArgumentNullException("output");
            }
            this.Output = output;
            this.Command = command;
        }

        /// <summary>
        /// Without an old package, every dependency file with a version above 0.0 is returned. With
        /// an old package at 1.2, files at 1.1, 1.2 and 1.3 give only 1.3, because a file at
        /// exactly the old version is excluded.
        /// </summary>
        public ICollection<DBPackage> ExtractDBPackages(IPackage package, IPackage oldPackage)
        {
            if(package == null)
            {
                throw new ArgumentNullException("package");
            }
            if (oldPackage == null)
            {
                return ExtractDBPackages(package);
            }
            return ExtractDBPackages(package, new PackageVersion(oldPackage.Version.ToString()));
        }

        private ICollection<DBPackage> ExtractDBPackages(IPackage package)
        {
            return ExtractDBPackages(package, new PackageVersion(new Version(0,0)));
        }

        private ICollection<DBPackage> ExtractDBPackages(IPackage package, PackageVersion minVersion)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }
            if(minVersion == null)
            {
                throw new ArgumentNullException("minVersion");
            }

            // Looks in DbContent\<package id>\Migration and matches names ending in
            // Dependency.xml, ignoring case. ToArray lists the files once, and the Where filter
            // re-runs over that array for the Any check and again for the loop.
            IEnumerable<string> fileEntriesInMigration = package.GetFiles("DbContent\\" + package.Id + "\\Migration").ToArray().Where(f => f.EndsWith("Dependency.xml", StringComparison.InvariantCultureIgnoreCase));
            ICollection<DBPackage> dependencies = new List<DBPackage>();

            if(!fileEntriesInMigration.Any())
            {
                return dependencies;
            }

            foreach (string strDependencyFile in fileEntriesInMigration)
            {
                // Validation sits outside the try block, so an invalid file throws and stops the
                // whole extraction. Only failures in the second read are caught.
                using (Stream stream = File.Open(strDependencyFile, FileMode.Open, FileAccess.Read))
                {
                    DBPackage.IsValid(stream, strDependencyFile);
                }

                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(DBPackage));
                    using (Stream stream = File.Open(strDependencyFile, FileMode.Open, FileAccess.Read))
                    {
                        DBPackage dependency = (DBPackage)xmlSerializer.Deserialize(stream);

                        if (dependency != null && dependency.PackageVersion > minVersion)
                        {
                            dependencies.Add(dependency);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The failing file is reported and skipped, and the remaining files are still
                    // processed.
                    Output.Print("Could not read Dependency.xml '" + strDependencyFile + "'. Reason: " + ex.Message);
                }
            }

            return dependencies;
        }
    }
}
