using System;

namespace ThreeJs4Net.bvh
{
    /// <summary>
    /// 二进制代码，只实现普通buffer,State
    /// </summary>
    public class BVHNode
    {

        /// <summary>
        /// 一个BVH节点占用56个byte：xmin,ymin,zmin,xmax,ymax,zmax,以及offset/count或者splitAxis
        /// </summary>
        public double[] BoundingData = new double[6]; //与原始版本比changed

        /// <summary>
        /// 仅当节点是根节点时才这样用。此时不建议使用这种方式拿到的数组。
        /// 如果使用二进制数组，此时理论上来源可能有：
        /// 1.为其他拓扑节点的数组引用，建议复制后使用BoundingData提取此根节点AABB
        /// 2.为entry节点的坐标数据，此时能够加快可视化速度，并且节约内存
        /// </summary>
        public byte[] Buffer;

        /// <summary>
        /// Left Child节点
        /// </summary>
        public BVHNode Left;

        /// <summary>
        /// Right Child节点
        /// </summary>
        public BVHNode Right;

        /// <summary>
        /// 分割轴；未分割时为-1
        /// </summary>
        public int SplitAxis = -1;

        /// <summary>
        /// 根节点0的开始位置；若为Leaf，为几何体顶点开始位置
        /// </summary>
        public int Offset = -1;


        /// <summary>
        /// 构建BVH意义下的Index节点。
        /// 当构造时count=-1，这种形式的节点类Leaf意义为索引几何体顶点offset往后count个顶点，不依赖于任何拓扑节点。
        /// Entry节点的包围体BoundingData计算只由trix的顶点决定。
        /// </summary>
        public int Count = -1;


        /// <summary>
        /// 当Count不小于0时，被视为是一个Leaf节点。
        /// </summary>
        public bool IsLeaf
        {
            get
            {
                // Leaf status depends only on Count. A leaf with Count 0 is valid and covers no
                // primitives.
                return Count >= 0;
            }
        }

    }
}
