/*
 * Data contract for an environment: its identity, servers, storage directories, pre- and
 * post-execution SQL and restore settings. The computed properties build a plain-text summary with
 * CRLF line breaks, and any section with nothing to show prints "-". TechSummary joins four parts
 * in this order: general data, restore settings, pre-execution scripts and post-execution scripts.
 * AnalyzeServerGroups buckets the servers by a merged type and by sort number.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using GalmeZo.Common;
using GalmeZo.Environment.Common;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONEnvironment
    {
        [DataMember]
        public string TaskId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Product { get; set; }

        [DataMember]
        public string Release { get; set; }

        [DataMember]
        public JSONServer[] Servers { get; set; }

        [DataMember]
        public string StorageDirectory { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string PreExecutionSQL { get; set; }

        [DataMember]
        public string PostExecutionSQL { get; set; }

        [DataMember]
        public JSONEnvironmentInformation[] Informations { get; set; }

        [DataMember]
        public JSONSQLScript[] PreExecutionSQLs { get; set; }

        [DataMember]
        public JSONSQLScript[] PostExecutionSQLs { get; set; }

        [DataMember]
        public string[] TemporaryStorageDirectories { get; set; }

        [DataMember]
        public bool KeepStorage { get; set; }

        [DataMember]
        public JSONNameValue[] Metadata { get; set; }

        [DataMember]
        public JSONRestoreDatabaseConfig RestoreDatabaseConfig { get; set; }

        /// <summary>
        /// Each script section gets its own heading line before its content. Servers must not be
        /// null, because TechSummaryWithoutSQL counts over it and Count throws on null.
        /// </summary>
        public string TechSummary => TechSummaryWithoutSQL + "\r\n" + TechSummaryRestoreDatabaseConfig + "\r\n" + "Pre execution scripts:\r\n" + PreExecutionContent + "\r\n" + "Post execution scripts:\r\n" + PostExecutionContent;

        public string TechSummaryRestoreDatabaseConfig
        {
            get
            {
                if (RestoreDatabaseConfig == null)
                {
                    return "-";
                }
                string content = string.Empty;
                // The last line has no trailing CRLF because TechSummary adds the separator
                // itself.
                content += "Set retention: " + RestoreDatabaseConfig.SetRetention.ToString() + "\r\n";
                content += "Database backup retention: " + RestoreDatabaseConfig.DatabaseBackupRetention.ToString() + "\r\n";
                content += "Deleted database backup retention: " + RestoreDatabaseConfig.DeletedDatabaseBackupRetention.ToString();
                return content;
            }
        }

        /// <summary>
        /// PartnerWeb and SharedApplication servers are counted separately here, although
        /// AnalyzeServerGroups merges them into Application. Null or empty
        /// TemporaryStorageDirectories and Metadata print "-". A null Informations prints "-", but
        /// an empty array prints nothing. Metadata starts on the line after its heading, with one
        /// "Name: Value" line per entry.
        /// </summary>
        public string TechSummaryWithoutSQL => "Name: " + Name + "\r\n" + "Type: " + Type + "\r\n" + "Product: " + Product + "\r\n" + "Release: " + Release + "\r\n" + string.Format("Servers: {0} Applicationserver, {1} Shared Applicationserver, {2} PartnerWeb-Server, {3} Databaseserver, {4} unknown server\r\n", Servers.Count(s => s.ServerType == ServerType.Application), Servers.Count(s => s.ServerType == ServerType.SharedApplication), Servers.Count(s => s.ServerType == ServerType.PartnerWeb), Servers.Count(s => s.ServerType == ServerType.Database), Servers.Count(s => s.ServerType == ServerType.Unknown)) + "Informations:\r\n" + ((Informations == null) ? "-" : string.Join("\r\n", Informations.Select((JSONEnvironmentInformation i) => i.TechSummary))) + "\r\n" + "Storage directory: " + StorageDirectory + "\r\n" + "Temporary storage directories: " + (((TemporaryStorageDirectories == null) || (TemporaryStorageDirectories.Length == 0)) ? "-" : string.Join(", ", TemporaryStorageDirectories)) + "\r\n" + $"Keep storage: {KeepStorage}\r\n" + "Metadata: " + (((Metadata == null) || (Metadata.Length == 0)) ? "-" : ("\r\n" + string.Join("\r\n", Metadata.Select((JSONNameValue m) => m.Name + ": " + m.Value)))) + "\r\n" + "Task Id: " + TaskId + "\r\n" + "Operation: " + Operation;

        /// <summary>
        /// Puts the single PreExecutionSQL first, labelled "Load script", then one "Name:/Content:"
        /// block for each entry of PreExecutionSQLs, with the blocks joined by CRLF.
        /// </summary>
        private string PreExecutionContent
        {
            get
            {
                string content = string.Empty;
                if (!string.IsNullOrWhiteSpace(PreExecutionSQL))
                {
                    content += "Name: Load script\r\nContent:\r\n" + PreExecutionSQL;
                }
                if ((PreExecutionSQLs != null) && PreExecutionSQLs.Any())
                {
                    // The separator goes in only when a load script block already comes before the
                    // list, so the output never begins with an empty line.
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        content += "\r\n";
                    }
                    content += string.Join("\r\n", PreExecutionSQLs.Select(s => "Name: " + s.Name + "\r\nContent:\r\n" + s.Content));
                }
                // When there is neither a load script nor any listed script, the result is "-".
                if (string.IsNullOrWhiteSpace(content))
                {
                    return "-";
                }
                return content;
            }
        }

        /// <summary>
        /// Built the same way as PreExecutionContent, but from PostExecutionSQL and
        /// PostExecutionSQLs.
        /// </summary>
        private string PostExecutionContent
        {
            get
            {
                string content = string.Empty;
                if (!string.IsNullOrWhiteSpace(PostExecutionSQL))
                {
                    content += "Name: Load script\r\nContent:\r\n" + PostExecutionSQL;
                }
                if ((PostExecutionSQLs != null) && PostExecutionSQLs.Any())
                {
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        content += "\r\n";
                    }
                    content += string.Join("\r\n", PostExecutionSQLs.Select(s => "Name: " + s.Name + "\r\nContent:\r\n" + s.Content));
                }
                if (string.IsNullOrWhiteSpace(content))
                {
                    return "-";
                }
                return content;
            }
        }

        public override string ToString() => Name + " (" + Type + "), " + Product + " (" + Release + ")";

        /// <summary>
        /// Groups the servers by (type, SortNr) and treats PartnerWeb and SharedApplication as
        /// Application. Each group's Servers array is rebuilt by filtering every server with the
        /// same mapped type and sort number. The groups come out sorted by SortNr, and ties keep
        /// first-seen order because OrderBy is stable. For example, an Application server and a
        /// PartnerWeb server with SortNr 1 form one Application group with two servers, and a
        /// Database server with SortNr 2 follows it.
        /// </summary>
        public ServerGroup[] AnalyzeServerGroups() => (from g in (from g in Servers
            group g by new
            {
                ServerType = ((g.ServerType == ServerType.PartnerWeb || g.ServerType == ServerType.SharedApplication)
                    ? ServerType.Application : g.ServerType),
                g.SortNr
            }
            into g
            select new ServerGroup
            {
                Type = g.Key.ServerType,
                SortNr = g.Key.SortNr,
                Servers = (from s in Servers where ((s.ServerType == ServerType.PartnerWeb || s.ServerType == ServerType.SharedApplication)
                        ? ServerType.Application : s.ServerType) == g.Key.ServerType && s.SortNr == g.Key.SortNr select s).ToArray()
            })
            orderby g.SortNr
            select g).ToArray();
    }
}
