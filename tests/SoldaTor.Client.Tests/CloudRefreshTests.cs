using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Alrato.Core.FsSettings;
using Alrato.Core.StdDot.GM;
using Alrato.Core.Utils;
using Serilog;
using SoldaTor.Client.Services.CloudLibraries;
using SoldaTor.HttpApi;
using SoldaTor.HttpApi.Models;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.Infrastructure.Config;
using Xunit;

public class CloudRefreshTests
{
    const string Key = "04F40AB36FFFD51B68BD0BA09B6CA6EFC41579C1A46E67C1DBECB5D2976DC4D2CC774541FADCA48B2CCDF5CE0E4329E0C26D7F18F54B241388229F40F0537BD53F";

    [Fact]
    public async Task EmailLoginRefreshesACloudLibraryFromTheStandInServer()
    {
        var home = Path.Combine(Path.GetTempPath(), "client023-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
        var root = Path.Combine(home, "server");
        foreach (var space in new[] { "main-library", "publish-library" })
        {
            var spaceRoot = Path.Combine(root, space);
            Directory.CreateDirectory(spaceRoot);
            var drawing = Path.Combine(home, Guid.NewGuid().ToString("N") + ".dwg");
            File.WriteAllText(drawing, "drawing of " + space);
            var panel = new SoldaTor.PublicLibrary.Contracts.PanelResource { Name = "板材" + space, Data = { Profile = "YX35-125-750", ThicknessMm = 0.5 } };
            new SoldaTor.PublicLibrary.Core.ResourceStore().Save(space, spaceRoot, new[] { new SoldaTor.PublicLibrary.Core.ResourceSaveRequest(panel, null, drawing) }.ToList());
        }
        var log = new StringWriter();
        var server = StandIn.Start(root, "tester@example.com", log);
        try
        {
            var profile = SoldaTor.Infrastructure.FsAppShared.UserProfilePath.UserProfileFolder;
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(profile, ConfigConstants.ClientSettingsFileName), "{\"ServerUrl\":\"" + server.BaseUrl + "\"}");
            PathHelper.Initialize("SoldaTorTests");
            Directory.CreateDirectory(Path.Combine(home, "PublicLibraries"));
            new PublicLibraryWorkspaceStore().SetRootPath(Path.Combine(home, "PublicLibraries"));
            var settings = new UserSettings();
            var api = new LtClientApiClient(server.BaseUrl);
            var captcha = await api.GetCaptchaAsync();
            var code = StandIn.LastCode(log, "captcha " + captcha.Data!.CodeId);
            var login = await api.LoginAsync(new LoginRequest
            {
                Account = "tester@example.com", Password = GMUtil.SM2Encrypt(Key, "secret-password"),
                CodeId = Convert.ToInt64(captcha.Data.CodeId), Code = code
            }, LoginMethodEnum.Client);
            settings.AccessToken = login.AccessToken;
            settings.CurrentLoginSource = LoginSource.Email;

            var downloader = new HttpCloudLibraryFileDownloader(new Uri(server.BaseUrl));
            var service = new CloudLibraryManagementService(settings, api, new CloudLibraryClientStateStore(),
                new CloudLibraryWorkingCopyService(downloader), new HttpCloudLibraryFileUploader(new Uri(server.BaseUrl)),
                new LoggerConfiguration().CreateLogger(), downloader);
            Assert.True(service.CanAccessCloudService);

            var state = await service.RefreshSpacesAsync();
            var space = state.Spaces.Single(s => s.Id == "main-library");
            Assert.NotNull(space.LastKnownCloudGeneration);
            var result = await service.RefreshWorkingCopyAsync(space.Id, space.WorkingCopyPath);
            var again = await service.PreviewDownloadOverwriteAsync(space.Id, space.WorkingCopyPath);
            Assert.Empty(again.Changes.Changes);
            File.AppendAllText(Directory.GetFiles(space.WorkingCopyPath, "resource.json", SearchOption.AllDirectories)[0], " ");
            var dirty = await service.PreviewDownloadOverwriteAsync(space.Id, space.WorkingCopyPath);
            Assert.NotEmpty(dirty.Changes.Changes);
            Assert.Equal(2, result.DownloadedFileCount);
            Assert.Equal(result.Generation, service.LoadState().Spaces.Single(s => s.Id == "main-library").LastSynchronizedGeneration);

            var online = new TaskCompletionSource<bool>();
            using (var heartbeat = new SoldaTor.Client.Services.HeartbeatService(api, new LoggerConfiguration().CreateLogger()))
            {
                heartbeat.OnlineStatusChanged += value => online.TrySetResult(value);
                heartbeat.Start();
                Assert.Same(online.Task, await Task.WhenAny(online.Task, Task.Delay(10000)));
                Assert.True(await online.Task);
            }

            settings.CurrentLoginSource = LoginSource.InternalTrial;
            Assert.False(service.CanAccessCloudService);
        }
        finally
        {
            server.Dispose();
        }
    }
}
