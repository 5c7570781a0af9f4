/*
 * Plans vertical moves for dimension text whose boxes collide, working only on snapshot data.
 * CreatePlan validates the input, derives a tolerance from coordinate magnitude and text size, and
 * orders the snapshots deterministically. It then sweeps repeatedly: each unlocked text that
 * collided at the start and still collides tries positions from GetCandidates, and the first
 * position clear of every current box is accepted. Accepted moves update the shared positions and
 * boxes dictionaries, so later checks see moved boxes. A final collision pass sets each item's
 * status, and GetCollisions runs the same pairwise check on its own.
 */
using System.Diagnostics;
using Alrato.CAD.Kit.Dimensions.TextAvoidance.Models;

namespace Alrato.CAD.Kit.Dimensions.TextAvoidance.Calculation;

/// <summary>
/// 纯函数尺寸文字避让规划器；不触碰 AutoCAD 数据库对象。
/// </summary>
public static class TextAvoidancePlanner
{
    /// <summary>
    /// Upper bound for options.CandidateLevels. Each level yields two candidates, so a text tries
    /// at most 128 level positions plus one mirror position.
    /// </summary>
    private const int MaximumCandidateLevels = 64;
    /// <summary>
    /// The tolerance is the larger of this fraction of the smallest box height and this epsilon
    /// times the margin times the largest coordinate. For example, with height 2.5 and coordinate
    /// 1e6, the result is about 7.1e-9.
    /// </summary>
    private const double RelativeGeometryTolerance = 1e-9;
    private const double MachineEpsilon = 2.220446049250313E-16;
    private const double PrecisionMargin = 32.0;
    /// <summary>
    /// Pads each candidate step by four tolerances so that neighbouring levels do not count as
    /// touching.
    /// </summary>
    private const double CandidateMargin = 4.0;

    /// <summary>
    /// 根据读取阶段提供的快照计算移动计划。
    /// </summary>
    public static TextAvoidanceResult CreatePlan(
        IReadOnlyList<DimensionTextSnapshot> snapshots,
        TextAvoidanceOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new TextAvoidanceOptions();
        var tolerance = ValidateAndGetTolerance(snapshots, options);
        cancellationToken.ThrowIfCancellationRequested();
        // X, then dimension line Y, then text Y, then key fixes the sweep order regardless of
        // input order. Earlier texts get the first choice of free space.
        var ordered = snapshots
            .OrderBy(s => s.TextPosition.X).ThenBy(s => s.DimensionLineY).ThenBy(s => s.TextPosition.Y).ThenBy(s => s.Key)
            .ToArray();
        var positions = ordered.ToDictionary(s => s.Key, s => s.TextPosition);
        var boxes = ordered.ToDictionary(s => s.Key, s => s.Boxes);
        var initialCollisions = FindCollisions(ordered, boxes, options.MinimumGap, tolerance);
        // Only texts that were in a collision at the start are eligible to move. A text that
        // starts clear stays put.
        var initialKeys = new HashSet<long>(initialCollisions.SelectMany(c => new[] { c.FirstKey, c.SecondKey }));
        var moved = new HashSet<long>();
        var checks = ordered.ToDictionary(s => s.Key, _ => 0);

        // Every pass that sets this flag adds a key to moved, so the loop ends after at most one
        // pass per snapshot plus one.
        bool changed;
        do
        {
            changed = false;
            foreach (var snapshot in ordered)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // HasCollision uses the current boxes, so a text is skipped once its partner has
                // moved away. A text that found no free spot is retried in a later pass after
                // other texts have moved.
                if (snapshot.PreservePosition || moved.Contains(snapshot.Key) || !initialKeys.Contains(snapshot.Key) ||
                    !HasCollision(snapshot.Key, boxes[snapshot.Key], boxes, options.MinimumGap, tolerance))
                    continue;
                foreach (var candidate in GetCandidates(snapshot, options, tolerance))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // GetCandidates can overflow to infinity when the dimension line and level
                    // distance are large.
                    if (!TextBoxGeometry.IsFinite(candidate.X) || !TextBoxGeometry.IsFinite(candidate.Y)) throw new ArgumentOutOfRangeException(nameof(options), "候选范围超出浮点数表达能力。");
                    // Counts every candidate examined for this key, including blocked ones. The
                    // total is reported per item.
                    checks[snapshot.Key]++;
                    // The move is vertical only. The original boxes are shifted by the difference
                    // between the candidate Y and the original text Y.
                    var candidateBoxes = snapshot.Boxes.Select(b => b.Translate(0.0, candidate.Y - snapshot.TextPosition.Y)).ToArray();
                    var blocker = FindBlocker(snapshot.Key, candidateBoxes, boxes, options.MinimumGap, tolerance);
                    if (blocker is { } blockerKey)
                    {
                        TraceCandidate(snapshot.Key, candidate, candidateBoxes, $"blocked by {blockerKey:X}");
                        continue;
                    }
                    TraceCandidate(snapshot.Key, candidate, candidateBoxes, "accepted");
                    positions[snapshot.Key] = candidate;
                    boxes[snapshot.Key] = candidateBoxes;
                    moved.Add(snapshot.Key);
                    changed = true;
                    // Stops at the first free candidate, so the candidate order acts as the order
                    // of preference.
                    break;
                }
            }
        } while (changed);

        // Recomputed on the updated boxes, so a collision is unresolved only if it survives every
        // accepted move.
        var final = FindCollisions(ordered, boxes, options.MinimumGap, tolerance);
        var unresolvedKeys = new HashSet<long>(final.SelectMany(c => new[] { c.FirstKey, c.SecondKey }));
        // Status precedence is Moved, then Unresolved, then Unchanged.
        var items = ordered.OrderBy(s => s.Key).Select(s => new TextAvoidanceItem(
            s.Key,
            moved.Contains(s.Key) ? TextAvoidanceStatus.Moved : unresolvedKeys.Contains(s.Key) ? TextAvoidanceStatus.Unresolved : TextAvoidanceStatus.Unchanged,
            s.TextPosition, positions[s.Key],
            unresolvedKeys.Contains(s.Key) ? s.PreservePosition ? "手动或锁定位置保留，仍有冲突。" : "有限候选已耗尽，保留原位。" : moved.Contains(s.Key) ? "文字框冲突已避让。" : "无需移动。",
            checks[s.Key]));
        return new TextAvoidanceResult(Array.AsReadOnly(items.ToArray()), Array.AsReadOnly(final), tolerance);
    }

    /// <summary>
    /// 计算文字框碰撞；返回按关联键排序的稳定记录。
    /// </summary>
    public static IReadOnlyList<TextCollision> GetCollisions(
        IReadOnlyList<DimensionTextSnapshot> snapshots,
        TextAvoidanceOptions? options = null)
    {
        options ??= new TextAvoidanceOptions();
        var tolerance = ValidateAndGetTolerance(snapshots, options);
        // FindCollisions sorts by key itself, so the input order does not affect the result.
        return Array.AsReadOnly(FindCollisions(snapshots, snapshots.ToDictionary(s => s.Key, s => s.Boxes), options.MinimumGap, tolerance));
    }

    private static IEnumerable<TextPoint> GetCandidates(DimensionTextSnapshot snapshot, TextAvoidanceOptions options, double tolerance)
    {
        var points = snapshot.Boxes.SelectMany(b => b.Corners).ToArray();
        // The height spans all of the snapshot's boxes together, not a single box.
        var height = points.Max(p => p.Y) - points.Min(p => p.Y);
        var offset = snapshot.TextPosition.Y - snapshot.DimensionLineY;
        if (Math.Abs(offset) > tolerance) yield return new TextPoint(snapshot.TextPosition.X, snapshot.DimensionLineY - offset);
        var step = height + options.MinimumGap + CandidateMargin * tolerance;
        var baseDistance = Math.Max(Math.Abs(offset), height / 2.0 + options.MinimumGap);
        // A text lying exactly on the line prefers the positive side.
        var preferredSide = offset < 0 ? -1.0 : 1.0;
        for (var level = 1; level <= options.CandidateLevels; level++)
        {
            var distance = baseDistance + level * step;
            yield return new TextPoint(snapshot.TextPosition.X, snapshot.DimensionLineY + preferredSide * distance);
            yield return new TextPoint(snapshot.TextPosition.X, snapshot.DimensionLineY - preferredSide * distance);
        }
    }

    private static bool HasCollision(long key, IReadOnlyList<TextBox> candidate, IReadOnlyDictionary<long, IReadOnlyList<TextBox>> boxes, double gap, double tolerance)
        => FindBlocker(key, candidate, boxes, gap, tolerance).HasValue;

    private static long? FindBlocker(long key, IReadOnlyList<TextBox> candidate, IReadOnlyDictionary<long, IReadOnlyList<TextBox>> boxes, double gap, double tolerance)
    {
        // Returns the first overlapping other key found. The trace uses it, and HasCollision needs
        // only its presence.
        foreach (var other in boxes)
            if (other.Key != key && candidate.Any(a => other.Value.Any(b => TextBoxGeometry.Intersects(a, b, gap, tolerance))))
                return other.Key;
        return null;
    }

    /// <summary>
    /// Conditional removes calls in non-DEBUG builds, including evaluation of their interpolated
    /// arguments.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceCandidate(long key, TextPoint position, IReadOnlyList<TextBox> boxes, string reason)
        => Debug.WriteLine($"[FsCadDimTextAvoid] candidate key={key:X} position={position} reason={reason} boxes={string.Join(";", boxes)}");

    private static TextCollision[] FindCollisions(IReadOnlyList<DimensionTextSnapshot> snapshots, IReadOnlyDictionary<long, IReadOnlyList<TextBox>> boxes, double gap, double tolerance)
    {
        // Keys are sorted so that each pair is reported once, with FirstKey the smaller key.
        var sorted = snapshots.OrderBy(s => s.Key).ToArray();
        var result = new List<TextCollision>();
        for (var i = 0; i < sorted.Length; i++)
            for (var j = i + 1; j < sorted.Length; j++)
                if (boxes[sorted[i].Key].Any(a => boxes[sorted[j].Key].Any(b => TextBoxGeometry.Intersects(a, b, gap, tolerance))))
                    result.Add(new TextCollision(sorted[i].Key, sorted[j].Key));
        return result.ToArray();
    }

    private static double ValidateAndGetTolerance(IReadOnlyList<DimensionTextSnapshot> snapshots, TextAvoidanceOptions options)
    {
        if (snapshots is null) throw new ArgumentNullException(nameof(snapshots));
        if (!TextBoxGeometry.IsFinite(options.MinimumGap) || options.MinimumGap < 0.0 || options.CandidateLevels < 1 || options.CandidateLevels > MaximumCandidateLevels)
            throw new ArgumentOutOfRangeException(nameof(options), "净距必须非负且有限，候选层数必须为 1—64。");
        // Empty input returns tolerance 0 after the options check but before the element checks.
        // CreatePlan then produces empty results.
        if (snapshots.Count == 0) return 0.0; 
        if (snapshots.Any(s => s is null) || snapshots.Select(s => s.Key).Distinct().Count() != snapshots.Count)
            throw new ArgumentException("快照不能为空且关联键必须唯一。", nameof(snapshots));
        foreach (var snapshot in snapshots)
        {
            if (!TextBoxGeometry.IsFinite(snapshot.TextPosition.X) || !TextBoxGeometry.IsFinite(snapshot.TextPosition.Y) || !TextBoxGeometry.IsFinite(snapshot.DimensionLineY) || snapshot.Boxes.Count == 0)
                throw new ArgumentException("快照必须包含有限定位点、尺寸线和完整文字框。", nameof(snapshots));
            foreach (var box in snapshot.Boxes) TextBoxGeometry.Validate(box);
        }
        var points = snapshots.SelectMany(s => s.Boxes).SelectMany(b => b.Corners).ToArray();
        var maxCoordinate = points.Max(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
        var minBoxHeight = snapshots.SelectMany(s => s.Boxes).Min(b => b.Corners.Max(p => p.Y) - b.Corners.Min(p => p.Y));
        var tolerance = Math.Max(minBoxHeight * RelativeGeometryTolerance, maxCoordinate * MachineEpsilon * PrecisionMargin);
        // Rejects input whose coordinates are so large relative to the smallest text that the
        // tolerance reaches 1/32 of its height. It also rejects a tolerance of zero, as happens
        // with zero-height boxes at the origin.
        if (!TextBoxGeometry.IsFinite(tolerance) || tolerance <= 0.0 || tolerance >= minBoxHeight / PrecisionMargin)
            throw new ArgumentException("坐标数量级与文字尺寸不匹配，无法可靠判断碰撞。", nameof(snapshots));
        return tolerance;
    }
}
