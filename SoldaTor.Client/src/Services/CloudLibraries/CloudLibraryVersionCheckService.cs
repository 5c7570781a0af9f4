using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Client.Services.CloudLibraries
{
    /// <summary>
    /// Records, per space, the newest cloud generation seen and when it was last checked, so the
    /// page can say whether the local copy is behind.
    /// </summary>
    public static class CloudLibraryVersionCheckService
    {
        /// <summary>
        /// Fetches each space's manifest in turn. A failure is recorded on that space and
        /// collected by space id; the other spaces are still checked. Cancellation ends the check.
        /// </summary>
        public static async Task<IReadOnlyDictionary<string, Exception>> CheckAsync(
            IEnumerable<CloudLibrarySpaceState> spaces,
            Func<string, CancellationToken, Task<CloudLibraryManifest>> fetchManifest,
            CancellationToken cancellationToken = default)
        {
            var failures = new Dictionary<string, Exception>(StringComparer.Ordinal);
            foreach (var space in spaces)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var manifest = await fetchManifest(space.Id, cancellationToken).ConfigureAwait(false);
                    ManifestJson.Validate(manifest, space.Id);
                    RecordManifest(space, manifest);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    space.LastCloudVersionCheckAtUtc = DateTimeOffset.UtcNow;
                    space.LastCloudVersionCheckFailed = true;
                    failures[space.Id] = ex;
                }
            }

            return failures;
        }

        /// <summary>Records a manifest as the newest known cloud version of the space.</summary>
        public static void RecordManifest(CloudLibrarySpaceState space, CloudLibraryManifest manifest)
        {
            space.LastKnownCloudGeneration = manifest.Generation;
            space.LastKnownCloudPublishedAtUtc = manifest.PublishedAtUtc;
            space.LastCloudVersionCheckAtUtc = DateTimeOffset.UtcNow;
            space.LastCloudVersionCheckFailed = false;
        }
    }
}
