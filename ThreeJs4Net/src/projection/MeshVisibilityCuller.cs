/*
 * Finds which meshes are visible from directly above by rendering them as flat id colors. Cull
 * bounds all meshes, sizes a pixel grid from the bounds' X and Z extents, and splits it into tiles
 * no larger than the renderer's texture limit. For each tile it points an orthographic camera
 * straight down, draws every mesh with IDMaterial carrying its list position, reads the pixels
 * back and records each id found. The per-thread context supplies the camera, box, size vector and
 * clear color.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using AlbeDor.MathLib;

namespace ThreeJs4Net.projection;

public sealed class MeshVisibilityCullerContext
{
    private static readonly ConcurrentDictionary<int, MeshVisibilityCullerContext> Contexts = new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MeshVisibilityCullerContext GetCurrThreadContext()
    {
        int threadId = Environment.CurrentManagedThreadId;
        return Contexts.GetOrAdd(threadId, id =>
        {
            return new MeshVisibilityCullerContext();
        });
    }

    public readonly Vector3 Size = new Vector3();
    /// <summary>
    /// Cull overwrites the frustum sides, far plane, height and tilt, so these constructor values
    /// matter only until then.
    /// </summary>
    public readonly OrthographicCamera Camera = new OrthographicCamera(-1, 1, 1, -1, 0.1, 2000);
    public readonly Box3 Box = new Box3(null, null);
    public readonly Color ClearColor = new Color(null, -1, -1, 1);
}

public class MeshVisibilityCuller
{
    private readonly WebGLRenderer _renderer;
    private readonly double _pixelsPerMeter;

    private static MeshVisibilityCullerContext GetContext()
    {
        return MeshVisibilityCullerContext.GetCurrThreadContext();
    }

    public MeshVisibilityCuller(WebGLRenderer renderer, double pixelsPerMeter = 0.1)
    {
        _renderer = renderer;
        _pixelsPerMeter = pixelsPerMeter;
    }

    public MeshVisibilityCuller(WebGLRenderer renderer, Dictionary<string, object>? options)
    {
        _renderer = renderer;
        if (options != null && options.TryGetValue("pixelsPerMeter", out var pxPerMeter))
        {
            _pixelsPerMeter = Convert.ToDouble(pxPerMeter);
        }
        else
        {
            _pixelsPerMeter = 0.1;
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. With one mesh or none, or a footprint with
    /// zero width or depth, every mesh is returned unculled. Each mesh must implement IGeometry, or
    /// the cast below throws.
    /// </summary>
    public Task<Object3D[]> Cull(params Object3D[] objects)
    {
        var meshList = ProjectionUtils.GetAllMeshes(objects);
        if (meshList.Length <= 1)
            return Task.FromResult<Object3D[]>(meshList);

        var meshGeometryList = new IGeometry[meshList.Length];
        for (int i = 0; i < meshList.Length; i++)
        {
            meshGeometryList[i] = (IGeometry)meshList[i];
        }

        var ctx = GetContext();
        var size = ctx.Size;
        var cam = ctx.Camera;
        var box = ctx.Box;
        box.MakeEmpty();
        foreach (var obj in meshList)
        {
            box.ExpandByObject(obj, false);
        }
        box.GetSize(size);

        var maxTexSize = Math.Min(_renderer.capabilities.maxTextureSize, 8192);
        // The extent is divided by _pixelsPerMeter: 2000 units along X with 0.1 gives 20000
        // pixels, which an 8192 limit splits into 3 tiles of 6667 pixels.
        var rtW = (int)Math.Ceiling(size.X / _pixelsPerMeter);
        var rtH = (int)Math.Ceiling(size.Z / _pixelsPerMeter);

        if (rtW <= 0 || rtH <= 0)
            return Task.FromResult<Object3D[]>(meshList);

        var splitCountX = Math.Max(1, (int)Math.Ceiling((double)rtW / maxTexSize));
        var splitCountY = Math.Max(1, (int)Math.Ceiling((double)rtH / maxTexSize));

        var idMesh = new Mesh(null, new IDMaterial())
        {
            matrixAutoUpdate = false,
            matrixWorldAutoUpdate = false
        };

        var rt = new WebGLRenderTarget(1, 1);

        try
        {
            rt.setSize(
                (int)Math.Ceiling((double)rtW / splitCountX),
                (int)Math.Ceiling((double)rtH / splitCountY),
                1);
            var pixelBuffer = new byte[rt.width * rt.height * 4];

            // Tilting -90 degrees about X makes the camera look straight down.
            cam.rotation.X = -Math.PI / 2.0;
            // The camera sits just above the top of the bounds and reaches just past its bottom,
            // so every mesh falls inside the depth range.
            cam.far = box.Max.Y - box.Min.Y + cam.near * 2;
            cam.position.Y = box.Max.Y + cam.near;

            var prevClearColor = _renderer.getClearColor(ctx.ClearColor);
            var prevClearAlpha = _renderer.getClearAlpha();
            var prevRenderTarget = _renderer.getRenderTarget();
            var prevAutoClear = _renderer.autoClear;

            var visibleSet = new HashSet<Object3D>();

            var stepX = size.X / splitCountX;
            var stepZ = size.Z / splitCountY;

            for (int y = 0; y < splitCountX; y++)
            {
                for (int x = 0; x < splitCountY; x++)
                {
                    cam.left = box.Min.X + stepX * y;
                    // Looking down, screen up is world -Z, so the tile's near Z edge is negated to
                    // give top, and bottom lies stepZ further along.
                    cam.top = 0 - (box.Min.Z + stepZ * x);
                    cam.right = cam.left + stepX;
                    cam.bottom = cam.top - stepZ;
                    cam.updateProjectionMatrix();

                    // Clearing to transparent black leaves alpha 0 wherever no mesh drew, and the
                    // readback uses that to skip empty pixels.
                    _renderer.autoClear = false;
                    _renderer.setClearColor(0x000000, 0);
                    _renderer.setRenderTarget(rt);
                    _renderer.clear();

                    for (int i = 0; i < meshList.Length; i++)
                    {
                        var mesh = meshList[i];
                        idMesh.matrixWorld.Copy(mesh.matrixWorld);
                        idMesh.geometry = meshGeometryList[i].getGeometry();

                        var idMaterial = (IDMaterial)idMesh.material;
                        // The list position is the id, so a decoded color indexes meshList
                        // directly.
                        idMaterial.ObjectId = i;

                        _renderer.render(idMesh, cam);
                    }

                    // Restored before reading pixels, so after each tile the renderer has its
                    // saved clear color, target and autoClear again.
                    _renderer.setClearColor(prevClearColor, prevClearAlpha);
                    _renderer.setRenderTarget(prevRenderTarget);
                    _renderer.autoClear = prevAutoClear;

                    _renderer.readRenderTargetPixels(rt, 0, 0, rt.width, rt.height, pixelBuffer);

                    for (int px = 0; px < pixelBuffer.Length; px += 4)
                    {
                        // Only covered pixels carry alpha; the decoded id picks the mesh, and the
                        // set keeps each visible mesh once.
                        if (pixelBuffer[px + 3] != 0)
                        {
                            var meshIndex = IdCodec.DecodeId(pixelBuffer, px);
                            visibleSet.Add(meshList[meshIndex]);
                        }
                    }
                }
            }

            var visibleList = new Object3D[visibleSet.Count];
            visibleSet.CopyTo(visibleList);
            
            return Task.FromResult(visibleList);
        }
        finally
        {
            // The id material and the target are released whether the loop finishes or throws.
            idMesh.material.dispose();
            rt.dispose();
        }
    }
}
