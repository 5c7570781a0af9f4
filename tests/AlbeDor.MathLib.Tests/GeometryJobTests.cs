using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using AlbeDor.MathLib.Offset;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class GeometryJobTests
    {
        private static List<Curve2d> Square(double x0, double y0, double size)
        {
            var p = new[] { new Vector2(x0, y0), new Vector2(x0 + size, y0), new Vector2(x0 + size, y0 + size), new Vector2(x0, y0 + size) };
            return Enumerable.Range(0, 4).Select(i => (Curve2d)new Line2d(p[i].Clone(), p[(i + 1) % 4].Clone())).ToList();
        }

        private static List<Vector2> SquarePoints(double x0, double y0, double size)
        {
            return new List<Vector2> { new Vector2(x0, y0), new Vector2(x0 + size, y0), new Vector2(x0 + size, y0 + size), new Vector2(x0, y0 + size) };
        }

        [Fact]
        public void Delaunay_SquareWithCentre_GivesFourTriangles()
        {
            var points = new List<Vector3> { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 10, 0), new Vector3(0, 10, 0), new Vector3(5, 5, 0) };

            var triangles = new TriangulationApi().Process(points);

            Assert.Equal(4, triangles.Count);
            Assert.All(triangles, t => Assert.Contains(4, t));
        }

        [Fact]
        public void Arc3dMidPoint_LiesHalfWayAlongTheArcAboutItsCentre()
        {
            var mid = new Arc3d(new Vector3(10, 0, 0), 5, 0, Math.PI / 2).GetMidPoint();
            var clockwiseMid = new Arc3d(new Vector3(10, 0, 0), 5, Math.PI / 2, 0, true).GetMidPoint(true);

            foreach (var point in new[] { mid, clockwiseMid })
                Assert.Equal((Math.Round(10 + 5 * Math.Sqrt(0.5), 6), Math.Round(5 * Math.Sqrt(0.5), 6)), (Math.Round(point.X, 6), Math.Round(point.Y, 6)));
        }

        [Fact]
        public void Offset_SquareOutward_GrowsByTheDistance()
        {
            var square = new Polyline2d { Curve2ds = Square(0, 0, 10), IsClosed = true };

            var result = OffsetApi.makeOffsetPolylineOutward(square, 1);

            var box = new Box2().SetFromPoints(result.Curve2ds.SelectMany(c => c.GetPoints(1)));
            Assert.Equal(-1, box.Min.X, 6);
            Assert.Equal(-1, box.Min.Y, 6);
            Assert.Equal(11, box.Max.X, 6);
            Assert.Equal(11, box.Max.Y, 6);
        }

        [Fact]
        public void Clipping_IntersectionOfOverlappingSquares_IsTheirOverlap()
        {
            var clipper = ClipperWrapperBase.GetClipperWrapperInt();
            clipper.Set(new List<List<Vector2>> { SquarePoints(0, 0, 10) });
            clipper.SetClips(new List<List<Vector2>> { SquarePoints(5, 5, 10) });

            clipper.Execute(BoolOpType.Intersection);

            var shape = Assert.Single(clipper.GetShapes(0.01));
            Assert.Equal(25, Math.Abs(ShapeUtils.area(shape.Points.ToListEx())), 3);
        }

        [Fact]
        public void Intersect2d_LineThroughArc_FindsTheCrossing()
        {
            var arc = new Arc2d(0, Math.PI, new Vector2(0, 0), 5, false);
            var line = new Line2d(new Vector2(3, -10), new Vector2(3, 10));

            var points = Intersect2d.CurveWithCurve(line, arc);

            var p = Assert.Single(points);
            Assert.Equal(3, p.X, 6);
            Assert.Equal(4, p.Y, 6);
        }

        [Fact]
        public void Intersect2d_RayFromInsideACircle_MeetsItOnlyAhead()
        {
            var points = Intersect2d.CircleWithRay(new Circle2d(new Vector2(0, 0), 5), new Ray2d(new Vector2(0, 0), new Vector2(0, 1)));

            var p = Assert.Single(points);
            Assert.Equal(5, p.Y, 6);
        }

        [Fact]
        public void Line2d_DisjointSegmentsOnOneLine_AreNotCollinear()
        {
            var a = new Line2d(new Vector2(0, 0), new Vector2(1, 0));

            Assert.False(Line2d.IsCollinear(a, new Line2d(new Vector2(5, 0), new Vector2(6, 0))));
            Assert.True(Line2d.IsCollinear(a, new Line2d(new Vector2(0.5, 0), new Vector2(3, 0))));
        }

        [Fact]
        public void Wipe_ArcByAnEraserTurningTheOtherWay_KeepsTheRest()
        {
            var arc = new Arc2d(0, Math.PI, new Vector2(0, 0), 5, false);
            var eraser = new Arc2d(Math.PI / 2, 0, new Vector2(0, 0), 5, true);

            var rest = Assert.IsType<Arc2d>(Assert.Single(eraser.Wipe(arc)));

            Assert.Equal((Math.PI / 2, Math.PI), (rest.StartAngle, rest.EndAngle));
        }

        [Fact]
        public void Spline2d_FitPointsBySquareRootAndUniform_PassThroughThePoints()
        {
            foreach (var type in new[] { ParameterType.Square, ParameterType.Unify })
            {
                var fit = new List<Vector2> { new Vector2(0, 0), new Vector2(4, 3), new Vector2(8, 0), new Vector2(12, 3) };
                var spline = new Spline2d(type, fit);

                var points = spline.GetPoints(8);

                Assert.Equal(0, points.First().DistanceTo(fit[0]), 6);
                Assert.Equal(0, points.Last().DistanceTo(fit[3]), 6);
                Assert.Equal(0, fit.Skip(1).Take(2).Max(f => points.Min(p => p.DistanceTo(f))), 6);
            }
        }

        [Fact]
        public void CurveRegionExtractor_SquareSplitByALine_GivesTwoRegions()
        {
            var curves = Square(0, 0, 10);
            curves.Add(new Line2d(new Vector2(5, 0), new Vector2(5, 10)));

            var regions = CurveRegionExtractor.ExtractClosedRegions(curves);

            Assert.Equal(2, regions.Count);
            var areas = regions.Select(r => Math.Abs(ShapeUtils.area(r.Outloop.SelectMany(c => c.GetPoints(1)).ToListEx()))).ToList();
            Assert.All(areas, a => Assert.Equal(50, a, 3));
        }

        [Fact]
        public void Hatch_HorizontalPattern_StaysInsideTheBoundary()
        {
            var loops = new BoundaryLoops();
            loops.appendLoop(Square(0, 0, 10), 1); // external loop
            var pattern = new List<HatchPatternLine> { new HatchPatternLine(0, 0, 0.5, 0, 1, new List<double>()) };
            bool solid = false;
            var result = new List<Curve2d>();

            HatchToolsApi.evalHatch(loops, pattern, new Vector2(0, 0), 0, 1, ref solid, ref result);

            Assert.False(solid);
            Assert.Equal(10, result.Count);
            Assert.All(result.SelectMany(c => c.GetPoints(1)), p =>
            {
                Assert.InRange(p.X, -1e-6, 10 + 1e-6);
                Assert.InRange(p.Y, 0, 10);
            });
        }

        [Fact]
        public void Hatch_PickPointBetweenOuterAndHole_GivesEachLoopOnce()
        {
            var sources = new LinkedList<LcObjectWrapper>();
            foreach (var square in new[] { Square(0, 0, 20), Square(5, 5, 10), Square(8, 8, 4) })
                sources.AddLast(new LcObjectWrapper(sources.Count, square.ToArray()));
            var loops = new BoundaryLoops();

            HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                new Point2d { XY = new Vector2(2, 2) }, ref loops, true, 0);

            // The outer square, the hole and the island inside the hole.
            Assert.Equal(3, loops.numLoops());
        }

        [Fact]
        public void Hatch_PickPointInPolylineWithATinyJog_DropsTheJog()
        {
            // (10.0004, 0.0003) lies 0.0005 from the corner (10, 0), under the 0.001 minimum
            // segment size the polyline is simplified with.
            var p = new[] { new Vector2(0, 0), new Vector2(10, 0), new Vector2(10.0004, 0.0003), new Vector2(10, 10), new Vector2(0, 10) };
            var outline = new Polyline2d { Curve2ds = Enumerable.Range(0, 5).Select(i => (Curve2d)new Line2d(p[i].Clone(), p[(i + 1) % 5].Clone())).ToList(), IsClosed = true };
            var sources = new LinkedList<LcObjectWrapper>();
            sources.AddLast(new LcObjectWrapper(0, new Curve2d[] { outline }));
            var loops = new BoundaryLoops();

            HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                new Point2d { XY = new Vector2(5, 5) }, ref loops, true, 0);

            loops.getLoopAt(0, out var loop);
            Assert.Equal(4, Assert.IsType<Polyline2d>(Assert.Single(loop)).Curve2ds.Count);
        }

        [Fact]
        public void BoundaryLoops_RemoveAtAndClear_KeepEachLoopsType()
        {
            var loops = new BoundaryLoops();
            loops.appendLoop(Square(0, 0, 10), 1);
            loops.appendLoop(Square(2, 2, 2), 2);
            int type = 0;

            loops.removeAt(0);
            loops.getTypeLoopAt(0, ref type);
            Assert.Equal(2, type);

            loops.clear();
            loops.appendLoop(Square(0, 0, 10), 4);
            loops.getTypeLoopAt(0, ref type);
            Assert.Equal(4, type);
        }

        [Fact]
        public void Polygon_SplitOfAConcaveOutline_GivesConvexPieces()
        {
            var outline = new Hatch.Polygon(new List<Vector2> { new Vector2(0, 0), new Vector2(20, 0), new Vector2(20, 10), new Vector2(10, 10), new Vector2(10, 20), new Vector2(0, 20) });

            var split = System.Threading.Tasks.Task.Run(() => outline.Split());

            Assert.True(split.Wait(10000), "Split did not finish");
            var areas = split.Result.Select(c => Math.Abs(ShapeUtils.area(new Hatch.Polygon(c.StartVertex).points().ToListEx()))).ToList();
            Assert.Equal(2, areas.Count);
            Assert.Equal(300, areas.Sum(), 6);
        }

        [Fact]
        public void Loft_SquareAlongBentPath_TurnsTheProfileWithThePath()
        {
            // A 2 x 2 square standing in the XZ plane, centred on the origin, swept up Y by 10 and
            // then along X by 10.
            var c = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(1, 0, 1), new Vector3(-1, 0, 1) };
            var outline = Enumerable.Range(0, 4).Select(i => (Curve3d)new Line3d(c[i], c[(i + 1) % 4])).ToList();
            var profile = new PlanarSurface3d(new Plane(new Vector3(0, 1, 0), 0), outline);
            var path = new List<Curve3d> { new Line3d(new Vector3(0, 0, 0), new Vector3(0, 10, 0)), new Line3d(new Vector3(0, 10, 0), new Vector3(10, 10, 0)) };

            var loft = new Loft3d().SetProperty(profile, path, null, false);
            loft.CreateMesh();

            var v = loft.Geometry.Verteics;
            var xs = Enumerable.Range(0, v.Length / 3).Select(i => v[i * 3]).ToList();
            var ys = Enumerable.Range(0, v.Length / 3).Select(i => v[i * 3 + 1]).ToList();
            var zs = Enumerable.Range(0, v.Length / 3).Select(i => v[i * 3 + 2]).ToList();
            // At the end the profile faces along X, so it spans Y 9..11 there.
            Assert.Equal(-1, xs.Min(), 9); Assert.Equal(10, xs.Max(), 9);
            Assert.Equal(0, ys.Min(), 9); Assert.Equal(11, ys.Max(), 9);
            Assert.Equal(-1, zs.Min(), 9); Assert.Equal(1, zs.Max(), 9);
            // Two wall steps of four quads, and two capping triangles at each end.
            Assert.Equal((2 * 4 * 2 + 2 * 2) * 3, loft.Geometry.Indics.Length);
        }

        private class Item : IBoundingBox
        {
            public Box2 BoundingBox { get; set; }
            public void ResetBoundingBox() { }
        }

        [Fact]
        public void QuadTree_Search_ReturnsOnlyItemsMeetingTheBox()
        {
            var tree = new QuadTree();
            var near = new Item { BoundingBox = new Box2(new Vector2(100, 100), new Vector2(200, 200)) };
            var far = new Item { BoundingBox = new Box2(new Vector2(50000, 50000), new Vector2(50100, 50100)) };
            tree.Add(near);
            tree.Add(far);

            var found = tree.Search(new Box2(new Vector2(150, 150), new Vector2(300, 300)));

            Assert.Equal(new IBoundingBox[] { near }, found);
        }

        [Fact]
        public void QuadTree_BoxEndingOnTheRootEdge_IsFound()
        {
            var tree = new QuadTree();
            var edge = new Item { BoundingBox = new Box2(new Vector2(1023500, 1023500), new Vector2(1024000, 1024000)) };
            tree.Add(edge);

            Assert.Equal(new IBoundingBox[] { edge }, tree.Search(new Box2(new Vector2(1023000, 1023000), new Vector2(1024000, 1024000))));
        }

        [Fact]
        public void Clip_EllipticArcAcrossASquare_KeepsThePartInside()
        {
            // The upper half of an ellipse about (100, 0), 10 by 5, crosses the square's sides
            // x = 95 and x = 105 at y = 4.33.
            var arc = new Ellipse2d(100, 0, 10, 5, 0, Math.PI, false, 0);
            var square = new Polyline2d { Curve2ds = Square(95, -2, 10), IsClosed = true };

            var piece = Assert.Single(arc.ApplyClipregion(new ClipRegion(square)));

            var points = piece.GetPoints(4);
            Assert.Equal((105, 4.330127), (Math.Round(points.First().X, 6), Math.Round(points.First().Y, 6)));
            Assert.Equal((95, 4.330127), (Math.Round(points.Last().X, 6), Math.Round(points.Last().Y, 6)));
        }

        private static Type HatchType(string name)
        {
            return typeof(RegionInterval).Assembly.GetType("AlbeDor.MathLib.Hatch." + name);
        }

        private static object Call(object target, string name)
        {
            return target.GetType().GetMethod(name, Type.EmptyTypes).Invoke(target, null);
        }

        private static object[] ApproxEllipseWithArcs(int count)
        {
            var ellipse = Activator.CreateInstance(HatchType("RegionEllipArc"), Activator.CreateInstance(HatchType("RegionPoint2D"), 0.0, 0.0),
                Activator.CreateInstance(HatchType("RegionVector2D"), 1.0, 0.0), Activator.CreateInstance(HatchType("RegionVector2D"), 0.0, 1.0), 2.0, 1.0);
            var args = new object[] { count, Activator.CreateInstance(typeof(CommonArray<>).MakeGenericType(HatchType("RegionCircArc"))) };
            Assert.True((bool)HatchType("RegionEllipArc").GetMethod("approxWithArcs").Invoke(ellipse, args));
            return ((System.Collections.IEnumerable)args[1]).Cast<object>().ToArray();
        }

        [Fact]
        public void ApproxWithArcs_OfAnEllipse_RepeatsTheFirstQuartersRadiiInEachQuarter()
        {
            var radii = ApproxEllipseWithArcs(12).Select(a => Math.Round((double)Call(a, "radius"), 6)).ToArray();

            var quarter = radii.Take(3);
            Assert.Equal(quarter.Concat(quarter.Reverse()).Concat(quarter).Concat(quarter.Reverse()), radii);
        }

        private static (double, double) Xy(object point)
        {
            return (Math.Round((double)point.GetType().GetProperty("x").GetValue(point), 6), Math.Round((double)point.GetType().GetProperty("y").GetValue(point), 6));
        }

        [Fact]
        public void ApproxWithArcs_OfAnEllipse_ChainsEachArcToTheNext()
        {
            var arcs = ApproxEllipseWithArcs(12);

            for (int i = 0; i < arcs.Length; i++)
                Assert.Equal(Xy(Call(arcs[i], "endPoint")), Xy(Call(arcs[(i + 1) % arcs.Length], "startPoint")));
        }

        [Fact]
        public void EllipticArcTransform_ScaleMakingTheMinorAxisTheLonger_KeepsTheEnds()
        {
            // The quarter from (2, 0) to (0, 1), stretched three times along y, runs to (0, 3).
            var arc = Activator.CreateInstance(HatchType("RegionEllipArc"), Activator.CreateInstance(HatchType("RegionPoint2D"), 0.0, 0.0),
                Activator.CreateInstance(HatchType("RegionVector2D"), 1.0, 0.0), Activator.CreateInstance(HatchType("RegionVector2D"), 0.0, 1.0), 2.0, 1.0, 0.0, Math.PI / 2);
            var stretch = Activator.CreateInstance(HatchType("RegionMatrix2D"));
            HatchType("RegionMatrix2D").GetMethod("SetAt").Invoke(stretch, new object[] { 1, 1, 3.0 });

            HatchType("RegionEllipArc").GetMethod("transformBy").Invoke(arc, new[] { stretch });

            Assert.Equal((2, 0), Xy(Call(arc, "startPoint")));
            Assert.Equal((0, 3), Xy(Call(arc, "endPoint")));
        }

        private static object TurnedEllipticArc()
        {
            var half = Math.Sqrt(0.5);
            return Activator.CreateInstance(HatchType("RegionEllipArc"), Activator.CreateInstance(HatchType("RegionPoint2D"), 0.0, 0.0),
                Activator.CreateInstance(HatchType("RegionVector2D"), half, half), Activator.CreateInstance(HatchType("RegionVector2D"), -half, half), 2.0, 1.0, 0.3, 1.2);
        }

        private static object Stretch(double xScale)
        {
            var stretch = Activator.CreateInstance(HatchType("RegionMatrix2D"));
            HatchType("RegionMatrix2D").GetMethod("SetAt").Invoke(stretch, new object[] { 0, 0, xScale });
            return stretch;
        }

        [Fact]
        public void EllipticArcTransform_StretchOfATurnedEllipse_LeavesItsAxesPerpendicular()
        {
            var arc = TurnedEllipticArc();

            HatchType("RegionEllipArc").GetMethod("transformBy").Invoke(arc, new[] { Stretch(2) });

            var major = Call(arc, "majorAxis");
            Assert.Equal(0, (double)major.GetType().GetMethod("dotProduct").Invoke(major, new[] { Call(arc, "minorAxis") }), 9);
        }

        [Fact]
        public void EllipticArcTransform_MirroringStretchOfATurnedEllipse_KeepsItsEnds()
        {
            var arc = TurnedEllipticArc();
            var mirror = Stretch(-2);
            var start = Call(arc, "startPoint");
            var end = Call(arc, "endPoint");
            HatchType("RegionPoint2D").GetMethod("transformBy").Invoke(start, new[] { mirror });
            HatchType("RegionPoint2D").GetMethod("transformBy").Invoke(end, new[] { mirror });

            HatchType("RegionEllipArc").GetMethod("transformBy").Invoke(arc, new[] { mirror });

            Assert.Equal(Xy(start), Xy(Call(arc, "startPoint")));
            Assert.Equal(Xy(end), Xy(Call(arc, "endPoint")));
        }

        [Fact]
        public void EllipticArcParamAtLength_TenAlongA200By100Ellipse_EndsTenAlong()
        {
            var ellipse = Activator.CreateInstance(HatchType("RegionEllipArc"), Activator.CreateInstance(HatchType("RegionPoint2D"), 0.0, 0.0),
                Activator.CreateInstance(HatchType("RegionVector2D"), 1.0, 0.0), Activator.CreateInstance(HatchType("RegionVector2D"), 0.0, 1.0), 200.0, 100.0);

            var param = (double)HatchType("RegionEllipArc").GetMethod("paramAtLength").Invoke(ellipse, new object[] { 1.0, 10.0, true, 1e-6 });

            var length = (double)HatchType("RegionEllipArc").GetMethod("length", new[] { typeof(double), typeof(double), typeof(double) }).Invoke(ellipse, new object[] { 1.0, param, 1e-6 });
            Assert.Equal(10, length, 2);
        }

        [Fact]
        public void IsUniScaledOrtho_QuarterTurnWithUnequalScales_IsFalse()
        {
            var matrix = Activator.CreateInstance(HatchType("RegionMatrix2D"), Activator.CreateInstance(HatchType("RegionPoint2D"), 0.0, 0.0),
                Activator.CreateInstance(HatchType("RegionVector2D"), 0.0, 2.0), Activator.CreateInstance(HatchType("RegionVector2D"), -3.0, 0.0));

            Assert.False((bool)HatchType("RegionMatrix2D").GetMethod("isUniScaledOrtho").Invoke(matrix, new object[] { null }));
        }
    }
}
