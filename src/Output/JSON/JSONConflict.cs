/*
 * Data contract pairing a package with a required and an installed version string, serialized as
 * they are.
 */
using System.Runtime.Serialization;

namespace GalmeZo.Output.JSON
{
    [DataContract]
    public class JSONConflict
    {
        [DataMember]
        public JSONPackage Package;
        [DataMember]
        public string RequiredVersion;
        [DataMember]
        public string InstalledVersion;
    }
}
