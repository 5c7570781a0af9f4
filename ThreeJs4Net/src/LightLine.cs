/*
 * Line object built from 2D or 3D points into a pooled LightGeometry, either as a connected
 * polyline or as separate segments. It converts to LineSegments or gets a slot in a LinePool.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net
{
    public class LightLine : LightObject3D
    {
        public bool IsSegment { get; }

        public LightLine(Vector3[] points, Material mat, bool isSegment = false) : this(GetDefaultGeo(points, isSegment), isSegment, mat)
        {
        }

        public LightLine(Vector2[] points, Material mat, bool isSegment = false) : this(GetDefaultGeo(points, isSegment), isSegment, mat)
        {
        }

        internal LightLine(LightGeometry geometry, bool isSegment = false, params Material[] materials) : base(geometry, materials)
        {
            Type = LightObjType.Line;
            IsSegment = isSegment;
        }

        public LightLine ComputeLineDistances()
        {
            return this;
        }

        static LightGeometry GetDefaultGeo(Vector2[] points, bool isSeg)
        {
            return GetDefaultGeo(points.Length, (i, pos) => FillPos(points, i, pos), isSeg);
        }

        static LightGeometry GetDefaultGeo(Vector3[] points, bool isSeg)
        {
            return GetDefaultGeo(points.Length, (i, pos) => FillPos(points, i, pos), isSeg);
        }

        /// <summary>
        /// 2D points are placed on the z 0 plane.
        /// </summary>
        static void FillPos(Vector2[] points, int i, double[] position)
        {
            var i3 = i * 3;
            position[i3] = points[i].X;
            position[i3 + 1] = points[i].Y;
            position[i3 + 2] = 0;
        }

        static void FillPos(Vector3[] points, int i, double[] position)
        {
            var i3 = i * 3;
            position[i3] = points[i].X;
            position[i3 + 1] = points[i].Y;
            position[i3 + 2] = points[i].Z;
        }

        /// <summary>
        /// Writes each point's xyz and, for a polyline, one index pair per consecutive pair of
        /// points. For example, 4 points give lastIndex 3, indexCount 6 and the pairs 0-1, 1-2,
        /// 2-3, which LineSegments draws as one connected line. In segment mode no index is rented,
        /// and the single draw range gets Count 0.
        /// </summary>
        static LightGeometry GetDefaultGeo(int posCount, Action<int, double[]> fillPos, bool isSeg)
        {
            var lastIndex = posCount - 1;
            var indexCount = isSeg ? 0 : lastIndex*2;
            var geo = new LightGeometry(indexCount, 1, posCount, false, true);
            for (int i = 0; i < posCount; i++)
            {
                fillPos(i, geo.Position);

                // The last point starts no pair, so with one point lastIndex is 0 and no pairs are
                // written.
                if (!isSeg && lastIndex > i)
                {
                    int i1 = i;
                    int i2 = i + 1;
                    geo.Index[i * 2] = i1;
                    geo.Index[i * 2 + 1] = i2;
                }
            }
            geo.DrawRanges[0] = new GeoGrpItem { Start = 0, Count = indexCount };
            return geo;
        }

        internal override PoolItem AcquirePoolItem(Object3D objPool, out AcquireState state)
        {
            return (objPool as LinePool).Acquire(this, out state);
        }

        internal override Object3D NewOjbPool()
        {
            // The pool is created from the first material and this line's position length.
            return new LinePool(materials[0], true, false, geometry.PositionLength);
        }

        protected override Object3D ToObject3DNoChild()
        {
            // The geometry is copied into a new BufferGeometry, and then this object's transform
            // is copied onto the line.
            var line = new LineSegments(geometry.ToBufferGeo(), materials);
            CopyTransToObject3D(line);
            return line;
        }
    }
}
