/*
 * Turns 3D solids into a 2D provider holding their contour projection as lines and polylines.
 * Solids come from a temporary component instance or, failing that, straight from the solid
 * provider's embedded document. CreateFromSolids projects them, keeps only straight segments,
 * merges overlapping collinear segments, then links touching segments into chains. A chain of one
 * segment becomes an LcLine and a longer chain becomes an LcPolyLine in the new provider's
 * embedded model space. ReplaceOrAdd wraps this for a component definition: it swaps out a 2D
 * provider of the same name, decides the default flag, and links the 3D provider to the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// 从三维Provider计算结果中提取轮廓投影线，生成二维Provider。
    /// </summary>
    public static class ContourProjection2dProviderBuilder
    {
        public const string DefaultProviderName = "轮廓投影";
        public const string DefaultUseType = "平面";

        private const double MinLineLength = 0.5;
        /// <summary>
        /// Distance tolerance in drawing units: segments no longer than this are dropped, collinear
        /// gaps up to this are bridged, offsets and endpoints are bucketed in steps of this size,
        /// and endpoints within this distance are joined.
        /// </summary>
        private const double PointTolerance = 0.5;
        /// <summary>
        /// Step for quantizing unit-direction components, and the band within which a direction's X
        /// counts as zero when choosing its canonical sign.
        /// </summary>
        private const double AngleTolerance = 1e-6;

        public static Shape2dProviderSource CreateFromSolids(
            IEnumerable<Solid3d> solids,
            string providerName,
            string relative3dName,
            bool isDefault = true)
        {
            var results = ComInsExt.GetContourProjectionResult(solids);
            // A null result or groups with no curves at all give null, so callers never receive an
            // empty provider; null Curve2ds lists count as zero.
            if (results == null || results.Sum(group => group.Curve2ds?.Count ?? 0) == 0)
                return null;

            var shape2d = GeometryProviderSource.CreateEmbedDocProvider(GeometryType.Shape2d) as Shape2dProviderSource;
            // A blank name falls back to DefaultProviderName.
            shape2d.Name = string.IsNullOrWhiteSpace(providerName) ? DefaultProviderName : providerName;
            shape2d.UseType = DefaultUseType;
            shape2d.IsDefault = isDefault;
            shape2d.Relative3dName = relative3dName;

            // Only Line2d results are used; other curve kinds in the groups are dropped before
            // merging and chaining.
            foreach (var chain in BuildLineChains(
                OptimizeProjectionLines(results
                    .SelectMany(group => group.Curve2ds ?? new ListEx<Curve2d>())
                    .OfType<Line2d>()
                    .ToList())))
            {
                // A one-segment chain is stored as a plain line rather than as a one-segment
                // polyline.
                if (chain.Count == 1)
                {
                    var line = chain[0];
                    shape2d.EmbedDoc.ModelSpace.InsertElement(new LcLine(line.Start.Clone(), line.End.Clone()));
                    continue;
                }

                // Segments are copied in chain order, so each one starts where the previous one
                // ends.
                var polyline = new LcPolyLine()
                {
                    Curve2ds = chain
                        .Select(line => new Line2d(line.Start.Clone(), line.End.Clone()))
                        .Cast<Curve2d>()
                        .ToLcListCurve()
                };
                shape2d.EmbedDoc.ModelSpace.InsertElement(polyline);
            }

            // Merging can discard every segment when all are too short, and that case also returns
            // null.
            if (!shape2d.EmbedDoc.ModelSpace.Elements.Any())
            {
                return null;
            }

            return shape2d;
        }

        public static Shape2dProviderSource CreateFromSolidProvider(
            LcComponentDefinition definition,
            Solid3dProviderSource solidProvider,
            string providerName = DefaultProviderName,
            bool isDefault = true)
        {
            // Null inputs give null, the same answer as an empty projection.
            if (definition == null || solidProvider == null)
                return null;

            var solids = CollectProjectionSolids(definition, solidProvider);
            // The solid provider's Name is recorded as the new provider's 3D source.
            return CreateFromSolids(solids, providerName, solidProvider.Name, isDefault);
        }

        public static bool ReplaceOrAdd(
            LcComponentDefinition definition,
            Solid3dProviderSource solidProvider,
            string providerName,
            out string message)
        {
            message = null;
            if (definition == null)
            {
                message = "构件定义为空";
                return false;
            }

            if (solidProvider == null)
            {
                message = "没有可用的三维Provider";
                return false;
            }

            providerName = string.IsNullOrWhiteSpace(providerName) ? DefaultProviderName : providerName;
            // Matches by exact name; only the first match is replaced.
            var existingProvider = definition.Shape2dProviders.FirstOrDefault(p => p.Name == providerName);
            // The new provider is default if the one it replaces was default, or if no other
            // provider is default. Example: with A (default) and B, regenerating B gives false and
            // it is appended at the end; regenerating A gives true. With no default anywhere, the
            // new provider becomes default.
            var isDefault = existingProvider?.IsDefault == true
                || !definition.Shape2dProviders.Any(p => !ReferenceEquals(p, existingProvider) && p.IsDefault);

            Shape2dProviderSource shape2d;
            // Generation errors are reported through message; the definition is still unchanged at
            // this point because the old provider is removed only after a new one was built.
            try
            {
                shape2d = CreateFromSolidProvider(definition, solidProvider, providerName, isDefault);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            if (shape2d == null)
            {
                message = "没有生成有效投影线";
                return false;
            }

            if (existingProvider != null)
            {
                definition.Shape2dProviders.Remove(existingProvider);
            }

            // Clears the flag on every remaining provider so the new default is the only one
            // flagged, and it is then placed first.
            if (isDefault)
            {
                foreach (var provider in definition.Shape2dProviders)
                    provider.IsDefault = false;
            }

            if (isDefault)
            {
                definition.Shape2dProviders.Insert(0, shape2d);
            }
            else
            {
                definition.Shape2dProviders.Add(shape2d);
            }

            // Links the 3D provider to the new 2D provider by name.
            solidProvider.Relative2dName = shape2d.Name;
            message = existingProvider == null ? "已生成" : "已更新";
            return true;
        }

        private static List<Solid3d> CollectProjectionSolids(LcComponentDefinition definition, Solid3dProviderSource solidProvider)
        {
            var options = ModelOptions.Default.Clone();
            // Solids are requested at the minimal level of detail.
            options.LOD = ModelLOD.Minimal;

            try
            {
                var instance = new LcComponentInstance(definition);
                // First source: solids collected through a temporary instance of the definition,
                // keeping only valid meshes. An exception or an empty result falls through to the
                // embedded-document source.
                var solids = instance.CollectSolidInfos(solidProvider, options).Item1?
                    .Where(IsValidProjectionSolid)
                    .ToList();
                if (solids?.Count > 0)
                {
                    return solids;
                }
            }
            catch (Exception)
            {
                // Provider-level generation can still proceed when model-level collection is unavailable.
            }

            // The fallback applies only to embedded-document providers; any other source type
            // yields an empty list.
            if (solidProvider.SourceType == GeometrySouceType.EmbedDoc)
            {
                return CollectEmbedDocSolidsDirect(solidProvider, options);
            }

            return new List<Solid3d>();
        }

        private static List<Solid3d> CollectEmbedDocSolidsDirect(Solid3dProviderSource solidProvider, ModelOptions options)
        {
            var result = new List<Solid3d>();
            // A missing document, model space or element list gives an empty list.
            if (solidProvider.EmbedDoc?.ModelSpace?.Elements == null)
                return result;

            foreach (var solidElement in solidProvider.EmbedDoc.ModelSpace.Elements.OfType<LcSolid3d>())
            {
                var solid = CreateProjectionMesh(solidElement, options);
                if (IsValidProjectionSolid(solid))
                    result.Add(solid);
            }

            return result;
        }

        /// <summary>
        /// Tries three ways in order and returns the first that does not throw: GetSolid with the
        /// options, then a mesh built with the element's transform, then a mesh in the element's
        /// own coordinates without a transform. Returns null when every attempt throws.
        /// </summary>
        private static Solid3d CreateProjectionMesh(LcSolid3d solidElement, ModelOptions options)
        {
            if (solidElement == null)
                return null;

            try
            {
                solidElement.UpdateSolid();
                return solidElement.GetSolid(options);
            }
            catch (Exception)
            {
            }

            try
            {
                solidElement.UpdateSolid();
                return solidElement.Solid3d?.CreateMeshWithTrans(solidElement.Transform3d, options.LOD);
            }
            catch (Exception)
            {
            }

            try
            {
                return solidElement.Solid3d?.CreateMeshWithTrans(null, options.LOD);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Requires a vertex array with at least nine entries; solids with a smaller or missing
        /// array are skipped.
        /// </summary>
        private static bool IsValidProjectionSolid(Solid3d solid)
        {
            return solid?.Geometry?.Verteics != null
                && solid.Geometry.Verteics.Length >= 9;
        }

        /// <summary>
        /// Merges collinear overlapping segments. Segments are bucketed by quantized direction and
        /// offset, their intervals along that direction are sorted, and a run grows while the next
        /// start lies within PointTolerance of the current end. Example: (0,0)-(10,0) and
        /// (9.8,0)-(20,0) share key (1000000, 0, 0) with intervals [0,10] and [9.8,20]; 9.8 &lt;=
        /// 10.5, so they become one line (0,0)-(20,0).
        /// </summary>
        private static List<Line2d> OptimizeProjectionLines(List<Line2d> lines)
        {
            if (lines == null || lines.Count == 0)
                return new List<Line2d>();

            var buckets = new Dictionary<ProjectionLineKey, List<ProjectionLineInterval>>();
            foreach (var line in lines)
            {
                if (!TryGetProjectionLine(line, out var key, out var interval))
                    continue;

                if (!buckets.TryGetValue(key, out var intervals))
                {
                    intervals = new List<ProjectionLineInterval>();
                    buckets.Add(key, intervals);
                }

                intervals.Add(interval);
            }

            var result = new List<Line2d>();
            foreach (var bucket in buckets)
            {
                var key = bucket.Key;
                var intervals = bucket.Value
                    .OrderBy(interval => interval.Start)
                    .ThenBy(interval => interval.End)
                    .ToList();
                if (intervals.Count == 0)
                    continue;

                var start = intervals[0].Start;
                var end = intervals[0].End;
                for (int i = 1; i < intervals.Count; i++)
                {
                    var current = intervals[i];
                    // A gap or overlap up to PointTolerance joins the run; a larger gap closes it
                    // and starts a new one.
                    if (current.Start <= end + PointTolerance)
                    {
                        end = Math.Max(end, current.End);
                    }
                    else
                    {
                        AddMergedLine(result, key, start, end);
                        start = current.Start;
                        end = current.End;
                    }
                }

                // Flushes the last run of the bucket, which the loop never emits.
                AddMergedLine(result, key, start, end);
            }

            return result;
        }

        /// <summary>
        /// Describes a segment as a carrier line plus an interval: unit direction d, offset along
        /// the normal (-d.Y, d.X), and start and end as the endpoints projected onto d. Fails for
        /// null points or for segments no longer than PointTolerance.
        /// </summary>
        private static bool TryGetProjectionLine(Line2d line, out ProjectionLineKey key, out ProjectionLineInterval interval)
        {
            key = default;
            interval = default;

            if (line?.Start == null || line.End == null)
                return false;

            var direction = line.End - line.Start;
            var length = direction.Length();
            if (length <= PointTolerance)
                return false;

            direction = direction / length;
            // Canonical sign: d is flipped so X is positive or, with X about zero, Y is
            // non-negative, so a segment drawn either way gets the same key.
            if (direction.X < -AngleTolerance || (Math.Abs(direction.X) <= AngleTolerance && direction.Y < 0))
                direction = -direction;

            var normal = new Vector2(-direction.Y, direction.X);
            var offset = Vector2.Dot(normal, line.Start);
            var start = Vector2.Dot(direction, line.Start);
            var end = Vector2.Dot(direction, line.End);
            // Keeps Start <= End so intervals sort and merge by their left edge.
            if (start > end)
            {
                var temp = start;
                start = end;
                end = temp;
            }

            // Direction is quantized in steps of AngleTolerance and offset in steps of
            // PointTolerance. Example: (0,3)-(5,3) has d = (1,0) and offset 3, giving key
            // (1000000, 0, 6). Values that round to different integers land in different buckets
            // even when close.
            key = new ProjectionLineKey(
                Quantize(direction.X, AngleTolerance),
                Quantize(direction.Y, AngleTolerance),
                Quantize(offset, PointTolerance));
            interval = new ProjectionLineInterval(start, end);
            return true;
        }

        /// <summary>
        /// Rebuilds a segment from a bucket key and a merged interval, dropping runs not longer
        /// than PointTolerance. The line sits at the quantized offset, so it can shift by up to
        /// half of PointTolerance from its source segments.
        /// </summary>
        private static void AddMergedLine(List<Line2d> result, ProjectionLineKey key, double start, double end)
        {
            if (end - start <= PointTolerance)
                return;

            var direction = new Vector2(key.DirX * AngleTolerance, key.DirY * AngleTolerance).Normalize();
            var normal = new Vector2(-direction.Y, direction.X);
            var offset = key.Offset * PointTolerance;
            var startPoint = direction * start + normal * offset;
            var endPoint = direction * end + normal * offset;
            result.Add(new Line2d(startPoint, endPoint));
        }

        private static long Quantize(double value, double tolerance)
        {
            // Math.Round rounds exact halves to the even integer.
            return (long)Math.Round(value / tolerance);
        }

        /// <summary>
        /// Links segments into chains greedily: every endpoint is indexed in a grid of
        /// PointTolerance cells, then each unused segment seeds a chain that grows at its end and
        /// then at its start until nothing unused touches. Each segment lands in exactly one chain,
        /// and input order decides which segment seeds each chain.
        /// </summary>
        private static List<List<Line2d>> BuildLineChains(List<Line2d> lines)
        {
            var result = new List<List<Line2d>>();
            if (lines == null || lines.Count == 0)
                return result;

            var endpointMap = new Dictionary<PointKey, List<int>>();

            void AddEndpoint(Vector2 point, int lineIndex)
            {
                var key = new PointKey(Quantize(point.X, PointTolerance), Quantize(point.Y, PointTolerance));
                if (!endpointMap.TryGetValue(key, out var list))
                {
                    list = new List<int>();
                    endpointMap.Add(key, list);
                }

                list.Add(lineIndex);
            }

            for (int i = 0; i < lines.Count; i++)
            {
                AddEndpoint(lines[i].Start, i);
                AddEndpoint(lines[i].End, i);
            }

            var used = new bool[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                if (used[i])
                    continue;

                used[i] = true;
                var chain = new LinkedList<Line2d>();
                chain.AddLast(CloneLine(lines[i]));

                ExtendChain(chain, true, used, endpointMap, lines);
                ExtendChain(chain, false, used, endpointMap, lines);

                result.Add(chain.ToList());
            }

            return result;
        }

        /// <summary>
        /// Grows one side of a chain. Only segments indexed in the same grid cell as the free
        /// endpoint are candidates, and the first unused one with an endpoint within PointTolerance
        /// is taken. Each step marks a segment used, so the loop ends.
        /// </summary>
        private static void ExtendChain(
            LinkedList<Line2d> chain,
            bool atEnd,
            bool[] used,
            Dictionary<PointKey, List<int>> endpointMap,
            List<Line2d> lines)
        {
            while (true)
            {
                var attach = atEnd ? chain.Last.Value.End : chain.First.Value.Start;
                var key = new PointKey(Quantize(attach.X, PointTolerance), Quantize(attach.Y, PointTolerance));
                if (!endpointMap.TryGetValue(key, out var candidates))
                    return;

                int bestIndex = -1;
                bool reverse = false;
                foreach (var index in candidates)
                {
                    if (used[index])
                        continue;

                    var candidate = lines[index];
                    var distToStart = candidate.Start.DistanceTo(attach);
                    var distToEnd = candidate.End.DistanceTo(attach);
                    if (distToStart <= PointTolerance || distToEnd <= PointTolerance)
                    {
                        bestIndex = index;
                        // reverse means the candidate touches with its End rather than its Start.
                        reverse = distToEnd <= PointTolerance;
                        break;
                    }
                }

                if (bestIndex < 0)
                    return;

                used[bestIndex] = true;
                var next = CloneLine(lines[bestIndex]);

                // At the end a segment must start at the attach point, so it is flipped when its
                // End touched; at the front it must end there, so it is flipped when its Start
                // touched.
                if (atEnd)
                {
                    if (reverse)
                        next = new Line2d(next.End.Clone(), next.Start.Clone());
                    chain.AddLast(next);
                }
                else
                {
                    if (!reverse)
                        next = new Line2d(next.End.Clone(), next.Start.Clone());
                    chain.AddFirst(next);
                }
            }
        }

        private static Line2d CloneLine(Line2d line)
        {
            return new Line2d(line.Start.Clone(), line.End.Clone());
        }

        /// <summary>
        /// Grid cell of a point in PointTolerance steps, used to find nearby endpoints.
        /// </summary>
        private readonly struct PointKey : IEquatable<PointKey>
        {
            public PointKey(long x, long y)
            {
                X = x;
                Y = y;
            }

            public long X { get; }

            public long Y { get; }

            public bool Equals(PointKey other)
            {
                return X == other.X && Y == other.Y;
            }

            public override bool Equals(object obj)
            {
                return obj is PointKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(X, Y);
            }
        }

        /// <summary>
        /// Identifies a carrier line by quantized direction components and quantized normal offset.
        /// </summary>
        private readonly struct ProjectionLineKey : IEquatable<ProjectionLineKey>
        {
            public ProjectionLineKey(long dirX, long dirY, long offset)
            {
                DirX = dirX;
                DirY = dirY;
                Offset = offset;
            }

            public long DirX { get; }

            public long DirY { get; }

            public long Offset { get; }

            public bool Equals(ProjectionLineKey other)
            {
                return DirX == other.DirX && DirY == other.DirY && Offset == other.Offset;
            }

            public override bool Equals(object obj)
            {
                return obj is ProjectionLineKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return HashCode.Combine(DirX, DirY, Offset);
            }
        }

        /// <summary>
        /// Start and end distances of a segment along its key's direction, with Start &lt;= End.
        /// </summary>
        private readonly struct ProjectionLineInterval
        {
            public ProjectionLineInterval(double start, double end)
            {
                Start = start;
                End = end;
            }

            public double Start { get; }

            public double End { get; }
        }
    }
}
