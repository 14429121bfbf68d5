/*
 * Loads, checks and locates the files for an environment run. GetEnvironment reads the JSON
 * description from a file path, from raw JSON text, or from environment.json in the working
 * directory. Files are decoded as UTF-8 or code page 1252, and DataContractJsonSerializer then
 * builds the JSONEnvironment. Validate checks server names, types and required fields. Log paths
 * all sit under <root>/App_Data/logs: the controller log is named from the current time and the
 * task id, each server log adds the server name to that base name, and GetLatestControllerLogFile
 * finds the newest controller log of a task again.
 */
using GalmeZo.Common;
using GalmeZo.Output.JSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace GalmeZo.Environment.Common
{
    public class EnvironmentHelper
    {
        /// <summary>
        /// Matches names built by GetControllerLogFilePath: a yyyy-MM-dd-HHmmss stamp, then a task
        /// id in 8-4-4-4-12 hex form. The pattern is not anchored, so it matches anywhere in a full
        /// path.
        /// </summary>
        private const string CONTROLLER_LOGFILE_PATTERN = @"GalmeZo_[0-9]{4}\-[0-9]{2}\-[0-9]{2}\-[0-9]{6}_[a-f0-9]{8}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{4}-[a-f0-9]{12}\.log";

        private const string LOG_EXTENSION = ".log";

        /// <summary>
        /// Throws on the first rule broken, in this order: non-null, task id, at least one server,
        /// unique names, known types, the master rule, then hostname, path and connection string by
        /// server type.
        /// </summary>
        public static void Validate(JSONEnvironment environment)
        {
            if (environment == null)
            {
                throw new ArgumentNullException("environment");
            }
            if (string.IsNullOrWhiteSpace(environment.TaskId))
            {
                throw new Exception("No task Id specified.");
            }
            if (environment.Servers == null || !environment.Servers.Any())
            {
                throw new Exception("No servers specified.");
            }
            // Names are compared lower-cased, so 'Web1' and 'web1' collide and are reported once
            // as 'web1'.
            List<string> duplicateNames = environment.Servers.GroupBy((JSONServer s) => s.Name.ToLower()).ToList()
                .Where((IGrouping<string, JSONServer> g) => g.Count() > 1)
                .Select((IGrouping<string, JSONServer> g) => g.Key)
                .ToList();
            if (duplicateNames.Any())
            {
                throw new Exception("Duplicate server names specified: " + string.Join(", ", duplicateNames));
            }
            string[] serverNames = environment.Servers.Where((JSONServer s) => s.ServerType == ServerType.Unknown).Select((JSONServer s) => s.Name).ToArray();
            if (serverNames != null && serverNames.Any())
            {
                throw new Exception("There exists server with unknown types: " + string.Join(", ", serverNames));
            }
            // The master rule applies only when a database server exists. Then exactly one Master
            // server of non-database type must exist, and it must be an application server.
            if (environment.Servers.Where((JSONServer s) => s.ServerType == ServerType.Database).ToArray().Length != 0)
            {
                JSONServer[] masterServers = environment.Servers.Where((JSONServer s) => s.Master && JSONServer.GetServerType(s.Type) != ServerType.Database).ToArray();
                if (masterServers.Length == 0)
                {
                    throw new Exception("No master application server specified.");
                }
                if (masterServers.Length > 1)
                {
                    throw new Exception("Several application servers are marked as master server. Only one master application server is allowed.");
                }
                if (JSONServer.GetServerType(masterServers[0].Type) != ServerType.Application)
                {
                    throw new Exception("Master server '" + masterServers[0].Name + "' isn't a application server. Current type: '" + masterServers[0].Type + "'");
                }
            }
            // Application, PartnerWeb and SharedApplication servers count as web servers. Each
            // needs a hostname, and the next check asks the same set for a path.
            serverNames = environment.Servers.Where((JSONServer s) => (s.ServerType == ServerType.Application || s.ServerType == ServerType.PartnerWeb || s.ServerType == ServerType.SharedApplication) && string.IsNullOrWhiteSpace(s.Hostname)).Select((JSONServer s) => s.Name).ToArray();
            if (serverNames != null && serverNames.Any())
            {
                throw new Exception("There exists web server without hostname: " + string.Join(", ", serverNames));
            }
            serverNames = environment.Servers.Where((JSONServer s) => (s.ServerType == ServerType.Application || s.ServerType == ServerType.PartnerWeb || s.ServerType == ServerType.SharedApplication) && string.IsNullOrWhiteSpace(s.Path)).Select((JSONServer s) => s.Name).ToArray();
            if (serverNames != null && serverNames.Any())
            {
                throw new Exception("There exists web server without path: " + string.Join(", ", serverNames));
            }
            serverNames = environment.Servers.Where((JSONServer s) => s.ServerType == ServerType.Database && string.IsNullOrWhiteSpace(s.ConnectionString)).Select((JSONServer s) => s.Name).ToArray();
            if (serverNames != null && serverNames.Any())
            {
                throw new Exception("There exists database server without connectionstring: " + string.Join(", ", serverNames));
            }
        }

        /// <summary>
        /// If a file named strInput exists, it is read; otherwise the string itself is parsed as
        /// JSON. Empty input falls back to environment.json in command.WorkingDirectory. Throws
        /// when nothing is loaded, for example when the input is empty and there is no such file.
        /// </summary>
        public static JSONEnvironment GetEnvironment(string strInput, Command command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            JSONEnvironment result = null;
            if (!string.IsNullOrEmpty(strInput))
            {
                bool bIsFile = File.Exists(strInput);
                string strContent = (bIsFile ? GetEnvironmentJsonContent(strInput) : strInput);
                try
                {
                    result = ParseInput(strContent);
                }
                catch (Exception ex)
                {
                    // Parse errors are rewrapped, naming whether the input was read as a file or
                    // as inline content, and the inner exception is kept.
                    throw new Exception("Failed to read " + (bIsFile ? " file" : " content (file doesn't exist)") + ": " + ex.Message, ex);
                }
            }
            else
            {
                string strEnvironmentFile = Path.Combine(command.WorkingDirectory, "environment.json");
                if (File.Exists(strEnvironmentFile))
                {
                    result = ParseInput(GetEnvironmentJsonContent(strEnvironmentFile));
                }
            }
            if (result == null)
            {
                throw new Exception("No environment informations found.");
            }
            return result;
        }

        /// <summary>
        /// Both Prepare methods call this before deriving paths in the directory.
        /// </summary>
        public static void EnsureAppDataLogsDirectory(string strLocalPath)
        {
            string appDataLogsDir = GetAppDataLogsDir(strLocalPath);
            if (!Directory.Exists(appDataLogsDir))
            {
                Directory.CreateDirectory(appDataLogsDir);
            }
        }

        /// <summary>
        /// A set command.LogFile is returned unchanged, even without a task id. Otherwise the name
        /// combines the local time to the second with the task id, so calls made in different
        /// seconds give different names. A blank task id throws only on this path.
        /// </summary>
        public static string GetControllerLogFilePath(Command command, string strTaskId)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }
            if (!string.IsNullOrWhiteSpace(command.LogFile))
            {
                return command.LogFile;
            }
            if (string.IsNullOrWhiteSpace(strTaskId))
            {
                throw new ArgumentNullException("strTaskId");
            }
            string appDataLogsDir = GetAppDataLogsDir(command.WebDirectory);
            string fileName = $"GalmeZo_{DateTime.Now:yyyy-MM-dd-HHmmss}_{strTaskId}";
            return Path.Combine(appDataLogsDir, fileName + ".log");
        }

        /// <summary>
        /// Appends '_' and the server name to the controller log's base name in the same directory.
        /// For example, logs/GalmeZo_X.log with server 'Web/1' gives logs/GalmeZo_X_Web_1.log.
        /// Hostname is used when Name is blank.
        /// </summary>
        public static string GetServerLogFilePath(string strControllerLogFile, JSONServer server)
        {
            if (string.IsNullOrWhiteSpace(strControllerLogFile))
            {
                throw new ArgumentNullException("strControllerLogFile");
            }
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }
            string strDirectory = Path.GetDirectoryName(strControllerLogFile);
            if (string.IsNullOrWhiteSpace(strDirectory))
            {
                strDirectory = string.Empty;
            }
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(strControllerLogFile);
            string strServerName = (string.IsNullOrWhiteSpace(server.Name) ? server.Hostname : server.Name);
            // Characters invalid in file names or paths on this platform become '_', so the server
            // name cannot add directories.
            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
            foreach (char invalidChar in invalidFileNameChars)
            {
                strServerName = strServerName.Replace(invalidChar, '_');
            }
            char[] invalidPathChars = Path.GetInvalidPathChars();
            foreach (char invalidChar in invalidPathChars)
            {
                strServerName = strServerName.Replace(invalidChar, '_');
            }
            return Path.Combine(strDirectory ?? string.Empty, fileNameWithoutExtension + "_" + strServerName + ".log");
        }

        /// <summary>
        /// Returns null when the directory or a match is missing. Matches must also contain the
        /// task id, ignoring case. A descending sort of paths puts the newest first, because all
        /// matches share the directory and prefix and the timestamp starts with its most
        /// significant part.
        /// </summary>
        public static string GetLatestControllerLogFile(string strLocalPath, string strTaskId)
        {
            string appDataLogsDir = GetAppDataLogsDir(strLocalPath);
            if (!Directory.Exists(appDataLogsDir))
            {
                return null;
            }
            Regex regex = new Regex(CONTROLLER_LOGFILE_PATTERN, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return (from f in Directory.EnumerateFiles(appDataLogsDir).Where(path => regex.IsMatch(path)).ToArray()
                    where f.IndexOf(strTaskId, StringComparison.InvariantCultureIgnoreCase) >= 0
                    orderby f descending
                    select f)
                    .FirstOrDefault();
        }

        public static string PrepareControllerLogFile(Command command, JSONEnvironment environment)
        {
            if (environment == null)
            {
                return null;
            }
            EnsureAppDataLogsDirectory(command.WebDirectory);
            return GetControllerLogFilePath(command, environment.TaskId);
        }

        /// <summary>
        /// Maps servers to their log paths. Every server is included except database servers
        /// flagged KeepDatabase, plus the generated storage server when there is one. A null
        /// environment gives an empty map.
        /// </summary>
        public static Dictionary<JSONServer, string> PrepareServerLogFiles(Command command, JSONEnvironment environment)
        {
            Dictionary<JSONServer, string> serverLogFiles = new Dictionary<JSONServer, string>();
            if (environment == null)
            {
                return serverLogFiles;
            }
            EnsureAppDataLogsDirectory(command.WebDirectory);
            string controllerLogFilePath = GetControllerLogFilePath(command, environment.TaskId);
            foreach (JSONServer server in environment.Servers)
            {
                if (server.ServerType != ServerType.Database || !server.KeepDatabase)
                {
                    string serverLogFilePath = GetServerLogFilePath(controllerLogFilePath, server);
                    serverLogFiles.Add(server, serverLogFilePath);
                }
            }
            JSONServer storageServer = GetStorageServer(command, environment);
            if (storageServer != null)
            {
                string storageServerLogFilePath = GetServerLogFilePath(controllerLogFilePath, storageServer);
                serverLogFiles.Add(storageServer, storageServerLogFilePath);
            }
            return serverLogFiles;
        }

        /// <summary>
        /// Returns a Storage server only when StorageDirectory is set and one of two cases holds:
        /// creating a version with command.StorageDirectory set, or loading a version without
        /// KeepStorage. Every other case gives null.
        /// </summary>
        public static JSONServer GetStorageServer(Command command, JSONEnvironment environment)
        {
            if (string.IsNullOrWhiteSpace(environment.StorageDirectory))
            {
                return null;
            }
            if (!(environment.Operation == "Create Environment Version") && !(environment.Operation == "Load Environment Version"))
            {
                return null;
            }
            if (environment.Operation == "Create Environment Version" && string.IsNullOrWhiteSpace(command.StorageDirectory))
            {
                return null;
            }
            if (environment.Operation == "Load Environment Version" && environment.KeepStorage)
            {
                return null;
            }
            string strBaseName = "Ablage";
            string strRequestedName = strBaseName;
            // Takes the first free name among 'Ablage', 'Ablage_1', 'Ablage_2' and so on, ignoring
            // case. For example, with 'Ablage' and 'ablage_1' taken, the result is 'Ablage_2'. The
            // lambda reads the changing strRequestedName, so each pass tests the new candidate.
            for (int nSuffix = 1; environment.Servers.Any((JSONServer s) => s.Name.Equals(strRequestedName, StringComparison.OrdinalIgnoreCase)); nSuffix++)
            {
                strRequestedName = $"{strBaseName}_{nSuffix}";
            }
            return new JSONServer
            {
                Name = strRequestedName,
                Hostname = strRequestedName,
                Type = "Storage"
            };
        }

        /// <summary>
        /// Files detected as UTF-8, with or without a BOM, use the default UTF-8 reader; anything
        /// else is decoded as code page 1252.
        /// </summary>
        private static string GetEnvironmentJsonContent(string strFile)
        {
            TextEncodingDetector textEncodingDetector = new TextEncodingDetector();
            TextEncodingDetector.Encoding encoding = textEncodingDetector.DetectEncoding(strFile);
            if (encoding == TextEncodingDetector.Encoding.UTF8_BOM || encoding == TextEncodingDetector.Encoding.UTF8_NOBOM)
            {
                return File.ReadAllText(strFile);
            }
            Encoding encoding2 = Encoding.GetEncoding(1252);
            return File.ReadAllText(strFile, encoding2);
        }

        private static string GetAppDataLogsDir(string strLocalPath)
        {
            return Path.Combine(strLocalPath, "App_Data", "logs");
        }

        /// <summary>
        /// Empty content gives null. Otherwise the text is turned back into UTF-8 bytes for the
        /// serializer, and any failure is rethrown with its reason.
        /// </summary>
        private static JSONEnvironment ParseInput(string strJSONContent)
        {
            if (string.IsNullOrEmpty(strJSONContent))
            {
                return null;
            }
            JSONEnvironment result;
            try
            {
                using (MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(strJSONContent)))
                {
                    result = (JSONEnvironment)new DataContractJsonSerializer(typeof(JSONEnvironment)).ReadObject(memoryStream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Parsing environment content failed. Reason: " + ex.Message, ex);
            }
            return result;
        }
    }
}
