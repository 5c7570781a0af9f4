/*
 * Builds previews of curve edits on top-level Line, Arc, Circle, Ellipse, Spline and Polyline
 * entities in the current space, and commits a preview later in one transaction. The edits are:
 * breaking at mutual intersections, spline-to-arc polyline, chord tessellation, unfolding,
 * multi-level offsets, Z reset and XY projection. Each Analyze method validates the database,
 * opens a transaction it never commits, reads sources through ReadCurve, records them with
 * AddInput and adds unsaved result curves through AddOutput; on any exception it disposes the
 * preview and rethrows. Apply opens a new transaction, rechecks the recorded input state many
 * times, appends clones of the outputs with copied source metadata, optionally erases sources, and
 * commits only if every check passes. Breaking turns sources into edges, intersects every edge
 * pair, converts hits to distances along each source and passes them to CurveStationCalculator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Curves.Common;
using Alrato.CAD.Kit.Curves.Tools.Calculation;
using Alrato.CAD.Kit.Curves.Tools.Models;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Runtime.Entities;
using Trace = System.Diagnostics.Trace;

namespace Alrato.CAD.Kit.Curves.Tools.Services;

/// <summary>
/// Holds no instance state; the constants below are the only class-level data, so calls on one
/// instance do not affect each other.
/// </summary>
public sealed class CurveToolsService
{
    /// <summary>
    /// Caps the edges gathered across all sources in AnalyzeBreaks, and the pieces per spline;
    /// pairwise testing is quadratic, so 10000 edges already means about 50 million pair checks.
    /// </summary>
    private const int MaximumBreakEdges = 10000;
    /// <summary>
    /// Caps vertices in any produced polyline: checked per vertex in AddVertex, per arc division
    /// count in Tessellate and on the result of spline conversion.
    /// </summary>
    private const int MaximumOutputVertices = 100_000;
    /// <summary>
    /// Relative roundoff factor; the code multiplies it by a length, parameter or coordinate
    /// magnitude to get an absolute tolerance, or uses it directly when comparing unit vectors. For
    /// a curve of length 1000, NormalizeCuts merges cuts closer than about 2.84e-11.
    /// </summary>
    private const double PlaneRoundoff = 2.842170943040401e-14;
    /// <summary>
    /// Upper bound on the number of signed distances AnalyzeOffsets accepts in one call.
    /// </summary>
    internal const int MaximumOffsetLevels = 100;
    /// <summary>
    /// Depth bound on the recursive halving in AddSplineBreakEdges.Visit; a branch still not
    /// provably monotone at this depth aborts the whole break analysis.
    /// </summary>
    private const int MaximumSplineSplitDepth = 64;
    /// <summary>
    /// One temporary piece of a source curve used for intersection; Geometry is owned by
    /// AnalyzeBreaks and disposed in its finally block. StartDistance is the source distance at the
    /// piece start, Index and Count place it among its source's pieces for AreAdjacent, and the
    /// source parameter range is set only for spline pieces.
    /// </summary>
    private sealed record BreakEdge(Curve Geometry, ObjectId Source, double StartDistance, int Index, int Count,
        bool SourceClosed, double? SourceParameterStart = null, double? SourceParameterEnd = null);

    /// <summary>
    /// Cuts every listed curve wherever it meets another listed curve or itself, and returns the
    /// remaining fragments as outputs. Opening is handed to CurveStationCalculator.BreakRanges;
    /// geometricTolerance pads bounding boxes, verifies spline pieces and matches split results,
    /// and must be positive if any source is a spline.
    /// </summary>
    public CurveToolsPreview AnalyzeBreaks(
        Database database,
        IEnumerable<ObjectId> sourceIds,
        double opening,
        bool deleteSources = false,
        CancellationToken cancellationToken = default,
        double geometricTolerance = 0)
    {
        ValidateDatabase(database);
        if (sourceIds is null)
        {
            throw new ArgumentNullException(nameof(sourceIds));
        }
        if (!Finite(opening) || opening < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(opening));
        }
        if (!Finite(geometricTolerance) || geometricTolerance < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(geometricTolerance));
        }
        // Duplicate ids are removed so a curve is not read twice and the ToDictionary calls below
        // get unique keys.
        var sources = sourceIds.Distinct().ToArray();
        if (sources.Length == 0)
        {
            throw new ArgumentException("请提供需要打断的曲线。");
        }
        // Created before the try so the catch can dispose it; G17 keeps the recorded values exact.
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSources,
            $"连续打断；交点两侧各移除 {opening / 2:G17} 图纸长度，几何核验容差 {geometricTolerance:G17}，不投影、不合并来源");
        // Declared outside the try so the finally disposes every temporary edge whether analysis
        // succeeds or throws; edges never become outputs.
        var edges = new List<BreakEdge>();
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            // All sources are read before any edge is built, so an unsupported or locked curve
            // aborts before any geometry work.
            var curves = sources.Select(id => ReadCurve(database, id, tr)).ToArray();
            // Each source gets one CurveBreakMetric, which supplies its length and the distance,
            // parameter and point conversions used for cuts and fragment matching.
            var metrics = curves.ToDictionary(s => s.ObjectId, s => new CurveBreakMetric(s, geometricTolerance, cancellationToken));
            // Raw cut distances per source; duplicates are expected because a point is reported by
            // each edge pair that meets there, and NormalizeCuts merges them later.
            var cutSets = sources.ToDictionary(id => id, _ => new List<double>());
            foreach (var source in curves)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AddInput(preview, source, tr, cancellationToken);
                var length = metrics[source.ObjectId].Length;
                if (!Finite(length) || length <= 0)
                {
                    throw new NotSupportedException("来源曲线长度无效。");
                }
                if (source is Spline spline)
                {
                    AddSplineBreakEdges(spline, edges, geometricTolerance, cancellationToken);
                }
                else if (source is Polyline polyline)
                {
                    // A closed polyline has a closing segment from the last vertex back to vertex
                    // 0, so n vertices give n segments; open ones give n−1. With 4 closed
                    // vertices, segment 3 wraps to vertex 0 through the modulo below.
                    var count = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                    for (var i = 0; i < count; i++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Curve geometry;
                        // A zero bulge means a straight segment, built as a Line; an arc segment
                        // is built from the GE arc, which the using disposes once the database
                        // curve exists.
                        if (polyline.GetBulgeAt(i) == 0)
                        {
                            geometry = new Line(polyline.GetPoint3dAt(i), polyline.GetPoint3dAt((i + 1) % polyline.NumberOfVertices));
                        }
                        else
                        {
                            using var arc = polyline.GetArcSegmentAt(i);
                            geometry = Curve.CreateFromGeCurve(arc);
                        }
                        // A zero-length segment from repeated vertices rejects the whole batch;
                        // its geometry is disposed here because it is not yet in edges.
                        if (CurveLength(geometry) <= 0)
                        {
                            geometry.Dispose();
                            throw new NotSupportedException("来源有零长边，需先清理；本次不修复。");
                        }
                        // StartDistance is the polyline distance at vertex i, so DistanceOnSource
                        // only has to add the distance along this segment.
                        edges.Add(new BreakEdge(geometry, polyline.ObjectId,
                            polyline.GetDistanceAtParameter(i), i, count, source.Closed));
                    }
                }
                else
                {
                    // Line, Arc, Circle and Ellipse become one cloned edge with Index 0 and Count
                    // 1; since pairs are only formed with j > i, a single edge is never
                    // intersected with itself.
                    edges.Add(new BreakEdge(
                    (Curve)source.Clone(), source.ObjectId, 0, 0, 1, source.Closed));
                }
            }
            // Checked once all sources are collected; spline pieces are also capped separately
            // while they are built.
            if (edges.Count > MaximumBreakEdges)
            {
                throw new NotSupportedException("待打断中心线超过一万段限制。");
            }
            // Visits each unordered pair of edges once, including pairs from the same source,
            // which is how self-intersections of polylines and splines are found.
            for (var i = 0; i < edges.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var first = edges[i];
                for (var j = i + 1; j < edges.Count; j++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var second = edges[j];
                    var a = first.Geometry.GeometricExtents;
                    var b = second.Geometry.GeometricExtents;
                    // Skips pairs whose extents are apart by more than the tolerance on any axis,
                    // avoiding the GE calls. With a.Max.X = 10, b.Min.X = 10.5 and tolerance 0.1,
                    // 10.1 < 10.5, so the pair is skipped.
                    if (a.MaxPoint.X + geometricTolerance < b.MinPoint.X || b.MaxPoint.X + geometricTolerance < a.MinPoint.X ||
                        a.MaxPoint.Y + geometricTolerance < b.MinPoint.Y || b.MaxPoint.Y + geometricTolerance < a.MinPoint.Y ||
                        a.MaxPoint.Z + geometricTolerance < b.MinPoint.Z || b.MaxPoint.Z + geometricTolerance < a.MinPoint.Z)
                    {
                        continue;
                    }
                    using var firstGe = first.Geometry.GetGeCurve();
                    using var secondGe = second.Geometry.GetGeCurve();
                    // Overlap is checked before IntersectWith because coincident stretches have
                    // infinitely many common points; any overlap rejects the whole batch.
                    if (HasOverlap(first.Geometry, second.Geometry, firstGe, secondGe))
                    {
                        throw new NotSupportedException("来源曲线含重合区间，不能把无限个交点当成单点开口；整批不修改。请先处理重合来源。");
                    }
                    using var points = new Point3dCollection();
                    // OnBothOperands keeps only points on both finite edges, so extensions of
                    // lines or arcs never create cuts.
                    first.Geometry.IntersectWith(second.Geometry, Intersect.OnBothOperands, points, IntPtr.Zero, IntPtr.Zero);
                    foreach (Point3d point in points)
                    {
                        // A point is ignored only if all three hold: both edges come from one
                        // source, they are consecutive (or the last and first of a closed source),
                        // and the point sits on an endpoint they share.
                        if (first.Source == second.Source && AreAdjacent(first, second) &&
                            SharedEndpoint(point, first.Geometry, second.Geometry))
                        {
                            continue; // shared vertex only, or a closed seam, not an internal cut
                        }
                        // The hit is recorded on both sources. For a self-intersection both
                        // entries go into the same list, one distance per branch, so one crossing
                        // can yield two cuts.
                        cutSets[first.Source].Add(DistanceOnSource(first, curves.Single(s => s.ObjectId == first.Source), metrics[first.Source], point));
                        cutSets[second.Source].Add(DistanceOnSource(second, curves.Single(s => s.ObjectId == second.Source), metrics[second.Source], point));
                    }
                }
            }
            foreach (var source in curves)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var length = metrics[source.ObjectId].Length;
                // Yields sorted, unique distances in [0, length], with 0 standing in for the seam
                // of closed sources.
                var cutDistances = NormalizeCuts(cutSets[source.ObjectId], length, source.Closed);
                // With zero opening, a cut at 0 or at length on an open curve lies at an end and
                // is dropped; with a positive opening, endpoint cuts are left for BreakRanges.
                if (!source.Closed && opening == 0)
                {
                    cutDistances = cutDistances.Where(v => v > 0 && v < length).ToArray();
                }
                // A source with no cut produces no output and is left alone; if no source produces
                // output, Apply later refuses the preview.
                if (cutDistances.Length == 0)
                {
                    preview.Messages.Add($"对象 {source.Handle}：无需要打断的内部交点，保留原对象。");
                    continue;
                }
                // A closed non-polyline with one zero-width cut is kept, with a message; closed
                // polylines in that case are reopened by OpenPolylineAt below.
                if (source.Closed && cutDistances.Length == 1 && opening == 0 && source is not Polyline)
                {
                    preview.Messages.Add($"对象 {source.Handle}：周期曲线无法用单个零宽开口表示，请设置正开口；保留原对象。");
                    continue;
                }
                // An empty range list means the openings consume the whole curve, which aborts the
                // batch rather than silently dropping the source.
                var ranges = CurveStationCalculator.BreakRanges(length, source.Closed, cutDistances, opening);
                TraceDebug($"Stage=AnalyzeBreak; Source={source.Handle}; Closed={source.Closed}; Length={length:G17}; Cuts={string.Join(",", cutDistances)}; Opening={opening:G17}; Fragments={ranges.Count}");
                if (ranges.Count == 0)
                {
                    throw new InvalidOperationException($"对象 {source.Handle} 的开口将移除整条曲线，请缩小开口；整批不修改。");
                }
                foreach (var range in ranges)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Curve result;
                    // A closed polyline cut once at zero width becomes one open polyline that
                    // starts and ends at the cut, keeping every vertex, bulge and width.
                    if (source is Polyline polyline && polyline.Closed && cutDistances.Length == 1 && opening == 0)
                    {
                        result = OpenPolylineAt(polyline, cutDistances[0]);
                    }
                    else
                    {
                        result = ExtractRange(
                        source, range, length, geometricTolerance, metrics[source.ObjectId], cancellationToken);
                    }
                    // The range length is passed as the measured length so the output records what
                    // the station calculation expected.
                    AddOutput(preview, source, result, range.Length);
                }
            }
            // Final state check while the same read transaction is still open.
            preview.State.Validate(database, tr, cancellationToken);
            return preview;
        }
        catch
        {
            // Disposes the preview and everything recorded in it before rethrowing, so the caller
            // never receives a partial preview.
            preview.Dispose();
            throw;
        }
        finally
        {
            foreach (var edge in edges)
            {
                edge.Geometry.Dispose();
            }
        }
    }

    /// <summary>
    /// Uses start and end parameters instead of Length because Curve has no common length property
    /// across its subtypes.
    /// </summary>
    private static double CurveLength(Curve curve)
        => curve.GetDistanceAtParameter(curve.EndParam) - curve.GetDistanceAtParameter(curve.StartParam);

    /// <summary>
    /// Reports whether two edges share a stretch rather than isolated points. For two linear edges
    /// the intersector gets fresh segments between each edge's start and end points; otherwise it
    /// uses the GE curves directly. Any Line3d returned by IsLinear is disposed in the finally.
    /// </summary>
    private static bool HasOverlap(Curve a, Curve b, Curve3d first, Curve3d second)
    {
        Line3d? firstLine = null;
        Line3d? secondLine = null;
        try
        {
            if (first.IsLinear(ref firstLine) && second.IsLinear(ref secondLine))
            {
                using var firstSegment = new LineSegment3d(a.StartPoint, a.EndPoint);
                using var secondSegment = new LineSegment3d(b.StartPoint, b.EndPoint);
                using var linear = new CurveCurveIntersector3d(firstSegment, secondSegment, Vector3d.ZAxis);
                return linear.OverlapCount() > 0;
            }
            using var intersector = new CurveCurveIntersector3d(first, second, Vector3d.ZAxis);
            return intersector.OverlapCount() > 0;
        }
        finally
        {
            firstLine?.Dispose();
            secondLine?.Dispose();
        }
    }

    /// <summary>
    /// Snaps the point onto the curve without extension before measuring, so an intersection point
    /// that is off by roundoff still gets a distance within the curve.
    /// </summary>
    private static double DistanceOn(Curve curve, Point3d point)
        => curve.GetDistanceAtParameter(curve.GetParameterAtPoint(curve.GetClosestPointTo(point, false))) -
           curve.GetDistanceAtParameter(curve.StartParam);
    /// <summary>
    /// Converts an intersection point to a distance along the whole source. Polyline segments and
    /// whole clones add the local distance to StartDistance, while an Ellipse asks the source
    /// metric directly. Spline pieces map the local parameter linearly onto their source parameter
    /// range: for a piece covering source parameters 2 to 4, local fraction 0.25 gives source
    /// parameter 2.5, which the metric turns into a distance.
    /// </summary>
    private static double DistanceOnSource(
        BreakEdge edge, Curve source, CurveBreakMetric metric, Point3d point)
    {
        if (!edge.SourceParameterStart.HasValue)
        {
            return source is not Ellipse
                ? edge.StartDistance + DistanceOn(edge.Geometry, point)
                : metric.AtPoint(point);
        }
        var localParameter = edge.Geometry.GetParameterAtPoint(
            edge.Geometry.GetClosestPointTo(point, false));
        var fraction = (localParameter - edge.Geometry.StartParam) /
            (edge.Geometry.EndParam - edge.Geometry.StartParam);
        // The linear mapping relies on the five-point check in AddSplineBreakEdges, which
        // confirmed that equal parameter fractions give matching points.
        var sourceParameter = edge.SourceParameterStart.Value +
            (edge.SourceParameterEnd!.Value - edge.SourceParameterStart.Value) * fraction;
        return metric.AtParameter(sourceParameter);
    }
    /// <summary>
    /// Indices differ by one, or, for closed sources, they are the first and last piece. With Count
    /// 4 that is indices 0 and 3. Callers check that both edges come from the same source.
    /// </summary>
    private static bool AreAdjacent(BreakEdge a, BreakEdge b)
        => Math.Abs(a.Index - b.Index) == 1 ||
           (a.SourceClosed && Math.Abs(a.Index - b.Index) == a.Count - 1);
    // A true cut is strictly interior. Two disjoint edges do not become adjacent
    // simply because there are more than two edges from one source Polyline.
    private static bool SharedEndpoint(Point3d point, Curve a, Curve b)
    {
        // Tolerance grows with the combined length and the first curve's coordinates. For lengths
        // 10 and 20 near the origin it is about 30 × 2.84e-14 ≈ 8.5e-13.
        var error = GeometryRoundoff(a, CurveLength(a) + CurveLength(b));
        // True only if some endpoint of a coincides with an endpoint of b and the intersection
        // lies on that same endpoint.
        return new[] { a.StartPoint, a.EndPoint }.Any(p =>
            new[] { b.StartPoint, b.EndPoint }.Any(q => p.DistanceTo(q) <= error) &&
            point.DistanceTo(p) <= error);
    }

    /// <summary>
    /// Sorts raw distances and rejects any non-finite value or any value outside [−error, length +
    /// error]. Values near 0 or length snap to them, and on closed curves length folds to 0. Values
    /// within error of an accepted one are dropped. Example, length 100, closed: inputs 50, 50 +
    /// 1e-13 and 100 become {0, 50}.
    /// </summary>
    private static double[] NormalizeCuts(IEnumerable<double> input, double length, bool closed)
    {
        var error = PlaneRoundoff * length;
        var values = new List<double>();
        foreach (var raw in input.OrderBy(v => v))
        {
            if (!Finite(raw) || raw < -error || raw > length + error)
            {
                throw new InvalidOperationException("原生交点参数不在来源范围内。");
            }
            var distance = Math.Abs(raw) <= error ? 0 : Math.Abs(raw - length) <= error ? length : raw;
            if (closed && distance == length)
            {
                distance = 0;
            }
            if (!values.Any(v => Math.Abs(v - distance) <= error))
            {
                values.Add(distance);
            }
        }
        return values.OrderBy(v => v).ToArray();
    }
    /// <summary>
    /// Scales roundoff by the larger of length and the start point's largest coordinate, so
    /// geometry far from the origin gets a proportionally larger tolerance.
    /// </summary>
    private static double GeometryRoundoff(Curve source, double length)
        => PlaneRoundoff * Math.Max(length, Math.Max(
            Math.Abs(source.StartPoint.X),
            Math.Max(Math.Abs(source.StartPoint.Y), Math.Abs(source.StartPoint.Z))));
    /// <summary>
    /// Returns a new curve covering one station range of the source. On closed sources range.End
    /// may exceed length, meaning the range wraps past the seam. The source is split at the
    /// interior range ends with GetSplitCurves, and exactly one returned piece must match the range
    /// in length and at five sample points.
    /// </summary>
    private static Curve ExtractRange(
        Curve source, CurveDistanceRange range, double length,
        double geometricTolerance, CurveBreakMetric metric, CancellationToken token)
    {
        // A full-length range on a closed polyline means it is opened at range.Start without
        // splitting.
        if (source is Polyline closed && closed.Closed && range.Length == length)
        {
            return OpenPolylineAt(closed, range.Start);
        }
        var start = range.Start;
        // Folds a wrapped end back into the source. With length 100 and range 90..110, end becomes
        // 10, and the sorted split parameters are those at 10 and 90.
        var end = range.End > length ? range.End - length : range.End;
        var parameters = new List<double>();
        if (start > 0 && start < length) parameters.Add(metric.ParameterAt(start));
        // Excludes the end when it equals the start, so the same parameter is not passed twice.
        if (end > 0 && end < length && end != start) parameters.Add(metric.ParameterAt(end));
        parameters.Sort();
        // Without interior parameters, an open source with the full range is returned as a clone.
        // A Polyline spanning the full length from 0 is cloned and opened, and a copy of vertex 0
        // is appended. The last original vertex keeps its bulge, so the former closing segment,
        // arc or straight, now ends at that copy.
        if (parameters.Count == 0)
        {
            if (range.Start == 0 && range.End == length && !source.Closed)
            {
                return (Curve)source.Clone();
            }
            if (source is Polyline fullOpen && range.Length == length && start == 0)
            {
                var full = (Polyline)fullOpen.Clone();
                var firstVertex = fullOpen.GetPoint2dAt(0);
                full.Closed = false;
                full.AddVertexAt(full.NumberOfVertices, firstVertex, 0, 0, 0);
                return full;
            }
        }
        using var split = source.GetSplitCurves(new DoubleCollection(parameters.ToArray()));
        var matches = new List<Curve>();
        // Split pieces are matched with whichever is larger, the caller's tolerance or the
        // geometry roundoff.
        var identityTolerance = Math.Max(geometricTolerance, GeometryRoundoff(source, length));
        try
        {
            foreach (DBObject value in split)
            {
                if (value is not Curve candidate)
                {
                    throw new NotSupportedException("SDK打断结果不是曲线。");
                }
                var candidateMetric = new CurveBreakMetric(candidate, geometricTolerance, token);
                // For a full-length range the result must be open, so a closed candidate is never
                // accepted.
                if (candidate.Closed && Math.Abs(range.Length - length) <= identityTolerance)
                {
                    continue;
                }
                if (Math.Abs(candidateMetric.Length - range.Length) > identityTolerance)
                {
                    continue;
                }
                var matched = true;
                // Compares points at 0, 25, 50, 75 and 100 percent of the candidate's length with
                // the matching positions in the source range. With length 100 and range 90..110,
                // fraction 0.75 maps to 105, which wraps to 5.
                foreach (var fraction in new[] { 0, .25, .50, .75, 1 })
                {
                    var sourceDistance = range.Start + range.Length * fraction;
                    if (sourceDistance > length)
                    {
                        sourceDistance -= length;
                    }
                    if (candidateMetric.PointAt(candidateMetric.Length * fraction)
                        .DistanceTo(metric.PointAt(sourceDistance)) > identityTolerance)
                    {
                        matched = false;
                        break;
                    }
                }
                if (matched)
                {
                    matches.Add(candidate);
                }
            }
            // Zero or several matches both abort: each candidate is traced in debug builds, and no
            // fragment is guessed.
            if (matches.Count != 1)
            {
                TraceDebug($"Stage=SplitMismatch; Source={source.Handle}; Range={range}; Length={length:G17}; " +
                    $"Parameters={string.Join(",", parameters)}; Candidates={split.Count}; Matches={matches.Count}");
                foreach (var candidate in split.OfType<Curve>())
                {
                    var candidateMetric = new CurveBreakMetric(candidate, geometricTolerance, token);
                    TraceDebug($"Stage=SplitCandidate; Type={candidate.GetType().Name}; " +
                        $"Closed={candidate.Closed}; Start={candidate.StartPoint}; End={candidate.EndPoint}; " +
                        $"Parameters={candidate.StartParam:G17},{candidate.EndParam:G17}; Length={candidateMetric.Length:G17}; " +
                        $"Errors={string.Join(",", new[] { 0, .25, .50, .75, 1 }.Select(fraction => { var point = candidateMetric.PointAt(candidateMetric.Length * fraction); return point.DistanceTo(metric.PointAt(range.Start + range.Length * fraction > length ? range.Start + range.Length * fraction - length : range.Start + range.Length * fraction)); }))}");
                }
                throw new InvalidOperationException("无法唯一识别SDK返回的保留区间；不提交碎片。");
            }
            // Returns a clone because the finally disposes every split result, including the
            // match.
            return (Curve)matches[0].Clone();
        }
        finally
        {
            foreach (DBObject value in split)
            {
                value.Dispose();
            }
        }
    }
    /// <summary>
    /// Reopens a closed polyline at a distance, so the result starts and ends at the cut point and
    /// keeps every vertex in order. The parameter's integer part is the segment index and its
    /// fractional part is the position in that segment. Example, 4 vertices, cut halfway along
    /// segment 2: vertices become cut, v3, v0, v1, v2, cut.
    /// </summary>
    private static Polyline OpenPolylineAt(Polyline source, double distance)
    {
        var rawParameter = source.GetParameterAtDistance(distance);
        var index = (int)Math.Floor(rawParameter);
        var frac = rawParameter - index;
        // Fractions within roundoff of 0 or 1 snap to a vertex, so a cut at a vertex does not
        // create a zero-length segment; snapping up moves to the next vertex, wrapping past the
        // last.
        var parameterRoundoff = PlaneRoundoff * Math.Max(1, Math.Abs(rawParameter));
        if (frac <= parameterRoundoff)
        {
            frac = 0;
        }
        else if (1 - frac <= parameterRoundoff)
        {
            index = (index + 1) % source.NumberOfVertices;
            frac = 0;
        }
        // Interior cuts are converted to the polyline's own plane coordinates through WorldToPlane
        // of its normal, because vertices are stored as 2D points.
        var point = frac == 0
            ? source.GetPoint2dAt(index)
            : new Point2d(source.GetPointAtParameter(rawParameter)
                .TransformBy(Matrix3d.WorldToPlane(source.Normal)).X,
                source.GetPointAtParameter(rawParameter)
                    .TransformBy(Matrix3d.WorldToPlane(source.Normal)).Y);
        var bulge = source.GetBulgeAt(index);
        var startWidth = source.GetStartWidthAt(index);
        var endWidth = source.GetEndWidthAt(index);
        // Width at the cut is interpolated linearly between the segment's start and end widths.
        var width = startWidth + (endWidth - startWidth) * frac;
        var result = new Polyline { Normal = source.Normal, Elevation = source.Elevation,
            Thickness = source.Thickness, Plinegen = source.Plinegen };
        try
        {
            // When the cut falls inside an arc, the bulge is split as if frac were the fraction of
            // the included angle: the remainder gets tan((1−frac)·atan b) and the first part
            // tan(frac·atan b). For a semicircle, b = 1 and frac = 0.5 give tan(π/8) ≈ 0.414 for
            // each half.
            result.AddVertexAt(0, point, frac == 0 ? bulge : Math.Tan((1 - frac) * Math.Atan(bulge)), width, endWidth);
            // Copies the vertices after the cut segment, wrapping around, each with its own bulge
            // and widths, up to the vertex just before index.
            for (var i = 1; i < source.NumberOfVertices; i++)
            {
                var original = (index + i) % source.NumberOfVertices;
                result.AddVertexAt(result.NumberOfVertices, source.GetPoint2dAt(original), source.GetBulgeAt(original),
                    source.GetStartWidthAt(original), source.GetEndWidthAt(original));
            }
            // When the cut split a segment, the segment's start vertex is added again with the
            // first part of the bulge and widths from startWidth to the cut width.
            if (frac > 0)
            {
                result.AddVertexAt(result.NumberOfVertices, source.GetPoint2dAt(index), Math.Tan(frac * Math.Atan(bulge)), startWidth, width);
            }
            // The closing vertex repeats the cut point; as the last vertex of an open polyline it
            // has no outgoing segment, so bulge and widths are zero.
            result.AddVertexAt(result.NumberOfVertices, point, 0, 0, 0);
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Converts one planar spline into a Polyline that keeps arcs, using the host precision level
    /// 0–99. conversionKernel can replace ToPolylineWithPrecision, but it must return an unsaved
    /// curve, which must be a Polyline within the vertex cap.
    /// </summary>
    public CurveToolsPreview AnalyzeSplineConversion(
        Database database,
        ObjectId sourceId,
        int precision,
        bool deleteSource = false,
        CancellationToken cancellationToken = default,
        Func<Spline, int, Curve>? conversionKernel = null)
    {
        ValidateDatabase(database);
        if (precision is < 0 or > 99)
        {
            throw new ArgumentOutOfRangeException(nameof(precision));
        }
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSource,
            $"样条转保弧多段线，宿主精度等级 {precision}");
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var source = ReadCurve(database, sourceId, tr);
            if (source is not Spline spline || !spline.IsPlanar)
            {
                throw new NotSupportedException("此操作需要平面样条；非平面样条须先显式投影。");
            }
            AddInput(preview, source, tr, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var converted = conversionKernel is null
                ? spline.ToPolylineWithPrecision(precision, convertCubicPolybezier: true, preserveArc: true)
                : conversionKernel(spline, precision);
            // A result that already has an ObjectId is a database object, not a temporary curve
            // this preview can own.
            if (converted is null || !converted.ObjectId.IsNull)
            {
                throw new InvalidOperationException("转换需要返回未入库的临时曲线。");
            }
            Polyline polyline;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A non-polyline result or an oversized one is disposed here, because AddOutput
                // has not yet taken ownership.
                polyline = converted as Polyline ?? throw new NotSupportedException("宿主没有产生二维 Polyline，来源保持不变。");
                if (polyline.NumberOfVertices > MaximumOutputVertices)
                {
                    throw new InvalidOperationException("转换结果超过十万顶点限制，请降低精度。");
                }
            }
            catch
            {
                converted.Dispose();
                throw;
            }
            AddOutput(preview, source, polyline);
            preview.State.Validate(database, tr, cancellationToken);
            return preview;
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Replaces a planar curve with straight segments whose deviation from the curve is bounded by
    /// chordHeight, in drawing units.
    /// </summary>
    public CurveToolsPreview AnalyzeLinearConversion(
        Database database,
        ObjectId sourceId,
        double chordHeight,
        bool deleteSource = false,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (!Finite(chordHeight) || chordHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(chordHeight), "弦高须为有限正图纸长度。");
        }
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSource,
            $"曲线转直线多段线，最大弦高 {chordHeight:G17} 图纸单位");
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var source = ReadCurve(database, sourceId, tr);
            if (!source.IsPlanar)
            {
                throw new NotSupportedException("此操作不隐含投影非平面曲线。");
            }
            AddInput(preview, source, tr, cancellationToken);
            var result = Tessellate(source, chordHeight, cancellationToken);
            AddOutput(preview, source, result);
            preview.State.Validate(database, tr, cancellationToken);
            return preview;
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Builds a straight-segment polyline in the source's own plane. Polyline sources keep their
    /// vertices and widths and only arc segments are subdivided; other curves are sampled by GE
    /// within chordHeight.
    /// </summary>
    internal static Polyline Tessellate(Curve source, double chordHeight, CancellationToken token)
    {
        using var plane = source.GetPlane();
        var normal = plane.Normal;
        var matrix = Matrix3d.WorldToPlane(normal);
        // Elevation is the start point's Z in plane coordinates; AddVertex rejects any point that
        // leaves this elevation.
        var result = new Polyline { Normal = normal, Elevation = source.StartPoint.TransformBy(matrix).Z, Closed = source.Closed };
        try
        {
            if (source is Polyline polyline)
            {
                result.Thickness = polyline.Thickness;
                result.Plinegen = polyline.Plinegen;
                // Same segment count rule as in AnalyzeBreaks: closed polylines include the
                // closing segment.
                var count = polyline.Closed ? polyline.NumberOfVertices : polyline.NumberOfVertices - 1;
                for (var i = 0; i < count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var bulge = polyline.GetBulgeAt(i);
                    var divisions = 1;
                    if (bulge != 0)
                    {
                        using var arc = polyline.GetArcSegmentAt(i);
                        // A sub-arc spanning angle θ has sagitta 2r·sin²(θ/4), so the largest θ
                        // meeting chordHeight is 4·asin(√(h/2r)). The Min caps the ratio at 1,
                        // giving a full turn when h ≥ 2r.
                        var step = 4 * Math.Asin(Math.Sqrt(Math.Min(1, chordHeight / (2 * arc.Radius))));
                        // The included angle is 4·atan|bulge|. With r = 10 and h = 0.1 the step is
                        // about 0.283 rad, so a semicircle (bulge 1, angle π) gets 12 divisions.
                        var countDouble = Math.Ceiling(Math.Abs(4 * Math.Atan(bulge)) / step);
                        if (!Finite(countDouble) || countDouble > MaximumOutputVertices)
                        {
                            throw new InvalidOperationException("精度要求超过十万顶点限制。");
                        }
                        divisions = Math.Max(1, (int)countDouble);
                    }
                    var width = polyline.GetStartWidthAt(i);
                    var endWidth = polyline.GetEndWidthAt(i);
                    for (var j = 0; j < divisions; j++)
                    {
                        token.ThrowIfCancellationRequested();
                        // Vertices are placed at equal parameter steps within segment i, with zero
                        // bulge and widths interpolated linearly from the segment's start width to
                        // its end width.
                        var next = i + (double)j / divisions;
                        AddVertex(result, polyline.GetPointAtParameter(next).TransformBy(matrix), width + (endWidth - width) * j / divisions, width + (endWidth - width) * (j + 1) / divisions);
                    }
                }
                // Open polylines also need their end point, using the last vertex's widths.
                if (!polyline.Closed) AddVertex(result, polyline.EndPoint.TransformBy(matrix), polyline.GetStartWidthAt(polyline.NumberOfVertices - 1), polyline.GetEndWidthAt(polyline.NumberOfVertices - 1));
            }
            else
            {
                using var original = source.GetGeCurve();
                using var interval = original.GetInterval();
                // GetSamplePoints is given chordHeight as its approximation tolerance; the sample
                // objects are disposed in the finally.
                var samples = original.GetSamplePoints(interval.LowerBound, interval.UpperBound, chordHeight);
                try
                {
                    var points = samples.Select(sample => sample.Point).ToArray();
                    // For closed sources the last sample is skipped, since the closed result
                    // already joins back to its first vertex.
                    for (var i = 0; i < points.Length - (source.Closed ? 1 : 0); i++)
                    {
                        token.ThrowIfCancellationRequested();
                        AddVertex(result, points[i].TransformBy(matrix), 0, 0);
                    }
                }
                finally
                {
                    foreach (var sample in samples)
                    {
                        sample.Dispose();
                    }
                }
            }
            // An open result needs at least 2 vertices and a closed one at least 3.
            if (result.NumberOfVertices < (result.Closed ? 3 : 2))
            {
                throw new InvalidOperationException("离散结果不足以表示源曲线。");
            }
            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Appends a straight vertex after checking the cap and finite coordinates, and that Z equals
    /// the target elevation within roundoff scaled by max(1, largest coordinate); off-plane points
    /// are rejected rather than flattened.
    /// </summary>
    private static void AddVertex(Polyline target, Point3d point, double startWidth, double endWidth)
    {
        if (target.NumberOfVertices >= MaximumOutputVertices || !Finite(point.X) || !Finite(point.Y) || !Finite(point.Z))
        {
            throw new InvalidOperationException("输出顶点超过限制或坐标不可表达。");
        }
        var scale = Math.Max(1, Math.Max(Math.Abs(point.X), Math.Max(Math.Abs(point.Y), Math.Abs(point.Z))));
        if (Math.Abs(point.Z - target.Elevation) > PlaneRoundoff * scale)
        {
            throw new NotSupportedException("结果不在指定平面；不自动投影。");
        }
        target.AddVertexAt(target.NumberOfVertices, new Point2d(point.X, point.Y), 0, startWidth, endWidth);
    }

    /// <summary>
    /// Lays a Polyline out as a straight open path: each vertex goes to origin + direction × its
    /// cumulative distance, so arcs become straight runs of their true length. Per-vertex widths
    /// are kept. Example: vertices at distances 0, 3 and 7.71 land 0, 3 and 7.71 units along
    /// direction.
    /// </summary>
    public CurveToolsPreview AnalyzeUnfold(
        Database database,
        ObjectId sourceId,
        Point3d origin,
        Vector3d direction,
        Vector3d normal,
        bool deleteSource = false,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (!Finite(origin.X) || !Finite(origin.Y) || !Finite(origin.Z) || !Finite(direction.Length) ||
            direction.Length == 0 || !Finite(normal.Length) || normal.Length == 0)
        {
            throw new ArgumentException("位置、方向和法向必须有限且方向/法向非零。");
        }
        direction = direction.GetNormal();
        normal = normal.GetNormal();
        // After normalising, direction must be perpendicular to normal; otherwise the points would
        // leave the result plane and AddVertex would reject them.
        if (Math.Abs(direction.DotProduct(normal)) > PlaneRoundoff)
        {
            throw new ArgumentException("展开方向必须位于指定平面。");
        }
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSource,
            "按累计真实弧长展开；圆弧变直线、宽度保留；结果为开放路径");
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var source = ReadCurve(database, sourceId, tr);
            if (source is not Polyline polyline || polyline.NumberOfVertices < 2)
            {
                throw new NotSupportedException("展开需要至少两顶点的二维 Polyline。");
            }
            AddInput(preview, source, tr, cancellationToken);
            var matrix = Matrix3d.WorldToPlane(normal);
            var result = new Polyline { Normal = normal, Elevation = origin.TransformBy(matrix).Z,
                Thickness = polyline.Thickness, Plinegen = polyline.Plinegen };
            try
            {
                for (var i = 0; i < polyline.NumberOfVertices; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var distance = polyline.GetDistanceAtParameter(i);
                    AddVertex(result, (origin + direction * distance).TransformBy(matrix),
                        polyline.GetStartWidthAt(i), polyline.GetEndWidthAt(i));
                }
                // A closed source gets one more vertex at its full length, so the closing segment
                // is unrolled too while the result stays open.
                if (polyline.Closed)
                {
                    AddVertex(result, (origin + direction * polyline.Length).TransformBy(matrix), 0, 0);
                }
            }
            catch
            {
                result.Dispose();
                throw;
            }
            AddOutput(preview, source, result);
            preview.State.Validate(database, tr, cancellationToken);
            return preview;
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Creates one or more offset copies, each measured from the source rather than from the
    /// previous level. The source is moved into plane coordinates for the given normal and offset
    /// natively, and the results are moved back. The sign of each distance therefore depends on the
    /// curve direction within that plane.
    /// </summary>
    public CurveToolsPreview AnalyzeOffsets(
        Database database,
        ObjectId sourceId,
        IEnumerable<double> signedDistances,
        Vector3d normal,
        ObjectId outputLayer = default,
        bool deleteSource = false,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (signedDistances is null)
        {
            throw new ArgumentNullException(nameof(signedDistances));
        }
        var distances = signedDistances.ToArray();
        // Requires 1 to 100 distances, all finite, non-zero and distinct.
        if (distances.Length == 0 || distances.Length > MaximumOffsetLevels ||
            distances.Any(d => !Finite(d) || d == 0) ||
            distances.Distinct().Count() != distances.Length)
        {
            throw new ArgumentException("偏移要求1—100个互异、有限、非零有符号距离；每级均相对来源。");
        }
        if (!Finite(normal.Length) || normal.Length == 0)
        {
            throw new ArgumentException("偏移法向必须有限且非零。");
        }
        normal = normal.GetNormal();
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSource,
            "多级原生偏移，每级相对来源，距离 " +
            string.Join(", ", distances.Select(d => d.ToString("G17", CultureInfo.InvariantCulture))) +
            "；正负方向由指定法向与曲线方向共同定义");
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var source = ReadCurve(database, sourceId, tr);
            AddInput(preview, source, tr, cancellationToken);
            Vector3d sourceNormal;
            // A Line has no plane of its own, so it only has to lie in a plane with the given
            // normal: its direction's dot product with normal must be within roundoff × length.
            if (source is Line line)
            {
                var lineDirection = line.EndPoint - line.StartPoint;
                if (Math.Abs(lineDirection.DotProduct(normal)) > PlaneRoundoff * line.Length)
                {
                    throw new ArgumentException("直线不在指定法向的偏移平面中。");
                }
            }
            else
            {
                if (!source.IsPlanar)
                {
                    throw new NotSupportedException("偏移不自动投影非平面曲线。");
                }
                using var plane = source.GetPlane();
                sourceNormal = plane.Normal;
                sourceNormal = sourceNormal.GetNormal();
                // The source plane normal must be parallel to the given normal, in either sense.
                if (Math.Abs(Math.Abs(sourceNormal.DotProduct(normal)) - 1) > PlaneRoundoff)
                {
                    throw new ArgumentException("偏移法向必须与来源平面平行。");
                }
            }
            var matrix = Matrix3d.WorldToPlane(normal);
            // A clone is offset so the source entity is not changed; the using disposes it after
            // all levels.
            using var transformed = (Curve)source.Clone();
            transformed.TransformBy(matrix);
            // A non-null output layer must be live, belong to this database, be a layer record and
            // be unlocked; it is also added to the recorded state so Apply can recheck it.
            if (!outputLayer.IsNull)
            {
                if (!outputLayer.IsValid || outputLayer.IsErased ||
                    outputLayer.Database?.UnmanagedObject != database.UnmanagedObject ||
                    tr.GetObject(outputLayer, OpenMode.ForRead) is not LayerTableRecord layer || layer.IsLocked)
                {
                    throw new ArgumentException("输出层无效、锁定或属于其他图纸。");
                }
                preview.State.Add(layer, tr, cancellationToken, false);
            }
            foreach (var distance in distances)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Any level that returns no curve aborts the whole call, so no partial set of
                // levels is produced.
                using var offsets = transformed.GetOffsetCurves(distance);
                if (offsets.Count == 0)
                {
                    throw new InvalidOperationException($"偏移 {distance:G17} 退化或没有结果；不提交其他级。");
                }
                // Tracks curves handed to AddOutput, which disposes them itself on failure, so the
                // finally disposes only curves never handed over and never disposes one twice.
                var disposedOffsets = new HashSet<DBObject>();
                try
                {
                    foreach (DBObject value in offsets)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (value is not Curve offset) throw new NotSupportedException("SDK 偏移结果不是曲线。");
                        offset.TransformBy(matrix.Inverse());
                        disposedOffsets.Add(value);
                        AddOutput(preview, source, offset);
                        // AddOutput copied the source layer and recorded a signature; after the
                        // layer is replaced, the output is stored again with a fresh signature,
                        // otherwise Apply would see a mismatch.
                        if (!outputLayer.IsNull)
                        {
                            offset.LayerId = outputLayer;
                            preview.Outputs[^1] = new CurveToolsPreview.Output(
                                source.ObjectId, offset, StoredStateFiler.Read(offset));
                        }
                    }
                }
                finally
                {
                    foreach (DBObject value in offsets)
                    {
                        if (!disposedOffsets.Contains(value))
                        {
                            value.Dispose();
                        }
                    }
                }
            }
            preview.State.Validate(database, tr, cancellationToken);
            return preview;
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    public CurveToolsPreview AnalyzeResetPlane(Database database, ObjectId sourceId,
        bool deleteSource = false, CancellationToken cancellationToken = default)
        => AnalyzePlane(database, sourceId, false, deleteSource, cancellationToken);

    public CurveToolsPreview AnalyzeProjection(Database database, ObjectId sourceId,
        bool deleteSource = false, CancellationToken cancellationToken = default)
        => AnalyzePlane(database, sourceId, true, deleteSource, cancellationToken);

    /// <summary>
    /// Builds one flattened copy of a curve. With project set, it is projected orthogonally onto
    /// world XY. Otherwise a Line gets both end Z values set to 0, and any other curve must lie in
    /// a plane parallel to world XY and is moved down by its start Z.
    /// </summary>
    private static CurveToolsPreview AnalyzePlane(Database database, ObjectId sourceId, bool project, bool deleteSource, CancellationToken token)
    {
        ValidateDatabase(database);
        var preview = new CurveToolsPreview(new CurveInputState(database), deleteSource,
            project ? "正交投影至世界XY；形状类别、长度与面积可能改变" : "平面归零：直线端点Z归零，其他曲线仅接受平行世界XY的平面");
        try
        {
            using var tr = database.TransactionManager.StartTransaction();
            var source = ReadCurve(database, sourceId, tr);
            AddInput(preview, source, tr, token);
            token.ThrowIfCancellationRequested();
            Curve result;
            if (project)
            {
                // A wide polyline on a tilted plane is refused, because its projected width cannot
                // be expressed with the stored width values.
                if (source is Polyline sourcePolyline && sourcePolyline.HasWidth &&
                    (Math.Abs(sourcePolyline.Normal.X) > PlaneRoundoff || Math.Abs(sourcePolyline.Normal.Y) > PlaneRoundoff))
                {
                    throw new NotSupportedException("倾斜带宽多段线的投影宽度不能用原宽度值准确表达；保持来源，不按中心线静默投影宽度。");
                }
                using var plane = new Plane(Point3d.Origin, Vector3d.ZAxis);
                result = source.GetOrthoProjectedCurve(plane);
            }
            else
            {
                if (source is Line flatLine)
                {
                    result = new Line(
                        new Point3d(flatLine.StartPoint.X, flatLine.StartPoint.Y, 0),
                        new Point3d(flatLine.EndPoint.X, flatLine.EndPoint.Y, 0));
                }
                else if (!source.IsPlanar)
                {
                    throw new NotSupportedException("归零不隐含投影非平面曲线。");
                }
                else
                {
                    using var plane = source.GetPlane();
                    if (Math.Abs(plane.Normal.X) > PlaneRoundoff || Math.Abs(plane.Normal.Y) > PlaneRoundoff)
                    {
                        throw new NotSupportedException("归零保留几何，仅适用于平行世界XY的平面；倾斜曲线请显式选择投影操作。");
                    }
                    result = (Curve)source.Clone();
                    result.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, -source.StartPoint.Z)));
                }
            }
            AddOutput(preview, source, result);
            preview.State.Validate(database, tr, token);
            return preview;
        }
        catch
        {
            preview.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Commits a preview: appends a clone of each output to the current space and copies its
    /// source's metadata. If DeleteSources is set it erases the sources, then commits only after
    /// every recorded and new object passes its checks. Returns the new ids in output order.
    /// </summary>
    public ReadOnlyCollection<ObjectId> Apply(Database database, CurveToolsPreview preview,
        CancellationToken cancellationToken = default)
    {
        ValidateDatabase(database);
        if (preview is null)
        {
            throw new ArgumentNullException(nameof(preview));
        }
        if (preview.Disposed)
        {
            throw new ObjectDisposedException(nameof(preview));
        }
        if (preview.Outputs.Count == 0)
        {
            throw new InvalidOperationException("预览没有可应用的结果。");
        }
        // Undo recording must be on, so the committed change can be undone as a unit.
        if (!database.UndoRecording)
        {
            throw new InvalidOperationException("数据库须启用撤销记录；本次未修改。");
        }
        cancellationToken.ThrowIfCancellationRequested();
        using var tr = database.TransactionManager.StartTransaction();
        preview.State.Validate(database, tr, cancellationToken);
        var space = (BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
        var result = new List<ObjectId>();
        var guards = new Dictionary<ObjectId, string>();
        // Only sources that produced outputs are erased; in a break preview, a source without cuts
        // stays even when DeleteSources is set.
        var deleting = new HashSet<ObjectId>(preview.DeleteSources
            ? preview.Outputs.Select(o => o.Source) : Array.Empty<ObjectId>());
        foreach (var output in preview.Outputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The output's current signature must equal the one recorded in AddOutput; any change
            // to preview geometry after analysis makes the preview stale.
            if (StoredStateFiler.Read(output.Geometry) != output.Signature)
            {
                throw EntityInputState.Stale();
            }
            preview.State.Validate(database, tr, cancellationToken);
            // A clone is appended so the preview's own geometry stays unsaved.
            using var clone = (Curve)output.Geometry.Clone();
            space.AppendEntity(clone);
            tr.AddNewlyCreatedDBObject(clone, true);
            // Single throws if an output's source is not among the inputs.
            preview.Inputs.Single(i => i.Id == output.Source).Metadata.CopyTo(clone, tr, cancellationToken);
            result.Add(clone.ObjectId);
            // Signatures of the new entity and everything it owns are recorded after the metadata
            // copy, so the later check compares against the final appended state.
            CaptureOutput(clone, tr, guards, cancellationToken);
        }
        preview.State.Validate(database, tr, cancellationToken);
        if (preview.DeleteSources)
        {
            foreach (var input in preview.Inputs.Where(i => deleting.Contains(i.Id)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ((Entity)tr.GetObject(input.Id, OpenMode.ForWrite)).Erase();
            }
        }
        // Rechecks state with the erased ids passed in, after erasure.
        preview.State.Validate(database, tr, cancellationToken, deleting, null, true);
        // Every captured output object must still exist unerased and unchanged before commit.
        foreach (var guard in guards)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (guard.Key.IsErased || StoredStateFiler.Read(tr.GetObject(guard.Key, OpenMode.ForRead)) != guard.Value)
            {
                throw EntityInputState.Stale();
            }
        }
        // Opened including erased objects; each input must be erased exactly when it is in
        // deleting, and its layer must still be unlocked.
        foreach (var input in preview.Inputs)
        {
            var entity = (Entity)tr.GetObject(input.Id, OpenMode.ForRead, true);
            if (entity.IsErased != deleting.Contains(input.Id) ||
                ((LayerTableRecord)tr.GetObject(entity.LayerId, OpenMode.ForRead)).IsLocked)
            {
                throw EntityInputState.Stale();
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Anything thrown before this point leaves the transaction uncommitted, so disposing it
        // discards every append and erase.
        tr.Commit();
        TraceDebug($"Stage=Commit; Operation={preview.Description}; Inputs={preview.Inputs.Count}; Outputs={result.Count}; DeleteSources={preview.DeleteSources}");
        return result.AsReadOnly();
    }

    /// <summary>
    /// Records signatures for an object and, recursively, every object it owns; an id already
    /// present is skipped, which also stops revisits.
    /// </summary>
    private static void CaptureOutput(
        DBObject value, Transaction tr, Dictionary<ObjectId, string> guards, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (guards.ContainsKey(value.ObjectId))
        {
            return;
        }
        guards.Add(value.ObjectId, StoredStateFiler.Read(value));
        foreach (var child in StoredStateFiler.ReadOwned(value))
        {
            CaptureOutput(tr.GetObject(child, OpenMode.ForRead), tr, guards, token);
        }
    }
    internal static void ValidateDatabase(Database db)
    {
        if (db is null)
        {
            throw new ArgumentNullException(nameof(db));
        }
        // Every public method starts its own top transaction, so an already open outer transaction
        // is refused.
        if (db.UnmanagedObject == IntPtr.Zero || db.TransactionManager.TopTransaction is not null)
        {
            throw new InvalidOperationException("曲线工具要求有效数据库与独立事务，请先结束外层事务。");
        }
    }
    /// <summary>
    /// Returns a curve only if the id is live and in this database, the object is owned by the
    /// current space and its exact type is one of the six listed. Subclasses do not pass the
    /// GetType comparison. Unless allowLocked is set, its layer must be unlocked.
    /// </summary>
    internal static Curve ReadCurve(Database db, ObjectId id, Transaction tr, bool allowLocked = false)
    {
        if (id.IsNull || !id.IsValid || id.IsErased || id.Database?.UnmanagedObject != db.UnmanagedObject)
        {
            throw EntityInputState.Stale();
        }
        var value = tr.GetObject(id, OpenMode.ForRead);
        if (value is not Curve curve || curve.OwnerId != db.CurrentSpaceId ||
            (curve.GetType() != typeof(Line) && curve.GetType() != typeof(Arc) &&
             curve.GetType() != typeof(Circle) && curve.GetType() != typeof(Ellipse) &&
             curve.GetType() != typeof(Spline) && curve.GetType() != typeof(Polyline)))
        {
            throw new NotSupportedException("仅支持当前空间顶层原生 Line/Arc/Circle/Ellipse/Spline/二维 Polyline。");
        }
        if (!allowLocked && ((LayerTableRecord)tr.GetObject(curve.LayerId, OpenMode.ForRead)).IsLocked)
        {
            throw new NotSupportedException("来源位于锁层；不自动解锁。");
        }
        return curve;
    }

    /// <summary>
    /// Adds each source once; the state entry and the captured metadata are recorded together, and
    /// Apply later copies that metadata to outputs.
    /// </summary>
    private static void AddInput(CurveToolsPreview preview, Curve source, Transaction tr, CancellationToken token)
    {
        if (preview.Inputs.Any(i => i.Id == source.ObjectId))
        {
            return;
        }
        preview.State.Add(source, tr, token);
        preview.Inputs.Add(new CurveToolsPreview.Input(source.ObjectId, CurveMetadata.Capture(source, tr, token)));
    }

    /// <summary>
    /// Takes ownership of result and disposes it if anything fails. Entity properties such as layer
    /// are copied from the source before the signature is read, so Apply compares against the
    /// finished state. Zero, negative or non-finite lengths are rejected.
    /// </summary>
    private static void AddOutput(CurveToolsPreview preview, Curve source, Curve result, double? measuredLength = null)
    {
        try
        {
            result.SetPropertiesFrom(source);
            var length = result.GetDistanceAtParameter(result.EndParam) - result.GetDistanceAtParameter(result.StartParam);
            if (!Finite(length) || length <= 0)
            {
                throw new InvalidOperationException("结果曲线退化或长度不可表达。");
            }
            preview.Outputs.Add(new CurveToolsPreview.Output(source.ObjectId, result, StoredStateFiler.Read(result), measuredLength));
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// NaN and both infinities count as non-finite.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    /// <summary>
    /// With Conditional, calls and their interpolated arguments are removed entirely from non-DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void TraceDebug(string value) => Trace.WriteLine("[FsCadCurveTools] " + value);

    /// <summary>
    /// Splits a spline into consecutive branches, each a single span whose control points are
    /// monotone along some axis. Each branch is turned into a database curve and checked against
    /// the source at five points. Branches are appended in parameter order, so consecutive indices
    /// are adjacent and AreAdjacent can skip their shared joints.
    /// </summary>
    private static void AddSplineBreakEdges(
        Spline source, List<BreakEdge> output, double tolerance,
        CancellationToken token)
    {
        // Positive tolerance is required because every branch is verified against the source with
        // it.
        if (tolerance <= 0)
        {
            throw new ArgumentException("样条打断须明确提供正的几何核验长度容差，不使用固定离散误差。");
        }
        using var original = source.GetGeCurve();
        if (original is not NurbCurve3d ge)
        {
            throw new NotSupportedException("宿主没有返回NURBS样条几何。");
        }
        using var interval = ge.GetInterval();
        // The GE parameter range must equal the database one within roundoff, so branch parameters
        // can be evaluated on the source directly.
        var termTolerance = PlaneRoundoff * Math.Max(Math.Abs(source.StartParam), Math.Abs(source.EndParam));
        if (Math.Abs(interval.LowerBound - source.StartParam) > termTolerance ||
            Math.Abs(interval.UpperBound - source.EndParam) > termTolerance)
        {
            throw new NotSupportedException("GE与数据库样条参数域不对应，不能猜测自交分支里程。");
        }
        var pieces = new List<(Curve Curve, double SourceStart, double SourceEnd)>();
        try
        {
            Visit(ge, 0);
            for (var i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var sourceStart = source.GetDistanceAtParameter(piece.SourceStart);
                output.Add(new BreakEdge(piece.Curve, source.ObjectId, sourceStart,
                    i, pieces.Count, source.Closed, piece.SourceStart, piece.SourceEnd));
            }
            TraceDebug($"Stage=SplineBranches; Source={source.Handle}; Pieces={pieces.Count}; VerificationTolerance={tolerance:G17}");
        }
        catch
        {
            foreach (var piece in pieces) piece.Curve.Dispose();
            throw;
        }
        // Recursively halves a NURBS curve until each part is a provably monotone span, appending
        // those leaves to pieces from left to right.
        void Visit(NurbCurve3d curve, int depth)
        {
            token.ThrowIfCancellationRequested();
            if (pieces.Count >= MaximumBreakEdges)
            {
                throw new NotSupportedException("样条单调分支超过一万段限制。");
            }
            using var range = curve.GetInterval();
            var data = curve.DefinitionData;
            // Only knots strictly inside the interval mark span boundaries; end knots and repeats
            // are excluded.
            var internalKnotValues = data.Knots.Cast<double>()
                .Where(k => k > range.LowerBound && k < range.UpperBound)
                .Distinct()
                .OrderBy(k => k)
                .ToArray();
            var controlPoints = data.ControlPoints.Cast<Point3d>().ToArray();
            var rawWeights = data.Weights.Cast<double>().ToArray();
            // At least two finite control points are required, plus one finite positive weight per
            // point when rational; positive weights keep the curve inside the hull of its control
            // points, on which the monotone test relies.
            if (controlPoints.Length < 2 || controlPoints.Any(p => !Finite(p.X) || !Finite(p.Y) || !Finite(p.Z)) ||
                (data.Rational && (rawWeights.Length != controlPoints.Length ||
                    rawWeights.Any(w => !Finite(w) || w <= 0))))
            {
                throw new NotSupportedException("样条控制点/正权重不满足单调分支证明条件。");
            }
            // A single span whose control polygon is monotone along one axis yields a curve
            // monotone along that axis, by the variation-diminishing property of B-splines with
            // positive weights.
            if (internalKnotValues.Length == 0 && Monotone(controlPoints))
            {
                var native = Curve.CreateFromGeCurve(curve);
                try
                {
                    // Compares the source at a proportional parameter with the new curve at the
                    // same fraction of its own range; any gap above tolerance rejects the spline
                    // rather than approximating it.
                    foreach (var fraction in new[] { 0.0, .25, .5, .75, 1.0 })
                    {
                        var localParameter = range.LowerBound +
                            (range.UpperBound - range.LowerBound) * fraction;
                        var breakParameter = native.StartParam + (native.EndParam - native.StartParam) * fraction;
                        if (source.GetPointAtParameter(localParameter).DistanceTo(
                            native.GetPointAtParameter(breakParameter)) > tolerance)
                        {
                            throw new NotSupportedException("原生分段样条参数不能映射回来源，不近似改写分支。");
                        }
                    }
                    pieces.Add((native, range.LowerBound, range.UpperBound));
                    return;
                }
                catch
                {
                    native.Dispose();
                    throw;
                }
            }
            // Splits at the middle internal knot to halve the remaining spans, or at the parameter
            // midpoint of a single non-monotone span.
            var split = internalKnotValues.Length > 0
                ? internalKnotValues[internalKnotValues.Length / 2]
                : range.LowerBound + (range.UpperBound - range.LowerBound) / 2;
            // Gives up at the depth cap, or when the split point is not strictly inside the
            // interval.
            if (depth >= MaximumSplineSplitDepth || split <= range.LowerBound || split >= range.UpperBound)
            {
                throw new NotSupportedException("样条含无法证明单调的病态/退化分支，达到分割精度界限；来源保持不变。");
            }
            var children = curve.GetSplitCurves(split);
            try
            {
                if (children.Length != 2 || children.Any(c => c is not NurbCurve3d))
                {
                    throw new NotSupportedException("宿主未返回两个NURBS子分支。");
                }
                // Left before right keeps pieces in increasing parameter order.
                Visit((NurbCurve3d)children[0], depth + 1);
                Visit((NurbCurve3d)children[1], depth + 1);
            }
            finally
            {
                // Leaves have already been turned into database curves by this point, so the GE
                // children can be disposed here.
                foreach (var child in children) child.Dispose();
            }
        }
    }
    /// <summary>
    /// True if, on some axis whose first and last values differ, the values never reverse
    /// direction. Axes with equal end values are skipped even if they vary. Example: (0,0), (1,5),
    /// (2,1) returns true through X, even though Y rises and falls.
    /// </summary>
    private static bool Monotone(Point3d[] points)
    {
        for (var axis = 0; axis < 3; axis++)
        {
            var values = points.Select(p => axis == 0 ? p.X : axis == 1 ? p.Y : p.Z).ToArray();
            if (values[0] == values[^1])
            {
                continue;
            }
            // The direction of the end values sets the direction every step must follow; equal
            // neighbours are allowed.
            var increasing = values[0] < values[^1];
            var ok = true;
            for (var i = 1; i < values.Length; i++)
            {
                if (increasing ? values[i] < values[i - 1] : values[i] > values[i - 1])
                {
                    ok = false;
                    break;
                }
            }
            if (ok)
            {
                return true;
            }
        }
        return false;
    }
}
