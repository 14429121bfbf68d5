/*
 * Data contract that carries a set of named switches and lists for one database difference run,
 * serialized as a single object. When nothing is set, every boolean is false and both arrays are
 * null.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDatabaseDifferenceParam
    {
        #region Properties

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PackageId { get; set; }

        [DataMember]
        public bool Data { get; set; }

        [DataMember]
        public bool SQLObjects { get; set; }

        [DataMember]
        public bool Entities { get; set; }

        [DataMember]
        public bool Difference { get; set; }

        [DataMember]
        public bool OnlyInDatabase { get; set; }

        [DataMember]
        public bool MissingInDatabase { get; set; }

        [DataMember]
        public bool IgnoreTrivialDifferences { get; set; }

        [DataMember]
        public bool CheckANSIPadding { get; set; }

        /// <summary>
        /// Both arrays are written even when null, because EmitDefaultValue keeps its default here,
        /// unlike the optional members of the other contracts.
        /// </summary>
        [DataMember]
        public string[] IgnorePrefixes { get; set; }

        [DataMember]
        public int[] ValidFillFactors { get; set; }

        [DataMember]
        public bool DataRecordDifferences { get; set; }

        [DataMember]
        public bool CheckFullTextIndexes { get; set; }

        [DataMember]
        public bool CheckXMLIndexes { get; set; }

        #endregion Properties
    }
}
