/*
 * Collects the vertices of a polygon that is being picked point by point. Non-finite coordinates
 * are rejected, and the last point can be undone. Segments yields the edges to preview with a
 * candidate point, the last of them flagged as the closing edge.
 */
using Alrato.CAD.Kit.Statistics.Quantities.Models;

namespace Alrato.CAD.Kit.Statistics.Quantities.Calculation;

internal sealed class StatisticsPolygonDraft
{
    readonly List<StatisticsPoint> _points = new();
    internal bool CanClose => _points.Count >= 3;
    /// <summary>
    /// A live read-only view that changes as points are added, unlike Snapshot, which copies the
    /// points into a new array.
    /// </summary>
    internal IReadOnlyList<StatisticsPoint> Points => _points.AsReadOnly();
    internal void Add(StatisticsPoint point)
    {
        if (!QuantityRules.Finite(point.X) || !QuantityRules.Finite(point.Y) || !QuantityRules.Finite(point.Z)) throw new ArgumentException("范围顶点必须为有限坐标。");
        _points.Add(point);
    }
    internal void Undo() { if (_points.Count > 0) _points.RemoveAt(_points.Count - 1); }
    internal IReadOnlyList<StatisticsPoint> Snapshot() => Array.AsReadOnly(_points.ToArray());
    /// <summary>
    /// With points A, B, C and candidate P, yields AB, BC, CP and then PA as the closing edge. With
    /// only A, it yields just A to P.
    /// </summary>
    internal IEnumerable<(StatisticsPoint from, StatisticsPoint to, bool close)> Segments(StatisticsPoint candidate)
    {
        for (int i = 1; i < _points.Count; i++) yield return (_points[i - 1], _points[i], false);
        if (_points.Count > 0) yield return (_points[^1], candidate, false);
        if (_points.Count >= 2) yield return (candidate, _points[0], true);
    }
}
