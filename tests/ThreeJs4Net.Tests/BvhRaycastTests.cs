using AlbeDor.MathLib;
using ThreeJs4Net;
using ThreeJs4Net.bvh;
using ThreeJs4Net.bvh.utils;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class BvhRaycastTests
    {
        /// <summary>Two 2x2 squares facing +Z, at z = 0 and z = -5, each as two triangles.</summary>
        private static Mesh TwoSquares()
        {
            var positions = new double[]
            {
                -1, -1, 0, 1, -1, 0, 1, 1, 0, -1, 1, 0,
                -1, -1, -5, 1, -1, -5, 1, 1, -5, -1, 1, -5,
            };
            var geometry = new BufferGeometry();
            geometry.setAttribute("position", new Float32BufferAttribute(positions, 3));
            geometry.setIndex(new[] { 0, 1, 2, 0, 2, 3, 4, 5, 6, 4, 6, 7 });
            var mesh = new Mesh(geometry, new MeshBasicMaterial { side = Side.DoubleSide });
            mesh.updateMatrixWorld(true);
            return mesh;
        }

        [Fact]
        public void RayThroughStackedTrianglesHitsNearestFirst()
        {
            var mesh = TwoSquares();
            var raycaster = new Raycaster(new Vector3(0.3, 0.2, 10), new Vector3(0, 0, -1));

            var hits = raycaster.intersectObject(mesh, false);

            Assert.Equal(2, hits.Count);
            Assert.Equal(10, hits[0].distance, 6);
            Assert.Equal(0, hits[0].point.Z, 6);
            Assert.Equal(15, hits[1].distance, 6);
            Assert.Same(mesh, hits[0].target);

            raycaster.firstHitOnly = true;
            var first = raycaster.intersectObject(mesh, false);
            Assert.Single(first);
            Assert.Equal(10, first[0].distance, 6);
        }

        [Fact]
        public void RayBesideTheTrianglesOrBeyondFarHitsNothing()
        {
            var mesh = TwoSquares();
            Assert.Empty(new Raycaster(new Vector3(3, 0, 10), new Vector3(0, 0, -1)).intersectObject(mesh, false));
            Assert.Empty(new Raycaster(new Vector3(0, 0, 10), new Vector3(0, 0, -1), 0, 9).intersectObject(mesh, false));
        }

        [Fact]
        public void MovedMeshIsHitAtItsWorldPosition()
        {
            var mesh = TwoSquares();
            mesh.position.Set(0, 0, 3);
            mesh.updateMatrixWorld(true);

            var hits = new Raycaster(new Vector3(0, 0, 10), new Vector3(0, 0, -1)).intersectObject(mesh, false);

            Assert.Equal(7, hits[0].distance, 6);
        }

        [Fact]
        public void RefitTreeFollowsMovedTriangles()
        {
            var mesh = TwoSquares();
            GeometryBVH bvh = BvhCacheManager.GetOrCreateBoundsTree(mesh.geometry, new BvhBuildOptions { MaxLeafSize = 1 });
            var position = mesh.geometry.getAttribute("position");
            for (int i = 0; i < 4; i++)
                position.setZ(i, 2);

            bvh.Refit();

            Assert.Equal(2, bvh.GetBoundingBox(new Box3()).Max.Z, 6);
            var hits = new Raycaster(new Vector3(0, 0, 10), new Vector3(0, 0, -1)).intersectObject(mesh, false);
            Assert.Equal(8, hits[0].distance, 6);
        }
    }
}
