using System;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class CylindricalHelix3dTests
    {
        [Fact]
        public void GetPoints_OneTurnAboutZ_WindsRoundTheAxisAndRises()
        {
            // One turn of radius 1 and pitch 1 about +Z: a quarter of the way along, the point is
            // 1 from the axis and a quarter up.
            var quarter = new CylindricalHelix3d().GetPoints(4)[1];

            Assert.Equal(1, Math.Sqrt(quarter.X * quarter.X + quarter.Y * quarter.Y), 9);
            Assert.Equal(0.25, quarter.Z, 9);
        }

        [Fact]
        public void GetPoints_TwoTurns_RiseOnePitchPerTurn()
        {
            var helix = new CylindricalHelix3d { TotalAngle = 4 * Math.PI, Pitch = 3 };

            var points = helix.GetPoints(8);

            Assert.Equal(3, points[4].Z, 9);
            Assert.Equal(6, points[8].Z, 9);
        }
    }
}
