using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SoldaTor.Client.Models;
using SoldaTor.Client.Services;
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.Client.Utils;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.Infrastructure.Config;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.Update.Contracts;
using Xunit;

public class LogicTests
{
    [Fact]
    public void UpdateVersionsHaveExactlyThreeNumericParts()
    {
        Assert.True(ClientUpdateVersion.TryParse("2.4.1", out var v));
        Assert.Equal(new Version(2, 4, 1), v);
        Assert.False(ClientUpdateVersion.TryParse("2.4", out _));
        Assert.False(ClientUpdateVersion.TryParse("2.4.1.0", out _));
        Assert.False(ClientUpdateVersion.TryParse("2.-4.1", out _));
        Assert.True(ClientUpdateVersion.IsNewerThan(new Version(2, 4, 10), new Version(2, 4, 9, 7)));
        Assert.False(ClientUpdateVersion.IsNewerThan(new Version(2, 4, 1), ClientUpdateVersion.Normalize(new Version(2, 4))) == false);
    }

    [Fact]
    public async Task BoundedReadStopsOneByteAfterTheLimit()
    {
        var bytes = await BoundedStreamReader.ReadAllBytesAsync(new MemoryStream(new byte[5000]), 1000, CancellationToken.None);
        Assert.Equal(1001, bytes.Length);
        Assert.Equal(10, (await BoundedStreamReader.ReadAllBytesAsync(new MemoryStream(new byte[10]), 1000, CancellationToken.None)).Length);
    }

    [Fact]
    public void HandOffRequestRoundTripsThroughTheUpdateSerializer()
    {
        var request = new UpdateApplyRequest { SchemaVersion = 1, OperationId = "abc", SourceVersion = "1.2.3" };
        var back = UpdateJsonSerializer.Deserialize<UpdateApplyRequest>(UpdateJsonSerializer.Serialize(request));
        Assert.Equal("abc", back.OperationId);
        Assert.Equal("1.2.3", back.SourceVersion);
        Assert.Throws<System.Runtime.Serialization.SerializationException>(() => UpdateJsonSerializer.Deserialize<UpdateApplyRequest>(new byte[] { (byte)'x' }));
    }

    [Fact]
    public void HomeCadStartsWithThePluginLoadScriptAndTheDrawing()
    {
        // The registry scan that fills CadVersionInfo is Windows-only; the plug-in is looked for
        // beside the client's folder, as in an installation.
        var cad = new CadVersionInfo { ProductType = CadProductType.ZWCAD, VersionCode = "2024" };
        Assert.Null(CadScriptHelper.CreatePluginLoadScript(cad.ProductType.ToString(), cad.VersionCode));
        var plugin = CadRegistrationService.GetPluginPath(cad.ProductType.ToString(), cad.VersionCode)!;
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)!);
        File.WriteAllText(plugin, "");
        try
        {
            var script = CadScriptHelper.CreatePluginLoadScript(cad.ProductType.ToString(), cad.VersionCode)!;
            Assert.Contains("_.NETLOAD \"" + plugin.Replace('\\', '/') + "\"", File.ReadAllText(script));
            Assert.Equal("\"/p q/a.dwg\" /b \"" + script + "\"", CadLaunchArgumentBuilder.Build(cad.ProductType, script, "/p q/a.dwg"));
            Assert.Equal("", CadLaunchArgumentBuilder.Build(CadProductType.AutoCAD, null, null));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(plugin)!, true);
        }
    }

    [Fact]
    public async Task PrefetchRefusesAPackageSourceOnThisMachineBeforeAnyRequest()
    {
        // The feed and package sources must be HTTPS on the release hosts (UpdateChannelResolver,
        // UpdateSourcePolicy), so a local feed is not fetched: the prefetch's cache refuses the
        // source before it connects.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var path = UpdateSourcePolicy.GetReleaseAssetPath("stable", "9.0.0", "p.bin");
        var local = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + path;
        var package = new UpdatePackageDescriptor
        {
            Kind = "delta-v1", FromVersion = "1.0.0", Size = 1, InstallManifestUrl = local + ".json",
            Sources =
            {
                new UpdatePackageSourceDescriptor { Id = "r2", Automatic = true, Url = local },
                new UpdatePackageSourceDescriptor { Id = "cloudflare", Automatic = true, Url = "https://" + UpdateSourcePolicy.CloudflareHost + path }
            }
        };
        var cache = new SoldaTor.Update.Core.VerifiedPackageCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        await Assert.ThrowsAsync<InvalidDataException>(() => cache.DownloadAsync(
            new UpdateReleaseDescriptor { Channel = "stable", Version = "9.0.0" }, package,
            new SoldaTor.Update.Core.VerifiedDownloadEngine(null, null, null), null!, new CancellationTokenSource(5000).Token));
        Assert.False(listener.Pending());
        listener.Stop();
    }

    [Fact]
    public async Task VersionCheckRecordsEachSpaceAndKeepsGoingAfterAFailure()
    {
        var good = new CloudLibrarySpaceState { Id = "company-lib", DisplayName = "A" };
        var bad = new CloudLibrarySpaceState { Id = "team-lib", DisplayName = "B" };
        var failures = await CloudLibraryVersionCheckService.CheckAsync(new[] { bad, good }, (id, _) =>
            id == "team-lib"
                ? Task.FromException<CloudLibraryManifest>(new InvalidOperationException("down"))
                : Task.FromResult(new CloudLibraryManifest
                {
                    LibraryId = id, DisplayName = "A", Generation = 7, PublishId = new string('a', 32),
                    PublishedAtUtc = DateTimeOffset.UtcNow, Files = new List<CloudLibraryManifestFile>()
                }));
        Assert.Single(failures);
        Assert.True(bad.LastCloudVersionCheckFailed);
        Assert.Equal(7, good.LastKnownCloudGeneration);
        Assert.False(good.LastCloudVersionCheckFailed);
    }

    [Fact]
    public void TrialRefreshNeedsAnActiveLocalCredentialAndLogoutRemovesIt()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "LoginCredential.json");
        using (LocalLoginCredentialStore.UseFilePathForTesting(path))
        {
            Assert.False(LoginCredentialManager.StartInternalTrialRefresh());
            Assert.True(LoginCredentialManager.SaveInternalTrialState());
            Assert.True(LoginCredentialManager.StartInternalTrialRefresh());
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(-4));
            Assert.False(LoginCredentialManager.StartInternalTrialRefresh() && LocalLoginCredentialStore.TryGetActiveLocalCredential(out _));
            LoginCredentialManager.Clear();
            Assert.False(File.Exists(path));
        }
    }
}
