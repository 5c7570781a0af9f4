using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlbeDor.MathLib;
using ThreeJs4Net;
using ThreeJs4Net.bvh;
using ThreeJs4Net.projection;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class ProjectionTests
    {
        /// <summary>An axis-aligned box from (0,0,0) to (sx,sy,sz), outward-facing triangles.</summary>
        private static BufferGeometry Box(double sx, double sy, double sz)
        {
            var p = new double[]
            {
                0, 0, 0, sx, 0, 0, sx, sy, 0, 0, sy, 0,
                0, 0, sz, sx, 0, sz, sx, sy, sz, 0, sy, sz,
            };
            var index = new[]
            {
                0, 2, 1, 0, 3, 2, // z = 0
                4, 5, 6, 4, 6, 7, // z = sz
                0, 1, 5, 0, 5, 4, // y = 0
                3, 7, 6, 3, 6, 2, // y = sy
                0, 4, 7, 0, 7, 3, // x = 0
                1, 2, 6, 1, 6, 5, // x = sx
            };
            var g = new BufferGeometry();
            g.setAttribute("position", new Float32BufferAttribute(p, 3));
            g.setIndex(index);
            return g;
        }

        [Fact]
        public void BoxProjectsToItsRectangularOutline()
        {
            var result = new ProjectionGenerator().Generate(Box(4, 2, 3));

            var lines = result.VisibleEdges.GetLineGeometry();
            var pos = lines.attributes.position;
            Assert.NotNull(pos);
            Assert.True(pos.count >= 8);

            // Every visible segment lies on the outline of the 4 x 3 footprint (x in 0..4, z in 0..3).
            var box = new Box2();
            for (int i = 0; i < pos.count; i++)
            {
                double x = pos.getX(i), z = pos.getZ(i);
                Assert.True(x > -1e-6 && x < 4 + 1e-6 && z > -1e-6 && z < 3 + 1e-6, $"({x}, {z}) is outside the box");
                bool onBorder = System.Math.Abs(x) < 1e-6 || System.Math.Abs(x - 4) < 1e-6 || System.Math.Abs(z) < 1e-6 || System.Math.Abs(z - 3) < 1e-6;
                Assert.True(onBorder, $"({x}, {z}) is inside the outline");
                box.ExpandByPoint(new Vector2(x, z));
            }
            Assert.Equal(4, box.Width, 6);
            Assert.Equal(3, box.Height, 6);
        }

        [Fact]
        public void GeneratorEndsWithTheProjection()
        {
            var result = new ProjectionGenerator().GenerateGenerator(Box(4, 2, 3)).Last() as ProjectionResult;

            Assert.NotNull(result);
            Assert.True(result.VisibleEdges.GetLineGeometry().attributes.position.count >= 8);
        }

        /// <summary>A flat square at height y over x, z in lo..hi, facing up or down.</summary>
        private static Mesh Square(double lo, double hi, double y, bool up)
        {
            var g = new BufferGeometry();
            g.setAttribute("position", new Float32BufferAttribute(new double[] { lo, y, lo, hi, y, lo, hi, y, hi, lo, y, hi }, 3));
            g.setIndex(up ? new[] { 0, 2, 1, 0, 3, 2 } : new[] { 0, 1, 2, 0, 2, 3 });
            return new Mesh(g);
        }

        [Fact]
        public void DownFacingOneSidedFaceHidesNoEdgeBelowIt()
        {
            var lower = Square(1, 3, 0, up: true);
            var result = new ProjectionGenerator().Generate(new Object3D[] { Square(0, 4, 2, up: false), lower });

            // The upper square shows its back to the view from above, so the whole 2 x 2 outline
            // of the lower one stays visible.
            var visible = result.VisibleEdges.MeshToSegments[lower];
            Assert.Equal(8, visible.Sum(e => new Vector2(e[3] - e[0], e[5] - e[2]).Length()), 6);
            Assert.Empty(result.HiddenEdges.MeshToSegments[lower]);
        }

        // The collector is internal, so it is reached by reflection; a 0 ms slice ends after every step.
        [Fact]
        public void CollectorAsyncHonoursCancellationBetweenSlices()
        {
            var meshes = Enumerable.Range(0, 20).Select(i => (Object3D)Square(i, i + 1, 0, up: true)).ToArray();
            var edges = new EdgeGenerator().GetEdges(meshes);
            var type = typeof(ProjectionGenerator).Assembly.GetType("ThreeJs4Net.projection.ProjectedEdgeCollector");
            var collector = Activator.CreateInstance(type, new object[] { meshes });
            type.GetProperty("IterationTime").SetValue(collector, 0.0);

            var task = (Task<ProjectionResult>)type.GetMethod("AddEdgesAsync").Invoke(collector, new object[] { edges, null, new CancellationToken(true) });

            Assert.IsAssignableFrom<OperationCanceledException>(Record.Exception(() => task.GetAwaiter().GetResult()));
        }

        [Fact]
        public void TrimUsesThePlaneOfAMovedTriangle()
        {
            var tri = new ExtendedTriangle(new Vector3(0, 0, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 0));
            tri.Update();
            foreach (var p in tri.Points) p.Y = 1;
            tri.NeedsUpdate = true;
            var below = new Line3d();

            Assert.True(ProjectionUtils.TrimToBeneathTriPlane(tri, new Line3d(new Vector3(0.2, -1, 0.2), new Vector3(0.2, 2, 0.2)), below));
            Assert.Equal(1, below.End.Y, 9);
        }
    }
}
