/*
 * Data contract for one column whose application value and database value differ, with both values
 * held as strings.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDataColumnDifference
    {
        [DataMember]
        public string Column { get; set; }

        [DataMember]
        public string ApplicationValue { get; set; }

        [DataMember]
        public string DatabaseValue { get; set; }
    }
}
