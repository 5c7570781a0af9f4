/*
 * Splits a list of edges into the parts hidden by the meshes found under the given roots and the
 * parts left visible, and collects those parts per mesh in a ProjectionResult. AddEdgesGenerator
 * does the work in three passes: it makes sure each distinct geometry has a bounds tree, casts a
 * BVH of the edges against each mesh's tree to gather hidden intervals per edge, then turns each
 * edge's intervals into visible and hidden segments. When IterationTime is finite, the iterator
 * yields null each time that many milliseconds have passed. AddEdges runs it to completion without
 * pauses, and the async variants pause between slices. Results and trees build up across calls on
 * the same instance.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection
{
    internal class ProjectedEdgeCollector
    {
        private readonly Object3D[] _meshes;
        /// <summary>
        /// Maps each geometry to its bounds tree, so a geometry shared by several meshes gets one
        /// tree, and the trees are kept for later calls.
        /// </summary>
        private readonly Dictionary<BufferGeometry, ThreeJs4Net.bvh.BVH> _bvhs;
        private readonly ProjectionResult _result;
        private double _iterationTime;

        public ProjectedEdgeCollector(params Object3D[] roots)
        {
            _meshes = ProjectionUtils.GetAllMeshes(roots);
            _bvhs = new Dictionary<BufferGeometry, ThreeJs4Net.bvh.BVH>();
            _result = new ProjectionResult();
            // The default time slice is 30 milliseconds.
            _iterationTime = 30;
        }

        public ProjectionResult Result => _result;

        public ProjectionResult AddEdges(List<ProjectionEdge> edges, System.Action<int, int> onProgress = null)
        {
            var prevIterationTime = IterationTime;
            try
            {
                // This must be set before the foreach, because the iterator body only starts on
                // the first MoveNext and reads IterationTime at that moment. Infinity turns
                // slicing off.
                IterationTime = double.PositiveInfinity;
                foreach (var _ in AddEdgesGenerator(edges, onProgress))
                {
                }

                return Result;
            }
            finally
            {
                IterationTime = prevIterationTime;
            }
        }

        public async Task<ProjectionResult> AddEdgesAsync(
            List<ProjectionEdge> edges,
            System.Action<int, int> onProgress = null,
            CancellationToken cancellationToken = default)
        {
            var currIterationTime = IterationTime;
            try
            {
                // The generator keeps its time slice, so it yields when a slice runs out, and a
                // cancellation check and a 1 ms delay happen between slices.
                var enumerable = AddEdgesGenerator(edges, onProgress);

                foreach (var _ in enumerable)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await Task.Delay(1, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                return Result;
            }
            finally
            {
                IterationTime = currIterationTime;
            }
        }
        
        public double IterationTime { get => _iterationTime; set => _iterationTime = value; }

        public IEnumerable<object> AddEdgesGenerator(
            List<ProjectionEdge> edges,
            System.Action<int, int> onProgress = null
            )
        {
            // Because this is an iterator, this check runs only when enumeration starts, not when
            // the method is called.
            if (edges == null)
                throw new System.ArgumentNullException(nameof(edges));

            // Whether slicing applies is fixed once at the start, but the slice length itself is
            // read again at every time check.
            bool chunked = !double.IsInfinity(_iterationTime);
            var date = chunked ? System.DateTime.Now : default;

            int index = 0;
            while (index < _meshes.Length)
            {
                if (chunked && (System.DateTime.Now - date).TotalMilliseconds > _iterationTime)
                {
                    yield return null;
                    date = System.DateTime.Now;
                }

                var mesh = _meshes[index];
                var geom = ((IGeometry)mesh).getGeometry();
                if (!_bvhs.ContainsKey(geom))
                {
                    var bvh = ThreeJs4Net.bvh.utils.BvhCacheManager.GetOrCreateBoundsTree(geom);
                    _bvhs[geom] = bvh;
                }

                index++;
            }

            // Holds one list of hidden intervals per edge, which is later read by position in the
            // edge BVH's Lines list.
            var hiddenOverlapMap = new List<(double start, double end)>[edges.Count];
            for (int i = 0; i < edges.Count; i++)
            {
                hiddenOverlapMap[i] = new List<(double start, double end)>();
            }

            var edgesBvh = new LineObjectsBVH(edges, new BvhBuildOptions()
            {
                MaxLeafSize = 2
            });

            if (chunked)
                date = System.DateTime.Now;
            index = 0;
            while (index < _meshes.Length)
            {
                if (chunked && (System.DateTime.Now - date).TotalMilliseconds > _iterationTime)
                {
                    // Progress is reported only at slice boundaries of this pass, as the number of
                    // meshes done and the total.
                    onProgress?.Invoke(index, _meshes.Length);
                    yield return null;
                    date = System.DateTime.Now;
                }
                var mesh = _meshes[index];
                var geom = ((IGeometry)mesh).getGeometry();

                // Every mesh adds its results into the same overlap map, so an edge's list
                // collects intervals from all meshes.
                BvhCastUtils.BvhcastEdges(edgesBvh, _bvhs[geom], mesh, hiddenOverlapMap);
                index++;
            }

            var bvhEdges = edgesBvh.Lines;
            
            if (chunked)
                date = System.DateTime.Now;
            index = 0;
            while (index < bvhEdges.Count)
            {
                if (chunked && (System.DateTime.Now - date).TotalMilliseconds > _iterationTime)
                {
                    yield return null;
                    date = System.DateTime.Now;
                }

                var line = bvhEdges[index];
                var mesh = line.Mesh as Object3D;
                // Edges whose Mesh is not an Object3D produce no output.
                if (mesh != null)
                {
                    var overlaps = hiddenOverlapMap[index];

                    // The first time a mesh appears, empty lists are created in both the visible
                    // and the hidden sets, so both lookups below succeed.
                    if (!_result.VisibleEdges.MeshToSegments.ContainsKey(mesh))
                    {
                        _result.VisibleEdges.AddSegments(mesh, new List<double[]>());
                        _result.HiddenEdges.AddSegments(mesh, new List<double[]>());
                    }
                    var visibleLines = _result.VisibleEdges.MeshToSegments[mesh];
                    var hiddenLines = _result.HiddenEdges.MeshToSegments[mesh];
                    // The same overlap list is converted twice, once for the visible parts and
                    // once for the hidden parts, chosen by isHidden.
                    ProjectionUtils.OverlapsToLines(line, overlaps, isHidden: false, visibleLines);
                    ProjectionUtils.OverlapsToLines(line, overlaps, isHidden: true, hiddenLines);
                }

                index++;
            }
        }

        public async IAsyncEnumerable<object> AddEdgesGeneratorAsync(
            List<ProjectionEdge> edges,
            System.Action<int, int> onProgress = null,
            [System.Runtime.CompilerServices.EnumeratorCancellationAttribute] CancellationToken cancellationToken = default)
        {
            // IterationTime is left unchanged here, so the generator uses the current slice
            // length, 30 ms by default. Before each item is passed on, cancellation is checked and
            // a 1 ms delay runs.
            var enumerable = AddEdgesGenerator(edges, onProgress);
            foreach(var item in enumerable)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(1, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                yield return item;
            }
        }
    }
}
