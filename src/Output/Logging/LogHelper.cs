/*
 * Renders the program's domain objects (package and dependency lists, SQL objects, templates,
 * format types and converters, server states and information, database differences) as multi-line
 * plain text for logging, plus a mapping from output level to a short tag. Each GetMessage
 * overload walks its input once and builds the text in a StringBuilder, mostly one AppendLine per
 * item. A few overloads hand the formatting to IndivPackageManager or to another GetMessage
 * overload. Null input yields either an empty string or a fixed placeholder sentence, depending on
 * the overload. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalmeZo.Common;
using GalmeZo.Database.Common;
using GalmeZo.DataFile.Model;
using GalmeZo.Dependency.Common;
using GalmeZo.FormatTypes.Common;
using GalmeZo.Indiv;
using GalmeZo.Indiv.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Packaging.Package;
using GalmeZo.SQLObjects.Model;
using NuGet.Frameworks;

namespace GalmeZo.Output.Logging
{
    public static class LogHelper
    {
        /// <summary>
        /// Maps a level to its log tag; any value not matched here, including values outside the
        /// named cases, becomes "INFO".
        /// </summary>
        public static string ConvertOutputLevel(this OutputLevel level)
        {
            switch (level)
            {
                case OutputLevel.Trace:
                    return "TRACE";
                case OutputLevel.Warning:
                    return "WARN";
                case OutputLevel.Error:
                    return "ERROR";
                default:
                    return "INFO";
            }
        }

        /// <summary>
        /// Writes each string on its own line, so the result ends with a newline; GetMessage("a",
        /// "b") gives "a", newline, "b", newline. A null array gives an empty string.
        /// </summary>
        public static string GetMessage(params string[] data)
        {
            if (data == null) return string.Empty;

            var message = new StringBuilder();

            foreach (var entry in data)
            {
                message.AppendLine(entry);
            }

            return message.ToString();
        }

        /// <summary>
        /// Writes each pair as "Item1: Item2" on its own line; a null array gives an empty string.
        /// </summary>
        public static string GetMessage(params Tuple<string, string>[] data)
        {
            if (data == null) return string.Empty;

            var message = new StringBuilder();

            foreach (var entry in data)
            {
                message.AppendLine($"{entry.Item1}: {entry.Item2}");
            }

            return message.ToString();
        }

        /// <summary>
        /// Writes one "Id: Version" line per package.
        /// </summary>
        public static string GetMessage(this IEnumerable<IPackage> packages)
        {
            if (packages == null) return string.Empty;

            var message = new StringBuilder();

            foreach (var package in packages)
            {
                message.AppendLine($"{package.Id}: {package.Version}");
            }

            return message.ToString();
        }

        /// <summary>
        /// Builds a full report per dependency: one summary line, then three indented sections
        /// (References, Dependents, Conflicts). Each section prints "-" when it has no content, so
        /// a header is never left bare.
        /// </summary>
        public static string GetMessage(this ICollection<PackageDependencyInfo> dependencies)
        {
            if (dependencies == null) return string.Empty;

            var message = new StringBuilder();

            foreach (var entry in dependencies)
            {
                // Missing current or referenced versions and a missing unreferenced version print
                // as "-", and an empty Action prints as "None". The Directly/Indirectly word comes
                // from the package entry's IsDirectlyReferenced flag.
                message.AppendLine($"{entry.PackageEntry.Id}, (Required: {entry.PackageEntry.Version}, Current: {(entry.CurrentVersion == null ? "-" : entry.CurrentVersion.ToString())}, Referenced: {(entry.ReferencedVersion == null ? "-" : entry.ReferencedVersion.ToString())}, Unreferenced: {entry.UnreferencedVersion ?? "-"}), Dev-Package: {entry.IsDevelopmentPackage}, Configuration: {entry.PackageConfiguration}, {(entry.PackageEntry.IsDirectlyReferenced ? "Directly" : "Indirectly")} referenced, Available: {entry.IsAvailable}, Indiv: {entry.Indiv}, Action: {(string.IsNullOrEmpty(entry.Action) ? "None" : entry.Action)}");

                message.AppendLine("  References:");
                foreach (var item in entry.PackageEntry.References)
                {
                    // Each key's packages are joined as "Id (Version)" separated by ", ";
                    // Aggregate has no seed, so it needs every key to map to at least one package.
                    message.AppendLine($"    {item.Key}: {item.Value.Select(x => $"{x.Id} ({x.Version})").Aggregate((x, y) => $"{x}, {y}")}");
                }
                // The placeholder is checked after the loop, so it appears only when there were no
                // keys at all.
                if (!entry.PackageEntry.References.Any())
                {
                    message.AppendLine($"    -");
                }

                message.AppendLine("  Dependents:");
                foreach (var item in entry.PackageEntry.Dependents)
                {
                    message.AppendLine($"    {item.Key}: {item.Value.Select(x => $"{x.Id} ({x.Version})").Aggregate((x, y) => $"{x}, {y}")}");
                }
                if (!entry.PackageEntry.Dependents.Any())
                {
                    message.AppendLine($"    -");
                }

                message.AppendLine("  Conflicts:");
                // Each conflict names the package, the version it needs and the version actually
                // installed.
                if (entry.Conflicts.Any())
                {
                    foreach (var conflict in entry.Conflicts)
                    {
                        message.AppendLine($"    Requires of package '{conflict.Package.Id}' version '{conflict.RequiredVersion}' instead of '{conflict.InstalledVersion}'.");
                    }
                }
                else
                {
                    message.AppendLine($"    -");
                }
            }
            return message.ToString();
        }

        /// <summary>
        /// The summary text comes entirely from IndivPackageManager; Append adds no separator, so
        /// any line breaks between packages must come from that summary.
        /// </summary>
        public static string GetMessage(this ICollection<IndivPackage> indivPackages)
        {
            if (indivPackages == null) return string.Empty;

            StringBuilder message = new StringBuilder();
            foreach (var entry in indivPackages)
            {
                message.Append(IndivPackageManager.GetIndivPackageSummary(entry));
            }

            return message.ToString();
        }

        /// <summary>
        /// Writes a header line with name, type, indiv flag, package and file path, then
        /// "Definition:", then the full definition text beneath it.
        /// </summary>
        public static string GetMessage(this SQLObject sqlObject)
        {
            if (sqlObject == null) return string.Empty;

            var message = new StringBuilder();
            message.AppendLine($"Name: {sqlObject.Name}, Type: {sqlObject.Type}, Indiv: {sqlObject.Indiv}, Package: {sqlObject.PackageId}, Path: {sqlObject.File}");
            message.AppendLine("Definition:");
            message.AppendLine(sqlObject.FullDefinition);

            return message.ToString();
        }

        public static string GetMessage(this ICollection<Template> templates)
        {
            if (templates == null) return string.Empty;

            var message = new StringBuilder();

            foreach (var template in templates)
            {
                // Format is "Caption (PackageId), FileName".
                message.AppendLine(template.Caption + " (" + template.PackageId + "), " + template.FileName);
            }

            return message.ToString();
        }

        public static string GetMessage(this ICollection<FormatConverter> formatConverters)
        {
            // Unlike the overloads above, null gives a readable placeholder, while an empty
            // collection still gives an empty string.
            if (formatConverters == null) return "No format converters.";

            var message = new StringBuilder();

            foreach (var converter in formatConverters)
            {
                message.AppendLine("Name: " + converter.DisplayName + ", Type: " + converter.ClassName);
            }

            return message.ToString();
        }

        /// <summary>
        /// Writes one line per server. For a server that is not up to date, it appends a list of
        /// packages with a pending action, embedded with explicit "\r\n" breaks inside that same
        /// AppendLine.
        /// </summary>
        public static string GetMessage(this ICollection<JSONServerState> states)
        {
            if (states == null) return "No server states.";

            var message = new StringBuilder();

            foreach (var state in states)
            {
                // The message suffix is added only when the server message is not blank.
                var stateMessage = string.IsNullOrWhiteSpace(state.Message) ? string.Empty : ", Message: " + state.Message;
                var effects = string.Empty;

                if (!state.UpToDate)
                {
                    // A package counts as pending when its Action is not blank and is not the name
                    // of MigrationAction.None, compared case-insensitively. DBDependencies is
                    // preferred; Dependencies is used only when DBDependencies has no pending
                    // package.
                    if (state.DBDependencies?.Packages != null && state.DBDependencies.Packages.Any(p => !string.IsNullOrWhiteSpace(p.Action) && !p.Action.Equals(Enum.GetName(typeof(MigrationAction), MigrationAction.None), StringComparison.OrdinalIgnoreCase)))
                    {
                        var packages = state.DBDependencies.Packages.Where(p => !string.IsNullOrWhiteSpace(p.Action) && !p.Action.Equals(Enum.GetName(typeof(MigrationAction), MigrationAction.None), StringComparison.OrdinalIgnoreCase)).ToList();
                        // Example: Id "Core", blank DBVersion, Version "2.0", Action "Update"
                        // gives "Core (- > 2.0): Update".
                        effects = "\r\nPackages:\r\n" + String.Join("\r\n", packages.Select(d => d.Id + " (" + (string.IsNullOrWhiteSpace(d.DBVersion) ? "-" : d.DBVersion) + " > " + d.Version + "): " + d.Action));
                    }
                    else if (state.Dependencies != null && state.Dependencies.Any(p => !string.IsNullOrWhiteSpace(p.Action) && !p.Action.Equals(Enum.GetName(typeof(MigrationAction), MigrationAction.None), StringComparison.OrdinalIgnoreCase)))
                    {
                        var dependencies = state.Dependencies.Where(p => !string.IsNullOrWhiteSpace(p.Action) && !p.Action.Equals(Enum.GetName(typeof(MigrationAction), MigrationAction.None), StringComparison.OrdinalIgnoreCase)).ToList();
                        // Same line format as the branch above, but read from the dependency's
                        // package and its CurrentVersion.
                        effects = "\r\nPackages:\r\n" + String.Join("\r\n", dependencies.Select(d => d.Package.Id + " (" + (string.IsNullOrWhiteSpace(d.CurrentVersion) ? "-" : d.CurrentVersion) + " > " + d.Package.Version + "): " + d.Action));
                    }
                }

                // The pending-package block, if any, follows the status fields and the optional
                // message.
                message.AppendLine($"Server: {state.Name} (Type: {state.Type}), Available: {state.Available}, Up to date: {state.UpToDate}{stateMessage}{effects}");
            }

            return message.ToString();
        }

        public static string GetMessage(this ICollection<JSONServerInformation> informations)
        {
            // Null and empty are treated alike here, both giving the placeholder.
            if (informations == null || !informations.Any()) return "No informations.";

            // Iterates an array copy so the index is known and the last server can be recognised.
            var list = informations.ToArray();

            var message = new StringBuilder();

            for (int i = 0; i < list.Length; i++)
            {
                var info = list[i];
                message.AppendLine("Server: " + info.Name);
                message.AppendLine("Host name: " + info.Hostname);
                message.AppendLine("Type: " + info.Type);
                message.AppendLine("Message: " + (string.IsNullOrWhiteSpace(info.Message) ? "-" : info.Message));
                message.AppendLine("Informations:");
                // The nested Informations are formatted by whichever GetMessage overload matches
                // their type, and that text is appended directly after the "Informations:" header.
                message.Append(GetMessage(info.Informations));

                // Puts a blank line between servers but not after the last one.
                if (list.Length > 1 && i < list.Length - 1) message.AppendLine();
            }

            return message.ToString();
        }

        public static string GetMessage(this ICollection<JSONNameValue> infos)
        {
            if (infos == null || !infos.Any()) return "No informations.";

            var message = new StringBuilder();
            foreach (var info in infos)
            {
                // Each pair is written as "Name: Value".
                message.AppendLine(info.Name + ": " + info.Value);
            }

            return message.ToString();
        }

        public static string GetMessage(this ICollection<FormatType> formatTypes)
        {
            // Null gives a placeholder; an empty collection gives an empty string.
            if (formatTypes == null) return "No format types";

            var message = new StringBuilder();

            foreach (var type in formatTypes)
            {
                // One line per type, with its class name, maximum length, standard format type,
                // and its .NET, SQL and ADE data types.
                message.AppendLine($"FormatType: {type.ClassName}, MaxLength: {type.MaxLength}, StdFormatType: {type.StdFormatType}, .NET DataType: {type.StorageType}, SQL DataType: {type.SQLType}, ADE DataType: {type.ADEDatentyp} ({type.ADESQLTyp})");
            }

            return message.ToString();
        }

        /// <summary>
        /// Null and empty both give "No differences found."
        /// </summary>
        public static string GetMessage(this ICollection<JSONDatabaseDifference> differences)
        {
            if (differences == null || differences.Count == 0)
            {
                return "No differences found.";
            }

            // The three groups are split by Type using a culture-aware, case-insensitive match. A
            // difference whose Type is none of the three is left out of both the counts and the
            // lists.
            var entityDifferences = differences.Where(d => d.Type.Equals("Entity", StringComparison.CurrentCultureIgnoreCase)).ToList();
            var objectDifferences = differences.Where(d => d.Type.Equals("SQLObject", StringComparison.CurrentCultureIgnoreCase)).ToList();
            var dataDifferences = differences.Where(d => d.Type.Equals("Data", StringComparison.CurrentCultureIgnoreCase)).ToList();

            var message = new StringBuilder();
            message.AppendLine("Summary:");
            message.AppendLine($"Entities with differences: {entityDifferences.Count}");
            message.AppendLine($"SQL objects with differences: {objectDifferences.Count}");
            message.AppendLine($"Data with differences: {dataDifferences.Count}");
            // The summary always shows all three counts, even when they are zero, followed by a
            // blank line.
            message.AppendLine();

            if (entityDifferences.Any())
            {
                message.AppendLine("Entity differences:");
                foreach (var difference in entityDifferences)
                {
                    // Line format is "Name (PackageId): Difference", with " (I)" added after the
                    // package id for indiv entries. Example: "Orders (Sales (I)): ...".
                    message.AppendLine(difference.Name + " (" + difference.PackageId + (difference.Indiv ? " (I)" : string.Empty) + "): " + difference.Difference);
                }
            }

            if (objectDifferences.Any())
            {
                // Separators depend on neighbours: a blank line comes before this section only
                // after an entity section, and after it only if a data section follows. So with
                // entity and data differences but no SQL object differences, those two sections
                // are not separated by a blank line.
                if (entityDifferences.Any()) message.AppendLine();
                message.AppendLine("SQL object differences:");
                foreach (var difference in objectDifferences)
                {
                    message.AppendLine(difference.Name + " (" + difference.PackageId + (difference.Indiv ? " (I)" : string.Empty) + "): " + difference.Difference);
                }
                if (dataDifferences.Any()) message.AppendLine();
            }

            if (dataDifferences.Any())
            {
                message.AppendLine("Data differences:");
                foreach (var difference in dataDifferences)
                {
                    message.AppendLine(difference.Name + " (" + difference.PackageId + (difference.Indiv ? " (I)" : string.Empty) + "): " + difference.Difference);
                }
            }

            return message.ToString();
        }

        public static string GetMessage(this ICollection<JSONIndivStandardDifference> differences)
        {
            // Formatting is left entirely to IndivPackageManager.
            return IndivPackageManager.GetDifferenceSummary(differences);
        }

        public static string GetMessage(this JSONDBDependencies dependencies)
        {
            // Only a null argument gives the placeholder; an argument with no packages falls
            // through to the normal output.
            if (dependencies == null) return "No informations for database dependencies.";

            var message = new StringBuilder();

            // All returns true for an empty Packages list, so no packages also reports "up to
            // date". This comparison is case-sensitive, unlike the pending check in the
            // server-state overload.
            if (dependencies.Packages.All(p => p.Action == MigrationAction.None.ToString()))
            {
                message.AppendLine("No differences. Database is up to date.");
                message.AppendLine();
            }

            message.AppendLine("Packages:");
            foreach (var package in dependencies.Packages)
            {
                // DBVersion is printed as it is, with no "-" substitute when it is blank.
                message.AppendLine("Package Id: " + package.Id +  ", Version: " + package.Version + ", Version in DB: " + package.DBVersion + ", Action: " + package.Action);
            }
            // The migrations section appears only when DBPackages is non-null and non-empty.
            if (dependencies.DBPackages != null && dependencies.DBPackages.Any())
            {
                message.AppendLine("");
                message.AppendLine("DB-Migrations:");
                foreach (var package in dependencies.DBPackages)
                {
                    // References and dependents are joined with "," (no space), and "-" is used
                    // when either list is null or empty.
                    var references = package.References == null || !package.References.Any() ? "-" : String.Join(",", package.References.Select(r => r.Id + " (" + r.Version + ")"));
                    var dependents = package.Dependents == null || !package.Dependents.Any() ? "-" : String.Join(",", package.Dependents.Select(r => r.Id + " (" + r.Version + ")"));
                    message.AppendLine("Package Id: " + package.Package.Id + ", Version: " + package.Package.Version + ", References: " + references + ", Dependents: " + dependents);
                }
            }

            return message.ToString();
        }
    }
}
