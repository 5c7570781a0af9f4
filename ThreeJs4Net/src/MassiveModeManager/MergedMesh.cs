/*
 * Combines many source meshes into one Mesh whose geometry draws them all from shared vertex and
 * index buffers. Allocation, fragment reuse, update batching and index rebuilding are handed to a
 * MergedObjectCore built in the private constructor. Callers add or remove meshes and request
 * vertex updates when a source changes. They then call ProcessUpdates (or Rebuild) to write the
 * queued work into the buffers. The mesh supplies the mesh-specific parts: normal and uv
 * attributes, material equality by reference, and a callback that picks each source's render
 * materials, swaps in gray or highlight variants from an owned or shared effect-material cache,
 * and sets depthWrite from opacity.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net.MassiveModeManager
{
    public class MergedMesh : Mesh, IDisposable
    {
        #region 构造函数和初始化

        /// <summary>
        /// 初始化 MergedMesh 类的新实例
        /// </summary>
        public MergedMesh(BufferManager bufferManager, MassiveRenderEffectOptions renderEffectOptions = null)
            : this(bufferManager, 240000, 480000, renderEffectOptions)
        {
        }

        /// <summary>
        /// Shares a caller-supplied effect-material cache, so disposal of this mesh leaves that
        /// cache untouched; uses the default 240000-vertex and 480000-index capacities.
        /// </summary>
        internal MergedMesh(BufferManager bufferManager, MassiveRenderEffectMaterialCache renderEffectMaterialCache)
            : this(bufferManager, 240000, 480000, renderEffectMaterialCache)
        {
        }

        /// <summary>
        /// 初始化带自定义容量的 MergedMesh 类的新实例
        /// </summary>
        public MergedMesh(
            BufferManager bufferManager,
            int vertexCapacity,
            int indexCapacity,
            MassiveRenderEffectOptions renderEffectOptions = null)
            : this(
                bufferManager,
                vertexCapacity,
                indexCapacity,
                new MassiveRenderEffectMaterialCache(renderEffectOptions ?? new MassiveRenderEffectOptions()),
                ownsRenderEffectMaterialCache: true)
        {
        }

        internal MergedMesh(
            BufferManager bufferManager,
            int vertexCapacity,
            int indexCapacity,
            MassiveRenderEffectMaterialCache renderEffectMaterialCache)
            : this(bufferManager, vertexCapacity, indexCapacity, renderEffectMaterialCache, ownsRenderEffectMaterialCache: false)
        {
        }

        /// <summary>
        /// Every constructor ends here; ownsRenderEffectMaterialCache decides whether Dispose
        /// clears the cache.
        /// </summary>
        private MergedMesh(
            BufferManager bufferManager,
            int vertexCapacity,
            int indexCapacity,
            MassiveRenderEffectMaterialCache renderEffectMaterialCache,
            bool ownsRenderEffectMaterialCache)
            : base(null, null)
        {
            // A null shared cache is replaced by a private default one, but the ownership flag
            // still comes from the caller, so with the internal overloads that fallback is not
            // cleared on disposal.
            _renderEffectMaterialCache = renderEffectMaterialCache ?? new MassiveRenderEffectMaterialCache(new MassiveRenderEffectOptions());
            _ownsRenderEffectMaterialCache = ownsRenderEffectMaterialCache;
            // Starts empty; RebuildIndexBuffer refills this list with one group per material that
            // has indices.
            this.geometry.groups = new ListEx<GeometryGroup>();
            // Only the default capacity keeps the plain name, e.g. 100000 vertices gives
            // MergedMesh_Custom_100000; the name uses the requested value even though the core
            // raises capacities below 1000.
            this.name = vertexCapacity == 240000 ? nameof(MergedMesh) : $"MergedMesh_Custom_{vertexCapacity}";
            _core = new MergedObjectCore<Mesh, MeshMapping>(this, bufferManager, vertexCapacity, indexCapacity);
            // The core calls this once, just before creating its buffers, to add normal and uv to
            // its position and massivetag set.
            _core.InitializeRequiredAttributes = InitializeMeshRequiredAttributes;
            // Materials are told apart by reference, so two separate instances with identical
            // settings still get separate draw groups.
            _core.MaterialEqual = new MeshMaterialEqual();
            _core.GetRenderMaterials = obj =>
            {
                // For any mode other than the enum's default value, the source's own materials are
                // used; in the default mode each material is treated as a
                // MeshMultiRenderModeMaterial and replaced by its ShadingMaterial.
                var materials = GetRenderMode() != default(RenderModeType) ? obj.getMaterials() : obj.getMaterials().Select(m => (m as MeshMultiRenderModeMaterial).ShadingMaterial).ToListEx();
                if (obj.IsGrayShow || obj.IsHighLight)
                {
                    // Gray or highlighted sources get substitute materials from the effect cache,
                    // looked up by base material and IsHighLight, so a gray-only object asks with
                    // false.
                    materials = materials.Select(m => _renderEffectMaterialCache.GetOrCreate(m, obj.IsHighLight)).ToListEx();
                }

                foreach (var m in materials)
                {
                    // Opaque materials (opacity exactly 1) write depth and translucent ones do
                    // not; needsUpdate is raised only when the flag actually flips.
                    var desired = m.opacity == 1d;
                    if (m.depthWrite != desired)
                    {
                        m.depthWrite = desired;
                        m.needsUpdate = true;
                    }
                }

                return materials;
            };
        }
        #endregion

        public bool CanAddMesh(Mesh mesh) => _core.CanAddObject(mesh);
        public SpaceAllocation AddMesh(Mesh mesh)
        {
            // Only reserves space and queues the writes; the data reaches the buffers on the next
            // ProcessUpdates.
            return _core.AllocateSpace(mesh);
        }
        public bool RemoveMesh(Mesh mesh) => _core.RemoveObject(mesh);
        public void RequestVertexUpdate(Mesh mesh, bool transformUdpate = true, bool massiveTagUpdate = true) => _core.RequestVertexUpdate(mesh, transformUdpate, massiveTagUpdate);
        public void ProcessUpdates() => _core.ProcessUpdates();
        public void Rebuild() => ProcessUpdates();
        public PerformanceStats GetStats()
        {
            var stats = _core.GetStats();
            // The core reports DrawCallCount as 0; here it becomes the merged material count, one
            // draw per material group.
            stats.DrawCallCount = this.materials?.Length ?? 0;
            return stats;
        }

        /// <summary>
        /// 初始化 Mesh 必需的属性
        /// </summary>
        private void InitializeMeshRequiredAttributes(HashSet<string> requiredAttributes)
        {
            // Mesh 类型一定有法线和UV属性
            requiredAttributes.Add("normal");
            requiredAttributes.Add("uv");
        }

        /// <summary>
        /// 获取网格的世界变换矩阵
        /// </summary>
        private Matrix4 GetMeshWorldMatrix(Mesh mesh)
        {
            // The world matrix is recomputed only when it is marked stale.
            if (mesh.matrixWorldNeedsUpdate)
            {
                mesh.updateMatrixWorld(false);
            }
            return mesh.matrixWorld;
        }

        #region IDisposable 实现

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup runs once and only through explicit Dispose; the finalizer path does nothing
            // here.
            if (!_disposed && disposing)
            {
                // 释放托管资源
                geometry.dispose();
                _core?.Dispose();
                // A cache passed in from outside may serve other meshes, so only a self-created
                // one is cleared.
                if (_ownsRenderEffectMaterialCache)
                {
                    _renderEffectMaterialCache.Clear();
                }
                materials = null;
                _disposed = true;
            }
        }

        ~MergedMesh()
        {
            Dispose(false);
        }
        #endregion
        #region 公共API方法

        /// <summary>
        /// 检查指定的网格是否包含在当前合并网格中
        /// </summary>
        /// <param name="mesh">要检查的网格对象</param>
        /// <returns>如果网格包含在合并网格中返回true，否则返回false</returns>
        public bool ContainsMesh(Mesh mesh) => _core.ContainsObject(mesh);

        /// <summary>
        /// 获取指定网格的空间分配信息
        /// </summary>
        /// <param name="mesh">要查询的网格对象</param>
        /// <returns>网格的空间分配信息，如果网格不存在则返回默认的空间分配结构</returns>
        public SpaceAllocation GetMeshAllocation(Mesh mesh)
        {
            // Fills only Success and VertexOffset; an unknown mesh gives default, i.e. Success
            // false and offset 0, unlike the core's GetObjSpaceAllocation, which uses -1.
            var mapping = _core.GetObjectMapping(mesh);
            return mapping != null
                ? new SpaceAllocation
                {
                    Success = true,
                    VertexOffset = mapping.VertexOffset
                }
                : default;
        }

        /// <summary>
        /// 获取当前合并网格中包含的网格数量
        /// </summary>
        /// <returns>包含的网格总数</returns>
        public int GetObjectCount() => _core.ObjectCount;

        /// <summary>
        /// 设置顶点缓冲区（主要用于资源池复用）
        /// </summary>
        public void SetBuffers(VertexBuffers buffers) => _core.SetBuffers(buffers);

        /// <summary>
        /// 优化合并网格
        /// </summary>
        public void Optimize() => _core.Optimize();

        #endregion

        #region 属性

        /// <summary>
        /// 是否有待处理的顶点更新
        /// </summary>
        public bool HasVertexUpdates => _core.HasVertexUpdates;

        /// <summary>
        /// 是否需要顶点数据压缩
        /// </summary>
        public bool NeedsVertexCompaction => _core.NeedsVertexCompaction;

        /// <summary>
        /// 是否需要重建索引缓冲区
        /// </summary>
        public bool NeedsIndexRebuild { get => _core.NeedsIndexRebuild; set => _core.NeedsIndexRebuild = value; }

        public int PendingVertexUpdateCount =>
            _core.PendingVertexUpdateCount;

        // 添加属性以便外部访问容量信息
        public int UsedVertices => _core.UsedVertices;
        /// <summary>
        /// Read on every GetRenderMaterials call, so replacing it changes which materials the next
        /// index rebuild picks.
        /// </summary>
        public Func<RenderModeType> GetRenderMode { get; set; } = () => RenderModeType.Real;
        public int AvailableVertices => _core.AvailableVertices;
        public int VertexCapacity => _core.VertexCapacity;
        public float FragmentationRate => _core.FragmentationRate;
        /// <summary>
        /// 是否为空MergedMesh（没有包含任何Mesh）
        /// </summary>
        public bool IsEmpty => _core.ObjectCount == 0;

        /// <summary>
        /// 内存使用量估算（字节）
        /// </summary>
        public long MemoryUsage => _core.GetGpuMemoryUsage();

        #endregion

        #region 类型成员私有字段

        // 核心功能模块
        private readonly MergedObjectCore<Mesh, MeshMapping> _core;
        private readonly MassiveRenderEffectMaterialCache _renderEffectMaterialCache;
        private readonly bool _ownsRenderEffectMaterialCache;

        // 生命周期管理
        private bool _disposed = false;
        #endregion

        /// <summary>
        /// Equality is by reference while the hash uses the material id; the same reference always
        /// hashes alike, as Distinct requires.
        /// </summary>
        public class MeshMaterialEqual : IEqualityComparer<Material>
        {
            public bool Equals(Material x, Material y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(Material obj)
            {
                return obj.id.GetHashCode();
            }
        }
    }
}
