/*
 * Holds what Analyze captured: the source database, the current space id, the summary, the plan,
 * and the reference, definition and entity bindings that Apply revalidates. Only Summary is
 * public; the constructor and all other members are internal.
 */
using System.Collections.Generic;
using Alrato.CAD.Kit.Blocks.AppearanceNormalization.Models;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Blocks.AppearanceNormalization.Services;

/// <summary>用户复核的只读预览；仅用于把相同的选择和修改计划交给应用阶段，重新校验后再提交。</summary>
public sealed class BlockAppearancePreview
{
    internal BlockAppearancePreview(
        AcDb.Database database,
        AcDb.ObjectId currentSpace,
        BlockAppearanceSummary summary,
        BlockAppearancePlan plan,
        IReadOnlyList<BlockAppearanceReferenceBinding> references,
        IReadOnlyList<BlockAppearanceDefinitionBinding> definitions,
        IReadOnlyDictionary<int, BlockAppearanceEntityBinding> entities)
    {
        SourceDatabase = database;
        CurrentSpace = currentSpace;
        Summary = summary;
        Plan = plan;
        References = references;
        Definitions = definitions;
        Entities = entities;
    }
    public BlockAppearanceSummary Summary { get; }
    /// <summary>
    /// Apply compares this with its database argument by unmanaged pointer and throws
    /// ArgumentException on a mismatch.
    /// </summary>
    internal AcDb.Database SourceDatabase { get; }
    internal AcDb.ObjectId CurrentSpace { get; }
    internal BlockAppearancePlan Plan { get; }
    internal IReadOnlyList<BlockAppearanceReferenceBinding> References { get; }
    internal IReadOnlyList<BlockAppearanceDefinitionBinding> Definitions { get; }
    internal IReadOnlyDictionary<int, BlockAppearanceEntityBinding> Entities { get; }
}
