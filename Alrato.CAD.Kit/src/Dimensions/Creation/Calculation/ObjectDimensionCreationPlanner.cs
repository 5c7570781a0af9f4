/*
 * Builds a dimension plan for a set of objects and returns a rejected plan with a reason, rather
 * than throwing, for every invalid input except null arguments. Feature positions are converted
 * into the working frame and unioned with the source bounds, and four dimension lines are pushed
 * out from that box by the offset. Features are split into left/right and bottom/top halves around
 * the reference point, sorted along each side's axis, and merged into stations within
 * LengthTolerance. Consecutive stations become chained linear items. Radius items follow when
 * IncludeRadii is set, and they share one ordinal counter with the chains.
 */
using Alrato.CAD.Kit.Dimensions.Creation.Models;
using System.Linq;
namespace Alrato.CAD.Kit.Dimensions.Creation.Calculation
{
    public static class ObjectDimensionCreationPlanner
    {
        /// <summary>按左、右、下、上生成外接范围尺寸和已授权半径尺寸。</summary>
        public static ObjectDimensionCreationPlan Build(
            System.Collections.Generic.IReadOnlyList<ObjectCreationSource> sources,
            ObjectDimensionCreationOptions options,
            double measurementFactor = 1)
        {
            CreationPoint origin;
            if (sources == null) throw new System.ArgumentNullException(nameof(sources));
            if (options == null) throw new System.ArgumentNullException(nameof(options));

            // Shared option errors are reported before any source or offset is examined.
            string optionsError = DimensionCreationPlanner.ValidateOptions(options.Common);
            if (optionsError != null) return Reject(optionsError);
            if (!CreationPoint.Finite(measurementFactor) || measurementFactor <= 0) return Reject("测量因子必须是有限正数。");
            if (!CreationPoint.Finite(options.Offset) || options.Offset <= 0)
                return Reject("请明确提供有限正数的外侧偏移，单位为图纸单位。");
            if (options.ReferencePoint == null || !InPlane(options.ReferencePoint.Value, options)) return Reject("分界基点必须是工作平面内的有限 WCS 点。");
            if (sources.Count == 0) return Reject("没有可标注来源。");
            // A single null source, blank key, invalid bounds or null collection rejects the whole
            // plan.
            if (sources.Any(source => source == null || string.IsNullOrWhiteSpace(source.Key) || !source.Bounds.IsValid || source.Features == null || source.Radii == null))
                return Reject("来源键、范围或特征集合无效。");
            // Keys are compared ordinally, so "A" and "a" are distinct, but two "A" sources reject
            // the plan.
            if (sources.Select(source => source.Key).Distinct(System.StringComparer.Ordinal).Count() != sources.Count)
                return Reject("来源键重复，请先按对象身份去重。");
            foreach (ObjectCreationSource source in sources)
            {
                // Each feature must point back to its owning source by key and lie on the working
                // plane, and an empty feature list is refused.
                if (source.Features.Count == 0 || source.Features.Any(feature => feature == null || feature.SourceKey != source.Key || string.IsNullOrWhiteSpace(feature.FeatureKey) || !InPlane(feature.Position, options)))
                    return Reject("来源特征缺失、不可追溯或不在指定工作平面。");
                if (source.Features.Select(feature => feature.FeatureKey).Distinct(System.StringComparer.Ordinal).Count() != source.Features.Count)
                    return Reject("同一来源的特征键重复。");
                // Radii are checked only when they will be output, so malformed radii pass when
                // IncludeRadii is false.
                if (options.IncludeRadii && (source.Radii.Any(radius => radius == null || radius.SourceKey != source.Key || string.IsNullOrWhiteSpace(radius.FeatureKey) || !InPlane(radius.Center, options) || !InPlane(radius.ChordPoint, options))
                    || source.Radii.Select(radius => radius.FeatureKey).Distinct(System.StringComparer.Ordinal).Count() != source.Radii.Count))
                    return Reject("半径来源或圆周锚点无效。");
            }

            ObjectCreationFeature[] features = sources.SelectMany(source => source.Features).ToArray();
            CreationPoint[] localFeatures = features.Select(feature => options.Frame.ToLocal(feature.Position)).ToArray();
            // Each source's Bounds are taken as given and combined with the local feature
            // positions, so a feature lying outside its source's bounds still widens the box.
            var unioned = new ObjectCreationBounds(
                System.Math.Min(sources.Min(source => source.Bounds.MinX), localFeatures.Min(point => point.X)),
                System.Math.Min(sources.Min(source => source.Bounds.MinY), localFeatures.Min(point => point.Y)),
                System.Math.Max(sources.Max(source => source.Bounds.MaxX), localFeatures.Max(point => point.X)),
                System.Math.Max(sources.Max(source => source.Bounds.MaxY), localFeatures.Max(point => point.Y)));
            double left = unioned.MinX - options.Offset;
            double right = unioned.MaxX + options.Offset;
            double bottom = unioned.MinY - options.Offset;
            double top = unioned.MaxY + options.Offset;
            // The strict comparisons catch an offset too small to move a large coordinate, for
            // example MinX = 1e17 with offset 1 leaves left equal to MinX.
            if (!new ObjectCreationBounds(left, bottom, right, top).IsValid || left >= unioned.MinX || right <= unioned.MaxX || bottom >= unioned.MinY || top <= unioned.MaxY)
                return Reject("外侧偏移溢出或小于当前坐标可表达的精度，无法保证尺寸线在范围外。");
            origin = options.Frame.ToLocal(options.ReferencePoint.Value);
            var chains = new System.Collections.Generic.List<ObjectDimensionChain>();
            int ordinal = 0;
            // This fixed order makes the ordinals run left, right, bottom, then top.
            foreach (ObjectDimensionSide side in new[] { ObjectDimensionSide.Left, ObjectDimensionSide.Right, ObjectDimensionSide.Bottom, ObjectDimensionSide.Top })
            {
                // Left and right chains measure along local Y, and bottom and top chains measure
                // along local X.
                bool vertical = side == ObjectDimensionSide.Left || side == ObjectDimensionSide.Right;
                // Each feature lands in exactly one of Left/Right and one of Bottom/Top. Equal
                // coordinates are ordered by source key and then feature key, so each station's
                // representative is deterministic.
                ObjectCreationFeature[] sideFeatures = features
                    .Where(feature => Belongs(options.Frame.ToLocal(feature.Position), origin, side, options.LengthTolerance))
                    .OrderBy(feature => Coordinate(options.Frame.ToLocal(feature.Position), vertical))
                    .ThenBy(feature => feature.SourceKey, System.StringComparer.Ordinal)
                    .ThenBy(feature => feature.FeatureKey, System.StringComparer.Ordinal)
                    .ToArray();

                var stations = new System.Collections.Generic.List<ObjectDimensionStation>();
                var current = new System.Collections.Generic.List<ObjectCreationFeature>();
                double currentCoordinate = 0;
                foreach (ObjectCreationFeature feature in sideFeatures)
                {
                    double coordinate = Coordinate(options.Frame.ToLocal(feature.Position), vertical);
                    // Grouping compares against the station's first coordinate, not the last one
                    // added. With tolerance 0.01, coordinates 0, 0.008 and 0.016 give stations at
                    // 0 and 0.016.
                    if (current.Count > 0 && coordinate - currentCoordinate > options.LengthTolerance)
                    {
                        stations.Add(new ObjectDimensionStation(currentCoordinate, current));
                        current.Clear();
                    }
                    if (current.Count == 0) currentCoordinate = coordinate;
                    current.Add(feature);
                }
                if (current.Count > 0) stations.Add(new ObjectDimensionStation(currentCoordinate, current));

                var items = new System.Collections.Generic.List<DimensionCreationItem>();
                // n stations yield n−1 chained items, and a side with fewer than two stations
                // still adds a chain with no items.
                for (int index = 1; index < stations.Count; index++)
                {
                    ObjectDimensionStation start = stations[index - 1];
                    ObjectDimensionStation end = stations[index];
                    double difference = end.Coordinate - start.Coordinate;
                    double measurement = difference * measurementFactor;
                    // Halving each coordinate before adding keeps the midpoint from overflowing
                    // when both values are large, for example stations at 10 and 30 put the line
                    // point at 20.
                    double parallel = start.Coordinate / 2 + end.Coordinate / 2;
                    // The line point sits on the offset edge of its side at local Z 0 and is then
                    // converted back to world coordinates.
                    var line = vertical
                        ? new CreationPoint(side == ObjectDimensionSide.Left ? left : right, parallel, 0)
                        : new CreationPoint(parallel, side == ObjectDimensionSide.Bottom ? bottom : top, 0);
                    CreationPoint world = options.Frame.ToWorld(line);
                    // One degenerate or non-finite span rejects the whole plan, not just that
                    // side.
                    if (!CreationPoint.Finite(difference) || difference <= options.LengthTolerance || !CreationPoint.Finite(measurement) || !world.IsFinite)
                        return Reject("投影尺寸退化或溢出。");
                    // Vertical chains get rotation π/2 and horizontal chains get 0. The raw
                    // difference is kept beside the scaled value, so a difference of 25 with
                    // factor 2 is measured as 50.
                    items.Add(new DimensionCreationItem(++ordinal, start.Representative, end.Representative, world, vertical ? System.Math.PI / 2 : 0, difference, measurement));
                }
                chains.Add(new ObjectDimensionChain(side, stations, items));
            }

            var radii = new System.Collections.Generic.List<ObjectDimensionRadiusItem>();
            if (options.IncludeRadii)
            {
                // Radii are ordered by source key and then feature key and are numbered after
                // every chain item.
                foreach (ObjectCreationRadialSource radius in sources.SelectMany(source => source.Radii)
                    .OrderBy(radius => radius.SourceKey, System.StringComparer.Ordinal).ThenBy(radius => radius.FeatureKey, System.StringComparer.Ordinal))
                {
                    // The radius is the world-space distance from Center to ChordPoint, before
                    // scaling.
                    double measured = radius.Center.DistanceTo(radius.ChordPoint);
                    double scaled = measured * measurementFactor;
                    if (!CreationPoint.Finite(measured) || measured <= options.LengthTolerance || !CreationPoint.Finite(scaled)) return Reject("半径退化或溢出。");
                    radii.Add(new ObjectDimensionRadiusItem(++ordinal, radius.SourceKey, radius.FeatureKey, radius.Center, radius.ChordPoint, measured, scaled));
                }
            }
            var plan = new ObjectDimensionCreationPlan(chains, radii, unioned, null);
            // When nothing was created, the chains, radii and bounds are still returned, now
            // carrying a reason.
            return plan.CreatedCount > 0 ? plan : new ObjectDimensionCreationPlan(chains, radii, unioned, "各侧不足两个不同投影站位，且没有获授权的半径输出。");
        }

        /// <summary>
        /// A point counts as in the plane when it is finite and its local Z lies within
        /// LengthTolerance of zero.
        /// </summary>
        private static bool InPlane(CreationPoint point, ObjectDimensionCreationOptions options)
            => point.IsFinite && System.Math.Abs(options.Frame.ToLocal(point).Z) <= options.LengthTolerance;
        private static double Coordinate(CreationPoint point, bool vertical) => vertical ? point.Y : point.X;
        /// <summary>
        /// A point within tolerance of the origin goes to Right or Top. With tolerance 0.01 and
        /// origin X 5, X = 4.995 is Right and X = 4.98 is Left.
        /// </summary>
        private static bool Belongs(CreationPoint point, CreationPoint origin, ObjectDimensionSide side, double tolerance)
            => side == ObjectDimensionSide.Left ? point.X - origin.X < -tolerance
                : side == ObjectDimensionSide.Right ? point.X - origin.X >= -tolerance
                : side == ObjectDimensionSide.Bottom ? point.Y - origin.Y < -tolerance : point.Y - origin.Y >= -tolerance;
        /// <summary>
        /// Rejected plans carry no chains, no radii and default bounds.
        /// </summary>
        private static ObjectDimensionCreationPlan Reject(string reason)
            => new ObjectDimensionCreationPlan(System.Array.Empty<ObjectDimensionChain>(), System.Array.Empty<ObjectDimensionRadiusItem>(), default, reason);
    }
}
