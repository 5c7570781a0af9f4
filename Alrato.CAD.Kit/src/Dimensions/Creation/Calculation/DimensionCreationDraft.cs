/*
 * Collects the measurement points for one dimension while it is being created, and keeps a
 * placement that is checked against them. Each input is checked first, and every change is checked
 * by a trial `DimensionCreationPlanner.Build`. An input that would make the plan fail is rolled
 * back, so the accepted points and the `Options` always form an applicable plan. The options are
 * validated once in the constructor and are afterwards replaced only by `TryPlace` and `Back`.
 */
namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation;

/// <summary>语义测量点序列及其完整的不可变预览。</summary>
public sealed class DimensionCreationDraft
{
    /// <summary>
    /// Created once in the constructor as a live read-only wrapper over `_points`, so `Points`
    /// shows later additions and removals without copying.
    /// </summary>
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<Models.CreationPoint> _view;
    private readonly System.Collections.Generic.List<Models.CreationPoint> _points = new();

    /// <summary>选项必须先通过完整校验。</summary>
    public DimensionCreationDraft(Models.DimensionCreationOptions options)
    {
        Options = options ?? throw new System.ArgumentNullException(nameof(options));
        var error = DimensionCreationPlanner.ValidateOptions(options); if (error != null) throw new System.ArgumentException(error, nameof(options));
        _view = _points.AsReadOnly();
    }

    /// <summary>已接受的有序测量点。</summary>
    public System.Collections.Generic.IReadOnlyList<Models.CreationPoint> Points => _view;
    /// <summary>当前工作平面和定位方向；后续看到的点都对这些快照进行计算。</summary>
    public Models.DimensionCreationOptions Options { get; private set; }

    /// <summary>完整校验并提交一个测量点。</summary>
    public bool TryAdd(Models.CreationPoint point, out string? reason)
    {
        reason = null;
        // A point counts as on the plane when its local Z is within `LengthTolerance`; for
        // example, with a tolerance of 0.001, a point at local Z 0.0005 is accepted.
        if (!point.IsFinite || System.Math.Abs(Options.Frame.ToLocal(point).Z) > Options.LengthTolerance) { reason = "点不在工作平面内或不是有限坐标。"; return false; }
        // In Projection mode a point is a duplicate if it is near any stored point. In other modes
        // it is a duplicate only if it is near the previous point, so the path may come back to an
        // earlier point.
        if (_points.Count > 0 && (Options.Mode == Models.DimensionCreationMode.Projection ? _points.Exists(existing => existing.DistanceTo(point) <= Options.LengthTolerance) : _points[^1].DistanceTo(point) <= Options.LengthTolerance)) { reason = "重复点已忽略。"; return false; }
        _points.Add(point);
        // The new point serves as a trial placement so the build gets past the missing-placement
        // check. This tests the point set itself, and `Options` is left unchanged.
        if (_points.Count >= 2) { var candidate = DimensionCreationPlanner.Build(_points, Options with { Placement = point }); if (!candidate.CanApply) { _points.RemoveAt(_points.Count - 1); reason = candidate.Reason; return false; } }
        return true;
    }

    /// <summary>将当前暂存尺寸线放在所提供的平面点（放置点不会加入测量点）。</summary>
    public bool TryPlace(Models.CreationPoint point, out string? reason)
    {
        var next = Options with { Placement = point }; var plan = DimensionCreationPlanner.Build(_points, next); reason = plan.Reason;
        // `Options` is replaced only when the plan applies, so a rejected placement keeps the
        // previous one.
        if (!plan.CanApply) return false; Options = next; return true;
    }

    /// <summary>删除最近一次输入；降到两个点以下时失效当前候选放置。</summary>
    public bool Back() { if (_points.Count == 0) return false; _points.RemoveAt(_points.Count - 1); if (_points.Count < 2) Options = Options with { Placement = null }; return true; }
}
