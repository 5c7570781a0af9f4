using System;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.MathLib.Tests
{
    public class CoreTypeTests
    {
        [Fact]
        public void Matrix4_ComposeThenInvert_ReturnsThePoint()
        {
            var q = new Quaternion().SetFromAxisAngle(new Vector3(0, 0, 1), Math.PI / 2);
            var m = new Matrix4().Compose(new Vector3(1, 2, 3), q, new Vector3(2, 2, 2));

            var moved = new Vector3(1, 0, 0).ApplyMatrix4(m);
            var back = moved.Clone().ApplyMatrix4(m.Clone().Invert());

            Assert.Equal(1, moved.X, 9);
            Assert.Equal(4, moved.Y, 9);
            Assert.Equal(3, moved.Z, 9);
            Assert.True(back.DistanceTo(new Vector3(1, 0, 0)) < 1e-9);
        }

        [Fact]
        public void Matrix4_SingularInverse_IsZeroOrThrows()
        {
            var singular = new Matrix4().MakeScale(1, 0, 1);

            Assert.Equal(new double[16], singular.Clone().Invert().Elements);
            Assert.Throws<InvalidOperationException>(() => new Matrix4().GetInverse(singular, true));
        }

        [Fact]
        public void Transform3d_MatrixSetWithAnOrigin_SurvivesAnUpdate()
        {
            var transform = new Transform3d(new Vector3(1, 2, 3));
            var m = new Matrix4().Compose(new Vector3(5, 0, 0), new Quaternion().SetFromAxisAngle(new Vector3(0, 0, 1), Math.PI / 2), new Vector3(1, 1, 1));

            transform.Matrix = m.Clone();
            var p = new Vector3(1, 1, 1).ApplyMatrix4(transform.Update().Matrix);

            Assert.True(p.DistanceTo(new Vector3(1, 1, 1).ApplyMatrix4(m)) < 1e-9);
        }

        [Fact]
        public void Box2_UnionContainsBothAndEmptyStaysEmpty()
        {
            var a = new Box2(new Vector2(0, 0), new Vector2(1, 1));
            var b = new Box2(new Vector2(2, -1), new Vector2(3, 0.5));

            var union = a.Clone().Union(b);

            Assert.True(union.ContainsBox(a) && union.ContainsBox(b));
            Assert.False(a.ContainsBox(union));
            Assert.True(Box2.Empty.IsEmpty());
            Assert.False(a.IntersectsBox(b));
            Assert.True(a.Union(Box2.Empty).ContainsPoint(new Vector2(1, 1)));
        }

        [Fact]
        public void Plane_DistanceIsSignedAlongTheNormal()
        {
            var plane = new Plane().SetFromNormalAndCoplanarPoint(new Vector3(0, 0, 1), new Vector3(0, 0, 2));

            Assert.Equal(3, plane.DistanceToPoint(new Vector3(5, 5, 5)), 12);
            Assert.Equal(-2, plane.DistanceToPoint(new Vector3(0, 0, 0)), 12);
        }

        [Fact]
        public void Quaternion_FromEuler_RotatesLikeTheAngles()
        {
            var q = new Quaternion().SetFromEuler(new Euler(0, 0, Math.PI / 2, Euler.RotationOrders.XYZ));

            var v = new Vector3(1, 0, 0).ApplyQuaternion(q);

            Assert.True(v.DistanceTo(new Vector3(0, 1, 0)) < 1e-12);
            var back = new Euler().SetFromQuaternion(q, Euler.RotationOrders.XYZ);
            Assert.Equal(Math.PI / 2, back.Z, 12);
        }

        [Fact]
        public void Arc3d_FullTurn_PointsGoRoundTheCircle()
        {
            var corners = new Arc3d(new Vector3(0, 0, 0), 10, 0, 2 * Math.PI).GetPoints(4);

            Assert.True(corners[1].DistanceTo(new Vector3(0, 10, 0)) < 1e-9);
            Assert.True(corners[2].DistanceTo(new Vector3(-10, 0, 0)) < 1e-9);
        }

        [Fact]
        public void Arc3d_CounterclockwiseAcrossZero_MidPointIsOnTheArc()
        {
            var arc = new Arc3d(new Vector3(0, 0, 0), 2, 3 * Math.PI / 2, Math.PI / 2);

            Assert.True(arc.GetPointAt(0.5).DistanceTo(new Vector3(2, 0, 0)) < 1e-9);
            Assert.True(arc.TryGetClosestParameter(new Vector3(2, 0, 0), out var parameter));
            Assert.Equal(0.5, parameter, 9);
        }
    }
}
