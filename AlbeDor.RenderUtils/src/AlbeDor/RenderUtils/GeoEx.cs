/*
 * Picks an index range from a BufferGeometry and passes it, with the raw position, normal and
 * index arrays, to GeoUtil.GetWholeFace for the given triangle.
 */
using System.Runtime.CompilerServices;
using ThreeJs4Net;
using AlbeDor.MathLib;

namespace AlbeDor.RenderUtils
{
    public static class GeoEx
    {
        public static Profile3d GetWholeFace(this BufferGeometry geometry, int grpIdx, int triFaceIdx)
        {
            int st = 0; int ct = 0;
            if (geometry.groups?.Count > grpIdx)
            {
                st = geometry.groups[grpIdx].Start;
                ct = geometry.groups[grpIdx].Count;
            }
            else //default buffergeometry's group style
            {
                // With no group list, or a group index past its end, the range covers the whole
                // index buffer and starts at zero.
                ct = geometry.index.count;
            }

            return GeoUtil.GetWholeFace(geometry.attributes["position"].array, geometry.attributes["normal"].array,
                geometry.index.intArray, triFaceIdx, st, ct);
        }
    }
}
