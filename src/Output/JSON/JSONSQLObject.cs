/*
 * Data contract describing one SQL object: its name, type, an Indiv flag, three definition texts
 * (drop, plain and full), a path and a package id; all members are serialized and nothing is
 * computed.
 */
using System;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONSQLObject
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public bool Indiv { get; set; }
        [DataMember]
        public string DropDefinition { get; set; }
        [DataMember]
        public string Definition { get; set; }
        [DataMember]
        public string FullDefinition { get; set; }
        [DataMember]
        public string Path { get; set; }
        [DataMember]
        public string PackageId { get; set; }
    }
    #endregion
}
