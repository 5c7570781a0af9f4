using System;
using System.IO;
using System.Linq;
using Xunit;

namespace DwgPreview.AlbeDor.Tests;

public sealed class MTextPreviewTests : IDisposable
{
    private static readonly string Drawing = Path.Combine(AppContext.BaseDirectory, "Drawings", "MTextNotes.dxf");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DwgPreviewMTextTests_" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public void Mtext_of_a_dxf_is_shown_and_found_by_its_text() => Sta.Run(() =>
    {
        RuntimeBootstrap.Initialize(AppContext.BaseDirectory);
        using var session = AlbeDorPreviewSession.Load(new PreviewRequest(Drawing, folder));

        var hit = session.SearchText("north wing").Single();
        session.SetObjectSelection(new[] { hit.Id });

        Assert.Equal(("Notes", true), (hit.Layer, hit.IsVisible));
        Assert.Contains("KITCHEN", hit.Text);
        Assert.Equal(new[] { hit.Id }, session.SelectedObjects);
    });
}
