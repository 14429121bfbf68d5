/*
 * Data-contract types written as JSON output. Most have a static ConvertFrom or Convert that
 * copies fields from a package, manifest or format-type object, turning versions and types into
 * strings and collections into arrays. JSONPackage is the shared element type for dependency info,
 * conflicts and licences. JSONLicence works in the other direction: it builds a TopLevelPackage of
 * dependencies from its package list. Members marked EmitDefaultValue = false are left out of the
 * output when they are null or false.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

using GalmeZo.Common;
using GalmeZo.Dependency.Common;
using GalmeZo.FormatTypes.Common;
using GalmeZo.Packaging.Package;
using PackageDependencyInfo = GalmeZo.Common.PackageDependencyInfo;

namespace GalmeZo.Output.JSON
{
    /// <summary>
    /// A flat, serializable view of one PackageDependencyInfo, including its references, dependents
    /// and conflicts.
    /// </summary>
    [DataContract]
    public class JSONDependencyInfo
    {
        [DataMember]
        public JSONPackage Package;

        [DataMember(EmitDefaultValue = false)]
        public string CurrentVersion;

        [DataMember(EmitDefaultValue = false)]
        public string CurrentConfiguration;

        [DataMember(EmitDefaultValue = false)]
        public string ReferencedVersion;

        [DataMember(EmitDefaultValue = false)]
        public string UnreferencedVersion;

        /// <summary>
        /// With EmitDefaultValue = false, this flag is only written when it is true; the same holds
        /// for the two flags below.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public bool IsDevelopmentPackage = false;

        [DataMember(EmitDefaultValue = false)]
        public bool IsAvailable = false;

        [DataMember(EmitDefaultValue = false)]
        public bool Indiv = false;

        [DataMember(EmitDefaultValue = false)]
        public string Action;

        [DataMember(EmitDefaultValue = false)]
        public JSONPackage[] References;

        [DataMember(EmitDefaultValue = false)]
        public JSONPackage[] Dependents;

        [DataMember(EmitDefaultValue = false)]
        public JSONConflict[] Conflicts;

        /// <summary>
        /// Returns null for null input. The Package entry takes its version from the info's own
        /// Version, not from Package.Version. References, Dependents and Conflicts are always set
        /// to arrays, possibly empty, so they are always emitted. An empty array is not a default
        /// value, so EmitDefaultValue = false does not drop it.
        /// </summary>
        public static JSONDependencyInfo ConvertFrom(PackageDependencyInfo packageDependencyInfo)
        {
            if (packageDependencyInfo == null)
            {
                return null;
            }

            var info = new JSONDependencyInfo()
            {
                Package = new JSONPackage()
                {
                    Id = packageDependencyInfo.Package.Id,
                    Version = packageDependencyInfo.Version != null ? packageDependencyInfo.Version.ToString() : null,
                    Configuration = packageDependencyInfo.PackageConfiguration
                },
                IsDevelopmentPackage = packageDependencyInfo.IsDevelopmentPackage,
                IsAvailable = packageDependencyInfo.IsAvailable,
                Indiv = packageDependencyInfo.Indiv,
                Action = packageDependencyInfo.Action
            };
            // The optional values are copied only when present. A missing version, or a
            // configuration that is empty or only whitespace, stays null and so is left out of the
            // JSON.
            if (packageDependencyInfo.CurrentVersion != null) info.CurrentVersion = packageDependencyInfo.CurrentVersion.ToString();
            if (!String.IsNullOrWhiteSpace(packageDependencyInfo.CurrentConfiguration)) info.CurrentConfiguration = packageDependencyInfo.CurrentConfiguration;
            if (packageDependencyInfo.ReferencedVersion != null) info.ReferencedVersion = packageDependencyInfo.ReferencedVersion.ToString();
            // UnreferencedVersion is already a string and is copied unchanged.
            if (packageDependencyInfo.UnreferencedVersion != null) info.UnreferencedVersion = packageDependencyInfo.UnreferencedVersion;

            var references = new System.Collections.ObjectModel.Collection<JSONPackage>();
            foreach (var item in packageDependencyInfo.References)
            {
                references.Add(new JSONPackage()
                {
                    Id = item.Id,
                    Version = item.Version.ToString()
                });
            }
            info.References = references.ToArray();
            var dependents = new System.Collections.ObjectModel.Collection<JSONPackage>();
            foreach (var item in packageDependencyInfo.Dependents)
            {
                dependents.Add(new JSONPackage()
                {
                    Id = item.Id,
                    Version = item.Version.ToString()
                });
            }
            info.Dependents = dependents.ToArray();
            var conflicts = new System.Collections.ObjectModel.Collection<JSONConflict>();
            // Each conflict keeps the conflicting package plus the required and installed
            // versions, all turned to strings with ToString.
            foreach (Conflict item in packageDependencyInfo.Conflicts)
            {
                conflicts.Add(new JSONConflict()
                {
                    Package = new JSONPackage()
                    {
                        Id = item.Package.Id,
                        Version = item.Package.Version.ToString()
                    },
                    RequiredVersion = item.RequiredVersion.ToString(),
                    InstalledVersion = item.InstalledVersion.ToString()
                });
            }
            info.Conflicts = conflicts.ToArray();
            return info;
        }
    }

    /// <summary>
    /// Copies the three naming fields of a FormatConverter.
    /// </summary>
    [DataContract]
    public class JSONFormatConverter
    {
        [DataMember]
        public string ClassName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string ShortName { get; set; }

        public static JSONFormatConverter ConvertFrom(FormatConverter formatConverter)
        {
            return new JSONFormatConverter
            {
                ClassName = formatConverter.ClassName,
                DisplayName = formatConverter.DisplayName,
                ShortName = formatConverter.ShortName
            };
        }
    }

    /// <summary>
    /// A serializable copy of a FormatType's metadata: types are written as strings, and the
    /// remaining values are copied as they are.
    /// </summary>
    [DataContract]
    public class JSONFormatType
    {
        [DataMember]
        public string ClassName { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string ShortName { get; set; }

        [DataMember]
        public string StdFormatType { get; set; }

        [DataMember]
        public string StorageType { get; set; }

        [DataMember]
        public bool IsStorageTypeReferenceType { get; set; }

        [DataMember]
        public string BaseFormatType { get; set; }

        [DataMember]
        public bool Nullable { get; set; }

        [DataMember]
        public string DefaultValue { get; set; }

        [DataMember]
        public string DisplayFormat { get; set; }

        [DataMember]
        public string EditFormat { get; set; }

        [DataMember]
        public string SortFormat { get; set; }

        /// <summary>
        /// These bounds are typed as object, so whatever value the FormatType holds is passed to
        /// the serializer unchanged.
        /// </summary>
        [DataMember]
        public object MinValueInclusive { get; set; }

        [DataMember]
        public object MaxValueInclusive { get; set; }

        [DataMember]
        public uint MinLength { get; set; }

        [DataMember]
        public uint MaxLength { get; set; }

        [DataMember]
        public byte Scale { get; set; }

        [DataMember]
        public byte Precision { get; set; }

        [DataMember]
        public bool SignificantZero { get; set; }

        [DataMember]
        public int ControlType { get; set; }

        [DataMember]
        public byte CellWidth { get; set; }

        [DataMember]
        public byte CellHeight { get; set; }

        [DataMember]
        public byte EditWidth { get; set; }

        [DataMember]
        public byte EditHeight { get; set; }

        [DataMember]
        public byte MinCellWidth { get; set; }

        [DataMember]
        public byte MaxCellWidth { get; set; }

        [DataMember]
        public string MaxEditMode { get; set; }

        [DataMember]
        public int Alignment { get; set; }

        [DataMember]
        public string ListDataSource { get; set; }

        [DataMember]
        public string ListValueMember { get; set; }

        [DataMember]
        public string ListDisplayMember { get; set; }

        [DataMember]
        public string Converter { get; set; }

        [DataMember]
        public string ShortCaption { get; set; }

        [DataMember]
        public string Caption { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool AutoPostBack { get; set; }

        [DataMember]
        public string WrappedType { get; set; }

        [DataMember]
        public string SQLType { get; set; }

        [DataMember]
        public string ADEDatentyp { get; set; }

        [DataMember]
        public string ADESQLTyp { get; set; }

        [DataMember]
        public bool ComplexStorageType { get; set; }

        /// <summary>
        /// Null handling differs from field to field. When StorageType is null, StorageType stays
        /// null and IsStorageTypeReferenceType is false. A null BaseFormatType or DefaultValue
        /// becomes an empty string instead. For example, a storage type of typeof(string) gives
        /// "System.String" and true, while typeof(int) gives "System.Int32" and false.
        /// </summary>
        public static JSONFormatType ConvertFrom(FormatType formatType)
        {
            return new JSONFormatType
            {
                ClassName = formatType.ClassName,
                DisplayName = formatType.DisplayName,
                ShortName = formatType.ShortName,
                StdFormatType = formatType.StdFormatType.ToString(),
                StorageType = formatType.StorageType != null ? formatType.StorageType.ToString() : null,
                IsStorageTypeReferenceType = formatType.StorageType != null ? !formatType.StorageType.IsValueType : false,
                BaseFormatType = formatType.BaseFormatType != null ? formatType.BaseFormatType.ToString() : string.Empty,
                DisplayFormat = formatType.DisplayFormat,
                EditFormat = formatType.EditFormat,
                SortFormat = formatType.SortFormat,
                Nullable = formatType.Nullable,
                MinValueInclusive = formatType.MinValueInclusive,
                MaxValueInclusive = formatType.MaxValueInclusive,
                MinLength = formatType.MinLength,
                MaxLength = formatType.MaxLength,
                Scale = formatType.Scale,
                Precision = formatType.Precision,
                SignificantZero = formatType.SignificantZero,
                ControlType = formatType.ControlType,
                CellWidth = formatType.CellWidth,
                CellHeight = formatType.CellHeight,
                EditWidth = formatType.EditWidth,
                EditHeight = formatType.EditHeight,
                MinCellWidth = formatType.MinCellWidth,
                MaxCellWidth = formatType.MaxCellWidth,
                MaxEditMode = formatType.MaxEditMode,
                Alignment = formatType.Alignment,
                DefaultValue = formatType.DefaultValue != null ? formatType.DefaultValue.ToString() : string.Empty,
                ListDataSource = formatType.ListDataSource,
                ListValueMember = formatType.ListValueMember,
                ListDisplayMember = formatType.ListDisplayMember,
                Converter = formatType.Converter,
                ShortCaption = formatType.ShortCaption,
                Caption = formatType.Caption,
                Description = formatType.Description,
                AutoPostBack = formatType.AutoPostBack,
                WrappedType = formatType.WrappedType.ToString(),
                SQLType = formatType.SQLType,
                ADEDatentyp = formatType.ADEDatentyp,
                ADESQLTyp = formatType.ADESQLTyp,
                ComplexStorageType = formatType.ComplexStorageType
            };
        }

        /// <summary>
        /// Returns DisplayName, so a list of format types shows their display names.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Licence data read from JSON. It exposes a text summary and can be turned into the set of
    /// packages it grants.
    /// </summary>
    [DataContract]
    public class JSONLicence : ILicence
    {
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string Product { get; set; }

        [DataMember]
        public string Release { get; set; }

        [DataMember]
        public JSONPackage[] Packages { get; set; }

        /// <summary>
        /// Four lines joined with CRLF. For example, Packages [{Id "A", Version "1.0"}, {Id "B",
        /// Version "2"}] gives the line "Packages: A (1.0), B (2)".
        /// </summary>
        public string TechSummary
        {
            get
            {
                return "Product: " + Product + "\r\n" +
                       "Release: " + Release + "\r\n" +
                       "Packages: " + String.Join(", ", Packages.Select(p => p.Id + " (" + p.Version + ")")) + "\r\n" +
                       "Customer Id: " + CustomerId;
            }
        }

        /// <summary>
        /// Builds one PackageDependency per listed package. When Packages is null, the result is a
        /// TopLevelPackage with no dependencies.
        /// </summary>
        public TopLevelPackage ConvertToTopLevelPackage()
        {
            var dependencies = new System.Collections.ObjectModel.Collection<PackageDependency>();

            if (Packages != null)
            {
                foreach (var package in Packages)
                {
                    // missing versions are an error
                    if (package.Version == "#")
                    {
                        // The marker value "#" stops the whole conversion, naming the offending
                        // package.
                        throw new Exception("No version found for package '" + package.Id + "' in manifest file.");
                    }

                    // Version is optional, allow all versions
                    if (String.IsNullOrEmpty(package.Version))
                    {
                        dependencies.Add(new PackageDependency(package.Id));
                    }
                    else
                    {
                        // debug configuration requires corresponding dependency
                        LegacyVersionRange version = new LegacyVersionRange(new LegacyNuGetVersion(
                            String.Equals(package.Configuration, "Debug", StringComparison.OrdinalIgnoreCase)
                            && !package.Version.EndsWith("-d", StringComparison.OrdinalIgnoreCase)
                            ? package.Version + "-d"
                            : package.Version));
                        // For example, Version "2.1" with Configuration "debug" becomes "2.1-d",
                        // while "2.1-D" stays unchanged because the suffix check ignores case. Any
                        // configuration other than Debug keeps "2.1".
                        dependencies.Add(new PackageDependency(package.Id, version));
                    }
                }
            }

            return new TopLevelPackage(dependencies);
        }
    }

    /// <summary>
    /// The package identity shared by several JSON types: id, version string and optional build
    /// configuration.
    /// </summary>
    [DataContract]
    public class JSONPackage
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Left out of the JSON when null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string Configuration { get; set; }

        /// <summary>
        /// Derived from Version and never serialized. The suffix check here is case-sensitive:
        /// "1.0-d" gives true, "1.0-D" gives false.
        /// </summary>
        [IgnoreDataMember]
        public bool IsDebugVersion
        {
            get { return !String.IsNullOrEmpty(Version) && Version.EndsWith("-d"); }
        }

        /// <summary>
        /// For example, "A (1.0, Debug)". A null Configuration yields "A (1.0, )".
        /// </summary>
        public override string ToString()
        {
            return Id + " (" + Version + ", " + Configuration + ")";
        }
    }

    [DataContract]
    public class JSONDependency
    {
        [DataMember]
        public string Id;

        [DataMember]
        public string Version;

        /// <summary>
        /// Keeps only the lower bound's original text. A range [1.0, 2.0) becomes "1.0", and a
        /// range with no lower bound gives a null Version; any upper bound is dropped.
        /// </summary>
        public static JSONDependency Convert(PackageDependency dependency)
        {
            return new JSONDependency()
            {
                Id = dependency.Id,
                Version = dependency.VersionRange.MinVersion != null ? dependency.VersionRange.MinVersion.OriginalVersion : null
            };
        }
    }

    [DataContract]
    public class JSONFile
    {
        [DataMember]
        public string Source;

        [DataMember(EmitDefaultValue = false)]
        public string Target;

        [DataMember(EmitDefaultValue = false)]
        public string Exclude;

        /// <summary>
        /// Copies the source, target and exclude patterns of one manifest file entry.
        /// </summary>
        public static JSONFile Convert(ManifestFile file)
        {
            return new JSONFile()
            {
                Source = file.Source,
                Target = file.Target,
                Exclude = file.Exclude
            };
        }
    }

    /// <summary>
    /// A serializable summary of a package manifest: metadata, dependencies and file list.
    /// </summary>
    [DataContract]
    public class JSONManifest
    {
        [DataMember]
        public string Id;

        [DataMember]
        public string Version;

        [DataMember(EmitDefaultValue = false)]
        public string Title;

        [DataMember(EmitDefaultValue = false)]
        public string Summary;

        [DataMember]
        public string Authors;

        [DataMember(EmitDefaultValue = false)]
        public string Owners;

        [DataMember(EmitDefaultValue = false)]
        public string Tags;

        [DataMember]
        public string Description;

        [DataMember(EmitDefaultValue = false)]
        public string ReleaseNotes;

        [DataMember]
        public JSONDependency[] Dependencies;

        [DataMember]
        public JSONFile[] Files;

        /// <summary>
        /// Returns null when the manifest or its metadata is null. Authors and Owners are joined
        /// with ", ". Only the first dependency group is converted, so the dependencies of any
        /// later groups are missing from the output. Dependencies and Files stay null when there is
        /// nothing to copy, and because they lack EmitDefaultValue = false they are then written as
        /// null.
        /// </summary>
        public static JSONManifest ConvertFrom(Manifest manifest)
        {
            if (manifest == null || manifest.Metadata == null)
            {
                return null;
            }

            var json = new JSONManifest()
            {
                Id = manifest.Metadata.Id,
                Version = manifest.Metadata.Version.OriginalVersion,
                Title = manifest.Metadata.Title,
                Summary = manifest.Metadata.Summary,
                Authors = String.Join(", ", manifest.Metadata.Authors),
                Owners = String.Join(", ", manifest.Metadata.Owners),
                Tags = manifest.Metadata.Tags,
                Description = manifest.Metadata.Description,
                ReleaseNotes = manifest.Metadata.ReleaseNotes
            };

            if (manifest.Metadata.DependencyGroups != null && manifest.Metadata.DependencyGroups.Any())
            {
                var dependencies = new System.Collections.ObjectModel.Collection<JSONDependency>();
                foreach (PackageDependency item in manifest.Metadata.DependencyGroups.First().Packages)
                {
                    dependencies.Add(JSONDependency.Convert(item));
                }
                json.Dependencies = dependencies.ToArray();
            }

            if (manifest.Files != null && manifest.Files.Any())
            {
                var files = new System.Collections.ObjectModel.Collection<JSONFile>();
                foreach (ManifestFile item in manifest.Files)
                {
                    files.Add(JSONFile.Convert(item));
                }
                json.Files = files.ToArray();
            }

            return json;
        }
    }

    /// <summary>
    /// Wraps a single text message for JSON output.
    /// </summary>
    [DataContract]
    public class JSONMessage
    {
        [DataMember]
        public string Message;
    }

    /// <summary>
    /// One key/value pair of strings for JSON output.
    /// </summary>
    [DataContract]
    public class JSONData
    {
        [DataMember]
        public string Key;

        [DataMember]
        public string Value;
    }

    /// <summary>
    /// Package metadata shaped for display, with authors, owners and dependencies flattened into
    /// strings.
    /// </summary>
    [DataContract]
    public class JSONPackageMetadata
    {
        [DataMember]
        public string Id;

        [DataMember]
        public string Version;

        [DataMember(EmitDefaultValue = false)]
        public string Title;

        [DataMember]
        public string Authors;

        [DataMember(EmitDefaultValue = false)]
        public string Owners;

        [DataMember(EmitDefaultValue = false)]
        public string Summary;

        [DataMember]
        public string Description;

        [DataMember(EmitDefaultValue = false)]
        public string ReleaseNotes;

        [DataMember(EmitDefaultValue = false)]
        public DateTimeOffset? PublishDate;

        [DataMember]
        public string Dependencies;

        [DataMember]
        public string Tags;

        /// <summary>
        /// Null Authors or Owners become an empty string instead of failing. PublishDate is left
        /// out when the package has none. For example, a first dependency group holding B from
        /// 1.0.0 and C from 2.0.0 gives Dependencies "B 1.0.0, C 2.0.0". A dependency with no lower
        /// bound formats as just "B ", because String.Format writes null as empty.
        /// </summary>
        public static JSONPackageMetadata ConvertFrom(IPackage package)
        {
            var json = new JSONPackageMetadata
            {
                Id = package.Id,
                Version = package.Version.OriginalVersion,
                Title = package.Title,
                Authors = string.Join(", ", package.Authors ?? Enumerable.Empty<string>()),
                Owners = string.Join(", ", package.Owners ?? Enumerable.Empty<string>()),
                Summary = package.Summary,
                Description = package.Description,
                ReleaseNotes = package.ReleaseNotes,
                Tags = package.Tags,
                PublishDate = package.Published
            };
            // Dependencies stays null when there are no groups or the first group has no packages.
            // Later groups are never read.
            if (package.DependencyGroups != null && package.DependencyGroups.Any() && package.DependencyGroups.First().Packages.Any())
            {
                json.Dependencies = string.Join(", ",
                    package.DependencyGroups.First().Packages.Select(
                        dependentPackage => String.Format("{0} {1}", dependentPackage.Id, dependentPackage.VersionRange.MinVersion)));
            }

            return json;
        }
    }
}
