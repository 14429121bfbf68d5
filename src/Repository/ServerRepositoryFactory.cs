using System;
using System.IO;
using GalmeZo.CommandLine;
using GalmeZo.Common;
using GalmeZo.Repository.Common;
using GalmeZo.Settings;

namespace GalmeZo.Repository
{
    /// <summary>
    /// Gives the package repositories of a command. The source is -s, else "Source" of
    /// GalmeZo.config in the user directory; the feed (asked for the newest versions) is
    /// "FeedSource" of GalmeZo.config, else the source. Credentials are -user and -pwd unless -nauth
    /// is given. The packages are cached in -pcp, else "PackageCachePath" of GalmeZo.config, else a
    /// folder in the user's temporary folder.
    /// </summary>
    public static class ServerRepositoryFactory
    {
        private const string DEFAULT_CACHE_FOLDER = "GalmeZo.Packages";

        public static PackageRepository GetPackageSource(Command command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            string strSource = !string.IsNullOrWhiteSpace(command.Repository) ? command.Repository : SettingsManager.GetValue(SettingsManager.SOURCE_KEY);
            if (string.IsNullOrWhiteSpace(strSource))
            {
                throw new CommandLineException(Result.RepositoryError, $"No package source defined. Use the option -s or set '{SettingsManager.SOURCE_KEY}' in '{SettingsManager.SettingsFile}'.");
            }

            return GetRepository(command, strSource);
        }

        public static PackageRepository GetPackageFeedSource(Command command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // An explicit -s wins over the configured feed, so that a command works on one repository.
            string strFeed = string.IsNullOrWhiteSpace(command.Repository) ? SettingsManager.GetValue(SettingsManager.FEED_SOURCE_KEY) : null;
            if (string.IsNullOrWhiteSpace(strFeed))
            {
                return GetPackageSource(command);
            }

            return GetRepository(command, strFeed);
        }

        /// <summary>
        /// Folder of the package cache: -pcp, else "PackageCachePath" of GalmeZo.config, else
        /// GalmeZo.Packages in the user's temporary folder.
        /// </summary>
        public static string GetCachePath(Command command)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            string strCachePath = !string.IsNullOrWhiteSpace(command.PackageCachePath) ? command.PackageCachePath : SettingsManager.GetValue(SettingsManager.PACKAGE_CACHE_PATH_KEY);
            if (string.IsNullOrWhiteSpace(strCachePath))
            {
                strCachePath = Path.Combine(Path.GetTempPath(), DEFAULT_CACHE_FOLDER);
            }

            return Path.GetFullPath(strCachePath);
        }

        /// <summary>
        /// A source that is an existing folder (also given relatively) is used with its full path.
        /// </summary>
        internal static string GetSourcePath(string strSource)
        {
            strSource = strSource.Trim();
            return Directory.Exists(strSource) ? Path.GetFullPath(strSource) : strSource;
        }

        /// <summary>
        /// The repository of the given source, with the credentials and cache of the command.
        /// </summary>
        internal static PackageRepository GetRepository(Command command, string strSource)
        {
            strSource = GetSourcePath(strSource);
            string strUsername = command.NoAuthentication ? null : command.Username;
            string strPassword = command.NoAuthentication ? null : command.Password;
            return new PackageRepository(strSource, strUsername, strPassword, GetCachePath(command));
        }
    }
}
