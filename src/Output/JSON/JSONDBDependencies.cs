/*
 * Data contract that pairs package differences with optional per-package dependency details. A
 * null DBPackages is omitted when serialized.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDBDependencies
    {
        [DataMember]
        public JSONDBDifference[] Packages { get; set; }
        
        [DataMember(EmitDefaultValue = false)]
        public JSONDBDependencyInfo[] DBPackages { get; set; }
    }
}
