using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Update.Contracts;
using SoldaTor.Update.Core;
using SoldaTor.UpdateHost.Infrastructure;
using Xunit;

namespace SoldaTor.UpdateHost.Tests;

// WPF and msiexec do not run under Mono: these run the steps of the host's apply run beside its window.
public sealed class UpdateHostTests : IDisposable
{
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "updatehost-tests-" + Guid.NewGuid().ToString("N"));

    public UpdateHostTests() => Directory.CreateDirectory(_temp);

    public void Dispose() => Directory.Delete(_temp, true);

    [Fact]
    public void RequestIsValidatedAndTamperedDescriptorIsRefused()
    {
        var operationId = Guid.NewGuid().ToString("N");
        var operationDirectory = Path.Combine(UpdateContractValidator.UpdatesRoot, operationId);
        try
        {
            var descriptorPath = Path.Combine(operationDirectory, "release.json");
            JsonFile.WriteAtomic(descriptorPath, new UpdateReleaseDescriptor { Channel = "stable", Version = "1.3.0" });
            var requestPath = Path.Combine(operationDirectory, "request.json");
            JsonFile.WriteAtomic(requestPath, new UpdateApplyRequest
            {
                OperationId = operationId,
                SourceVersion = "1.2.0",
                ReleaseDescriptorPath = descriptorPath,
                ReleaseDescriptorSha256 = HashUtility.ComputeSha256(descriptorPath),
                ClientProcessId = 42,
                ClientProcessStartTimeUtcTicks = DateTime.UtcNow.Ticks,
                ClientExecutablePath = Path.Combine(_temp, "Client", "SoldaTor.Client.exe"),
                ReadyEventName = UpdateContractConstants.BuildReadyEventName(operationId)
            });

            var request = JsonFile.Read<UpdateApplyRequest>(UpdateContractValidator.ValidateRequestPath(requestPath));
            Assert.Equal(Path.GetFullPath(operationDirectory), UpdateContractValidator.ValidateRequest(request, requestPath));
            Assert.Equal("1.3.0", JsonFile.ReadVerified<UpdateReleaseDescriptor>(
                request.ReleaseDescriptorPath, request.ReleaseDescriptorSha256).Version);

            File.AppendAllText(descriptorPath, " ");
            Assert.Throws<UpdateValidationException>(() => JsonFile.ReadVerified<UpdateReleaseDescriptor>(
                request.ReleaseDescriptorPath, request.ReleaseDescriptorSha256));
        }
        finally
        {
            if (Directory.Exists(operationDirectory)) Directory.Delete(operationDirectory, true);
        }
    }

    [Fact]
    public void VerifiedCachedPackageIsReusedUntilItChanges()
    {
        var msi = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
        var manifest = new byte[] { 123, 125 };
        var package = Package(msi, manifest);
        var release = new UpdateReleaseDescriptor { Channel = "stable", Version = "1.3.0" };
        var packagePath = Path.Combine(_temp, "app.msi");
        var manifestPath = Path.Combine(_temp, "app.manifest.json");
        File.WriteAllBytes(packagePath, msi);
        File.WriteAllBytes(manifestPath, manifest);
        var cache = new VerifiedPackageCache(Path.Combine(_temp, "cache"));

        cache.StoreVerified(release, package, manifestPath, packagePath);

        Assert.True(cache.TryGet(release, package, out var entry));
        Assert.Equal(msi, File.ReadAllBytes(entry.PackagePath));
        msi[0] ^= 0xFF;
        File.WriteAllBytes(entry.PackagePath, msi);
        Assert.False(cache.TryGet(release, package, out _));
    }

    [Fact]
    public async Task PackageIsDownloadedAndVerified()
    {
        var body = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();
        using var server = new FileServer(body);
        var destination = Path.Combine(_temp, "app.msi");

        await new VerifiedDownloadEngine(null, null, null).DownloadPackageAsync(
            server.Source, destination, body.Length, Sha256(body), null, CancellationToken.None);

        Assert.Equal(body, File.ReadAllBytes(destination));
        Assert.False(File.Exists(destination + ".partial"));
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(0, true)]
    public async Task SizeOrHashMismatchIsRefusedAndPartialRemoved(int sizeDelta, bool wrongHash)
    {
        var body = Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray();
        using var server = new FileServer(body);
        var destination = Path.Combine(_temp, "app.msi");
        var sha = wrongHash ? Sha256(new byte[] { 1 }) : Sha256(body);

        await Assert.ThrowsAsync<VerifiedDownloadException>(() => new VerifiedDownloadEngine(null, null, null)
            .DownloadPackageAsync(server.Source, destination, body.Length + sizeDelta, sha, null, CancellationToken.None));

        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".partial"));
    }

    [Fact]
    public async Task RunningClientWithNoTimeLeftIsCheckedOnceWithoutWaiting()
    {
        using var running = System.Diagnostics.Process.GetCurrentProcess();

        Assert.False(await new SoldaTor.UpdateHost.Services.ProcessInspector().WaitForExitAsync(running, TimeSpan.FromMilliseconds(-5)));
    }

    [Fact]
    public async Task BrokenOffDownloadIsResumedWithRange()
    {
        var body = Enumerable.Range(0, 150_000).Select(i => (byte)(i * 3)).ToArray();
        using var server = new FileServer(body);
        var destination = Path.Combine(_temp, "app.msi");
        File.WriteAllBytes(destination + ".partial", body.Take(60_000).ToArray());

        await new VerifiedDownloadEngine(null, null, null).DownloadPackageAsync(
            server.Source, destination, body.Length, Sha256(body), null, CancellationToken.None);

        Assert.Equal("bytes=60000-", server.LastRange);
        Assert.Equal(body, File.ReadAllBytes(destination));
    }

    private static UpdatePackageDescriptor Package(byte[] msi, byte[] manifest) => new()
    {
        Kind = "msi",
        Size = msi.Length,
        Sha256 = Sha256(msi),
        InstallManifestUrl = "https://storage.updates.example/releases/v1.3.0/app.manifest.json",
        InstallManifestSha256 = Sha256(manifest),
        Sources =
        {
            new UpdatePackageSourceDescriptor { Id = "r2", Url = "https://storage.updates.example/releases/v1.3.0/app.msi", Automatic = true },
            new UpdatePackageSourceDescriptor { Id = "cloudflare", Url = "https://mirror.updates.example/releases/v1.3.0/app.msi", Automatic = true }
        }
    };

    private static string Sha256(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty);
    }

    // Serves one file on 127.0.0.1 (a free port), honouring "Range: bytes=N-".
    private sealed class FileServer : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly byte[] _body;

        public FileServer(byte[] body)
        {
            _body = body;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            Source = new UpdatePackageSourceDescriptor { Id = "r2", Url = "http://127.0.0.1:" + port + "/app.msi", Automatic = true };
            Task.Run(ServeAsync);
        }

        public UpdatePackageSourceDescriptor Source { get; }
        public string? LastRange { get; private set; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var range = context.Request.Headers["Range"];
                LastRange = range;
                var from = range is null ? 0 : int.Parse(range.Substring(6).TrimEnd('-'));
                if (range is not null)
                {
                    context.Response.StatusCode = 206;
                    context.Response.AddHeader("Content-Range", $"bytes {from}-{_body.Length - 1}/{_body.Length}");
                }
                context.Response.ContentLength64 = _body.Length - from;
                await context.Response.OutputStream.WriteAsync(_body, from, _body.Length - from);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
