using System;
using System.Collections.Generic;
using System.Linq;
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

        [Fact]
        public void Arc3d_ClockwiseFromHalfPiToZero_StartsAtItsStartAngle()
        {
            var arc = new Arc3d(new Vector3(0, 0, 0), 2, Math.PI / 2, 0, true);

            Assert.True(arc.GetPointAt(0).DistanceTo(new Vector3(0, 2, 0)) < 1e-9);
            Assert.True(arc.GetPointAt(0.5).DistanceTo(new Vector3(Math.Sqrt(2), Math.Sqrt(2), 0)) < 1e-9);
            Assert.True(arc.GetTangentAt(0).DistanceTo(new Vector3(1, 0, 0)) < 1e-9);
            Assert.True(arc.TryGetClosestParameter(new Vector3(0, 2, 0), out var parameter));
            Assert.Equal(0, parameter, 9);
        }

        [Fact]
        public void Line2d_TranslatingEveryBrokenPiece_KeepsThePiecesJoined()
        {
            var pieces = new Line2d(new Vector2(0, 0), new Vector2(10, 0)).BreakLineByPoints(new List<Vector2> { new Vector2(5, 0) });

            foreach (var piece in pieces) piece.Translate(new Vector2(0, 1));

            Assert.Equal(new[] { (0.0, 1.0, 5.0, 1.0), (5.0, 1.0, 10.0, 1.0) }, pieces.Cast<Line2d>().Select(l => (l.Start.X, l.Start.Y, l.End.X, l.End.Y)));
        }
    }
}
