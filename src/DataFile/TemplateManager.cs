/*
 * Finds the XML templates available to a command and presents them through an IOutput. The
 * Templates property builds its list once, on first use. GetDataFileFolders maps each package
 * folder to a package id, every file under that folder's Data/Templates subfolder is parsed by
 * TemplateSerializer and tagged with that id, and the list is cached for the life of the instance.
 * ListTemplates and relative lookups in GetTemplateByFileName use that cache, while
 * ShowTemplateHelp and rooted paths read a file directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using NuGet.Packaging;
using GalmeZo.DataFile.Xml;
using GalmeZo.DataFile.Model;
using GalmeZo.Common;
using GalmeZo.DataFile;

namespace GalmeZo.DataFile
{
    public class TemplateManager
    {
        /// <summary>
        /// Cache behind Templates, where null means not loaded yet. It is assigned only after every
        /// file has been read, so a failed read leaves it null and the next access scans again.
        /// </summary>
        private ICollection<Template> _templates;

        private Command Command { get; set; }
        private IOutput Output { get; set; }
        /// <summary>
        /// Files are not filtered by extension: every file in a Data/Templates folder goes to
        /// TemplateSerializer, and an exception from any one of them ends the scan. The cached list
        /// is never refreshed.
        /// </summary>
        private ICollection<Template> Templates
        {
            get
            {
                if (_templates == null)
                {
                    ICollection<Template> templates = new List<Template>();
                    Dictionary<string, string> dataFileFolders = GetDataFileFolders();
                    foreach (var dataFileFolder in dataFileFolders)
                    {
                        string templatesPath = Path.Combine(dataFileFolder.Key, "Data", "Templates");
                        if (Directory.Exists(templatesPath))
                        {
                            TemplateSerializer serializer = new TemplateSerializer();
                            foreach (string file in Directory.GetFiles(templatesPath))
                            {
                                var t = serializer.Read(file);
                                // PackageId is the folder name for database packages, or the
                                // manifest id for development folders.
                                t.PackageId = dataFileFolder.Value;
                                templates.Add(t);
                            }
                        }
                    }
                    _templates = templates;
                }
                return _templates;
            }
        }

       
        public TemplateManager(Command command, IOutput output)
        {
            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output is null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            this.Command = command;
            this.Output = output;
        }

        public ICollection<Template> GetTemplates()
        {
            return this.Templates;
        }

        public void ListTemplates()
        {
            ICollection<Template> templates = this.GetTemplates();
            this.Output.Print(templates);
        }

        /// <summary>
        /// Reads the given path directly instead of looking it up in the cached list, so no
        /// PackageId is assigned here.
        /// </summary>
        public void ShowTemplateHelp(string strTemplateFilename)
        {
            if (string.IsNullOrEmpty(strTemplateFilename))
                throw new ArgumentException("No template file specified.");

            if (!File.Exists(strTemplateFilename))
                throw new FileNotFoundException($"File '{strTemplateFilename}' not found.");

            TemplateSerializer serializer = new TemplateSerializer();
            Template template = serializer.Read(strTemplateFilename);

            this.Output.Print(template);
        }

        /// <summary>
        /// Returns empty for null. Lines are joined with explicit CRLFs. Each section is preceded
        /// by AppendLine plus another CRLF, which leaves a blank line before the Parameter and Sets
        /// headers.
        /// </summary>
        public static string GetTemplateSummary(Template template)
        {
            if (template is null)
                return string.Empty;

            var output = new StringBuilder();
            output.AppendFormat("Template: {0}", template.Caption);
            output.AppendFormat("\r\nPackage: {0}", template.PackageId ?? "-");
            output.AppendFormat("\r\nType: {0}", template.Type ?? "-");
            output.AppendFormat("\r\nFile: {0}", template.FileName);
            output.AppendFormat("\r\nFile pattern: {0}", template.FilePattern ?? "-");
            if (template.Parameters != null && template.Parameters.Any())
            {
                output.AppendLine();
                output.Append("\r\nParameter:");
                foreach (Parameter parameter in template.Parameters)
                {
                    output.AppendFormat("\r\nCaption: {0}, Name: {1}, Allow multiple: {2}, Default value: {3}", parameter.Caption, parameter.Name, parameter.AllowMultiple, parameter.Value);
                }
            }
            if (template.Sets != null && template.Sets.Any())
            {
                output.AppendLine();
                output.Append("\r\nSets:");
                foreach (TemplateSet tSet in template.Sets)
                {
                    output.AppendFormat("\r\nName: {0}, Filter: {1}, UpdateRule: {2}", tSet.Name, tSet.Filter, tSet.UpdateRule);
                    foreach (TemplateColumn column in tSet.Columns)
                    {
                        output.AppendFormat("\r\nColumn: {0}, UpdateRule: {1}", column.Name, column.UpdateRule);
                    }
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// A rooted path to an existing file is read from disk with an empty PackageId. Anything
        /// else is reduced to its file name and matched case-insensitively against the cached
        /// templates, so 'sub/Orders.xml' finds 'orders.xml' in any package, and the first match in
        /// enumeration order wins. A path ending in a separator has no file name and yields null.
        /// </summary>
        public Template GetTemplateByFileName(string strTemplate)
        {
            if (string.IsNullOrEmpty(strTemplate) == true)
                return null;

            if(Path.IsPathRooted(strTemplate) && File.Exists(strTemplate))
            {
                TemplateSerializer serializer = new TemplateSerializer();
                var t = serializer.Read(strTemplate);
                t.PackageId = string.Empty;
                return t;
            }
            else
            {
                string strFileName = Path.GetFileName(strTemplate);
                if (string.IsNullOrEmpty(strFileName))
                    return null;

                return Templates.FirstOrDefault<Template>(t => t.FileName.Equals(strFileName, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        /// <summary>
        /// Maps folder path to package id. Each direct subfolder of DatabaseDirectory is a package
        /// named after the folder, or 'Unknown' if that name is empty. In development mode, the
        /// existing database directories listed by the manifest are added under its id.
        /// Dictionary.Add throws if a path is already a key.
        /// </summary>
        private Dictionary<string, string> GetDataFileFolders()
        {
            var folders = new Dictionary<string, string>();
            if (Directory.Exists(Command.DatabaseDirectory))
            {
                foreach (string directory in Directory.GetDirectories(Command.DatabaseDirectory))
                {
                    string strPackageId = Path.GetFileName(directory);
                    if (string.IsNullOrEmpty(strPackageId))
                        strPackageId = "Unknown";

                    folders.Add(directory, strPackageId);
                }
            }
            // The single & evaluates ExistsManifestFile even when IsDevelopement is false.
            if (Command.IsDevelopement & ManifestHelper.ExistsManifestFile(Command.WorkingDirectory))
            {
                string strFilename = ManifestHelper.GetManifestFile(Command.WorkingDirectory);
                Manifest manifest = ManifestHelper.GetManifest(strFilename);

                foreach (string directory in ManifestHelper.GetDatabaseDirectories(Command.WorkingDirectory, strFilename))
                {
                    if (Directory.Exists(directory))
                    {
                        folders.Add(directory, manifest.Metadata.Id);
                    }
                }
            }
            return folders;
        }
    }
}
