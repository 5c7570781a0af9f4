using System;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class Line3dTests
    {
        [Fact]
        public void Chamfer3d_RightCornerInXY_ArcRunsBetweenTheTangentPoints()
        {
            var curves = Line3d.Chamfer3d(new Line3d(new Vector3(0, 0, 0), new Vector3(10, 0, 0)), new Line3d(new Vector3(10, 0, 0), new Vector3(10, 10, 0)), 2);

            var arc = Assert.IsType<Arc3d>(curves[1]);
            Assert.Equal(Math.PI / 2, arc.GetThetaLength(), 9);
            Assert.True(arc.GetStartPoint().DistanceTo(new Vector3(8, 0, 0)) < 1e-9);
            Assert.True(arc.GetEndPoint().DistanceTo(new Vector3(10, 2, 0)) < 1e-9);
        }
    }
}
