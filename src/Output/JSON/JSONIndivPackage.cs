/*
 * Maps an IndivPackage to and from a serializable contract. ConvertFrom joins the authors with ",
 * " and converts each file through its own Convert method. It also collapses the first dependency
 * group into one text line. Convert goes the other way: it rebuilds the version, splits authors on
 * commas and restores file paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using GalmeZo.Indiv.Common;
using GalmeZo.Common;
using NuGet.Packaging.Core;

namespace GalmeZo.Output.JSON
{
    #region Data Contracts
    [DataContract]
    public class JSONIndivPackage
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string Authors { get; set; }
        [DataMember]
        public string Description { get; set; }
        /// <summary>
        /// Dependencies is a public field rather than a property; [DataMember] still includes it in
        /// the output.
        /// </summary>
        [DataMember]
        public string Dependencies;
        [DataMember]
        public JSONIndivFile[] Files { get; set; }

        public static JSONIndivPackage ConvertFrom(IndivPackage indivPackage)
        {
            if (indivPackage == null)
                return null;

            var result = new JSONIndivPackage()
            {
                Id = indivPackage.Id,
                Version = indivPackage.Version.ToString(),
                Title = indivPackage.Title,
                Authors = string.Join(", ", indivPackage.Authors),
                Description = indivPackage.Description
            };
            if (indivPackage.Files != null && indivPackage.Files.Any())
            {
                ICollection<JSONIndivFile> files = new Collection<JSONIndivFile>();
                foreach (var file in indivPackage.Files)
                    files.Add(file.Convert());
                result.Files = files.ToArray();
            }
            // Only the first dependency group is read, and only when it has packages, because
            // Aggregate without a seed throws on an empty sequence. For packages A and B with
            // ranges r1 and r2 the result is "A r1, B r2"; a package without a range contributes
            // its id followed by a space.
            if (indivPackage.DependencyGroups != null && indivPackage.DependencyGroups.Any() && indivPackage.DependencyGroups.First().Packages.Any())
            {
                result.Dependencies = indivPackage.DependencyGroups.First().Packages.Select(p2 => p2.Id + " " + p2.VersionRange?.ToString()).Aggregate((current, x) => current + ", " + x);
            }

            return result;
        }

        public IndivPackage Convert()
        {
            var result = new IndivPackage();
            result.Id = Id;
            result.Version = new LegacyNuGetVersion(Version);
            result.Title = Title;
            result.Authors = Authors.Split(',');
            result.Description = Description;
            // Files becomes null when the contract has no files; otherwise each entry yields a new
            // IndivFile carrying only its Path.
            result.Files = Files != null && Files.Any() ? new Collection<IndivFile>(Files.Select(f => new IndivFile()
            {
                Path = f.Path
            }).ToList()).ToArray() : null;
            return result;
        }
    }
    #endregion
}
