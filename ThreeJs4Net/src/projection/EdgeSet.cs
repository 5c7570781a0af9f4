/*
 * Groups projected segments by their owning Object3D and flattens them into line BufferGeometry on
 * the XZ plane. Each segment is read as six doubles, two xyz endpoints, of which only X and Z are
 * kept. AddSegments clears the range cache, and GetRangeForMesh rebuilds it lazily from the
 * current map.
 */
using System;
using System.Collections.Generic;


namespace ThreeJs4Net.projection
{
    //提供更强的线段集合控制能力：
    //* 每个线段都绑定了其对应的父 `Object3D`。
    //* 每个父 `Object3D` 对应一段连续的顶点索引范围 `(int Start, int Count) Range`。
    //* 索引是全局的，从 0 开始连续递增。
    //* 外部可以：
    //    * 查询某个 `Object3D` 的顶点范围
    //    * 只提交特定 `Object3D` 的线段子集（用于局部更新）

    public class EdgeSet
    {
        // 父对象到线段集合的映射表
        private readonly Dictionary<Object3D, List<double[]>> _meshToSegments = new Dictionary<Object3D, List<double[]>>();

        // 可选缓存（避免重复计算）
        private Dictionary<Object3D, (int Start, int Count)> _rangeCache = null;

        /// <summary>
        /// 获取 父对象 → 线段集合 的只读映射表
        /// </summary>
        public IReadOnlyDictionary<Object3D, List<double[]>> MeshToSegments => _meshToSegments;
        /// <summary>
        /// Repeated calls for the same mesh accumulate rather than replace. Clearing the cache
        /// forces the ranges to be recomputed on the next query.
        /// </summary>
        public void AddSegments(Object3D mesh, List<double[]> segments)
        {
            if (!_meshToSegments.TryGetValue(mesh, out var existing))
            {
                existing = new List<double[]>();
                _meshToSegments[mesh] = existing;
            }
            existing.AddRange(segments);
            _rangeCache = null;
        }

        /// <summary>
        /// 构建三维线段几何体（只包含指定父对象集合）
        /// </summary>
        /// <param name="meshes">只构建哪些父对象的线段。为空则构建全部。</param>
        public BufferGeometry GetLineGeometry(IEnumerable<Object3D> meshes = null)
        {
            var segmentGroups = new List<List<double[]>>();
            int totalSegments = 0;

            // With no filter, groups follow dictionary enumeration order, the same order
            // GetRangeForMesh uses, so the ranges match this full geometry.
            if (meshes == null)
            {
                foreach (var group in _meshToSegments.Values)
                {
                    if (group.Count > 0)
                    {
                        segmentGroups.Add(group);
                        totalSegments += group.Count;
                    }
                }
            }
            else
            {
                // Order follows the caller's sequence. Unknown or empty meshes are skipped, and a
                // mesh listed twice is emitted twice, so ranges do not apply to a filtered
                // geometry.
                foreach (var m in meshes)
                {
                    if (_meshToSegments.TryGetValue(m, out var list) && list.Count > 0)
                    {
                        segmentGroups.Add(list);
                        totalSegments += list.Count;
                    }
                }
            }

            return ToLineGeometry(segmentGroups, totalSegments);
        }
        /// <summary>
        /// 查询指定父对象在几何体中对应的顶点范围
        /// </summary>
        /// <returns>返回 (Start, Count)；如果找不到返回 null！</returns>
        public (int Start, int Count)? GetRangeForMesh(Object3D mesh)
        {
            if (_rangeCache == null)
            {
                _rangeCache = new Dictionary<Object3D, (int, int)>();
                int accumulated = 0;

                foreach (var kv in _meshToSegments)
                {
                    var seg = kv.Value.Count;
                    // Counts are in vertices, two per segment. If mesh A has 3 segments and B has
                    // 2, the ranges are A (0,6) and B (6,4). An empty group gets a zero count,
                    // matching its absence from the full geometry.
                    _rangeCache[kv.Key] = (accumulated * 2, seg * 2);
                    accumulated += seg;
                }
            }

            if (_rangeCache.TryGetValue(mesh, out var range))
                return range;

            return null;
        }

        /// <summary>
        /// 核心转换函数：
        /// 接收多个段落集合，返回连续的 BufferGeometry
        /// </summary>
        private static BufferGeometry ToLineGeometry(List<List<double[]>> segmentGroups, int segmentCount)
        {
            // Six values per segment. Y is written as 0, so s[1] and s[4] are ignored, while s[5]
            // must exist.
            double[] positions = new double[segmentCount * 6];
            int offset = 0;

            foreach (var group in segmentGroups)
            {
                foreach (var s in group)
                {
                    positions[offset++] = s[0];
                    positions[offset++] = 0d;
                    positions[offset++] = s[2];

                    positions[offset++] = s[3];
                    positions[offset++] = 0d;
                    positions[offset++] = s[5];
                }
            }

            var geom = new BufferGeometry();
            // The item size of 3 groups the flat array into xyz vertices in the order the segments
            // were written.
            geom.setAttribute("position", new Float32BufferAttribute(positions, 3, false), false);
            return geom;
        }
    }
}
