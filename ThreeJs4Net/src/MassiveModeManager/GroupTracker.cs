/*
 * Follows a tree of Group objects. RegisterGroup attaches three handlers to a group and recurses
 * into child groups, and child-added and child-removed notifications then register or unregister
 * subgroups as the tree changes. Transform updates happen in two steps: CheckUpdates queues
 * tracked groups whose matrixWorldNeedsUpdate is set, and ProcessPendingUpdates clears that flag
 * and raises TransformChanged. A massive-tag change sets the flag on its target, so it is picked
 * up by the next CheckUpdates. Registration, unregistration and child changes are reported through
 * GroupChanged, and Clear or Dispose detach every handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// 组追踪器，管理 Group 层级结构和变化
    /// </summary>
    public class GroupTracker : IDisposable
    {
        /// <summary>
        /// Keeps the exact delegate instances attached to each group, because removal needs the
        /// same delegates; the lambdas created in RegisterGroup cannot be rebuilt later.
        /// ContainsKey on this map is also the check that a group is already registered.
        /// </summary>
        private readonly Dictionary<Group, (EventHandler childAdd, EventHandler childRemove, EventHandler massiveTagChange)> _groupListeners = new ();
        private readonly HashSet<Group> _trackedGroups = new HashSet<Group>();
        /// <summary>
        /// A set, so a group flagged by several CheckUpdates calls is processed once per
        /// ProcessPendingUpdates.
        /// </summary>
        private readonly HashSet<Group> _pendingUpdates = new HashSet<Group>();
        private bool _disposed = false;
        // 添加公共属性
        public int TrackedGroupCount
        {
            get
            {
                return _trackedGroups.Count;
            }
        }

        public int PendingUpdateCount
        {
            get
            {
                return _pendingUpdates.Count;
            }
        }

        public event EventHandler<GroupChangeEventArgs> GroupChanged;
        /// <summary>
        /// Unwraps the child from the event's value, ignores values that are not Object3D, and logs
        /// any exception to the console instead of letting it reach the group's event dispatch.
        /// </summary>
        private void OnChildAddedEvent(Group parent, EventArgs eventArgs)
        {
            try
            {
                if (eventArgs.value is Object3D child)
                    OnChildAdded(parent, child);
            }
            catch (Exception ex)
            {
                // 避免事件处理异常影响主流程
                System.Console.WriteLine($"Error handling child added event: {ex.Message}");
            }
        }

        // 添加安全的事件处理方法
        private void OnChildRemovedEvent(Group parent, EventArgs eventArgs)
        {
            try
            {
                if (eventArgs.value is Object3D child)
                    OnChildRemoved(parent, child);
            }
            catch (Exception ex)
            {
                // 避免事件处理异常影响主流程
                System.Console.WriteLine($"Error handling child removed event: {ex.Message}");
            }
        }
        /// <summary>
        /// 注册一个组进行监听
        /// </summary>
        /// <param name="group">要注册的组</param>
        public void RegisterGroup(Group group)
        {
            // Unlike UnregisterGroup, which returns silently, registering after disposal throws.
            if (_disposed)
                throw new ObjectDisposedException(nameof(GroupTracker));
            
            if (group == null)
                throw new ArgumentNullException(nameof(group));

            // Skipping known groups makes repeated registration a no-op and stops the recursion
            // from visiting a group twice.
            if (_groupListeners.ContainsKey(group))
                return; // 已经注册过了
            try
            {
                // 使用lambda表达式包装事件处理方法
                EventHandler childAddHandler = (e) => OnChildAddedEvent(group, e);
                EventHandler childRemoveHandler = (e) => OnChildRemovedEvent(group, e);
                // Marks the event's target for a world-matrix update; it only reaches the pending
                // set if that target is a tracked group when CheckUpdates next runs.
                EventHandler massiveTagChangeHandler = (sender) =>
                {
                    (sender.target as Object3D).matrixWorldNeedsUpdate = true;
                };

                // 添加监听器
                group.OnChildAdded(childAddHandler);
                group.OnChildRemoved(childRemoveHandler);
                group.OnMassiveTagChange(massiveTagChangeHandler);

                // 保存监听器引用以便后续移除
                _groupListeners[group] = (childAddHandler, childRemoveHandler, massiveTagChangeHandler);

                // 添加到追踪列表
                _trackedGroups.Add(group);

                // 递归注册所有子组
                RegisterChildGroups(group);

                // 触发注册事件
                OnGroupRegistered(group);

            }
            catch (Exception e)
            {
                // Failures in child groups are logged by RegisterChildGroups and never reach this
                // catch; only failures for this group itself are wrapped here.
                throw new GroupHierarchyException(group.uuid ?? "unknown", $"Failed to register group: {e.Message}", e);
            }
            
        }

        /// <summary>
        /// 注销一个组
        /// </summary>
        /// <param name="group">要注销的组</param>
        public void UnregisterGroup(Group group)
        {
            // Null, disposed and never-registered groups are ignored without error.
            if (_disposed || group == null)
                return;

            if (!_groupListeners.ContainsKey(group))
                return; // 没有注册过

            try
            {
                // 递归注销所有子组
                UnregisterChildGroups(group);

                // 移除监听器
                var (childAddHandler, childRemoveHandler, massiveTagChangeHandler) = _groupListeners[group];
                group.RemoveChildAddedListener(childAddHandler);
                group.RemoveChildRemovedListener(childRemoveHandler);
                group.RemoveMassiveTagChange(massiveTagChangeHandler);

                // 从字典中移除
                _groupListeners.Remove(group);

                // 从追踪列表中移除
                _trackedGroups.Remove(group);
                // Also drops any queued update, so a removed group never gets a TransformChanged
                // after it has left.
                _pendingUpdates.Remove(group);

                // 触发注销事件
                OnGroupUnregistered(group);
            }
            catch (Exception ex)
            {
                // 避免异常影响主流程
                System.Console.WriteLine($"Error unregistering group {group.uuid}: {ex.Message}");
            }
        }

        /// <summary>
        /// 检查所有组的更新状态
        /// </summary>
        public void CheckUpdates()
        {
            if (_disposed)
                return;

            try
            {
                // Works on a snapshot of the tracked set, so changes made during the loop do not
                // disturb it. The flag is not cleared here; calling this twice before processing
                // queues each group once.
                var groupsToCheck = _trackedGroups.ToList();
                foreach (var group in groupsToCheck)
                {
                    if (group.matrixWorldNeedsUpdate)
                    {
                        MarkForUpdate(group);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GroupHierarchyException("multiple", $"Failed to check updates: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理待处理的更新
        /// </summary>
        public void ProcessPendingUpdates()
        {
            if (_disposed)
                return;

            try
            {
                // The set is copied and emptied before the handlers run, so groups queued while
                // they run wait for the next call.
                var pendingGroups = _pendingUpdates.ToList();
                _pendingUpdates.Clear();

                foreach (var group in pendingGroups)
                {
                    ProcessGroupUpdate(group);
                }
            }
            catch (Exception ex)
            {
                throw new GroupHierarchyException("multiple", $"Failed to process pending updates: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 检查一个组是否被追踪
        /// </summary>
        /// <param name="group">要检查的组</param>
        /// <returns>是否被追踪</returns>
        public bool IsGroupTracked(Group group)
        {
            // Returns false after disposal and for null, even if the set still held the group.
            return !_disposed && group != null && _trackedGroups.Contains(group);
        }

        /// <summary>
        /// 获取所有被追踪的组
        /// </summary>
        /// <returns>被追踪的组列表</returns>
        public List<Group> GetTrackedGroups()
        {
            // Returns a copy, so callers can change the list without affecting tracking.
            return _disposed ? new List<Group>() : new List<Group>(_trackedGroups);
        }

        /// <summary>
        /// 清空所有追踪的组
        /// </summary>
        public void Clear()
        {
            if (_disposed)
                return;

            try
            {
                // Snapshot needed because UnregisterGroup removes entries; when a parent is
                // unregistered, its child groups leave with it, and their own turn in this loop
                // hits the not-registered early return.
                var groupsToUnregister = _trackedGroups.ToList();
                foreach (var group in groupsToUnregister)
                {
                    UnregisterGroup(group);
                }
                _pendingUpdates.Clear();
            }
            catch (Exception ex)
            {
                throw new GroupHierarchyException("multiple", $"Failed to clear group tracker: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// A child group added later is registered together with its own subtree; the add event
        /// fires for any child, group or not.
        /// </summary>
        private void OnChildAdded(Group parent, Object3D child)
        {
            try
            {
                // 如果添加的是组，也要注册它
                if (child is Group childGroup)
                {
                    RegisterGroup(childGroup);
                }

                // 触发组变化事件
                GroupChanged?.Invoke(this, new GroupChangeEventArgs
                {
                    Group = parent,
                    Child = child,
                    ChangeType = GroupChangeType.ChildAdded
                });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling child added: {ex.Message}");
            }
        }

        /// <summary>
        /// A removed child group and its subtree are unregistered before the removal is reported.
        /// </summary>
        private void OnChildRemoved(Group parent, Object3D child)
        {
            try
            {
                // 如果移除的是组，也要注销它
                if (child is Group childGroup)
                {
                    UnregisterGroup(childGroup);
                }

                // 触发组变化事件
                GroupChanged?.Invoke(this, new GroupChangeEventArgs
                {
                    Group = parent,
                    Child = child,
                    ChangeType = GroupChangeType.ChildRemoved
                });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error handling child removed: {ex.Message}");
            }
        }


        /// <summary>
        /// 标记一个组需要更新
        /// </summary>
        /// <param name="group">需要更新的组</param>
        private void MarkForUpdate(Group group)
        {
            if (!_disposed && group != null)
            {
                _pendingUpdates.Add(group);
            }
        }

        /// <summary>
        /// 处理单个组的更新
        /// </summary>
        /// <param name="group">要处理的组</param>
        private void ProcessGroupUpdate(Group group)
        {
            try
            {
                // 清除更新标记
                group.matrixWorldNeedsUpdate = false;

                // 触发变换变化事件
                GroupChanged?.Invoke(this, new GroupChangeEventArgs
                {
                    Group = group,
                    ChangeType = GroupChangeType.TransformChanged
                });
            }
            catch (Exception ex)
            {
                // Handler exceptions are logged here, so ProcessPendingUpdates continues with the
                // remaining groups.
                System.Console.WriteLine($"Error processing group update: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归注册子组
        /// </summary>
        /// <param name="parent">父组</param>
        private void RegisterChildGroups(Group parent)
        {
            try
            {
                foreach (var child in parent.children)
                {
                    if (child is Group childGroup)
                    {
                        RegisterGroup(childGroup);
                    }
                }
            }
            catch (Exception ex)
            {
                // Child failures, including GroupHierarchyException from a nested RegisterGroup,
                // stop at this catch and are logged, so the parent stays registered.
                System.Console.WriteLine($"Error registering child groups: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归注销子组
        /// </summary>
        /// <param name="parent">父组</param>
        private void UnregisterChildGroups(Group parent)
        {
            try
            {
                // Iterates a copy of the children list.
                var children = parent.children.ToList(); // 复制列表，避免在迭代时修改
                foreach (var child in children)
                {
                    if (child is Group childGroup)
                    {
                        UnregisterGroup(childGroup);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"Error unregistering child groups: {ex.Message}");
            }
        }

        /// <summary>
        /// 递归收集 Mesh
        /// </summary>
        /// <param name="obj">当前对象</param>
        /// <param name="meshes">收集到的 Mesh 列表</param>
        private void CollectMeshesRecursive(Object3D obj, List<Mesh> meshes)
        {
            // Walks down through Group children only; the children of a Mesh and any other
            // Object3D type are not visited.
            if (obj is Mesh mesh)
            {
                meshes.Add(mesh);
            }
            else if (obj is Group group)
            {
                foreach (var child in group.children)
                {
                    CollectMeshesRecursive(child, meshes);
                }
            }
        }

        private void OnGroupRegistered(Group group)
        {
            GroupChanged?.Invoke(this, new GroupChangeEventArgs
            {
                Group = group,
                ChangeType = GroupChangeType.GroupRegistered
            });
        }

        private void OnGroupUnregistered(Group group)
        {
            GroupChanged?.Invoke(this, new GroupChangeEventArgs
            {
                Group = group,
                ChangeType = GroupChangeType.GroupUnregistered
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                // Clear must run before _disposed is set, because Clear does nothing once the
                // tracker is disposed.
                Clear();
                _disposed = true;
            }
        }

        ~GroupTracker()
        {
            // The finalizer passes false, which does no work; handlers are only detached by an
            // explicit Dispose.
            Dispose(false);
        }
    }



}
