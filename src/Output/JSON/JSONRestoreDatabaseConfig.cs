/*
 * Plain data contract holding a subscription id, a resource group and server name, backup
 * retention settings, wait-loop counts and times, and three data paths. It has no logic. Every
 * member is serialized, and the integer members are 0 unless set.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONRestoreDatabaseConfig
    {
        [DataMember]
        public string SubscriptionId { get; set; }
        [DataMember]
        public string ResourceGroupName { get; set; }
        [DataMember]
        public string ServerName { get; set; }
        [DataMember]
        public bool SetRetention { get; set; }
        [DataMember]
        public int DatabaseBackupRetention { get; set; }
        [DataMember]
        public int DeletedDatabaseBackupRetention { get; set; }
        [DataMember]
        public int WaitLoops { get; set; }
        [DataMember]
        public int WaitTime { get; set; }
        [DataMember]
        public bool CheckWaitResource { get; set; }
        [DataMember]
        public string MasterDataPath { get; set; }
        [DataMember]
        public string NextDataPath { get; set; }
        [DataMember]
        public string LogDataPath { get; set; }
    }
    #endregion
}
