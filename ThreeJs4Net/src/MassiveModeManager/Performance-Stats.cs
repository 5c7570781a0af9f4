using System;
using System.Collections.Generic;

namespace ThreeJs4Net.MassiveModeManager
{
    /// <summary>
    /// Performance statistics
    /// </summary>
    public class PerformanceStats
    {
        /// <summary>
        /// Total object count
        /// </summary>
        public int TotalObjectCount { get; set; }

        /// <summary>
        /// Merged mesh count
        /// </summary>
        public int MergedMeshCount { get; set; }

        /// <summary>
        /// draw call count
        /// </summary>
        public int DrawCallCount { get; set; }

        /// <summary>
        /// Graphics card memory usage
        /// </summary>
        public long GpuMemoryUsage { get; set; }

        /// <summary>
        /// Fragmentation rate (0-1)
        /// </summary>
        public float FragmentationRate { get; set; }

        /// <summary>
        /// What are the current operations for the pending
        /// </summary>
        public int PendingOperationCount { get; set; }

        /// <summary>
        /// last update
        /// </summary>
        public DateTime LastUpdateTime { get; set; } = DateTime.Now;
    }

    internal static class RangeExt
    {
        /// <summary>
        /// End minus start; 2..5 gives 3. Both ends are read as offsets from the start, so this
        /// holds only for ranges without ^ indices.
        /// </summary>
        public static int Length(this System.Range range)
        {
            return range.End.Value - range.Start.Value;
        }
    }

    /// <summary>
    /// Space allocation results
    /// </summary>
    public struct SpaceAllocation
    {
        /// <summary>
        /// Vertex offset after allocation
        /// </summary>
        public int VertexOffset { get; set; }

        /// <summary>
        /// Vertex count
        /// </summary>
        public int VertexCount { get; set; }

        /// <summary>
        /// Whether it is successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Runs for new SpaceAllocation(); default(SpaceAllocation) skips it but gives the same
        /// zero and false values. Success stays false until set.
        /// </summary>
        public SpaceAllocation()
        {
            VertexOffset = 0;
            VertexCount = 0;
            Success = false;
        }
    }

    /// <summary>
    /// Tracking policy factory
    /// </summary>
    public static class TrackingStrategies
    {
        /// <summary>
        /// Full tracking policy (for group type)
        /// </summary>
        public static ObjectTrackingStrategy Group { get; } = new()
        {
            TrackTransform = true,
            TrackChildren = true,
            TrackMassiveTag = true,
            RecursiveTracking = true
        };

        /// <summary>
        /// Mesh Tracking Policy
        /// </summary>
        public static ObjectTrackingStrategy Mesh { get; } = new()
        {
            TrackTransform = true,
            TrackChildren = false,
            TrackMassiveTag = true,
            RecursiveTracking = false
        };

        /// <summary>
        /// LineSegments Tracking Policy
        /// </summary>
        public static ObjectTrackingStrategy LineSegments { get; } = new()
        {
            TrackTransform = true,
            TrackChildren = false,
            TrackMassiveTag = true,
            RecursiveTracking = false
        };

        /// <summary>
        /// Static object tracking policies
        /// </summary>
        public static ObjectTrackingStrategy Static { get; } = new()
        {
            TrackTransform = true,
            TrackChildren = true,
            TrackMassiveTag = true,
            RecursiveTracking = true
        };

        /// <summary>
        /// Tracking policies for the smallest collection
        /// </summary>
        public static ObjectTrackingStrategy Minimal { get; } = new()
        {
            TrackTransform = false,
            TrackChildren = false,
            TrackMassiveTag = true,
            RecursiveTracking = false
        };
    }

    /// <summary>
    /// Vertex allocation exception
    /// </summary>
    public class VertexAllocationException : MassiveModelManagerException
    {
        public int RequestedVertices { get; }
        public int AvailableVertices { get; }

        /// <summary>
        /// A request of 500 with 200 free gives "Cannot allocate 500 vertices, only 200 available".
        /// </summary>
        public VertexAllocationException(int requestedVertices, int availableVertices)
            : base($"Cannot allocate {requestedVertices} vertices, only {availableVertices} available")
        {
            RequestedVertices = requestedVertices;
            AvailableVertices = availableVertices;
        }
    }

    /// <summary>
    /// Vertex attribute buffer
    /// </summary>
    public class VertexBuffers : IDisposable
    {
        /// <summary>
        /// Position Buffer (Vec3, 12 bytes per vertex)
        /// </summary>
        public GLBufferWrapper? Position { get; set; }

        /// <summary>
        /// Normal Buffer (Vec3, 12 bytes per vertex)
        /// </summary>
        public GLBufferWrapper? Normal { get; set; }

        /// <summary>
        /// UVBuffer (Vec2, 8 bytes per vertex)
        /// </summary>
        public GLBufferWrapper? UV { get; set; }

        /// <summary>
        /// MassivTagBuffer (uint, 4 bytes per vertex)
        /// </summary>
        public GLBufferWrapper? MassivTag { get; set; }

        /// <summary>
        /// Index buffer (vertex index, size per vertex can vary)
        /// </summary>
        public GLBufferWrapper? Index { get; set; }

        /// <summary>
        ///Other custom vertex attributes (dictionary can be extended in the future)
        /// </summary>
        public Dictionary<string, GLBufferWrapper> CustomAttributes { get; } = new();

        /// <summary>
        /// Get buffer properties supported by the current geometry.
        /// </summary>
        public Dictionary<string, BufferAttribute> GetAllVertexAttributes()
        {
            // Index is never included. Custom attributes are added last, so a custom key such as
            // "position" overwrites the built-in one. Each GLAttribute must be a BufferAttribute,
            // otherwise the cast throws InvalidCastException.
            var attributes = new Dictionary<string, BufferAttribute>();

            if (Position != null) attributes["position"] = Position.GLAttribute;
            if (Normal != null) attributes["normal"] = Normal.GLAttribute;
            if (UV != null) attributes["uv"] = UV.GLAttribute;
            if (MassivTag != null) attributes["massivetag"] = MassivTag.GLAttribute;
            foreach (var customAttr in CustomAttributes)
                attributes[customAttr.Key] = customAttr.Value.GLAttribute;

            return attributes;
        }

        /// <summary>
        /// Get the size of the current vertex (excluding the index).
        /// </summary>
        public int GetVertexSize()
        {
            // Custom attributes and the index are not counted; with all four buffers the size is
            // 12 + 12 + 8 + 4 = 36.
            var size = 0;
            if (Position != null) size += 3 * sizeof(float); // 12
            if (Normal != null) size += 3 * sizeof(float); // 12
            if (UV != null) size += 2 * sizeof(float); //  8
            if (MassivTag != null) size += sizeof(UInt32); //  4
            return size; // total 36bytes
        }

        /// <summary>
        /// Release all buffers
        /// </summary>
        public void Dispose()
        {
            // Also disposes the index and custom buffers; the custom dictionary is cleared
            // afterwards.
            Position?.Dispose();
            Normal?.Dispose();
            UV?.Dispose();
            MassivTag?.Dispose();
            Index?.Dispose();

            foreach (var buffer in CustomAttributes.Values)
                buffer.Dispose();

            CustomAttributes.Clear();
        }
    }
}
