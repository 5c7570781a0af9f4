using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class RegionBuilderTests
    {
        private static readonly Assembly MathLib = typeof(RegionInterval).Assembly;

        private static object New(string type, params object[] args)
        {
            return Activator.CreateInstance(MathLib.GetType("AlbeDor.MathLib.Hatch." + type), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);
        }

        private static object Call(object target, string name, params object[] args)
        {
            return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, target, args);
        }

        private static object Point(double x, double y)
        {
            return New("RegionPoint2D", x, y);
        }

        [Fact]
        public void PickPoint_OpenPolylineEndingBesideItsFirstEdge_IsClosedAcrossTheGap()
        {
            // The end (0, 0.05) lies 0.05 above the first edge, within the 0.1 gap that a pixel
            // density of 10 gives; the start (-5, 0) is far from the rest.
            var p = new[] { new Vector2(-5, 0), new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10), new Vector2(0, 0.05) };
            var outline = new Polyline2d { Curve2ds = Enumerable.Range(0, 4).Select(i => (Curve2d)new Line2d(p[i].Clone(), p[i + 1].Clone())).ToList() };
            var sources = new LinkedList<LcObjectWrapper>();
            sources.AddLast(new LcObjectWrapper(0, new Curve2d[] { outline }));
            var loops = new BoundaryLoops();

            HatchToolsApi.set_pixel_density(10, 10);
            try
            {
                HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                    new Point2d { XY = new Vector2(5, 5) }, ref loops, true, 0);
            }
            finally
            {
                HatchToolsApi.set_pixel_density(0, 0);
            }

            Assert.Equal(1, loops.numLoops());
        }

        [Fact]
        public void PickPoint_SameSquarePickedFourTimesOnOneBuilder_GivesTheRegionEachTime()
        {
            var builderType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionBuilder");
            var builder = builderType.GetMethod("createObjectEnt").Invoke(null, null);
            try
            {
                var curveType = MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+Curve");
                var listType = MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+CurvePtrList");
                var outer = Enum.ToObject(MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+IslandDetection"), 1);
                var p = new[] { new Vector2(0, 0), new Vector2(1000, 0), new Vector2(1000, 1000), new Vector2(0, 1000) };
                for (int pick = 0; pick < 4; pick++)
                {
                    var curves = Activator.CreateInstance(listType);
                    for (int i = 0; i < 4; i++)
                        Call(curves, "AddLast", Activator.CreateInstance(curveType, new Line2d(p[i].Clone(), p[(i + 1) % 4].Clone()), false));

                    Call(builder, "computeRegions", curves, new Point2d { XY = new Vector2(500, 500) }, outer, new Box2(new Vector2(-2000, -2000), new Vector2(2000, 2000)), null);

                    Assert.Equal(1, (int)Call(builder, "numOfOuterRegions"));
                }
            }
            finally
            {
                Call(builder, "DeleteThis");
            }
        }

        [Fact]
        public void PickPoint_WhenTheComputationThrows_DoesNotReportSuccess()
        {
            // A null curve list throws inside the computation, on its first use.
            var builderType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionBuilder");
            var builder = builderType.GetMethod("createObjectEnt").Invoke(null, null);
            try
            {
                var listType = MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+CurvePtrList");
                var outer = Enum.ToObject(MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+IslandDetection"), 1);
                var compute = builderType.GetMethod("computeRegions", new[] { listType, typeof(Point2d), outer.GetType(), typeof(Box2), typeof(Matrix3) });

                var code = compute.Invoke(builder, new object[] { null, new Point2d { XY = new Vector2(5, 5) }, outer, null, null });

                Assert.NotEqual("eOk", code.ToString());
            }
            finally
            {
                Call(builder, "DeleteThis");
            }
        }

        [Fact]
        public void PolyVertexTree_TwoSegmentsMeetingInsideTheRange_ShareOneVertexAtTheCommonEnd()
        {
            var pointType = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionPoint2D");
            var points = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(pointType));
            points.Add(Point(0, 0));
            points.Add(Point(10, 0));
            points.Add(Point(10, 10));
            var polyline = New("RegionPolyline", Activator.CreateInstance(typeof(CommonArray<>).MakeGenericType(pointType), points));
            var segments = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(MathLib.GetType("AlbeDor.MathLib.Hatch.RegionPolySegment")));
            segments.Add(New("RegionPolySegment", polyline, 0));
            segments.Add(New("RegionPolySegment", polyline, 1));

            var tree = New("RegionPolyVertexTree", segments, New("RegionExtents", new Box2(new Vector2(-20, -20), new Vector2(20, 20))));
            var vertex = Call(tree, "getData", Point(10, 0));

            Assert.NotNull(vertex);
            Assert.NotNull(Call(vertex, "findSegment", Point(0, 0)));
            Assert.NotNull(Call(vertex, "findSegment", Point(10, 10)));
        }

        [Fact]
        public void VertexIndex_ClosestVertexInACellWhoseCenterIsFarther_IsStillTheOneFound()
        {
            var builder = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionBuilder").GetMethod("createObjectEnt").Invoke(null, null);
            try
            {
                var index = New("RegionVertexIndex", New("RegionExtents", new Box2(new Vector2(0, 0), new Vector2(100, 100))), New("CommonTol"), null);
                var near = New("RegionVertex", Point(49, 1));
                Call(index, "insert", near);
                Call(index, "insert", New("RegionVertex", Point(99, 99)));

                Assert.Same(near, Call(index, "getClosestVertex", Point(52, 52)));
            }
            finally
            {
                Call(builder, "DeleteThis");
            }
        }

        [Fact]
        public void SplitPath_AtAPointThePartnerCannotBeCutAt_KeepsTheWholePath()
        {
            // The path runs right 20, up 5 and back to end 0.0005 above the middle of its first
            // edge: within the 0.001 split tolerance of (10, 0), so its partner, which starts
            // there, cannot be cut at that point.
            var builder = MathLib.GetType("AlbeDor.MathLib.Hatch.RegionBuilder").GetMethod("createObjectEnt").Invoke(null, null);
            try
            {
                var curveType = MathLib.GetType("AlbeDor.MathLib.Hatch.IRegionBuilder+Curve");
                var forward = Enum.ToObject(curveType.GetNestedType("Dir"), 0);
                var p = new[] { new Vector2(0, 0), new Vector2(20, 0), new Vector2(20, 5), new Vector2(10, 0.0005) };
                var path = New("RegionPath", New("RegionSegment", Activator.CreateInstance(curveType, new Line2d(p[0], p[1]), false), null, forward), null);
                for (int i = 1; i < 3; i++)
                    Call(path, "addSegment", New("RegionSegment", Activator.CreateInstance(curveType, new Line2d(p[i], p[i + 1]), false), null, forward));
                Call(New("RegionVertex", Point(0, 0)), "attachPath", path, New("RegionVertex", Point(10, 0.0005)));
                Call(path, "createPartner", new object[] { null });
                var length = (double)Call(path, "length");

                var split = (bool)Call(path, "split", Point(10, 0), null, null, New("CommonTol", 1e-9, 1e-3, 1e-6));

                Assert.False(split);
                Assert.Equal(length, (double)Call(path, "length"), 9);
            }
            finally
            {
                Call(builder, "DeleteThis");
            }
        }

        [Fact]
        public void PickPoint_SquareWithATriangleAgainstItsBottomEdge_GoesRoundTheSquareOnce()
        {
            // The triangle's sides meet the bottom edge at x = 3 and x = 7, so the loop round the
            // square takes the bottom edge in three pieces of the same line.
            var p = new[] { new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10) };
            var sources = new LinkedList<LcObjectWrapper>();
            for (int i = 0; i < 4; i++)
                sources.AddLast(new LcObjectWrapper(i, new Curve2d[] { new Line2d(p[i].Clone(), p[(i + 1) % 4].Clone()) }));
            sources.AddLast(new LcObjectWrapper(4, new Curve2d[] { new Line2d(new Vector2(3, 0), new Vector2(5, -5)) }));
            sources.AddLast(new LcObjectWrapper(5, new Curve2d[] { new Line2d(new Vector2(7, 0), new Vector2(5, -5)) }));
            var loops = new BoundaryLoops();

            HatchToolsApi.computeHatchBoundaryFromPoint(sources, new Box2(new Vector2(-100, -100), new Vector2(100, 100)),
                new Point2d { XY = new Vector2(5, 5) }, ref loops, true, 0);

            Assert.Equal(1, loops.numLoops());
            loops.getLoopAt(0, out var loop);
            Assert.Equal(40, loop.SelectMany(c => c is Polyline2d pl ? pl.Curve2ds : new List<Curve2d> { c }).Sum(c => c.Length), 6);
        }
    }
}
