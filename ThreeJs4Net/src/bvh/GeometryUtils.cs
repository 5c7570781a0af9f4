/*
 * Helpers that turn a BufferGeometry's index, draw range and groups into primitive ranges for a
 * BVH build. Counts come from the index when there is one, and otherwise from the position
 * attribute. GetRootPrimitiveRanges combines the draw range from GetFullPrimitiveRange with the
 * group ranges from GetPrimitiveGroupRanges. It clips each group to the draw range and sweeps over
 * start and end events to keep only the covered regions. EnsureIndex gives an unindexed geometry a
 * sequential index.
 */
using AlbeDor.MathLib;
using System;
using System.Buffers;
using System.Collections.Generic;

namespace ThreeJs4Net.bvh
{
    public static class GeometryUtils
    {
        public static int GetVertexCount(BufferGeometry geometry)
        {
            if (geometry.index == null)
            {
                return geometry.attributes.position.count;
            }
            else
            {
                return geometry.index.count;
            }
        }

        public static int GetTriCount(BufferGeometry geometry)
        {
            // Integer division drops leftover vertices: 10 vertices give 3 triangles.
            return GetVertexCount(geometry) / 3;
        }

        public static int[] GetIndexArray(int vertexCount,
            bool useSharedArrayBuffer = false)
        {
            return new int[vertexCount];
        }

        public static void EnsureIndex(BufferGeometry geometry, BvhBuildOptions options)
        {
            if (geometry.index == null)
            {
                // Index i points at vertex i, so drawing through the new index matches drawing
                // without one.
                int /* as integer */ vertexCount = geometry.attributes.position.count;
                var index = GetIndexArray(vertexCount, options.UseSharedArrayBuffer);
                for (int /* as integer */ i = 0; i < vertexCount; i++)
                {
                    index[i] = i;
                }
                geometry.setIndex(index);
            }
        }

        public static PrimitiveRange GetFullPrimitiveRange(BufferGeometry geometry, (int start, int count)? range, int stride)
        {
            double triCount = (double)GetVertexCount(geometry) / stride;

            double setDrawStart;
            double setDrawCount;

            if (range != null)
            {
                setDrawStart = range.Value.start;
                setDrawCount = range.Value.count;
            }
            else
            {
                setDrawStart = geometry.drawRange.start;
                setDrawCount = geometry.drawRange.count;
            }

            double drawRangeStart = setDrawStart / stride;
            double drawRangeEnd = (setDrawStart + setDrawCount) / stride;

            double drawOffset = Math.Max(0, drawRangeStart);
            // Worked example with stride 3, 30 vertices and a draw range of start 4, count 9:
            // triCount is 10, start 1.33 and end 4.33, so Offset floors to 1 and Count to 3. An
            // oversized count such as int.MaxValue is capped at triCount.
            double primCount = Math.Min(triCount, drawRangeEnd) - drawOffset;

            return new PrimitiveRange
            {
                Offset = (int)Math.Floor(drawOffset),
                Count = (int)Math.Floor(primCount)
            };
        }

        public static List<PrimitiveRange> GetPrimitiveGroupRanges(BufferGeometry geometry, int stride)
        {
            var ranges = new List<PrimitiveRange>();
            var groups = geometry.groups;

            if (groups != null && groups.Length > 0)
            {
                for (int i = 0; i < groups.Length; i++)
                {
                    var group = groups[i];

                    int cstart = group.Start / stride;
                    // A negative or int.MaxValue count means the group runs to the end; it stays
                    // int.MaxValue instead of being divided and is resolved later against the
                    // primitive count.
                    int cCount = (group.Count == int.MaxValue || group.Count < 0)
                        ? int.MaxValue
                        : group.Count / stride;

                    ranges.Add(new PrimitiveRange
                    {
                        Offset = cstart,
                        Count = cCount
                    });
                }
            }

            return ranges;
        }


        public static PrimitiveRange[] GetRootPrimitiveRanges(BufferGeometry geometry, ValueTuple<int, int>? range, int stride)
        {
            PrimitiveRange drawRange = GetFullPrimitiveRange(geometry, range, stride);
            List<PrimitiveRange> groupRanges = GetPrimitiveGroupRanges(geometry, stride);


            if (groupRanges.Count == 0)
            {
                // With no groups, the clipped draw range alone is the root range.
                return new []{ drawRange };
            }


            List<PrimitiveRange> rootRanges = new List<PrimitiveRange>();

            int drawStart = drawRange.Offset;
            int drawEnd = drawRange.Offset + drawRange.Count;
            int vertexCount = GetVertexCount(geometry);
            int end = vertexCount / stride;

            List<GroupEvent> events = new List<GroupEvent>();

            foreach (var group in groupRanges)
            {
                int s = group.Offset;
                int c = group.Count;

                if (c < 0 || c == int.MaxValue)
                {
                    // Open-ended groups are resolved here to reach the last primitive, counted in
                    // primitives like every other value in this sweep.
                    c = end - s;
                }

                int e = group.Offset + c;

                //add events, only adding regions that fall within the draw range
                if (s < drawEnd && e > drawStart)
                {
                    // Only groups that overlap the draw range produce events, each clipped to it:
                    // group [2, 8) with draw range [0, 5) yields events at 2 and 5.
                    events.Add(new GroupEvent() { Pos = Math.Max(drawStart, s), IsStart = true});
                    events.Add(new GroupEvent() { Pos = Math.Min(drawEnd, e), IsStart = false});
                }
            }

            // Sort events: by position, then end-before-start
            events.Sort((a, b) => a.Pos != b.Pos ? a.Pos - b.Pos : (a.Type == "end" ? -1 : 1));

            // Sweep line to compute union
            int depth = 0;
            int? lastStart = null;

            for (int idx = 0; idx < events.Count; idx++)
            {
                var ev = events[idx];
                int pos = ev.Pos;

                // While depth is nonzero, the span since the previous event is covered by a group
                // and is emitted; spans at depth zero are gaps and are skipped, and equal
                // positions emit nothing. Overlapping groups [0, 4) and [2, 6) come out as the
                // adjacent ranges (0, 2), (2, 2) and (4, 2).
                if (depth != 0 && lastStart.HasValue && pos != lastStart.Value)
                {
                    rootRanges.Add(new PrimitiveRange
                    {
                        Offset = lastStart.Value,
                        Count = pos - lastStart.Value
                    });
                }

                depth += ev.IsStart ? 1 : -1;
                lastStart = pos;
            }

            return rootRanges.ToArray();
        }

        class GroupEvent
        {
            public int Pos;
            public bool IsStart;
            public string Type; // "start", "end"
        }
    }
}
