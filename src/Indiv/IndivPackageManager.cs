using GalmeZo.CommandLine;
using GalmeZo.Common;
using GalmeZo.Indiv.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Repository.Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GalmeZo.Indiv
{
    /// <summary>
    /// Manages the individualisations of a web: the customer's own files in the Indiv directory,
    /// grouped into indiv packages (see <see cref="IndivPackageRepository"/>), and their
    /// acceptance marks (*.hash of the standard file beside the indiv file, see <see cref="HashFile"/>).
    /// Paths that are not rooted are taken as relative to the web directory.
    /// </summary>
    public class IndivPackageManager
    {
        private const string INDIV_CONFIG_FILE = "Indiv.config";
        private const string UNKNOWN_INDIV_PACKAGE_ID = "Unknown";

        #region Properties

        private Command Command { get; }
        private IOutput Output { get; }

        #endregion

        #region Constructor

        public IndivPackageManager(Command command, IOutput output)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (output == null) throw new ArgumentNullException(nameof(output));

            Command = command;
            Output = output;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Accepts an individualisation: writes the hash of the standard file beside the indiv file.
        /// Without a standard file, the standard counterpart of the indiv file is taken.
        /// </summary>
        public void AcceptIndividualisation(string strIndivFile, string strStandardFile)
        {
            var indiv = GetIndividualisationToAccept(strIndivFile, strStandardFile, GetAllIndivPackages());

            Command.Progress[ProgressType.Step].Initialize(1);
            Accept(indiv);

            Output.Print(new List<JSONIndivStandardDifference> { JSONIndivStandardDifference.Convert(indiv) });
        }

        /// <summary>
        /// Accepts every individualisation of a JSON file, an array of entries with IndivFile and
        /// StandardFile (as the individualisation states are printed). All entries are checked
        /// before the first hash file is written.
        /// </summary>
        public void AcceptIndividualisations(string strJSONFile)
        {
            if (string.IsNullOrWhiteSpace(strJSONFile)) throw new Exception("No json file specified.");
            if (!File.Exists(strJSONFile)) throw new FileNotFoundException($"JSON file '{strJSONFile}' not found.", strJSONFile);

            JSONIndivStandardDifference[] entries;
            try
            {
                using (var stream = File.OpenRead(strJSONFile))
                {
                    var serializer = new DataContractJsonSerializer(typeof(JSONIndivStandardDifference[]));
                    entries = (JSONIndivStandardDifference[])serializer.ReadObject(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Parsing json file '{strJSONFile}' failed. Reason: {ex.Message}", ex);
            }

            var indivPackages = GetAllIndivPackages();
            var indivs = (entries ?? Array.Empty<JSONIndivStandardDifference>())
                .Select(e => GetIndividualisationToAccept(e?.IndivFile, e?.StandardFile, indivPackages)).ToList();

            Command.Progress[ProgressType.Step].Initialize(indivs.Count);
            foreach (var indiv in indivs)
            {
                Accept(indiv);
            }

            Output.Print(indivs.Select(JSONIndivStandardDifference.Convert).ToList());
        }

        /// <summary>
        /// Withdraws the acceptance of an individualisation: deletes the hash file beside the indiv file.
        /// </summary>
        public void UnacceptIndividualisation(string strIndivFile)
        {
            if (string.IsNullOrWhiteSpace(strIndivFile)) throw new Exception("No indiv file specified.");

            var indiv = GetIndividualisation(strIndivFile, null, GetAllIndivPackages());
            // A hash file left behind by a deleted indiv file can still be removed.
            if (!File.Exists(indiv.IndivFile) && !File.Exists(indiv.HashFile))
                throw new FileNotFoundException($"Indiv file '{indiv.IndivFile}' not found.", indiv.IndivFile);

            if (indiv.NotAccepted)
            {
                Output.Print(OutputLevel.Trace, $"Individualisation '{indiv.Name}' is not accepted.");
            }
            else if (Command.WhatIf)
            {
                Output.Print(OutputLevel.Trace, $"Individualisation '{indiv.Name}' would be unaccepted.");
            }
            else
            {
                HashFile.DeleteHashFile(indiv);
                Output.Print(OutputLevel.Trace, $"Individualisation '{indiv.Name}' unaccepted.");
            }

            Output.Print(new List<JSONIndivStandardDifference> { JSONIndivStandardDifference.Convert(indiv) });
        }

        /// <summary>
        /// Creates the indiv package: its database directory Indiv\Database\&lt;id&gt;, which makes
        /// the package known to the <see cref="IndivPackageRepository"/>.
        /// </summary>
        public void CreateIndivPackage(string strPackageId)
        {
            if (string.IsNullOrWhiteSpace(strPackageId)) throw new Exception("No indiv package id specified.");
            // The id becomes a folder name, so it must not lead out of the indiv database directory.
            if (strPackageId != Path.GetFileName(strPackageId) || strPackageId == "." || strPackageId == "..")
                throw new Exception($"Indiv package id '{strPackageId}' is no valid folder name.");

            var indivPackage = new IndivPackage(strPackageId);
            var strDirectory = IndivPackage.GetDatabaseDirectory(Command, strPackageId);

            if (IndivPackage.ExistsDatabaseDirectory(Command, strPackageId))
            {
                Output.Print(OutputLevel.Trace, $"Indiv package '{strPackageId}' already exists.");
            }
            else if (Command.WhatIf)
            {
                indivPackage.Files = new[] { new IndivFile() { Path = IndivPackage.GetDatabaseRelativeDirectory(strPackageId) } };
                Output.Print(OutputLevel.Trace, $"Indiv package '{strPackageId}' would be created in '{strDirectory}'.");
            }
            else
            {
                indivPackage.EnsureDatabaseDirectory(Command);
                Output.Print(OutputLevel.Trace, $"Indiv package '{strPackageId}' created in '{strDirectory}'.");
            }

            // The package as the repository derives it from the folders (with its dependency on the default package).
            var createdPackage = new IndivPackageRepository(Command).GetIndivPackage(strPackageId);
            Output.Print(new List<IndivPackage> { createdPackage ?? indivPackage });
        }

        /// <summary>
        /// Deletes an indiv package: every folder and file the package consists of, relative to the
        /// web directory. Indiv.config is configuration of the web, not content of a package, and stays.
        /// </summary>
        public void DeleteIndivPackage(string strPackageId)
        {
            if (string.IsNullOrWhiteSpace(strPackageId)) throw new Exception("No indiv package id specified.");

            var indivPackage = new IndivPackageRepository(Command).GetIndivPackage(strPackageId);
            if (indivPackage == null)
                throw new CommandLineException(Result.PackageNotFound, $"Indiv package '{strPackageId}' not found in '{Command.IndivDirectory}'.");

            var paths = indivPackage.Files
                .Select(f => Path.Combine(Command.WebDirectory, f.Path))
                .Where(p => !Path.GetFileName(p).Equals(INDIV_CONFIG_FILE, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The step progress is left as it is: a deploy that uninstalls the package counts its own steps.
            foreach (var strPath in paths)
            {
                if (Command.WhatIf)
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step], $"'{strPath}' would be deleted.");
                    continue;
                }

                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step], $"Deleting '{strPath}'...");
                if (Directory.Exists(strPath))
                {
                    var failedDeletions = DirectoryHelper.DeleteDirectory(strPath, Command, Output);
                    if (failedDeletions.Any())
                        throw new Exception($"Deleting directory '{strPath}' of indiv package '{indivPackage.Id}' failed: {string.Join(", ", failedDeletions)}");
                }
                else if (File.Exists(strPath))
                {
                    File.Delete(strPath);
                }
            }

            Output.Print(Command.WhatIf ? $"Indiv package '{indivPackage.Id}' would be deleted." : $"Indiv package '{indivPackage.Id}' deleted.");
        }

        /// <summary>
        /// Deletes an individualisation with its hash file. A file inside an indiv package's folder
        /// is deleted alone; otherwise the path is taken as relative to the folders of the indiv
        /// packages (Indiv\&lt;id&gt;, Indiv\Database\&lt;id&gt;, Indiv for the default package) and
        /// is deleted from every package that holds it.
        /// </summary>
        public void DeleteIndivFile(string strFile)
        {
            if (string.IsNullOrWhiteSpace(strFile)) throw new Exception("No indiv file specified.");

            var indivPackages = GetAllIndivPackages();
            var files = new List<string>();

            var strPath = GetFullPath(strFile);
            if (File.Exists(strPath) && IsInsideIndivDirectory(strPath))
            {
                files.Add(strPath);
            }
            else if (!Path.IsPathRooted(strFile))
            {
                foreach (var indivPackage in indivPackages)
                {
                    var candidates = GetIndivPackageDirectories(indivPackage.Id)
                        .Select(d => Path.GetFullPath(Path.Combine(d, strFile)))
                        .Where(f => File.Exists(f) && IsInsideIndivDirectory(f) && GetIndivPackageId(f, indivPackages).Equals(indivPackage.Id, StringComparison.OrdinalIgnoreCase));
                    files.AddRange(candidates.Where(f => !files.Contains(f)));
                }
            }

            if (!files.Any())
                throw new FileNotFoundException($"Individualisation '{strFile}' not found in '{Command.IndivDirectory}'.", strFile);

            Command.Progress[ProgressType.Step].Initialize(files.Count);
            foreach (var strIndivFile in files)
            {
                var indiv = new Individualisation(strIndivFile);
                var strName = Path.GetRelativePath(Command.WebDirectory, strIndivFile);
                if (Command.WhatIf)
                {
                    Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step].Increase, $"Individualisation '{strName}' ({GetIndivPackageId(strIndivFile, indivPackages)}) would be deleted.");
                    continue;
                }

                File.Delete(strIndivFile);
                HashFile.DeleteHashFile(indiv);
                Output.Print(OutputLevel.Info, Command.Progress[ProgressType.Step].Increase, $"Individualisation '{strName}' ({GetIndivPackageId(strIndivFile, indivPackages)}) deleted.");
            }
        }

        /// <summary>
        /// Copies the indiv directory into the target directory (the push source when no target is
        /// given), in the form a deploy takes it from a source indiv directory (-sid).
        /// </summary>
        public void PushIndivDirectory(string strDirectory)
        {
            var strTarget = string.IsNullOrWhiteSpace(strDirectory) ? Command.PushRepository : strDirectory;
            if (string.IsNullOrWhiteSpace(strTarget)) throw new Exception("No target directory specified.");
            if (Uri.TryCreate(strTarget, UriKind.Absolute, out var uri) && !uri.IsFile)
                throw new Exception($"Target '{strTarget}' is no directory.");
            // Relative to the web directory, as a source indiv directory of a deploy is.
            strTarget = GetFullPath(strTarget);
            if (IsInsideIndivDirectory(strTarget) || Path.GetRelativePath(Path.GetFullPath(Command.IndivDirectory), strTarget) == ".")
                throw new Exception($"Target directory '{strTarget}' lies in the indiv directory.");
            if (!Directory.Exists(Command.IndivDirectory))
                throw new DirectoryNotFoundException($"Indiv directory '{Command.IndivDirectory}' doesn't exist.");

            var nFiles = Directory.GetFiles(Command.IndivDirectory, "*", SearchOption.AllDirectories).Length;
            if (Command.WhatIf)
            {
                Output.Print($"Indiv directory '{Command.IndivDirectory}' ({nFiles} files) would be copied to '{strTarget}'.");
                return;
            }

            Command.Progress[ProgressType.Step].Initialize(nFiles);
            DirectoryHelper.Copy(Command, Output, Command.IndivDirectory, strTarget);
            Output.Print($"Indiv directory '{Command.IndivDirectory}' ({nFiles} files) copied to '{strTarget}'.");
        }

        /// <summary>
        /// Text of an indiv package for the log, ending with a line break.
        /// </summary>
        public static string GetIndivPackageSummary(IndivPackage package)
        {
            if (package == null) return string.Empty;

            var message = new StringBuilder();
            message.AppendLine($"{package.Id} ({package.Version}): {package.Description}");

            message.AppendLine("  Files:");
            foreach (var file in package.Files ?? Array.Empty<IndivFile>())
            {
                message.AppendLine($"    {file.Path}");
            }
            if (package.Files == null || !package.Files.Any())
            {
                message.AppendLine("    -");
            }

            var dependencies = (package.DependencyGroups ?? Enumerable.Empty<NuGet.Packaging.PackageDependencyGroup>()).SelectMany(g => g.Packages).ToList();
            message.AppendLine("  Dependencies:");
            foreach (var dependency in dependencies)
            {
                message.AppendLine($"    {dependency.Id} {dependency.VersionRange}");
            }
            if (!dependencies.Any())
            {
                message.AppendLine("    -");
            }

            return message.ToString();
        }

        /// <summary>
        /// Text of individualisation states for the log, one entry per individualisation.
        /// </summary>
        public static string GetDifferenceSummary(ICollection<JSONIndivStandardDifference> differences)
        {
            if (differences == null || !differences.Any()) return "No individualisations." + System.Environment.NewLine;

            var message = new StringBuilder();
            foreach (var difference in differences)
            {
                var states = new List<string> { difference.Accepted ? "Accepted" : "Not accepted" };
                if (difference.ChangedStandard) states.Add("standard changed");
                if (difference.WithoutStandard) states.Add("without standard");
                if (difference.Identical) states.Add("identical");

                message.AppendLine($"{difference.Name} ({difference.Type}, {difference.PackageId}): {string.Join(", ", states)}");
                message.AppendLine($"  Indiv file: {difference.IndivFile}");
                message.AppendLine($"  Standard file: {(string.IsNullOrEmpty(difference.StandardFile) ? "-" : difference.StandardFile)}");
            }

            return message.ToString();
        }

        #endregion

        #region Private Methods

        private void Accept(Individualisation indiv)
        {
            if (Command.WhatIf)
            {
                Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Individualisation '{indiv.Name}' would be accepted.");
                return;
            }

            HashFile.WriteHashFile(indiv);
            Output.Print(OutputLevel.Trace, Command.Progress[ProgressType.Step].Increase, $"Individualisation '{indiv.Name}' accepted.");
        }

        /// <summary>
        /// The individualisation with its standard file; both files must exist, since the hash of a
        /// missing standard file would be empty.
        /// </summary>
        private Individualisation GetIndividualisationToAccept(string strIndivFile, string strStandardFile, IList<IndivPackage> indivPackages)
        {
            if (string.IsNullOrWhiteSpace(strIndivFile)) throw new Exception("No indiv file specified.");

            var indiv = GetIndividualisation(strIndivFile, strStandardFile, indivPackages);
            if (!File.Exists(indiv.IndivFile))
                throw new FileNotFoundException($"Indiv file '{indiv.IndivFile}' not found.", indiv.IndivFile);
            if (!IsInsideIndivDirectory(indiv.IndivFile))
                throw new Exception($"Indiv file '{indiv.IndivFile}' is not inside the indiv directory '{Command.IndivDirectory}'.");
            if (string.IsNullOrEmpty(indiv.StandardFile))
                throw new FileNotFoundException($"No standard file found for individualisation '{indiv.Name}'.");
            if (!File.Exists(indiv.StandardFile))
                throw new FileNotFoundException($"Standard file '{indiv.StandardFile}' not found.", indiv.StandardFile);

            return indiv;
        }

        /// <summary>
        /// Describes an indiv file: package, type, name and standard file. The standard file given
        /// wins over the one found for the indiv file.
        /// </summary>
        private Individualisation GetIndividualisation(string strIndivFile, string strStandardFile, IList<IndivPackage> indivPackages)
        {
            var strPath = GetFullPath(strIndivFile);
            var strPackageId = GetIndivPackageId(strPath, indivPackages);

            Individualisation indiv;
            if (strPath.StartsWith(Path.Combine(Command.IndivDatabaseDirectory, strPackageId, "SQL") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // SQL objects are named and matched by the SQL object repository of the installed
                // packages; here the file name stands for the object.
                indiv = new Individualisation(strPath)
                {
                    PackageId = strPackageId,
                    Type = IndivConsts.TYPE_SQLOBJECT,
                    Name = Path.GetFileNameWithoutExtension(strPath)
                };
            }
            else
            {
                indiv = new Individualisation(Command, strPackageId, strPath, null, null, false);
            }

            if (!string.IsNullOrWhiteSpace(strStandardFile))
                indiv.StandardFile = GetFullPath(strStandardFile);

            return indiv;
        }

        /// <summary>
        /// The id of the indiv package a path belongs to: the folder below Indiv\Database, else the
        /// package holding the first folder (or the file) below Indiv; "Unknown" outside (as
        /// <see cref="Individualisation.TryParseIndivPackageId"/> gives).
        /// </summary>
        private string GetIndivPackageId(string strPath, IList<IndivPackage> indivPackages)
        {
            if (!IsInsideIndivDirectory(strPath)) return UNKNOWN_INDIV_PACKAGE_ID;

            var parts = Path.GetRelativePath(Path.GetFullPath(Command.IndivDirectory), Path.GetFullPath(strPath)).Split(Path.DirectorySeparatorChar);
            if (parts.Length > 2 && parts[0].Equals("Database", StringComparison.OrdinalIgnoreCase))
                return parts[1];

            var strIndivPath = Path.Combine(IndivPackage.DEFAULT_INDIV_PACKAGE_ID, parts[0]);
            var indivPackage = indivPackages.FirstOrDefault(p => p.Files != null && p.Files.Any(f => f.Path.Equals(strIndivPath, StringComparison.OrdinalIgnoreCase)));

            return indivPackage?.Id ?? UNKNOWN_INDIV_PACKAGE_ID;
        }

        /// <summary>
        /// The folders an indiv package's files lie in: Indiv (default package) or Indiv\&lt;id&gt;,
        /// and Indiv\Database\&lt;id&gt;.
        /// </summary>
        private IEnumerable<string> GetIndivPackageDirectories(string strPackageId)
        {
            yield return strPackageId.Equals(IndivPackage.DEFAULT_INDIV_PACKAGE_ID, StringComparison.OrdinalIgnoreCase)
                ? Command.IndivDirectory
                : Path.Combine(Command.IndivDirectory, strPackageId);
            yield return IndivPackage.GetDatabaseDirectory(Command, strPackageId);
        }

        private List<IndivPackage> GetAllIndivPackages()
        {
            return new IndivPackageRepository(Command).GetAllIndivPackages();
        }

        private string GetFullPath(string strPath)
        {
            return Path.GetFullPath(Path.IsPathRooted(strPath) ? strPath : Path.Combine(Command.WebDirectory, strPath));
        }

        private bool IsInsideIndivDirectory(string strPath)
        {
            var strRelativePath = Path.GetRelativePath(Path.GetFullPath(Command.IndivDirectory), Path.GetFullPath(strPath));
            return strRelativePath != "." && !strRelativePath.StartsWith("..") && !Path.IsPathRooted(strRelativePath);
        }

        #endregion
    }
}
