using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// Callback set for casting one mesh BVH against another, with a triangle-pair test added to
    /// the inherited bounds callbacks.
    /// </summary>
    public class MeshBvhcastCallbacks : BvhcastCallbacks
    {
        /// <summary>
        ///	bool intersectsTriangles( ExtendedTriangle tri1, ExtendedTriangle tri2, int i1, int i2, int depth1, int index1, int depth2, int index2 );
        /// </summary>
        public Func<ExtendedTriangle, ExtendedTriangle, int,int,int,int,int,int, bool> IntersectsTriangles { get; set; }
    }
}
