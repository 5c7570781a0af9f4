using System.IO;
using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace SoldaTor.CAD.Kit.Tests;

/// <summary>The main plug-in loaded by the launcher: where the kit keeps its settings, and the axis number bubbles.</summary>
public class MainPluginTests
{
    [Fact]
    public void Kit_settings_are_kept_in_the_client_profile_from_the_plugin_start()
    {
        const string command = "SoldaTorMainPluginTests";
        string? readBack = null;
        Host.Run("", after: _ =>
        {
            // What the shortcut settings window saves, read back as the next session reads it.
            var settings = KitApp.Services.GetRequiredService<ShortcutSettings>();
            settings.SetShortcut(command, "Ctrl+F12");
            settings.Save();
            readBack = new ShortcutSettings().GetShortcut(command);
            settings.RemoveShortcut(command);
            settings.Save();
        });

        Assert.Equal("Ctrl+F12", readBack);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LightningCAD", "UserProfiles"),
            PathHelper.UserProfileDir);
    }
}
