using System.IO;

namespace GalmeZo.Web.FileSystem
{
    /// <summary>
    /// Links of a linked web: symbolic links to the folders and files of the original web.
    /// </summary>
    public static class FileSystemLinkHelper
    {
        /// <summary>
        /// An earlier link at that place is replaced; a real folder or file there makes it fail.
        /// </summary>
        public static void CreateDirectoryLink(string link, string target)
        {
            if (Exists(link))
            {
                Directory.Delete(link);
            }
            Directory.CreateSymbolicLink(link, target);
        }

        /// <summary>
        /// An earlier link at that place is replaced; a real file or folder there makes it fail.
        /// </summary>
        public static void CreateFileLink(string link, string target)
        {
            if (Exists(link))
            {
                File.Delete(link);
            }
            File.CreateSymbolicLink(link, target);
        }

        /// <summary>
        /// True only when the path is a link itself, also one whose target is gone; false for real
        /// folders and files and for paths that don't exist.
        /// </summary>
        public static bool Exists(string path)
        {
            return new FileInfo(path).LinkTarget != null;
        }
    }
}
