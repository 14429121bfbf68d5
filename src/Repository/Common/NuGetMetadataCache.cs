/*
 * Caches NuGet package metadata as one JSON file per lowercased id and version, and fetches
 * missing entries from a NuGet source. GetPackageAsync consults the cache only when a version is
 * given. Otherwise, or on a miss, it queries the source's PackageMetadataResource, which is
 * obtained once and kept. Exact-version results are written back; unversioned queries return all
 * matching versions newest first and are not cached. Entries older than the expiration count as
 * missing, and CleanCache deletes expired or unreadable files. Three converters store versions,
 * version ranges and dependency groups as JSON strings and framework-keyed objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalmeZo.Common;
using GalmeZo.Packaging.Package;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalmeZo.Repository.Common
{
    public class NuGetMetadataCache
    {
        /// <summary>
        /// May be null. GetFromCache then always misses, and in SaveToCache Path.Combine throws on
        /// the null path, which is caught, so nothing is cached.
        /// </summary>
        private readonly string cacheDirectory;
        private readonly SourceCacheContext cacheContext;
        private readonly SourceRepository repository;
        private readonly TimeSpan cacheExpiration;
        /// <summary>
        /// Filled on first use by GetMetadataResourceAsync and reused afterwards.
        /// </summary>
        private PackageMetadataResource packageMetadataResource;
        private readonly PackageRepository packageRepository;
        private readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings();

        public NuGetMetadataCache(PackageRepository packageRepository, SourceRepository repository, string cacheDirectory, SourceCacheContext cacheContext)
        {
            this.packageRepository = packageRepository;
            this.cacheDirectory = cacheDirectory;
            // Three days with a cache directory, zero without one.
            this.cacheExpiration = (cacheDirectory == null) ? TimeSpan.FromDays(0) : TimeSpan.FromDays(3);

            if (this.cacheDirectory != null && !Directory.Exists(this.cacheDirectory))
            {
                Directory.CreateDirectory(this.cacheDirectory);
            }

            this.cacheContext = cacheContext;
            this.repository = repository;

            // These converters are used for both reading and writing cache files, so versions and
            // dependency groups round-trip through the same string forms.
            jsonSettings.Converters.Add(new VersionRangeConverter());
            jsonSettings.Converters.Add(new NuGetVersionConverter());
            jsonSettings.Converters.Add(new DependencyGroupsConverter());
        }

        public async Task<IEnumerable<NuGetPackage>> GetPackageAsync(
            string packageId,
            NuGetVersion version = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            if (version != null)
            {
                var cachedPackage = GetFromCache(packageId, version);
                if (cachedPackage != null)
                {
                    return new List<NuGetPackage> { cachedPackage };
                }
            }

            PackageMetadataResource resource = await GetMetadataResourceAsync();

            IEnumerable<NuGetPackage> packages = Enumerable.Empty<NuGetPackage>();
            if (version != null)
            {
                // An exact identity lookup; if the source returns null metadata, the result is an
                // empty sequence and nothing is cached.
                IPackageSearchMetadata metadata = await resource.GetMetadataAsync(new PackageIdentity(packageId, version), cacheContext, NullLogger.Instance, cancellationToken);

                if (metadata != null)
                {
                    packages = new List<NuGetPackage> { new NuGetPackage(metadata, this.packageRepository) };
                }
            }
            else
            {
                // Includes prerelease versions and excludes unlisted ones; the results are ordered
                // newest first and returned without touching the cache.
                IEnumerable<IPackageSearchMetadata> nugetPackages = await resource.GetMetadataAsync(packageId, true, false, cacheContext, NullLogger.Instance, cancellationToken);
                packages = nugetPackages.Select(p => new NuGetPackage(p, this.packageRepository)).OrderByDescending(p => p.Version);
                return packages;
            }

            // Runs only for the exact-version path, which yields at most one package.
            foreach (NuGetPackage package in packages)
            {
                SaveToCache(package);
            }

            return packages;
        }

        /// <summary>
        /// Removes entries whose LastUpdated age exceeds the expiration, and any file that fails to
        /// read or parse. A failure that escapes the inner handler, or a null directory in
        /// GetFiles, ends the sweep silently.
        /// </summary>
        public void CleanCache()
        {
            try
            {
                string[] cacheFiles = Directory.GetFiles(cacheDirectory, "*.json");
                foreach (string cacheFile in cacheFiles)
                {
                    try
                    {
                        var package = JsonConvert.DeserializeObject<NuGetPackage>(File.ReadAllText(cacheFile));
                        if (DateTime.UtcNow.Subtract(package.LastUpdated) > cacheExpiration)
                        {
                            File.Delete(cacheFile);
                        }
                    }
                    catch
                    {
                        File.Delete(cacheFile);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        private async Task<PackageMetadataResource> GetMetadataResourceAsync()
        {
            // The first call awaits the repository's resource and stores it; later calls reuse the
            // stored one.
            return this.packageMetadataResource ?? (this.packageMetadataResource = await this.repository.GetResourceAsync<PackageMetadataResource>());
        }

        private string GetCacheFilePath(string packageId, NuGetVersion version = null)
        {
            // Example: id "Foo.Bar" with version 1.2.0 gives "foo.bar.1.2.0.json"; without a
            // version it gives "foo.bar.json".
            string fileName = version == null ? packageId.ToLowerInvariant() + ".json" : packageId.ToLowerInvariant() + "." + version.ToFullString() + ".json";
            return Path.Combine(cacheDirectory, fileName);
        }

        private NuGetPackage GetFromCache(string packageId, NuGetVersion version = null)
        {
            if (cacheDirectory == null)
            {
                return null;
            }

            string cacheFile = GetCacheFilePath(packageId, version);
            if (!File.Exists(cacheFile))
            {
                return null;
            }

            try
            {
                string json = File.ReadAllText(cacheFile);
                NuGetPackage package = JsonConvert.DeserializeObject<NuGetPackage>(json, jsonSettings);
                package.PackageRepository = packageRepository;
                // An expired entry is reported as a miss, so the caller fetches again and
                // overwrites the file.
                return DateTime.UtcNow.Subtract(package.LastUpdated) > cacheExpiration ? null : package;
            }
            catch
            {
                // Unreadable or malformed cache files count as misses instead of errors.
                return null;
            }
        }

        private void SaveToCache(NuGetPackage package)
        {
            try
            {
                // Failures are ignored, so a write that cannot be made simply leaves the entry
                // uncached.
                string cacheFile = GetCacheFilePath(package.Id, package.Version);
                string packageJson = JsonConvert.SerializeObject(package, jsonSettings);
                File.WriteAllText(cacheFile, packageJson);
            }
            catch
            {
                // ignored
            }
        }
    }

    /// <summary>
    /// Reads a string range but keeps only its minimum, wrapped as a LegacyVersionRange. So "[1.0,
    /// 2.0)" written by WriteJson comes back as a range built from 1.0 alone. An empty string gives
    /// null, and any token other than null or string throws.
    /// </summary>
    internal class VersionRangeConverter : JsonConverter<VersionRange>
    {
        public override VersionRange ReadJson(JsonReader reader, Type objectType, VersionRange existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return default(VersionRange);
            }

            if (reader.TokenType == JsonToken.String)
            {
                string value = (string)reader.Value;
                return string.IsNullOrEmpty(value) ? null : new LegacyVersionRange(new LegacyNuGetVersion(VersionRange.Parse(value).MinVersion));
            }

            throw new JsonSerializationException(string.Format("Unexpected token {0} when parsing VersionRange", reader.TokenType));
        }

        public override void WriteJson(JsonWriter writer, VersionRange value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.ToString());
        }
    }

    /// <summary>
    /// Stores versions as their ToString form and reads them back as LegacyNuGetVersion; an empty
    /// string gives null.
    /// </summary>
    internal class NuGetVersionConverter : JsonConverter<NuGetVersion>
    {
        public override NuGetVersion ReadJson(JsonReader reader, Type objectType, NuGetVersion existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return default(NuGetVersion);
            }

            if (reader.TokenType == JsonToken.String)
            {
                string value = (string)reader.Value;
                return string.IsNullOrEmpty(value) ? null : new LegacyNuGetVersion(value);
            }

            throw new JsonSerializationException(string.Format("Unexpected token {0} when parsing VersionRange", reader.TokenType));
        }

        public override void WriteJson(JsonWriter writer, NuGetVersion value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }

            writer.WriteValue(value.ToString());
        }
    }

    /// <summary>
    /// Writes dependency groups as one JSON object keyed by each group's short framework folder
    /// name, such as "net48", and parses the keys back with NuGetFramework.ParseFolder. Two groups
    /// with the same short folder name make ToDictionary throw.
    /// </summary>
    internal class DependencyGroupsConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IEnumerable<PackageDependencyGroup>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            var dependencies = serializer.Deserialize<Dictionary<string, IEnumerable<PackageDependency>>>(reader);
            if (dependencies == null)
            {
                return null;
            }

            return dependencies.Select(g => new PackageDependencyGroup(NuGetFramework.ParseFolder(g.Key), g.Value)).ToList();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            var dependencies = ((IEnumerable<PackageDependencyGroup>)value)
                .ToDictionary(g => g.TargetFramework.GetShortFolderName(), g => g.Packages);
            serializer.Serialize(writer, dependencies);
        }
    }
}
