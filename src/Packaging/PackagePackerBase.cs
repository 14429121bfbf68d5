/*
 * Packs a component into a NuGet package described by its manifest (nuspec) in the working
 * directory. Pack resolves the manifest and collects ManifestFile entries from several sources:
 * explicit files, Web directories, Debug-only source copies, built binaries, database content, and
 * single Build and Tools directories. It then validates package and database dependencies before
 * writing anything, and stops there under WhatIf. Otherwise it writes the .nupkg, optionally a
 * .nuspec, and optionally publishes the package to a push repository. Derived classes supply the
 * binary source folder and the web target folders, and may add web files or excludes through
 * virtual hooks. Cleaned copies of project and solution files are recorded in TemporaryFiles and
 * removed at the start and end of every Pack call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using GalmeZo.Common;
using GalmeZo.Database.Dependency;
using GalmeZo.Database.Package;
using GalmeZo.Dependency;
using GalmeZo.Dependency.Analysis;
using GalmeZo.Dependency.Common;
using GalmeZo.License;
using GalmeZo.Packaging.ProjectFiles;
using GalmeZo.Repository;
using GalmeZo.Repository.Common;
using NuGet.Configuration;
using NuGet.Packaging;

namespace GalmeZo.Packaging
{
    /// <summary>
    /// Derived classes must implement GetBinDirectorySource, GetWebContentTargetDirectory and
    /// GetWebContentBinTargetDirectory. Instances carry state between calls through TemporaryFiles,
    /// so one instance should run only one Pack at a time.
    /// </summary>
    public abstract class PackagePackerBase : IPackagePacker
    {
        #region static objects

        /// <summary>
        /// Every extension here becomes its own "&lt;dir&gt;\**\*&lt;ext&gt;" entry for each Web
        /// directory in BuildWebContentManifestFiles. In Debug, BuildSourceCodeManifestFiles
        /// excludes these same types from the DevContent copy of Web directories. GetWebExtensions
        /// adds ".doc" and ".docx" for targets outside the help folders. It returns this array
        /// itself for help folders, so it must never be modified.
        /// </summary>
        private static readonly string[] WEB_CONTENT_FILE_EXTENSIONS = new string[]
        {
            ".aspx", ".ascx", ".asax", ".asmx", ".config", ".svc",
            ".htm", ".html", ".htc", ".css", ".scss", ".js", ".theme", ".map", ".data", ".wasm", ".ts", ".browser",
            ".gif", ".emf",
            ".svg", ".yaml", ".jpg", ".jpeg", ".png", ".ico", ".pdf",
            ".json", ".xml", ".xsl",
            ".lic", ".otf", ".ttf", ".eot", ".woff", ".woff2",
            ".lcs",
            ".vsd", ".vdx", ".vss", ".vsx", ".xls", ".xlsx", ".toc", ".idx",
            ".cab", ".zip", ".license"
        };

        #endregion

        #region auto properties

        /// <summary>
        /// When true, Pack also writes "&lt;Id&gt;.&lt;Version&gt;.nuspec" into the process's
        /// current directory, just before the nupkg and from the same metadata and file list. The
        /// nuspec is not added to TemporaryFiles, so it stays on disk after Pack returns.
        /// </summary>
        public bool SaveTemporaryManifest { get; set; }

        /// <summary>
        /// Folder where the built assemblies for a manifest entry are expected. GetBinaryFileName
        /// looks here for "&lt;name&gt;.dll" to decide whether to fall back to the .csproj name.
        /// Both Create*ManifestFiles methods look here for the dll, pdb, config and exe files.
        /// </summary>
        protected abstract String GetBinDirectorySource(ManifestFile mFile);

        #endregion

        #region constructor

        /// <summary>
        /// Fails fast: command and output must be non-null and command.WorkingDirectory must be
        /// non-empty. Otherwise every later path combination would have no base folder.
        /// </summary>
        protected PackagePackerBase(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            if (String.IsNullOrEmpty(command.WorkingDirectory))
            {
                throw new ArgumentException("WorkingDirectory is not set.");
            }

            this.Command = command;
            this.Output = output;

            // WorkingDirectory and WhatIf are copied once here. GetDBContentManifestFiles and
            // ValidateDependencyReferences read Command.WorkingDirectory directly instead of this
            // copy.
            this.WorkingDirectory = command.WorkingDirectory;
            this.WhatIf = command.WhatIf;

            // Starts empty. Only BuildSourceCodeManifestFiles adds to it, and only
            // CleanTemporaryFiles empties it.
            this.TemporaryFiles = new List<string>();
        }

        #endregion

        #region protected properties

        /// <summary>
        /// Also supplies Configuration, compared with the exact, case-sensitive string "Debug" in
        /// several places, and PushRepository, read by Pack and PushNuPkgFile.
        /// </summary>
        protected Command Command { get; set; }

        protected IOutput Output { get; set; }

        protected string WorkingDirectory { get; set; }

        protected bool WhatIf { get; set; }

        /// <summary>
        /// Paths of cleaned .csproj and .sln copies created during Pack. They must outlive
        /// PackageBuilder.PopulateFiles, because the builder reads them from disk when the package
        /// is saved.
        /// </summary>
        protected IList<string> TemporaryFiles { get; }

        #endregion

        #region public methods

        /// <summary>
        /// The order matters. The manifest is resolved, the metadata is chosen and printed, and all
        /// ManifestFile entries are collected. Both validations then run before any file is
        /// written, so a conflict or a second Build/Tools directory aborts with nothing created. An
        /// empty or null id lets ManifestHelper choose the manifest from the working directory. An
        /// id that is itself a manifest path is used as given.
        /// </summary>
        public void Pack(string strPackageId)
        {
            // Removes any temporary files still recorded from an earlier call before new ones are
            // added.
            this.CleanTemporaryFiles();

            Manifest manifest = null;

            // Without a package id, ManifestHelper picks the manifest from the working directory
            // alone. With an id, it picks that package's manifest; a manifest file is taken as is.
            string strFilePath = String.IsNullOrEmpty(strPackageId)
                ? ManifestHelper.GetManifestFile(this.WorkingDirectory)
                : ManifestHelper.IsManifestFile(strPackageId) ? strPackageId : ManifestHelper.GetManifestFile(this.WorkingDirectory, strPackageId);

            // No resolvable manifest path is an error. A resolved path that is not a manifest file
            // is only reported below.
            if (String.IsNullOrEmpty(strFilePath))
            {
                throw new Exception("No valid input.");
            }

            // A path that IsManifestFile rejects leaves manifest null, so the method prints a
            // message and returns without packing or throwing.
            if (ManifestHelper.IsManifestFile(strFilePath))
            {
                manifest = ManifestHelper.GetManifest(strFilePath);
                // From here on the id comes from the manifest metadata, so messages show that id
                // even when a file path was passed in.
                strPackageId = manifest.Metadata.Id;
            }

            if (manifest == null)
            {
                this.Output.Print(OutputLevel.Info, "No manifest file found.");
                return;
            }

            // The finally block deletes the temporary .csproj and .sln copies whether packing
            // succeeds, stops under WhatIf, or throws during validation.
            try
            {
                // In Debug this is a reduced copy whose version ends in "-d". That copy is what
                // gets printed, named in the file names and written into the package.
                ManifestMetadata metadata = GetSpecifiedMetadata(manifest);
                PrintMetadata(metadata);

                // The order of the AddRange calls below is the order in which PackageBuilder
                // receives the entries.
                var allManifestFiles = new List<ManifestFile>();

                // Only entries that are existing files or wildcard patterns are added here.
                // Directory entries are handled by the collectors that follow.
                var explicitFiles = this.GetSpecifiedManifestFiles(manifest);
                allManifestFiles.AddRange(explicitFiles);
                this.Output.Print(OutputLevel.Trace, $"{explicitFiles.Count} explict files added.");

                // Each existing "Web\..." directory is paired with the target folder chosen by the
                // derived class.
                var webDirectories = this.GetWebDirectories(manifest);
                allManifestFiles.AddRange(this.BuildWebContentManifestFiles(webDirectories, manifest));
                this.Output.Print(OutputLevel.Trace, $"{webDirectories.Count} directories added.");

                // BuildSourceCodeManifestFiles checks the configuration again itself, so this
                // guard only skips the call and the trace message.
                if (Command.Configuration == "Debug")
                {
                    allManifestFiles.AddRange(this.BuildSourceCodeManifestFiles(manifest));
                    this.Output.Print(OutputLevel.Trace, "Debug content added.");
                }

                // An empty result is not an error. It just means no entry resolved to a folder
                // with binaries.
                var binFiles = GetBinManifestFiles(manifest);
                if (binFiles.Count > 0)
                {
                    allManifestFiles.AddRange(binFiles);
                    this.Output.Print(OutputLevel.Trace, "Binary directory added.");
                }
                else
                {
                    this.Output.Print(OutputLevel.Trace, "No binary directory added.");
                }

                // Empty when the manifest lists no files or when ManifestHelper finds no database
                // directories.
                var dbContentFiles = GetDBContentManifestFiles(manifest);
                if (dbContentFiles.Count > 0)
                {
                    allManifestFiles.AddRange(dbContentFiles);
                    this.Output.Print(OutputLevel.Trace, "DBContent directory added.");
                }
                else
                {
                    this.Output.Print(OutputLevel.Trace, "No DBContent directory added.");
                }

                // A component may have at most one "Build\" directory. For example, existing
                // entries "Build\A" and "Build\B" give a count of 2 and throw before any output is
                // written.
                var buildDirs = GetBuildDirectory(manifest);
                if (buildDirs.Count > 1)
                {
                    throw new Exception("Only one build directory per component is allowed.");
                }

                if (buildDirs.Count == 1)
                {
                    allManifestFiles.Add(buildDirs.First());
                }

                // The same rule applies to "Tools\" directories: zero or one is accepted, and more
                // throws.
                var toolDirs = GetToolDirectory(manifest);
                if (toolDirs.Count > 1)
                {
                    throw new Exception("Only one tool directory per component is allowed.");
                }

                if (toolDirs.Count == 1)
                {
                    allManifestFiles.Add(toolDirs.First());
                }

                // ValidateManifestDependencies throws when resolved package dependencies conflict.
                // ValidateDependencyReferences throws when a migration Dependency.xml cannot be
                // opened or deserialized. Either way, nothing is written.
                ValidateManifestDependencies();
                ValidateDependencyReferences(manifest);

                // WhatIf still runs every collection and validation step above, including checks
                // that throw. It only skips writing and pushing.
                if (WhatIf)
                {
                    this.Output.Print(OutputLevel.Info,
                        "Create package for package '" + strPackageId + "' should be OK.");
                    return;
                }

                // The nuspec is written before the nupkg. If nupkg creation then fails, the nuspec
                // remains.
                if (this.SaveTemporaryManifest)
                {
                    string strNuspecFile = this.CreateNuSpecFile(metadata, allManifestFiles);
                    this.Output.Print(OutputLevel.Trace,
                        "Nuspec file " + strNuspecFile + " for package '" + strPackageId + "' created.");
                }

                // The nupkg name is relative, so it lands in the process's current directory. The
                // message prints its full path.
                string strNuPkgFile = this.CreateNuPkgFile(metadata, allManifestFiles);
                this.Output.Print(OutputLevel.Info,
                    "Nupkg file " + Path.GetFullPath(strNuPkgFile) + " for package '" + strPackageId + "' created.");

                // With a push source (-ps), the new package is published there, e.g. to a folder feed.
                if (!String.IsNullOrWhiteSpace(this.Command.PushRepository))
                {
                    // Publishing happens only after the nupkg has been written successfully. A
                    // blank or whitespace push source skips it.
                    this.PushNuPkgFile(strNuPkgFile);
                }
            }
            finally
            {
                this.CleanTemporaryFiles();
            }
        }

        /// <summary>
        /// Used by GetWebDirectories to choose where the web content of each "Web\..." source
        /// directory is placed in the package.
        /// </summary>
        protected abstract String GetWebContentTargetDirectory(ManifestFile mfile);
        /// <summary>
        /// Target folder for the dll, exe, pdb and config files and the ext content produced by
        /// CreateBinaryManifestFiles.
        /// </summary>
        protected abstract String GetWebContentBinTargetDirectory(ManifestFile mFile);

        /// <summary>
        /// Considers each manifest entry whose Source is an existing directory with two or three
        /// path segments. It derives an assembly name from the segments and adds that assembly's
        /// files. A first segment of "test", in any case, routes the entry to the testing variant.
        /// Example: "Web\Shop" gives the name "Shop.Web". "Core\Data\Core" gives "Data.Core"
        /// because the first and third segments match. "Core\Data\Sql" gives "Data.Core.Sql".
        /// </summary>
        protected virtual ICollection<ManifestFile> GetBinManifestFiles(Manifest manifest)
        {
            ICollection<ManifestFile> manifestFiles = new Collection<ManifestFile>();

            if (manifest != null && manifest.Files.Count > 0)
            {
                foreach (var manifestFile in manifest.Files)
                {
                    // Splits on both separator characters, so the segment count is the same
                    // whichever separator the manifest uses.
                    var pathParts = manifestFile.Source.Split(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);

                    // check source directory
                    if (!Directory.Exists(this.GetFullSourcePath(manifestFile)) || pathParts.Length < 2 ||
                        pathParts.Length > 3) continue;

                    string strFileName = this.GetBinaryFileName(pathParts, manifestFile);

                    // Null means neither the expected dll nor a .csproj was found, so this entry
                    // contributes no binaries.
                    if (String.IsNullOrWhiteSpace(strFileName)) continue;

                    if (!pathParts[0].Equals("test", StringComparison.InvariantCultureIgnoreCase))
                    {
                        manifestFiles.AddRange(CreateBinaryManifestFiles(manifestFile, strFileName));
                    }
                    else
                    {
                        manifestFiles.AddRange(CreateBinaryManifestFilesForTesting(manifestFile, strFileName));
                    }
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// The returned string is appended directly after the default exclude, which already ends
        /// in ";". Multiple patterns should be ";"-separated. It is called once per extension with
        /// the same arguments. Null or whitespace adds nothing.
        /// </summary>
        protected virtual string GetAdditionalWebExcludes(DirectoryInfo sourceDirectory, string strTargetDirectory)
        {
            //Optional excludes. See extended class.
            return null;
        }

        /// <summary>
        /// Called once per web directory before any extension entries are added. Null or an empty
        /// array adds nothing.
        /// </summary>
        protected virtual ManifestFile[] GetAdditionalWebManifestFilesForDirectory(DirectoryInfo sourceDirectory,
            string strTargetDirectory, string strDefaultExclude, Manifest manifest)
        {
            //Optional extend manifest files for source directory. See extended class.
            return null;
        }

        /// <summary>
        /// Called after each extension entry is added. It receives the default exclude only,
        /// without the string returned by GetAdditionalWebExcludes.
        /// </summary>
        protected virtual ManifestFile[] GetAdditionalWebManifestFilesForExtension(DirectoryInfo sourceDirectory,
            string strTargetDirectory, string strExtension, string strDefaultExclude, Manifest manifest)
        {
            //Optional extend manifest files for source directory. See extended class.
            return null;
        }

        #endregion

        #region private methods

        /// <summary>
        /// The repository is looked up from the push source given on the command, and the package
        /// is published by its full path. The message shows the source path that
        /// ServerRepositoryFactory resolves for that same push source.
        /// </summary>
        private void PushNuPkgFile(string strNuPkgFile)
        {
            var repository = ServerRepositoryFactory.GetRepository(this.Command, this.Command.PushRepository);
            repository.Publish(Path.GetFullPath(strNuPkgFile), null, this.WorkingDirectory);
            this.Output.Print(OutputLevel.Info, "Nupkg file " + Path.GetFileName(strNuPkgFile) + " pushed to '" + ServerRepositoryFactory.GetSourcePath(this.Command.PushRepository) + "'.");
        }

        /// <summary>
        /// Outside Debug the manifest's own metadata is returned unchanged. In Debug a new object
        /// is built with "-d" appended to the version string, for example "1.2.0" becoming
        /// "1.2.0-d". Only the fields listed below are carried over. Any other metadata, such as
        /// ReleaseNotes, is absent from a Debug package, so PrintMetadata also shows no release
        /// notes.
        /// </summary>
        private ManifestMetadata GetSpecifiedMetadata(Manifest manifest)
        {
            if (this.Command.Configuration == "Debug")
            {
                return new ManifestMetadata()
                {
                    Id = manifest.Metadata.Id,
                    Version = new LegacyNuGetVersion(manifest.Metadata.Version?.ToString() + "-d"),
                    Authors = manifest.Metadata.Authors,
                    Description = manifest.Metadata.Description,
                    Title = manifest.Metadata.Title,
                    Owners = manifest.Metadata.Owners,
                    Summary = manifest.Metadata.Summary,
                    Tags = manifest.Metadata.Tags,
                    DependencyGroups = manifest.Metadata.DependencyGroups,
                    FrameworkReferences = manifest.Metadata.FrameworkReferences,
                    FrameworkReferenceGroups = manifest.Metadata.FrameworkReferenceGroups
                };
            }

            return manifest.Metadata;
        }

        /// <summary>
        /// An entry naming an existing file is added with its absolute path and a target from
        /// GetTarget. An entry naming a missing path is used only when it has both Source and
        /// Target and contains "*" or "?". It is then expanded into one entry per matching file.
        /// Anything else, including directory entries, is skipped here.
        /// </summary>
        private List<ManifestFile> GetSpecifiedManifestFiles(Manifest manifest)
        {
            List<ManifestFile> files = new List<ManifestFile>();

            if (manifest != null && manifest.Files.Count > 0)
            {
                foreach (var mFile in manifest.Files)
                {
                    string fullSourcePath = this.GetFullSourcePath(mFile);
                    if (File.Exists(fullSourcePath))
                    {
                        files.Add(new ManifestFile
                        {
                            Source = fullSourcePath,
                            Exclude = mFile.Exclude,
                            Target = this.GetTarget(mFile)
                        });
                    }
                    else if (!String.IsNullOrEmpty(mFile.Source) && !String.IsNullOrEmpty(mFile.Target))
                    {
                        if (mFile.Source.Contains("*") || mFile.Source.Contains("?"))
                        {
                            // The folder part of the pattern must exist below the working
                            // directory. A pattern with no folder part, such as "*.txt", gives an
                            // empty search path and is skipped.
                            string strSearchPath = Path.GetDirectoryName(mFile.Source);

                            if (!String.IsNullOrEmpty(strSearchPath) &&
                                Directory.Exists(Path.Combine(this.WorkingDirectory, strSearchPath)))
                            {
                                // The whole Source pattern is passed to Directory.GetFiles with
                                // the working directory as the root, searching all subdirectories.
                                var strSourceFiles = Directory.GetFiles(this.WorkingDirectory, mFile.Source,
                                    SearchOption.AllDirectories);

                                this.Output.Print(OutputLevel.Trace,
                                    $"Found {strSourceFiles.Length} files in relative search path for specified files: {strSearchPath}");

                                // Each target is the manifest Target plus the file's path relative
                                // to the search folder. Example: working directory "C:\w", Source
                                // "Docs\*.pdf", Target "Help", match "C:\w\Docs\a\b.pdf". Removing
                                // "C:\w" then "Docs" and trimming separators leaves "a\b.pdf", so
                                // the target is "Help\a\b.pdf".
                                files.AddRange(strSourceFiles.Select(strPath => new ManifestFile
                                {
                                    Source = strPath,
                                    Exclude = mFile.Exclude,
                                    Target = Path.Combine(mFile.Target, this.GetRelativeSourcePath(strPath, strSearchPath))
                                }));
                            }
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Only existing directories whose Source starts with "Web" plus a separator are included,
        /// compared ordinally and case-insensitively. A bare "Web" Source is not included. The
        /// value is the target folder chosen by the derived class.
        /// </summary>
        private Dictionary<DirectoryInfo, string> GetWebDirectories(Manifest manifest)
        {
            var directories = new Dictionary<DirectoryInfo, string>();

            if (manifest != null && manifest.Files.Count > 0)
            {
                foreach (var manifestFile in manifest.Files)
                {
                    //check source directory
                    string strSourcePath = this.GetFullSourcePath(manifestFile);
                    if (!Directory.Exists(strSourcePath)) continue;

                    if (!manifestFile.Source.StartsWith("Web" + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) continue;

                    var dirInfo = new DirectoryInfo(strSourcePath);
                    string strTargetDirectory = this.GetWebContentTargetDirectory(manifestFile);
                    directories.Add(dirInfo, strTargetDirectory);
                }
            }

            return directories;
        }

        /// <summary>
        /// Each existing "Build\..." directory becomes a single "&lt;dir&gt;\*.*" entry targeted at
        /// "DevContent\&lt;Source&gt;". For example, "Build\Targets" goes to
        /// "DevContent\Build\Targets". Pack rejects more than one result.
        /// </summary>
        private ICollection<ManifestFile> GetBuildDirectory(Manifest manifest)
        {
            Collection<ManifestFile> manifestFiles = new Collection<ManifestFile>();

            if (manifest != null && manifest.Files.Count > 0)
            {
                foreach (var manifestFile in manifest.Files)
                {
                    //check source directory
                    string strSourcePath = this.GetFullSourcePath(manifestFile);
                    if (!Directory.Exists(strSourcePath)) continue;

                    if (!manifestFile.Source.StartsWith("Build" + Path.DirectorySeparatorChar,
                        StringComparison.InvariantCultureIgnoreCase)) continue;

                    string strTargetDirectory = Path.Combine("DevContent", manifestFile.Source);
                    manifestFiles.Add(new ManifestFile()
                    {
                        Source = Path.Combine(strSourcePath, "*.*"),
                        Target = strTargetDirectory
                    });
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// Like GetBuildDirectory, but the target is the Source itself, so "Tools\Gen" is packed
        /// under "Tools\Gen". Pack rejects more than one result.
        /// </summary>
        private ICollection<ManifestFile> GetToolDirectory(Manifest manifest)
        {
            var manifestFiles = new Collection<ManifestFile>();

            if (manifest != null && manifest.Files.Count > 0)
            {
                foreach (var manifestFile in manifest.Files)
                {
                    //check source directory
                    string strSourcePath = this.GetFullSourcePath(manifestFile);
                    if (!Directory.Exists(strSourcePath)) continue;

                    if (!manifestFile.Source.StartsWith("Tools" + Path.DirectorySeparatorChar,
                        StringComparison.InvariantCultureIgnoreCase)) continue;

                    string strTargetDirectory = manifestFile.Source;

                    manifestFiles.Add(
                        new ManifestFile {Source = Path.Combine(strSourcePath, "*.*"), Target = strTargetDirectory});
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// Looks up the manifest again by id and asks ManifestHelper for its database directories.
        /// For each directory it adds Data, Migration and SQL patterns under
        /// "DbContent\&lt;Id&gt;". Migration folders are validated first, so an invalid version
        /// folder throws here, during collection. A manifest with an empty Files list returns
        /// nothing, even though the database directories do not come from that list.
        /// </summary>
        private ICollection<ManifestFile> GetDBContentManifestFiles(Manifest manifest)
        {
            var manifestFiles = new Collection<ManifestFile>();

            if (manifest == null || !manifest.Files.Any())
            {
                return manifestFiles;
            }

            string manifestFile = ManifestHelper.GetManifestFile(this.Command.WorkingDirectory, manifest.Metadata.Id);

            IList<string> databaseDirectories =
                ManifestHelper.GetDatabaseDirectories(this.Command.WorkingDirectory, manifestFile);
            foreach (var directory in databaseDirectories)
            {
                var dirInfo = new DirectoryInfo(directory);

                // Every database directory of the same manifest maps to the same "DbContent\<Id>"
                // target, so content from several directories is merged there.
                string strTargetDirectory = Path.Combine("DbContent", manifest.Metadata.Id);
                string strDataBaseTargetDirectory = Path.Combine(strTargetDirectory, "Data");

                // Two entries share the Data target: the .xml files and the
                // DataSetConfiguration.json files found below Data.
                if (Directory.Exists(Path.Combine(dirInfo.FullName, "Data")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "Data") + "\\*\\**\\*.xml",
                        Target = strDataBaseTargetDirectory
                    });
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "Data") + "\\*\\**\\DataSetConfiguration.json",
                        Target = strDataBaseTargetDirectory
                    });
                }

                string strMigrationDir = Path.Combine(dirInfo.FullName, "Migration");
                if (Directory.Exists(strMigrationDir))
                {
                    // Throws when any version folder is malformed. "Next", "[Next]", "Begin" and
                    // "End" are exempt from the check. Of these, only Next and [Next] are also
                    // excluded from the package.
                    this.ValidateVersionFolders(strMigrationDir, "Next", "[Next]", "Begin", "End");
                    // For example, a migration folder "C:\db\Migration" gives the exclude
                    // "C:\db\Migration\Next\**\*.*;C:\db\Migration\[Next]\**\*.*". This exclude is
                    // applied to each of the three migration entries below.
                    string excludes = Path.Combine(strMigrationDir, "Next", "**\\*.*") + ";" +
                                      Path.Combine(strMigrationDir, "[Next]", "**\\*.*");
                    string strMigrationTargetDirectory = Path.Combine(strTargetDirectory, "Migration");
                    // The .sql, Dependency.xml and Setup.inf files from every remaining migration
                    // subfolder go to "DbContent\<Id>\Migration", keeping their relative folders.
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strMigrationDir + "\\**\\*.sql",
                        Target = strMigrationTargetDirectory,
                        Exclude = excludes
                    });
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strMigrationDir + "\\**\\Dependency.xml",
                        Target = strMigrationTargetDirectory,
                        Exclude = excludes
                    });
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strMigrationDir + "\\**\\Setup.inf",
                        Target = strMigrationTargetDirectory,
                        Exclude = excludes
                    });
                }

                // Each SQL subfolder below is added only if it exists. Its .sql files, including
                // nested ones, go to a target folder of the same name under "DbContent\<Id>\SQL".
                string strSQLTargetDirectory = Path.Combine(strTargetDirectory, "SQL");

                // For example, "<dir>\SQL\Initial\a.sql" ends up below
                // "DbContent\<Id>\SQL\Initial".
                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "Initial")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "Initial") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "Initial")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "Begin")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "Begin") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "Begin")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "TransactionBegin")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "TransactionBegin") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "TransactionBegin")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "TransactionEnd")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "TransactionEnd") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "TransactionEnd")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "End")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "End") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "End")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "Functions")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "Functions") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "Functions")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "StoredProcedures")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "StoredProcedures") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "StoredProcedures")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "Views")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "Views") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "Views")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "Triggers")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "Triggers") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "Triggers")
                    });
                }

                if (Directory.Exists(Path.Combine(dirInfo.FullName, "SQL", "ViewIndexes")))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = Path.Combine(dirInfo.FullName, "SQL", "ViewIndexes") + "\\**\\*.sql",
                        Target = Path.Combine(strSQLTargetDirectory, "ViewIndexes")
                    });
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// Relative Sources are resolved against the absolute working directory. A rooted Source is
        /// returned as given, because Path.Combine discards the first part in that case.
        /// </summary>
        private string GetFullSourcePath(ManifestFile mFile)
        {
            return Path.Combine(Path.GetFullPath(this.WorkingDirectory), mFile.Source);
        }

        /// <summary>
        /// Strips every occurrence of the working directory and of the base path, then leading
        /// separators, to get a path relative to the search folder. GetSpecifiedManifestFiles uses
        /// it to build wildcard targets.
        /// </summary>
        private string GetRelativeSourcePath(string strPath, string strBasePath)
        {
            return strPath
                .Replace(this.WorkingDirectory, String.Empty)
                .Replace(strBasePath, String.Empty)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Licence resolution runs on a clone with IsDevelopement set, so the command used
        /// everywhere else is left unchanged. DependencyManager still gets the original command.
        /// Conflicts are collected per dependency. When any dependency has one, the status of every
        /// package is printed at Error or Info level, and then the method throws.
        /// </summary>
        private void ValidateManifestDependencies()
        {
            Command clone = this.Command.Clone();
            clone.IsDevelopement = true;
            var licenceManager = new LicenceManager(clone, this.Output);
            ILicence resolvedLicence = licenceManager.GetResolvedLicence(null);
            var dependencyManager = new DependencyManager(this.Command, this.Output);
            var dependencies = dependencyManager.GetDependencies(resolvedLicence);
            var conflictAnalyzer = new ConflictAnalyzer();
            var conflicts = conflictAnalyzer.Analyze(dependencies);
            IList<PackageDependencyInfo> infos = new List<PackageDependencyInfo>();
            foreach (var dependency in dependencies)
            {
                // Dependencies whose Configuration is "Local" are passed without conflicts, so
                // they never cause the validation to fail.
                var conflictCollection =
                    conflicts.ContainsKey(dependency) && dependency.Configuration != "Local"
                        ? conflicts[dependency]
                        : null;

                infos.Add(new PackageDependencyInfo(dependency, conflictCollection));
            }

            if (infos.Any(p => p.Conflicts.Any()))
            {
                foreach (var info in infos)
                {
                    if (info.Conflicts.Any())
                    {
                        var detailed = string.Join(", ", info.Conflicts.Select(conflict => string.Format(
                            "Requires of package '{0}' version '{1}' instead of '{2}'.",
                            conflict.Package.Id, conflict.RequiredVersion, conflict.InstalledVersion)));
                        this.Output.Print(OutputLevel.Error,
                            string.Format("Package {0}: {1}", info.Package, detailed));
                    }
                    else
                    {
                        this.Output.Print(OutputLevel.Info, string.Format("Package {0}: No conflicts.", info.Package));
                    }
                }

                throw new Exception("Conflicts in references of the manifest file found.");
            }


            this.Output.Print(OutputLevel.Info, "Manifest file has valid references.");
        }

        /// <summary>
        /// Reads the Dependency.xml of every version folder under each database directory's
        /// Migration folder, skipping Next, [Next], Begin and End. All of them are then handed
        /// together to DBPackageDependencyConflictDetector, checked against DBPackageRepository. A
        /// version folder without Dependency.xml makes the FileStream constructor throw, because it
        /// sits outside the try block.
        /// </summary>
        private void ValidateDependencyReferences(Manifest manifest)
        {
            var dependencyInfos = new List<DBPackage>();
            string manifestFile = ManifestHelper.GetManifestFile(Command.WorkingDirectory, manifest.Metadata.Id);
            var databaseDirectories = ManifestHelper.GetDatabaseDirectories(Command.WorkingDirectory, manifestFile);
            foreach (var directory in databaseDirectories)
            {
                var dirInfo = new DirectoryInfo(directory);
                string strMigrationDir = Path.Combine(dirInfo.FullName, "Migration");
                if (!Directory.Exists(strMigrationDir)) continue;
                string[] directories = Directory.GetDirectories(strMigrationDir);
                foreach (var dir in directories)
                {
                    string strDirectoryName = Path.GetFileName(dir);
                    if (new List<string> {"Next", "[Next]", "Begin", "End"}.Any(i =>
                        i.Equals(strDirectoryName, StringComparison.InvariantCultureIgnoreCase))) continue;

                    string filePath = Path.Combine(dir, "Dependency.xml");
                    // FileShare.ReadWrite allows the file to be opened even while another process
                    // holds it open for writing.
                    using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        DBPackage dependencyInfo;
                        try
                        {
                            var serializer = new XmlSerializer(typeof(DBPackage));
                            dependencyInfo = (DBPackage) serializer.Deserialize(stream);
                            if (dependencyInfo == null)
                            {
                                throw new Exception("Deserialization of file '" + filePath + "' failed.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any deserialization failure, including the null result above, is
                            // replaced by a new exception naming the file. Only the message of the
                            // original exception is kept.
                            throw new Exception("Could not deserialize '" + filePath + "'. Reason: " + ex.Message);
                        }

                        dependencyInfos.Add(dependencyInfo);
                    }
                }
            }

            this.Output.Print(OutputLevel.Trace,
                "Validating references for the following db packages (dependency.xml files): " +
                string.Join(", ", dependencyInfos) + ".");

            DBPackageDependencyConflictDetector.DetectConflicts(
                dependencyInfos,
                new DBPackageRepository(this.Command, this.Output), this.Output);

            this.Output.Print(OutputLevel.Info, "Dependency.xml files in migration directory have valid references.");
        }

        /// <summary>
        /// Every subfolder that is not in ignoredFolders (matched case-insensitively) must be a
        /// valid PackageVersion. Each valid version folder must contain Dependency.xml, and no
        /// folder may contain only that file. All problems are collected and thrown as one
        /// exception with a count. Example: folders "abc" and "1.0.0", where the latter has no
        /// Dependency.xml, give "2 errors in migration folder found: ...". A blank folder argument
        /// returns without checking.
        /// </summary>
        private void ValidateVersionFolders(string strMigrationFolder, params string[] ignoredFolders)
        {
            if (String.IsNullOrWhiteSpace(strMigrationFolder)) return;

            var errors = new List<string>();
            string[] directories = Directory.GetDirectories(strMigrationFolder);
            foreach (var dir in directories)
            {
                var strDirectoryName = Path.GetFileName(dir);
                if (ignoredFolders.Any(i => i.Equals(strDirectoryName, StringComparison.InvariantCultureIgnoreCase)))
                    continue;

                PackageVersion version;
                if (!PackageVersion.TryParse(strDirectoryName, out version))
                {
                    errors.Add($"'{dir}' isn't a valid version.");
                }

                string strDependencyFile = Path.Combine(dir, "Dependency.xml");
                // The Dependency.xml requirement is checked only for folders that parsed as a
                // version. A folder that failed to parse has already been reported.
                if (version != null)
                {
                    if (!File.Exists(strDependencyFile))
                    {
                        errors.Add($"'{dir}' doesn't contain a 'Dependency.xml' file.");
                    }
                }

                if (File.Exists(strDependencyFile)) DBPackage.IsValid(strDependencyFile);

                string[] allFiles = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                // Files in all nested folders are counted. A folder holding Dependency.xml plus
                // any other file at any depth passes. An empty folder also passes this check.
                if (allFiles.Length == 1 &&
                    allFiles[0].Equals(strDependencyFile, StringComparison.InvariantCultureIgnoreCase))
                {
                    errors.Add($"'{dir}' contains only a 'Dependency.xml' file and no content.");
                }
            }

            if (errors.Any())
            {
                throw new Exception($"{errors.Count} errors in migration folder found: {string.Join(", ", errors)}");
            }
        }

        /// <summary>
        /// Prints id, version, title, authors and description in one Info message. Null Authors
        /// prints as an empty list, and ReleaseNotes appears only when set.
        /// </summary>
        private void PrintMetadata(ManifestMetadata metadata)
        {
            var buffer = new StringBuilder();
            buffer.AppendLine("Using metadata for package '" + metadata.Id + "':");
            buffer.AppendLine($"Version: {metadata.Version}");
            buffer.AppendLine("Title: " + metadata.Title);
            buffer.AppendLine($"Authors: {String.Join(", ", metadata.Authors ?? Enumerable.Empty<string>())}");
            buffer.AppendLine("Description: " + metadata.Description);
            if (!String.IsNullOrEmpty(metadata.ReleaseNotes))
            {
                buffer.AppendLine("ReleaseNotes:");
                buffer.AppendLine(metadata.ReleaseNotes);
            }

            this.Output.Print(OutputLevel.Info, buffer.ToString());
        }

        /// <summary>
        /// Each recorded path is passed to VersionControlFileCleaner.RemoveTemporaryFile, and then
        /// the list is cleared. A removal that throws leaves the list uncleared.
        /// </summary>
        private void CleanTemporaryFiles()
        {
            if (!this.TemporaryFiles.Any()) return;

            foreach (var strFileName in this.TemporaryFiles)
            {
                VersionControlFileCleaner.RemoveTemporaryFile(strFileName);
            }

            this.TemporaryFiles.Clear();
        }

        /// <summary>
        /// Builds "&lt;second&gt;.&lt;first&gt;" from the Source segments, appending
        /// ".&lt;third&gt;" when a third segment differs from the first. If "&lt;name&gt;.dll" is
        /// not in the bin source folder, the name is taken from the single .csproj in the source
        /// directory instead. No .csproj returns null, and several throw. Example: "Web\Shop" with
        /// no "Shop.Web.dll" but a "ShopSite.csproj" returns "ShopSite". The fallback name is not
        /// checked against the bin folder again.
        /// </summary>
        private string GetBinaryFileName(string[] pathParts, ManifestFile mFile)
        {
            if (pathParts.Length < 2 || pathParts.Length > 3)
            {
                throw new ArgumentOutOfRangeException(nameof(pathParts));
            }

            string strFileName = pathParts[1] + "." + pathParts[0];
            if (pathParts.Length == 3 &&
                !pathParts[0].Equals(pathParts[2], StringComparison.InvariantCultureIgnoreCase))
            {
                strFileName = pathParts[1] + "." + pathParts[0] + "." + pathParts[2];
            }

            // check bin directory
            if (!File.Exists(Path.Combine(this.GetBinDirectorySource(mFile), strFileName + ".dll")))
            {
                //build in different location
                string strPath = this.GetFullSourcePath(mFile);
                // This branch is reached only when the dll is missing. The source directory must
                // then exist to search it for a project file.
                if (!Directory.Exists(strPath))
                {
                    throw new Exception("Directory '" + strPath + "' does not exist. No binaries can be added.");
                }

                string[] csProjectFiles = Directory.GetFiles(strPath, "*.csproj");
                if (csProjectFiles.Length == 0)
                {
                    return null;
                }

                if (csProjectFiles.Length > 1)
                {
                    throw new Exception("Several project files found in directory '" + strPath +
                                        "' for adding binaries.");
                }

                strFileName = Path.GetFileNameWithoutExtension(csProjectFiles[0]);
            }

            return strFileName;
        }

        /// <summary>
        /// Each of "&lt;name&gt;.dll", ".dll.config", ".pdb", ".exe" and ".exe.config" that exists
        /// in the bin source folder goes to the derived class's bin target. "&lt;name&gt;.xml" goes
        /// to "DevContent\Web\bin" instead. An "ext" folder under the source adds its contents to
        /// the bin target and its top-level xml files to "DevContent\Web\bin". In Debug, the ext
        /// content is also copied to "DevContent\&lt;Source&gt;\ext". Missing files are simply not
        /// added.
        /// </summary>
        private ICollection<ManifestFile> CreateBinaryManifestFiles(ManifestFile mFile, string strFileName)
        {
            var manifestFiles = new Collection<ManifestFile>();

            string strTargetDirectory = this.GetWebContentBinTargetDirectory(mFile);
            string strDevTargetDirectory = Path.Combine("DevContent", "Web", "bin");

            string strDllDir = this.GetBinDirectorySource(mFile);
            if (Directory.Exists(strDllDir))
            {
                //build dlls exclude test content
                string strDllPath = Path.Combine(strDllDir, strFileName + ".dll");
                if (File.Exists(strDllPath))
                {
                    // Every binary entry carries the same exclude, filtering test files, nunit
                    // files and xml files in the bin folder.
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strDllPath,
                        Target = strTargetDirectory,
                        Exclude = strDllDir + "\\*.test.*;" + strDllDir + "\\*nunit*;" + strDllDir + "\\*.xml"
                    });
                }

                string strDllConfigPath = Path.Combine(strDllDir, strFileName + ".dll.config");
                if (File.Exists(strDllConfigPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strDllConfigPath,
                        Target = strTargetDirectory,
                        Exclude = strDllDir + "\\*.test.*;" + strDllDir + "\\*nunit*;" + strDllDir + "\\*.xml"
                    });
                }

                string strPdbPath = Path.Combine(strDllDir, strFileName + ".pdb");
                if (File.Exists(strPdbPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strPdbPath,
                        Target = strTargetDirectory,
                        Exclude = strDllDir + "\\*.test.*;" + strDllDir + "\\*nunit*;" + strDllDir + "\\*.xml"
                    });
                }

                string strExePath = Path.Combine(strDllDir, strFileName + ".exe");
                if (File.Exists(strExePath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strExePath,
                        Target = strTargetDirectory,
                        Exclude = strDllDir + "\\*.test.*;" + strDllDir + "\\*nunit*;" + strDllDir + "\\*.xml"
                    });
                }

                string strExeConfigPath = Path.Combine(strDllDir, strFileName + ".exe.config");
                if (File.Exists(strExeConfigPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strExeConfigPath,
                        Target = strTargetDirectory,
                        Exclude = strDllDir + "\\*.test.*;" + strDllDir + "\\*nunit*;" + strDllDir + "\\*.xml"
                    });
                }

                string xmlPath = Path.Combine(strDllDir, strFileName + ".xml");
                if (File.Exists(xmlPath))
                {
                    manifestFiles.Add(new ManifestFile
                        {
                            Source = xmlPath,
                            Target = strDevTargetDirectory
                        }
                    );
                }
            }

            // Resolved against the absolute working directory, unlike the testing variant, which
            // combines the working directory as given.
            string strExtPath = Path.Combine(Path.GetFullPath(this.WorkingDirectory), mFile.Source, "ext");
            if (Directory.Exists(strExtPath))
            {
                //binary content 
                manifestFiles.Add(new ManifestFile
                {
                    Source = strExtPath + "\\**\\*",
                    Target = strTargetDirectory,
                    Exclude = strExtPath + "\\*.test.*;" + strExtPath + "\\*nunit*;" + strExtPath + "\\*.xml"
                });
                // Xml files excluded from the previous entry are routed to the developer bin
                // folder instead.
                manifestFiles.Add(new ManifestFile
                {
                    Source = strExtPath + "\\*.xml",
                    Target = strDevTargetDirectory,
                    Exclude = strExtPath + "\\*.test.*;" + strExtPath + "\\*nunit*"
                });

                //copy source content
                if (this.Command.Configuration == "Debug")
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strExtPath + "\\*",
                        Target = Path.Combine("DevContent", mFile.Source, "ext"),
                        Exclude = strExtPath + "\\*.test.*;" + strExtPath + "\\*nunit*;" + strExtPath + "\\*.xml"
                    });
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strExtPath + "\\*.xml",
                        Target = Path.Combine("DevContent", mFile.Source, "ext"),
                        Exclude = strExtPath + "\\*.test.*;" + strExtPath + "\\*nunit*"
                    });
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// For "test\..." entries: the dll, pdb and dll.config go to "DevContent\Test\bin", and no
        /// exe files are added. Exclude patterns here are built from the relative Source, not the
        /// bin folder. Top-level ext files are copied to the same test folder. In Debug, they are
        /// also copied to "DevContent\&lt;Source&gt;\ext".
        /// </summary>
        private ICollection<ManifestFile> CreateBinaryManifestFilesForTesting(ManifestFile mFile, string strFileName)
        {
            var manifestFiles = new Collection<ManifestFile>();

            string strTargetDevDirectory = Path.Combine("DevContent", "Test", "bin");

            //create manifest files for dlls that contain automated tests
            string strDllDir = this.GetBinDirectorySource(mFile);
            if (Directory.Exists(strDllDir))
            {
                //build dlls for test project

                //test dlls
                string strDllPath = Path.Combine(strDllDir, strFileName + ".dll");
                if (File.Exists(strDllPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strDllPath,
                        Target = strTargetDevDirectory,
                        Exclude = mFile.Source + "\\*nunit*"
                    });
                }

                string strPdbPath = Path.Combine(strDllDir, strFileName + ".pdb");
                if (File.Exists(strPdbPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strPdbPath,
                        Target = strTargetDevDirectory,
                        Exclude = mFile.Source + "\\*nunit*"
                    });
                }

                string strDllConfigPath = Path.Combine(strDllDir, strFileName + ".dll.config");
                if (File.Exists(strDllConfigPath))
                {
                    manifestFiles.Add(new ManifestFile
                    {
                        Source = strDllConfigPath,
                        Target = strTargetDevDirectory,
                        Exclude = mFile.Source + "\\*nunit*"
                    });
                }
            }

            string strExtPath = Path.Combine(this.WorkingDirectory, mFile.Source, "ext");
            if (Directory.Exists(strExtPath))
            {
                //for testing copy extension also to dev content
                var manifestFile = new ManifestFile
                {
                    Source = strExtPath + "\\*",
                    Target = strTargetDevDirectory
                };
                manifestFiles.Add(manifestFile);

                if (this.Command.Configuration == "Debug")
                {
                    manifestFile = new ManifestFile
                    {
                        Source = strExtPath + "\\*",
                        Target = Path.Combine("DevContent", mFile.Source, "ext")
                    };
                    manifestFiles.Add(manifestFile);
                }
            }

            return manifestFiles;
        }

        #endregion

        /// <summary>
        /// Used only for explicit files that exist. Examples: "Tools\Sub\x.exe" gives "Tools",
        /// dropping subfolders. "Build\Targets\a.targets" gives "DevContent\Build\Targets".
        /// "Web\Scripts\app.js" gives "WebContent\Scripts". "readme.txt" gives "WebContent".
        /// </summary>
        private string GetTarget(ManifestFile mFile)
        {
            string strTargetDirectory = mFile.Target;
            // A target given in the manifest always wins. Otherwise the target is taken from the
            // first folder of the source.
            if (String.IsNullOrEmpty(mFile.Target))
            {
                if (mFile.Source.StartsWith("Tools" + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                {
                    strTargetDirectory = "Tools";
                }
                else if (mFile.Source.StartsWith("Build" + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                {
                    var strDirectory = Path.GetDirectoryName(mFile.Source);
                    strTargetDirectory = Path.Combine("DevContent", strDirectory ?? string.Empty);
                }
                else if (mFile.Source.StartsWith("Web" + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                {
                    strTargetDirectory = Path.Combine("WebContent", this.GetWebContentFolders(mFile));
                }
                else
                {
                    strTargetDirectory = "WebContent";
                }
            }

            return strTargetDirectory;
        }

        /// <summary>
        /// GetTarget calls this only for Sources starting with "Web" plus a separator. The folder
        /// part is therefore "Web" itself or starts with it. Unlike the other prefix checks in this
        /// class, the comparison here uses the current culture.
        /// </summary>
        private string GetWebContentFolders(ManifestFile mFile)
        {
            string strDirectoryName = Path.GetDirectoryName(mFile.Source);
            if (String.IsNullOrEmpty(strDirectoryName))
            {
                return String.Empty;
            }

            if (strDirectoryName.Equals("Web", StringComparison.CurrentCultureIgnoreCase))
            {
                return String.Empty;
            }

            // A leading "Web" folder is removed: "Web\Scripts\app.js" gives "Scripts", and a file
            // directly under "Web" gives an empty string.
            return strDirectoryName.StartsWith("Web" + Path.DirectorySeparatorChar, StringComparison.CurrentCultureIgnoreCase)
                ? strDirectoryName.Substring(4, strDirectoryName.Length - 4)
                : strDirectoryName;
        }

        /// <summary>
        /// The name is "&lt;Id&gt;.&lt;Version&gt;.nuspec", relative to the current directory. An
        /// existing file of that name is overwritten because of FileMode.Create. The file is
        /// written from the same metadata and entries as the package.
        /// </summary>
        private string CreateNuSpecFile(ManifestMetadata metadata, List<ManifestFile> allManifestFiles)
        {
            string strNuspecFileName = metadata.Id + "." + (metadata.Version?.ToString()) + ".nuspec";
            using (var stream = File.Open(strNuspecFileName, FileMode.Create))
            {
                var manifest = new Manifest(metadata, allManifestFiles);
                manifest.Save(stream, true);
            }

            return strNuspecFileName;
        }

        /// <summary>
        /// Writes "&lt;Id&gt;.&lt;Version&gt;.nupkg" to the current directory, overwriting any
        /// existing file. For example, "Shop" at Debug version "1.2.0-d" gives
        /// "Shop.1.2.0-d.nupkg". PopulateFiles resolves each entry's Source and Exclude patterns
        /// against the absolute working directory. Sources that are already absolute are used as
        /// they are.
        /// </summary>
        private string CreateNuPkgFile(ManifestMetadata metadata, List<ManifestFile> allManifestFiles)
        {
            string strNuPkgFileName = metadata.Id + "." + (metadata.Version?.ToString()) +
                                      NuGetConstants.PackageExtension;
            using (Stream stream = File.Open(strNuPkgFileName, FileMode.Create))
            {
                var builder = new PackageBuilder();
                builder.Populate(metadata);
                builder.PopulateFiles(Path.GetFullPath(this.WorkingDirectory), allManifestFiles);
                builder.Save(stream);
            }

            return strNuPkgFileName;
        }

        /// <summary>
        /// For each Web directory, the default exclude removes bin, obj, ext and any "*_temp"
        /// folder. The per-directory hook runs first. Then, for each extension, an entry such as
        /// "C:\w\Web\Shop\**\*.css" is added, followed by the per-extension hook. Binaries and ext
        /// content are therefore left to GetBinManifestFiles.
        /// </summary>
        private List<ManifestFile> BuildWebContentManifestFiles(Dictionary<DirectoryInfo, string> webDirectories,
            Manifest manifest)
        {
            List<ManifestFile> manifestFiles = new List<ManifestFile>();

            foreach (var dir in webDirectories)
            {
                // The trailing ";" lets GetAdditionalWebExcludes append further patterns directly.
                string strDefaultExclude = dir.Key.FullName + "\\bin\\**;" +
                                           dir.Key.FullName + "\\obj\\**;" +
                                           dir.Key.FullName + "\\ext\\**;" +
                                           dir.Key.FullName + "\\**\\*_temp\\**;";


                var manifestFilesForDir =
                    this.GetAdditionalWebManifestFilesForDirectory(dir.Key, dir.Value, strDefaultExclude, manifest);
                if (manifestFilesForDir != null && manifestFilesForDir.Length > 0)
                {
                    manifestFiles.AddRange(manifestFilesForDir);
                }

                foreach (var strExt in GetWebExtensions(dir.Value))
                {
                    string strExclude = strDefaultExclude;

                    // The hook is called once for every extension, with the same directory and
                    // target each time.
                    string strAdditionalExclude = this.GetAdditionalWebExcludes(dir.Key, dir.Value);
                    if (!String.IsNullOrWhiteSpace(strAdditionalExclude))
                    {
                        strExclude += strAdditionalExclude;
                    }

                    ManifestFile manifestFile = new ManifestFile
                    {
                        Source = dir.Key.FullName + "\\**\\*" + strExt,
                        Target = dir.Value,
                        Exclude = strExclude,
                    };
                    manifestFiles.Add(manifestFile);

                    //extend manifest files
                    manifestFilesForDir =
                        this.GetAdditionalWebManifestFilesForExtension(dir.Key, dir.Value, strExt, strDefaultExclude,
                            manifest);
                    if (manifestFilesForDir != null && manifestFilesForDir.Length > 0)
                    {
                        manifestFiles.AddRange(manifestFilesForDir);
                    }
                }
            }

            return manifestFiles;
        }

        /// <summary>
        /// Targets below "DevContent\Web\Help" or "WebContent\Help" get only the base extensions.
        /// All other targets also get ".doc" and ".docx". A new array is built in that case, so the
        /// static array is never changed. Example: "WebContent\Shop" adds the Word types, while
        /// "WebContent\Help\de" does not.
        /// </summary>
        private static string[] GetWebExtensions(string strDirectory)
        {
            return !strDirectory.StartsWith(Path.Combine("DevContent", "Web", "Help"),
                       StringComparison.InvariantCultureIgnoreCase) &&
                   !strDirectory.StartsWith(Path.Combine("WebContent", "Help"),
                       StringComparison.InvariantCultureIgnoreCase)
                ? (new List<string>(PackagePackerBase.WEB_CONTENT_FILE_EXTENSIONS) {".doc", ".docx"}).ToArray()
                : PackagePackerBase.WEB_CONTENT_FILE_EXTENSIONS;
        }

        /// <summary>
        /// Runs only in Debug and returns an empty list otherwise. A null manifest throws even
        /// then. Every existing directory entry except "Build\..." is copied into
        /// "DevContent\&lt;Source&gt;", and Web, Tools, test and other source folders are all
        /// included. Build output folders, user and source-control files, and raw .csproj files are
        /// excluded. Cleaned copies of the project, the solution named "&lt;Id&gt;.sln" and
        /// optional test configuration files are added instead.
        /// </summary>
        private List<ManifestFile> BuildSourceCodeManifestFiles(Manifest manifest)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException("manifest");
            }

            List<ManifestFile> manifestFiles = new List<ManifestFile>();

            if (this.Command.Configuration != "Debug")
            {
                return manifestFiles;
            }

            Dictionary<DirectoryInfo, string> devDirectories = new Dictionary<DirectoryInfo, string>();

            if (manifest.Files.Count > 0)
            {
                foreach (var manifestFile in manifest.Files)
                {
                    //check source directory
                    string strSourcePath = this.GetFullSourcePath(manifestFile);
                    if (!Directory.Exists(strSourcePath)) continue;

                    if (manifestFile.Source.StartsWith("Build" + Path.DirectorySeparatorChar,
                        StringComparison.InvariantCultureIgnoreCase)) continue;

                    var dirInfo = new DirectoryInfo(strSourcePath);
                    string strTargetDirectory = Path.Combine("DevContent", manifestFile.Source);
                    devDirectories.Add(dirInfo, strTargetDirectory);
                }
            }

            foreach (var dir in devDirectories)
            {
                //Web
                string strExclude = dir.Key.FullName + "\\**\\*.csproj;";

                // For Web targets, the web extensions are also excluded, so those file types come
                // only from BuildWebContentManifestFiles.
                if (dir.Value.StartsWith(Path.Combine("DevContent", "Web"),
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    string[] strExtensions = GetWebExtensions(dir.Value);
                    strExclude += string.Join(";", strExtensions.Select(y => dir.Key.FullName + "\\**\\*" + y));
                }

                ManifestFile manifestFileCSharp = new ManifestFile
                {
                    Source = dir.Key.FullName + "\\**\\*.*",
                    Target = dir.Value,
                    Exclude = dir.Key.FullName + "\\bin\\**;" +
                              dir.Key.FullName + "\\obj\\**;" +
                              dir.Key.FullName + "\\ext\\**;" +
                              dir.Key.FullName + "\\**\\*_temp\\**;" +
                              dir.Key.FullName + "\\*.csproj.user;" +
                              dir.Key.FullName + "\\*.vspscc;" + strExclude
                };
                manifestFiles.Add(manifestFileCSharp);

                // Only the first .csproj is used. Its cleaned copy is recorded for deletion and
                // packed into the same DevContent target, replacing the raw file excluded above.
                var csProjectFiles = Directory.GetFiles(dir.Key.FullName, "*.csproj");
                if (csProjectFiles.Length != 0)
                {
                    string strModifiedCsProjFile =
                        VersionControlFileCleaner.Clean(csProjectFiles[0]);
                    this.TemporaryFiles.Add(strModifiedCsProjFile);
                    AddDevFile(strModifiedCsProjFile, dir.Value, manifestFiles);
                }
            }

            // The solution copy is recorded for deletion right away, so Pack's finally block
            // removes it even if a later step throws.
            string strTemporarySln = VersionControlFileCleaner.Clean(Path.Combine(this.WorkingDirectory,
                manifest.Metadata.Id + ".sln"));
            this.TemporaryFiles.Add(strTemporarySln);

            // AddDevFile skips files that do not exist, so a missing solution or missing test
            // configuration files are left out without an error.
            AddDevFile(strTemporarySln, manifestFiles);
            AddDevFile(Path.Combine(WorkingDirectory, manifest.Metadata.Id + ".nocoverage.testrunconfig"),
                manifestFiles);
            AddDevFile(Path.Combine(WorkingDirectory, manifest.Metadata.Id + ".testrunconfig"), manifestFiles);
            AddDevFile(Path.Combine(WorkingDirectory, manifest.Metadata.Id + ".vsmdi"), manifestFiles);

            return manifestFiles;
        }

        /// <summary>
        /// Places the file at the root of "DevContent".
        /// </summary>
        private static void AddDevFile(string strDevFile, List<ManifestFile> manifestFiles)
        {
            AddDevFile(strDevFile, "DevContent" + Path.DirectorySeparatorChar, manifestFiles);
        }

        /// <summary>
        /// Adds one entry only when the file exists on disk. A missing file is skipped without any
        /// message.
        /// </summary>
        private static void AddDevFile(string strDevFile, string strTarget, List<ManifestFile> manifestFiles)
        {
            if (File.Exists(strDevFile))
            {
                manifestFiles.Add(new ManifestFile
                {
                    Source = strDevFile,
                    Target = strTarget
                });
            }
        }
    }
}
