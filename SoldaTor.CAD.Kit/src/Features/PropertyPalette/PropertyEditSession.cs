/*
 * Holds the state of one property edit over a set of AutoCAD object IDs. The constructor copies
 * the build result's counts, limits and commit mode, then groups its contexts by entity kind to
 * decide what the palette shows and commits. One kind means the single root context is both the
 * view list and the commit list, while several kinds produce one composite lane per kind.
 * GetAllPropertyItems walks every entity context and commit context with their nested children and
 * sub-items. RefreshDirtyState and HasValidationErrors read that walk, so they reflect item state
 * only at the moment they are called or read.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;
using SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// 表示一次属性编辑会话。
    /// </summary>
    public sealed partial class PropertyEditSession : ObservableObject
    {
        /// <summary>
        /// Flat list of per-entity contexts from the build result; GetAllPropertyItems walks it
        /// alongside CommitContexts so every entity's items are reached even when the commit roots
        /// are lanes.
        /// </summary>
        private readonly IReadOnlyList<EntityPropertyListContext> _entityContexts;

        [ObservableProperty]
        private EntityPropertyListContext _selectedContext;

        [ObservableProperty]
        private int _dirtyCount;

        [ObservableProperty]
        private bool _hasPendingSelection;

        [ObservableProperty]
        private string _errorMessage;

        /// <summary>
        /// 初始化属性编辑会话。
        /// </summary>
        public PropertyEditSession(
            Document document,
            IReadOnlyList<ObjectId> targetIds,
            PropertyContextBuildResult buildResult)
            : this(document, targetIds, buildResult, new PropertyPaletteTextOptions())
        {
        }

        /// <summary>
        /// 初始化属性编辑会话。
        /// </summary>
        public PropertyEditSession(
            Document document,
            IReadOnlyList<ObjectId> targetIds,
            PropertyContextBuildResult buildResult,
            PropertyPaletteTextOptions textOptions)
        {
            Document = document ?? throw new System.ArgumentNullException(nameof(document));
            // Copied into a new list, so later changes to the caller's list do not alter the IDs
            // this session recorded.
            TargetIds = (targetIds ?? throw new System.ArgumentNullException(nameof(targetIds))).ToList();
            if (buildResult == null)
            {
                throw new System.ArgumentNullException(nameof(buildResult));
            }

            if (textOptions == null)
            {
                throw new System.ArgumentNullException(nameof(textOptions));
            }

            EntityCounts = buildResult.EntityCounts;
            AutoApplyLimits = buildResult.AutoApplyLimits;
            CommitMode = buildResult.CommitMode;
            _entityContexts = buildResult.Contexts;

            // Each context's kind is looked up in ContextKinds. LINQ GroupBy yields groups in
            // first-seen order, which sets the lane order and therefore which lane is selected
            // first.
            var kindGroups = buildResult.Contexts
                .GroupBy(context => buildResult.ContextKinds[context])
                .ToList();
            IsHeterogeneous = kindGroups.Count > 1;

            // With zero contexts there are no groups, so the lane branch runs with no lanes:
            // ViewContexts is empty, SelectedContext ends up null and the summary reports a count
            // of 0.
            if (kindGroups.Count == 1)
            {
                var kindGroup = kindGroups[0];
                CommitContexts = new[] { buildResult.RootContext };
                ViewContexts = new[] { buildResult.RootContext };
                // For example, one panel gives that entity's TypeName, while three panels give the
                // kind's display name followed by the count 3.
                Summary = kindGroup.Count() == 1
                    ? kindGroup.First().TypeName
                    : $"{kindGroup.Key.GetDisplayName()} · {kindGroup.Count()} 个";
            }
            else
            {
                // Each lane is a composite context labelled by kind and count, with ObjectId.Null
                // as its ID, wrapping that kind's entity contexts. For example, a panel plus two
                // axis lines give two lanes, the second labelled with the axis-line name and 2.
                var laneContexts = new List<EntityPropertyListContext>();
                foreach (var kindGroup in kindGroups)
                {
                    var contexts = kindGroup.ToList();
                    laneContexts.Add(new EntitiesPropertyListContext(
                        $"{kindGroup.Key.GetDisplayName()} · {contexts.Count} 个",
                        ObjectId.Null,
                        contexts));
                }

                ViewContexts = laneContexts;
                CommitContexts = laneContexts;
                Summary = textOptions.GetMultiSelectionSummary(buildResult.Contexts.Count);
            }
            // Picks the first lane or the root context; this is null when there are no view
            // contexts.
            SelectedContext = ViewContexts.FirstOrDefault();
            // Seeds DirtyCount and raises the derived-property notifications once the context
            // lists are in place.
            RefreshDirtyState();
        }

        /// <summary>
        /// 获取进入面板时记录的实体 ID。
        /// </summary>
        public IReadOnlyList<ObjectId> TargetIds { get; }

        /// <summary>
        /// 获取属性所属的 AutoCAD 文档。
        /// </summary>
        public Document Document { get; }

        /// <summary>
        /// 获取选中集合中各实体类型的数量。
        /// </summary>
        public IReadOnlyDictionary<PropertyEntityKind, int> EntityCounts { get; }

        /// <summary>
        /// 获取组合属性列表的独立属性自动提交数量上限。
        /// </summary>
        public IReadOnlyDictionary<PropertyEntityKind, int> AutoApplyLimits { get; }

        /// <summary>
        /// 获取当前会话使用的属性提交模式。
        /// </summary>
        public PropertyCommitMode CommitMode { get; }

        /// <summary>
        /// 获取是否存在构件类型泳道。
        /// </summary>
        public bool IsHeterogeneous { get; }

        /// <summary>
        /// 获取同类或混选属性集合摘要。
        /// </summary>
        public string Summary { get; }

        /// <summary>
        /// 获取属性面板显示的根属性列表。
        /// </summary>
        public IReadOnlyList<EntityPropertyListContext> ViewContexts { get; }

        /// <summary>
        /// 获取属性提交时使用的根属性列表。
        /// </summary>
        public IReadOnlyList<EntityPropertyListContext> CommitContexts { get; }

        /// <summary>
        /// 获取当前会话是否使用批量提交模式。
        /// </summary>
        public bool IsBatchMode => CommitMode == PropertyCommitMode.Batch;

        /// <summary>
        /// 获取是否存在待提交变更。
        /// </summary>
        public bool HasChanges => DirtyCount > 0;

        /// <summary>
        /// 获取视图中是否存在校验异常。
        /// </summary>
        public bool HasValidationErrors
            => GetAllPropertyItems().Any(item => item.HasValidationError);

        /// <summary>
        /// 获取视图及提交根属性列表中的所有属性项。
        /// </summary>
        public IReadOnlyList<EntityPropertyItem> GetAllPropertyItems()
        {
            // Both items and visited contexts are kept in sets. This stops a context or item from
            // being collected twice when it is reachable from both the entity list and a lane or
            // root.
            var items = new HashSet<EntityPropertyItem>();
            var contexts = new HashSet<EntityPropertyListContext>();
            foreach (var context in _entityContexts)
            {
                AddContext(context, contexts, items);
            }

            foreach (var context in CommitContexts)
            {
                AddContext(context, contexts, items);
            }

            return items.ToList();
        }

        /// <summary>
        /// 重新统计待提交变更数量。
        /// </summary>
        public void RefreshDirtyState()
        {
            // DirtyCount is an observable field, but HasChanges and HasValidationErrors are
            // computed. They need explicit notifications here so that bound views update.
            DirtyCount = GetAllPropertyItems().Count(item => item.IsChanged);
            OnPropertyChanged(nameof(HasChanges));
            OnPropertyChanged(nameof(HasValidationErrors));
        }

        private static void AddContext(
            EntityPropertyListContext context,
            ISet<EntityPropertyListContext> contexts,
            ISet<EntityPropertyItem> items)
        {
            // A context that was already visited returns at once, which also ends the recursion
            // when a child is shared between composites.
            if (!contexts.Add(context))
            {
                return;
            }

            foreach (var item in context.GetPropertyItems())
            {
                AddItem(item, items);
            }

            // Only composite contexts have children, and their entities are walked recursively
            // after the composite's own items.
            if (context is EntitiesPropertyListContext compositeContext)
            {
                foreach (var childContext in compositeContext.Entities)
                {
                    AddContext(childContext, contexts, items);
                }
            }
        }

        private static void AddItem(EntityPropertyItem item, ISet<EntityPropertyItem> items)
        {
            // A failed Add means the item and its sub-items were already collected; a null
            // SubItems ends that branch.
            if (!items.Add(item) || item.SubItems == null)
            {
                return;
            }

            foreach (var subItem in item.SubItems)
            {
                AddItem(subItem, items);
            }
        }
    }
}
