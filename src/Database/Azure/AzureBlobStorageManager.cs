/*
 * Adds up the sizes of backup files given as Azure Blob URIs. For each URI it splits the path into
 * a container name and a blob name, and lists the container through a client built with the
 * Command's credentials. It then picks the blob by a case-insensitive name match. Missing blobs
 * and lookup failures are only traced, so the result is the sum of the sizes that were found, and
 * 0 for an empty array.
 */
using System;
using System.Linq;
using GalmeZo.Common;
using GalmeZo.Azure;
using Azure.Storage.Blobs.Models;

namespace GalmeZo.Database.Azure
{
    public class AzureBlobStorageManager
    {
        public static long GetBlobStorageFileSize(Command command, IOutput output, string[] backupFiles)
        {
            long totalSize = 0;
            foreach (string uriAsSting in backupFiles)
            {
                // A string that is not an absolute URI throws here, outside the try, and ends the
                // whole call.
                Uri uri = new Uri(uriAsSting);
                // The step progress is reset to one unit and completed once for each file.
                command.Progress[ProgressType.Step].Initialize(1);
                command.Progress[ProgressType.Step].Increase();
                if (uri.Segments.Length > 2)
                {
                    try
                    {
                        output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                            $"Getting file size of '{uriAsSting}'...");
                        // The service address keeps only the scheme and host, so the port and
                        // query are dropped.
                        Uri container = new Uri($"{uri.Scheme}://{uri.Host}");
                        var containerClient = AzureClientFactory.GetBlobServiceInstance(command, container).GetBlobContainerClient(uri.Segments[1].Trim('/'));
                        // BlobStates.All also lists soft-deleted blobs. The listing is paged
                        // lazily by FirstOrDefault until the first match is found.
                        var containerFiles = containerClient.GetBlobs(BlobTraits.Metadata, BlobStates.All);
                        // In the example above, segments from index 2 are unescaped, trimmed and
                        // joined, giving "db/full.bak". With only three segments, "full.bak" is
                        // used directly. An escape such as "%20" becomes a space.
                        var strBlobItemName = uri.Segments.Length > 3
                            ? string.Join("/",
                                uri.Segments.Skip(2).Select(Uri.UnescapeDataString).Select(s => s.Trim('/')))
                            : Uri.UnescapeDataString(uri.Segments[2].Trim('/'));
                        var containerFile =
                            containerFiles.FirstOrDefault(b =>
                                b.Name.Equals(strBlobItemName, StringComparison.OrdinalIgnoreCase));
                        // Soft-deleted blobs and blobs without a length are not counted.
                        if (containerFile != null && containerFile.Properties.ContentLength != null &&
                            !containerFile.Deleted)
                        {
                            totalSize += containerFile.Properties.ContentLength.Value;
                            output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                                $"File '{uriAsSting}' has {containerFile.Properties.ContentLength.Value} bytes.");
                        }
                        else if (containerFile != null && containerFile.Deleted)
                        {
                            output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                                $"File '{uriAsSting}' is marked as deleted.");
                        }
                        else
                        {
                            output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                                $"File '{uriAsSting}' not found or no properties are provided.");
                        }

                    }
                    catch (Exception ex)
                    {
                        output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                            $"Failed to get size of file '{uriAsSting}'. Reason: {ex.Message}");
                    }
                }
                else
                {
                    output.Print(OutputLevel.Trace, command.Progress[ProgressType.Step],
                        $"'{uriAsSting}' is not a valid uri to create a placeholder file, so no informations are requested from azure.");
                }
            }
            return totalSize;
        }
    }
}
