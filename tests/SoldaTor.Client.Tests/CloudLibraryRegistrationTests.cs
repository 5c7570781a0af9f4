using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alrato.Core.FsSettings;
using Alrato.Core.StdDot.GM;
using Alrato.Core.Utils;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SoldaTor.Client;
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.Infrastructure.Config;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Xunit;

// The client's own cloud library registrations (App.ConfigServices) against the stand-in server. The public
// library page (PublicLibraryViewModel) and its maintenance editor's dialogs hold WPF window types and do not
// load under Mono.
public class CloudLibraryRegistrationTests
{
    [Fact]
    public async Task TheClientsRegistrationsDownloadACloudLibraryFromTheConfiguredServer()
    {
        var home = Path.Combine(Path.GetTempPath(), "client023-registrations-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        PathHelper.Initialize("SoldaTorTests");
        Directory.CreateDirectory(Path.Combine(home, "PublicLibraries"));
        new PublicLibraryWorkspaceStore().SetRootPath(Path.Combine(home, "PublicLibraries"));
        var root = Path.Combine(home, "server");
        foreach (var id in new[] { "main-library", "publish-library" })
        {
            Directory.CreateDirectory(Path.Combine(root, id));
            var drawing = Path.Combine(home, id + ".dwg");
            File.WriteAllText(drawing, "drawing of " + id);
            var panel = new PanelResource { Name = "板材" + id, Data = { Profile = "YX35-125-750", ThicknessMm = 0.5 } };
            new ResourceStore().Save(id, Path.Combine(root, id), new[] { new ResourceSaveRequest(panel, null, drawing) }.ToList());
        }
        var log = new StringWriter();
        using var server = StandIn.Start(root, "tester@example.com", log);
        var profile = SoldaTor.Infrastructure.FsAppShared.UserProfilePath.UserProfileFolder;
        Directory.CreateDirectory(profile);
        File.WriteAllText(Path.Combine(profile, ConfigConstants.ClientSettingsFileName), "{\"ServerUrl\":\"" + server.BaseUrl + "\"}");

        // What App.ConfigServices registers before its cloud library services, then those.
        var services = new ServiceCollection();
        services.AddSingleton(new LoggerConfiguration().CreateLogger() as ILogger);
        services.AddSingleton<ILtClientApiClient>(new LtClientApiClient(LtServerConfig.DefaultServerUrl));
        services.AddSingleton(new UserSettings());
        CloudLibraryRegistrations.Add(services);
        var client = services.BuildServiceProvider();

        var api = client.GetRequiredService<ILtClientApiClient>();
        var captcha = await api.GetCaptchaAsync();
        var login = await api.LoginAsync(new LoginRequest
        {
            Account = "tester@example.com", Password = GMUtil.SM2Encrypt(LtServerConfig.DefaultPublicKey, "secret-password"),
            CodeId = Convert.ToInt64(captcha.Data!.CodeId), Code = StandIn.LastCode(log, "captcha " + captcha.Data.CodeId)
        }, LoginMethodEnum.Client);
        var settings = client.GetRequiredService<UserSettings>();
        settings.AccessToken = login.AccessToken;
        settings.CurrentLoginSource = LoginSource.Email;

        var cloud = client.GetRequiredService<CloudLibraryManagementService>();
        var space = (await cloud.RefreshSpacesAsync()).Spaces.Single(s => s.Id == "main-library");
        Assert.Equal(2, (await cloud.RefreshWorkingCopyAsync(space.Id, space.WorkingCopyPath)).DownloadedFileCount);
        File.AppendAllText(Directory.GetFiles(space.WorkingCopyPath, "resource.json", SearchOption.AllDirectories)[0], " ");
        Assert.NotEmpty((await cloud.PreviewDownloadOverwriteAsync(space.Id, space.WorkingCopyPath)).Changes.Changes);
    }
}
