/*
 * Data contracts that describe an installed package and its dependencies for DataContract
 * serialization. LocalRepositoryPackage rebuilds a package from them.
 */
using System.Runtime.Serialization;
using System;

namespace GalmeZo.Repository.Common
{
    [DataContract]
    public class InstalledPackage
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Members marked EmitDefaultValue = false are omitted from the serialized output while
        /// they hold their default, so a false Indiv flag or a null Title is not written.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool Indiv { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Title { get; set; }

        [DataMember]
        public string[] Authors { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string[] Owners { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Uri IconUrl { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Uri LicenseUrl { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public Uri ProjectUrl { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Summary { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string ReleaseNotes { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Tags { get; set; }

        [DataMember(EmitDefaultValue = false)]
        public string Copyright { get; set; }

        [DataMember]
        public InstalledPackageDependency[] Dependencies { get; set; }
    }

    [DataContract]
    public class InstalledPackageDependency
    {
        [DataMember]
        public string Id { get; set; }

        /// <summary>
        /// Holds a single version string, not a range. A null value is accepted and is read back by
        /// LocalRepositoryPackage as any version.
        /// </summary>
        [DataMember]
        public string Version { get; set; }
    }
}
