/*
 * Reads, builds, resolves and writes a JSON licence file, by default licence.json in the command's
 * working directory, that lists packages by id, version and configuration (Local, Release or
 * Debug). Input arrives as a licence file, raw licence JSON or a manifest path. ParseLicence
 * deserializes it with DataContractJsonSerializer, and SaveLicence writes it back through
 * LicenceToString. A manifest adds one Local entry whose version may be the '#' placeholder;
 * GetResolvedLicence later adds the manifest's first dependency group and replaces placeholders
 * through ResolveVersions. Command supplies the working directory, the WhatIf switch that
 * suppresses writes and deletes, and the development switch that gates manifest fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using GalmeZo.Output.JSON;
using System.Runtime.Serialization.Json;
using System.Text;
using GalmeZo.Repository.Common;

namespace GalmeZo.License
{
    public class LicenceManager
    {
        public const string DEBUG_SUFFIX = "-d";
        /// <summary>
        /// Wildcard version. ParseLicence turns it into an empty string on load, so in parsed
        /// licences an unpinned version is an empty Version.
        /// </summary>
        public const string LATEST_VERSION = "*";
        /// <summary>
        /// Placeholder written for the manifest's own Local entry when it is not resolved.
        /// ResolveVersions replaces it with the manifest version for Local entries, or with the
        /// matching dependency's lower bound; for example, '#' with manifest version 2.1.0 becomes
        /// '2.1.0'.
        /// </summary>
        public const string CURRENT_MANIFEST_VERSION = "#";
        /// <summary>
        /// Fills Product and Release of an empty licence.
        /// </summary>
        private const string NAME_UNKNOWN = "Unknown";

        private Command Command { get; }
        private IOutput Output { get; }

        /// <summary>
        /// Default licence location. LoadLicence(DirectoryInfo) looks for the same file name, so
        /// loading and the save default point at the same file.
        /// </summary>
        private string LicenceFilePath => Path.Combine(Command.WorkingDirectory, "licence.json");

        public LicenceManager(Command command, IOutput output)
        {
            // Both dependencies are checked here so that later methods can use Command and Output
            // without null checks.
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            Command = command;
            Output = output ?? throw new ArgumentNullException(nameof(output));
        }

        /// <summary>
        /// Update an existing license or creates a new one.
        /// </summary>
        /// <param name="strInput">Must contain one of following inputs:<br></br>
        /// 1) Path to manifest file -> Manifest<br/>
        /// 2) Content of a manifest file -> Manifest<br/>
        /// 3) Content of a licence with all available packages. Will be completed with local manifest file.<br/>
        /// </param>
        /// <param name="strLicenceFilename"></param>
        public void CreateAndSaveLicence(string strInput, string strLicenceFilename)
        {
            // With no input, the working directory's manifest file is used instead. If there is
            // none either, the empty placeholder licence is saved.
            if (string.IsNullOrEmpty(strInput) && ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
            {
                strInput = ManifestHelper.GetManifestFile(Command.WorkingDirectory);
            }

            // Create an empty licence.
            JSONLicence licence = CreateEmptyLicence();

            if (!string.IsNullOrEmpty(strInput))
            {
                // An existing path is accepted only as a manifest: a licence file path fails the
                // manifest check and throws, while any string that is not a path falls through to
                // JSON parsing.
                if (File.Exists(strInput))
                {
                    // strInput ist maybe a valid path to a specific manifest file.
                    if (!ManifestHelper.IsManifestFile(strInput))
                    {
                        throw new Exception("No valid manifest file: '" + strInput + "'.");
                    }

                    Output.Print("Using manifest file '" + strInput + "' for creating licence.");
                    NuGet.Packaging.Manifest manifest = ManifestHelper.GetManifest(strInput);

                    // bResolved is false, so the Local entry gets the '#' placeholder rather than
                    // a concrete version.
                    List<JSONPackage> references = new List<JSONPackage>(licence.Packages);
                    AddManifestPackageToLicence(references, manifest, false);

                    licence.Packages = references.ToArray();
                }
                else
                {
                    // strInput must contain json content.
                    Output.Print("Using content '" + strInput + "' for creating licence.");
                    // JSON input replaces the empty licence entirely. ParseLicence throws on
                    // invalid JSON, so nothing is saved in that case.
                    licence = ParseLicence(strInput);
                }
            }

            var licenceFilename = string.IsNullOrWhiteSpace(strLicenceFilename) ? LicenceFilePath : strLicenceFilename;
            SaveLicence(licenceFilename, licence);
            // Under WhatIf, SaveLicence skips the write, so only a would-succeed message is
            // printed.
            Output.Print(Command.WhatIf ? "Creating licence file '" + licenceFilename + "' should be OK." : "Created licence file " + licenceFilename + ".");
        }

        public void PrintLicence(string strInput)
        {
            JSONLicence licence;

            // With no input, a missing licence.json yields null and the exception below.
            if (string.IsNullOrEmpty(strInput))
            {
                licence = LoadLicence(new DirectoryInfo(Command.WorkingDirectory));
            }
            else
            {
                // An existing licence file takes priority over the given input, so the input (a
                // licence file or licence JSON) is read only when the file is absent.
                licence = ExistsLicenceFile() ? LoadLicence() : ParseLicence(File.Exists(strInput) ? File.ReadAllText(strInput) : strInput);
            }

            if (licence == null)
            {
                throw new Exception("No licence found.");
            }

            // The cast makes the call bind to the Print overload that takes an ILicence, instead
            // of the string form used for messages.
            Output.Print((ILicence)licence);
        }

        /// <summary>
        /// Parse a given input and resolves output content to 'real' licence output with all required packages.<br/>
        /// <br/>
        /// Received input is validated by: <br/>
        /// - existing local manifest files<br/>
        /// - local packages which are located in directory 'packages' in top-level directory of locale package source directory<br/>
        /// </summary>
        /// <param name="strInput">Content of a json file.<br/></param>
        public ILicence GetResolvedLicence(string strInput)
        {
            // Null here means either there is no licence.json (empty input) or a manifest path was
            // given. Invalid JSON throws instead of returning null.
            ILicence licence = GetLicence(strInput);

            // Only a licence with packages is resolved. Without a Local entry the manifest is
            // null, both helpers return unchanged, and the packages stay as parsed.
            if (licence?.Packages != null && licence.Packages.Any())
            {
                // Get manifest of local package which is marked with configuration "Local"
                NuGet.Packaging.Manifest manifest = GetManifestFromLocalConfiguration(licence);

                // Add manifest package and its references (the local packages).
                AddManifestPackageAndReferences(licence, manifest);

                // Resolve version properties of references.
                ResolveVersions(licence, manifest);
            }

            // Fallback that builds the licence straight from a manifest: the given path, or the
            // working directory's manifest when the input was empty.
            if (licence == null)
            {
                if (string.IsNullOrEmpty(strInput) && ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
                {
                    strInput = ManifestHelper.GetManifestFile(Command.WorkingDirectory);
                }

                if (!string.IsNullOrEmpty(strInput) && ManifestHelper.IsManifestFile(strInput))
                {
                    // Only for development environments.
                    if (Command.IsDevelopement)
                    {
                        NuGet.Packaging.Manifest manifest = ManifestHelper.GetManifest(strInput);
                        licence = CreateResolvedLicence(manifest);
                    }
                    else
                    {
                        // Outside development, a manifest-only setup is an error rather than
                        // silently producing an empty licence.
                        throw new Exception("Manifest files are only supported in development environments.");
                    }
                }
            }

            // Callers never receive null from here; with no source at all, the placeholder licence
            // with no packages is returned.
            return licence ?? CreateEmptyLicence();
        }

        public ILicence GetLicence()
        {
            return GetLicence(null);
        }

        /// <summary>
        /// Gets the current licenceJSON or a newly created one.
        /// </summary>
        /// <param name="strInput">Content of a json file.<br/></param>
        /// <returns></returns>
        public ILicence GetLicence(string strInput)
        {
            // Empty input reads licence.json from the working directory and returns null when the
            // file is absent.
            if (string.IsNullOrEmpty(strInput))
            {
                return LoadLicence(new DirectoryInfo(Command.WorkingDirectory));
            }

            if (File.Exists(strInput))
            {
                // License input is maybe a path to a specific manifest file.
                // Note: will be handled in GetResolvedLicence if returned null.
                if (ManifestHelper.IsManifestFile(strInput))
                {
                    return null;
                }

                // Just use the content of the file.
                string strContent = File.ReadAllText(strInput);
                return ParseLicence(strContent);
            }

            return ParseLicence(strInput);
        }

        public ILicence CreateLicence(ICollection<IPackage> packages)
        {
            // Null or empty input returns null rather than an empty licence.
            if (packages == null || !packages.Any())
            {
                return null;
            }

            JSONLicence licence = CreateEmptyLicence();

            // Every package is recorded as Release whatever its version;
            // CreateLicenceFromInstalledPackages instead marks debug versions as Debug.
            List<JSONPackage> references = packages.Select(p => new JSONPackage { Id = p.Id, Version = p.Version.ToString(), Configuration = "Release" }).ToList();

            licence.Packages = references.ToArray();
            return licence;
        }

        public ILicence CreateLicenceFromInstalledPackages()
        {
            // Create an empty licence, add actual Manifest entry.
            ILicence licence = CreateEmptyLicenceWithLocalPackage(true);

            // The packages returned by the local repository are appended after the Local entry, if
            // there is one.
            var repository = new LocalRepository(Command, null);
            var packages = repository.GetPackages().ToList();
            // references starts as a copy of the Local entry (when present). Each installed
            // package is then appended, with Configuration set to Debug when PackageVersion
            // reports a debug version and Release otherwise.
            var references = new List<JSONPackage>(licence.Packages);

            //Add each package from packages directory (parsing package versions).
            references.AddRange(packages.Select(p => new JSONPackage { Id = p.Id, Version = p.Version?.ToString(), Configuration = new GalmeZo.Common.PackageVersion(p.Version?.ToString()).DebugVersion ? "Debug" : "Release" }).ToList());

            // With a Local entry, installed packages sharing an id already in the list (ignoring
            // case) are dropped, including repeats among installed packages, because the list
            // grows as it is scanned. Without one, the installed list is taken as is, duplicates
            // included.
            if (licence.Packages != null && licence.Packages.Any())
            {
                // Only add package if it isn't already set in local configuration.
                List<JSONPackage> all = new List<JSONPackage>(licence.Packages);
                foreach (JSONPackage package in references.ToArray())
                {
                    if (all.FirstOrDefault(p => p.Id.Equals(package.Id, StringComparison.InvariantCultureIgnoreCase)) == null)
                    {
                        all.Add(package);
                    }
                }

                licence.Packages = all.ToArray();
            }
            else
            {
                licence.Packages = references.ToArray();
            }

            return licence;
        }

        /// <summary>
        /// Renders plain text for display: three header lines, then one line per package. A null
        /// licence gives an empty string.
        /// </summary>
        public static string GetLicenceSummary(ILicence license)
        {
            if (license == null)
            {
                return string.Empty;
            }
            StringBuilder output = new StringBuilder();

            output.AppendLine("Customer Id: " + license.CustomerId);
            output.AppendLine("Product: " + license.Product);
            output.AppendLine("Release: " + license.Release);

            // The leading CRLF leaves a blank line before the package list.
            output.AppendLine("\r\nPackages:");
            if (license.Packages.Any())
            {
                foreach (var package in license.Packages)
                {
                    output.AppendLine("Id: " + package.Id + ", Version: " + package.Version);
                }
            }

            return output.ToString();
        }

        public void UpdateLicence(ILicence licence)
        {
            // Always writes to the default licence.json. Unlike the string overload, it never
            // deletes the file.
            if (licence == null)
            {
                throw new ArgumentException("No licence specified");
            }
            SaveLicence(LicenceFilePath, licence);
        }

        public void UpdateLicence(string strJSONContent, String strLicenceFilename)
        {
            if (string.IsNullOrWhiteSpace(strJSONContent))
            {
                throw new ArgumentException("JSON input must be specified.");
            }

            JSONLicence licence;
            try
            {
                // Deserializes directly rather than through ParseLicence, so surrounding quotes
                // are not trimmed and '*' versions are stored as written.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONLicence));
                    licence = (JSONLicence)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Parsing JSON failed. Reason: " + ex.Message + ", JSON-Input: " + strJSONContent, ex);
            }

            // DeleteLicenceFile checks the default licence.json path, not strLicenceFilename. When
            // every package is Local, or there are none, that file is removed and nothing is
            // saved; for example, a licence holding a single Local package leaves no licence file.
            if (!DeleteLicenceFile(LicenceFilePath, licence))
            {
                var licenceFilename = string.IsNullOrWhiteSpace(strLicenceFilename) ? LicenceFilePath : strLicenceFilename;
                SaveLicence(licenceFilename, licence);
                Output.Print(Command.WhatIf ? "Updating licence file '" + licenceFilename + "' should be OK." : "Updated licence file " + licenceFilename + ".");
            }
        }

        /// <summary>
        /// Gets the manifest of the local package from given licence or null if no package is marked with configuration 'Local'.
        /// </summary>
        public NuGet.Packaging.Manifest GetManifestFromLocalConfiguration(ILicence licence)
        {
            if (licence == null)
            {
                throw new ArgumentNullException(nameof(licence));
            }

            if (licence.Packages == null || !licence.Packages.Any())
            {
                return null;
            }

            // Configuration is compared case-sensitively here, while DeleteLicenceFile and
            // ResolveVersions ignore case, so this method does not treat 'local' as the local
            // package.
            if (licence.Packages.Count(p => p.Configuration == "Local") > 1)
            {
                throw new Exception("Only one package is allowed to marked with configuration 'Local'.");
            }

            JSONPackage package = licence.Packages.FirstOrDefault(p => p.Configuration == "Local");
            if (package == null)
            {
                return null;
            }

            // Check for local manifest file. Note: This is necessary because we do not have a
            // concrete version of the local package we can calculate.            
            if (!ManifestHelper.ExistsManifestFile(Command.WorkingDirectory, package.Id))
            {
                throw new Exception("Manifest file not found for local package '" + package.Id + "'.");
            }

            // The manifest is looked up by the Local package's id in the working directory.
            return ManifestHelper.GetManifest(ManifestHelper.GetManifestFile(Command.WorkingDirectory, package.Id));
        }

        public static string LicenceToString(ILicence licence)
        {
            if (licence == null)
            {
                throw new ArgumentNullException(nameof(licence));
            }

            string licenceText;
            using (MemoryStream stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(JSONLicence));
                // The serializer is built for JSONLicence, so the given ILicence must be that
                // concrete type for WriteObject to accept it.
                serializer.WriteObject(stream, licence);
                stream.Flush();
                // Rewinding is required before reading back; otherwise ReadToEnd would start at
                // the end of the stream and return an empty string.
                stream.Position = 0;

                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    licenceText = reader.ReadToEnd();
                    // DataContractJsonSerializer escapes '/' as '\/'; undoing it keeps paths
                    // readable, so 'a\/b' becomes 'a/b'.
                    licenceText = licenceText.Replace("\\/", "/");
                }
            }
            return licenceText;
        }

        public bool IsValidLicenceJSON(string strJSONContent)
        {
            if (string.IsNullOrWhiteSpace(strJSONContent))
            {
                return false;
            }

            // TryParse swallows parse exceptions, so this reports false instead of throwing.
            return TryParse(strJSONContent, out _);
        }

        /// <summary>
        /// bResolved chooses between the manifest's concrete version and the '#' placeholder for
        /// the Local entry. Nothing is added outside development or when the working directory has
        /// no manifest.
        /// </summary>
        private ILicence CreateEmptyLicenceWithLocalPackage(bool bResolved)
        {
            ILicence licence = CreateEmptyLicence();

            if (Command.IsDevelopement && ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
            {
                NuGet.Packaging.Manifest manifest = ManifestHelper.GetManifest(ManifestHelper.GetManifestFile(Command.WorkingDirectory));

                // Add local package to licence.
                List<JSONPackage> references = new List<JSONPackage>(licence.Packages);
                AddManifestPackageToLicence(references, manifest, bResolved);
                licence.Packages = references.ToArray();
            }

            return licence;
        }

        private JSONLicence CreateEmptyLicence()
        {
            // Packages starts as an empty array, not null, so callers can copy it into a List and
            // call Any() on it.
            JSONLicence licence = new JSONLicence
            {
                CustomerId = "0",
                Product = NAME_UNKNOWN,
                Release = NAME_UNKNOWN,
                Packages = new JSONPackage[0]
            };

            return licence;
        }

        /// <summary>
        /// Runs the same resolution steps as GetResolvedLicence but starts from an empty licence,
        /// so the result holds only the manifest's Local entry and its first dependency group.
        /// </summary>
        private JSONLicence CreateResolvedLicence(NuGet.Packaging.Manifest manifest)
        {
            if (manifest == null)
            {
                throw new ArgumentNullException(nameof(manifest));
            }

            JSONLicence licence = CreateEmptyLicence();

            // Add manifest package to licence.
            AddManifestPackageAndReferences(licence, manifest);

            // Resolve otherwise empty versions of references.
            ResolveVersions(licence, manifest);

            return licence;
        }

        /// <summary>
        /// Deletes a given licence file in case a local package is given in content.
        /// 
        /// The licence file isn't needed any longer in case any package is marked with configuration 'Local'.
        /// </summary>
        private bool DeleteLicenceFile(string strLicenceFile, JSONLicence licence)
        {
            if (string.IsNullOrEmpty(strLicenceFile) || licence == null)
            {
                return false;
            }

            // True when there are no packages or every package is Local, ignoring case. For
            // example, packages [Local, Release] give 1 against 2, which is false, so the file is
            // kept and the caller rewrites it.
            bool result = (licence.Packages != null && licence.Packages.Any())
                ? licence.Packages.Where(p => !string.IsNullOrEmpty(p.Configuration) && p.Configuration.Equals("Local", StringComparison.InvariantCultureIgnoreCase)).Count() == licence.Packages.Length
                : true;

            if (result)
            {
                // Under WhatIf only a notice is printed, yet true is still returned, so the caller
                // skips saving.
                if (Command.WhatIf)
                {
                    Output.Print("Licence file '" + strLicenceFile + "' isn't needed any longer and will be deleted.");
                }
                else
                {
                    File.Delete(strLicenceFile);
                }
            }

            return result;
        }

        private JSONLicence LoadLicence()
        {
            // Unlike LoadLicence(DirectoryInfo), a missing file is an error here; PrintLicence
            // calls this only after ExistsLicenceFile returns true.
            if (!File.Exists(LicenceFilePath))
            {
                throw new FileNotFoundException(LicenceFilePath);
            }

            string content = File.ReadAllText(LicenceFilePath);
            return ParseLicence(content);
        }

        private JSONLicence LoadLicence(DirectoryInfo dir)
        {
            if (dir == null)
            {
                throw new ArgumentNullException(nameof(dir));
            }
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(dir.FullName);
            }

            // A name without wildcards matches licence.json in this directory only. No match
            // returns null so that callers can fall back.
            string[] licenceFiles = Directory.GetFiles(dir.FullName, "licence.json");
            if (licenceFiles.Length == 0)
            {
                return null;
            }

            string content = File.ReadAllText(licenceFiles[0]);
            return ParseLicence(content);
        }

        private bool ExistsLicenceFile()
        {
            return File.Exists(LicenceFilePath);
        }

        private bool TryParse(string strJSONContent, out ILicence licence)
        {
            try
            {
                licence = ParseLicence(strJSONContent);
                // ParseLicence returns null only for empty input, which is reported as false, the
                // same as a parse failure.
                if (licence != null)
                {
                    return true;
                }
            }
            catch
            {
                // Ignore errors here.
            }
            licence = null;
            return false;
        }

        private JSONLicence ParseLicence(string strJSONContent)
        {
            if (string.IsNullOrEmpty(strJSONContent))
            {
                return null;
            }

            // Remove quotes from content.
            if (strJSONContent.StartsWith("\""))
            {
                strJSONContent = strJSONContent.Trim('"');
            }

            JSONLicence licence;
            try
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONLicence));
                    licence = (JSONLicence)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                // The raw input is included in the message to show what failed to parse.
                throw new Exception("Parsing licence content failed. Reason: " + ex.Message + ", JSON-Input: " + strJSONContent, ex);
            }

            // Fix references with version '*'.
            foreach (var reference in licence.Packages)
            {
                // After this loop, an unpinned version in a parsed licence is the empty string
                // rather than '*'.
                if (reference.Version == LATEST_VERSION)
                {
                    reference.Version = string.Empty;
                }
            }

            return licence;
        }

        /// <summary>
        /// Adds manifest package and its references in manifest package.
        /// </summary>
        private void AddManifestPackageAndReferences(ILicence licence, NuGet.Packaging.Manifest manifest)
        {
            // Needs an existing package array. A null manifest, which
            // GetManifestFromLocalConfiguration returns when there is no Local entry, leaves the
            // licence untouched.
            if (licence?.Packages == null || manifest == null)
            {
                return;
            }

            // Get existing packages.
            List<JSONPackage> references = new List<JSONPackage>(licence.Packages);

            // Add local package alias.
            AddManifestPackageToLicence(references, manifest, false);

            // Add references of manifest.
            if (!manifest.Metadata.DependencyGroups.Any() || !manifest.Metadata.DependencyGroups.First().Packages.Any())
            {
                // When there is no dependency group, or the first one is empty, only the Local
                // entry is added.
                licence.Packages = references.ToArray();
                return;
            }

            // Add each dependency as loose version.
            foreach (var dependency in manifest.Metadata.DependencyGroups.First().Packages)
            {
                // Entries already in the licence take precedence, matched by id ignoring case. New
                // entries take the range's lower bound as a Release version.
                if (references.FirstOrDefault(p => p.Id.Equals(dependency.Id, StringComparison.InvariantCultureIgnoreCase)) == null)
                {
                    references.Add(new JSONPackage { Id = dependency.Id, Version = dependency.VersionRange.MinVersion.ToString(), Configuration = "Release" });
                }
            }

            licence.Packages = references.ToArray();
        }

        /// <summary>
        /// Resolves versions of a list of package references with version at newest supported version (should be the dependency from manifest).
        /// 
        /// Note: Local packages are set to the verson of given package version.
        /// </summary>
        private void ResolveVersions(ILicence licence, NuGet.Packaging.Manifest manifest)
        {
            if (licence?.Packages == null || !licence.Packages.Any() || manifest == null)
            {
                return;
            }

            List<JSONPackage> references = new List<JSONPackage>(licence.Packages);
            // Stays empty when the manifest lists no dependencies; then only Local entries can get
            // a version.
            List<NuGet.Packaging.Core.PackageDependency> dependencies = new List<NuGet.Packaging.Core.PackageDependency>();

            //Note: Manifest contains all references within first group.
            if (manifest.Metadata.DependencyGroups.Any() && manifest.Metadata.DependencyGroups.First().Packages.Any())
            {
                dependencies = manifest.Metadata.DependencyGroups.First().Packages.ToList();
            }

            // Entries are updated in place, because the list holds the same objects as
            // licence.Packages.
            foreach (JSONPackage reference in references)
            {
                string version = null;
                // A Local entry always resolves to the manifest's own version; other entries look
                // up their id in the dependencies.
                if (string.Equals(reference.Configuration, "Local", StringComparison.InvariantCultureIgnoreCase))
                {
                    version = manifest.Metadata.Version.ToString();
                }
                else if (dependencies.Any())
                {
                    // Takes the lower bound of the range: "[1.2.0, 2.0.0)" resolves to "1.2.0".
                    version = dependencies.FirstOrDefault(x => x.Id.Equals(reference.Id, StringComparison.InvariantCultureIgnoreCase))?.VersionRange.MinVersion?.ToString();
                }

                // No match means no known version, so the entry is left as it is.
                if (string.IsNullOrEmpty(version))
                {
                    continue;
                }

                // Only the '#' placeholder is replaced. For example, a Release entry 'Lib' with
                // version '#' and dependency 'Lib [1.2.0, )' becomes '1.2.0', while an entry with
                // '3.0.1' is kept unchanged.
                switch (reference.Version)
                {
                    case CURRENT_MANIFEST_VERSION:
                        {
                            // Version is a placeholder for the version of the given manifest.
                            reference.Version = version;
                            break;
                        }
                    case LATEST_VERSION:
                    case "": // just a fallback
                        {
                            // Version isn't set -> keep it empty.
                            reference.Version = string.Empty;
                            break;
                        }
                    default:
                        {
                            // Ignore concrete packages, just resolve aliases.
                            break;
                        }
                }
            }

            licence.Packages = references.ToArray();
        }

        private void AddManifestPackageToLicence(List<JSONPackage> references, NuGet.Packaging.Manifest manifest, bool bResolved)
        {
            if (references == null || manifest == null)
            {
                return;
            }

            // The manifest's id is matched exactly, letter case included. An existing entry with
            // that id keeps its version and configuration.
            if (references.FirstOrDefault(p => p.Id == manifest.Metadata.Id) == null)
            {
                references.Add(new JSONPackage
                {
                    Id = manifest.Metadata.Id,
                    Version = bResolved ? manifest.Metadata.Version.ToString() : CURRENT_MANIFEST_VERSION,
                    Configuration = "Local"
                });
            }
        }

        private void SaveLicence(string strLicenceFile, ILicence licence)
        {
            if (string.IsNullOrEmpty(strLicenceFile))
            {
                throw new ArgumentNullException(nameof(strLicenceFile));
            }

            if (licence == null)
            {
                throw new ArgumentNullException(nameof(licence));
            }

            // Serializing first means a licence that cannot be serialized fails before the file is
            // touched.
            string licenceText = LicenceToString(licence);

            try
            {
                //Check for any existing changes.
                if (File.Exists(strLicenceFile))
                {
                    string oldLicence = File.ReadAllText(strLicenceFile);
                    // Unchanged content, compared ignoring case, skips the write, so a file that
                    // differs only in letter case is left as is.
                    if (string.Equals(oldLicence, licenceText, StringComparison.InvariantCultureIgnoreCase))
                    {
                        return;
                    }
                }

                // Under WhatIf the file is never written, but the comparison above still runs.
                if (!Command.WhatIf)
                {
                    // Write result in licence file.
                    File.WriteAllText(strLicenceFile, licenceText);
                }
            }
            catch (Exception ex)
            {
                // Errors from reading, comparing and writing are all wrapped with the target path.
                throw new Exception("Saving licence file '" + strLicenceFile + "' failed. Reason: " + ex.Message, ex);
            }
        }
    }
}
