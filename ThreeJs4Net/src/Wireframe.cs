/*
 * A mesh for segment geometry drawn with line materials. It can compute cumulative per-segment
 * distances and store them as two interleaved instance attributes.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    class Wireframe : Mesh
    {
        /// <summary>
        /// Scratch vectors shared by all instances and overwritten on every computeLineDistances
        /// call.
        /// </summary>
        public static readonly Vector3 _start = new Vector3();
        public static readonly Vector3 _end = new Vector3();

        public Wireframe(BufferGeometry geometry = null, params Material[] material) : base(geometry,material)
        {
            this.type = "Wireframe";

            if (this.geometry == null)
                this.geometry = new LineSegmentsGeometry();

            // When no materials are given, a LineMaterial with a random colour is used.
            if (material == null || material.Length == 0) 
                this.materials = new ListEx<Material> { new LineMaterial { color = new Color(MathEx.Random() * 0xffffff, -1, -1, 1) } };

        }

        public Wireframe computeLineDistances()
        {
            BufferGeometry geometry = this.geometry;
            var start = geometry.attributes["instanceStart"];
            var end = geometry.attributes["instanceEnd"];
            var lineDistances = new double[2 * start.count];
            for (int ii = 0, jj = 0, il = start.count; ii < il; ii++, jj += 2)
            {
                Vector3Ext.FromBufferAttribute(_start, start, ii);
                Vector3Ext.FromBufferAttribute(_end, end, ii);
                // Each segment starts at the distance where the previous one ended; for segment
                // lengths 2 and 3 the array is 0, 2, 2, 5.
                lineDistances[jj] = (jj == 0) ? 0 : lineDistances[jj - 1];
                lineDistances[jj + 1] = lineDistances[jj] + _start.DistanceTo(_end);
            }

            // A stride of 2 packs each segment's start and end distances together; the two
            // attributes below read offsets 0 and 1 of each pair.
            var instanceBuffer = new InstancedInterleavedBuffer(lineDistances, 2, 1, false); // d0, d1

            geometry.setAttribute("instanceDistanceStart", new InterleavedBufferAttribute(instanceBuffer, 1, 0, false)); // d0
            geometry.setAttribute("instanceDistanceEnd", new InterleavedBufferAttribute(instanceBuffer, 1, 1, false)); // d1

            return this;
        }
    }
}
