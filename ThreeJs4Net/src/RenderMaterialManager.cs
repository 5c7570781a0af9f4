/*
 * Caches materials in concurrent dictionaries keyed by paint hash, separately for points, strokes,
 * fills and fills with bitmaps, so paints with equal hashes share one material instance. GetOrAdd
 * builds a material only on the first request for a key, and the class has no way to remove
 * entries. SetClipplane pushes clip planes to the cached stroke materials only.
 */
using AlbeDor.MathLib;
using System.Collections.Concurrent;

namespace ThreeJs4Net
{
    public static class RenderMaterialManager
    {
        private static ConcurrentDictionary<int, Material> lineMats = new ConcurrentDictionary<int, Material>();
        private static ConcurrentDictionary<int, Material> shapeMats = new ConcurrentDictionary<int, Material>();
        private static ConcurrentDictionary<int, Material> shapeWithImgMats = new ConcurrentDictionary<int, Material>();
        private static ConcurrentDictionary<int, Material> pointsMaterial = new ConcurrentDictionary<int, Material>();

        /// <summary>
        /// isPoint takes precedence over IsStroke. Under concurrent calls the factory may run more
        /// than once, but only one result is stored and returned.
        /// </summary>
        public static Material GetMaterial(this LcPaint pen, bool isPoint = false)
        {
            if (isPoint)
                return pointsMaterial.GetOrAdd(pen.GetHashCode(), a =>
                {
                    Color color = pen.Color.Clone();
                    return new PointsMaterial { color = color, transparent = color.A < 1, opacity = color.A, size = 1 };
                });
            else if(pen.IsStroke)
                return lineMats.GetOrAdd(pen.GetHashCode(), a =>
                {
                    Material material = null;

                    Color color = pen.Color.Clone();
                    // Dashed strokes use a fixed pattern with vertex colors and 0.9 opacity; the
                    // paint's color is only used through its alpha below.
                    if (!pen.IsScrDashLine)
                    {
                        material = new LineBasicMaterial
                        {
                            color = color,
                            transparent = color.A < 1,
                            opacity = color.A,
                        };
                    }
                    else
                    {
                        material = new LineScrDashedMaterial
                        {
                            pattern = 0xf0f0u,
                            vertexColors = true,
                            transparent = true,
                            resolution = new Vector2(1, 1),
                            opacity = 0.9
                        };
                    }
                    // A translucent paint overrides the opacity, so a dashed material with alpha
                    // 0.5 ends up at 0.5 instead of 0.9.
                    if (material != null && color.A < 1)
                    {
                        material.transparent = true;
                        material.opacity = color.A;
                    }
                    return material;
                });
            else
                return shapeMats.GetOrAdd(pen.GetHashCode(), a =>
                {
                    Color color = pen.Color.Clone();
                    return new MeshBasicMaterial { color = color, transparent = color.A < 1, opacity = color.A };
                });
        }

        public static Material GetMaterial(this LcPaint pen, System.Drawing.Bitmap bmp)
        {
            // The key combines the paint's hash string with the bitmap's hash, so the same paint
            // with a different bitmap gets its own material.
            string penCode = pen.HashCodeStr + bmp.GetHashCode();
            return shapeWithImgMats.GetOrAdd(penCode.GetHashCode(), a =>
            {
                // The texture holds a clone of the bitmap, not the caller's instance.
                bmp = (System.Drawing.Bitmap)bmp.Clone();
                Color color = pen.Color.Clone();
                var map = new Texture(null, 300, 1001, 1001, 1006, 1008, 1023, 1009, 1, 3000);
                var img = new Image().loadBitMap(bmp, null);
                img.flipY();
                map.image = img;
                map.format = 1037;
                map.width = bmp.Width;
                map.height = bmp.Height;
                map.needsUpdate = true;
                return new MeshBasicMaterial
                {
                    color = color,
                    transparent = color.A < 1,
                    opacity = color.A,
                    map = map
                };
            });
        }

        public static void SetClipplane(ListEx<Plane> clipplanes)
        {
            // Only stroke materials cached at the time of the call receive the planes;
            // later-created materials do not.
            foreach (var item in lineMats)
            {
                item.Value.clippingPlanes = clipplanes;
            }
        }
    }
}
