/*
 * Keeps a dictionary of scene objects, each with a strategy and a flag set, listens to their child
 * and massive-tag notifications, and reports changes through the ObjectChanged event.
 * RegisterObject and UnregisterObject walk children when the strategy is recursive, and they keep
 * per-type counters in step with the dictionary. Child and tag changes arrive through listener
 * callbacks. Transform changes are found by polling, so ProcessUpdates must be called to flag,
 * refresh and announce them. Event argument objects and scratch lists come from static pools and
 * go back right after each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ThreeJs4Net.MassiveModeManager.Core;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Unified object tracker, supporting efficient triggering of updates with the same count of objects with different count of vertices
    /// </summary>
    public class Object3DTracker : IDisposable
    {
        /// <summary>
        /// Holds one entry per registered object; every query and batch step walks this key set.
        /// </summary>
        private readonly Dictionary<Object3D, ObjectTrackingInfo> _trackedObjects = new();

        /// <summary>
        /// Holds objects found with a stale world matrix. CheckTransformUpdates fills it and
        /// ProcessTransformUpdates drains it. Because it is a set, an object is queued once however
        /// often it is seen.
        /// </summary>
        private readonly HashSet<Object3D> _pendingTransformUpdates = new();

        /// <summary>
        /// Filled by the tag-change callback and drained by ProcessMassiveTagUpdates; repeated
        /// changes to one object before the next drain leave a single entry.
        /// </summary>
        private readonly HashSet<Object3D> _pendingMassiveTagUpdates = new();

        /// <summary>
        /// Running per-type counts kept by AddToTypeIndex and RemoveFromTypeIndex, so counts for
        /// these three types need no scan.
        /// </summary>
        private int _groupCount = 0;

        private int _meshCount = 0;

        private int _lineSegsCount = 0;

        /// <summary>
        /// When set, an object it rejects is skipped silently, and so are its children, because
        /// registration stops before recursing.
        /// </summary>
        private readonly Func<Object3D, bool>? _shouldTrackPredicate;

        /// <summary>
        /// Picks the strategy for objects registered without one, including every child reached by
        /// recursion, since children never receive a custom strategy.
        /// </summary>
        private readonly TrackingStrategySelector _strategySelector;

        private bool _disposed = false;

        // Events
        public event EventHandler<Object3DChangeEventArgs>? ObjectChanged;

        // Statistics
        public int TrackedObjectCount => _trackedObjects.Count;

        public int TrackedGroupCount => _groupCount;

        public int TrackedMeshCount => _meshCount;

        public int TrackedLineCount => _lineSegsCount;

        public int PendingTransformUpdateCount => _pendingTransformUpdates.Count;

        public int PendingMassiveTagUpdateCount => _pendingMassiveTagUpdates.Count;

        /// <summary>
        /// Shared by all trackers; each args object is reset and reused after the event, so
        /// ObjectChanged handlers must not keep the args once they return.
        /// </summary>
        private static readonly ObjectPool<Object3DChangeEventArgs> _eventArgsPool = new(
            objectFactory: () => new Object3DChangeEventArgs(),
            resetAction: args => args.Reset(),
            maxSize: 1000);

        /// <summary>
        /// Supplies scratch lists for snapshots; each list is cleared when returned.
        /// </summary>
        private static readonly ObjectPool<List<Object3D>> _listPool = new(
            objectFactory: () => new List<Object3D>(),
            resetAction: list => list.Clear(),
            maxSize: 50);

        public Object3DTracker(
            TrackingStrategySelector? strategySelector = null,
            Func<Object3D, bool>? shouldTrackPredicate = null)
        {
            // Without a selector, objects get a strategy by type through DefaultStrategySelector.
            _strategySelector = strategySelector ?? DefaultStrategySelector;
            _shouldTrackPredicate = shouldTrackPredicate;
        }

        #region 核心操作方法

        /// <summary>
        /// Register object to tracker
        /// </summary>
        public void RegisterObject(Object3D obj, ObjectTrackingStrategy? customStrategy = null)
        {
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfDisposed(_disposed, nameof(Object3DTracker));
            AlbeDor.Compatibility.FrameworkCompatibility.ThrowIfNull(obj, nameof(obj));

            // Registering an already tracked object does nothing, so nested or repeated
            // registration of the same object stops here.
            if (_trackedObjects.ContainsKey(obj)) return;

            try
            {
                if (_shouldTrackPredicate != null && !_shouldTrackPredicate(obj))
                    return;

                // A custom strategy applies only to this object; the children below it get theirs
                // from the selector.
                var strategy = customStrategy ?? _strategySelector(obj);

                var info = new ObjectTrackingInfo
                {
                    Object = obj,
                    Strategy = strategy,
                    Flags = ObjectTrackingFlags.None,
                    LastUpdateTime = DateTime.Now
                };

                // Listeners are attached before the entry is stored, so a failure here leaves no
                // dictionary entry and the catch below wraps the error.
                SetupObjectListeners(obj, info, strategy);
                _trackedObjects[obj] = info;
                AddToTypeIndex(obj);

                // Children are registered depth first, after the parent entry exists.
                if (strategy.RecursiveTracking)
                {
                    foreach (var child in obj.children)
                        RegisterObject(child);
                }

                // The parent's ObjectRegistered event fires only after every registered child
                // below it has raised its own.
                OnObjectRegistered(obj);
            }
            catch (Exception ex)
            {
                // Removes the entry and the type count, then rethrows with the object's uuid. A
                // failure in a child passes through each ancestor's catch in turn, which removes
                // those ancestors too and nests one exception per level.
                _trackedObjects.Remove(obj);
                RemoveFromTypeIndex(obj);
                throw new Object3DTrackingException(obj.uuid, $"Failed to register object: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Unregister object from tracker
        /// </summary>
        public bool UnregisterObject(Object3D obj)
        {
            // Returns false, instead of throwing, for a disposed tracker, a null object or an
            // untracked object.
            if (_disposed || obj == null || !_trackedObjects.ContainsKey(obj))
                return false;

            try
            {
                var info = _trackedObjects[obj];

                if (info.Strategy.RecursiveTracking)
                {
                    // Children are copied into a pooled list first, so ObjectChanged handlers that
                    // change obj.children while a child is unregistered do not disturb the loop.
                    var childrenList = _listPool.Get();
                    try
                    {
                        childrenList.AddRange(obj.children);
                        foreach (var child in childrenList)
                            UnregisterObject(child);
                    }
                    finally
                    {
                        _listPool.Return(childrenList);
                    }
                }

                // Children are already gone at this point, so their ObjectUnregistered events come
                // before the parent's. The pending sets are purged so the next ProcessUpdates does
                // not touch the object.
                CleanupObjectListeners(obj, info);
                _trackedObjects.Remove(obj);
                RemoveFromTypeIndex(obj);
                _pendingTransformUpdates.Remove(obj);
                _pendingMassiveTagUpdates.Remove(obj);

                OnObjectUnregistered(obj);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are printed and reported as false; the entry can stay in the dictionary
                // when the failure came before its removal.
                System.Console.WriteLine($"Error unregistering object {obj.uuid}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Batch update tracked objects
        /// </summary>
        public void ProcessUpdates()
        {
            if (_disposed) return;

            try
            {
                // The check must run first because it fills the transform set that the next step
                // drains; tag changes were already queued by callbacks.
                CheckTransformUpdates();
                ProcessTransformUpdates();
                ProcessMassiveTagUpdates();
            }
            catch (Exception ex)
            {
                // A failure here is wrapped with the id "multiple" because it is not tied to one
                // object.
                throw new Object3DTrackingException("multiple", $"Failed to process updates: {ex.Message}", ex);
            }
        }

        #endregion

        #region 状态查询方法

        /// <summary>
        /// Determine whether the object is tracked
        /// </summary>
        public bool IsObjectTracked(Object3D obj)
        {
            return !_disposed && obj != null && _trackedObjects.ContainsKey(obj);
        }

        /// <summary>
        /// Gets all tracked objects.
        /// </summary>
        public List<Object3D> GetTrackedObjects()
        {
            // Each call builds a new list, so callers can change it without affecting tracking.
            return !_disposed ? _trackedObjects.Keys.ToList() : new List<Object3D>();
        }

        /// <summary>
        /// Gets all tracked objects of type Group.
        /// </summary>
        public List<Group> GetTrackedGroups()
        {
            return !_disposed ? _trackedObjects.Keys.OfType<Group>().ToList() : new List<Group>();
        }

        /// <summary>
        /// Gets all tracked objects of type Mesh.
        /// </summary>
        public List<Mesh> GetTrackedMeshes()
        {
            return !_disposed ? _trackedObjects.Keys.OfType<Mesh>().ToList() : new List<Mesh>();
        }

        /// <summary>
        /// Gets all tracked objects of type LineSegments.
        /// </summary>
        public List<LineSegments> GetTrackedLineSegments()
        {
            return !_disposed ? _trackedObjects.Keys.OfType<LineSegments>().ToList() : new List<LineSegments>();
        }

        /// <summary>
        /// Use generic to gets all tracked objects of the specified type.
        /// </summary>
        public List<T> GetTrackedObjects<T>() where T : Object3D
        {
            // OfType also matches subclasses of T.
            return !_disposed ? _trackedObjects.Keys.OfType<T>().ToList() : new List<T>();
        }

        /// <summary>
        /// Gets the total number of objects in the specified type.
        /// </summary>
        public int GetTrackedObjectCount<T>() where T : Object3D
        {
            if (_disposed) return 0;

            // The type comparison is exact: only Group, Mesh and LineSegments use the counters,
            // while any other T, a subclass included, is counted by scanning the keys.
            if (typeof(T) == typeof(Group)) return _groupCount;
            if (typeof(T) == typeof(Mesh)) return _meshCount;
            if (typeof(T) == typeof(LineSegments)) return _lineSegsCount;

            return _trackedObjects.Keys.OfType<T>().Count();
        }

        /// <summary>
        /// Gets tracking information about a specific object.
        /// </summary>
        public ObjectTrackingInfo? GetTrackingInfo(Object3D obj)
        {
            // Ignores the disposed flag; a null obj makes the dictionary lookup throw
            // ArgumentNullException.
            return _trackedObjects.TryGetValue(obj, out var info) ? info : null;
        }
        #endregion

        #region 清理功能
        /// <summary>
        /// clear tracker
        /// </summary>
        public void Clear()
        {
            if (_disposed) return;

            try
            {
                // Keys are copied first because UnregisterObject removes entries, and a dictionary
                // cannot change while it is enumerated. Children already removed by a parent's
                // recursive call are still in the copy, and their own call then returns false.
                var objectsToUnregister = _trackedObjects.Keys.ToList();

                foreach (var obj in objectsToUnregister)
                    UnregisterObject(obj);

                // Pending sets are emptied even when some unregistrations failed and returned
                // false.
                _pendingTransformUpdates.Clear();
                _pendingMassiveTagUpdates.Clear();
                System.Console.WriteLine("Cleared all tracked objects");
            }
            catch (Exception ex)
            {
                throw new Object3DTrackingException("multiple", $"Failed to clear tracked objects: {ex.Message}", ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Work happens only for an explicit Dispose; the finalizer path passes false and does
            // nothing.
            if (!_disposed && disposing)
            {
                try
                {
                    Clear();
                    // The flag is set only after Clear succeeds. If Clear throws, the error is
                    // printed, the tracker stays usable, and a later Dispose tries again.
                    _disposed = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine($"Error disposing Object3DTracker: {ex.Message}");
                }
            }
        }

        ~Object3DTracker()
        {
            Dispose(false);
        }
        #endregion

        #region 内部方法

        /// <summary>
        /// Each case also matches subclasses, and the first matching case wins; objects of other
        /// types are tracked but not counted.
        /// </summary>
        private void AddToTypeIndex(Object3D obj)
        {
            switch (obj)
            {
                case Group:
                    Interlocked.Increment(ref _groupCount);
                    break;

                case Mesh:
                    Interlocked.Increment(ref _meshCount);
                    break;

                case LineSegments:
                    Interlocked.Increment(ref _lineSegsCount);
                    break;
            }
        }

        private void RemoveFromTypeIndex(Object3D obj)
        {
            switch (obj)
            {
                case Group:
                    Interlocked.Decrement(ref _groupCount);
                    break;

                case Mesh:
                    Interlocked.Decrement(ref _meshCount);
                    break;

                case LineSegments:
                    Interlocked.Decrement(ref _lineSegsCount);
                    break;
            }
        }

        /// <summary>
        /// Types other than Group, Mesh and LineSegments get Static, which has the same settings as
        /// Group in TrackingStrategies.
        /// </summary>
        private ObjectTrackingStrategy DefaultStrategySelector(Object3D obj)
        {
            return obj switch
            {
                Group group => TrackingStrategies.Group,
                Mesh mesh => TrackingStrategies.Mesh,
                LineSegments ls => TrackingStrategies.LineSegments,
                _ => TrackingStrategies.Static
            };
        }

        /// <summary>
        /// Only child and tag changes get listeners; transforms are polled in CheckTransformUpdates
        /// instead.
        /// </summary>
        private void SetupObjectListeners(Object3D obj, ObjectTrackingInfo info, ObjectTrackingStrategy strategy)
        {
            try
            {
                if (strategy.TrackChildren)
                {
                    obj.OnChildAdded(OnChildAddedEvent);
                    obj.OnChildRemoved(OnChildRemovedEvent);
                }

                if (strategy.TrackMassiveTag)
                {
                    obj.OnMassiveTagChange(OnMassiveTagChangeEvent);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error setting up object listeners: {ex.Message}");
                // Rethrown after logging so that RegisterObject's catch can wrap it.
                throw;
            }
        }

        /// <summary>
        /// Removes all three listeners whatever the strategy, and only logs errors, so
        /// unregistration carries on.
        /// </summary>
        private void CleanupObjectListeners(Object3D obj, ObjectTrackingInfo info)
        {
            try
            {
                obj.RemoveChildAddedListener(OnChildAddedEvent);
                obj.RemoveChildRemovedListener(OnChildRemovedEvent);
                obj.RemoveMassiveTagChange(OnMassiveTagChangeEvent);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error cleaning up object listeners: {ex.Message}");
            }
        }

        private void OnChildAddedEvent(EventArgs args)
        {
            try
            {
                if (args.target is Object3D parent && args.value is Object3D child)
                {
                    // The child is registered only when the parent is tracked with recursive
                    // tracking, and it takes its strategy from the selector.
                    if (_trackedObjects.TryGetValue(parent, out var parentInfo)
                        && parentInfo.Strategy.RecursiveTracking)
                        RegisterObject(child);

                    // parentInfo is null when the parent is not tracked; the ChildAdded event
                    // below is raised in that case too.
                    if (parentInfo != null)
                        parentInfo.Flags |= ObjectTrackingFlags.HasChildrenChanges;

                    var eventArgs = _eventArgsPool.Get().Set(parent,
                        Object3DChangeType.ChildAdded, child);
                    try
                    {
                        ObjectChanged?.Invoke(this, eventArgs);
                    }
                    finally
                    {
                        _eventArgsPool.Return(eventArgs);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling child added event: {ex.Message}");
            }
        }

        private void OnChildRemovedEvent(EventArgs args)
        {
            try
            {
                if (args.target is Object3D parent && args.value is Object3D child)
                {
                    // Unregisters the child whatever the parent's strategy; an untracked child
                    // simply returns false.
                    UnregisterObject(child);

                    if (_trackedObjects.TryGetValue(parent, out var parentInfo))
                        parentInfo.Flags |= ObjectTrackingFlags.HasChildrenChanges;

                    var eventArgs = _eventArgsPool.Get().Set(parent,
                        Object3DChangeType.ChildRemoved, child);
                    try
                    {
                        ObjectChanged?.Invoke(this, eventArgs);
                    }
                    finally
                    {
                        _eventArgsPool.Return(eventArgs);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling child removed event: {ex.Message}");
            }
        }

        private void OnMassiveTagChangeEvent(EventArgs args)
        {
            try
            {
                // Notifications from untracked objects are ignored completely and raise no event.
                if (args.target is Object3D target && _trackedObjects.TryGetValue(target, out var targetInfo))
                {
                    targetInfo.Flags |= ObjectTrackingFlags.HasMassiveTagUpdate;
                    _pendingMassiveTagUpdates.Add(target);

                    // args.value is passed as the last argument of Set.
                    var eventArgs = _eventArgsPool.Get().Set(target,
                        Object3DChangeType.MassiveTagChanged, null, null, args.value);
                    try
                    {
                        ObjectChanged?.Invoke(this, eventArgs);
                    }
                    finally
                    {
                        _eventArgsPool.Return(eventArgs);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error handling MassiveTag change event: {ex.Message}");
            }
        }

        private void CheckTransformUpdates()
        {
            foreach (var kvp in _trackedObjects)
            {
                var obj = kvp.Key;
                var info = kvp.Value;

                // Polling: each run flags and queues every object with TrackTransform whose
                // matrixWorldNeedsUpdate is true, until its matrix has been updated.
                if (info.Strategy.TrackTransform && obj.matrixWorldNeedsUpdate)
                {
                    info.Flags |= ObjectTrackingFlags.HasTransformUpdate;
                    _pendingTransformUpdates.Add(obj);
                }
            }
        }

        private void ProcessTransformUpdates()
        {
            var objectsToProcess = _listPool.Get();
            try
            {
                // The set is copied and cleared before the loop, so it is never changed while
                // enumerated, and anything queued during the loop waits for the next run.
                objectsToProcess.AddRange(_pendingTransformUpdates);
                _pendingTransformUpdates.Clear();

                foreach (var obj in objectsToProcess)
                {
                    // Objects unregistered after they were queued are skipped.
                    if (_trackedObjects.TryGetValue(obj, out var info))
                    {
                        info.Flags &= ~ObjectTrackingFlags.HasTransformUpdate;
                        info.LastUpdateTime = DateTime.Now;

                        // The matrix is refreshed only if it is still stale, since a handler
                        // earlier in the loop may already have updated it.
                        if (obj.matrixWorldNeedsUpdate)
                            obj.updateMatrixWorld(false);

                        var eventArgs = _eventArgsPool.Get().Set(obj,
                            Object3DChangeType.TransformChanged);
                        try
                        {
                            ObjectChanged?.Invoke(this, eventArgs);
                        }
                        finally
                        {
                            _eventArgsPool.Return(eventArgs);
                        }
                    }
                }
            }
            finally
            {
                _listPool.Return(objectsToProcess);
            }
        }

        private void ProcessMassiveTagUpdates()
        {
            var objectsToProcess = _listPool.Get();
            try
            {
                objectsToProcess.AddRange(_pendingMassiveTagUpdates);
                _pendingMassiveTagUpdates.Clear();

                foreach (var obj in objectsToProcess)
                {
                    if (_trackedObjects.TryGetValue(obj, out var info))
                    {
                        // Only the flag and the timestamp change here; the MassiveTagChanged event
                        // was already raised when the callback queued the object.
                        info.Flags &= ~ObjectTrackingFlags.HasMassiveTagUpdate;
                        info.LastUpdateTime = DateTime.Now;
                    }
                }
            }
            finally
            {
                _listPool.Return(objectsToProcess);
            }
        }

        private void OnObjectRegistered(Object3D obj)
        {
            try
            {
                // Handler exceptions are logged and swallowed, so a faulty ObjectChanged handler
                // cannot abort registration.
                var eventArgs = _eventArgsPool.Get().Set(obj, Object3DChangeType.ObjectRegistered);
                try
                {
                    ObjectChanged?.Invoke(this, eventArgs);
                }
                finally
                {
                    _eventArgsPool.Return(eventArgs);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error triggering object registered event: {ex.Message}");
            }
        }

        private void OnObjectUnregistered(Object3D obj)
        {
            try
            {
                // Handler exceptions are logged and swallowed, so unregistration still returns
                // true.
                var eventArgs = _eventArgsPool.Get().Set(obj, Object3DChangeType.ObjectUnregistered);
                try
                {
                    ObjectChanged?.Invoke(this, eventArgs);
                }
                finally
                {
                    _eventArgsPool.Return(eventArgs);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error triggering object unregistered event: {ex.Message}");
            }
        }
        #endregion
    }

    /// <summary>
    /// Object 3d tracking exception
    /// </summary>
    public class Object3DTrackingException : Exception
    {
        /// <summary>
        /// Holds the uuid of the failing object, or "multiple" for batch operations; it is null
        /// when the message-only constructor is used.
        /// </summary>
        public string ObjectId { get; }

        public Object3DTrackingException(string message) : base(message)
        {
        }

        public Object3DTrackingException(string objectId, string message, Exception innerException) : base(message,
            innerException)
        {
            ObjectId = objectId;
        }
    }
}
