/*
 * Reports on and empties a folder of cached packages, writing the results through the IOutput
 * given to the constructor. The folder is read through CachePath on every access, so ClearCache
 * and the two info helpers each resolve it anew rather than sharing one value. Every file under
 * the folder, in all subdirectories, counts as one package.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Repository;

namespace GalmeZo.Cache
{
    public class CacheManager
    {
        private string _cachePath;

        /// <summary>
        /// An explicitly set path wins. Otherwise the path comes from the repository settings (-pcp,
        /// GalmeZo.config or the default folder) on every read.
        /// </summary>
        internal string CachePath
        {
            get => !string.IsNullOrEmpty(_cachePath) ? _cachePath : ServerRepositoryFactory.GetCachePath(Command);
            set => _cachePath = value;
        }

        private Command Command { get; }
        private IOutput Output { get; }

        public CacheManager(Command command, IOutput output)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (output == null) throw new ArgumentNullException(nameof(output));

            Command = command;
            Output = output;
        }

        public void ClearCache()
        {
            var itemDeleted = 0;
            // A missing folder is not an error: nothing is deleted and "0 packages deleted." is
            // printed. Only files are removed; the subdirectories stay in place.
            if (Directory.Exists(CachePath))
                foreach (var file in Directory.GetFiles(CachePath, "*", SearchOption.AllDirectories))
                {
                    File.Delete(file);
                    itemDeleted++;
                }

            // The plural is chosen from the count: 1 gives "1 package deleted.", while 0 or 3 give
            // "packages".
            Output.Print($"{itemDeleted} package{(itemDeleted != 1 ? "s" : string.Empty)} deleted.");
        }

        public void GetCacheInfos()
        {

            ICollection<Tuple<string, string>> data = new List<Tuple<string, string>>
            {
                new Tuple<string, string>("Path", CachePath),
                new Tuple<string, string>("Number", GetNumberOfPackages()),
                new Tuple<string, string>("Size", GetSizeOfPackages())
            };
            Output.Print(data.ToArray());
        }

        private string GetNumberOfPackages()
        {
            // A missing folder counts as zero files, so the result is "0 Packages".
            var files = Directory.Exists(CachePath) ? Directory.GetFiles(CachePath, "*", SearchOption.AllDirectories) : Array.Empty<string>();
            return $"{files.Length} {(files.Length != 1 ? "Packages" : "Package")}";
        }

        private string GetSizeOfPackages()
        {
            if (!Directory.Exists(CachePath))
                return "0 Bytes";
            // The size is the sum of all file lengths in bytes, with no unit conversion.
            var size = Directory.GetFiles(CachePath, "*", SearchOption.AllDirectories).Sum(file => new FileInfo(file).Length);
            // N0 adds group separators for the current culture. In an English culture, 1234567
            // bytes prints as "1,234,567 Bytes".
            return $"{size:N0} Bytes";
        }
    }
}
