/*
 * Keeps the bookkeeping for packing many source objects into one vertex buffer and one index
 * buffer owned by a host object. AllocateSpace reserves a vertex range, taking the best-fitting
 * freed fragment or else space at the end. It records a mapping from the object to that range and
 * queues vertex and massive-tag writes. RemoveObject turns the range back into a fragment. Nothing
 * touches the buffers until ProcessUpdates, which creates them on first use, compacts if flagged,
 * writes the queued data, rebuilds the index buffer grouped by material, and attaches everything
 * to the merged geometry. The host must set the three delegate properties before the first
 * ProcessUpdates.
 */
using AlbeDor.MathLib;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace ThreeJs4Net.MassiveModeManager
{

    /// <summary>
    /// TObject must be a scene object with geometry and materials; TMapping needs a parameterless
    /// constructor because CreateObjectMappings builds it with new.
    /// </summary>
    public class MergedObjectCore<TObject, TMapping> : IDisposable where TObject : Object3D, IGeometry, IMaterialObject where TMapping : ObjectMapping<TObject>, new()
    {
        /// <summary>
        /// Invoked only in EnsureBuffersCreated, just before the buffers are created from the
        /// required set.
        /// </summary>
        public Action<HashSet<string>> InitializeRequiredAttributes { get; set; }
        public IEqualityComparer<Material> MaterialEqual { get; set; }
        /// <summary>
        /// Called for every mapped object on each index rebuild; for multi-material geometry, the
        /// order of its result decides which material each source group index selects.
        /// </summary>
        public Func<TObject, ListEx<Material>> GetRenderMaterials { get; set; }
        #region 字段和属性

        /// <summary>
        /// Keyed by source object; each mapping holds that object's vertex offset and count within
        /// the shared buffer.
        /// </summary>
        protected readonly ConcurrentDictionary<TObject, TMapping> _objectMappings = new();
        protected readonly int _vertexCapacity;
        protected int _indexCapacity;
        /// <summary>
        /// Freed vertex ranges awaiting reuse; AllocateVertexSpace consumes them from the front,
        /// and compaction empties the list.
        /// </summary>
        protected readonly List<FragmentInfo> _availableFragments = new();
        protected readonly HashSet<string> _requiredAttributes = new();
        /// <summary>
        /// Sets keep one entry per mapping however often the same object is requested before
        /// ProcessUpdates.
        /// </summary>
        protected readonly HashSet<TMapping> _pendingVertexUpdates = new();
        protected readonly HashSet<TMapping> _pendingMassiveTagUpdates = new();
        protected VertexBuffers _buffers;
        protected readonly BufferManager _bufferManager;
        protected bool _needsVertexCompaction = false;
        protected bool _needsIndexRebuild = false;
        protected bool _hasVertexUpdates = false;
        /// <summary>
        /// A high-water mark: removals leave it unchanged and add fragments instead, and only
        /// compaction lowers it.
        /// </summary>
        protected int _usedVertices = 0;
        /// <summary>
        /// Grows with each allocation and is reset to the real total by every index rebuild.
        /// </summary>
        protected int _usedIndices = 0;
        protected bool _disposed = false;
        protected BufferGeometry _mergedGeometry;
        public readonly TObject _mergedObj;

        public bool HasVertexUpdates => _hasVertexUpdates;
        public bool NeedsVertexCompaction => _needsVertexCompaction;
        public bool NeedsIndexRebuild { get => _needsIndexRebuild; set => _needsIndexRebuild = value; }
        public int PendingVertexUpdateCount => _pendingVertexUpdates.Count;
        public int ObjectCount => _objectMappings.Count;
        public int UsedVertices => _usedVertices;
        public int AvailableVertices => _vertexCapacity - _usedVertices;
        public int VertexCapacity => _vertexCapacity;
        public int IndexCapacity => _indexCapacity;
        public float FragmentationRate => GetFragmentationRate();
        public VertexBuffers Buffers => _buffers;
        public BufferGeometry MergedGeometry => _mergedGeometry;

        public MergedObjectCore(TObject mergedObj, BufferManager bufferManager, int vertexCapacity, int indexCapacity)
        {
            _mergedObj = mergedObj;
            _mergedGeometry = mergedObj.getGeometry();
            _bufferManager = bufferManager ?? throw new ArgumentNullException(nameof(bufferManager));
            // Vertex capacity is at least 1000, so a requested 500 becomes 1000; the index
            // capacity is kept as given.
            _vertexCapacity = Math.Max(vertexCapacity, 1000);
            _indexCapacity = indexCapacity;
            // 初始化必需的属性
            _requiredAttributes.Add("position"); // 任何物體都需要位置屬性
            _requiredAttributes.Add("massivetag"); // material的#define Massive_Tag配色方案的tag
        }

        #endregion

        #region 容量管理

        public int GetObjectIndexCount(TObject obj)
        {
            // Non-indexed geometry counts as zero. For line segments an odd count is cut to even,
            // e.g. 7 becomes 6, dropping the unpaired last index.
            var ret = obj.getGeometry().index?.count ?? 0;
            if (obj is LineSegments)
            {
                if (ret % 2 != 0) // 线段是两个顶点一组，所以索引数需要是偶数
                {
                    ret = (ret / 2) * 2;
                }
            }

            return ret;
        }

        /// <summary>
        /// 检查容量并返回详细结果
        /// </summary>
        public CapacityCheckResult CheckCapacity(TObject obj)
        {
            // A disposed core or a null object can never be added.
            if (_disposed || obj == null)
                return new CapacityCheckResult { CanAdd = false };

            int vertexCount = _bufferManager.GetVertexCount(obj);
            int indexCount = GetObjectIndexCount(obj);

            var result = new CapacityCheckResult();

            // 只检查是否可以放到碎片中
            if (FindSuitableFragment(vertexCount) != null)
            {
                // A large enough fragment alone makes the object acceptable. An index shortage
                // does not block it but is reported with a doubled capacity, e.g. capacity 480000,
                // used 479000 and 3000 more gives max(960000, 482000) = 960000.
                result.CanAdd = true;
                if (_usedIndices + indexCount > _indexCapacity)
                {
                    result.NeedsIndexExpansion = true;
                    result.RequiredIndexCapacity = Math.Max(_indexCapacity * 2, _usedIndices + indexCount);
                    result.CanAdd = true;
                }
                return result;
            }

            // 然后检查是否可以放到末尾
            if (_usedVertices + vertexCount <= _vertexCapacity)
            {
                // Otherwise the object must fit in the unused tail: 239000 used plus 1500 in a
                // 240000 buffer does not fit, so CanAdd stays false.
                result.CanAdd = true;
                var indexCapacity = _usedIndices + indexCount > _indexCapacity;
                if (indexCapacity)
                {
                    result.NeedsIndexExpansion = indexCapacity;
                    result.RequiredIndexCapacity = Math.Max(_indexCapacity * 2, _usedIndices + indexCount);
                }
                return result;
            }
            return result;
        }

        /// <summary>
        /// 检查是否可以添加对象（简化版本）
        /// </summary>
        public bool CanAddObject(TObject obj) => CheckCapacity(obj).CanAdd;

        #endregion

        #region 空间分配和管理

        /// <summary>
        /// 分配空间给新对象（合并了原来的CanAddObject逻辑）
        /// 返回是否成功分配
        /// </summary>
        public SpaceAllocation AllocateSpace(TObject obj)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(MergedObjectCore<TObject, TMapping>));
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            int vertexCount = _bufferManager.GetVertexCount(obj);
            int indexCount = GetObjectIndexCount(obj);

            // 先检查是否可以分配
            var capacityCheck = CheckCapacity(obj);
            if (!capacityCheck.CanAdd)
            {
                return new SpaceAllocation { Success = false };
            }

            // Any failure in these steps is rethrown inside a BufferOperationException naming this
            // operation.
            try
            {
                // 更新必需的属性
                UpdateRequiredAttributes(obj);

                // 如果缓冲区不够大，需要扩容（如果需要索引扩容，让调用者处理）
                var needsIndexExpansion = capacityCheck.NeedsIndexExpansion;

                // 分配顶点空间
                int vertexOffset = AllocateVertexSpace(vertexCount);

                // 分配索引空间
                int indexOffset = AllocateIndexSpace(indexCount);

                // 创建映射关系
                var mapping = CreateObjectMappings(obj, vertexOffset, vertexCount);
                // TryAdd leaves an existing entry for the same object in place.
                AddObjectMapping(mapping);

                // 请求更新
                RequestVertexUpdate(mapping);

                // 标记需要重建索引
                _needsIndexRebuild = true;

                // The index offset reserved above is not returned, because the next rebuild
                // decides where each object's indices go.
                return new SpaceAllocation
                {
                    Success = true,
                    VertexOffset = vertexOffset,
                    VertexCount = vertexCount,
                };
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("AllocateSpace", $"Failed to allocate space: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 从合并网格中移除对象
        /// </summary>
        public bool RemoveObject(TObject obj)
        {
            if (_disposed || obj == null)
                return false;

            try
            {
                // A mesh not in the dictionary, including one removed twice, returns false.
                if (!_objectMappings.TryRemove(obj, out var mapping))
                    return false;

                if (mapping == null) return false;
                // Dropping its queued writes keeps ProcessUpdates from writing the removed object
                // into space now offered as a fragment.
                _pendingVertexUpdates.Remove(mapping);
                _pendingMassiveTagUpdates.Remove(mapping);
                // 将空间标记为可用碎片
                _availableFragments.Add(new FragmentInfo
                {
                    Offset = mapping.VertexOffset,
                    Size = mapping.VertexCount,
                    CreatedTime = DateTime.Now
                });

                // 检查碎片化程度，如果达到阈值则把 _needsVertexCompaction 设置为 true
                if (!_needsVertexCompaction && FragmentationRate > 0.3f)
                {
                    // Once more than 30% of capacity sits in fragments, compaction is scheduled;
                    // e.g. 80000 fragment vertices in a 240000 buffer is about 0.33.
                    _needsVertexCompaction = true;
                }

                // 标记需要重建
                _needsIndexRebuild = true;

                return true;
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("RemoveObject", $"Failed to remove object: {ex.Message}", ex);
            }
        }

        #endregion

        #region 更新请求和处理
        /// <summary>
        /// 请求对象更新
        /// </summary>
        public void RequestVertexUpdate(TObject obj, bool transformUpdate = true, bool massiveTagUpdate = true)
        {
            // An object with no mapping yields null, which the overload below ignores.
            var mapping = GetObjectMapping(obj);
            RequestVertexUpdate(mapping, transformUpdate, massiveTagUpdate);
        }

        /// <summary>
        /// 请求对象更新
        /// </summary>
        public void RequestVertexUpdate(TMapping mapping, bool transformUpdate = true, bool massiveTagUpdate = true)
        {
            if (mapping != null)
            {
                // Separate queues let a tag-only change skip rewriting positions, and the reverse.
                if (transformUpdate)
                    _pendingVertexUpdates.Add(mapping);
                if (massiveTagUpdate)
                    _pendingMassiveTagUpdates.Add(mapping);
                _hasVertexUpdates = true;
            }
        }

        /// <summary>
        /// 处理所有挂起的更新
        /// </summary>
        public void ProcessUpdates()
        {
            if (_disposed)
                return;

            try
            {
                // Buffers are created lazily here, so the required attribute set must be complete
                // before the first call.
                EnsureBuffersCreated();

                // 处理碎片整理
                if (_needsVertexCompaction)
                {
                    // Compaction runs before the queued writes, so those writes use the new
                    // offsets.
                    CompactVertexData();
                    _needsVertexCompaction = false;
                }

                // 处理顶点更新
                if (_hasVertexUpdates)
                {
                    // Tag writes can set _needsIndexRebuild, so this step must come before the
                    // rebuild check.
                    ProcessVertexUpdates();
                }

                // 处理索引重建
                if (_needsIndexRebuild)
                {
                    RebuildIndexBuffer();
                    _needsIndexRebuild = false;
                }

                // Attributes and the index are reattached on every call, even when nothing
                // changed.
                UpdateGeometry();
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("ProcessUpdates", $"Failed to process updates: {ex.Message}", ex);
            }
        }

        #endregion

        #region 索引管理
        /// <summary>
        /// Rebuilds the whole index buffer. The distinct render materials of all objects become
        /// material slots, and each slot gets the indices of every object that uses it appended in
        /// one contiguous run. The result is one geometry group per slot that has any indices.
        /// </summary>
        public void RebuildIndexBuffer()
        {
            var buffers = _buffers;
            var objMappings = _objectMappings;
            // Slot order follows dictionary enumeration, so material indices can change between
            // rebuilds.
            var mats = objMappings.Keys.SelectMany(g => GetRenderMaterials(g).Distinct(MaterialEqual)).Distinct(MaterialEqual).ToListEx();
            if (buffers?.Index == null) return;

            var groups = _mergedGeometry.groups;
            // Groups are rebuilt from scratch each time, because the index order beneath them
            // changes.
            groups.Clear();

            // 构建索引重组操作列表
            var reorganizeOps = new List<IndexReorganizeOperation>();
            int totalIndices = 0;

            for (int matIndex = 0; matIndex < mats.Length; matIndex++)
            {
                var material = mats[matIndex];
                // Each merged material is given the MASSIVE_TAG define before its group is built.
                SetMatMassiveTag(material);
                int groupStart = totalIndices;
                int groupIndexCount = 0;

                // Every mapping is tested against every material, so the rebuild costs roughly
                // objects times materials.
                var usedMappings = objMappings.Values.Where(m => m.UsedMaterial(material, GetRenderMaterials, MaterialEqual));

                foreach (var mapping in usedMappings)
                {
                    var obj = mapping.SourceObject;
                    var srcGeometry = mapping.SourceGeometry;
                    var renderMats = GetRenderMaterials(obj);
                    // 检查是否是几何体多材质
                    if (srcGeometry?.groups != null && srcGeometry.groups.Select(g => g.MaterialIndex).Distinct().Count() > 1 && renderMats.Length > 1)
                    {
                        // 几何体多材质：根据几何体的原始分组分配
                        foreach (var sourceGroup in srcGeometry.groups)
                        {
                            // Geometry whose groups use more than one material index, rendered
                            // with more than one material, adds only the groups mapped to this
                            // slot. A group index past the end falls back to the last material;
                            // e.g. indices 0,1,2 with two materials send group 2 to the second
                            // material.
                            Material groupMaterial = sourceGroup.MaterialIndex < renderMats.Length ?
                                                    renderMats[sourceGroup.MaterialIndex] :
                                                    renderMats.LastOrDefault();
                            if (groupMaterial != null && MaterialEqual.Equals(groupMaterial, material))
                            {
                                int indexCount = sourceGroup.Count;
                                if (obj is LineSegments)
                                {
                                    if (indexCount % 2 != 0) // 线段是两个顶点一组，所以索引数需要是偶数
                                    {
                                        indexCount = (indexCount / 2) * 2;
                                    }
                                }
                                // Each operation copies IndexCount indices starting at
                                // SourceIndexStart in the source index to TargetIndexOffset in the
                                // merged index, carrying the object's vertex range to
                                // BatchReorganizeIndices.
                                reorganizeOps.Add(new IndexReorganizeOperation
                                {
                                    SourceObject = obj,
                                    VertexOffset = mapping.VertexOffset,
                                    VertexCount = mapping.VertexCount,
                                    TargetIndexOffset = totalIndices,
                                    SourceIndexStart = sourceGroup.Start,
                                    IndexCount = indexCount
                                });

                                totalIndices += indexCount;
                                groupIndexCount += indexCount;
                            }
                        }
                    }
                    else
                    {
                        // 单一材质对象：添加所有索引
                        int indexCount = GetObjectIndexCount(obj);
                        // Geometry without an index adds nothing to the merged index buffer.
                        if (indexCount > 0)
                        {
                            reorganizeOps.Add(new IndexReorganizeOperation
                            {
                                SourceObject = obj,
                                VertexOffset = mapping.VertexOffset,
                                VertexCount = mapping.VertexCount,
                                TargetIndexOffset = totalIndices,
                                SourceIndexStart = 0,
                                IndexCount = indexCount
                            });

                            totalIndices += indexCount;
                            groupIndexCount += indexCount;

                        }
                    }
                }

                // 只有当前组有索引时才创建分组
                if (groupIndexCount > 0)
                {
                    // Starts follow the running total; two slots with 600 and 900 indices give
                    // groups (0, 600, slot 0) and (600, 900, slot 1).
                    groups.Add(new GeometryGroup
                    {
                        Start = groupStart,
                        Count = groupIndexCount,
                        MaterialIndex = matIndex
                    });
                }
            }

            // 检查是否需要扩容索引缓冲区
            if (totalIndices > _indexCapacity)
            {
                // 扩容索引缓冲区
                int newIndexCapacity = Math.Max(totalIndices, _indexCapacity + 240000);
                // New capacity is at least the total and at least 240000 larger; e.g. 480000
                // capacity with 500000 needed gives 720000. The old attribute is kept so its
                // renderer copy can be removed on the next render.
                var oldIdx = buffers.Index.Attribute;
                _bufferManager.ExpandIndexBuffer(buffers, newIndexCapacity);
                _indexCapacity = newIndexCapacity;

                void RemoveOldIdx(WebGLRenderer render, Object3D obj, Camera camera, object arg, object arg1, object arg2)
                {
                    // The handler unsubscribes before acting, so the old attribute is removed on
                    // one render only.
                    _mergedObj.onBeforeRenderAction -= RemoveOldIdx;
                    render.attributes.remove(oldIdx);
                }
                _mergedObj.onBeforeRenderAction += RemoveOldIdx;
            }

            // 使用批量索引重组
            if (reorganizeOps.Count > 0 && totalIndices > 0)
            {
                if (buffers?.Index != null)
                {
                    _bufferManager.BatchReorganizeIndices(buffers.Index, reorganizeOps, totalIndices);
                }
            }
            // Materials are set in slot order, so each group's MaterialIndex picks its own
            // material.
            _mergedObj.setMaterials(mats);
            // Replaces the running count built up by allocations with the real total.
            SetUsedIndices(totalIndices);
        }
        private void SetMatMassiveTag(Material material)
        {
            // The define is added only when absent, so needsUpdate is raised only when the define
            // is first added.
            if (!material.defines.has("MASSIVE_TAG"))
            {
                material.defines["MASSIVE_TAG"] = "";
                material.needsUpdate = true;
            }
        }
        #endregion

        #region 性能统计和优化
        public PerformanceStats GetStats()
        {
            // Estimates capacity, not use: per vertex slot 12 bytes position, 12 normal, 8 uv and
            // 4 tag, plus 4 per index slot; 240000 vertices with all attributes and 480000 indices
            // give 8640000 + 1920000 = 10560000 bytes.
            long memoryUsage = 0;

            if (_buffers != null)
            {
                // 估算顶点数据内存使用
                memoryUsage += _vertexCapacity * 3 * sizeof(float);  // 位置
                if (_buffers.Normal != null)
                    memoryUsage += _vertexCapacity * 3 * sizeof(float);  // 法线
                if (_buffers.UV != null)
                    memoryUsage += _vertexCapacity * 2 * sizeof(float);  // UV
                if (_buffers.MassivTag != null)
                    memoryUsage += _vertexCapacity * sizeof(int);  // massive tag

                // 索引内存使用
                if (_buffers.Index != null)
                    memoryUsage += _indexCapacity * sizeof(int);
            }

            return new PerformanceStats
            {
                TotalObjectCount = _objectMappings.Count,
                MergedMeshCount = 1,  // 这个类只管理一个合并网格
                DrawCallCount = 0, // 需要设置 matieral 个数作为渲染 DrawCall 数（一个物体用了2个 Material 渲染出来就是2个DrawCall）
                GpuMemoryUsage = memoryUsage,
                FragmentationRate = GetFragmentationRate(),
                PendingOperationCount = _pendingVertexUpdates.Count,
                LastUpdateTime = DateTime.Now
            };
        }
        #endregion

        #region 私有辅助方法

        // 添加确保缓冲区存在的方法
        protected void EnsureBuffersCreated()
        {
            if (_buffers == null)
            {
                // Host attributes are added only here, right before the buffers are first created
                // from the required set.
                InitializeRequiredAttributes?.Invoke(_requiredAttributes);
                _buffers = _bufferManager.CreateBuffers(_vertexCapacity, _indexCapacity, _requiredAttributes);
            }
        }


        protected void ProcessVertexUpdates()
        {
            // With no pending work or no buffers yet, it returns early and leaves the queues for a
            // later call.
            if (!_hasVertexUpdates || (_pendingVertexUpdates.Count == 0 && _pendingMassiveTagUpdates.Count == 0) || _buffers == null)
                return;

            try
            {
                // 批量更新顶点数据
                _bufferManager.WriteBatchVertexData<TObject, TMapping>(_buffers, new ReadOnlySetView<TMapping>(_pendingVertexUpdates));
                _bufferManager.WriteBatchMassiveTagData<TObject, TMapping>(_buffers, new ReadOnlySetView<TMapping>(_pendingMassiveTagUpdates));

                // massive tag 数据写进顶点缓冲后，需要重建索引
                if (_pendingMassiveTagUpdates.Count > 0)
                {
                    // The index rebuild runs after this step in ProcessUpdates, so the flag takes
                    // effect in the same call.
                    _needsIndexRebuild = true;
                }

                // 清空待处理更新
                _pendingVertexUpdates.Clear();
                _pendingMassiveTagUpdates.Clear();
                _hasVertexUpdates = false;
            }
            catch (Exception ex)
            {
                throw new BufferOperationException("ProcessVertexUpdates", $"Failed to process vertex updates: {ex.Message}", ex);
            }
        }

        public TMapping CreateObjectMappings(TObject obj, int vertexOffset, int vertexCount)
        {
            var mapping = new TMapping
            {
                VertexOffset = vertexOffset,
                VertexCount = vertexCount,
                SourceObject = obj,
            };
            return mapping;
        }

        public TObject GetObjectFromMapping(TMapping mapping)
        {
            return mapping.SourceObject;
        }

        protected Matrix4 GetObjectWorldMatrix(TObject obj)
        {
            if (obj.matrixWorldNeedsUpdate)
            {
                obj.updateMatrixWorld(false);
            }
            // Clears the stale flag after the world matrix is refreshed.
            obj.matrixWorldNeedsUpdate = false;
            return obj.matrixWorld;
        }


        /// <summary>
        /// 更新所需属性
        /// </summary>
        protected void UpdateRequiredAttributes(TObject obj)
        {
            // Only adds to the set; names leave it only on Dispose.
            var requiredAttributes = _bufferManager.AnalyzeRequiredAttributes(obj);
            foreach (var attr in requiredAttributes)
            {
                _requiredAttributes.Add(attr);
            }
        }

        public void UpdateGeometry()
        {
            if (_buffers == null)
                return;
            var attributes = _buffers.GetAllVertexAttributes();
            foreach (var att in attributes)
            {
                _mergedGeometry.setAttribute(att.Key, att.Value, false);
            }
            if (_buffers.Index != null)
            {
                _mergedGeometry.setIndex(_buffers.Index.GLAttribute, true);
            }
        }

        /// <summary>
        /// 分配顶点空间
        /// </summary>
        protected int AllocateVertexSpace(int vertexCount)
        {
            // 查找可用碎片
            var fragment = FindSuitableFragment(vertexCount);
            // The best fit is used from its start: a fragment at offset 1000 of size 500 serving
            // 200 vertices returns 1000 and becomes offset 1200, size 300; an exact fit removes
            // it.
            if (fragment != null)
            {
                int offset = fragment.Offset;
                if (fragment.Size == vertexCount)
                {
                    // 完美匹配，移除碎片
                    _availableFragments.Remove(fragment);
                    return offset;
                }
                else if (fragment.Size > vertexCount)
                {
                    // 部分使用碎片
                    fragment.Offset += vertexCount;
                    fragment.Size -= vertexCount;
                    return offset;
                }
            }

            // 分配新空间
            if (_usedVertices + vertexCount > _vertexCapacity)
            {
                // Reports the vertex count requested and the room left at the tail.
                throw new VertexAllocationException(vertexCount, _vertexCapacity - _usedVertices);
            }

            int newOffset = _usedVertices;
            _usedVertices += vertexCount;
            return newOffset;
        }

        /// <summary>
        /// 分配索引空间
        /// </summary>
        protected int AllocateIndexSpace(int indexCount)
        {
            // 对于索引，我们总是追加到末尾（索引重建时会处理碎片）
            int offset = _usedIndices;
            // The count only grows until the next rebuild resets it through SetUsedIndices.
            _usedIndices += indexCount;
            return offset;
        }

        /// <summary>
        /// 查找合适的碎片
        /// </summary>
        protected FragmentInfo FindSuitableFragment(int requiredSize)
        {
            // 使用最佳适配策略
            return _availableFragments
                .Where(f => f.Size >= requiredSize)
                .OrderBy(f => f.Size) // 选择最小的合适碎片
                .FirstOrDefault();
        }

        /// <summary>
        /// 顶点数据碎片整理
        /// </summary>
        protected void CompactVertexData()
        {
            if (_buffers == null)
                return;

            // 收集所有活跃对象并重新分配偏移
            int currentOffset = 0;
            // Packs objects to the front in dictionary order; only mappings whose offset moved
            // have their vertices and tags rewritten.
            var needsCpuUpdate = new HashSet<TMapping>();
            foreach (var kvp in _objectMappings)
            {
                var mapping = kvp.Value;

                // 更新偏移
                if (mapping.VertexOffset != currentOffset)
                {
                    mapping.VertexOffset = currentOffset;
                    needsCpuUpdate.Add(mapping);
                }

                currentOffset += mapping.VertexCount;
            }
            _bufferManager.WriteBatchVertexData<TObject, TMapping>(_buffers, new ReadOnlySetView<TMapping>(needsCpuUpdate));
            _bufferManager.WriteBatchMassiveTagData<TObject, TMapping>(_buffers, new ReadOnlySetView<TMapping>(needsCpuUpdate));

            // 更新使用量
            _usedVertices = currentOffset;
            // Packing absorbs every gap, so the list empties and the used count becomes the sum of
            // live vertex counts.
            _availableFragments.Clear();
        }

        /// <summary>
        /// 获取碎片化程度
        /// </summary>
        public float GetFragmentationRate()
        {
            int totalFragmentSize = _availableFragments.Sum(f => f.Size);
            // Measured against total capacity, not used space: 30000 fragment vertices out of
            // 240000 gives 0.125; 0 when nothing is allocated.
            return _usedVertices > 0 ? (float)totalFragmentSize / _vertexCapacity : 0f;
        }

        public void SetUsedIndices(int usedIndices)
        {
            _usedIndices = usedIndices;
        }

        public void AddObjectMapping(TMapping mapping)
        {
            // An existing entry for the same object is left in place.
            _objectMappings.TryAdd(mapping.SourceObject, mapping);
        }

        public bool ContainsObject(TObject obj)
        {
            return _objectMappings.ContainsKey(obj);
        }

        public TMapping GetObjectMapping(TObject obj)
        {
            if (_objectMappings.TryGetValue(obj, out var mapping))
            {
                return mapping;
            }
            return default;
        }

        public SpaceAllocation GetObjSpaceAllocation(TObject obj)
        {
            if (_objectMappings.TryGetValue(obj, out var mapping))
            {
                return new SpaceAllocation
                {
                    Success = true,
                    VertexOffset = mapping.VertexOffset,
                    VertexCount = mapping.VertexCount,
                };
            }

            // Unknown objects report offset -1 and Success false.
            return new SpaceAllocation
            {
                Success = false,
                VertexOffset = -1,
                VertexCount = 0,
            };
        }
        /// <summary>
        /// 获取GPU内存使用量
        /// </summary>
        public long GetGpuMemoryUsage()
        {
            // Counts used space, unlike GetStats, which counts capacity; vertex bytes come from
            // the buffers' per-vertex size.
            if (_buffers == null)
                return 0;
            // 计算顶点缓冲区使用量
            int vertexSize = _usedVertices * _buffers.GetVertexSize();
            // 计算索引缓冲区使用量
            int indexSize = _usedIndices * sizeof(int);

            return vertexSize + indexSize;
        }
        public void SetBuffers(VertexBuffers buffers)
        {
            // Replaces the buffers without checking their capacity or attributes;
            // EnsureBuffersCreated then skips creation.
            _buffers = buffers;
        }
        public void Optimize()
        {
            // 如果碎片化严重则进行压缩
            if (FragmentationRate > 0.3f)
            {
                // Compacts right away, without waiting for ProcessUpdates.
                CompactVertexData();
            }
        }
        #endregion

        #region IDisposable 实现

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Cleanup errors are printed and swallowed, and in that case _disposed stays false.
            if (!_disposed && disposing)
            {
                // 释放托管资源
                try
                {
                    _mergedGeometry.dispose();
                    _buffers?.Dispose();
                    _pendingVertexUpdates.Clear();
                    _objectMappings.Clear();
                    _availableFragments.Clear();
                    _requiredAttributes.Clear();

                    _disposed = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error disposing MergedObjectCore: {ex.Message}");
                }
            }
        }

        ~MergedObjectCore()
        {
            Dispose(false);
        }

        #endregion
    }

    /// <summary>
    /// Mesh对象映射信息
    /// </summary>
    public sealed class MeshMapping : ObjectMapping<Mesh>
    {
        /// <summary>
        /// Exposes SourceObject under a mesh-specific name; both read and write the same value.
        /// </summary>
        public Mesh SourceMesh
        {
            get => SourceObject;
            set => SourceObject = value;
        }
    }
}
