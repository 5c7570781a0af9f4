/*
 * Holds the one leaf-pair callback that the BVH.Bvhcast overload checks for null and then passes
 * on to BvhcastUtils.Execute.
 */
using System;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    public class BvhcastCallbacks
    {
        /// <summary>
        /// this的bvh与otherBvh的点集range集重叠时调用，参数：左start，左count，右start，右count，节点层级1，节点号1，节点层级2，节点号2
        /// </summary>
        public Func<int, int, int, int, int, int, int, int, bool> IntersectsRanges { get; set; }
    }
}
