/*
 * Holds the result of building contexts and decides how edits are committed. The build result
 * keeps the contexts, their kinds, the editable counts per kind and the auto-apply limits per
 * kind, and it derives a single root context for the detail view. Its commit mode comes from the
 * policy, which picks batch mode when any counted kind lacks a limit or exceeds it, and automatic
 * mode otherwise.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>提交通道调度结果与类型自动应用规则的只读构建产物。</summary>
    public sealed class PropertyContextBuildResult
    {
        public PropertyContextBuildResult(
            IReadOnlyList<PropertyItem.Context.EntityPropertyListContext> contexts,
            IReadOnlyDictionary<PropertyItem.Context.EntityPropertyListContext, PropertyEntityKind> contextKinds,
            IReadOnlyDictionary<PropertyEntityKind, int> entityCounts,
            IReadOnlyDictionary<PropertyEntityKind, int> autoApplyLimits)
        {
            Contexts = contexts ?? throw new ArgumentNullException(nameof(contexts));
            ContextKinds = contextKinds ?? throw new ArgumentNullException(nameof(contextKinds));
            EntityCounts = entityCounts ?? throw new ArgumentNullException(nameof(entityCounts));
            AutoApplyLimits = autoApplyLimits ?? throw new ArgumentNullException(nameof(autoApplyLimits));
            // With no contexts there is no root, and a single context is the root itself. Three
            // contexts, for example, are wrapped in a new group named 全部(3) with a null ObjectId.
            RootContext = contexts.Count switch
            {
                0 => null,
                1 => contexts[0],
                _ => new PropertyItem.Context.EntitiesPropertyListContext(
                    $"全部({contexts.Count})", 
                    Autodesk.AutoCAD.DatabaseServices.ObjectId.Null, 
                    contexts)
            };
        }

        /// <summary>当前会话的所有根上下文。</summary>
        public IReadOnlyList<PropertyItem.Context.EntityPropertyListContext> Contexts { get; }

        /// <summary>详情视图的根上下文；没有任何上下文时为空。</summary>
        public PropertyItem.Context.EntityPropertyListContext RootContext { get; }

        /// <summary>每个根上下文对应的业务实体类型。</summary>
        public IReadOnlyDictionary<PropertyItem.Context.EntityPropertyListContext, PropertyEntityKind> ContextKinds { get; }

        /// <summary>调度时识别出的业务实体数量。</summary>
        public IReadOnlyDictionary<PropertyEntityKind, int> EntityCounts { get; }

        /// <summary>注册提供者暴露的类型上限（取同类型最小值）。</summary>
        public IReadOnlyDictionary<PropertyEntityKind, int> AutoApplyLimits { get; }
        
        /// <summary>提交通道。</summary>
        public PropertyCommitMode CommitMode => PropertyEditPolicy.DetermineCommitMode(
            EntityCounts,
            AutoApplyLimits);
    }

    /// <summary>决定属性变更进入即时应用还是批量暂存的唯一策略。</summary>
    public static class PropertyEditPolicy
    {
        /// <summary>只要有一种业务类型超过上限或没有上限就进入批量模式。</summary>
        public static PropertyCommitMode DetermineCommitMode(
            IReadOnlyDictionary<PropertyEntityKind, int> entityCounts,
            IReadOnlyDictionary<PropertyEntityKind, int> autoApplyLimits)
        {
            // Every kind counted by the factory also has a limit, because both come from the same
            // providers. A missing limit can only happen with dictionaries built elsewhere.
            if (entityCounts == null) throw new ArgumentNullException(nameof(entityCounts));
            if (autoApplyLimits == null) throw new ArgumentNullException(nameof(autoApplyLimits));

            // With limits {A:20}, counts {A:25} give Batch, because 25 is over 20. Counts {A:20}
            // give Automatic, because a count equal to the limit is allowed. Empty counts, such as
            // a selection of only read-only contexts, also give Automatic.
            foreach (var pair in entityCounts)
            {
                if (!autoApplyLimits.TryGetValue(pair.Key, out var limit) || pair.Value > limit)
                {
                    return PropertyCommitMode.Batch;
                }
            }

            return PropertyCommitMode.Automatic;
        }
    }
}
