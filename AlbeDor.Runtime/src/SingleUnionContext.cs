/*
 * Holds the state of a single-union stage: the projection context, an original and a working
 * mesh-to-polygons map that can be replaced only from inside the class, and end callbacks added by
 * callers.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public class SingleUnionContext
    {
        public ProjectionContext PrjCtx { get; set; }
        // 实体的多边形 唯一向下传递实体的地方
        public Dictionary<Mesh, List<Polygon>> OrignalEleUnionPolysDict { get; private set; } = new Dictionary<Mesh, List<Polygon>>();
        public Dictionary<Mesh, List<Polygon>> UseEleUnionPolysDict { get; private set; } = new Dictionary<Mesh, List<Polygon>>();
        public List<SingleUnionEndDelegate> SingleUnionEnd = new List<SingleUnionEndDelegate>();
    }
}
