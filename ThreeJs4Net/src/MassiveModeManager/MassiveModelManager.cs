/*
 * Batches many Mesh and LineSegments objects into a few shared merged containers, so a large scene
 * renders through a small number of objects. Callers add or remove top-level objects. Groups are
 * flattened to their mesh and line leaves, and each leaf is placed first-fit into a MergedMesh or
 * MergedLineSegments. An Object3DTracker then reports later child additions, removals, transform
 * changes and tag changes through its ObjectChanged event. Every change only queues the affected
 * container in a pending set, so ProcessUpdates must be called to flush the tracker, rebuild
 * queued containers, drop empty ones and sync the render group's children with the live
 * containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Massive Render
    /// </summary>
    public class MassiveModelManager : IMassiveModelManager, IDisposable
    {
        // Managed object collection
        private readonly HashSet<Object3D> _managedObjects = new HashSet<Object3D>();

        // Merged mesh collection
        private readonly List<MergedMesh> _mergedMeshes = new List<MergedMesh>();

        // Merged LineSegments collection
        private readonly List<MergedLineSegments> _mergedLineSegments = new List<MergedLineSegments>();

        // Object tracker
        private readonly Object3DTracker _objectTracker;

        // Buffer manager
        private readonly BufferManager _bufferManager;

        // Pending buffer operations
        private readonly HashSet<Object3D> _pendingBufferOperations = new HashSet<Object3D>();

        // Render group
        private readonly Group _renderGroup;

        /// <summary>
        /// Starts in Real mode. Merged meshes read this through the GetRenderMode lambda set in
        /// FindOrCreateMergedMesh rather than keeping their own copy.
        /// </summary>
        private RenderModeType _renderMode = RenderModeType.Real;
        /// <summary>
        /// One options instance for the manager's whole lifetime: the setters copy values into it
        /// instead of replacing it, and this same instance is handed to the material cache in the
        /// constructor.
        /// </summary>
        private readonly MassiveRenderEffectOptions _renderEffectOptions = new MassiveRenderEffectOptions();
        /// <summary>
        /// Shared by every MergedMesh created here; MergedLineSegments are constructed without it.
        /// </summary>
        private readonly MassiveRenderEffectMaterialCache _renderEffectMaterialCache;

        // State management
        private bool _disposed = false;
        /// <summary>
        /// Becomes true only as the last step of a constructor that did not throw, and nothing
        /// resets it, so it stays true even after disposal.
        /// </summary>
        private bool _initialized = false;

        /// <summary>
        /// 灰态、单显透明度与 Bake 展开策略（EDR 恒为真实渲染）
        /// </summary>
        public MassiveRenderEffectOptions RenderEffectOptions => _renderEffectOptions.Clone();

        /// <summary>
        /// Current render mode
        /// </summary>
        public RenderModeType CurrentRenderMode
        {
            get => _renderMode;
            set
            {
                // Setting the mode it already has is a no-op, so nothing gets queued.
                if (_renderMode == value) return;
                _renderMode = value;
                // Only merged meshes are flagged and queued here; line containers are left alone
                // on a mode change. The index rebuild itself happens in the next ProcessUpdates,
                // not in this setter.
                foreach (var mergedMesh in _mergedMeshes)
                {
                    mergedMesh.NeedsIndexRebuild = true;
                    _pendingBufferOperations.Add(mergedMesh);
                }
            }
        }

        /// <summary>
        /// Get render group (used for adding to renderer)
        /// </summary>
        public Group RenderGroup => _renderGroup;

        /// <summary>
        /// Whether initialized
        /// </summary>
        public bool IsInitialized => _initialized;

        /// <summary>
        /// Number managed objects
        /// </summary>
        public int ManagedObjectCount => _managedObjects.Count;

        /// <summary>
        /// Changes only the gray opacity value, then pushes the whole options object to the
        /// material cache.
        /// </summary>
        public void SetGrayShowOpacity(double grayOpacity)
        {
            // Differences below 1e-6 count as unchanged, e.g. going from 0.3 to 0.3000004 skips
            // the cache refresh entirely.
            if (Math.Abs(_renderEffectOptions.GrayOpacity - grayOpacity) < 1e-6)
                return;
            _renderEffectOptions.GrayOpacity = grayOpacity;
            RefreshRenderEffectOptions();
        }

        /// <summary>
        /// Copies the given values into the internal instance and refreshes the cache
        /// unconditionally, with no check for whether anything differs.
        /// </summary>
        public void SetRenderEffectOptions(MassiveRenderEffectOptions options)
        {
            _renderEffectOptions.CopyFrom(options);
            RefreshRenderEffectOptions();
        }

        /// <summary>
        /// Every option setter ends here; the material cache is told to re-read the current option
        /// values.
        /// </summary>
        public void RefreshRenderEffectOptions()
        {
            _renderEffectMaterialCache.UpdateOptions(_renderEffectOptions);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public MassiveModelManager()
        {
            // Any failure while building the components is rethrown as
            // MassiveModelManagerException, with the original kept as the inner exception.
            try
            {
                _renderGroup = new Group();
                _renderGroup.name = "MassiveModelManager_RenderGroup";

                _bufferManager = new BufferManager();
                _renderEffectMaterialCache = new MassiveRenderEffectMaterialCache(_renderEffectOptions);
                // The tracker must exist before SetupComponentIntegration runs, because that call
                // subscribes to the tracker's ObjectChanged event.
                _objectTracker = new Object3DTracker(null, null);

                // Without this subscription, changes made inside registered objects after
                // AddObject would never reach the merged containers.
                SetupComponentIntegration();

                _initialized = true;
            }
            catch (Exception ex)
            {
                throw new MassiveModelManagerException($"Failed to initialize MassiveModelManager: {ex.Message}", ex);
            }
        }

        #region Object Add/Remove Methods

        /// <summary>
        /// Add object to manager
        /// </summary>
        public void AddObject(Object3D obj)
        {
            // Adding throws after disposal, whereas RemoveObject and the other public members
            // return quietly instead.
            if (_disposed)
                throw new ObjectDisposedException(nameof(MassiveModelManager));

            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            // Adding an object that is already managed is a no-op, so its meshes are never merged
            // twice.
            if (_managedObjects.Contains(obj))
                return;

            try
            {
                // Membership is recorded before any merging, so the catch block below can roll
                // back whatever partial work was done.
                _managedObjects.Add(obj);

                // Register to tracker with initial snapshot
                _objectTracker.RegisterObject(obj, null);

                // Add all Mesh objects to MergedMesh
                if (obj is Group objGroup)
                {
                    // A Group is flattened to its Mesh and Line descendants. The Group itself is
                    // never placed in any container, only its leaves.
                    var allObjs = GetAllObjectsInGroup(objGroup);
                    foreach (var item in allObjs)
                    {
                        // A collected Line that is not LineSegments matches neither branch and is
                        // skipped.
                        if (item is Mesh mesh)
                            AddMeshToSystem(mesh);
                        else if (item is LineSegments lineSegments)
                            AddLineSegmentsToSystem(lineSegments);
                    }
                }
                else if (obj is Mesh mesh)
                {
                    AddMeshToSystem(mesh);
                }
                else if (obj is LineSegments lineSegments)
                {
                    AddLineSegmentsToSystem(lineSegments);
                }

                // The log falls back from name to uuid to a fixed placeholder text.
                System.Console.WriteLine($"Added object {obj.name ?? obj.uuid ?? "unnamed"} to manager");
            }
            catch (Exception ex)
            {
                // Membership, merged geometry and tracker registration are undone before the
                // wrapped exception is thrown.
                _managedObjects.Remove(obj); // Rollback
                // This only removes meshes and lines that a container reports holding, so leaves
                // that were never merged before the failure are passed over.
                RemoveObjectFromSystem(obj);
                _objectTracker.UnregisterObject(obj);
                throw new MassiveModelManagerException($"Failed to add object: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Remove object
        /// </summary>
        public bool RemoveObject(Object3D obj)
        {
            // Returns false, rather than throwing, when disposed, for null, or for an object that
            // was never added through AddObject.
            if (_disposed || obj == null || !_managedObjects.Contains(obj))
                return false;

            try
            {
                _managedObjects.Remove(obj);

                // Remove all Mesh objects from MergedMesh
                if (obj is Group objGroup)
                {
                    var allObjs = GetAllObjectsInGroup(objGroup);
                    foreach (var item in allObjs)
                    {
                        if (item is Mesh mesh)
                            RemoveMeshFromSystem(mesh);
                        else if (item is LineSegments lineSegments)
                            RemoveLineSegsFromSystem(lineSegments);
                    }
                }
                else if (obj is Mesh mesh)
                {
                    RemoveMeshFromSystem(mesh);
                }
                else if (obj is LineSegments lineSegments)
                {
                    RemoveLineSegsFromSystem(lineSegments);
                }

                // Unregister from tracker
                _objectTracker.UnregisterObject(obj);

                // The object is unregistered from the tracker only after its leaves have been
                // removed from their containers.
                System.Console.WriteLine($"Removed object {obj.name ?? obj.uuid ?? "unnamed"} from manager");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is logged and turned into false. Membership was
                // removed first, so the object is no longer managed even on this path.
                System.Console.WriteLine($"Error removing object: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Update and Sync Methods

        /// <summary>
        /// Process all accumulated updates and sync to buffers
        /// </summary>
        public void ProcessUpdates()
        {
            // After disposal this call is a silent no-op.
            if (_disposed)
                return;

            try
            {
                // Process object tracker updates
                _objectTracker.ProcessUpdates();

                // The tracker runs first. Its events call back into OnObject3DChanged and queue
                // containers, so this same call flushes them.
                if (_pendingBufferOperations.Count > 0)
                {
                    // Iterates over a copy of the pending set, and the set is cleared only after
                    // every queued container has been processed. If one container throws, the
                    // whole set stays pending and the error is wrapped below.
                    foreach (var obj3d in _pendingBufferOperations.ToArray())
                    {
                        if (obj3d is MergedMesh mergedMesh)
                        {
                            // Mode-change index rebuilds and queued vertex updates are applied
                            // inside the container's own ProcessUpdates.
                            mergedMesh.ProcessUpdates();
                            // Cleanup empty MergedMesh
                            if (mergedMesh.IsEmpty)
                            {
                                // An empty container is disposed and dropped from its list.
                                // UpdateRenderGroup then detaches it, because it is no longer
                                // among the live containers.
                                mergedMesh.Dispose();
                                _mergedMeshes.Remove(mergedMesh);
                            }
                        }
                        else if(obj3d is MergedLineSegments mergedLineSegments)
                        {
                            // Line containers follow the same flush-then-drop-if-empty rule as
                            // merged meshes.
                            mergedLineSegments.ProcessUpdates();
                            // Cleanup empty MergedLineSegments
                            if (mergedLineSegments.IsEmpty)
                            {
                                mergedLineSegments.Dispose();
                                _mergedLineSegments.Remove(mergedLineSegments);
                            }
                        }
                    }
                    _pendingBufferOperations.Clear();
                }

                // Update render group
                UpdateRenderGroup();
            }
            catch (Exception ex)
            {
                // Failures anywhere in the flush, including tracker processing, are wrapped in
                // MassiveModelManagerException.
                throw new MassiveModelManagerException($"Failed to process updates: {ex.Message}", ex);
            }
        }

        #endregion

        #region Performance and Statistics Methods

        /// <summary>
        /// Get performance stats
        /// </summary>
        public PerformanceStats GetPerformanceStats()
        {
            // A disposed manager reports default-valued stats.
            if (_disposed)
                return new PerformanceStats();

            try
            {
                // GPU memory is the sum of MemoryUsage over both container kinds.
                var totalGpuMemory = _mergedMeshes.Sum(m => m.MemoryUsage) + _mergedLineSegments.Sum(l => l.MemoryUsage);
                // Fragmentation is the worst rate across all containers. An empty list contributes
                // 0 because LINQ Max throws on an empty sequence; e.g. rates 0.1 and 0.4 give 0.4.
                var maxFragmentation = Math.Max(
                    _mergedMeshes.Count > 0 ? _mergedMeshes.Max(m => m.FragmentationRate) : 0,
                    _mergedLineSegments.Count > 0 ? _mergedLineSegments.Max(l => l.FragmentationRate) : 0);
                // MergedMeshCount and DrawCallCount are both the number of containers of both
                // kinds, so the two values are always equal. LastUpdateTime is the time of this
                // call.
                return new PerformanceStats
                {
                    TotalObjectCount = _managedObjects.Count,
                    MergedMeshCount = _mergedMeshes.Count + _mergedLineSegments.Count,
                    DrawCallCount = _mergedMeshes.Count + _mergedLineSegments.Count,
                    GpuMemoryUsage = totalGpuMemory,
                    FragmentationRate = maxFragmentation,
                    PendingOperationCount = _pendingBufferOperations.Count,
                    LastUpdateTime = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error getting performance stats: {ex.Message}");
                return new PerformanceStats();
            }
        }

        /// <summary>
        /// Clear all managed objects, preserving tracker subscriptions for future objects
        /// </summary>
        public void Clear()
        {
            // A disposed manager returns without doing anything.
            if (_disposed)
                return;

            try
            {
                // Remove from MergedMesh first
                foreach (var obj in _managedObjects.ToList())
                {
                    // Iterates a copy because RemoveObject deletes each entry from
                    // _managedObjects. Each call also unregisters the object from the tracker and
                    // queues its containers.
                    RemoveObject(obj);
                }
                // Tracker state is cleared only after every object has been unregistered
                // individually.
                _objectTracker.Clear();

                // Clear merged meshes
                foreach (var mergedMesh in _mergedMeshes)
                {
                    // Every container is disposed here, including any that still hold geometry or
                    // are pending a flush.
                    mergedMesh.Dispose();
                }
                _mergedMeshes.Clear();

                // Clear merged line segments
                foreach (var mergedLine in _mergedLineSegments)
                {
                    mergedLine.Dispose();
                }
                _mergedLineSegments.Clear();
                // Cached effect materials are released together with the containers that used
                // them.
                _renderEffectMaterialCache.Clear();

                // All queued containers have just been disposed, so the pending set is emptied
                // rather than flushed.
                _pendingBufferOperations.Clear();
                _renderGroup.Clear(true);

                System.Console.WriteLine("Cleared all managed objects");
            }
            catch (Exception ex)
            {
                throw new MassiveModelManagerException($"Failed to clear objects: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Force optimization - manually trigger fragmentation cleanup, etc.
        /// </summary>
        public void Optimize()
        {
            // A disposed manager returns without doing anything.
            if (_disposed)
                return;

            try
            {
                // Optimize all MergedMesh fragmentation
                foreach (var mergedMesh in _mergedMeshes)
                {
                    // Each container runs its own Optimize. The pending set is not touched, and
                    // the render group is resynced afterwards.
                    mergedMesh.Optimize();
                }
                foreach (var mergedLine in _mergedLineSegments)
                {
                    mergedLine.Optimize();
                }

                UpdateRenderGroup();
            }
            catch (Exception ex)
            {
                throw new MassiveModelManagerException($"Failed to optimize: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Get detailed debug information
        /// </summary>
        public Dictionary<string, object> GetDetailedStats()
        {
            // A disposed manager returns an empty dictionary.
            if (_disposed)
                return new Dictionary<string, object>();

            try
            {
                var totalMemory = _mergedMeshes.Sum(m => m.MemoryUsage) + _mergedLineSegments.Sum(l => l.MemoryUsage);

                // Values are boxed into a name-keyed map. TotalBatchedObjectCount sums the object
                // counts of all containers, and LastUpdateTime is the time of this call, not of
                // the last ProcessUpdates.
                return new Dictionary<string, object>
                {
                    ["ManagedObjectCount"] = _managedObjects.Count,
                    ["TrackedGroupCount"] = _objectTracker.TrackedGroupCount,
                    ["MergedMeshCount"] = _mergedMeshes.Count,
                    ["MergedLineCount"] = _mergedLineSegments.Count,
                    ["TotalBatchedObjectCount"] = _mergedMeshes.Sum(m => m.GetObjectCount()) + _mergedLineSegments.Sum(l => l.GetObjectCount()),
                    ["PendingBufferOperationCount"] = _pendingBufferOperations.Count,
                    ["MemoryUsage"] = totalMemory,
                    ["RenderGroupChildCount"] = _renderGroup.children.Count,
                    ["IsInitialized"] = _initialized,
                    ["LastUpdateTime"] = DateTime.Now
                };
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error getting detailed stats: {ex.Message}");
                return new Dictionary<string, object>();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Setup component integration
        /// </summary>
        private void SetupComponentIntegration()
        {
            // All later change notifications from the tracker enter the manager through this one
            // handler.
            _objectTracker.ObjectChanged += OnObject3DChanged;            
        }

        /// <summary>
        /// Handle group change events
        /// </summary>
        private void OnObject3DChanged(object sender, Object3DChangeEventArgs e)
        {
            try
            {
                // ChildAdded and ChildRemoved act on e.Child alone, while transform and tag
                // changes act on e.Object and its whole subtree. Any other change type is ignored.
                switch (e.ChangeType)
                {
                    case Object3DChangeType.ChildAdded:
                        AddObjectToSystem(e.Child);
                        break;
                    case Object3DChangeType.ChildRemoved:
                        RemoveObjectFromSystem(e.Child);
                        break;
                    case Object3DChangeType.TransformChanged:
                        HandleObjTransformChanged(e.Object);
                        break;
                    case Object3DChangeType.MassiveTagChanged:
                        HandleObjMassiveTagChanged(e.Object);
                        break;                        
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so they never propagate back into the
                // tracker's event raising.
                System.Console.WriteLine($"Error handling group change: {ex.Message}");
            }
        }


        /// <summary>
        /// Add child node to system
        /// </summary>
        private void AddObjectToSystem(Object3D obj)
        {
            // Dispatches by type: a Mesh is tested first, then LineSegments, then Group. Any other
            // type is ignored.
            if (obj is Mesh mesh)
            {
                AddMeshToSystem(mesh);
            }
            else if (obj is LineSegments lineSegments)
            {
                AddLineSegmentsToSystem(lineSegments);
            }
            else if (obj is Group subGroup)
            {
                // Add all Mesh children within group
                HandleGroupAdded(subGroup);
            }
        }

        /// <summary>
        /// Remove child node from system
        /// </summary>
        private void RemoveObjectFromSystem(Object3D obj)
        {
            if (obj is Mesh mesh)
            {
                RemoveMeshFromSystem(mesh);
            }
            else if (obj is LineSegments lineSegments)
            {
                RemoveLineSegsFromSystem(lineSegments);
            }
            else if (obj is Group subGroup)
            {
                // A removed Group takes its whole subtree of leaves out of the containers.
                HandleGroupRemoved(subGroup);
            }
        }

        /// <summary>
        /// Add Mesh to system
        /// </summary>
        private void AddMeshToSystem(Mesh mesh)
        {
            try
            {
                // FindOrCreateMergedMesh may create and register a new container before AddMesh is
                // even tried.
                var mergedMesh = FindOrCreateMergedMesh(mesh);
                var result = mergedMesh.AddMesh(mesh);

                // The container is queued only when allocation succeeds. Its buffers are written
                // later, when ProcessUpdates calls the container's own ProcessUpdates.
                if (result.Success)
                {
                    // Use object itself as pending operation key
                    _pendingBufferOperations.Add(mergedMesh);
                }
                else
                {
                    throw new InvalidOperationException($"Failed to allocate space for mesh {mesh.name}");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error adding mesh to system: {ex.Message}");
                // Rethrown after logging so AddObject can roll back. HandleGroupAdded and
                // OnObject3DChanged catch it instead and only log it.
                throw;
            }
        }

        /// <summary>
        /// Find or create suitable merge group (optimized algorithm)
        /// </summary>
        private MergedMesh FindOrCreateMergedMesh(Mesh mesh)
        {
            var vertexCount = _bufferManager.GetVertexCount(mesh);

            // Meshes with more than 192000 vertices always get their own container, sized with 20%
            // headroom and three index slots per vertex slot. For example, 200000 vertices give
            // 240000 vertices and 720000 indices.
            if (vertexCount > 192000)
            {
                var initSize = (int)(vertexCount * 1.2);
                var initindicesSize = initSize * 3;
                var pack = new MergedMesh(_bufferManager, initSize, initindicesSize, _renderEffectMaterialCache);
                // The lambda reads CurrentRenderMode at call time, so a later mode change reaches
                // the container without re-wiring it.
                pack.GetRenderMode = () => CurrentRenderMode;
                _mergedMeshes.Add(pack);
                return pack;
            }

            // Try to add to existing MergedMesh (strict capacity check)
            foreach (var mergedMesh in _mergedMeshes)
            {
                // First fit in list order: the first container whose CanAddMesh passes is used,
                // with no search for a better fit.
                if (mergedMesh.CanAddMesh(mesh))
                {
                    return mergedMesh;
                }
            }

            // Create new MergedMesh

            var newMerged = new MergedMesh(_bufferManager, _renderEffectMaterialCache);
            // A default-size container is created only when no existing container accepts the
            // mesh.
            newMerged.GetRenderMode = () => CurrentRenderMode;
            _mergedMeshes.Add(newMerged);
            return newMerged;
        }

        /// <summary>
        /// Remove Mesh from system
        /// </summary>
        private void RemoveMeshFromSystem(Mesh mesh)
        {

            try
            {
                var mergedMesh = FindMergedMeshContaining(mesh);
                // Nothing is queued when no container holds the mesh or when RemoveMesh reports
                // false, e.g. for a mesh that was never added.
                if (mergedMesh != null && mergedMesh.RemoveMesh(mesh))
                {
                    _pendingBufferOperations.Add(mergedMesh);
                }
            }
            catch (Exception ex)
            {
                // Unlike the add path, removal errors are logged and swallowed here.
                System.Console.WriteLine($"Error removing mesh from system: {ex.Message}");
            }
        }

        /// <summary>
        /// Find MergedMesh containing specified Mesh
        /// </summary>
        private MergedMesh FindMergedMeshContaining(Mesh mesh)
        {
            // Linear scan over all merged meshes. FirstOrDefault returns null when none contains
            // the mesh.
            return _mergedMeshes.FirstOrDefault(m => m.ContainsMesh(mesh));
        }


        /// <summary>
        /// Add LineSegments to system
        /// </summary>
        private void AddLineSegmentsToSystem(LineSegments line)
        {

            try
            {
                var mergedLine = FindOrCreateMergedLine(line);
                // Same flow as for meshes: allocate in the chosen container, then queue it on
                // success.
                var result = mergedLine.AddLine(line);

                if (result.Success)
                {
                    // Use object itself as pending operation key
                    _pendingBufferOperations.Add(mergedLine);
                }
                else
                {
                    throw new InvalidOperationException($"Failed to allocate space for line {line.name}");
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error adding line to system: {ex.Message}");
                // Rethrown for the same rollback reason as in AddMeshToSystem.
                throw;
            }

        }

        /// <summary>
        /// Find or create suitable merge group (optimized algorithm)
        /// </summary>
        private MergedLineSegments FindOrCreateMergedLine(LineSegments line)
        {
            var vertexCount = _bufferManager.GetVertexCount(line);

            // Lines use the same 192000-vertex threshold and 20% headroom, but only two index
            // slots per vertex slot. For example, 200000 vertices give 240000 vertices and 480000
            // indices.
            if (vertexCount > 192000)
            {
                var initSize = (int)(vertexCount * 1.2);
                var initindicesSize = initSize * 2;
                // Line containers take no material cache and get no GetRenderMode lambda, so
                // render mode has no hook into them here.
                var pack = new MergedLineSegments(_bufferManager, initSize, initindicesSize);
                _mergedLineSegments.Add(pack);
                return pack;
            }

            // Try to add to existing MergedLineSegments (strict capacity check)
            foreach (var mergedMesh in _mergedLineSegments)
            {
                // First fit in list order, as for meshes.
                if (mergedMesh.CanAddLine(line))
                {
                    return mergedMesh;
                }
            }

            // Create new MergedLineSegments

            var newMerged = new MergedLineSegments(_bufferManager);
            _mergedLineSegments.Add(newMerged);
            return newMerged;
        }

        /// <summary>
        /// Remove LineSegments from system
        /// </summary>
        private void RemoveLineSegsFromSystem(LineSegments linesegments)
        {
            try
            {
                var mergedLine = FindMergedLineContaining(linesegments);
                // Queued only when a container held the line and reports it removed.
                if (mergedLine != null && mergedLine.RemoveLineSegments(linesegments))
                {
                    _pendingBufferOperations.Add(mergedLine);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error removing line from system: {ex.Message}");
            }
        }

        /// <summary>
        /// Find MergedLineSegments containing specified LineSegments
        /// </summary>
        private MergedLineSegments FindMergedLineContaining(LineSegments linesegments)
        {
            // Linear scan; returns null when no line container holds it.
            return _mergedLineSegments.FirstOrDefault(m => m.ContainsLine(linesegments));
        }

        /// <summary>
        /// Handle transform changes
        /// </summary>
        private void HandleObjTransformChanged(Object3D object3d)
        {
            try
            {
                // This also works for a lone Mesh or Line, because the collector returns the
                // object itself. Each leaf's container is marked for a vertex update and queued.
                var allObjs = GetAllObjectsInGroup(object3d);
                foreach (var item in allObjs)
                {
                    if (item is Mesh mesh)
                    {
                        var mergedMesh = FindMergedMeshContaining(mesh);
                        if (mergedMesh != null)
                        {
                            // The flags here are true,false, while HandleObjMassiveTagChanged
                            // passes false,true. That pair is the only difference between the two
                            // handlers.
                            mergedMesh.RequestVertexUpdate(mesh, true, false);
                            _pendingBufferOperations.Add(mergedMesh);
                        }
                    }
                    else if (item is LineSegments lineSegments)
                    {
                        var mergedLineSegments = FindMergedLineContaining(lineSegments);
                        if (mergedLineSegments != null)
                        {
                            mergedLineSegments.RequestVertexUpdate(lineSegments, true, false);
                            _pendingBufferOperations.Add(mergedLineSegments);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling group transform change: {ex.Message}");
            }
        }

        private void HandleObjMassiveTagChanged(Object3D object3d)
        {
            try
            {
                // Walks the same subtree as the transform handler and queues every container that
                // holds one of its leaves.
                var allObjs = GetAllObjectsInGroup(object3d);
                foreach (var item in allObjs)
                {
                    if (item is Mesh mesh)
                    {
                        var mergedMesh = FindMergedMeshContaining(mesh);
                        if (mergedMesh != null)
                        {
                            mergedMesh.RequestVertexUpdate(mesh, false, true);
                            _pendingBufferOperations.Add(mergedMesh);
                        }
                    }
                    else if (item is LineSegments lineSegments)
                    {
                        var mergedLineSegments = FindMergedLineContaining(lineSegments);
                        if (mergedLineSegments != null)
                        {
                            mergedLineSegments.RequestVertexUpdate(lineSegments, false, true);
                            _pendingBufferOperations.Add(mergedLineSegments);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling group transform change: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle group addition
        /// </summary>
        private void HandleGroupAdded(Group group)
        {
            try
            {
                // Unlike AddObject, a failure partway through leaves the children added so far
                // merged; the exception is only logged.
                var allObjs = GetAllObjectsInGroup(group);
                foreach (var item in allObjs)
                {
                    if (item is Mesh mesh)
                    {
                        AddMeshToSystem(mesh);
                    }
                    else if (item is LineSegments lineSegments)
                    {
                        AddLineSegmentsToSystem(lineSegments);
                    }
                }

            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling group addition: {ex.Message}");
            }
        }

        /// <summary>
        /// Handle group removal
        /// </summary>
        private void HandleGroupRemoved(Group removedGroup)
        {
            // The removal from _managedObjects only has an effect when this group was itself added
            // through AddObject, because nested groups never become members.
            try
            {
                // Remove all Mesh objects from the removed group from MergedMesh
                var allObjs = GetAllObjectsInGroup(removedGroup);
                foreach (var item in allObjs)
                {
                    if (item is Mesh mesh)
                    {
                        RemoveMeshFromSystem(mesh);                        
                    }
                    else if (item is LineSegments lineSegments)
                    {
                        RemoveLineSegsFromSystem(lineSegments);                        
                    }
                }

                // Remove group itself from managed objects list
                _managedObjects.Remove(removedGroup);

                System.Console.WriteLine($"Removed group {removedGroup.name ?? removedGroup.uuid ?? "unnamed"} and all its children from manager");
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling group removal: {ex.Message}");
            }
        }

        /// <summary>
        /// Recursively get all objects in group
        /// </summary>
        private List<Object3D> GetAllObjectsInGroup(Object3D obj)
        {
            // The result holds only Mesh and Line leaves, in depth-first child order.
            var objects = new List<Object3D>();
            CollectObjectsRecursive(obj, objects);
            return objects;
        }

        /// <summary>
        /// Recursively collect objects
        /// </summary>
        private void CollectObjectsRecursive(Object3D obj, List<Object3D> objects)
        {
            // Mesh and Line nodes are treated as leaves, so their own children are not visited.
            // Only a Group is descended into, so children under any other Object3D type are never
            // collected.
            if (obj is Mesh || obj is Line)
            {
                objects.Add(obj);
            }
            else if (obj is Group childGroup)
            {
                foreach (var child in childGroup.children)
                {
                    CollectObjectsRecursive(child, objects);
                }
            }
        }

        /// <summary>
        /// Update render group and sync to external
        /// </summary>
        private void UpdateRenderGroup()
        {
            try
            {
                // Live containers of both kinds, as one array in list order.
                var mergedObjs = _mergedMeshes.Cast<Object3D>().Concat(_mergedLineSegments).ToArray();
                // Sync render group children (no disposal needed, as MergedMesh is managed internally)
                var removeObjs = _renderGroup.children.Except(mergedObjs).ToArray();
                // Both differences use the default equality comparer. Children that are no longer
                // live get detached, new containers get appended, and unchanged ones stay in
                // place.
                var addobjs = mergedObjs.Except(_renderGroup.children).ToArray();
                for (int i = 0; i < removeObjs.Length; i++)
                {
                    // Detached rather than disposed; empty containers were already disposed in
                    // ProcessUpdates or Clear.
                    removeObjs[i].RemoveFromParent();
                }
                for (int i = 0; i < addobjs.Length; i++)
                {
                    _renderGroup.Add(addobjs[i]);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error updating render group: {ex.Message}");
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The finalizer can do no cleanup anyway, so suppressing it costs nothing.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose implementation
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Runs at most once. _disposed is set only after Clear and both component disposals
            // succeed, so a failure leaves the manager undisposed and a later Dispose call tries
            // again.
            if (!_disposed && disposing)
            {
                try
                {
                    // Clean up all resources
                    Clear();

                    // Clean up components
                    _objectTracker?.Dispose();
                    // The components are disposed after Clear, because Clear still uses the
                    // tracker.
                    _bufferManager?.Dispose();

                    _disposed = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error disposing MassiveModelManager: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~MassiveModelManager()
        {
            // Passes false, which skips all cleanup in Dispose(bool); managed components are
            // released only through an explicit Dispose call.
            Dispose(false);
        }

        #endregion
    }
    /// <summary>
    /// Massive manager exception
    /// </summary>
    public class MassiveModelManagerException : Exception
    {
        /// <summary>
        /// Both constructors forward to Exception. The manager uses the overload with an inner
        /// exception for failures in construction, AddObject, ProcessUpdates, Clear and Optimize.
        /// </summary>
        public MassiveModelManagerException(string message) : base(message) { }
        public MassiveModelManagerException(string message, Exception innerException) : base(message, innerException) { }
    }
}
