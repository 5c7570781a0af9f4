/*
 * Extracts projection edges from a mesh hierarchy, a single BufferGeometry, an array of either, or
 * (for intersections only) a MeshBVH, and appends them to one result list. The two edge kinds are
 * angle-threshold edges and intersection edges between mesh pairs. The generator methods do the
 * work and yield null whenever IterationTime milliseconds have passed, so callers can spread it
 * over time. Synchronous wrappers set the budget to infinity and drain the generator; async
 * wrappers await a short delay after each yield. For the argument arrays, args[0] is the geometry
 * and an optional args[1] is the list that receives the edges.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;
using ThreeJs4Net.bvh.utils;

namespace ThreeJs4Net.projection
{
    public class EdgeGenerator
    {
        // 属性
        public Vector3 ProjectionDirection { get; set; } = new Vector3(0, 1, 0); // 投影方向
        /// <summary>
        /// Passed unchanged to GenerateUtils.GenerateEdgesGenerator for every mesh or geometry.
        /// </summary>
        public double ThresholdAngle { get; set; } = 50; // 角度阈值，度
        /// <summary>
        /// Compared against elapsed TotalMilliseconds, so it is a millisecond budget between yields
        /// and is also forwarded to the per-mesh generator.
        /// </summary>
        public double IterationTime { get; set; } = 30; // 帧时间调度

        /// <summary>
        /// Added to the Y of both endpoints after the world transform, and only on paths that call
        /// TransformEdges.
        /// </summary>
        public double YOffset { get; set; } = 1e-6; // 投影面的偏移

        /// <summary>
        /// Returns a per-thread scratch matrix, so intersection pairs overwrite one Matrix4 instead
        /// of allocating one per pair.
        /// </summary>
        private static EdgeGeneratorContext GetContext()
        {
            return EdgeGeneratorContext.GetCurrThreadContext();
        }
        /// <summary>
        /// Because the generators are iterators, their argument checks run only once the foreach
        /// starts. Empty args therefore throw ArgumentException from inside the loop.
        /// </summary>
        public List<ProjectionEdge> GetEdges(params object[] args)
        {
            var oldIterationTime = IterationTime;
            // With an infinite budget none of the elapsed-time checks ever fire, and
            // GenerateEdgesGenerator receives the same infinite budget. The finally block restores
            // the old value even if generation throws.
            IterationTime = double.PositiveInfinity;
            try
            {
                // GetGeneratorArgs puts this same list at index 1, so the generator appends into
                // the list that is returned here.
                var resultEdges = GetOrCreateResultEdges(args);
                foreach (var _ in this.GetEdgesGenerator(GetGeneratorArgs(args, resultEdges)))
                {
                    // Ignore intermediate yields
                }
                return resultEdges;
            }
            finally 
            { 
                IterationTime = oldIterationTime;
            }
        }
        /// <summary>
        /// Leaves IterationTime untouched, so yields follow the budget. ConfigureAwait(false) lets
        /// each resumed step run on a thread-pool thread.
        /// </summary>
        public async Task<List<ProjectionEdge>> GetEdgesAsync(params object[] args)
        {
            var resultEdges = GetOrCreateResultEdges(args);
            foreach (var _ in this.GetEdgesGenerator(GetGeneratorArgs(args, resultEdges)))
            {
                // 主动让出控制权给主线程
                await Task.Delay(1).ConfigureAwait(false);
            }
            return resultEdges;
        }

        public IEnumerable<object> GetEdgesGenerator(params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Geometry argument is required", nameof(args));
            }
            // The list is taken from args[1] when present, so recursive calls and wrappers all
            // fill one shared list.
            var geometry = args[0];
            var resultEdges = GetOrCreateResultEdges(args);

            // Each element recurses with the same list and every inner yield is passed on, so
            // nested arrays also work.
            if (geometry is Array geoArr)
            {
                foreach (var g in geoArr)
                {
                    foreach (var _ in this.GetEdgesGenerator(g, resultEdges))
                    {
                        yield return null;
                    }
                }
            }
            else if (geometry is Object3D object3D) 
            {
                var geoms = ProjectionUtils.GetAllMeshes(new Object3D[] { object3D });
                // The budget is checked before each mesh. With IterationTime 30, a 35 ms gap
                // yields once and restarts the clock.
                var startTime = DateTime.Now;
                for (var i = 0; i < geoms.Length; ++i)
                {
                    var timeSpan = DateTime.Now - startTime;
                    if (timeSpan.TotalMilliseconds > IterationTime)
                    {
                        yield return null;
                        startTime = DateTime.Now;
                    }
                    var mesh = geoms[i];
                    // Throws InvalidCastException for a mesh that does not implement IGeometry.
                    var geom = (IGeometry)mesh;
                    // A fresh list per mesh keeps the transform and Mesh tagging limited to this
                    // mesh's edges before they are merged.
                    var edges = new List<ProjectionEdge>();
                    foreach (var _ in GenerateUtils.GenerateEdgesGenerator(geom.getGeometry(), edges, mesh.matrixWorld, this.ThresholdAngle, this.IterationTime) ) 
                    {
                        yield return null;
                    }
                    // matrixWorld was already passed to the generator; this step applies it to the
                    // endpoints and adds YOffset.
                    TransformEdges(edges, mesh.matrixWorld, this.YOffset);

                    for (var j = 0; j < edges.Count; ++j) 
                    {
                        edges[j].Mesh = mesh;
                        resultEdges.Add(edges[j]);
                    }
                }

            }
            else if (geometry is BufferGeometry geo) 
            {
                // Edges go straight into the result list with a null matrix, and no TransformEdges
                // or Mesh tag is applied, so they keep the geometry's own coordinates.
                foreach (var _ in GenerateUtils.GenerateEdgesGenerator(geo, resultEdges, null, this.ThresholdAngle, this.IterationTime) )
                {
                    yield return null;
                }
            }
            else 
            {
                // A null args[0] also lands here, since it matches none of the type tests.
                throw new ArgumentException("Unsupported geometry type");
            }

        }
        /// <summary>
        /// The generator's work between yields still runs synchronously; only the gaps between
        /// steps are awaited.
        /// </summary>
        public async IAsyncEnumerable<object> GetEdgesGeneratorAsync(params object[] args)
        {
            foreach (var _ in this.GetEdgesGenerator(args))
            {
                await Task.Delay(1).ConfigureAwait(false);
                yield return _;
            }
        }

        /// <summary>
        /// Same pattern as GetEdges, draining the intersection generator with an infinite budget.
        /// </summary>
        public List<ProjectionEdge> GetIntersectionEdges(params object[] args)
        {
            var oldIterationTime = IterationTime;
            IterationTime = double.PositiveInfinity;
            try
            {
                var resultEdges = GetOrCreateResultEdges(args);
                foreach (var _ in this.GetIntersectionEdgesGenerator(GetGeneratorArgs(args, resultEdges)))
                {
                    // Ignore intermediate yields
                }
                return resultEdges;
            }
            finally
            {
                IterationTime = oldIterationTime;
            }
        }
        public async Task<List<ProjectionEdge>> GetIntersectionEdgesAsync(params object[] args)
        {
            var resultEdges = GetOrCreateResultEdges(args);
            foreach (var _ in this.GetIntersectionEdgesGenerator(GetGeneratorArgs(args, resultEdges)))
            {
                // 主动让出控制权给主线程
                await Task.Delay(1).ConfigureAwait(false);
            }
            return resultEdges;
        }

        public IEnumerable<object> GetIntersectionEdgesGenerator(params object[] args)
        {
            if (args == null || args.Length == 0)
            {
                throw new ArgumentException("Geometry argument is required", nameof(args));
            }
            var geometry = args[0];
            var resultEdges = GetOrCreateResultEdges(args);
            if (geometry is Array geoArr)
            {
                foreach (var g in geoArr)
                {
                    foreach (var _ in this.GetIntersectionEdgesGenerator(g, resultEdges))
                    {
                        yield return null;
                    }
                }
            }
            else if (geometry is Object3D object3D)
            {
                // The dictionary is keyed by BufferGeometry, so meshes that share a geometry also
                // share one BVH built with MaxLeafSize 1.
                var geoms = ProjectionUtils.GetAllMeshes(new Object3D[] { object3D });
                var bvhMap = new Dictionary<BufferGeometry, GeometryBVH>();
                var startTime = DateTime.Now;
                for (var i = 0; i < geoms.Length; ++i) 
                {
                    var timeSpan = DateTime.Now - startTime;
                    if (timeSpan.TotalMilliseconds > IterationTime)
                    {
                        yield return null;
                        startTime = DateTime.Now;
                    }
                    var mesh = geoms[i];
                    var geom = ((IGeometry)mesh).getGeometry();
                    if (!bvhMap.ContainsKey(geom))
                    {
                        var bvh = BvhCacheManager.GetOrCreateBoundsTree(geom, new BvhBuildOptions() { MaxLeafSize = 1 });
                        bvhMap[geom] = bvh;
                    }
                }

                startTime = DateTime.Now;
                // Because j starts at i, each unordered pair is visited once, including
                // self-pairs. For 3 meshes that gives (0,0),(0,1),(0,2),(1,1),(1,2),(2,2), which
                // is 6 calls.
                for (var i = 0; i < geoms.Length; ++i)
                {
                    for (var j = i; j < geoms.Length; ++j)
                    {
                        var timeSpan = DateTime.Now - startTime;
                        if (timeSpan.TotalMilliseconds > IterationTime)
                        {
                            yield return null;
                            startTime = DateTime.Now;
                        }
                        var appendMesh = geoms[i];
                        var targetMesh = geoms[j];
                        var appendBVH = bvhMap[((IGeometry)appendMesh).getGeometry()];
                        var targetBVH = bvhMap[((IGeometry)targetMesh).getGeometry()];
                        // The scratch matrix is overwritten on every pair. It becomes a copy of
                        // appendMesh.matrixWorld, inverted, then multiplied by
                        // targetMesh.matrixWorld.
                        var appendBVHToTargetBVH = GetContext().BToA;
                        appendBVHToTargetBVH.Copy(appendMesh.matrixWorld).Invert().Multiply(targetMesh.matrixWorld);
                        // A null list makes the call return its own list, which is used below.
                        var edges = GenerateUtils.GenerateIntersectionEdges(appendBVH, targetBVH, appendBVHToTargetBVH, null);
                        // Applying appendMesh.matrixWorld shows that the returned edges are in
                        // appendMesh's local space.
                        TransformEdges(edges, appendMesh.matrixWorld, YOffset);
                        for (var k = 0; k < edges.Count; ++k) 
                        {
                            // Edges are tagged with the first mesh of the pair only.
                            edges[k].Mesh = appendMesh;
                            resultEdges.Add(edges[k]);
                        }
                    }
                }
            }
            else if (geometry is BufferGeometry geometry1)
            {
                // The geometry is tested against itself with an identity transform. Results go
                // straight into the list with no world transform, no Y offset and no yields.
                var bvh = BvhCacheManager.GetOrCreateBoundsTree(geometry1, new BvhBuildOptions() { MaxLeafSize = 1 });
                var transform = GetContext().BToA.Identity();
                GenerateUtils.GenerateIntersectionEdges(bvh, bvh, transform, resultEdges);
            }
            else if (geometry is MeshBVH meshBVH) 
            {
                // An existing MeshBVH is used as is, with no cache lookup.
                var transform = GetContext().BToA.Identity();
                GenerateUtils.GenerateIntersectionEdges(meshBVH, meshBVH, transform, resultEdges);
            }
            else
            {
                throw new ArgumentException("Unsupported geometry type");
            }
        }

        public async IAsyncEnumerable<object> GetIntersectionEdgesGeneratorAsync(params object[] args)
        {
            foreach (var _ in this.GetIntersectionEdgesGenerator(args))
            {
                await Task.Delay(1).ConfigureAwait(false);
                yield return _;
            }
        }

        /// <summary>
        /// Mutates the endpoints in place. With a matrix translating by (0,5,0) and offset 1e-6, a
        /// Start of (1,0,0) becomes (1,5.000001,0).
        /// </summary>
        private static void TransformEdges(List<ProjectionEdge> edges, Matrix4 matrix, double offset)
        {
            foreach (var edge in edges) {
                edge.Start.ApplyMatrix4(matrix);
                edge.End.ApplyMatrix4(matrix);
                edge.Start.Y += offset;
                edge.End.Y += offset;
            }
        }

        private static List<ProjectionEdge> GetOrCreateResultEdges(object[] args)
        {
            // Any other value at index 1 is ignored silently and a new list is created.
            if (args.Length > 1 && args[1] is List<ProjectionEdge> existingEdges)
            {
                return existingEdges;
            }
            return new List<ProjectionEdge>();
        }

        private static object[] GetGeneratorArgs(object[] args, List<ProjectionEdge> resultEdges)
        {
            if (args.Length == 0)
            {
                return Array.Empty<object>();
            }
            // Pads the array to at least two slots and forces index 1 to the list. [obj] becomes
            // [obj, list], and [obj, x, y] becomes [obj, list, y].
            var geneartorArgs = new object[Math.Max(2, args.Length)];
            Array.Copy(args, geneartorArgs, args.Length);
            geneartorArgs[1] = resultEdges;
            return geneartorArgs;
        }
    }
}
