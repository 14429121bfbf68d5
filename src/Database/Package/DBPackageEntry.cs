/*
 * A node in a dependency graph of database packages that wraps one DBPackage. Id, version and
 * local path come from the wrapped package. The node keeps separate sets of neighbours for direct,
 * breaking-change, own-version and transitive links, and each set has dependent and reference
 * directions filled by the Add methods. References and Dependents are computed as unions of the
 * direct and own-version sets, and the top and bottom level flags are derived from those unions.
 * Equality by id and version string lets the sets drop duplicate entries.
 */
using NuGet.Versioning;
using System;
using System.Collections.Generic;
using System.Linq;
using GalmeZo.Common;

namespace GalmeZo.Database.Package
{
    public class DBPackageEntry : IDependency
    {
        public string Id
        {
            get
            {
                return Package.Id;
            }
        }

        public NuGetVersion Version
        {
            get
            {
                // Builds a new LegacyNuGetVersion from the package's version string on every call.
                return new LegacyNuGetVersion(Package.Version);
            }
        }

        public long Level
        {
            get; set;
        }

        public bool InconsistentReferences
        {
            get;set;
        }

        /// <summary>
        /// True when there are no direct or own-version dependents. Breaking-change and transitive
        /// dependents are not counted.
        /// </summary>
        public bool IsTopLevel
        {
            get
            {
                return !Dependents.Any();
            }
        }

        /// <summary>
        /// True when there are no direct or own-version references. Breaking-change and transitive
        /// references are not counted.
        /// </summary>
        public bool IsBottomLevel
        {
            get
            {
                return !References.Any();
            }
        }

        /// <summary>
        /// The entry's hash comes from Package.Id and Package.Version, which stay settable. If
        /// either changes while the entry sits in a HashSet, that set can no longer find it.
        /// </summary>
        public DBPackage Package
        {
            get;
        }

        public HashSet<DBPackageEntry> DirectDependents
        {
            get;
        }

        public HashSet<DBPackageEntry> DirectReferences
        {
            get;
        }

        public HashSet<DBPackageEntry> BreakingChangeDependents
        {
            get;
        }

        public HashSet<DBPackageEntry> BreakingChangeReferences
        {
            get;
        }

        public HashSet<DBPackageEntry> OwnVersionDependents
        {
            get;
        }

        public HashSet<DBPackageEntry> OwnVersionReferences
        {
            get;
        }

        public HashSet<DBPackageEntry> TransitiveReferences
        {
            get;
        }

        public string LocalPath
        {
            get
            {
                return Package.LocalPath;
            }
        }

        /// <summary>
        /// Always false for database packages.
        /// </summary>
        public bool Indiv
        {
            get
            {
                return false;
            }
        }

        public bool Local
        {
            get; set;
        }

        /// <summary>
        /// A new set is built on each read, so adding to the result does not change this entry.
        /// Entries that appear in both source sets collapse into one through Equals.
        /// </summary>
        public HashSet<DBPackageEntry> References
        {
            get
            {
                HashSet<DBPackageEntry> references = new HashSet<DBPackageEntry>();
                references.UnionWith(DirectReferences);
                references.UnionWith(OwnVersionReferences);
                return references;
            }
        }

        public HashSet<DBPackageEntry> Dependents
        {
            get
            {
                HashSet<DBPackageEntry> dependents = new HashSet<DBPackageEntry>();
                dependents.UnionWith(DirectDependents);
                dependents.UnionWith(OwnVersionDependents);
                return dependents;
            }
        }

        /// <summary>
        /// A null package throws. Every set starts empty, so the Add methods and the unions never
        /// meet a null set.
        /// </summary>
        public DBPackageEntry(DBPackage package)
        {
            if (package == null)
            {
                throw new ArgumentNullException("package");
            }

            this.Package = package;
            DirectDependents = new HashSet<DBPackageEntry>();
            DirectReferences = new HashSet<DBPackageEntry>();
            BreakingChangeDependents = new HashSet<DBPackageEntry>();
            BreakingChangeReferences = new HashSet<DBPackageEntry>();
            OwnVersionDependents = new HashSet<DBPackageEntry>();
            OwnVersionReferences = new HashSet<DBPackageEntry>();
            TransitiveReferences = new HashSet<DBPackageEntry>();
        }

        /// <summary>
        /// Each Add method ignores null, and an entry equal to one already present is not added
        /// again. Links go one way only: adding a dependent here does not add this entry as a
        /// reference on the other node, so callers must make both calls.
        /// </summary>
        public void AddDependent(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            DirectDependents.Add(package);
        }

        public void AddReference(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            DirectReferences.Add(package);
        }

        public void AddBreakingChangeDependent(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            BreakingChangeDependents.Add(package);
        }

        public void AddBreakingChangeReference(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            BreakingChangeReferences.Add(package);
        }

        public void AddOwnVersionDependent(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            OwnVersionDependents.Add(package);
        }

        public void AddOwnVersionReference(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            OwnVersionReferences.Add(package);
        }

        public void AddTransitiveReference(DBPackageEntry package)
        {
            if (package == null)
            {
                return;
            }
            TransitiveReferences.Add(package);
        }

        /// <summary>
        /// Returns the ids of the direct and own-version references, or an empty array when there
        /// are none.
        /// </summary>
        public string[] GetReferences()
        {
            if (References.Any())
            {
                return References.Select(p => p.Id).ToArray();
            }
            return new string[0];
        }

        /// <summary>
        /// The version is only checked for null. The result is the same as from the overload
        /// without a version.
        /// </summary>
        public string[] GetReferences(NuGetVersion version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            if (!References.Any())
            {
                return new string[0];
            }

            return References.Select(p => p.Id).ToArray();
        }

        /// <summary>
        /// Hands this entry to the visitor, which gets its concrete DBPackageEntry overload.
        /// </summary>
        public void Accept(IVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override string ToString()
        {
            // Uses the raw version string from the package, not the Version property.
            return this.Id + " (" + Package.Version + ")";
        }

        /// <summary>
        /// Id and version string are compared ignoring case, and the hash code ignores case too,
        /// so entries differing only in case are Equal and hash alike in sets.
        /// </summary>
        public override bool Equals(object other)
        {
            if (!(other is DBPackageEntry))
            {
                return false;
            }
            DBPackageEntry otherPackage = (DBPackageEntry)other;
            return this.Id.Equals(otherPackage.Id, StringComparison.OrdinalIgnoreCase) && Package.Version.Equals(otherPackage.Package.Version, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Id + ":" + Package.Version);
        }
    }
}
