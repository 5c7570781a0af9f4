using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Brep;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class SolidAndSectionTests
    {
        private static PlanarSurface3d Face(params Vector3[] p)
        {
            return new PlanarSurface3d(new Plane(new Vector3(0, 0, 1), 0), Enumerable.Range(0, p.Length).Select(i => (Curve3d)new Line3d(p[i].Clone(), p[(i + 1) % p.Length].Clone())).ToList());
        }

        private static List<Vector2> Rect(double x0, double y0, double x1, double y1)
        {
            return new List<Vector2> { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };
        }

        [Fact]
        public void Delaunay_ScatteredPoints_CoverTheHull()
        {
            // Five of the seven points lie on the hull, so a full triangulation has 2*7-2-5 = 7
            // triangles.
            var points = new List<Vector3> { new Vector3(77, 40, 0), new Vector3(17, 99, 0), new Vector3(11, 31, 0), new Vector3(80, 45, 0), new Vector3(22, 1, 0), new Vector3(77, 3, 0), new Vector3(1, 51, 0) };

            Assert.Equal(7, new TriangulationApi().Process(points).Count);
        }

        [Fact]
        public void BrepFromTopoModel_SharedBoundaries_GiveClosedSolids()
        {
            Vector3 V(double x, double y, double z) => new Vector3(x, y, z);
            var box = new ListEx<Surface3d>
            {
                Face(V(0, 0, 0), V(0, 1, 0), V(1, 1, 0), V(1, 0, 0)),
                Face(V(0, 0, 1), V(1, 0, 1), V(1, 1, 1), V(0, 1, 1)),
                Face(V(0, 0, 0), V(1, 0, 0), V(1, 0, 1), V(0, 0, 1)),
                Face(V(1, 0, 0), V(1, 1, 0), V(1, 1, 1), V(1, 0, 1)),
                Face(V(1, 1, 0), V(0, 1, 0), V(0, 1, 1), V(1, 1, 1)),
                Face(V(0, 1, 0), V(0, 0, 0), V(0, 0, 1), V(0, 1, 1)),
            };
            // A cylinder of two half shells: the two halves of each rim join the same two
            // vertices but are different edges.
            var cylinder = new ListEx<Surface3d>
            {
                new CylindricalSurface3d(1, 1, 2, 0, Math.PI, new Vector3(), new Vector3(0, 0, 1)),
                new CylindricalSurface3d(1, 1, 2, Math.PI, 2 * Math.PI, new Vector3(), new Vector3(0, 0, 1)),
                new PlanarSurface3d(new Plane(new Vector3(0, 0, 1), -2), new List<Curve3d> { new Arc3d(V(0, 0, 2), 1, 0, Math.PI), new Arc3d(V(0, 0, 2), 1, Math.PI, 2 * Math.PI) }),
                new PlanarSurface3d(new Plane(new Vector3(0, 0, -1), 0), new List<Curve3d> { new Arc3d(V(0, 0, 0), 1, 0, Math.PI), new Arc3d(V(0, 0, 0), 1, Math.PI, 2 * Math.PI) }),
            };

            var breps = new[] { box, cylinder }.Select(s => Solid3dToBrepConverter.ConvertFromTopoFaceModel(new TopoFaceModel { Surfaces = s })).ToList();

            Assert.Equal(new[] { (12, true), (6, true) }, breps.Select(b => (b.Edges.Count, b.IsSolid)));
        }

        [Fact]
        public void BrepOcclusion_PointInsideALargeFace_IsOnItsSurface()
        {
            var face = Face(new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 10, 0), new Vector3(0, 10, 0));
            var distanceToSurface = typeof(BrepOcclusion).GetMethod("DistanceToSurface", BindingFlags.NonPublic | BindingFlags.Instance);

            var distances = new[] { new Vector3(5, 5, 0), new Vector3(5, 5, 2), new Vector3(15, 5, 0) }.Select(p => (double)distanceToSurface.Invoke(new BrepOcclusion(new Brep.Brep()), new object[] { p, face }));

            Assert.Equal(new[] { 0.0, 2.0, 5.0 }, distances.Select(d => Math.Round(d, 9)));
        }

        [Fact]
        public void BrepSolid3d_MovedThroughASolid3dReference_MovesItsBrep()
        {
            Solid3d solid = BrepSolidFactory.CreateBox(new Vector3(0, 0, 0), new Vector3(1, 1, 1));

            solid.ApplyMatrix(new Matrix4().MakeTranslation(10, 0, 0));
            solid.ApplyTransform(new Transform3d(null, new Vector3(0, 5, 0)));

            var box = ((BrepSolid3d)solid).Brep.GetBoundingBox();
            Assert.True(box.Min.DistanceTo(new Vector3(10, 5, 0)) < 1e-9);
        }

        [Fact]
        public void Clipping_HolesWithIslands_StayWithTheirOuterAndKeepTheirPrecision()
        {
            foreach (var clipper in new[] { ClipperWrapperBase.GetClipperWrapperD(FillRule.EvenOdd), ClipperWrapperBase.GetClipperWrapper64(FillRule.EvenOdd) })
            {
                clipper.Set(new List<List<Vector2>> { Rect(0, 0, 100.004, 50), Rect(10, 10, 40, 40), Rect(20, 20, 30, 30), Rect(60, 10, 90, 40), Rect(70, 20, 80, 30) });
                clipper.SetClips(new List<List<Vector2>>());

                clipper.Execute(BoolOpType.Union);

                var shapes = clipper.GetShapes(0.0001);
                var outer = shapes.Single(s => s.Points.Max(p => p.X) > 100);
                Assert.Equal(100.004, outer.Points.Max(p => p.X), 6);
                Assert.Equal(2, outer.Holes.Count);
                Assert.Equal(2, shapes.Count(s => s.Holes.Count == 0));
            }
            // A repeated closing point makes a zero-length edge.
            var square = new ClipperShape(new List<Vector2> { new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10), new Vector2(0, 0) });
            Assert.False(square.IsPointInShape(new Vector2(50, 50)));
        }

        [Fact]
        public void Sections_OfConeAndCylinder_LieOnTheCuttingPlane()
        {
            var cone = new ConicalSurface3d(1, 2, 0, Math.PI * 2);
            var cylinder = new CylindricalSurface3d(1, 1, 2, 0, Math.PI * 2, new Vector3(), new Vector3(0, 0, 1));
            // +Z turned by 1.6 radians and back keeps a rounding error: Z is 0.99999999999999989.
            var rounded = new Vector3(0, 0, 1).ApplyMatrix4(new Matrix4().MakeRotationAxis(new Vector3(1, 0, 0), 1.6)).ApplyMatrix4(new Matrix4().MakeRotationAxis(new Vector3(1, 0, 0), -1.6));

            var sections = new[]
            {
                cone.IntersectPlane(new Plane(new Vector3(0, 0, 1), -1.5)),
                cone.IntersectPlane(new Plane(rounded, -1.5)),
                cylinder.IntersectPlane(new Plane(rounded, -0.5)),
            };

            Assert.Equal(new[] { 0.25, 0.25, 1 }, sections.Select(s => Math.Round(Assert.IsType<Circle3d>(Assert.Single(s)).Radius, 9)));
            // The plane x = 0.5 runs along the axis and cuts the wall in two lines.
            var lines = cylinder.IntersectPlane(new Plane(new Vector3(1, 0, 0), -0.5));
            Assert.Equal(new[] { 0.5, 0.5 }, lines.Select(l => Math.Round(((Line3d)l).Start.X, 9)));
        }

        [Fact]
        public void ProjectToPlane_CurvesBelowThePlane_StillProject()
        {
            // The default direction runs against the normal, away from curves below the plane.
            var plane = new Plane(new Vector3(0, 0, 1), 0);
            var line = new Line3d(new Vector3(0, 0, -5), new Vector3(3, 4, -5));
            var ellipse = new Ellipse3d { Center = new Vector3(0, 0, -5), Normal = new Vector3(0, 0, 1), RadiusX = 4, RadiusY = 2 };

            Assert.NotNull(line.ProjectToPlane(plane));
            Assert.NotNull(ellipse.ProjectToPlane(plane));
        }

        [Fact]
        public void NurbSpline3d_Periodic_EndsWhereItStarts()
        {
            var spline = new NurbSpline3d { IsPeriodic = true };
            spline.SetControlPoints(new List<Vector3> { new Vector3(0, 0, 0), new Vector3(10, 0, 0), new Vector3(10, 10, 0), new Vector3(0, 10, 0) }, 2);

            Assert.True(spline.GetStartPoint().DistanceTo(spline.GetEndPoint()) < 1e-9);
        }

        private static readonly Vector3[] Cvs = { new Vector3(0, 0, 0), new Vector3(1, 2, 0), new Vector3(3, 3, 0), new Vector3(5, 1, 0), new Vector3(6, 0, 0) };

        [Fact]
        public void NurbsCurve3d_SplitAtAKnotOrInsideASpan_PiecesMeetOnTheCurve()
        {
            var curve = NurbsCurve3d.Create(3, false, 3, 5);
            for (int i = 0; i < 5; i++) curve.Points[i] = new NurbsControlPoint(Cvs[i]);

            foreach (var t in new[] { 1.0, 1.5 })
            {
                Assert.True(curve.Split(t, out var left, out var right));
                Assert.True(left.GetEndPoint().DistanceTo(curve.PointAt(t)) < 1e-9);
                Assert.True(right.GetStartPoint().DistanceTo(curve.PointAt(t)) < 1e-9);
            }
        }

        [Fact]
        public void NurbsSurface3d_SplitOfUnclampedKnots_KeepsTheShape()
        {
            var surface = NurbsSurface3d.Create(3, false, 3, 2, 5, 2);
            for (int i = 0; i < 5; i++) for (int j = 0; j < 2; j++) surface.Points[i, j] = new NurbsControlPoint(Cvs[i] + new Vector3(0, 0, j));
            for (int i = 0; i < 6; i++) surface.KnotsU[i] = i;

            Assert.True(surface.Split(0, 2.5, out var left, out var right));
            foreach (var u in new[] { 1.2, 2.0, 3.0, 3.8 })
                Assert.True((u < 2.5 ? left : right).PointAt(u, 0.5).DistanceTo(surface.PointAt(u, 0.5)) < 1e-9);
        }

        [Fact]
        public void SumSurface3d_Rotated_LeavesAnotherSurfaceOnTheSameOriginWhereItWas()
        {
            var origin = new Vector3(0, 0, 0);
            var first = new SumSurface3d(new Line3d(new Vector3(0, 0, 0), new Vector3(1, 0, 0)), new Line3d(new Vector3(0, 0, 0), new Vector3(0, 1, 0)), origin);
            var second = new SumSurface3d(new Line3d(new Vector3(0, 0, 0), new Vector3(1, 0, 0)), new Line3d(new Vector3(0, 0, 0), new Vector3(0, 1, 0)), origin);

            first.RotateRoundAxis(new Vector3(5, 5, 0), new Vector3(0, 0, 1), Math.PI / 2);

            Assert.True(second.PointAt(0, 0).DistanceTo(new Vector3(0, 0, 0)) < 1e-9);
        }
    }
}
