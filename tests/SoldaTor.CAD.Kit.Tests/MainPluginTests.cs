using System.IO;
using Alrato.Core.FsSettings;
using Alrato.Core.Utils;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Microsoft.Extensions.DependencyInjection;
using SoldaTor.CAD.AecEntity.Utils;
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

    [Fact]
    public void Defined_axis_line_moves_its_bubble_with_the_number_centred_in_it()
    {
        Point3d centre = default, number = default;
        var (code, _) = Host.Run("TEXT\n0,9000\n350\n0\nA\nLINE\n0,0\n0,5500\n\nSoldaTorDingYiZhouXian\n20\n21\n", after: runner =>
        {
            var db = runner.Document.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var bubble = AxisLineHelper.CollectAxisNumberBlocks(tr, db).Single();
            centre = bubble.Position;
            number = ((AttributeReference)tr.GetObject(bubble.AttributeCollection[0], OpenMode.ForRead)).AlignmentPoint;
        });

        Assert.Equal(0, code);
        // The bubble made from the text moved one radius beyond the line's end, its number with it.
        Assert.Equal(new Point3d(0, 5900, 0), centre);
        Assert.Equal(centre, number);
    }
}
