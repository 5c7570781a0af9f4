using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ApiServer;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using Alrato.Core.StdDot.GM;

namespace SoldaTor.HttpApi.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port, over a library folder with two spaces.
/// </summary>
public sealed class ApiServerFixture : IDisposable
{
    public const string Account = "tester@example.com";
    public const string ReadSpace = "main-library";
    public const string PublishSpace = "publish-library";

    /// <summary>The public key the client encrypts passwords with (005 LtServerConfig.DefaultPublicKey).</summary>
    public const string ServerPublicKey = "04F40AB36FFFD51B68BD0BA09B6CA6EFC41579C1A46E67C1DBECB5D2976DC4D2CC774541FADCA48B2CCDF5CE0E4329E0C26D7F18F54B241388229F40F0537BD53F";

    private readonly StringWriter _log = new();
    private readonly StandInServer _server;

    public ApiServerFixture()
    {
        LibraryRoot = Path.Combine(Path.GetTempPath(), "api-server-" + Guid.NewGuid().ToString("N"));
        foreach (var space in new[] { ReadSpace, PublishSpace })
        {
            WriteResource(space, Guid.NewGuid().ToString("N"), "{\"name\":\"" + space + "\"}", "drawing of " + space);
        }
        File.WriteAllText(Path.Combine(LibraryRoot, ReadSpace, "readme.txt"), "not a resource");

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        _server = new StandInServer(port, LibraryRoot, Account, Array.Empty<string>(), _log);
        _server.Start();
    }

    public string LibraryRoot { get; }

    public string BaseUrl => _server.BaseUrl;

    public void WriteResource(string space, string id, string metadata, string drawing)
    {
        var folder = Path.Combine(LibraryRoot, space, "PanelLibrary", id);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "resource.json"), metadata);
        File.WriteAllText(Path.Combine(folder, "drawing.dwg"), drawing);
    }

    public LtClientApiClient NewClient() => (LtClientApiClient)new LtClientApiClient().RegisterBaseUrl(BaseUrl);

    /// <summary>Fetches a captcha and answers it with the code the server wrote to its log.</summary>
    public async Task<LoginRequest> NewLoginRequestAsync(LtClientApiClient client, string account)
    {
        var captcha = await client.GetCaptchaAsync();
        var code = Regex.Match(_log.ToString(), "captcha " + captcha.Data!.CodeId + ": (\\d+)").Groups[1].Value;
        return new LoginRequest
        {
            Account = account,
            Password = GMUtil.SM2Encrypt(ServerPublicKey, "secret-password"),
            CodeId = Convert.ToInt64(captcha.Data.CodeId),
            Code = code
        };
    }

    public async Task<LtClientApiClient> LoggedInClientAsync()
    {
        var client = NewClient();
        await client.LoginAsync(await NewLoginRequestAsync(client, Account));
        return client;
    }

    public static string Sha256(byte[] data)
    {
        using var sha = SHA256.Create();
        return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(LibraryRoot, recursive: true);
    }
}
