using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GalmeZo.Output.JSON;
using GalmeZo.Web.Config;

namespace GalmeZo.Common
{
    /// <summary>
    /// The key/value settings of a web's Indiv.config as they travel on the command line
    /// ("Key=Value;Key2=Value2"), in an environment version (Indiv.zip) and in an environment
    /// (informations of type "IndivConfig" of the environment or of a server).
    /// </summary>
    public static class IndivConfig
    {
        /// <summary>
        /// Type of the environment and server informations whose Name is an Indiv.config key and
        /// whose Value is its value.
        /// </summary>
        public const string INFORMATION_TYPE = "IndivConfig";

        private const char SEPARATOR = ';';
        private const char ASSIGNMENT = '=';
        private const string ESCAPED_SEPARATOR = ";;";

        /// <summary>
        /// Parses "Key=Value;Key2=Value2". Each entry is split at its first '=', so values may hold
        /// '='; an entry without '=' is a key with an empty value ("Key;Key2" lists keys only). A
        /// doubled ";;" stands for a ';' inside a key or value. Surrounding double quotes are
        /// dropped, empty entries are skipped, keys are trimmed, and a later entry of the same key
        /// wins. Empty or null text gives an empty dictionary.
        /// </summary>
        public static IDictionary<string, string> ParseKeyValuePairs(string strValues)
        {
            var values = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(strValues))
            {
                return values;
            }

            var strText = strValues.Trim();
            if (strText.Length > 1 && strText.StartsWith("\"") && strText.EndsWith("\""))
            {
                strText = strText.Substring(1, strText.Length - 2);
            }

            foreach (var strEntry in SplitEntries(strText))
            {
                if (string.IsNullOrWhiteSpace(strEntry))
                {
                    continue;
                }
                int nAssignment = strEntry.IndexOf(ASSIGNMENT);
                var strKey = (nAssignment < 0 ? strEntry : strEntry.Substring(0, nAssignment)).Trim();
                var strValue = nAssignment < 0 ? string.Empty : strEntry.Substring(nAssignment + 1);
                if (strKey.Length == 0)
                {
                    throw new ArgumentException("Invalid indiv config entry '" + strEntry + "': the key is missing.");
                }
                values[strKey] = strValue;
            }
            return values;
        }

        /// <summary>
        /// The inverse of ParseKeyValuePairs: "Key=Value;Key2=Value2" with values, "Key;Key2"
        /// without. A ';' inside a key or value is written as ";;".
        /// </summary>
        public static string GetIndivConfigValue(IDictionary<string, string> values, bool bWithValues = false)
        {
            if (values == null || values.Count == 0)
            {
                return string.Empty;
            }
            return string.Join(SEPARATOR.ToString(), values.Select(kv => Escape(kv.Key) + (bWithValues ? ASSIGNMENT + Escape(kv.Value ?? string.Empty) : string.Empty)));
        }

        /// <summary>
        /// Removes the entries with the given keys from the Indiv.config at the top of the zip
        /// file; the values of the given entries are not compared. Nothing happens when the zip
        /// holds no Indiv.config.
        /// </summary>
        public static void CleanupInZipFile(string strZipFile, IDictionary<string, string> entries)
        {
            using (var archive = ZipFile.Open(strZipFile, ZipArchiveMode.Update))
            {
                var entry = GetIndivConfigEntry(archive);
                if (entry == null || entries == null || entries.Count == 0)
                {
                    return;
                }

                XDocument doc;
                using (var stream = entry.Open())
                {
                    doc = XDocument.Load(stream);
                }
                doc.Descendants("add")
                    .Where(e => e.Attribute("key") != null && entries.ContainsKey(e.Attribute("key").Value))
                    .ToList()
                    .ForEach(e => e.Remove());

                var strName = entry.FullName;
                entry.Delete();
                using (var writer = new StreamWriter(archive.CreateEntry(strName).Open(), new UTF8Encoding(true)))
                {
                    doc.Save(writer);
                }
            }
        }

        /// <summary>
        /// Removes the Indiv.config at the top of the zip file, if there is one.
        /// </summary>
        public static void RemoveFromZipFile(string strZipFile)
        {
            using (var archive = ZipFile.Open(strZipFile, ZipArchiveMode.Update))
            {
                GetIndivConfigEntry(archive)?.Delete();
            }
        }

        /// <summary>
        /// Reads the Indiv.config of a source indiv directory, in the order the deployment looks
        /// for the source: the path of an Indiv.zip file, an Indiv.zip in the directory, then an
        /// Indiv.config in the directory. No source or no Indiv.config gives an empty dictionary.
        /// </summary>
        public static IDictionary<string, string> GetIndivConfigFromSource(string strSourceIndivDirectory)
        {
            if (string.IsNullOrWhiteSpace(strSourceIndivDirectory))
            {
                return new Dictionary<string, string>();
            }

            var strZipFile = File.Exists(strSourceIndivDirectory) && Path.GetFileName(strSourceIndivDirectory).Equals(Constants.ENVIRONMENT_VERSION_WEB_INDIV_FILE, StringComparison.OrdinalIgnoreCase)
                ? strSourceIndivDirectory
                : Path.Combine(strSourceIndivDirectory, Constants.ENVIRONMENT_VERSION_WEB_INDIV_FILE);
            if (File.Exists(strZipFile))
            {
                using (var archive = ZipFile.OpenRead(strZipFile))
                {
                    var entry = GetIndivConfigEntry(archive);
                    if (entry == null)
                    {
                        return new Dictionary<string, string>();
                    }
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        return IndivConfigSerializer.Parse(reader.ReadToEnd());
                    }
                }
            }

            var strConfigFile = Path.Combine(strSourceIndivDirectory, Constants.INDIV_CONFIG_FILENAME);
            return File.Exists(strConfigFile) ? IndivConfigSerializer.Parse(File.ReadAllText(strConfigFile)) : new Dictionary<string, string>();
        }

        /// <summary>
        /// The Indiv.config of a server: the given values, overridden by the environment's
        /// "IndivConfig" informations, which are in turn overridden by the server's. The given
        /// dictionary is not changed.
        /// </summary>
        public static IDictionary<string, string> PrepareIndivConfig(IDictionary<string, string> indivConfig, JSONEnvironment environment, JSONServer server)
        {
            var values = indivConfig == null ? new Dictionary<string, string>() : new Dictionary<string, string>(indivConfig);
            foreach (var information in GetIndivConfigInformations(environment, server))
            {
                values[information.Name] = information.Value ?? string.Empty;
            }
            return values;
        }

        /// <summary>
        /// The keys that belong to the environment and the server ("IndivConfig" informations),
        /// which a backup of the server's Indiv.config leaves out.
        /// </summary>
        public static IDictionary<string, string> GetIndivConfigKeysToRemove(JSONEnvironment environment, JSONServer server)
        {
            var keys = new Dictionary<string, string>();
            foreach (var information in GetIndivConfigInformations(environment, server))
            {
                keys[information.Name] = information.Value ?? string.Empty;
            }
            return keys;
        }

        private static IEnumerable<JSONEnvironmentInformation> GetIndivConfigInformations(JSONEnvironment environment, JSONServer server)
        {
            return (environment?.Informations ?? new JSONEnvironmentInformation[0])
                .Concat(server?.Informations ?? new JSONEnvironmentInformation[0])
                .Where(i => i != null && !string.IsNullOrWhiteSpace(i.Name) && INFORMATION_TYPE.Equals(i.Type, StringComparison.OrdinalIgnoreCase));
        }

        private static ZipArchiveEntry GetIndivConfigEntry(ZipArchive archive)
        {
            return archive.Entries.FirstOrDefault(e => e.FullName.Equals(Constants.INDIV_CONFIG_FILENAME, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<string> SplitEntries(string strText)
        {
            var entry = new StringBuilder();
            for (int i = 0; i < strText.Length; i++)
            {
                if (strText[i] != SEPARATOR)
                {
                    entry.Append(strText[i]);
                }
                else if (i + 1 < strText.Length && strText[i + 1] == SEPARATOR)
                {
                    entry.Append(SEPARATOR);
                    i++;
                }
                else
                {
                    yield return entry.ToString();
                    entry.Clear();
                }
            }
            yield return entry.ToString();
        }

        private static string Escape(string strText)
        {
            return strText.Replace(SEPARATOR.ToString(), ESCAPED_SEPARATOR);
        }
    }
}
