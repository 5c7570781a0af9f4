using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Brep;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class BrepAnalyticProjectorTests
    {
        private static PlanarSurface3d Face(params Vector3[] p)
        {
            return new PlanarSurface3d(new Plane(new Vector3(0, 0, 1), 0), Enumerable.Range(0, p.Length).Select(i => (Curve3d)new Line3d(p[i].Clone(), p[(i + 1) % p.Length].Clone())).ToList());
        }

        [Fact]
        public void ProjectToPlane_RectangleFace_GivesItsArea()
        {
            Vector3 V(double x, double y) => new Vector3(x, y, 0);
            var face = new ListEx<Surface3d> { Face(V(1, 1), V(3, 1), V(3, 2), V(1, 2)) };
            var brep = Solid3dToBrepConverter.ConvertFromTopoFaceModel(new TopoFaceModel { Surfaces = face });

            var result = new BrepAnalyticProjector(brep).ProjectToPlane(new Plane(new Vector3(0, 0, 1), 0));

            Assert.Equal(2, result.Area, 9);
        }

        [Fact]
        public void ProjectToPlane_ShellWhoseFacesRunOppositeWays_GivesOneLoopOfTheOutlineArea()
        {
            // Two 2x1 rectangles side by side, the first traced anticlockwise and the second
            // clockwise, so their boundary edges meet end to end.
            Vector3 V(double x, double y) => new Vector3(x, y, 0);
            var shell = new ListEx<Surface3d> { Face(V(1, 1), V(3, 1), V(3, 2), V(1, 2)), Face(V(3, 1), V(3, 2), V(5, 2), V(5, 1)) };
            var brep = Solid3dToBrepConverter.ConvertFromTopoFaceModel(new TopoFaceModel { Surfaces = shell });

            var result = new BrepAnalyticProjector(brep).ProjectToPlane(new Plane(new Vector3(0, 0, 1), 0));

            Assert.Single(result.ProjectedCurveLoops);
            Assert.Equal(4, result.Area, 9);
        }
    }
}
