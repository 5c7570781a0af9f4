using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Contracts;
using Xunit;

namespace SoldaTor.Infrastructure.Tests;

public class TransferRuleTests
{
    [Fact]
    public async Task WithoutAStorageSettingOnlyR2HttpsTicketsAreFollowed()
    {
        var destination = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "drawing.dwg");
        var ticket = new CloudLibraryDownloadTicket
        {
            Path = "PanelLibrary/" + Guid.NewGuid().ToString("N") + "/drawing.dwg", Size = 1, Sha256 = new string('a', 64),
            Url = "http://127.0.0.1:9/files/ticket"
        };

        await Assert.ThrowsAsync<CloudLibraryContractException>(() => new HttpCloudLibraryFileDownloader().DownloadAsync(ticket, destination, CancellationToken.None));
        Assert.False(Directory.Exists(Path.GetDirectoryName(destination)));
    }

    [Fact]
    public void PathsThatLeaveTheWorkingCopyAreRefused()
    {
        var root = Path.Combine(Path.GetTempPath(), "copy");

        Assert.Throws<CloudLibraryContractException>(() => CloudLibraryPath.GetAbsolutePath(root, "PanelLibrary/../../outside.txt"));
        Assert.Throws<CloudLibraryContractException>(() => CloudLibraryPath.GetAbsolutePath(root, "/etc/passwd"));
        Assert.Equal(Path.Combine(root, "PanelLibrary", "a.json"), CloudLibraryPath.GetAbsolutePath(root, "PanelLibrary/a.json"));
    }
}
