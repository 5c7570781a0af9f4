/*
 * Builds projected edge results from meshes, solids, raw geometry data or existing scene objects.
 * Each public overload turns its input into Object3D roots, then hands off to one of four cores:
 * blocking, Task-based, lazy enumerable, or async enumerable. Every core runs the same steps. It
 * extracts feature edges, optionally appends intersection edges, drops edges that are degenerate
 * when projected along Y, sorts them by owning mesh, and clips them in a ProjectedEdgeCollector
 * built over the same roots. The only shared state is the three settings, which are copied into
 * the helpers when each run creates them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection;

/// <summary>
/// Holds no per-run data: each call builds its own EdgeGenerator, edge list and collector, and
/// reads the settings below only at the moment it creates those helpers.
/// </summary>
public class ProjectionGenerator
{
    /// <summary>
    /// Copied into both the EdgeGenerator and the ProjectedEdgeCollector of every run. The lazy
    /// cores read it again when the collector is built, so a change made mid-enumeration reaches
    /// the clipping stage.
    /// </summary>
    public double IterationTime { get; set; } = 30.0;
    /// <summary>
    /// Passed to EdgeGenerator as ThresholdAngle.
    /// </summary>
    public double AngleThreshold { get; set; } = 50.0;
    /// <summary>
    /// When true, a second extraction pass appends intersection edges into the same list, before
    /// filtering, so they are filtered, sorted and clipped like ordinary edges.
    /// </summary>
    public bool IncludeIntersectionEdges { get; set; } = true;

    public Task<ProjectionResult> GenerateAsync(BufferGeometry geometry, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(geometry);
        // These wrappers are not async methods, so null or invalid input throws on the call itself
        // rather than surfacing as a faulted Task. The single root serves both as the edge source
        // and as the collector's root set.
        return GenerateAsyncCore(scene, new[] { scene }, onProgress, cancellationToken);
    }

    /// <summary>
    /// The array itself is passed as the edge source, so EdgeGenerator receives an Object3D[] here
    /// rather than one root.
    /// </summary>
    public Task<ProjectionResult> GenerateAsync(Object3D[] scenes, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var roots = ValidateSceneInputs(scenes);
        return GenerateAsyncCore(roots, roots, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(Object3D scene, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var root = ValidateSceneInput(scene);
        return GenerateAsyncCore(root, new[] { root }, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(GeometryData geometry, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(geometry);
        return GenerateAsyncCore(scene, new[] { scene }, onProgress, cancellationToken);
    }

    /// <summary>
    /// The matrix becomes both the local and the world matrix of the wrapping mesh, with automatic
    /// updates switched off.
    /// </summary>
    public Task<ProjectionResult> GenerateAsync(GeometryData geometry, Matrix4 matrix, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(geometry, matrix);
        return GenerateAsyncCore(scene, new[] { scene }, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(IEnumerable<GeometryData> geometries, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scenes = WrapSceneInputs(geometries);
        return GenerateAsyncCore(scenes, scenes, onProgress, cancellationToken);
    }

    /// <summary>
    /// The selector is called once per geometry; a null result leaves that mesh with its default
    /// matrix.
    /// </summary>
    public Task<ProjectionResult> GenerateAsync(IEnumerable<GeometryData> geometries, Func<GeometryData, Matrix4> matrixSelector, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scenes = WrapSceneInputs(geometries, matrixSelector);
        return GenerateAsyncCore(scenes, scenes, onProgress, cancellationToken);
    }

    /// <summary>
    /// If the solid has no geometry yet, it is meshed on demand, which changes the solid passed in.
    /// </summary>
    public Task<ProjectionResult> GenerateAsync(Solid3d solid, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(solid);
        return GenerateAsyncCore(scene, new[] { scene }, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(Solid3d solid, Matrix4 matrix, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(solid, matrix);
        return GenerateAsyncCore(scene, new[] { scene }, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(IEnumerable<Solid3d> solids, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scenes = WrapSceneInputs(solids);
        return GenerateAsyncCore(scenes, scenes, onProgress, cancellationToken);
    }

    public Task<ProjectionResult> GenerateAsync(IEnumerable<Solid3d> solids, Func<Solid3d, Matrix4> matrixSelector, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var scenes = WrapSceneInputs(solids, matrixSelector);
        return GenerateAsyncCore(scenes, scenes, onProgress, cancellationToken);
    }

    public ProjectionResult Generate(BufferGeometry geometry, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(geometry);
        return GenerateCore(scene, new[] { scene }, onProgress);
    }

    public ProjectionResult Generate(Object3D[] scenes, Action<double, string> onProgress = null)
    {
        var roots = ValidateSceneInputs(scenes);
        return GenerateCore(roots, roots, onProgress);
    }

    public ProjectionResult Generate(Object3D scene, Action<double, string> onProgress = null)
    {
        var root = ValidateSceneInput(scene);
        return GenerateCore(root, new[] { root }, onProgress);
    }

    public ProjectionResult Generate(GeometryData geometry, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(geometry);
        return GenerateCore(scene, new[] { scene }, onProgress);
    }

    public ProjectionResult Generate(GeometryData geometry, Matrix4 matrix, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(geometry, matrix);
        return GenerateCore(scene, new[] { scene }, onProgress);
    }

    public ProjectionResult Generate(IEnumerable<GeometryData> geometries, Action<double, string> onProgress = null)
    {
        var scenes = WrapSceneInputs(geometries);
        return GenerateCore(scenes, scenes, onProgress);
    }

    public ProjectionResult Generate(IEnumerable<GeometryData> geometries, Func<GeometryData, Matrix4> matrixSelector, Action<double, string> onProgress = null)
    {
        var scenes = WrapSceneInputs(geometries, matrixSelector);
        return GenerateCore(scenes, scenes, onProgress);
    }

    public ProjectionResult Generate(Solid3d solid, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(solid);
        return GenerateCore(scene, new[] { scene }, onProgress);
    }

    public ProjectionResult Generate(Solid3d solid, Matrix4 matrix, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(solid, matrix);
        return GenerateCore(scene, new[] { scene }, onProgress);
    }

    public ProjectionResult Generate(IEnumerable<Solid3d> solids, Action<double, string> onProgress = null)
    {
        var scenes = WrapSceneInputs(solids);
        return GenerateCore(scenes, scenes, onProgress);
    }

    public ProjectionResult Generate(IEnumerable<Solid3d> solids, Func<Solid3d, Matrix4> matrixSelector, Action<double, string> onProgress = null)
    {
        var scenes = WrapSceneInputs(solids, matrixSelector);
        return GenerateCore(scenes, scenes, onProgress);
    }

    /// <summary>
    /// Not an iterator itself, so input is checked as soon as this is called, while the pipeline
    /// runs only once the returned sequence is enumerated.
    /// </summary>
    public IEnumerable<object> GenerateGenerator(BufferGeometry geometry, Action<double, string> onProgress = null)
    {
        var scene = WrapSceneInput(geometry);
        return GenerateGeneratorCore(scene, new[] { scene }, onProgress);
    }

    public IEnumerable<object> GenerateGenerator(Object3D[] scenes, Action<double, string> onProgress = null)
    {
        var roots = ValidateSceneInputs(scenes);
        return GenerateGeneratorCore(roots, roots, onProgress);
    }

    public IEnumerable<object> GenerateGenerator(Object3D scene, Action<double, string> onProgress = null)
    {
        var root = ValidateSceneInput(scene);
        return GenerateGeneratorCore(root, new[] { root }, onProgress);
    }

    /// <summary>
    /// As an async iterator, this method runs nothing, including input validation, until the first
    /// MoveNextAsync; a null geometry throws from there.
    /// </summary>
    public async IAsyncEnumerable<object> GenerateAsyncEnumerable(BufferGeometry geometry, Action<double, string> onProgress = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var scene = WrapSceneInput(geometry);
        await foreach (var item in GenerateAsyncEnumerableCore(scene, new[] { scene }, onProgress, cancellationToken).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    public async IAsyncEnumerable<object> GenerateAsyncEnumerable(Object3D[] scenes, Action<double, string> onProgress = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var roots = ValidateSceneInputs(scenes);
        await foreach (var item in GenerateAsyncEnumerableCore(roots, roots, onProgress, cancellationToken).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    public async IAsyncEnumerable<object> GenerateAsyncEnumerable(Object3D scene, Action<double, string> onProgress = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var root = ValidateSceneInput(scene);
        await foreach (var item in GenerateAsyncEnumerableCore(root, new[] { root }, onProgress, cancellationToken).ConfigureAwait(false))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Drives the step-wise generators. After each yielded slice it checks the token and awaits a 1
    /// ms delay. The run is thereby split into continuations and cancellation is seen between
    /// slices. ConfigureAwait(false) lets those continuations run off the caller's context.
    /// </summary>
    private async Task<ProjectionResult> GenerateAsyncCore(object sceneInput, Object3D[] collectorRoots, Action<double, string> onProgress = null, CancellationToken cancellationToken = default)
    {
        var edgeGen = new EdgeGenerator { IterationTime = IterationTime, ThresholdAngle = AngleThreshold };

        onProgress?.Invoke(0, "Extracting edges");
        var edges = new List<ProjectionEdge>();
        // GetEdgesGenerator fills the list in place; the yielded values only mark slice boundaries
        // and are discarded.
        foreach (var _ in edgeGen.GetEdgesGenerator(sceneInput, edges))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A delay with the token also throws if cancellation arrives while waiting, not only
            // at the check above.
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }

        if (IncludeIntersectionEdges)
        {
            onProgress?.Invoke(0, "Extracting self-intersecting edges");
            foreach (var _ in edgeGen.GetIntersectionEdgesGenerator(sceneInput, edges))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            }
        }

        onProgress?.Invoke(0, "Filtering edges");
        // Produces a new list; which edges count as degenerate is decided entirely by
        // ProjectionUtils.
        edges = edges.Where(e => !ProjectionUtils.IsYProjectedLineDegenerate(e)).ToList();

        // Groups edges by owning mesh: edges whose Mesh is not an Object3D come first, then
        // ordinal uuid order. For meshes with uuids "b", "a" and one null, the order is null, "a",
        // "b". List.Sort is unstable, so edge order within one mesh may change.
        edges.Sort((a, b) =>
        {
            var am = a.Mesh as Object3D;
            var bm = b.Mesh as Object3D;
            if (am == null && bm == null) return 0;
            if (am == null) return -1;
            if (bm == null) return 1;
            return string.CompareOrdinal(am.uuid, bm.uuid);
        });

        cancellationToken.ThrowIfCancellationRequested();
        // One extra slice boundary between sorting and clipping, so a cancel issued during
        // filtering is honoured before clipping starts.
        await Task.Delay(1, cancellationToken).ConfigureAwait(false);

        // Built over the original roots, not the wrapped edge source, which for array input is the
        // same array.
        var collector = new ProjectedEdgeCollector(collectorRoots) { IterationTime = IterationTime };
        onProgress?.Invoke(0, "Clipping edges");
        // Progress is the fraction of edges processed, for example 25 of 100 reports 0.25.
        foreach (var _ in collector.AddEdgesGenerator(edges, (prog, tot) => onProgress?.Invoke((double)prog / tot, "Clipping edges")))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        }

        // Read only after the clipping generator has been fully enumerated.
        return collector.Result;
    }

    /// <summary>
    /// Same pipeline without slicing or cancellation. GetEdges returns the list and
    /// GetIntersectionEdges appends to it, and the collector's AddEdges returns the result
    /// directly.
    /// </summary>
    private ProjectionResult GenerateCore(object sceneInput, Object3D[] collectorRoots, Action<double, string> onProgress = null)
    {
        var edgeGen = new EdgeGenerator { IterationTime = IterationTime, ThresholdAngle = AngleThreshold };

        onProgress?.Invoke(0, "Extracting edges");
        var edges = edgeGen.GetEdges(sceneInput);

        if (IncludeIntersectionEdges)
        {
            onProgress?.Invoke(0, "Extracting self-intersecting edges");
            edgeGen.GetIntersectionEdges(sceneInput, edges);
        }

        onProgress?.Invoke(0, "Filtering edges");
        edges = edges.Where(e => !ProjectionUtils.IsYProjectedLineDegenerate(e)).ToList();

        edges.Sort((a, b) =>
        {
            var am = a.Mesh as Object3D;
            var bm = b.Mesh as Object3D;
            if (am == null && bm == null) return 0;
            if (am == null) return -1;
            if (bm == null) return 1;
            return string.CompareOrdinal(am.uuid, bm.uuid);
        });

        var collector = new ProjectedEdgeCollector(collectorRoots);
        collector.IterationTime = IterationTime;

        onProgress?.Invoke(0, "Clipping edges");
        return collector.AddEdges(edges, (prog, tot) => onProgress?.Invoke((double)prog / tot, "Clipping edges"));
    }

    /// <summary>
    /// Lazy form of the pipeline. Nothing runs, and no progress is reported, until the caller
    /// starts enumerating; each null yielded marks one slice of work, and the last item yielded
    /// is the result.
    /// </summary>
    private IEnumerable<object> GenerateGeneratorCore(object sceneInput, Object3D[] collectorRoots, Action<double, string> onProgress = null)
    {
        // Each stage's slices are passed through as nulls, so callers must take the last item as
        // the result rather than the first non-null one.
        var edgeGen = new EdgeGenerator { IterationTime = IterationTime, ThresholdAngle = AngleThreshold };

        onProgress?.Invoke(0, "Extracting edges");
        var edges = new List<ProjectionEdge>();
        foreach (var _ in edgeGen.GetEdgesGenerator(sceneInput, edges))
            yield return null;

        if (IncludeIntersectionEdges)
        {
            onProgress?.Invoke(0, "Extracting self-intersecting edges");
            foreach (var _ in edgeGen.GetIntersectionEdgesGenerator(sceneInput, edges))
                yield return null;
        }

        onProgress?.Invoke(0, "Filtering edges");
        edges = edges.Where(e => !ProjectionUtils.IsYProjectedLineDegenerate(e)).ToList();

        edges.Sort((a, b) =>
        {
            var am = a.Mesh as Object3D;
            var bm = b.Mesh as Object3D;
            if (am == null && bm == null) return 0;
            if (am == null) return -1;
            if (bm == null) return 1;
            return string.CompareOrdinal(am.uuid, bm.uuid);
        });

        // Slice boundary after filtering and sorting, matching the delay in the Task-based core,
        // so the async enumerable built on this method also pauses there.
        yield return null;

        var collector = new ProjectedEdgeCollector(collectorRoots) { IterationTime = IterationTime };
        onProgress?.Invoke(0, "Clipping edges");
        foreach (var _ in collector.AddEdgesGenerator(edges, (prog, tot) => onProgress?.Invoke((double)prog / tot, "Clipping edges")))
            yield return null;
        // Yielded only after clipping has finished; stopping enumeration earlier leaves no result.
        yield return collector.Result;
    }

    /// <summary>
    /// Reuses the lazy core so both streaming forms share one code path. The cancellation check and
    /// delay come before every item, including the final result.
    /// </summary>
    private async IAsyncEnumerable<object> GenerateAsyncEnumerableCore(object sceneInput, Object3D[] collectorRoots, Action<double, string> onProgress = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in GenerateGeneratorCore(sceneInput, collectorRoots, onProgress))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Delay(1, cancellationToken).ConfigureAwait(false);
            yield return item;
        }
    }

    private static Object3D WrapSceneInput(BufferGeometry geometry)
    {
        if (geometry == null)
            throw new ArgumentNullException(nameof(geometry));

        // The supplied geometry is wrapped directly; no matrix is applied, so the mesh keeps its
        // default transform.
        return new Mesh(geometry);
    }

    /// <summary>
    /// The name defaults to an empty string. Errors always report the parameter name "geometry",
    /// even when reached through the collection or Solid3d overloads.
    /// </summary>
    private static Object3D WrapSceneInput(GeometryData geometry, Matrix4 matrix = null, string name = null)
    {
        var mesh = new Mesh(CreateProjectionGeometry(geometry, nameof(geometry)))
        {
            name = name ?? string.Empty
        };
        ApplyProjectionMatrix(mesh, matrix);
        return mesh;
    }

    private static Object3D WrapSceneInput(Solid3d solid, Matrix4 matrix = null)
    {
        if (solid == null)
            throw new ArgumentNullException(nameof(solid));

        var geometry = GetProjectionGeometry(solid);
        // The solid's name becomes the mesh name.
        var mesh = WrapSceneInput(geometry, matrix, solid.Name) as Mesh;
        if (mesh != null)
            mesh.ext.Add("Solid", solid);
        return mesh;
    }

    /// <summary>
    /// Enumerates the sequence once. The first null item throws and discards everything wrapped so
    /// far.
    /// </summary>
    private static Object3D[] WrapSceneInputs(IEnumerable<GeometryData> geometries, Func<GeometryData, Matrix4> matrixSelector = null)
    {
        if (geometries == null)
            throw new ArgumentNullException(nameof(geometries));

        var scenes = new List<Object3D>();
        foreach (var geometry in geometries)
        {
            if (geometry == null)
                throw new ArgumentException("GeometryData collection cannot contain null items", nameof(geometries));

            // The selector receives the same GeometryData that is being wrapped, and a null matrix
            // means no transform is applied.
            scenes.Add(WrapSceneInput(geometry, matrixSelector?.Invoke(geometry)));
        }

        return scenes.ToArray();
    }

    private static Object3D[] WrapSceneInputs(IEnumerable<Solid3d> solids, Func<Solid3d, Matrix4> matrixSelector = null)
    {
        if (solids == null)
            throw new ArgumentNullException(nameof(solids));

        var scenes = new List<Object3D>();
        foreach (var solid in solids)
        {
            if (solid == null)
                throw new ArgumentException("Solid collection cannot contain null items", nameof(solids));

            // Every solid is wrapped through the single-solid path, so each one may be meshed on
            // demand.
            scenes.Add(WrapSceneInput(solid, matrixSelector?.Invoke(solid)));
        }

        return scenes.ToArray();
    }

    /// <summary>
    /// A solid without geometry is meshed at ModelLOD.Middle first. The second check catches the
    /// case where meshing still leaves Geometry null.
    /// </summary>
    private static GeometryData GetProjectionGeometry(Solid3d solid)
    {
        var geometry = solid.Geometry;
        if (geometry == null)
        {
            solid.CreateMesh(ModelLOD.Middle);
            geometry = solid.Geometry;
        }

        if (geometry == null)
            throw new ArgumentException("Solid3d does not contain mesh geometry", nameof(solid));

        return geometry;
    }

    /// <summary>
    /// Requires mesh geometry with at least one position value. Positions are read as three floats
    /// per vertex.
    /// </summary>
    private static BufferGeometry CreateProjectionGeometry(GeometryData geometry, string paramName)
    {
        if (geometry == null)
            throw new ArgumentNullException(paramName);
        if (!geometry.IsMesh)
            throw new ArgumentException("Projection input GeometryData must be mesh geometry, not edge geometry", paramName);
        if (geometry.Verteics == null || geometry.Verteics.Length == 0)
            throw new ArgumentException("Projection input GeometryData must contain vertex positions", paramName);

        var bufferGeometry = new BufferGeometry();
        bufferGeometry.setAttribute("position", new Float32BufferAttribute(geometry.Verteics, 3, false));
        // Without indices the geometry stays non-indexed.
        if (geometry.Indics != null && geometry.Indics.Length > 0)
            bufferGeometry.setIndex(geometry.Indics, false);
        // Normals are attached only when they supply exactly one three-float normal per position;
        // otherwise they are silently dropped.
        if (geometry.Normals != null && geometry.Normals.Length == geometry.Verteics.Length)
            bufferGeometry.setAttribute("normal", new Float32BufferAttribute(geometry.Normals, 3, false));
        // UVs are attached only when their pair count matches the vertex count; for example, 12
        // position floats (4 vertices) match 8 UV floats.
        if (geometry.Uvs != null && geometry.Uvs.Length / 2 == geometry.Verteics.Length / 3)
            bufferGeometry.setAttribute("uv", new Float32BufferAttribute(geometry.Uvs, 2, false));
        if (geometry.Groups != null && geometry.Groups.Length > 0)
        {
            // Each group is cloned before it is added to the buffer geometry.
            for (var i = 0; i < geometry.Groups.Length; i++)
                bufferGeometry.groups.Add(geometry.Groups[i].Clone());
        }

        return bufferGeometry;
    }

    /// <summary>
    /// A null matrix leaves the object's own transform logic untouched.
    /// </summary>
    private static void ApplyProjectionMatrix(Object3D obj, Matrix4 matrix)
    {
        if (matrix == null)
            return;

        // Automatic updates are disabled so the matrices set below are not rebuilt from position,
        // rotation and scale during later world-matrix updates.
        obj.matrixAutoUpdate = false;
        obj.matrixWorldAutoUpdate = false;
        obj.matrix.Copy(matrix);
        obj.matrixWorld.Copy(matrix);
        obj.matrixWorldNeedsUpdate = false;
    }

    /// <summary>
    /// Returns the scene unchanged so callers can validate and pass it on in one expression.
    /// </summary>
    private static Object3D ValidateSceneInput(Object3D scene)
    {
        if (scene == null)
            throw new ArgumentNullException(nameof(scene));
        return scene;
    }

    /// <summary>
    /// Checks every element up front, so the pipeline never starts with a null root. The same array
    /// instance is then used as both the edge source and the collector roots.
    /// </summary>
    private static Object3D[] ValidateSceneInputs(Object3D[] scenes)
    {
        if (scenes == null)
            throw new ArgumentNullException(nameof(scenes));

        for (var i = 0; i < scenes.Length; i++)
        {
            if (scenes[i] == null)
                throw new ArgumentException("Scene array cannot contain null items", nameof(scenes));
        }

        return scenes;
    }
}
