using System;
using Alrato.Fox.Cad;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace Alrato.Fox.Cad.Tests
{
    public class PolylineGeometryTests
    {
        static Polyline Make(bool closed, params (double x, double y, double bulge)[] points)
        {
            var polyline = new Polyline();
            for (int i = 0; i < points.Length; i++)
                polyline.AddVertexAt(i, new Point2d(points[i].x, points[i].y), points[i].bulge, 0, 0);
            polyline.Closed = closed;
            return polyline;
        }

        static void AssertVertex(Polyline polyline, int index, double x, double y, double bulge)
        {
            var point = polyline.GetPoint2dAt(index);
            Assert.Equal(x, point.X, 9);
            Assert.Equal(y, point.Y, 9);
            Assert.Equal(bulge, polyline.GetBulgeAt(index), 9);
        }

        [Fact]
        public void Reverse_runs_the_vertices_backward_with_flipped_bulges_and_keeps_the_plane()
        {
            var source = Make(false, (0, 0, 0.5), (10, 0, 0), (10, 10, 0));
            source.Elevation = 3;

            var reversed = source.CreateReversedBeta();

            Assert.Equal(3, reversed.NumberOfVertices);
            AssertVertex(reversed, 0, 10, 10, 0);
            AssertVertex(reversed, 1, 10, 0, -0.5);
            AssertVertex(reversed, 2, 0, 0, 0);
            Assert.Equal(3, reversed.Elevation);
            AssertVertex(source, 0, 0, 0, 0.5);
        }

        [Fact]
        public void Simplify_merges_a_collinear_run()
        {
            var simplified = Make(false, (0, 0, 0), (5, 0, 0), (10, 0, 0), (10, 10, 0)).CreateSimplifiedBeta();

            Assert.Equal(3, simplified.NumberOfVertices);
            AssertVertex(simplified, 1, 10, 0, 0);
        }

        [Fact]
        public void Fillet_rounds_a_left_turn_with_a_quarter_arc()
        {
            var filleted = Make(false, (0, 0, 0), (10, 0, 0), (10, 10, 0)).CreateFilletedBeta(2);

            Assert.Equal(4, filleted.NumberOfVertices);
            AssertVertex(filleted, 1, 8, 0, Math.Tan(Math.PI / 8));
            AssertVertex(filleted, 2, 10, 2, 0);
            // The arc is tangent to both legs: its length is a quarter circle of radius 2.
            Assert.Equal(8 + Math.PI + 8, filleted.Length, 9);
        }

        [Fact]
        public void Join_links_two_open_polylines_at_their_shared_end()
        {
            var joined = Make(false, (0, 0, 0), (5, 0, 0)).TryCreateJoinedBeta(Make(false, (5, 0, 0), (5, 5, 0)), out var result);

            Assert.True(joined);
            Assert.Equal(3, result.NumberOfVertices);
            AssertVertex(result, 2, 5, 5, 0);
        }

        [Fact]
        public void Join_refuses_a_closed_polyline_or_another_plane_without_throwing()
        {
            var open = Make(false, (0, 0, 0), (5, 0, 0));
            var raised = Make(false, (5, 0, 0), (5, 5, 0));
            raised.Elevation = 1;

            Assert.False(open.TryCreateJoinedBeta(Make(true, (5, 0, 0), (5, 5, 0), (0, 5, 0)), out _));
            Assert.False(open.TryCreateJoinedBeta(raised, out var result));
            Assert.Null(result);
        }

        [Fact]
        public void A_bad_tolerance_is_reported_before_a_null_source()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => ((Polyline)null).CreateSimplifiedBeta(-1));
            Assert.Throws<ArgumentNullException>(() => ((Polyline)null).CreateSimplifiedBeta());
        }

        [Fact]
        public void Fillet_rejects_arcs_and_radii_the_legs_cannot_hold()
        {
            Assert.Throws<NotSupportedException>(() => Make(false, (0, 0, 1), (10, 0, 0), (10, 10, 0)).CreateFilletedBeta(1));
            Assert.Throws<InvalidOperationException>(() => Make(false, (0, 0, 0), (10, 0, 0), (10, 10, 0)).CreateFilletedBeta(50));
            Assert.Throws<ArgumentOutOfRangeException>(() => Make(false, (0, 0, 0), (10, 0, 0)).CreateFilletedBeta(0));
        }
    }
}
