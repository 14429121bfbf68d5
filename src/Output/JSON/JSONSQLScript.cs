/*
 * Data contract pairing a script name with its full text content; it has no logic.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONSQLScript
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Content { get; set; }
    }
    #endregion
}
