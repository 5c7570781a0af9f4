/*
 * GeometryGroup with added internal links to a material id, a source object, and start positions
 * inside data pool items.
 */
using AlbeDor.MathLib;
using AlbeDor.MathLib.Geometries;

namespace ThreeJs4Net
{
    public class GeoGrpItem : AlbeDor.MathLib.GeometryGroup
    {
        internal int MaterialId;
        internal int StartIdInPoolItem;
        internal LightObject3D Source;
        internal DataPoolItem PoolItem;

        internal DataPoolItem PosItem;
        /// <summary>
        /// Starts at -1, outside any valid index, until a position is set.
        /// </summary>
        internal int PosStartIdx = -1;
    }
}
