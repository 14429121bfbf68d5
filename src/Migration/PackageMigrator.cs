/*
 * Rebuilds a package from a migration directory that must hold exactly one .slnproj and one .zip
 * file. It copies the .slnproj and extracts the .zip into a fresh temporary working directory,
 * migrates the manifest there, sets BinaryDirectory and then calls the inherited Pack. The
 * GetBinManifestFiles override builds its file entries from BinaryDirectory, so it only yields
 * usable paths after MigratePackage has assigned it. The working directory is deleted in a finally
 * block whether packing succeeds or throws.
 */
using GalmeZo.Common;
using GalmeZo.Packaging;
using NuGet.Packaging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;

namespace GalmeZo.Migration
{
    public class PackageMigrator : WebFormsPackagePacker
    {
        #region Properties        
        /// <summary>
        /// Null until MigratePackage assigns it, and every path produced by GetBinManifestFiles is
        /// built from it.
        /// </summary>
        private string BinaryDirectory { get; set; }

        #endregion

        #region Constructors                
        public PackageMigrator(
            Command command, IOutput output
        ) : base(command, output) { }
        #endregion

        #region Methods
        public void MigratePackage(string strMigrationDirectory)
        {
            if (string.IsNullOrEmpty(strMigrationDirectory))
            {
                // An empty string also ends up here, so callers see ArgumentNullException for both
                // null and "".
                throw new ArgumentNullException(nameof(strMigrationDirectory));
            }

            if (!Directory.Exists(strMigrationDirectory))
            {
                throw new Exception(
                    "Directory " + strMigrationDirectory + " doesn't exist."
                );
            }

            string[] slnprojFiles = Directory.GetFiles(
                strMigrationDirectory,
                "*.slnproj"
            );
            // Only the top level of the directory is searched; zero matches and two or more
            // matches both fail.
            if (slnprojFiles == null || slnprojFiles.Length != 1)
            {
                throw new Exception(
                    "Not found unique slnproj file in directory " +
                    strMigrationDirectory + "."
                );
            }

            string[] zipFiles = Directory.GetFiles(
                strMigrationDirectory,
                "*.zip"
            );
            if (zipFiles == null || zipFiles.Length != 1)
            {
                throw new Exception(
                    "Not found unique zip file in directory "
                    + strMigrationDirectory + "."
                );
            }

            string strCurrentSolutionProjectFileName = slnprojFiles[0];
            string strCurrentZipFileName = zipFiles[0];
            string strSolutionName = Path.GetFileNameWithoutExtension(
                strCurrentSolutionProjectFileName
            );

            // Path.GetTempPath ends with a separator, so plain concatenation works: solution
            // "Shop" gives a temp path ending in Shop_ followed by a new GUID, unique for each
            // run.
            WorkingDirectory = string.Concat(
                Path.GetTempPath(),
                strSolutionName,
                "_",
                Guid.NewGuid()
            );

            Output.Print("Create temporary directory.");
            Directory.CreateDirectory(WorkingDirectory);

            try
            {
                string strCurrentSolutionZipFileName = Path.Combine(
                    WorkingDirectory,
                    Path.GetFileName(strCurrentSolutionProjectFileName)
                );
                Output.Print(
                    "Copy slnproj file " + strCurrentSolutionProjectFileName + "."
                );
                // File.Delete throws on a read-only file, so the attribute is reset before
                // deleting any file already at the target.
                if (File.Exists(strCurrentSolutionZipFileName))
                {
                    File.SetAttributes(
                        strCurrentSolutionZipFileName, FileAttributes.Normal
                    );
                    File.Delete(strCurrentSolutionZipFileName);
                }
                File.Copy(
                    strCurrentSolutionProjectFileName,
                    strCurrentSolutionZipFileName
                );
                Output.Print(
                    "Extracting zip file " + strCurrentZipFileName +
                    " into temporary directory."
                );

                // This overload throws if an entry would overwrite an existing file, for example a
                // zip entry with the same name as the copied .slnproj.
                ZipFile.ExtractToDirectory(
                    strCurrentZipFileName, WorkingDirectory
                );
                // The nuspec is written into the temporary directory also with -wf, as Pack reads it.
                ManifestMigrator manifestMigrator = new ManifestMigrator(
                    WorkingDirectory, Output, false
                );
                // The manifest is migrated from the copy inside the working directory, not from
                // the caller's original .slnproj.
                manifestMigrator.MigrateManifest(strCurrentSolutionZipFileName);


                // For solution "Shop" this gives the working directory followed by
                // zzzShopBin\Release.
                BinaryDirectory = WorkingDirectory + Path.DirectorySeparatorChar +
                                  "zzz" + strSolutionName +
                                  "Bin\\Release";

                Output.Print("Create package.");
                // Pack runs only after the command points at the working directory, where the
                // extracted content and migrated manifest now are.
                Command.InputWorkingDirectory = WorkingDirectory;
                Pack(strSolutionName);
            }
            finally
            {
                // Also after a failure, no temporary directory is left behind.
                if (Directory.Exists(WorkingDirectory))
                {
                    Output.Print("Removing temporary directory.");
                    // Recursive delete removes the extracted content together with the directory.
                    Directory.Delete(WorkingDirectory, true);
                }
            }
        }

        /// <summary>
        /// Returns three entries that split the binaries by file pattern, and nunit files are
        /// excluded from all three. For example, Shop.dll goes to WebContent\bin, Shop.xml to
        /// DevContent\Web\bin, Shop.test.xml only to DevContent\Test\bin, and nunit.framework.dll
        /// is not included anywhere.
        /// </summary>
        protected override ICollection<ManifestFile> GetBinManifestFiles(Manifest manifest)
        {
            ICollection<ManifestFile> collManifestFiles = new Collection<ManifestFile>();

            String zzzBinPath = Path.Combine("WebContent", "bin");
            String devWebBinPath = Path.Combine("DevContent", "Web", "bin");
            String devTestBinPath = Path.Combine("DevContent", "Test", "bin");

            // Every file in the folder except test, nunit and xml files.
            ManifestFile mfBinaries = new ManifestFile
            {
                Source = BinaryDirectory + "\\*",
                Target = zzzBinPath,
                Exclude = $"{BinaryDirectory}\\*.test.*;{BinaryDirectory}\\*nunit*;{BinaryDirectory}\\*.xml"
            };
            collManifestFiles.Add(mfBinaries);

            // Test files go to their own folder, still without nunit files.
            ManifestFile mfTestBinaries = new ManifestFile
            {
                Source = BinaryDirectory + "\\*.test.*",
                Target = devTestBinPath,
                Exclude = $"{BinaryDirectory}\\*nunit*"
            };
            collManifestFiles.Add(mfTestBinaries);

            // The xml exclusion in the first entry makes this entry the only one that places
            // non-test xml files.
            ManifestFile mfXmlFiles = new ManifestFile
            {
                Source = BinaryDirectory + "\\*.xml",
                Target = devWebBinPath,
                Exclude = $"{BinaryDirectory}\\*.test.*;{BinaryDirectory}\\*nunit*"
            };
            collManifestFiles.Add(mfXmlFiles);

            return collManifestFiles;
        }

        #endregion
    }
}
