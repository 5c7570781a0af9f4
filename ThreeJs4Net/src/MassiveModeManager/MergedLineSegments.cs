/*
 * A single LineSegments object that packs many line objects into shared buffers. Adding, removing,
 * vertex updates, stats and optimization all go to MergedObjectCore. The constructor gives the
 * core line-specific hooks: no extra required attributes, material matching by LineMaterialEqual,
 * and render materials from getMaterials. Dispose releases the core and drops the materials.
 */
#nullable disable
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ThreeJs4Net.MassiveModeManager
{
    public class MergedLineSegments : LineSegments, IDisposable
    {
        /// <summary>
        /// Holds the buffers, allocation table and pending updates; every public query reads from
        /// it.
        /// </summary>
        private readonly MergedObjectCore<LineSegments, LineSegmentsMapping> _core;
        private bool _disposed = false;

        public bool HasVertexUpdates => _core.HasVertexUpdates;
        public bool NeedsVertexCompaction => _core.NeedsVertexCompaction;
        public bool NeedsIndexRebuild => _core.NeedsIndexRebuild;
        public int PendingVertexUpdateCount => _core.PendingVertexUpdateCount;
        public int UsedVertices => _core.UsedVertices;
        public int AvailableVertices => _core.AvailableVertices;
        public int VertexCapacity => _core.VertexCapacity;
        public int IndexCapacity => _core.IndexCapacity;
        public float FragmentationRate => _core.FragmentationRate;
        public bool IsEmpty => _core.ObjectCount == 0;
        public long MemoryUsage => _core.GetGpuMemoryUsage();

        /// <summary>
        /// Default capacities are 240000 vertices and 480000 indices.
        /// </summary>
        public MergedLineSegments(BufferManager bufferManager)
            : this(bufferManager, 240000, 480000) { }

        public MergedLineSegments(
            BufferManager bufferManager,
            int vertexCapacity,
            int indexCapacity)
            : base(null, Array.Empty<Material>())
        {
            geometry.groups = new ListEx<GeometryGroup>();
            // Example: vertexCapacity 100000 gives the name "MergedLine_Custom_100000"; the
            // default capacity gives "MergedLine".
            name = vertexCapacity == 240000
                ? "MergedLine"
                : $"MergedLine_Custom_{vertexCapacity}";

            _core = new MergedObjectCore<LineSegments, LineSegmentsMapping>(
                this,
                bufferManager,
                vertexCapacity,
                indexCapacity);
            _core.InitializeRequiredAttributes = InitializeLineRequiredAttributes;
            _core.MaterialEqual = new LineMaterialEqual();
            _core.GetRenderMaterials = obj => obj.getMaterials();
        }

        public bool CanAddLine(LineSegments line) => _core.CanAddObject(line);
        public SpaceAllocation AddLine(LineSegments line) => _core.AllocateSpace(line);
        public bool RemoveLineSegments(LineSegments line) => _core.RemoveObject(line);

        public void RequestVertexUpdate(LineSegments lineSegments, bool transformUdpate = true, bool massiveTagUpdate = true)
            => _core.RequestVertexUpdate(lineSegments, transformUdpate, massiveTagUpdate);

        public void ProcessUpdates() => _core.ProcessUpdates();
        /// <summary>
        /// DrawCallCount is taken as the number of materials on this object, or 0 once Dispose has
        /// set them to null.
        /// </summary>
        public PerformanceStats GetStats()
        {
            var stats = _core.GetStats();
            stats.DrawCallCount = materials?.Length ?? 0;
            return stats;
        }
        /// <summary>
        /// Lines add no attributes beyond those the core already requires.
        /// </summary>
        private void InitializeLineRequiredAttributes(HashSet<string> requiredAttributes)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path releases anything; the finalizer's call with false changes
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed && disposing)
            {
                _core?.Dispose();
                materials = null;
                _disposed = true;
            }
        }

        ~MergedLineSegments()
        {
            Dispose(false);
        }

        public bool ContainsLine(LineSegments line) => _core.ContainsObject(line);
        public SpaceAllocation GetLineAllocation(LineSegments line) => _core.GetObjSpaceAllocation(line);
        public int GetObjectCount() => _core.ObjectCount;

        public void Optimize() => _core.Optimize();

        /// <summary>
        /// Only two LineBasicMaterial instances can match, and only when color, linewidth and type
        /// agree; any other pair counts as different, even one non-line material compared with
        /// itself.
        /// </summary>
        public class LineMaterialEqual:IEqualityComparer<Material>
        {
            public bool Equals(Material x, Material y)
            {
                if (x is LineBasicMaterial m1 &&
                    y is  LineBasicMaterial m2)
                {
                    return m1.color.Equals(m2.color) &&
                        m1.linewidth == m2.linewidth &&
                        m1.type == m2.type;
                }
                return false;
            }

            /// <summary>
            /// Combines type and color hex, so materials that Equals matches, having the same type
            /// and color, get the same hash.
            /// </summary>
            public int GetHashCode([DisallowNull] Material obj) => (obj.type + obj.color.GetHex()).GetHashCode();
            
        }
    }
}
