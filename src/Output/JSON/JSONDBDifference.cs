/*
 * Data contract that sets a package's application version against its database version and the
 * action chosen for it.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDBDifference
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string DBVersion { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public bool Indiv;

        [DataMember]
        public string Action { get; set; }

        /// <summary>
        /// For example, Id "A", Version "2", DBVersion "1" and Action "Update" print as "A: App 2,
        /// DB 1 (Update, Indiv: False)".
        /// </summary>
        public override string ToString() => $"{Id}: App {Version}, DB {DBVersion} ({Action}, Indiv: {Indiv})";
    }
}
