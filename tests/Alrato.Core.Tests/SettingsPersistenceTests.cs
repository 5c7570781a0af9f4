using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using Xunit;

namespace Alrato.Core.Tests;

/// <summary>PathHelper and the tracker are process-wide: one profile folder for the class, removed at the end.</summary>
public sealed class ProfileFolder : IDisposable
{
    public ProfileFolder() => PathHelper.Initialize("AlratoCoreTests_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(PathHelper.AppDataRoot))
            Directory.Delete(PathHelper.AppDataRoot, true);
    }
}

public class SettingsPersistenceTests : IClassFixture<ProfileFolder>
{
    [Fact]
    public void ChangedUserSettingIsRestoredOnNextLoad()
    {
        var settings = new UserSettings();
        Assert.Equal(900, settings.DwgFileSyncSetting.LocalBackupIntervalSecond);

        settings.ThemeMode = 2;
        settings.SavedAccount = "张三";
        settings.DwgFileSyncSetting.KeepLastLocalFileCount = 9;
        settings.PanelTextAvoidanceSetting.ObstacleLayers.Add("WALL*");
        settings.Save();

        var reloaded = new UserSettings();
        Assert.Equal(2, reloaded.ThemeMode);
        Assert.Equal("张三", reloaded.SavedAccount);
        Assert.Equal(9, reloaded.DwgFileSyncSetting.KeepLastLocalFileCount);
        Assert.Equal(new[] { "WALL*" }, reloaded.PanelTextAvoidanceSetting.ObstacleLayers);
    }

    [Fact]
    public void SavedShortcutIsRestoredOnNextLoad()
    {
        var shortcuts = new ShortcutSettings();
        shortcuts.SetShortcut("LINE", "Ctrl+L");
        shortcuts.Save();

        Assert.Equal("Ctrl+L", new ShortcutSettings().GetShortcut("LINE"));
    }
}
