using System;
using System.Collections.Generic;
using System.Linq;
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
    }
}
