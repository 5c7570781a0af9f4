/*
 * Holds the bookkeeping for batching meshes. A buffer range marks a span with an exclusive end, a
 * merged item ties an object to its range and its batch, and the merged mesh keeps its sub-meshes
 * plus a map from each object to its item.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace ThreeJs4Net.ModelManager
{
    internal class MergedItem
    {
        internal BufferRange Range;
        internal Object3D Object;
        internal MergedMesh MergedObj; // 同一个材质组的合批对象
    }

    internal struct BufferRange
    {
        internal int Start;
        internal int Size;

        /// <summary>
        /// For example, Start 10 and Size 4 give End 14, so slots 10 through 13 belong to the item.
        /// </summary>
        internal int End => Start + Size; // 末尾是不含的
    }

    public class MergedMesh : Mesh
    {
        public ListEx<Mesh> SubMeshes = new ListEx<Mesh>();
        internal Dictionary<Object3D, MergedItem> ObjMergeMap = new Dictionary<Object3D, MergedItem>(); // 最终合批中的对象
        internal MergedItem Merge(Mesh mesh)
        {
            return null;
        }

        public bool NeedUpate { get; set; }

        public MergedMesh() : base()
        {

        }
    }
}
