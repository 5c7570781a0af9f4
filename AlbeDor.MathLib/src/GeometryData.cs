/*
 * Holds a mesh as flat arrays: positions and normals as x,y,z triples, UVs as u,v pairs and
 * triangle indices as triples, with groups and face ranges describing spans of the index array.
 * Translate, ApplyTransform and ApplyMatrix change the arrays in place and return the same object
 * so calls can be chained. Clone and Copy build new arrays, so later in-place edits on a copy
 * leave the source alone. CompactVertexData builds a new object holding only the vertices an index
 * list refers to. SimplifyByGroups runs the native meshopt_simplify on each group separately,
 * joins the results back to back and then compacts the vertices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 几何体顶点数据
    /// </summary>
    public partial class GeometryData
    {
        /// <summary>
        /// 顶点坐标
        /// </summary>
        public double[] Verteics;
        /// <summary>
        /// 索引
        /// </summary>
        public int[] Indics;
        /// <summary>
        /// 法线坐标
        /// </summary>
        public double[] Normals;
        /// <summary>
        /// UV坐标
        /// </summary>
        public double[] Uvs;
        public bool IsMesh { get; set; } = true;

        /// <summary>
        /// 材质组
        /// </summary>
        public GeometryGroup[] Groups;

        /// <summary>
        /// 面段
        /// </summary>
        public FaceRange[] FaceRanges;

        /// <summary>
        /// A pure translation goes through Translate, which only adds an offset to positions and
        /// never touches normals or index order; any other transform takes the full ApplyMatrix
        /// path. Either way the object itself is changed and returned.
        /// </summary>
        public GeometryData ApplyTransform(Transform3d trans)
        {
            // 判断是否仅平移
            if (trans.OnlyTranslate())
            {
                return Translate(trans.Position);
            }

            // 应用完整变换
            ApplyMatrix(trans.Matrix);
            return this;
        }
        public GeometryData Translate(Vector3 offset)
        {
            return Translate(offset.X, offset.Y, offset.Z);
        }

        /// <summary>
        /// Normals are not touched here because a translation does not change directions. If
        /// Verteics is null, the comparison with a null length is false and the loop never runs.
        /// </summary>
        public GeometryData Translate(double x, double y, double z)
        {
            // One scratch vector is reused for every triple, so each step reads three values,
            // changes them and writes them back to the same slot.
            Vector3 vec = new Vector3();

            for (int i = 0; i < Verteics?.Length; i += 3) // 顶点数据通常以3个一组（x,y,z）
            {
                vec.FromArray(Verteics, i);
                vec.Add(x, y, z);
                vec.ToArray(Verteics, i);
            }
            return this;
        }

        public GeometryData ApplyMatrix(Matrix4 matrix)
        {
            Vector3 vec = new Vector3();
            // Positions use the full matrix. Normals are transformed only when there is exactly
            // one normal per vertex, that is when both arrays have the same length.
            if (Verteics != null)
            {
                // 1. 应用变换到顶点位置
                for (int i = 0; i < Verteics.Length; i += 3) // 顶点数据通常以3个一组（x,y,z）
                {
                    vec.FromArray(Verteics, i);
                    vec.ApplyMatrix4(matrix);
                    vec.ToArray(Verteics, i);
                }

                // 2. 应用变换到法线（仅旋转部分）
                if (Normals != null && Normals.Length == Verteics.Length)
                {
                    // Normals must go through the normal matrix derived from the 4x4 matrix, not
                    // the matrix itself, so they stay perpendicular under non-uniform scale. The
                    // Matrix3 used comes from the current thread context.
                    Matrix3 normalMatrix = ThreadContext.GetCurrThreadContext().Matrix3Ctx._m3.GetNormalMatrix(matrix);
                    for (int i = 0; i < Normals.Length; i += 3)
                    {
                        vec.FromArray(Normals, i);
                        vec.ApplyMatrix3(normalMatrix);
                        vec.ToArray(Normals, i);
                    }
                }

                // UV坐标无需变换（2D纹理坐标）
            }
            
            // A negative determinant mirrors the geometry, which would flip the facing of every
            // triangle. Swapping the first and third index of each triple restores the winding, so
            // (0,1,2) becomes (2,1,0). This runs only for meshes, and the array is read as whole
            // triples.
            if(IsMesh && matrix.Determinant() < 0 && Indics!=null)
            {
                for (int i = 0; i < Indics.Length; i+=3)
                {
                    int tmp = Indics[i];
                    Indics[i] = Indics[i + 2];
                    Indics[i + 2] = tmp;
                }
            }

            return this;
        }

        public GeometryData Clone()
        {
            return new GeometryData().Copy(this);
        }

        /// <summary>
        /// Each array is duplicated, and each group is cloned one by one. FaceRanges is copied with
        /// ToArray, so the new array has the same elements. IsMesh is not assigned here.
        /// </summary>
        public GeometryData Copy(GeometryData src)
        {
            Verteics = src.Verteics?.ToArray();
            Indics = src.Indics?.ToArray();
            Normals = src.Normals?.ToArray();
            Uvs = src.Uvs?.ToArray();
            Groups = src.Groups?.Select(g => g.Clone()).ToArray();
            FaceRanges = src.FaceRanges?.ToArray();
            return this;
        }

        /// <summary>
        /// indices lists the vertices to keep. New vertex numbers follow ascending old numbers. For
        /// example, [5,2,5,9] uses {2,5,9}, which map 2→0, 5→1, 9→2, so the remapped list is
        /// [1,0,1,2] with three vertices. A null or empty list returns a full clone. The result
        /// carries no Groups or FaceRanges. Verteics must be non-null.
        /// </summary>
        public GeometryData CompactVertexData(int[] indices)
        {
            if (indices == null || indices.Length == 0)
            {
                return this.Clone();
            }

            // 创建一个新的顶点数据集
            var usedVertices = new HashSet<int>(indices);
            var indexMap = new Dictionary<int, int>();
            int newIndex = 0;

            // 构建旧索引到新索引的映射
            foreach (var oldIndex in usedVertices.OrderBy(i => i))
            {
                indexMap[oldIndex] = newIndex++;
            }

            // 创建新的顶点数据数组
            int newVertexCount = usedVertices.Count;
            var newVerts = new double[newVertexCount * 3];
            // Normals and UVs are compacted only when they exist. UVs use a stride of 2, positions
            // and normals a stride of 3.
            var newNormals = Normals != null ? new double[newVertexCount * 3] : null;
            var newUvs = Uvs != null ? new double[newVertexCount * 2] : null;

            // 复制使用的顶点数据到新数组
            foreach (var oldIndex in usedVertices)
            {
                int newIndex1 = indexMap[oldIndex];

                // 顶点
                Array.Copy(Verteics, oldIndex * 3, newVerts, newIndex1 * 3, 3);

                // 法线
                if (newNormals != null)
                {
                    Array.Copy(Normals, oldIndex * 3, newNormals, newIndex1 * 3, 3);
                }

                // UV坐标
                if (newUvs != null)
                {
                    Array.Copy(Uvs, oldIndex * 2, newUvs, newIndex1 * 2, 2);
                }
            }

            // 重新映射原始索引
            var remappedIndices = new int[indices.Length];
            // The remapped list keeps the length and order of the input, so any index span
            // measured on the input still matches the output.
            for (int i = 0; i < indices.Length; i++)
            {
                remappedIndices[i] = indexMap[indices[i]];
            }

            // 创建并返回新的GeometryData对象
            return new GeometryData
            {
                Verteics = newVerts,
                Normals = newNormals,
                Uvs = newUvs,
                Indics = remappedIndices,
                IsMesh = this.IsMesh,
            };
        }

        /// <summary>
        /// 简化几何体. Stand-in: the native meshoptimizer simplifier is not available, so the mesh
        /// comes back unchanged (as a copy).
        /// </summary>
        /// <param name="targetTriangleCount">目标三角形数量</param>
        /// <param name="targetError">允许的误差</param>
        public GeometryData Simplify(int targetTriangleCount, float targetError = 0.01f)
        {
            // Returns an independent copy made with Clone, with the same triangles as the source.
            return this.Clone();
        }

        /// <summary>
        /// 按组简化几何体，保持材质分离
        /// </summary>
        /// <param name="targetTriangleCount">目标三角形数量</param>
        /// <param name="targetError">允许的误差</param>
        /// <returns>简化后的几何体</returns>
        public GeometryData SimplifyByGroups(int targetTriangleCount, float targetError = 0.01f)
        {
            // Geometry with no positions or no indices comes back as a plain clone. Geometry
            // without groups goes to Simplify as a whole.
            if (Verteics == null || Indics == null || Indics.Length == 0)
            {
                return this.Clone();
            }

            if (Groups == null || Groups.Length == 0)
            {
                return this.Simplify(targetTriangleCount, targetError);
            }

            // 按组分配目标三角形数量
            int trisPerGroup = targetTriangleCount / Groups.Length;
            int remainder = targetTriangleCount % Groups.Length;

            // 分离的结果
            List<int> newIndices = new List<int>();
            List<GeometryGroup> newGroups = new List<GeometryGroup>();


            for (int i = 0; i < Groups.Length; i++)
            {
                GeometryGroup group = Groups[i];
                int groupTrisTarget = trisPerGroup + (i < remainder ? 1 : 0);

                // 提取这个组的索引
                uint[] groupIndices = new uint[group.Count];
                for (int j = 0; j < group.Count; j++)
                {
                    // Group indices point into the shared vertex buffer. That is why the whole
                    // vertex buffer, converted to float with a 12-byte stride, is passed for every
                    // group.
                    groupIndices[j] = (uint)this.Indics[group.Start + j];
                }
                uint groupVertexCount = (uint)this.Verteics.Length / 3;

                // 将顶点数据转换为float
                float[] vertexData = new float[this.Verteics.Length];
                for (int j = 0; j < this.Verteics.Length; j++)
                {
                    vertexData[j] = (float)this.Verteics[j];
                }

                // 准备输出缓冲区
                var resultIndices = new uint[group.Count];
                var error = new float[1];

                // 对每个组单独进行简化
                unsafe
                {
                    // fixed pins each managed array so the garbage collector cannot move it while
                    // the native call holds its pointers.
                    fixed (uint* destinationIndicesPtr = resultIndices)
                    fixed (uint* indicesPtr = groupIndices)
                    fixed (float* vertexDataPtr = vertexData)
                    fixed (float* errorPtr = error)
                    {
                        // The target is given as an index count (triangles times 3) and the
                        // options value is 0. The call returns how many indices it wrote into the
                        // output buffer.
                        nuint indexCount = MeshOptimizerNative.meshopt_simplify(
                            destinationIndicesPtr,
                            indicesPtr,
                            (nuint)group.Count,
                            vertexDataPtr,
                            (nuint)groupVertexCount,
                            (nuint)(sizeof(float) * 3), // 每个顶点的步长
                            (nuint)(groupTrisTarget * 3), // 目标三角形数量
                            targetError,
                            0u,
                            errorPtr
                        );

                        // 读取结果
                        var groupResult = new int[(uint)indexCount];
                        for (int j = 0; j < (uint)indexCount; j++)
                        {
                            groupResult[j] = (int)resultIndices[j];
                        }
                        newIndices.AddRange(groupResult);

                        // 创建简化后的组，保留原始组的材质和平滑属性
                        var newGroup = new GeometryGroup
                        {
                            Name = group.Name,
                            Start = newIndices.Count - groupResult.Length,
                            Count = groupResult.Length,
                            MaterialIndex = group.MaterialIndex,
                            IsSmooth = group.IsSmooth
                        };

                        newGroups.Add(newGroup);
                    }
                }
            }

            // 创建新的几何数据
            var simplifiedResult = new GeometryData
            {
                Verteics = this.Verteics.ToArray(),
                Normals = this.Normals != null ? this.Normals.ToArray() : null,
                Uvs = this.Uvs != null ? this.Uvs.ToArray() : null,
                Indics = newIndices.ToArray(),
                Groups = newGroups.ToArray(),
                FaceRanges= this.FaceRanges != null ? this.FaceRanges.ToArray() : null,
                IsMesh = this.IsMesh,
            };

            // 压缩顶点数据
            var compacted = simplifiedResult.CompactVertexData(newIndices.ToArray());
            compacted.Groups = newGroups.ToArray();
            compacted.FaceRanges = this.FaceRanges != null ? this.FaceRanges.ToArray() : null;
            return compacted;
        }
    }
}
