/*
 * Writes one edit session's pending property changes to the drawing in a single transaction. Apply
 * first refuses sessions with validation errors. It then snapshots every property item and locks
 * the document. If the session has changes, it checks that no changed entity sits on an off,
 * frozen or locked layer, and then saves each changed context. Post-save actions run only after
 * the commit succeeds. On any exception before the commit, the snapshots are restored. Both
 * outcomes refresh the session's dirty state, log a structured record and return a result that
 * says whether the transaction was committed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>单次特性提交事务的边界。</summary>
    public sealed class PropertyCommitService : IPropertyCommitService
    {
        private readonly ILogger _logger;

        public PropertyCommitService(ILogger logger = null)
        {
            // With no logger passed in, the global Serilog logger is used.
            _logger = logger ?? Log.Logger;
        }

        /// <summary>对当前编辑会话执行唯一的特性写入事务。</summary>
        public PropertyCommitResult Apply(PropertyEditSession session)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            // Returns before any timing, locking or snapshotting, so the result reports zero
            // elapsed time and no commit.
            if (session.HasValidationErrors)
            {
                var failure = new InvalidOperationException("存在无效的属性输入，请修正后重试。");
                session.ErrorMessage = failure.Message;
                return PropertyCommitResult.Failure(TimeSpan.Zero, failure, false);
            }

            var stopwatch = Stopwatch.StartNew();
            // Read before the commit, because RefreshDirtyState later resets it, and the log
            // should show how many items were pending.
            var dirtyCount = session.DirtyCount;
            var transactionCommitted = false;
            // Snapshots are taken before any Save call, so the catch block can roll the in-memory
            // item values back to what the user saw.
            var snapshots = session.GetAllPropertyItems().Select(item => item.CaptureSnapshot()).ToList();

            try
            {
                var document = session.Document;
                // The document lock is needed to write from the palette. If the transaction is
                // disposed without Commit, its database changes are aborted, so an exception
                // inside this block leaves the drawing unchanged.
                using (document.LockDocument())
                using (var transaction = document.TransactionManager.StartTransaction())
                {
                    if (session.HasChanges)
                    {
                        // Runs before any Save, so a blocked layer throws and aborts the whole
                        // commit instead of part of it.
                        var layerError = GetLayerWriteError(transaction, GetWriteTargetIds(session));
                        if (layerError != null)
                        {
                            throw new InvalidOperationException(layerError);
                        }
                    }

                    var afterSaveActions = new List<IAfterSave>();
                    // Contexts with no changes are skipped. Each Save may return work that must
                    // wait until the database changes are committed.
                    foreach (var context in session.CommitContexts.Where(HasChanges))
                    {
                        afterSaveActions.AddRange(context.Save(transaction));
                    }

                    transaction.Commit();
                    // From here on, a failure must not restore snapshots, because the drawing
                    // already holds the new values.
                    transactionCommitted = true;
                    foreach (var action in afterSaveActions)
                    {
                        // If an after-save action throws, control goes to the catch with
                        // transactionCommitted true, and the result reports failure with a
                        // committed write.
                        action.AfterSave();
                    }

                    // Queues the changed graphics and repaints, so the edits show without a manual
                    // regen.
                    document.TransactionManager.QueueForGraphicsFlush();
                    document.Editor.UpdateScreen();

                    foreach (var item in session.GetAllPropertyItems().Where(item => item.ErrorMessage != null))
                    {
                        item.ErrorMessage = null;
                    }

                    session.ErrorMessage = null;
                    // Called after a successful commit so the saved values count as clean and
                    // DirtyCount drops back.
                    session.RefreshDirtyState();
                    stopwatch.Stop();
                    LogResult(session, dirtyCount, stopwatch.Elapsed, true);
                    return PropertyCommitResult.Success(stopwatch.Elapsed);
                }
            }
            
            catch (System.Exception ex)
            {
                // Restores the items only when nothing reached the database, which keeps the
                // palette and the drawing consistent.
                if (!transactionCommitted)
                {
                    foreach (var snapshot in snapshots)
                    {
                        snapshot.Item.RestoreSnapshot(snapshot);
                    }
                }

                // Shows the exception message, such as the layer error text, to the user through
                // the session.
                session.ErrorMessage = ex.Message;
                session.RefreshDirtyState();
                stopwatch.Stop();
                LogResult(session, dirtyCount, stopwatch.Elapsed, false);
                return PropertyCommitResult.Failure(stopwatch.Elapsed, ex, transactionCommitted);
            }
        }

        /// <summary>收集中间属性项和基础实体的 ObjectId，去重后用于只读与冻结图层检查。</summary>
        private static IReadOnlyList<ObjectId> GetWriteTargetIds(PropertyEditSession session)
        {
            // The set removes duplicates when the same entity is reached through more than one
            // context.
            var targetIds = new HashSet<ObjectId>();

            foreach (var context in session.CommitContexts.Where(HasChanges))
            {
                AddWriteTargetIds(context, targetIds);
            }

            return targetIds.ToList();
        }

        /// <summary>递归收集提交涉及的中间属性项对应真实实体。</summary>
        private static void AddWriteTargetIds(EntityPropertyListContext context, ISet<ObjectId> targetIds)
        {
            // A group context contributes only its children's ids, never its own. The root group
            // built with ObjectId.Null is therefore skipped without a check.
            if (context is EntitiesPropertyListContext compositeContext)
            {
                foreach (var child in compositeContext.Entities)
                {
                    AddWriteTargetIds(child, targetIds);
                }

                return;
            }

            // Erased or invalid ids are left out, because opening them in the transaction would
            // fail.
            if (context.Id.IsValid && !context.Id.IsErased)
            {
                targetIds.Add(context.Id);
            }
        }

        private static string GetLayerWriteError(Transaction transaction, IReadOnlyList<ObjectId> targetIds)
        {
            // Keyed by layer, so several entities on the same layer give one message entry.
            var blockedLayers = new Dictionary<ObjectId, LayerWriteBlock>();

            foreach (var targetId in targetIds.Distinct())
            {
                if (!targetId.IsValid || targetId.IsErased)
                {
                    continue;
                }

                // Objects that are not entities have no layer and are ignored.
                if (!(transaction.GetObject(targetId, OpenMode.ForRead) is Entity entity))
                {
                    continue;
                }

                var layerId = entity.LayerId;
                if (!layerId.IsValid || !(transaction.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord layer))
                {
                    continue;
                }

                // States are collected in a fixed order: off, frozen, locked.
                var blockedStates = new List<string>();
                if (layer.IsOff)
                {
                    blockedStates.Add("关闭");
                }

                if (layer.IsFrozen)
                {
                    blockedStates.Add("冻结");
                }

                if (layer.IsLocked)
                {
                    blockedStates.Add("锁定");
                }

                if (blockedStates.Count == 0)
                {
                    continue;
                }

                if (!blockedLayers.TryGetValue(layerId, out var layerWriteBlock))
                {
                    layerWriteBlock = new LayerWriteBlock(layer.Name);
                    blockedLayers.Add(layerId, layerWriteBlock);
                }

                // Merges states from later entities on the same layer without repeating them.
                foreach (var state in blockedStates.Where(state => !layerWriteBlock.States.Contains(state)))
                {
                    layerWriteBlock.States.Add(state);
                }
            }

            if (blockedLayers.Count == 0)
            {
                return null;
            }

            var blocks = blockedLayers.Values
                .Select(layer => $"“{layer.Name}”（{string.Join("、", layer.States)}）")
                .ToList();

            // With one blocked layer, one state reads as a short phrase. For example, a layer A
            // that is only locked gives 图层“A”已锁定，无法修改。 Two states, off and locked, give 处于关闭、锁定状态.
            // With several layers, the result is one line per layer with its states in
            // parentheses.
            if (blocks.Count == 1)
            {
                var layer = blockedLayers.Values.Single();
                var statePhrase = layer.States.Count == 1 ? $"已{layer.States[0]}" : $"处于{string.Join("、", layer.States)}状态";
                return $"图层“{layer.Name}”{statePhrase}，无法修改。\n请先调整图层状态后重试。";
            }

            return $"以下图层不可写：\n{string.Join("；\n", blocks)}。\n请先调整图层状态后重试。";
        }
        
        /// <summary>
        /// A group counts as changed if it, one of its items or any descendant context has changed.
        /// </summary>
        private static bool HasChanges(EntityPropertyListContext context)
        {
            if (context.IsChanged || context.GetPropertyItems().Any(item => item.IsChanged))
            {
                return true;
            }

            return context is EntitiesPropertyListContext compositeContext &&
                   compositeContext.Entities.Any(HasChanges);
        }

        /// <summary>记录结构化日志。</summary>
        private void LogResult(PropertyEditSession session, int dirtyCount, TimeSpan elapsed, bool succeeded)
        {
            // Formats the entity counts as comma-separated kind:count pairs, for example
            // "A:3,B:1".
            var composition = string.Join(",", session.EntityCounts.Select(pair => $"{pair.Key}:{pair.Value}"));
            if (succeeded)
            {
                _logger.Information(
                    "特性面板提交 Mode={Mode} Entities={Entities} Dirty={Dirty} ElapsedMs={ElapsedMs} Result={Result}",
                    session.CommitMode,
                    composition,
                    dirtyCount,
                    elapsed.TotalMilliseconds,
                    "Succeeded");
            }
            else
            {
                _logger.Error(
                    "特性面板提交 Mode={Mode} Entities={Entities} Dirty={Dirty} ElapsedMs={ElapsedMs} Result={Result}",
                    session.CommitMode,
                    composition,
                    dirtyCount,
                    elapsed.TotalMilliseconds,
                    "Failed");
            }
        }
        
        /// <summary>记录单个提交会话的只读和冻结图层检查结果。</summary>
        private sealed class LayerWriteBlock
        {
            /// <summary>
            /// Holds one blocked layer's name and its distinct blocked states, in order of
            /// discovery.
            /// </summary>
            public LayerWriteBlock(string name)
            {
                Name = name;
            }

            public string Name { get; }

            public List<string> States { get; } = new List<string>();
        }
    }
}
