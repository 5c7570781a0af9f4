using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;

namespace SoldaTor.Update.Core;

/// <summary>
/// Downloads release files into "&lt;destination&gt;.partial", checks the exact size and SHA-256, and
/// only then moves the file to its destination. A transfer that breaks off keeps its partial file, so
/// the next attempt continues it with a Range request; a size or hash mismatch removes it.
/// </summary>
public sealed class VerifiedDownloadEngine
{
    private const string ManifestSourceId = "manifest";
    private const string PartialSuffix = ".partial";
    /// <summary>
    /// The install manifest has no declared size, so its download stops at this limit.
    /// </summary>
    private const long MaximumManifestBytes = 16 * 1024 * 1024;
    private static readonly TimeSpan[] DefaultRetryDelays = { TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(10) };
    private static readonly HttpClient DefaultHttpClient = new HttpClient();

    private readonly HttpClient _httpClient;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly IReadOnlyList<TimeSpan> _retryDelays;

    /// <summary>
    /// Null arguments give a shared HttpClient, Task.Delay, and the Cloudflare retry delays of 3 and
    /// 10 seconds (three attempts in all).
    /// </summary>
    public VerifiedDownloadEngine(
        HttpClient? httpClient,
        Func<TimeSpan, CancellationToken, Task>? delay,
        IReadOnlyList<TimeSpan>? retryDelays)
    {
        _httpClient = httpClient ?? DefaultHttpClient;
        _delay = delay ?? ((duration, token) => Task.Delay(duration, token));
        _retryDelays = retryDelays ?? DefaultRetryDelays;
    }

    /// <summary>
    /// True when the file exists with exactly the expected length and SHA-256 (hex, either case).
    /// </summary>
    public static bool IsVerifiedFile(string path, long expectedSize, string expectedSha256)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != expectedSize || string.IsNullOrEmpty(expectedSha256))
        {
            return false;
        }

        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
        using (var sha = SHA256.Create())
        {
            var actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
            return string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
    }

    public Task DownloadManifestAsync(
        string url,
        string destinationPath,
        string expectedSha256,
        IProgress<VerifiedDownloadProgress>? progress,
        CancellationToken cancellationToken,
        Action<VerifiedDownloadFailure>? onFailure = null)
    {
        return DownloadAsync(ManifestSourceId, url, destinationPath, null, expectedSha256, 1,
            progress, onFailure, cancellationToken);
    }

    /// <summary>
    /// One attempt against the source.
    /// </summary>
    public Task DownloadPackageAsync(
        UpdatePackageSourceDescriptor source,
        string destinationPath,
        long expectedSize,
        string expectedSha256,
        IProgress<VerifiedDownloadProgress>? progress,
        CancellationToken cancellationToken,
        Action<VerifiedDownloadFailure>? onFailure = null)
    {
        return DownloadAsync(source.Id, source.Url, destinationPath, expectedSize, expectedSha256, 1,
            progress, onFailure, cancellationToken);
    }

    /// <summary>
    /// One attempt plus one retry per configured delay; each retry resumes the partial file.
    /// </summary>
    public Task DownloadCloudflareWithRetryAsync(
        UpdatePackageSourceDescriptor source,
        string destinationPath,
        long expectedSize,
        string expectedSha256,
        IProgress<VerifiedDownloadProgress>? progress,
        CancellationToken cancellationToken,
        Action<VerifiedDownloadFailure>? onFailure = null)
    {
        return DownloadAsync(source.Id, source.Url, destinationPath, expectedSize, expectedSha256,
            1 + _retryDelays.Count, progress, onFailure, cancellationToken);
    }

    private async Task DownloadAsync(
        string sourceId,
        string url,
        string destinationPath,
        long? expectedSize,
        string expectedSha256,
        int attempts,
        IProgress<VerifiedDownloadProgress>? progress,
        Action<VerifiedDownloadFailure>? onFailure,
        CancellationToken cancellationToken)
    {
        var partialPath = destinationPath + PartialSuffix;
        var failures = new List<VerifiedDownloadFailure>();
        Exception? lastError = null;
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            if (attempt > 1)
            {
                await _delay(_retryDelays[attempt - 2], cancellationToken).ConfigureAwait(false);
            }

            try
            {
                var uri = new Uri(url, UriKind.Absolute);
                await TransferAsync(sourceId, uri, partialPath, expectedSize, progress, cancellationToken).ConfigureAwait(false);
                var length = new FileInfo(partialPath).Length;
                progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Verifying, sourceId, length, expectedSize));
                if (!IsVerifiedFile(partialPath, expectedSize ?? length, expectedSha256))
                {
                    throw new InvalidDataException("The downloaded file does not match the expected size and SHA-256.");
                }

                if (File.Exists(destinationPath))
                {
                    File.Delete(destinationPath);
                }

                File.Move(partialPath, destinationPath);
                progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Verified, sourceId, length, expectedSize));
                return;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested &&
                                              exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Wrong bytes are never resumed; a broken-off transfer keeps its partial file.
                if (exception is InvalidDataException)
                {
                    TryDelete(partialPath);
                }

                lastError = exception;
                var failure = new VerifiedDownloadFailure(sourceId, attempt, exception.Message);
                failures.Add(failure);
                onFailure?.Invoke(failure);
            }
        }

        throw new VerifiedDownloadException(
            "The download from source '" + sourceId + "' failed after " + attempts + " attempt(s): " + lastError?.Message,
            sourceId,
            failures,
            lastError);
    }

    private async Task TransferAsync(
        string sourceId,
        Uri uri,
        string partialPath,
        long? expectedSize,
        IProgress<VerifiedDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var limit = expectedSize ?? MaximumManifestBytes;
        var existing = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        if (existing > limit || (existing > 0 && expectedSize is null))
        {
            TryDelete(partialPath);
            existing = 0;
        }

        progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Starting, sourceId, existing, expectedSize));
        if (expectedSize is not null && existing == expectedSize.Value)
        {
            return;
        }

        using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
        {
            if (existing > 0)
            {
                request.Headers.Range = new RangeHeaderValue(existing, null);
            }

            using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // A server that ignores the range sends the whole file, which then replaces the
                // partial one.
                var append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
                if (append && response.Content.Headers.ContentRange?.From != existing)
                {
                    throw new InvalidDataException("The server resumed the download at the wrong offset.");
                }

                var received = append ? existing : 0;
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new FileStream(partialPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        received += read;
                        if (received > limit)
                        {
                            throw new InvalidDataException("The download is larger than expected.");
                        }

                        await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                        progress?.Report(new VerifiedDownloadProgress(VerifiedDownloadStage.Downloading, sourceId, received, expectedSize));
                    }
                }
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
