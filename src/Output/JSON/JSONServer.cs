/*
 * Describes one server entry for serialization and adds computed helpers that are not serialized.
 * ServerType parses the Type string through GetServerType. TechSummary renders a multi-line text
 * report of the settings. RestoreDatabase reports whether any backup file is configured. The
 * helpers read only the object's own members and recompute their result on every access.
 */
using System;
using System.Runtime.Serialization;
using System.Linq;
using GalmeZo.Common;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONServer
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public int SortNr { get; set; }
        [DataMember]
        public string Hostname { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string URL { get; set; }
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string ConnectionString { get; set; }
        [DataMember]
        public bool Master { get; set; }
        [DataMember]
        public string ToolPath { get; set; }
        [DataMember]
        public string CachePath { get; set; }
        [DataMember]
        public string DirectoriesToCleanUp { get; set; }
        [DataMember]
        public string LogDBName { get; set; }
        [DataMember]
        public string BackupFilePath { get; set; }
        [DataMember]
        public bool CreateDatabase { get; set; }
        [DataMember]
        public bool KeepDatabase { get; set; }
        #region Not DataMember
        /// <summary>
        /// Not marked [DataMember], so it is never written out; a blank or unparseable Type yields
        /// ServerType.Unknown.
        /// </summary>
        public ServerType ServerType { get { return GetServerType(Type); } }
        #endregion
        [DataMember]
        public JSONEnvironmentInformation[] Informations { get; set; }
        [DataMember]
        public string[] BackupFilePaths { get; set; }
        #region Not DataMember
        /// <summary>
        /// Each line is "Label: value", lines are joined by CRLF, and "-" replaces blank values.
        /// Password is not included, and the connection string is replaced by what
        /// ConnectionStringProvider returns for it. Each information entry adds its own TechSummary
        /// on the following lines, or " -" appears when there are none.
        /// </summary>
        public string TechSummary { get { return
                    "Name: " + (string.IsNullOrWhiteSpace(Name) ? "-" : Name) + "\r\n" +
                    "Type: " + (string.IsNullOrWhiteSpace(Type) ? "-" : Type) + "\r\n" +
                    "Master: " + (Master ? "Yes" : "No") + "\r\n" +
                    "Host: " + (string.IsNullOrWhiteSpace(Hostname) ? "-" : Hostname) + "\r\n" +
                    "Username: " + (string.IsNullOrWhiteSpace(Username) ? "-" : Username) + "\r\n" +
                    "Path: " + (string.IsNullOrWhiteSpace(Path) ? "-" : Path) + "\r\n" +
                    "URL: " + (string.IsNullOrWhiteSpace(URL) ? "-" : URL) + "\r\n" +
                    "Connectionstring: " + (string.IsNullOrWhiteSpace(ConnectionString) ? "-" : ConnectionStringProvider.GetObfuscatedConnectionString(ConnectionString)) + "\r\n" +
                    "Tool path: " + (string.IsNullOrWhiteSpace(ToolPath) ? "-" : ToolPath) + "\r\n" +
                    "Cache path: " + (string.IsNullOrWhiteSpace(CachePath) ? "-" : CachePath) + "\r\n" +
                    "Directories to clean up: " + (string.IsNullOrWhiteSpace(DirectoriesToCleanUp) ? "-" : DirectoriesToCleanUp) + "\r\n" +
                    "LogDBName: " + (string.IsNullOrWhiteSpace(LogDBName) ? "-" : LogDBName) + "\r\n" +
                    "Create database: " + (CreateDatabase ? "Yes" : "No") + "\r\n" +
                    "Backup file path: " + (string.IsNullOrWhiteSpace(BackupFilePath) ? "-" : BackupFilePath) + "\r\n" +
                    "Backup file paths: " + (BackupFilePaths == null || BackupFilePaths.Length == 0 ? "-" : string.Join(", ",BackupFilePaths)) + "\r\n" +
                    "Informations:" + (Informations == null || Informations.Length == 0 ? " -" : "\r\n" + string.Join("\r\n", Informations.Select(i => i.TechSummary)))
                    ; } }

        /// <summary>
        /// True when BackupFilePath is non-blank or BackupFilePaths has at least one element; for
        /// example, a blank BackupFilePath with two entries in BackupFilePaths gives true.
        /// </summary>
        public bool RestoreDatabase { get {
                return !string.IsNullOrWhiteSpace(BackupFilePath) || (BackupFilePaths != null && BackupFilePaths.Length > 0);
            }
        }
        #endregion
        /// <summary>
        /// Parsing ignores case, so "sql" and "SQL" map to the same member if one of that name
        /// exists; blank or unrecognised text yields Unknown. Enum.TryParse also accepts numeric
        /// strings such as "7", which succeed even when no member has that value.
        /// </summary>
        public static ServerType GetServerType(string strType)
        {
            if (string.IsNullOrWhiteSpace(strType))
                return ServerType.Unknown;
            if (!Enum.TryParse(strType, true, out ServerType result))
                return ServerType.Unknown;
            return result;
        }
        public override string ToString()
        {
            return Name + " (" + Type + ")";
        }
    }
    #endregion
}
