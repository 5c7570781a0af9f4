using System;
using System.IO;
using System.Linq;
using AlbeDor.Core.Elements;
using Xunit;

namespace DwgPreview.AlbeDor.Tests;

/// <summary>Drawings read through the ACadSharp adapter: a block that inserts itself.</summary>
public sealed class PlaneAndBlockTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "DwgPreviewPlaneTests_" + Guid.NewGuid().ToString("N"));

    public PlaneAndBlockTests() => Directory.CreateDirectory(folder);

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private AuditedDrawing Read(string blocks, string entities)
    {
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".dxf");
        File.WriteAllText(path, "0\nSECTION\n2\nBLOCKS\n" + blocks + "0\nENDSEC\n0\nSECTION\n2\nENTITIES\n" + entities + "0\nENDSEC\n0\nEOF\n");
        RuntimeBootstrap.Initialize(AppContext.BaseDirectory);
        var snapshot = DrawingSnapshot.Create(path, Path.Combine(folder, Guid.NewGuid().ToString("N")), null);
        return DrawingLoader.Read(snapshot.CopyPath, new ProbeReport()).Audit;
    }

    [Fact]
    public void A_block_that_inserts_itself_is_reported_not_built() => Sta.Run(() =>
    {
        var audit = Read("0\nBLOCK\n5\n20\n8\n0\n2\nLoop\n70\n0\n10\n0\n20\n0\n30\n0\n" +
                         "0\nLINE\n5\n21\n8\n0\n10\n0\n20\n0\n30\n0\n11\n5\n21\n0\n31\n0\n" +
                         "0\nINSERT\n5\n22\n8\n0\n2\nLoop\n10\n10\n20\n0\n30\n0\n" +
                         "0\nENDBLK\n5\n23\n8\n0\n",
                         "0\nINSERT\n5\n30\n8\n0\n2\nLoop\n10\n0\n20\n0\n30\n0\n");

        var insert = audit.Elements.OfType<LcBlockRef>().Single();
        Assert.Empty(insert.Block.Elements.OfType<LcBlockRef>());
        Assert.Contains(audit.Sources.Single().PreviewIssues, issue => issue.Contains("循环嵌套"));
    });
}
