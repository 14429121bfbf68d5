/*
 * Wraps one NuGet v3 package source for searching, metadata lookup, existence checks, nupkg
 * download, push and delete. Every asynchronous NuGet call is blocked on synchronously. GetNupkg
 * reads an optional on-disk cache first, then downloads from the source through
 * FindPackageByIdResource, then tries a v2-style URL, and writes whatever it got back into the
 * cache. Cache files stay valid while their last access time is within three days, and each hit
 * renews that time. Id lookups go through NuGetMetadataCache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GalmeZo.Packaging.Package;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Frameworks;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace GalmeZo.Repository.Common
{
    public class PackageRepository : IRepository<NuGetPackage>
    {
        public string CachePath { get; }

        /// <summary>
        /// Every occurrence of this text is removed from the source URL to form the base of the
        /// fallback download URL.
        /// </summary>
        private const string REMOVE_URL_PART_FOR_NUPKG = "repo";
        private const string API_DOWNLOAD_PATH = "api/v2/package";
        /// <summary>
        /// Upper bound passed as the take count, so a search never returns more than this many
        /// results.
        /// </summary>
        private const int LIMIT_PACKAGE_SEARCH_RESULTS = 10000;
        /// <summary>
        /// How long GetNupkg keeps retrying a cache file that cannot be opened, sleeping 50 ms
        /// between attempts.
        /// </summary>
        private static readonly TimeSpan FILE_ACCESS_RETRY_TIMEOUT = TimeSpan.FromSeconds(20);
        /// <summary>
        /// A cache file whose last access time is older than this counts as absent and is
        /// downloaded again.
        /// </summary>
        private static readonly TimeSpan DEFAULT_CACHE_EXPIRATION = TimeSpan.FromDays(3);
        private readonly SourceCacheContext CacheContext;
        private readonly PackageSearchResource SearchResource;
        private readonly PackageMetadataResource PackageResource;
        private readonly HttpSourceResource HttpResource;
        private readonly FindPackageByIdResource FindPackageResource;
        private readonly PackageUpdateResource PackageUpdateResource;
        private readonly MetadataResource MetadataResource;

        private readonly NuGetMetadataCache NuGetMetadataCache;

        public PackageRepository(string strRepository, string username, string password, string strCachePath = null)
        {
            PackageSource packageSource = new PackageSource(strRepository);
            CachePath = strCachePath;
            // Credentials are attached only when both username and password are non-empty, as a
            // clear-text password with basic authentication.
            if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
            {
                PackageSourceCredential credentials = new PackageSourceCredential(strRepository, username, password, true, "basic");
                packageSource.Credentials = credentials;
            }

            var repo = NuGet.Protocol.Core.Types.Repository.Factory.GetCoreV3(packageSource);
            // NoCache turns off NuGet's own HTTP caching, so caching is left to the nupkg files
            // under CachePath and to NuGetMetadataCache.
            CacheContext = new SourceCacheContext { NoCache = true };
            this.NuGetMetadataCache = new NuGetMetadataCache(this, repo, strCachePath, this.CacheContext);

            SearchResource = repo.GetResource<PackageSearchResource>();
            PackageResource = repo.GetResource<PackageMetadataResource>();
            FindPackageResource = repo.GetResource<FindPackageByIdResource>();
            PackageUpdateResource = repo.GetResource<PackageUpdateResource>();
            MetadataResource = repo.GetResource<MetadataResource>();
            HttpResource = repo.GetResource<HttpSourceResource>();
        }

        public IEnumerable<NuGetPackage> GetPackages(string searchText, bool includePrereleases = false, bool onlyLatestVersion = true)
        {
            // With onlyLatestVersion set, the IsLatestVersion filter keeps only the newest version
            // of each package.
            var searchFilter = !onlyLatestVersion
                ? new SearchFilter(includePrereleases)
                : new SearchFilter(includePrereleases, SearchFilterType.IsLatestVersion);
            return
                SearchResource.SearchAsync(
                        searchText, searchFilter,
                        0, LIMIT_PACKAGE_SEARCH_RESULTS, NullLogger.Instance, CancellationToken.None)
                    .GetAwaiter()
                    .GetResult()
                    .Select(p => new NuGetPackage(p, this));
        }

        public IEnumerable<NuGetPackage> GetPackageById(string id, NuGetVersion version = null)
        {
            return this.NuGetMetadataCache.GetPackageAsync(id, version).GetAwaiter().GetResult();
        }

        public IEnumerable<NuGetPackage> GetPackages()
        {
            // Empty search text lists packages from the whole source, capped at
            // LIMIT_PACKAGE_SEARCH_RESULTS.
            return GetPackages(String.Empty);
        }

        public bool Exists(string id, NuGetVersion version = null)
        {
            return FindPackageResource
                .DoesPackageExistAsync(id, version, CacheContext, NullLogger.Instance, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        public Stream GetNupkg(string id, NuGetVersion version = null)
        {
            // The returned stream is positioned at 0 and belongs to the caller, who must dispose
            // it.
            var memoryStream = new MemoryStream();
            // get package from cache
            if (ExistsInCache(id, version))
            {
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.Elapsed < FILE_ACCESS_RETRY_TIMEOUT)
                {
                    try
                    {
                        // FileShare.ReadWrite lets the file be opened while another handle is
                        // writing it; an IOException leads to another try until the timeout.
                        using (var fileStream = new FileStream(GetCachePath(id, version), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Copy the stream
                            fileStream.CopyTo(memoryStream);
                            memoryStream.Position = 0;

                            // A cache hit returns here, so the cache file is not rewritten.
                            return memoryStream;
                        }
                    }
					catch (IOException)
					{
						// IGNORE EXCEPTION IF TIME THRESHOLD NOT REACHED
						if (sw.Elapsed < FILE_ACCESS_RETRY_TIMEOUT)
						{
							// Once FILE_ACCESS_RETRY_TIMEOUT has passed, the loop ends and the
							// package is downloaded instead.
							Thread.Sleep(50);
						}
					}
				}
            }
            // get package from main NuGet repository
            var result = FindPackageResource.CopyNupkgToStreamAsync(
                    id, version, memoryStream, CacheContext, NullLogger.Instance, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            // get package from additional repository
            if (!result)
            {
                if (HttpResource != null)
                {
                    // Fallback for sources without a working FindPackageById result: the URL is
                    // the reduced source URL followed by api/v2/package/{id}/{version}.
                    var httpRepo = new FindPackagesByIdNupkgDownloader(HttpResource.HttpSource);
                    result = httpRepo.CopyNupkgToStreamAsync(
                            new PackageIdentity(id, version),
                            $"{HttpResource.HttpSource.PackageSource.Replace(REMOVE_URL_PART_FOR_NUPKG, String.Empty)}/{API_DOWNLOAD_PATH}/{id}/{version}",
                            memoryStream, CacheContext, NullLogger.Instance, CancellationToken.None)
                        .GetAwaiter()
                        .GetResult();
                }
                // Fails only when both the primary and the fallback download return false; a
                // missing HttpResource counts as failure.
                if (!result)
                    throw new Exception(String.Format("Unable to download package '{0}' version '{1}'.", id, version));
            }

            // Caching is skipped silently when CachePath or version is null; the stream is rewound
            // either way.
            DownloadIntoCache(id, version, memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }

        public bool DownloadIntoCache(string id, NuGetVersion version = null)
        {
            if (ExistsInCache(id, version))
                return true;
            // GetNupkg already writes the cache file after a download, and the stream is then
            // written once more below; the value returned is that of this second write.
            using (var packageStream = GetNupkg(id, version))
            {
                return DownloadIntoCache(id, version, packageStream);
            }
        }

        public bool ExistsInCache(string id, NuGetVersion version = null)
        {
            // The path is null without a CachePath or a version, which makes the package count as
            // not cached. For example, a file last accessed two days ago counts as cached and its
            // access time is reset to now, while one accessed four days ago does not.
            var path = GetCachePath(id, version);
            var exist = path != null && File.Exists(path) &&
                File.GetLastAccessTimeUtc(path) > DateTime.UtcNow.Add(-DEFAULT_CACHE_EXPIRATION);

            if (exist)
                File.SetLastAccessTimeUtc(path, DateTime.UtcNow);

            return exist;
        }

        public void Publish(string packagePath, string apiKey, string workingDirectory)
        {
            Publish(new[] { packagePath }, apiKey, workingDirectory);
        }

        public void Delete(string packageId, string version, string apiKey)
        {
            // The API key callback returns the same key for any source, and the confirmation
            // callback always answers yes.
            PackageUpdateResource.Delete(packageId, version, s => apiKey, s => true, false, NullLogger.Instance).GetAwaiter().GetResult();
        }

        public IEnumerable<NuGetVersion> GetVersions(string id)
        {
            return MetadataResource.GetVersions(id, CacheContext, NullLogger.Instance, CancellationToken.None).GetAwaiter().GetResult();
        }

        private void Publish(IEnumerable<string> packagePaths, string apiKey, string workingDirectory)
        {
            var paths =
                packagePaths.Select(path => File.Exists(path) ? path : Path.Combine(workingDirectory, Path.GetFileName(path)))
                    .ToList();

            // All paths are checked before pushing, so one bad file stops the whole push before
            // anything is sent.
            paths.ForEach(path =>
            {
                if (!File.Exists(path))
                    throw new Exception($"Package file '{path}' not found.");
                if (!Path.GetExtension(path).Equals(NuGetConstants.PackageExtension, StringComparison.CurrentCultureIgnoreCase))
                    throw new Exception($"Package file '{path}' is not a nupkg file.");
            });

            // Pushes with a 600-second timeout and no symbol source; duplicates are not skipped.
            PackageUpdateResource.Push(paths, null, 600, false, packageSource => apiKey, symbolSource => null, false, false, null, NullLogger.Instance).GetAwaiter()
                .GetResult();
        }

        private bool DownloadIntoCache(string id, NuGetVersion version, Stream packageStream)
        {
            // Rewinding first means the caller gets the stream at position 0 even when this
            // returns false.
            packageStream.Position = 0;
            if (CachePath == null || version == null || id == null)
                return false;

            // FileMode.Create overwrites an expired or partial file of the same name.
            using (var localFileStream = new FileStream(GetCachePath(id, version), FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                packageStream.CopyTo(localFileStream);
            }
            packageStream.Position = 0;
            return true;
        }

        private string GetCachePath(string id, NuGetVersion version)
        {
            if (CachePath != null && version != null)
                return Path.Combine(CachePath, id + "." + version.ToNormalizedString() + NuGetConstants.PackageExtension);
            return null;
        }
    }
}
