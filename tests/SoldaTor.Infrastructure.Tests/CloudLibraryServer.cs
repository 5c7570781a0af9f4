using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Alrato.Core.StdDot.GM;
using ApiServer;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.Infrastructure.Tests;

/// <summary>
/// The stand-in API server on a free loopback port over a library folder with one space holding
/// two panels with drawings, plus a signed-in client and the calls the client joins to the working
/// copy and publication services.
/// </summary>
public sealed class CloudLibraryServer : IDisposable
{
    public const string SpaceId = "main-library";
    private const string Account = "tester@example.com";
    private const string ServerPublicKey = "04F40AB36FFFD51B68BD0BA09B6CA6EFC41579C1A46E67C1DBECB5D2976DC4D2CC774541FADCA48B2CCDF5CE0E4329E0C26D7F18F54B241388229F40F0537BD53F";

    private readonly StringWriter _log = new();
    private readonly StandInServer _server;

    public CloudLibraryServer()
    {
        Scratch = Path.Combine(Path.GetTempPath(), "soldator-infra-" + Guid.NewGuid().ToString("N"));
        SpaceRoot = Path.Combine(Scratch, "server", SpaceId);
        Directory.CreateDirectory(SpaceRoot);
        Panels = new[] { Panel("板材A"), Panel("板材B") };
        new ResourceStore().Save(SpaceId, SpaceRoot, Panels.Select(p => new ResourceSaveRequest(p, null, Drawing("drawing of " + p.Name))).ToList());

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        _server = new StandInServer(port, Path.Combine(Scratch, "server"), Account, Array.Empty<string>(), _log);
        _server.Start();
        Storage = new Uri(_server.BaseUrl);
    }

    public string Scratch { get; }
    public string SpaceRoot { get; }
    public PanelResource[] Panels { get; }
    /// <summary>Where the stand-in's download and upload tickets point.</summary>
    public Uri Storage { get; }

    public static PanelResource Panel(string name) => new() { Name = name, Data = { Profile = "YX35-125-750", ThicknessMm = 0.5 } };

    public string Drawing(string text)
    {
        var path = Path.Combine(Scratch, Guid.NewGuid().ToString("N") + ".dwg");
        Directory.CreateDirectory(Scratch);
        File.WriteAllText(path, text);
        return path;
    }

    public async Task<LtClientApiClient> SignInAsync()
    {
        var client = (LtClientApiClient)new LtClientApiClient().RegisterBaseUrl(_server.BaseUrl);
        var captcha = await client.GetCaptchaAsync();
        var code = Regex.Match(_log.ToString(), "captcha " + captcha.Data!.CodeId + ": (\\d+)").Groups[1].Value;
        await client.LoginAsync(new LoginRequest
        {
            Account = Account,
            Password = GMUtil.SM2Encrypt(ServerPublicKey, "secret-password"),
            CodeId = Convert.ToInt64(captcha.Data.CodeId),
            Code = code
        });
        return client;
    }

    /// <summary>Download tickets for one manifest, checked against it as the client does.</summary>
    public static CloudLibraryDownloadTicketProvider Tickets(ILtClientApiClient client, CloudLibraryManifest manifest) =>
        async (files, token) =>
        {
            var batch = await client.CreateCloudLibraryDownloadUrlsAsync(SpaceId, files.Select(f => f.Path).ToList(), token, manifest.PublishId);
            if (batch.Generation != manifest.Generation) throw new CloudLibraryContractException("下载地址与当前云端库清单不一致。");
            return batch.Files;
        };

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(Scratch)) Directory.Delete(Scratch, true);
    }
}
