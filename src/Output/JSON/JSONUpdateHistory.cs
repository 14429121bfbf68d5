/*
 * Data contracts for recording a change: an action on a named set, identified by primary-key
 * column/value pairs, with per-column differences between the data-file value and the database
 * value.
 */
using System;
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONChange
    {
        [DataMember]
        public string Action { get; set; }
        [DataMember]
        public string Set { get; set; }
        [DataMember]
        public JSONChangePKeyColumn[] PrimaryKey { get; set; }
        [DataMember]
        public JSONFieldDifference[] Differences { get; set; }
    }

    #region Data Contracts
    [DataContract]
    public class JSONChangePKeyColumn
    {
        [DataMember]
        public string Column { get; set; }
        /// <summary>
        /// Typed as object, so how each value is serialized depends on the runtime type stored in
        /// it.
        /// </summary>
        [DataMember]
        public object Value { get; set; }
    }
    #endregion

    #region Data Contracts
    [DataContract]
    public class JSONFieldDifference
    {
        [DataMember]
        public string Column { get; set; }
        [DataMember]
        public object ValueInDataFile { get; set; }
        [DataMember]
        public object ValueInDatabase { get; set; }
    }
    #endregion
}
