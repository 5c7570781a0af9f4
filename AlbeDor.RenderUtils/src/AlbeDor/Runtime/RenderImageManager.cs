/*
 * Caches image resources by source string in a concurrent dictionary and builds new Image objects
 * from a clone of the cached bitmap, calling flipY on them.
 */
using AlbeDor.Core;
using System.Collections.Concurrent;
using ThreeJs4Net;

namespace AlbeDor.Runtime;

public static class RenderImageManager
{
    private static ConcurrentDictionary<string, ImageResource> Images = new ConcurrentDictionary<string, ImageResource>();

    public static ImageResource GetImageResource(string src)
    {
        // ConcurrentDictionary may run this factory more than once for the same key under
        // contention, but only one result is kept and returned.
        return Images.GetOrAdd(src, p =>
        {
            return new ImageResource(src);
        });
    }

    public static Image GetImage(string src)
    {
        var imageRes = GetImageResource(src);
        var img = new Image();
        if (imageRes != null)
        {
            // If the resource holds no bitmap, an empty new Image is returned.
            if (imageRes.Image?.Clone() is System.Drawing.Bitmap)
            {
                img.loadBitMap((System.Drawing.Bitmap)imageRes?.Image.Clone());
                img.flipY();
            }
        }
        return img;
    }
}
