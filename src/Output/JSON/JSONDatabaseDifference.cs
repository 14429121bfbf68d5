/*
 * Data contract for one differing database object: its package, whether it is Indiv, its source
 * file, the files to load and any record-level differences. Every member keeps the default
 * EmitDefaultValue, so nulls and false values are still written out.
 */
using System.Runtime.Serialization;
using System;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDatabaseDifference
    {
        #region Properties

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Group { get; set; }

        [DataMember]
        public string Difference { get; set; }

        [DataMember]
        public string[] DifferenceTypes { get; set; }

        [DataMember]
        public string PackageId { get; set; }

        [DataMember]
        public bool Indiv { get; set; }

        [DataMember]
        public string File { get; set; }

        [DataMember]
        public string[] FilesToLoad { get; set; }

        [DataMember]
        public JSONDataRecordDifference[] DataDifferences { get; set; }

        #endregion Properties
    }
}
