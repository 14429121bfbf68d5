/*
 * Data contract that names a package by Id and Version.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDBPackage
    {
        [DataMember]
        public string Id { get; set; }
        
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Id "X" with Version "1.0" prints as "X (1.0)", and a null part prints as empty text.
        /// </summary>
        public override string ToString()
        {
            return Id + " (" + Version + ")";
        }
    }
}
