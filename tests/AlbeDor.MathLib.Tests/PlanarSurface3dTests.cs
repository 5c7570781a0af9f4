using System.Collections.Generic;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class PlanarSurface3dTests
    {
        private static PlanarSurface3d Square(double size)
        {
            var p = new[] { new Vector3(0, 0, 0), new Vector3(size, 0, 0), new Vector3(size, size, 0), new Vector3(0, size, 0) };
            return new PlanarSurface3d(new Plane(new Vector3(0, 0, 1), 0), new List<Curve3d> { new Line3d(p[0], p[1]), new Line3d(p[1], p[2]), new Line3d(p[2], p[3]), new Line3d(p[3], p[0]) });
        }

        [Fact]
        public void IntersectPlane_UnitSquareCutAtHalfX_GivesTheLineOnTheCuttingPlane()
        {
            var line = Assert.IsType<Line3d>(Assert.Single(Square(1).IntersectPlane(new Plane(new Vector3(1, 0, 0), -0.5))));

            Assert.True(line.Start.DistanceTo(new Vector3(0.5, 0, 0)) < 1e-6, line.Start.ToString());
            Assert.True(line.End.DistanceTo(new Vector3(0.5, 1, 0)) < 1e-6, line.End.ToString());
        }

        [Fact]
        public void IntersectPlane_TenUnitSquareCutAtHalfX_ReachesBothFarEdges()
        {
            var line = Assert.IsType<Line3d>(Assert.Single(Square(10).IntersectPlane(new Plane(new Vector3(1, 0, 0), -5))));

            Assert.True(line.Start.DistanceTo(new Vector3(5, 0, 0)) < 1e-6, line.Start.ToString());
            Assert.True(line.End.DistanceTo(new Vector3(5, 10, 0)) < 1e-6, line.End.ToString());
        }
    }
}
