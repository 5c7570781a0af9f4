using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using SoldaTor.PublicLibrary.Contracts;
using Xunit;

namespace SoldaTor.HttpApi.Tests;

public class LtClientApiClientTests : IClassFixture<ApiServerFixture>
{
    private readonly ApiServerFixture _server;

    public LtClientApiClientTests(ApiServerFixture server) => _server = server;

    [Fact]
    public async Task LoginWithCaptchaAndSm2PasswordThenUserInfo()
    {
        var client = _server.NewClient();

        var login = await client.LoginAsync(await _server.NewLoginRequestAsync(client, ApiServerFixture.Account));
        var info = await client.GetUserInfoAsync();

        Assert.False(string.IsNullOrEmpty(login.AccessToken));
        Assert.Equal(200, info.Code);
        Assert.Equal(ApiServerFixture.Account, info.Data!.Account);
    }

    [Fact]
    public async Task UnknownAccountIsRefusedWithTheServerMessageAndTheOldTokenStays()
    {
        var client = await _server.LoggedInClientAsync();

        var refused = await Assert.ThrowsAsync<HttpApiClientException>(async () =>
            await client.LoginAsync(await _server.NewLoginRequestAsync(client, "stranger@example.com")));

        Assert.Equal("账号或密码错误。", refused.Message);
        Assert.Equal(400, refused.StatusCode);
        Assert.Equal(200, (await client.GetUserInfoAsync()).Code);
    }

    [Fact]
    public async Task RefreshTokenReplacesTheToken()
    {
        var client = await _server.LoggedInClientAsync();
        var oldToken = client.Token!;

        var refreshed = await client.RefreshTokenAsync(oldToken);

        Assert.NotEqual(oldToken, refreshed.AccessToken);
        Assert.Equal(200, (await client.GetUserInfoAsync()).Code);
        var stale = await Assert.ThrowsAsync<HttpApiClientException>(() => client.RegisterToken(oldToken).GetUserInfoAsync());
        Assert.Equal(401, stale.StatusCode);
    }

    [Fact]
    public async Task SpacesAndManifestComeFromTheLibraryFolder()
    {
        var client = await _server.LoggedInClientAsync();

        var spaces = await client.GetCloudLibrarySpacesAsync();
        var manifest = await client.GetCloudLibraryManifestAsync(ApiServerFixture.ReadSpace);

        Assert.Equal(new[] { ApiServerFixture.ReadSpace, ApiServerFixture.PublishSpace }, spaces.Select(s => s.Id));
        Assert.Equal(2, manifest.Files.Count);
        foreach (var file in manifest.Files)
        {
            var data = File.ReadAllBytes(Path.Combine(_server.LibraryRoot, ApiServerFixture.ReadSpace, file.Path));
            Assert.Equal(ApiServerFixture.Sha256(data), file.Sha256);
        }
        Assert.Equal(manifest.Generation, (await client.GetCloudLibraryFormatStatusAsync(ApiServerFixture.ReadSpace)).Generation);
    }

    [Fact]
    public async Task DownloadedFileMatchesItsSha256()
    {
        var client = await _server.LoggedInClientAsync();
        var manifest = await client.GetCloudLibraryManifestAsync(ApiServerFixture.ReadSpace);
        var drawing = manifest.Files.Single(f => f.Path.EndsWith("/drawing.dwg"));

        var batch = await client.CreateCloudLibraryDownloadUrlsAsync(ApiServerFixture.ReadSpace, new[] { drawing.Path });
        using var http = new HttpClient();
        var data = await http.GetByteArrayAsync(batch.Files.Single().Url);

        Assert.StartsWith(_server.BaseUrl, batch.Files[0].Url);
        Assert.Equal(drawing.Sha256, ApiServerFixture.Sha256(data));
        Assert.Equal(drawing.Size, data.Length);
    }

    [Fact]
    public async Task PreparedUploadedAndCommittedPublishIsTheNewGeneration()
    {
        var client = await _server.LoggedInClientAsync();
        var before = await client.GetCloudLibraryManifestAsync(ApiServerFixture.PublishSpace);
        var id = Guid.NewGuid().ToString("N");
        var contents = new Dictionary<string, byte[]>
        {
            [ResourceLayout.MetadataPath("panel", id)] = Encoding.UTF8.GetBytes("{\"name\":\"new\"}"),
            [ResourceLayout.DrawingPath("panel", id)] = Encoding.UTF8.GetBytes("new drawing")
        };
        var publishId = Guid.NewGuid().ToString("N");

        var prepared = await client.PrepareCloudLibraryPublishAsync(new CloudLibraryPublishPrepareRequest
        {
            PublicationProtocolVersion = 2,
            LibrarySpaceId = ApiServerFixture.PublishSpace,
            PublishId = publishId,
            BaseGeneration = before.Generation,
            ClientResourceSchemaVersion = 2,
            ClientManifestSchemaVersion = 2,
            Files = contents.Select(c => new CloudLibraryManifestFile { Path = c.Key, Size = c.Value.Length, Sha256 = ApiServerFixture.Sha256(c.Value) }).ToList()
        });
        using var http = new HttpClient();
        foreach (var ticket in prepared.Files)
        {
            var body = new ByteArrayContent(contents[ticket.Path]);
            body.Headers.ContentType = MediaTypeHeaderValue.Parse(ticket.ContentType);
            (await http.PutAsync(ticket.Url, body)).EnsureSuccessStatusCode();
        }
        var committed = await client.CommitCloudLibraryPublishAsync(new CloudLibraryPublishCommitRequest
        {
            PublicationProtocolVersion = 2,
            LibrarySpaceId = ApiServerFixture.PublishSpace,
            PublishId = publishId,
            ClientResourceSchemaVersion = 2,
            ClientManifestSchemaVersion = 2
        });
        var status = await client.GetCloudLibraryPublishResultAsync(ApiServerFixture.PublishSpace, publishId);
        var after = await client.GetCloudLibraryManifestAsync(ApiServerFixture.PublishSpace);

        Assert.Equal(before.Generation + 1, committed.Manifest.Generation);
        Assert.Equal(publishId, committed.Manifest.PublishId);
        Assert.Equal(before.Files.Count + 2, committed.Manifest.Files.Count);
        Assert.Equal("committed", status.Status);
        Assert.Equal(publishId, status.Result!.Manifest.PublishId);
        Assert.Equal(committed.Manifest.Generation, after.Generation);
    }

    [Fact]
    public async Task HeartbeatReportsOnline()
    {
        var client = await _server.LoggedInClientAsync();

        var heartbeat = await client.HeartbeatAsync();

        Assert.Equal(200, heartbeat.Code);
        Assert.True(heartbeat.Data!.IsOnline);
        Assert.Equal((await client.GetUserInfoAsync()).Data!.Id, heartbeat.Data.UserId);
    }

    [Fact]
    public async Task CallWithoutBaseUrlIsRefusedBeforeSending()
    {
        var refused = await Assert.ThrowsAsync<HttpApiClientException>(() => new LtClientApiClient().GetCaptchaAsync());

        Assert.Contains("BaseURL为空", refused.Message);
    }
}
