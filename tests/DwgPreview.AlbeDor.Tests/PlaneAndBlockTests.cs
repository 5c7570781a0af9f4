using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using Xunit;

namespace DwgPreview.AlbeDor.Tests;

/// <summary>Drawings read through the ACadSharp adapter: curves on a plane facing downward, a block that inserts itself, and a dotted hatch.</summary>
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

    /// <summary>The angle halfway along a counter-clockwise sweep from start to end.</summary>
    private static double Middle(double start, double end)
    {
        double sweep = (end - start) % (2 * Math.PI);
        if (sweep <= 0) sweep += 2 * Math.PI;
        return start + sweep / 2;
    }

    [Fact]
    public void Arcs_on_a_downward_plane_keep_their_side() => Sta.Run(() =>
    {
        // An arc from 0° to 90° on a slightly tilted downward plane passes over world (7, 7), and
        // so does a polyline arc (bulge tan 22.5°) between the same ends; an elliptical arc from
        // parameter 0 to 90° on the (0,0,-1) plane passes below the X axis.
        var audit = Read("", "0\nARC\n5\n40\n8\n0\n10\n0\n20\n0\n30\n0\n40\n10\n50\n0\n51\n90\n210\n0.1\n220\n0\n230\n-0.995\n" +
            "0\nLWPOLYLINE\n5\n42\n8\n0\n90\n2\n70\n0\n10\n10\n20\n0\n42\n0.41421356\n10\n0\n20\n10\n210\n0.1\n220\n0\n230\n-0.995\n" +
            "0\nELLIPSE\n5\n41\n8\n0\n10\n0\n20\n0\n30\n0\n11\n10\n21\n0\n31\n0\n40\n0.5\n41\n0\n42\n1.5707963267948966\n210\n0\n220\n0\n230\n-1\n");

        var arc = audit.Elements.OfType<LcArc>().Single();
        double arcMiddle = Middle(arc.StartAngle, arc.EndAngle);
        Assert.True(Math.Cos(arcMiddle) > 0.5 && Math.Sin(arcMiddle) > 0.5, $"arc {arc.StartAngle}..{arc.EndAngle}");
        var bulgeArc = (Arc2d)audit.Elements.OfType<LcPolyLine>().Single().Curve2ds.Single();
        Assert.True(bulgeArc.Center.Length() < 1, $"polyline arc centre {bulgeArc.Center.X}, {bulgeArc.Center.Y}");
        var ellipse = audit.Elements.OfType<LcEllipse>().Single();
        Assert.True(Math.Sin(Middle(ellipse.StartAngle, ellipse.EndAngle)) < 0, $"ellipse {ellipse.StartAngle}..{ellipse.EndAngle}");
    });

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

    [Fact]
    public void A_hatch_dot_at_the_end_of_its_dashes_is_shown_as_a_point() => Sta.Run(() =>
    {
        // Rows one apart of gap 0.5, dash 1, gap 0.3 and a dot, whose following gap is the first entry.
        var hatch = Read("", "0\nHATCH\n5\n50\n8\n0\n10\n0\n20\n0\n30\n0\n210\n0\n220\n0\n230\n1\n2\nDOTS\n70\n0\n71\n0\n" +
            "91\n1\n92\n2\n72\n0\n73\n1\n93\n4\n10\n0.2\n20\n0.5\n10\n10.2\n20\n0.5\n10\n10.2\n20\n9.5\n10\n0.2\n20\n9.5\n97\n0\n" +
            "75\n0\n76\n1\n52\n0\n41\n1\n77\n0\n78\n1\n53\n0\n43\n0\n44\n0\n45\n0\n46\n1\n79\n4\n49\n-0.5\n49\n1\n49\n-0.3\n49\n0\n98\n0\n")
            .Elements.OfType<LcHatch>().Single();
        var curves = new List<Curve2d>();

        HatchPatternDrawing.WithEvaluationPattern(hatch, () => curves.AddRange(hatch.HatchCurves));
        var shown = HatchPatternDrawing.DisplayCurves(hatch.Pattern, curves).ToList();

        Assert.Contains(shown, curve => curve is Point2d);
        Assert.DoesNotContain(shown, curve => curve is Line2d line && line.Length < 0.2);
    });

    [Fact]
    public void An_open_outline_is_offset_from_its_own_points()
    {
        // Up from the origin and right: thickness 1 puts the start one to the right and the
        // corner at (1, 9), and leaves the given points where they were.
        var points = new ListEx<Vector2> { new Vector2(0, 0), new Vector2(0, 10), new Vector2(10, 10) };

        var ring = ShapeUtil.ComputeRingPoints(points, 1, false);

        Assert.Equal("1,0 1,9", string.Join(" ", ring.Take(2).Select(p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6))));
        Assert.Equal((0d, 0d), (points[0].X, points[0].Y));
    }

    [Fact]
    public void A_straight_run_in_an_open_outline_gives_no_corner()
    {
        var points = new ListEx<Vector2> { new Vector2(0, 0), new Vector2(0, 5), new Vector2(0, 10), new Vector2(10, 10) };

        var ring = ShapeUtil.ComputeRingPoints(points, 1, false);

        Assert.Equal("1,0 1,9", string.Join(" ", ring.Take(2).Select(p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6))));
    }

    [Fact]
    public void An_open_outline_ends_its_ring_beside_its_last_point()
    {
        // Up from the origin and right to (10, 10): thickness 1 ends the ring one below the last
        // point, on the same side as the start and the corner.
        var points = new ListEx<Vector2> { new Vector2(0, 0), new Vector2(0, 10), new Vector2(10, 10) };

        var ring = ShapeUtil.ComputeRingPoints(points, 1, false);

        Assert.Equal("1,0 1,9 10,9", string.Join(" ", ring.Select(p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6))));
    }

    [Fact]
    public void A_component_puts_the_base_point_of_its_embedded_model_at_its_insertion_point()
    {
        // The embedded model's base point is at (5, 0, 0), where its triangle starts; the
        // instance is inserted at (100, 0, 0), so the triangle starts there and the instance
        // stays where it was.
        var definition = new GeneralComponentDefinition { Name = "Plate" };
        var model = LcDocument.Create();
        definition.Solid3dProviders.Add(new Solid3dProviderSource { Name = "3D", SourceType = GeometrySouceType.EmbedDoc, EmbedDoc = model });
        model.ModelSpace.InsertElement(new LcBasePoint3d { Transform3d = new Transform3d(null, new Vector3(5, 0, 0)) });
        var triangle = new GeometryData { Verteics = new double[] { 5, 0, 0, 6, 0, 0, 5, 1, 0 }, Indics = new[] { 0, 1, 2 }, Groups = new GeometryGroup[0] };
        var edges = new GeometryData { Verteics = new double[] { 5, 0, 0, 6, 0, 0 }, Indics = new[] { 0, 1 } };
        model.ModelSpace.InsertElement(new LcSolid3d { Solid3d = new Solid3d { Geometry = triangle, Edge = edges } });
        var instance = new GeneralComponentInstance(definition) { Transform3d = new Transform3d(null, new Vector3(100, 0, 0)) };

        var geometry = ((ThreeJs4Net.Mesh)ComponentCreator.CreateComponentInstanceRenderInfo(instance, new Stack<LcObject>(), new ModelOptions())[0]).geometry;
        geometry.computeBoundingBox();

        Assert.Equal((100d, 100d), (geometry.boundingBox.Min.X, instance.Transform3d.Position.X));
    }

    [Fact]
    public void A_placed_solid_with_a_stored_mesh_is_drawn_in_the_same_place_each_time()
    {
        // A triangle and its edge from x = 0, stored with the solid and placed 10 along x: every
        // drawing starts both at x = 10 and leaves the stored points at x = 0.
        var triangle = new GeometryData { Verteics = new double[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }, Indics = new[] { 0, 1, 2 }, Groups = new GeometryGroup[0] };
        var edges = new GeometryData { Verteics = new double[] { 0, 0, 0, 1, 0, 0 }, Indics = new[] { 0, 1 } };
        var solid = new LcSolid3d { Solid3d = new Solid3d { Geometry = triangle, Edge = edges }, Transform3d = new Transform3d(null, new Vector3(10, 0, 0)) };

        var starts = Enumerable.Range(0, 2).SelectMany(_ => ComponentCreator.CreateElementRenderInfo(solid, new Stack<LcObject>(), new ModelOptions())
            .Select(o => ((ThreeJs4Net.GeometryObject)o).geometry).Select(g => { g.computeBoundingBox(); return g.boundingBox.Min.X; })).ToList();

        Assert.Equal("10 10 10 10, stored at 0 0", string.Join(" ", starts) + ", stored at " + triangle.Verteics[0] + " " + edges.Verteics[0]);
    }
}
