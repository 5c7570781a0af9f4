using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using Xunit;

namespace DwgPreview.AlbeDor.Tests;

public sealed class PreviewTests : IDisposable
{
    private static readonly string Drawing = Path.Combine(AppContext.BaseDirectory, "Drawings", "TwoLayers.dxf");
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DwgPreviewTests_" + Guid.NewGuid().ToString("N"));

    public PreviewTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private string NewDirectory() => Path.Combine(folder, Guid.NewGuid().ToString("N"));

    /// <summary>Opens a drawing as the program does: the runtime beside the assemblies, then Load.</summary>
    private AlbeDorPreviewSession Open(string path)
    {
        RuntimeBootstrap.Initialize(AppContext.BaseDirectory);
        var session = AlbeDorPreviewSession.Load(new PreviewRequest(path, NewDirectory()));
        session.Control.Size = new Size(800, 600);
        session.FitOverview();
        return session;
    }

    private (LcDocument Document, AuditedDrawing Audit) Read(string path)
    {
        var snapshot = DrawingSnapshot.Create(path, NewDirectory(), null);
        return DrawingLoader.Read(snapshot.CopyPath, new ProbeReport());
    }

    [Fact]
    public void Dxf_becomes_a_document_holding_its_entities_on_their_layers() => Sta.Run(() =>
    {
        var (document, audit) = Read(Drawing);

        Assert.Equal(5, audit.Elements.Count);
        Assert.Equal(new[] { "Walls", "Walls" }, audit.Elements.OfType<LcLine>().Select(line => line.Layer));
        Assert.Equal("Walls", audit.Elements.OfType<LcArc>().Single().Layer);
        var text = audit.Elements.OfType<LcText>().Single();
        Assert.Equal(("ROOM 101", "Notes"), (text.TextString, text.Layer));
        var insert = audit.Elements.OfType<LcBlockRef>().Single();
        Assert.Equal(("Door", "Notes"), (insert.BlockName, insert.Layer));
        Assert.Contains(document.Layers, layer => layer.Name == "Walls");
        Assert.Contains(document.Layers, layer => layer.Name == "Notes");
    });

    [Fact]
    public void Isolating_a_layer_hides_the_objects_of_the_others() => Sta.Run(() =>
    {
        using var session = Open(Drawing);

        session.IsolateLayers(new[] { "Walls" });

        Assert.Equal(new[] { ("0", false), ("Notes", false), ("Walls", true) },
            session.GetLayers().Select(layer => (layer.Name, layer.IsVisible)).OrderBy(pair => pair.Name).ToArray());
        Assert.Empty(session.SearchText("ROOM 101"));
        Assert.False(session.SearchText("ROOM 101", includeHidden: true).Single().IsVisible);
    });

    [Fact]
    public void Searching_a_text_finds_it_on_its_layer() => Sta.Run(() =>
    {
        using var session = Open(Drawing);

        var hit = session.SearchText("room 101").Single();

        Assert.Equal("ROOM 101", hit.Text);
        Assert.Equal("Notes", hit.Layer);
        Assert.True(hit.IsVisible);
        Assert.Equal("ROOM 101", session.GetObjectInfo(hit.Id).Text);
    });

    [Fact]
    public void Object_info_of_a_picked_object_names_its_type_and_layer() => Sta.Run(() =>
    {
        using var session = Open(Drawing);
        var pixel = session.WorldToPixel(50, 0);

        var picked = session.HitObjectsAtPixel(pixel[0], pixel[1]);
        var info = session.GetObjectInfo(picked.Single());

        Assert.Equal("LcLine", info.Type);
        Assert.Equal("Walls", info.Layer);
        Assert.True(info.IsVisible);
        Assert.Equal(new WorldRectangle(0, 0, 100, 0), info.Bounds);
    });

    [Fact]
    public void Ldwg_saved_by_the_engine_opens_the_same_way() => Sta.Run(() =>
    {
        var (document, _) = Read(Drawing);
        var saved = Path.Combine(folder, "TwoLayers.ldwg");
        Assert.True(SaveManager.Save(document, saved));

        using var session = Open(saved);

        Assert.Equal("Notes", session.SearchText("ROOM 101").Single().Layer);
        Assert.Contains(session.GetLayers(), layer => layer.Name == "Walls" && layer.IsVisible);
    });

    [Fact]
    public void Dwg_is_refused_with_the_stand_in_error() => Sta.Run(() =>
    {
        var dwg = Path.Combine(folder, "Plan.dwg");
        File.WriteAllBytes(dwg, new byte[] { (byte)'A', (byte)'C', (byte)'1', (byte)'0', (byte)'3', (byte)'2', 0, 0 });

        var error = Assert.Throws<NotSupportedException>(() => Open(dwg));

        Assert.Contains("DWG files cannot be read", error.Message);
    });

    [Fact]
    public void An_object_id_from_an_earlier_load_is_refused() => Sta.Run(() =>
    {
        PreviewObjectId earlier;
        using (var first = Open(Drawing)) earlier = first.SearchText("ROOM 101").Single().Id;
        using var second = Open(Drawing);

        Assert.Throws<ArgumentException>(() => second.GetObjectInfo(earlier));
    });

    [Fact]
    public void Snapshot_directory_must_be_new() => Sta.Run(() =>
    {
        var directory = NewDirectory();
        Directory.CreateDirectory(directory);

        Assert.Throws<IOException>(() => DrawingSnapshot.Create(Drawing, directory, null));
    });

    [Fact]
    public void A_relative_runtime_pointer_resolves_beside_the_program()
    {
        var application = NewDirectory();
        Directory.CreateDirectory(application);
        File.WriteAllText(Path.Combine(application, "AlbeDorRuntime.txt"), "runtime/here\n");

        var resolved = RuntimeLocation.Resolve(application, null, null);

        Assert.Equal(Path.Combine(application, "runtime", "here"), resolved);
    }
}
