/*
 * Data contract for one package, together with the packages it references and the packages that
 * depend on it.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONDBDependencyInfo
    {
        [DataMember]
        public JSONDBPackage Package { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public JSONDBPackage[] References;

        [DataMember(EmitDefaultValue = false)]
        public JSONDBPackage[] Dependents;

        /// <summary>
        /// Throws when Package is null; otherwise it prints the package's own "Id (Version)" text.
        /// </summary>
        public override string ToString()
        {
            return Package.ToString();
        }
    }
}
