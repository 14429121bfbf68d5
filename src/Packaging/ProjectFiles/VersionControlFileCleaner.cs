using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GalmeZo.Packaging.ProjectFiles
{
    /// <summary>
    /// Makes temporary copies of project (.csproj) and solution (.sln) files without their
    /// version-control (TFS/SCC) bindings, so that packed sources do not point to a source control
    /// server. The copies keep their file name and live in a folder of their own under the temp
    /// directory.
    /// </summary>
    public static class VersionControlFileCleaner
    {
        private const string TEMPORARY_FOLDER_PREFIX = "GalmeZo_vcs_";

        private static readonly string[] PROJECT_BINDING_ELEMENTS =
        {
            "SccProjectName", "SccLocalPath", "SccAuxPath", "SccProvider"
        };

        private static readonly string[] SOLUTION_BINDING_SECTIONS =
        {
            "TeamFoundationVersionControl", "SourceCodeControl"
        };

        /// <summary>
        /// Returns the path of a cleaned temporary copy of the given project or solution file. For
        /// a file that does not exist, the path of a copy that is not created is returned, so that
        /// callers checking for the file leave it out.
        /// </summary>
        /// <param name="strFile">project or solution file</param>
        /// <returns>path of the temporary copy</returns>
        public static string Clean(string strFile)
        {
            if (String.IsNullOrEmpty(strFile))
            {
                throw new ArgumentNullException(nameof(strFile));
            }

            string strTemporaryDirectory = Path.Combine(Path.GetTempPath(), TEMPORARY_FOLDER_PREFIX + Guid.NewGuid().ToString("N"));
            string strTemporaryFile = Path.Combine(strTemporaryDirectory, Path.GetFileName(strFile));

            if (!File.Exists(strFile))
            {
                return strTemporaryFile;
            }

            // The copy keeps the encoding of the file, with a byte order mark only if it had one.
            byte[] content = File.ReadAllBytes(strFile);
            Encoding encoding;
            string strContent;
            using (var reader = new StreamReader(new MemoryStream(content), new UTF8Encoding(false), true))
            {
                strContent = reader.ReadToEnd();
                encoding = reader.CurrentEncoding;
            }

            string strCleaned = Path.GetExtension(strFile).Equals(".sln", StringComparison.InvariantCultureIgnoreCase)
                ? CleanSolution(strContent)
                : CleanProject(strContent);

            Directory.CreateDirectory(strTemporaryDirectory);
            File.WriteAllText(strTemporaryFile, strCleaned, encoding);

            return strTemporaryFile;
        }

        /// <summary>
        /// Deletes a temporary copy made by <see cref="Clean"/> together with its folder. Other
        /// paths are left alone.
        /// </summary>
        /// <param name="strFile">temporary copy</param>
        public static void RemoveTemporaryFile(string strFile)
        {
            if (String.IsNullOrEmpty(strFile))
            {
                return;
            }

            string strDirectory = Path.GetDirectoryName(Path.GetFullPath(strFile));
            if (String.IsNullOrEmpty(strDirectory) ||
                !Path.GetFileName(strDirectory).StartsWith(TEMPORARY_FOLDER_PREFIX, StringComparison.Ordinal) ||
                !String.Equals(Path.GetDirectoryName(strDirectory), Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar), StringComparison.Ordinal))
            {
                return;
            }

            if (File.Exists(strFile))
            {
                File.SetAttributes(strFile, FileAttributes.Normal);
                File.Delete(strFile);
            }

            if (Directory.Exists(strDirectory) && !Directory.EnumerateFileSystemEntries(strDirectory).Any())
            {
                Directory.Delete(strDirectory);
            }
        }

        private static string CleanProject(string strContent)
        {
            XDocument document = XDocument.Parse(strContent, LoadOptions.PreserveWhitespace);

            var bindings = document.Descendants()
                .Where(e => PROJECT_BINDING_ELEMENTS.Contains(e.Name.LocalName))
                .ToList();
            foreach (var element in bindings)
            {
                // The indentation before the element goes with it, so no blank line is left.
                if (element.PreviousNode is XText whitespace && String.IsNullOrWhiteSpace(whitespace.Value))
                {
                    whitespace.Remove();
                }

                element.Remove();
            }

            // The whitespace after the declaration is kept in the document itself.
            string strDeclaration = document.Declaration != null ? document.Declaration.ToString() : String.Empty;
            return strDeclaration + document.ToString(SaveOptions.DisableFormatting);
        }

        private static string CleanSolution(string strContent)
        {
            // A binding section runs from "GlobalSection(<name>) = ..." to its "EndGlobalSection".
            foreach (var strSection in SOLUTION_BINDING_SECTIONS)
            {
                strContent = Regex.Replace(strContent,
                    @"^[ \t]*GlobalSection\(" + strSection + @"\).*?^[ \t]*EndGlobalSection[ \t]*\r?\n",
                    String.Empty,
                    RegexOptions.Multiline | RegexOptions.Singleline);
            }

            return strContent;
        }
    }
}
