/*
 * Holds the outcome of a crossing-dimension preview. It keeps the database, the current space at
 * construction, read-only copies of source keys, intersections and issues, the plan, the
 * environment and an optional refusal text. Reason takes the first of these that applies: the
 * refusal, a fixed message when any issue exists, or the plan's own reason. CanApply needs no
 * reason, a non-null environment and a plan that can apply.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Dimensions.Common;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Services;

public sealed class CrossingDimensionCreationPreview
{
    internal CrossingDimensionCreationPreview(
        Database database, CrossingDimensionCreationOptions options,
        CreationCurveSourceState[] states, IEnumerable<CrossingIntersection> intersections,
        IEnumerable<CrossingDimensionSourceIssue> issues,
        CrossingDimensionCreationPlan plan, CreationEnvironment environment, string? reason)
    {
        // The current space is captured here, so a later space switch can be detected by comparing
        // against this value.
        Database = database; Space = database.CurrentSpaceId; Options = options; States = states;
        SourceKeys = Array.AsReadOnly(states.Select(state => state.Key).ToArray());
        Intersections = Array.AsReadOnly(intersections.ToArray());
        Issues = Array.AsReadOnly(issues.ToArray());
        Plan = plan;
        Environment = environment;
        Refusal = reason;
    }

    internal Database Database { get; }
    internal ObjectId Space { get; }
    public CrossingDimensionCreationOptions Options { get; }
    public IReadOnlyList<string> SourceKeys { get; }
    public IReadOnlyList<CrossingIntersection> Intersections { get; }
    public IReadOnlyList<CrossingDimensionSourceIssue> Issues { get; }
    public CrossingDimensionCreationPlan Plan { get; }
    internal CreationCurveSourceState[] States { get; }
    internal CreationEnvironment Environment { get; }
    private string? Refusal { get; }
    /// <summary>
    /// Environment may be null here, so the names fall back to null and LayerOff falls back to
    /// false.
    /// </summary>
    public string? StyleName => Environment?.StyleName;
    public string? LayerName => Environment?.LayerName;
    public bool LayerOff => Environment?.LayerOff ?? false;
    /// <summary>
    /// A single issue blocks the whole batch, since partial creation is never offered.
    /// </summary>
    public string? Reason => Refusal ?? (Issues.Count > 0
        ? "存在不支持、读取失败或连续重合来源，不能部分创建。"
        : Plan.Reason);
    public bool CanApply => Reason is null && Environment is not null && Plan.CanApply;
}
