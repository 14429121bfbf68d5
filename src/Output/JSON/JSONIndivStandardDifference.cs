/*
 * Defines two data contracts. JSONIndivStandardDifference holds one comparison result copied from
 * an Individualisation. JSONIndivStandardDifferenceParam carries a package id, a name, a set of
 * boolean switches and a working directory path. Neither class acts on its flags; they are only
 * copied and serialized.
 */
using System;
using System.Runtime.Serialization;
using GalmeZo.Indiv.Common;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONIndivStandardDifference
    {
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Type { get; set; }
        [DataMember]
        public string PackageId { get; set; }
        [DataMember]
        public bool NotAccepted { get; set; }
        [DataMember]
        public bool Accepted { get; set; }
        [DataMember]
        public bool ChangedStandard { get; set; }
        [DataMember]
        public bool WithoutStandard { get; set; }
        [DataMember]
        public bool Identical { get; set; }
        [DataMember]
        public string IndivFile { get; set; }
        [DataMember]
        public string StandardFile { get; set; }

        /// <summary>
        /// Returns null for a null source; otherwise copies every field one-to-one, including the
        /// five status flags, which are independent booleans and are not checked against each other
        /// here.
        /// </summary>
        public static JSONIndivStandardDifference Convert(Individualisation individualisation)
        {
            if (individualisation == null)
                return null;
            return new JSONIndivStandardDifference()
            {
                PackageId = individualisation.PackageId,
                IndivFile = individualisation.IndivFile,
                Name = individualisation.Name,
                Type = individualisation.Type,
                StandardFile = individualisation.StandardFile,
                WithoutStandard = individualisation.WithoutStandard,
                Accepted = individualisation.Accepted,
                NotAccepted = individualisation.NotAccepted,
                ChangedStandard = individualisation.ChangedStandard,
                Identical = individualisation.Identical
            };
        }

        /// <summary>
        /// Produces a label such as "a.sql, P1, b.sql" from IndivFile, PackageId and StandardFile;
        /// null parts contribute empty text, so all-null values give ", , ".
        /// </summary>
        public override string ToString()
        {
            return IndivFile + ", " + PackageId + ", " + StandardFile;
        }
    }

    [DataContract]
    public class JSONIndivStandardDifferenceParam
    {
        [DataMember]
        public string PackageId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public bool Data { get; set; }
        [DataMember]
        public bool SQLObjects { get; set; }
        [DataMember]
        public bool Entities { get; set; }
        [DataMember]
        public bool Files { get; set; }
        [DataMember]
        public bool NotAccepted { get; set; }
        [DataMember]
        public bool Accepted { get; set; }
        [DataMember]
        public bool ChangedStandard { get; set; }
        [DataMember]
        public bool WithoutStandard { get; set; }
        [DataMember]
        public bool Identical { get; set; }
        /// <summary>
        /// IgnoreCheckStandard and StandardWorkingDirectory are plain values; nothing in this class
        /// reads or validates them.
        /// </summary>
        [DataMember]
        public bool IgnoreCheckStandard { get; set; }
        [DataMember]
        public string StandardWorkingDirectory { get; set; }
    }
    #endregion
}
