/*
 * Two plain data contracts: JSONNameValue is a generic name/value string pair, and
 * JSONServerInformation groups a server's name, hostname, type and message with an array of such
 * pairs.
 */
using System;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONNameValue
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Value { get; set; }
    }
    #region Data Contracts
    [DataContract]
    public class JSONServerInformation
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Hostname { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public JSONNameValue[] Informations { get; set; }
    }
    #endregion
}
