/*
 * Builds a BVH whose primitives are ProjectionEdge lines, one line per primitive. Each line's box
 * spans its two endpoints, with the top raised by HeightOffset so the box also covers the space
 * above the line. The root range always covers every line.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection;

public class LineObjectsBVH : BVH
{
    private ObjectPrimitiveBuffer<ProjectionEdge>? _lineBuffer;

    public IReadOnlyList<ProjectionEdge> Lines => _lineBuffer?.Data ?? Array.Empty<ProjectionEdge>();

    public LineObjectsBVH(List<ProjectionEdge> lines, BvhBuildOptions options)
    {
        _lineBuffer = new ObjectPrimitiveBuffer<ProjectionEdge>(lines);
        PrimitiveBuffer = _lineBuffer;
        PrimitiveBufferStride = 1;

        // Defaults to 1000 when the options leave it unset.
        HeightOffset = options.HeightOffset ?? 1000.0;

        Init(options);
    }

    public override PrimitiveRange[] GetRootRanges((int, int)? range = null)
    {
        return new[]
        {
            new PrimitiveRange
            {
                Offset = 0,
                Count = _lineBuffer?.Length ?? 0
            }
        };
    }

    public override void WritePrimitiveBounds(int i, double[] targetBuffer, int writeOffset)
    {
        var line = _lineBuffer?.Get(i);
        if (line is null)
            return;

        var start = line.Start;
        var end = line.End;

        targetBuffer[writeOffset + 0] = Math.Min(start.X, end.X);
        targetBuffer[writeOffset + 1] = Math.Min(start.Y, end.Y);
        targetBuffer[writeOffset + 2] = Math.Min(start.Z, end.Z);

        targetBuffer[writeOffset + 3] = Math.Max(start.X, end.X);
        // Start (0,2,0) and end (4,5,1) with an offset of 1000 give min (0,2,0) and max
        // (4,1005,1).
        targetBuffer[writeOffset + 4] = Math.Max(start.Y, end.Y) + HeightOffset;
        targetBuffer[writeOffset + 5] = Math.Max(start.Z, end.Z);
    }
}
