using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GalmeZo.CommandLine;
using GalmeZo.Common;

namespace GalmeZo.Settings
{
    /// <summary>
    /// Reads the user settings file GalmeZo.config in the user directory. It holds the defaults of
    /// the repository options as appSettings entries, like Indiv.config:
    /// <code>
    /// &lt;configuration&gt;
    ///   &lt;appSettings&gt;
    ///     &lt;add key="Source" value="https://packages.example/nuget" /&gt;
    ///     &lt;add key="PushSource" value="https://packages.example/nuget" /&gt;
    ///     &lt;add key="FeedSource" value="https://packages.example/nuget" /&gt;
    ///     &lt;add key="PackageCachePath" value="/var/cache/galmezo" /&gt;
    ///   &lt;/appSettings&gt;
    /// &lt;/configuration&gt;
    /// </code>
    /// Source is the default of -s, PushSource of -ps, FeedSource the repository asked for the
    /// newest versions (default: the source), PackageCachePath the default of -pcp. A missing
    /// file means no defaults.
    /// </summary>
    public class SettingsManager
    {
        public const string SETTINGS_FILE_NAME = "GalmeZo.config";

        public const string SOURCE_KEY = "Source";
        public const string PUSH_SOURCE_KEY = "PushSource";
        public const string FEED_SOURCE_KEY = "FeedSource";
        public const string PACKAGE_CACHE_PATH_KEY = "PackageCachePath";

        private const string APPSETTINGS_ELEMENT = "appSettings";
        private const string ADD_ELEMENT = "add";
        private const string KEY_ATTRIBUTE = "key";
        private const string VALUE_ATTRIBUTE = "value";

        /// <summary>
        /// The keys that GalmeZo.config may hold (fixed, no file is read).
        /// </summary>
        public static IEnumerable<string> ValidKeys { get; } = new[] { SOURCE_KEY, PUSH_SOURCE_KEY, FEED_SOURCE_KEY, PACKAGE_CACHE_PATH_KEY };

        /// <summary>
        /// GalmeZo.config in the user directory.
        /// </summary>
        public static string SettingsFile
        {
            get { return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile, System.Environment.SpecialFolderOption.DoNotVerify), SETTINGS_FILE_NAME); }
        }

        private IOutput Output { get; }

        public SettingsManager(Command command, IOutput output)
        {
            if (command == null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }

            Output = output;
        }

        /// <summary>
        /// Prints the value of the key in GalmeZo.config (nothing when it is not set there).
        /// </summary>
        public void GetSetting(string key)
        {
            string strKey = ValidKeys.FirstOrDefault(k => k.Equals(key?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (strKey == null)
            {
                throw new CommandLineException(Result.UnknownSettingKey, $"Unknown setting key '{key}'. Valid keys are: {string.Join(", ", ValidKeys)}.");
            }

            string strValue = GetValue(strKey);
            if (strValue == null)
            {
                Output.Print(OutputLevel.Trace, $"Setting '{strKey}' isn't set in '{SettingsFile}'.");
                return;
            }

            Output.Print(strValue);
        }

        /// <summary>
        /// Value of the key in GalmeZo.config, or null when the file or the key is missing or the
        /// value is empty. Keys are matched case-insensitively.
        /// </summary>
        public static string GetValue(string key)
        {
            string strFile = SettingsFile;
            if (string.IsNullOrEmpty(key) || !File.Exists(strFile))
            {
                return null;
            }

            XDocument doc;
            try
            {
                doc = XDocument.Load(strFile);
            }
            catch (Exception ex)
            {
                throw new Exception($"Reading settings file '{strFile}' failed. Reason: {ex.Message}", ex);
            }

            string strValue = doc.Descendants(APPSETTINGS_ELEMENT)
                .Elements(ADD_ELEMENT)
                .Where(e => key.Equals((string)e.Attribute(KEY_ATTRIBUTE), StringComparison.OrdinalIgnoreCase))
                .Select(e => (string)e.Attribute(VALUE_ATTRIBUTE))
                .LastOrDefault();

            return string.IsNullOrWhiteSpace(strValue) ? null : strValue.Trim();
        }
    }
}
