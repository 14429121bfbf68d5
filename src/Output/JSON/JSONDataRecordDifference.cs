/*
 * Data contract for one differing record, identified by entity and key, with a summary text and
 * its per-column differences.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDataRecordDifference
    {
        #region Properties

        [DataMember]
        public string Entity { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Difference { get; set; }

        [DataMember]
        public JSONDataColumnDifference[] ColumnDifferences { get; set; }

        #endregion Properties
    }
}
