/*
 * Plans chained linear dimensions along a finite cut line in a working plane. Build takes each
 * intersection's station, its signed distance along the cut from Start in the frame's local
 * coordinates, and rejects points off the segment. Points within LengthTolerance of a group's
 * first station form one group, and the planner emits one dimension per adjacent pair of groups,
 * plus an optional overall dimension placed farther out. Except for null arguments, failures come
 * back as a plan carrying a reason rather than an exception. HasContinuousOverlap separately tests
 * whether a source segment lies along the cut, and it shares ValidateCut with Build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alrato.CAD.Kit.Dimensions.Creation.Models;

namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation
{
    public static class CrossingDimensionCreationPlanner
    {
        public static CrossingDimensionCreationPlan Build(
            IReadOnlyList<CrossingIntersection> intersections, CrossingDimensionCreationOptions options, double measurementFactor = 1.0d)
        {
            if (intersections == null) throw new ArgumentNullException(nameof(intersections));
            if (options is null) throw new ArgumentNullException(nameof(options));
            var stations = new List<CrossingDimensionStation>();
            // ValidateCut runs first so that Start and End are known to be present and in plane,
            // with a length above tolerance; the later `!` dereferences and the 1/measuredLength
            // division depend on that.
            var error = ValidateCut(options);
            if (error is not null) return New(reason: error);
            if (!CreationPoint.Finite(measurementFactor) || measurementFactor <= 0) return New(reason: "测量因子必须是有限正数。");
            var first = options.Frame.ToLocal(options.Start!.Value);
            var last = options.Frame.ToLocal(options.End!.Value);
            var raw = new CreationVector(last.X - first.X, last.Y - first.Y, 0);
            var measuredLength = Math.Sqrt(raw.LengthSquared);
            var direction = raw * (1 / measuredLength);
            // The normal is the direction turned 90° counterclockwise in local XY, so a signed dot
            // product with it tells which side of the cut a point lies on.
            var normal = new CreationVector(-direction.Y, direction.X, 0);
            var tolerance = options.LengthTolerance;
            var local = new List<(CrossingIntersection Item, double Station)>();
            foreach (var item in intersections)
            {
                if (item is null || string.IsNullOrWhiteSpace(item.SourceKey) || string.IsNullOrWhiteSpace(item.SegmentKey)
                    || !InPlane(item.Position, options)) return New(reason: "交点必须在工作平面内且具有明确来源。");
                var p = options.Frame.ToLocal(item.Position);
                // For a cut from (0,0) to (10,0), the point (4, 0.0001) gives station 4 and a
                // normal distance of 0.0001.
                var station = (p - first).Dot(direction);
                // Points may overshoot either end by up to the tolerance but no further, because
                // the cut is treated as finite rather than extended.
                if (!CreationPoint.Finite(station) || station < -tolerance || station > measuredLength + tolerance ||
                    Math.Abs((p - first).Dot(normal)) > tolerance) return New(reason: "交点不在本次有限截线上，不能作为无限延伸交点创建。");
                local.Add((item, station));
            }
            var ordered = new List<CrossingIntersection>();
            double stationValue = 0;
            // Ties on station are broken by ordinal key comparison and then coordinates, so the
            // output order is deterministic.
            foreach (var value in local.OrderBy(v => v.Station).ThenBy(v => v.Item.SourceKey, StringComparer.Ordinal)
                .ThenBy(v => v.Item.SegmentKey, StringComparer.Ordinal).ThenBy(v => v.Item.Position.X).ThenBy(v => v.Item.Position.Y).ThenBy(v => v.Item.Position.Z))
            {
                // The gap is measured from the group's first station rather than the previous
                // point, so a group cannot drift. With tolerance 0.01, stations 0, 0.006 and 0.012
                // split before 0.012.
                if (ordered.Count > 0 && value.Station - stationValue > tolerance)
                {
                    stations.Add(new CrossingDimensionStation(stationValue, ordered));
                    ordered.Clear();
                }
                // A group's coordinate is the station of its lowest member.
                if (ordered.Count == 0) stationValue = value.Station;
                ordered.Add(value.Item);
            }
            if (ordered.Count > 0) stations.Add(new CrossingDimensionStation(stationValue, ordered));
            // At least two distinct stations are needed to make one segment.
            if (stations.Count < 2) return New(reason: "有限截线上不足两个不同交点站位，不创建标注。");
            if (options.Placement is not { } placedValue || !InPlane(placedValue, options)) return New(reason: "请在工作平面内指定尺寸线放置位置。");
            var placed = placedValue;
            // The sign of this perpendicular distance chooses the side, and every segment
            // dimension line uses it.
            var offset = (options.Frame.ToLocal(placed) - first).Dot(normal);
            if (!CreationPoint.Finite(offset) || Math.Abs(offset) <= tolerance) return New(reason: "尺寸线放置点不能落在截线上，请重取位置。");
            // With only two stations a total would duplicate the single segment, so it is added
            // only for three or more.
            var includeTotal = options.IncludeTotal && stations.Count > 2;
            if (includeTotal && (!CreationPoint.Finite(options.TotalSpacing) || options.TotalSpacing <= 0))
                return New(reason: "附加总尺寸需要明确的有限正数间距，单位为图纸单位。");
            var angle = Math.Atan2(direction.Y, direction.X);
            var items = new List<DimensionCreationItem>();
            for (int i = 1; i < stations.Count; i++) if (!AddItem(stations[i - 1], stations[i], offset)) return New(reason: "分段尺寸计算溢出或退化。");
            // The total is pushed outward on the same side; for example an offset of −5 with
            // spacing 2 puts it at −7.
            if (includeTotal && !AddItem(stations[0], stations[stations.Count - 1], offset + Math.Sign(offset) * options.TotalSpacing)) return New(reason: "总尺寸计算溢出或间距不可表达。");
            if (includeTotal)
            {
                // The total was appended last, so it is the final item. Its line is re-measured
                // after the world round trip, and it is rejected if precision left it no farther
                // out than the segments.
                var totalLine = options.Frame.ToLocal(items[items.Count - 1].LinePoint);
                if (Math.Abs((totalLine - first).Dot(normal)) <= Math.Abs(offset)) return New(reason: "总尺寸间距小于当前坐标可表达精度，无法保证分离。");
            }
            return new CrossingDimensionCreationPlan(stations, items, includeTotal, null);
            // Builds a plan that defaults to the stations gathered so far and no dimensions; all
            // early returns pass only a reason.
            CrossingDimensionCreationPlan New(IReadOnlyList<CrossingDimensionStation>? source = null,
                IReadOnlyList<DimensionCreationItem>? dimensions = null, bool total = false, string? reason = null)
                => new(source ?? stations, dimensions ?? Array.Empty<DimensionCreationItem>(), total, reason);
            // Places the line point at the midpoint between two stations, shifted by signedOffset
            // along the normal. Halving each value before adding avoids overflow in a+b. For
            // stations 2 and 6 with offset 3 this gives first + 4·direction + 3·normal, length 4.
            // The method returns false instead of adding an item when its results are not finite
            // or the length is within tolerance.
            bool AddItem(CrossingDimensionStation a, CrossingDimensionStation b, double signedOffset)
            {
                var length = b.Coordinate - a.Coordinate;
                var measurement = length * measurementFactor;
                var raw = new CreationPoint(first.X, first.Y, 0) + direction * (a.Coordinate / 2 + b.Coordinate / 2);
                var line = options.Frame.ToWorld(raw + normal * signedOffset);
                if (!CreationPoint.Finite(length) || length <= tolerance || !CreationPoint.Finite(measurement) || !line.IsFinite) return false;
                items.Add(new DimensionCreationItem(items.Count + 1, a.Representative, b.Representative, line, angle, length, measurement));
                return true;
            }
        }
        /// <summary>
        /// Returns null if the common options pass and the cut's endpoints are in plane with an XY
        /// length above tolerance; otherwise it returns the message. Z is ignored in the length.
        /// </summary>
        internal static string? ValidateCut(CrossingDimensionCreationOptions options)
        {
            if (DimensionCreationPlanner.ValidateOptions(options.Common) is { } common) return common;
            if (options.Start is not { } start || options.End is not { } end || !InPlane(start, options) || !InPlane(end, options))
                return "有限截线首末点必须在工作平面内。";
            var raw = options.Frame.ToLocal(end) - options.Frame.ToLocal(start);
            var length = Math.Sqrt(raw.X * raw.X + raw.Y * raw.Y);
            return CreationPoint.Finite(length) && length > options.LengthTolerance ? null : "有限截线退化或长度溢出。";
        }
        /// <summary>
        /// Returns true only if the segment is longer than tolerance, nearly parallel to the cut,
        /// has both ends within tolerance of the cut's line, and its projection overlaps [0,
        /// length] by more than tolerance. A cut of 0..10 and a segment projecting to 8..15 overlap
        /// by 2. Invalid input throws here instead of returning a reason.
        /// </summary>
        public static bool HasContinuousOverlap(CreationPoint first, CreationPoint second, CrossingDimensionCreationOptions options)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            var error = ValidateCut(options);
            if (error is not null) throw new ArgumentException(error, nameof(options));
            if (!InPlane(first, options) || !InPlane(second, options))
                throw new ArgumentException("来源线段不在工作平面内。");
            var start = options.Frame.ToLocal(options.Start!.Value);
            var end = options.Frame.ToLocal(options.End!.Value);
            var a = options.Frame.ToLocal(first);
            var b = options.Frame.ToLocal(second);
            var raw = new CreationVector(end.X - start.X, end.Y - start.Y, 0);
            var length = Math.Sqrt(raw.LengthSquared);
            var direction = raw * (1 / length);
            var normal = new CreationVector(-direction.Y, direction.X, 0);
            var other = new CreationVector(b.X - a.X, b.Y - a.Y, 0);
            var otherLength = Math.Sqrt(other.LengthSquared);
            if (!CreationPoint.Finite(otherLength) || otherLength <= options.LengthTolerance) return false;
            // |other·normal|/otherLength is the sine of the angle to the cut, compared with the
            // sine of AngularTolerance capped at 90°.
            if (Math.Abs(other.Dot(normal)) / otherLength > Math.Sin(Math.Min(options.AngularTolerance, Math.PI / 2)) ||
                Math.Abs((a - start).Dot(normal)) > options.LengthTolerance ||
                Math.Abs((b - start).Dot(normal)) > options.LengthTolerance) return false;
            var low = Math.Min((a - start).Dot(direction), (b - start).Dot(direction));
            var high = Math.Max((a - start).Dot(direction), (b - start).Dot(direction));
            return Math.Min(length, high) - Math.Max(0, low) > options.LengthTolerance;
        }
        /// <summary>
        /// In plane means finite coordinates and a local Z within LengthTolerance.
        /// </summary>
        private static bool InPlane(CreationPoint point, CrossingDimensionCreationOptions options) =>
            point.IsFinite && Math.Abs(options.Frame.ToLocal(point).Z) <= options.LengthTolerance;
    }
}
