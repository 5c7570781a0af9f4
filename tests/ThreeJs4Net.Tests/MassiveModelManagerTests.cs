using System.Linq;
using AlbeDor.MathLib;
using ThreeJs4Net;
using ThreeJs4Net.MassiveModeManager;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class MassiveModelManagerTests
    {
        private static Mesh Quad(double x, Material material)
        {
            var g = new BufferGeometry();
            g.setAttribute("position", new Float32BufferAttribute(new double[] { x, 0, 0, x + 1, 0, 0, x + 1, 1, 0, x, 1, 0 }, 3));
            g.setAttribute("normal", new Float32BufferAttribute(new double[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, 3));
            g.setAttribute("uv", new Float32BufferAttribute(new double[] { 0, 0, 1, 0, 1, 1, 0, 1 }, 2));
            g.setIndex(new[] { 0, 1, 2, 0, 2, 3 });
            return new Mesh(g, material);
        }

        // The merged index and vertex buffers themselves are GL buffers (written in ProcessUpdates),
        // so without a GL context the test stops at the batching and space allocation.
        [Fact]
        public void MergingManyMeshesBatchesAllOfThemIntoOneMergedMesh()
        {
            var material = new MeshBasicMaterial();
            var group = new Group();
            for (int i = 0; i < 50; i++) group.Add(Quad(i * 2, material));

            var manager = new MassiveModelManager();
            manager.AddObject(group);
            manager.AddObject(group);

            var stats = manager.GetDetailedStats();
            Assert.Equal(1, stats["ManagedObjectCount"]);
            Assert.Equal(50, stats["TotalBatchedObjectCount"]);
            Assert.Equal(1, stats["MergedMeshCount"]);
            Assert.Equal(50 * 6, group.children.OfType<Mesh>().Sum(m => new BufferManager().GetIndexCount(m)));
            Assert.Throws<System.ArgumentNullException>(() => manager.AddObject(null));
        }
    }
}
