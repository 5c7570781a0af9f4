/*
 * Holds the outcome of a merge preview: the database, space, options, an optional plan, a list of
 * issues and snapshots keyed by string. The constructor copies the issues into a read-only array
 * and the snapshots into a new ordinal-keyed dictionary. Later changes to the caller's collections
 * therefore do not reach the preview. A companion record reports the created id, the deleted count
 * and whether the work was committed.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Dimensions.Chain.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Alrato.CAD.Kit.Dimensions.Chain.Services;

public sealed class DimensionChainMergePreview
{
    internal DimensionChainMergePreview(Database database, ObjectId space,
        DimensionChainMergeOptions options, DimensionChainMergePlan? plan,
        IEnumerable<DimensionChainMergeIssue> issues,
        IDictionary<string, DimensionChainCadSnapshot> snapshots)
    {
        Database = database;
        SpaceId = space;
        Options = options;
        Plan = plan;
        Issues = Array.AsReadOnly(issues.ToArray());
        // The ordinal comparer makes key lookups case- and culture-sensitive, whatever comparer
        // the source dictionary used.
        Snapshots = new ReadOnlyDictionary<string, DimensionChainCadSnapshot>(
            new Dictionary<string, DimensionChainCadSnapshot>(snapshots, StringComparer.Ordinal));
    }

    /// <summary>生成的计划；只可在 <see cref="CanApply"/> 为真时使用。</summary>
    public DimensionChainMergePlan? Plan { get; }
    /// <summary>不可变的问题清单。</summary>
    public IReadOnlyList<DimensionChainMergeIssue> Issues { get; }
    /// <summary>是否满足应用的最后一段对象存在性前置检查之外的条件。</summary>
    public bool CanApply => Plan is not null && Issues.Count == 0;
    /// <summary>
    /// These members are internal, so only this assembly can read them.
    /// </summary>
    internal Database Database { get; }
    internal ObjectId SpaceId { get; }
    internal DimensionChainMergeOptions Options { get; }
    internal IReadOnlyDictionary<string, DimensionChainCadSnapshot> Snapshots { get; }
}

/// <summary>不可变结果。</summary>
public sealed record DimensionChainMergeResult(ObjectId CreatedId, int DeletedCount, bool Committed);
