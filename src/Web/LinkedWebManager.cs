/*
 * Builds and removes a directory whose top-level entries are filesystem links to the
 * subdirectories and files of another directory. Relative paths are resolved against the command's
 * working directory. Creation and removal use the same filtered top-level listing, which skips a
 * subdirectory named Indiv and any app.config or web.config file, ignoring case. With WhatIf set,
 * each operation only prints the counts it would act on and changes nothing. Removal deletes only
 * entries for which FileSystemLinkHelper.Exists returns true, then deletes the directory itself
 * only if nothing is left in it.
 */
using GalmeZo.Common;
using GalmeZo.Web.FileSystem;
using System;
using System.IO;
using System.Linq;

namespace GalmeZo.Web
{
    public class LinkedWebManager
    {
        private String WorkingDirectory { get; }
        private IOutput Output { get; }
        private Boolean WhatIf { get; }

        /// <summary>
        /// Working directory and WhatIf are read from the command once here, so every later call
        /// uses these values.
        /// </summary>
        public LinkedWebManager(Command command, IOutput output)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            if (output == null)
                throw new ArgumentNullException("output");

            this.WorkingDirectory = command.WorkingDirectory;
            this.Output = output;
            this.WhatIf = command.WhatIf;
        }

        /// <summary>
        /// With working directory C:\sites, the arguments "site2" and "site1" resolve to
        /// C:\sites\site2 and C:\sites\site1. The source must exist. The target is created if
        /// missing. Each link is named after its source entry: first one per listed subdirectory,
        /// then one per listed file.
        /// </summary>
        public void CreateLinkedWeb(String strLinkedWeb, String strOrigWeb)
        {
            if (String.IsNullOrEmpty(strLinkedWeb))
                throw new ArgumentNullException("strLinkedWeb");

            if (String.IsNullOrEmpty(strOrigWeb))
                throw new ArgumentNullException("strOrigWeb");

            if (!Path.IsPathRooted(strLinkedWeb))
                strLinkedWeb = Path.Combine(this.WorkingDirectory, strLinkedWeb);

            if (!Path.IsPathRooted(strOrigWeb))
                strOrigWeb = Path.Combine(this.WorkingDirectory, strOrigWeb);

            if (!Directory.Exists(strOrigWeb))
                throw new Exception(String.Concat("Directory '", strOrigWeb, "' doesn't exist."));

            // Listing happens before the WhatIf check, so the preview counts are the same entries
            // a real run would link.
            String[] astrOrigDirectories = LinkedWebManager.GetDirectories(strOrigWeb);
            String[] astrOrigFiles = LinkedWebManager.GetFiles(strOrigWeb);

            if (this.WhatIf)
            {
                this.Output.Print($"Creating linked web '{strLinkedWeb}' for directory '{strOrigWeb}' would create {astrOrigDirectories.Length} directory-links and {astrOrigFiles.Length} file-links.");
            }
            else
            {
                this.Output.Print($"Creating linked web '{strLinkedWeb}' for directory '{strOrigWeb}': {astrOrigDirectories.Length} directory-links, {astrOrigFiles.Length} file-links.");

                // An existing target directory is reused rather than treated as an error.
                if (!Directory.Exists(strLinkedWeb))
                {
                    Directory.CreateDirectory(strLinkedWeb);
                    this.Output.Print(OutputLevel.Trace, "Directory '" + strLinkedWeb + "' created.");
                }
                else
                    this.Output.Print(OutputLevel.Trace, "Directory '" + strLinkedWeb + "' already exists.");

                foreach (String strOrigDirectory in astrOrigDirectories)
                {
                    DirectoryInfo oDirectoryInfo = new DirectoryInfo(strOrigDirectory);
                    FileSystemLinkHelper.CreateDirectoryLink(Path.Combine(strLinkedWeb, oDirectoryInfo.Name), strOrigDirectory);
                    this.Output.Print(OutputLevel.Trace, "Directory-Link '" + strOrigDirectory + "' created.");
                }

                foreach (String strOrigFile in astrOrigFiles)
                {
                    String strFileName = Path.GetFileName(strOrigFile);

                    // An empty name would make the link path equal the target directory itself, so
                    // such entries are skipped.
                    if (!String.IsNullOrEmpty(strFileName))
                    {
                        FileSystemLinkHelper.CreateFileLink(Path.Combine(strLinkedWeb, strFileName), strOrigFile);
                        this.Output.Print(OutputLevel.Trace, "File-Link '" + strOrigFile + "' created.");
                    }
                }

                this.Output.Print("Successfully created linked web '" + strLinkedWeb + "'.");
            }
        }

        /// <summary>
        /// Only top-level entries are examined. They are filtered exactly as in CreateLinkedWeb, so
        /// an Indiv subdirectory and config files inside the target are never deleted here.
        /// </summary>
        public void RemoveLinkedWeb(String strLinkedWeb)
        {
            if (String.IsNullOrEmpty(strLinkedWeb))
                throw new ArgumentNullException("strLinkedWeb");

            if (!Path.IsPathRooted(strLinkedWeb))
                strLinkedWeb = Path.Combine(this.WorkingDirectory, strLinkedWeb);

            if (!Directory.Exists(strLinkedWeb))
                throw new Exception(String.Concat("Directory '", strLinkedWeb, "' doesn't exist."));

            String[] astrExistingDirectories = LinkedWebManager.GetDirectories(strLinkedWeb);
            String[] astrExistingFiles = LinkedWebManager.GetFiles(strLinkedWeb);

            if (this.WhatIf)
            {
                this.Output.Print(String.Format("Removing linked web '{0}' would remove {1} directory-links and {2} file-links.", strLinkedWeb, astrExistingDirectories.Length, astrExistingFiles.Length));
            }
            else
            {
                this.Output.Print(String.Format("Removing linked web '{0}': {1} directory-links, {2} file-links.", strLinkedWeb, astrExistingDirectories.Length, astrExistingFiles.Length));

                foreach (String strDirectory in astrExistingDirectories)
                {
                    // Entries for which the check fails, such as ordinary folders or files placed
                    // there by hand, are left in place.
                    if (FileSystemLinkHelper.Exists(strDirectory))
                    {
                        Directory.Delete(strDirectory);
                        this.Output.Print(OutputLevel.Trace, "Directory-Link '" + strDirectory + "' removed.");
                    }
                }

                foreach (String strFile in astrExistingFiles)
                {
                    if (FileSystemLinkHelper.Exists(strFile))
                    {
                        File.Delete(strFile);
                        this.Output.Print(OutputLevel.Trace, "File-link '" + strFile + "' removed.");
                    }
                }

                // The directory is listed again without the filter, so a remaining Indiv folder,
                // config file or non-link entry keeps it from being deleted.
                if (Directory.GetDirectories(strLinkedWeb).Length == 0 && Directory.GetFiles(strLinkedWeb).Length == 0)
                {
                    Directory.Delete(strLinkedWeb);
                    this.Output.Print("Empty directory '" + strLinkedWeb + "' was removed.");
                }
                else
                    this.Output.Print("Directory '" + strLinkedWeb + "' isn't empty and was not removed.");

                this.Output.Print("Successfully removed linked web '" + strLinkedWeb + "'.");
            }
        }

        private static String[] GetDirectories(String strDirectory)
        {
            // Only the last path segment is compared, ignoring case, so "indiv" and "INDIV" are
            // excluded too.
            return Directory.GetDirectories(strDirectory).Where(d => !new DirectoryInfo(d).Name.Equals("Indiv", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private static String[] GetFiles(String strDirectory)
        {
            // Each full path is paired with its bare file name so the name can be tested while the
            // full path is returned. The listing is not recursive, so only files directly inside
            // the directory appear.
            return Directory.GetFiles(strDirectory).Select(f => new { f, file = Path.GetFileName(f) }).Where(a => a.file != null && !(a.file.Equals("app.config", StringComparison.OrdinalIgnoreCase) | a.file.Equals("web.config", StringComparison.OrdinalIgnoreCase))).Select(a => a.f).ToArray();
        }
    }
}
