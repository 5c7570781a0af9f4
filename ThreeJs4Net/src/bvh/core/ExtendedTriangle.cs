using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh
{
    /// <summary>Min and max of a point set projected on one axis.</summary>
    public class SeparatingAxisBounds
    {
        public double Min = double.PositiveInfinity;
        public double Max = double.NegativeInfinity;

        public SeparatingAxisBounds SetFromPoints(Vector3 axis, IEnumerable<Vector3> points)
        {
            Min = double.PositiveInfinity;
            Max = double.NegativeInfinity;
            foreach (var p in points)
            {
                double v = axis.Dot(p);
                if (v < Min) Min = v;
                if (v > Max) Max = v;
            }
            return this;
        }

        public bool IsSeparated(SeparatingAxisBounds other) => Min > other.Max || other.Min > Max;
    }

    /// <summary>
    /// A triangle with the data the BVH queries need (plane, bounding sphere, separating axes),
    /// rebuilt by Update when NeedsUpdate is set.
    /// </summary>
    public class ExtendedTriangle : Triangle
    {
        private const double Eps = 1e-10;

        public bool NeedsUpdate = true;
        public readonly Plane Plane = new Plane();
        public readonly Sphere Sphere = new Sphere();
        public readonly Vector3[] SatAxes = { new Vector3(), new Vector3(), new Vector3(), new Vector3() };
        public readonly SeparatingAxisBounds[] SatBounds = { new SeparatingAxisBounds(), new SeparatingAxisBounds(), new SeparatingAxisBounds(), new SeparatingAxisBounds() };
        public bool IsDegenerateSegment;
        public readonly Line3d DegenerateSegment = new Line3d();

        /// <summary>Rebuilds the derived data; replaceable by callers that need only part of it.</summary>
        public Action Update;

        public ExtendedTriangle(Vector3 a = null, Vector3 b = null, Vector3 c = null) : base(a ?? new Vector3(), b ?? new Vector3(), c ?? new Vector3())
        {
            Update = UpdateAll;
        }

        /// <summary>The corners a, b, c (the vectors themselves).</summary>
        public Vector3[] Points => new[] { A, B, C };

        private void UpdateAll()
        {
            var a = A; var b = B; var c = C;
            var ab = b.Clone().Sub(a);
            var ac = c.Clone().Sub(a);
            var normal = ab.Clone().Cross(ac);
            if (normal.LengthSq() > 0) normal.Normalize();
            Plane.SetFromNormalAndCoplanarPoint(normal, a);

            var center = a.Clone().Add(b).Add(c).MulScalar(1.0 / 3);
            Sphere.Center.Copy(center);
            Sphere.Radius = Math.Sqrt(Math.Max(center.DistanceToSquared(a), Math.Max(center.DistanceToSquared(b), center.DistanceToSquared(c))));

            var points = Points;
            SatAxes[0].Copy(normal);
            SatAxes[1].SubVectors(b, a);
            SatAxes[2].SubVectors(c, b);
            SatAxes[3].SubVectors(a, c);
            for (int i = 0; i < 4; i++)
            {
                if (SatAxes[i].LengthSq() > 0) SatAxes[i].Normalize();
                SatBounds[i].SetFromPoints(SatAxes[i], points);
            }

            // A triangle with no area is treated as the segment between its two farthest corners.
            IsDegenerateSegment = normal.LengthSq() == 0;
            if (IsDegenerateSegment)
            {
                double dab = a.DistanceToSquared(b), dbc = b.DistanceToSquared(c), dca = c.DistanceToSquared(a);
                if (dab >= dbc && dab >= dca) DegenerateSegment.Set(a.Clone(), b.Clone());
                else if (dbc >= dca) DegenerateSegment.Set(b.Clone(), c.Clone());
                else DegenerateSegment.Set(c.Clone(), a.Clone());
            }
            NeedsUpdate = false;
        }

        private void EnsureUpdated()
        {
            if (NeedsUpdate) Update();
        }

        /// <summary>Closest point of the triangle to p (Voronoi regions).</summary>
        public Vector3 ClosestPointToPoint(Vector3 p, Vector3 target = null)
        {
            target ??= new Vector3();
            var a = A; var b = B; var c = C;
            var ab = b.Clone().Sub(a); var ac = c.Clone().Sub(a); var ap = p.Clone().Sub(a);
            double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
            if (d1 <= 0 && d2 <= 0) return target.Copy(a);
            var bp = p.Clone().Sub(b);
            double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
            if (d3 >= 0 && d4 <= d3) return target.Copy(b);
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                double v = d1 / (d1 - d3);
                return target.Copy(a).AddScaledVector(ab, v);
            }
            var cp = p.Clone().Sub(c);
            double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
            if (d6 >= 0 && d5 <= d6) return target.Copy(c);
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                double w = d2 / (d2 - d6);
                return target.Copy(a).AddScaledVector(ac, w);
            }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
            {
                double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return target.Copy(b).AddScaledVector(c.Clone().Sub(b), w);
            }
            double denom = 1 / (va + vb + vc);
            double vv = vb * denom, ww = vc * denom;
            if (double.IsNaN(vv) || double.IsNaN(ww))
            {
                // degenerate: fall back to the closest of the three edges
                var best = new Vector3(); double bestD = double.PositiveInfinity;
                foreach (var (s, e) in new[] { (a, b), (b, c), (c, a) })
                {
                    var q = new Line3d(s, e).ClosestPointToPoint(p, true, new Vector3());
                    double d = q.DistanceToSquared(p);
                    if (d < bestD) { bestD = d; best = q; }
                }
                return target.Copy(best);
            }
            return target.Copy(a).AddScaledVector(ab, vv).AddScaledVector(ac, ww);
        }

        public double DistanceToPoint(Vector3 point) => ClosestPointToPoint(point, new Vector3()).DistanceTo(point);

        public bool IntersectsSphere(Sphere sphere)
        {
            var closest = ClosestPointToPoint(sphere.Center, new Vector3());
            return closest.DistanceToSquared(sphere.Center) <= sphere.Radius * sphere.Radius;
        }

        /// <summary>Closest points between the triangle and a segment; returns their distance.</summary>
        public double ClosestPointToSegment(Line3d segment, Vector3 target1 = null, Vector3 target2 = null)
        {
            EnsureUpdated();
            var start = segment.Start; var end = segment.End;
            double best = double.PositiveInfinity;
            var bestTri = new Vector3(); var bestSeg = new Vector3();

            // the segment crossing the triangle
            var dir = end.Clone().Sub(start);
            double denom = Plane.Normal.Dot(dir);
            if (!IsDegenerateSegment && Math.Abs(denom) > Eps)
            {
                double t = -(Plane.Normal.Dot(start) + Plane.Constant) / denom;
                if (t >= 0 && t <= 1)
                {
                    var p = start.Clone().AddScaledVector(dir, t);
                    if (ClosestPointToPoint(p, new Vector3()).DistanceToSquared(p) < Eps)
                    {
                        target1?.Copy(p); target2?.Copy(p);
                        return 0;
                    }
                }
            }

            foreach (var p in new[] { start, end })
            {
                var q = ClosestPointToPoint(p, new Vector3());
                double d = q.DistanceTo(p);
                if (d < best) { best = d; bestTri.Copy(q); bestSeg.Copy(p); }
            }
            var pts = Points;
            for (int i = 0; i < 3; i++)
            {
                MathUtilities.ClosestPointsSegmentToSegment(pts[i], pts[(i + 1) % 3], start, end, out var t1, out var t2);
                double d = t1.DistanceTo(t2);
                if (d < best) { best = d; bestTri.Copy(t1); bestSeg.Copy(t2); }
            }
            target1?.Copy(bestTri);
            target2?.Copy(bestSeg);
            return best;
        }

        /// <summary>
        /// Whether the triangles touch; target (when given) receives the segment they share.
        /// </summary>
        public bool IntersectsTriangle(ExtendedTriangle other, Line3d target = null, bool suppressLog = false)
        {
            EnsureUpdated();
            other.EnsureUpdated();

            if (IsDegenerateSegment || other.IsDegenerateSegment)
            {
                var tri = IsDegenerateSegment ? other : this;
                var seg = IsDegenerateSegment ? DegenerateSegment : other.DegenerateSegment;
                var p1 = new Vector3(); var p2 = new Vector3();
                double d = tri.IsDegenerateSegment
                    ? SegmentDistance(tri.DegenerateSegment, seg, p1, p2)
                    : tri.ClosestPointToSegment(seg, p1, p2);
                if (d > Eps) return false;
                target?.Set(p1.Clone(), p1.Clone());
                return true;
            }

            var n1 = Plane.Normal; var n2 = other.Plane.Normal;
            bool coplanar = Math.Abs(Math.Abs(n1.Dot(n2)) - 1) < Eps && Math.Abs(other.Plane.DistanceToPoint(A)) < Eps;
            if (coplanar)
            {
                // Separating axes in the plane: the edge normals of both triangles.
                var axes = new List<Vector3>();
                foreach (var t in new[] { this, other })
                {
                    var p = t.Points;
                    for (int i = 0; i < 3; i++)
                    {
                        var e = p[(i + 1) % 3].Clone().Sub(p[i]);
                        axes.Add(n1.Clone().Cross(e));
                    }
                }
                var sa = new SeparatingAxisBounds(); var sb = new SeparatingAxisBounds();
                foreach (var axis in axes)
                {
                    if (axis.LengthSq() == 0) continue;
                    sa.SetFromPoints(axis, Points);
                    sb.SetFromPoints(axis, other.Points);
                    if (sa.IsSeparated(sb)) return false;
                }
                if (target != null)
                {
                    var c = other.ClosestPointToPoint(A.Clone().Add(B).Add(C).MulScalar(1.0 / 3), new Vector3());
                    target.Set(c.Clone(), c.Clone());
                }
                return true;
            }

            // Each triangle cut by the other's plane gives a segment on the common line; they must overlap.
            if (!CutByPlane(this, other.Plane, out var s1, out var e1)) return false;
            if (!CutByPlane(other, Plane, out var s2, out var e2)) return false;

            var lineDir = n1.Clone().Cross(n2).Normalize();
            double a0 = lineDir.Dot(s1), a1 = lineDir.Dot(e1);
            double b0 = lineDir.Dot(s2), b1 = lineDir.Dot(e2);
            if (a0 > a1) { (a0, a1) = (a1, a0); (s1, e1) = (e1, s1); }
            if (b0 > b1) { (b0, b1) = (b1, b0); (s2, e2) = (e2, s2); }
            double lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
            if (lo > hi + Eps) return false;
            if (target != null)
            {
                var start = a0 >= b0 ? s1 : s2;
                var end = a1 <= b1 ? e1 : e2;
                target.Set(start.Clone(), end.Clone());
            }
            return true;
        }

        private static bool CutByPlane(ExtendedTriangle tri, Plane plane, out Vector3 start, out Vector3 end)
        {
            start = null; end = null;
            var p = tri.Points;
            var d = new double[3];
            for (int i = 0; i < 3; i++)
            {
                d[i] = plane.DistanceToPoint(p[i]);
                if (Math.Abs(d[i]) < Eps) d[i] = 0;
            }
            if ((d[0] > 0 && d[1] > 0 && d[2] > 0) || (d[0] < 0 && d[1] < 0 && d[2] < 0)) return false;
            var hits = new List<Vector3>();
            for (int i = 0; i < 3; i++)
            {
                int j = (i + 1) % 3;
                if (d[i] == 0) hits.Add(p[i].Clone());
                if ((d[i] < 0 && d[j] > 0) || (d[i] > 0 && d[j] < 0))
                {
                    double t = d[i] / (d[i] - d[j]);
                    hits.Add(p[i].Clone().Lerp(p[j], t));
                }
            }
            if (hits.Count == 0) return false;
            start = hits[0];
            end = hits[hits.Count - 1];
            for (int i = 1; i < hits.Count; i++)
                if (hits[i].DistanceToSquared(start) > end.DistanceToSquared(start)) end = hits[i];
            return true;
        }

        private static double SegmentDistance(Line3d l1, Line3d l2, Vector3 t1, Vector3 t2)
        {
            MathUtilities.ClosestPointsSegmentToSegment(l1.Start, l1.End, l2.Start, l2.End, out var p1, out var p2);
            t1.Copy(p1); t2.Copy(p2);
            return p1.DistanceTo(p2);
        }

        /// <summary>Distance between the triangles (0 when they touch); targets get the closest points.</summary>
        public double DistanceToTriangle(ExtendedTriangle other, Vector3 target1 = null, Vector3 target2 = null)
        {
            var seg = new Line3d();
            if (IntersectsTriangle(other, seg))
            {
                target1?.Copy(seg.Start);
                target2?.Copy(seg.Start);
                return 0;
            }
            double best = double.PositiveInfinity;
            var b1 = new Vector3(); var b2 = new Vector3();
            foreach (var p in other.Points)
            {
                var q = ClosestPointToPoint(p, new Vector3());
                double d = q.DistanceTo(p);
                if (d < best) { best = d; b1.Copy(q); b2.Copy(p); }
            }
            foreach (var p in Points)
            {
                var q = other.ClosestPointToPoint(p, new Vector3());
                double d = q.DistanceTo(p);
                if (d < best) { best = d; b1.Copy(p); b2.Copy(q); }
            }
            var pa = Points; var pb = other.Points;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    MathUtilities.ClosestPointsSegmentToSegment(pa[i], pa[(i + 1) % 3], pb[j], pb[(j + 1) % 3], out var q1, out var q2);
                    double d = q1.DistanceTo(q2);
                    if (d < best) { best = d; b1.Copy(q1); b2.Copy(q2); }
                }
            target1?.Copy(b1);
            target2?.Copy(b2);
            return best;
        }
    }

    /// <summary>A box (Min..Max) placed in space by Matrix; derived corners are rebuilt when NeedsUpdate is set.</summary>
    public class OrientedBox
    {
        public readonly Vector3 Min = new Vector3();
        public readonly Vector3 Max = new Vector3();
        public readonly Matrix4 Matrix = new Matrix4();
        public bool NeedsUpdate = true;

        private readonly Vector3[] _points = Enumerable.Range(0, 8).Select(_ => new Vector3()).ToArray();
        private readonly Vector3[] _axes = { new Vector3(), new Vector3(), new Vector3() };

        public OrientedBox Set(Vector3 min, Vector3 max, Matrix4 matrix)
        {
            Min.Copy(min);
            Max.Copy(max);
            Matrix.Copy(matrix);
            NeedsUpdate = true;
            return this;
        }

        public void Update()
        {
            for (int i = 0; i < 8; i++)
            {
                _points[i].Set((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z).ApplyMatrix4(Matrix);
            }
            _axes[0].SubVectors(_points[1], _points[0]);
            _axes[1].SubVectors(_points[2], _points[0]);
            _axes[2].SubVectors(_points[4], _points[0]);
            NeedsUpdate = false;
        }

        private static Vector3[] BoxPoints(double[] b)
        {
            var pts = new Vector3[8];
            for (int i = 0; i < 8; i++)
                pts[i] = new Vector3((i & 1) == 0 ? b[0] : b[3], (i & 2) == 0 ? b[1] : b[4], (i & 4) == 0 ? b[2] : b[5]);
            return pts;
        }

        private static bool Separated(Vector3 axis, Vector3[] a, Vector3[] b)
        {
            if (axis.LengthSq() < 1e-20) return false;
            var sa = new SeparatingAxisBounds().SetFromPoints(axis, a);
            var sb = new SeparatingAxisBounds().SetFromPoints(axis, b);
            return sa.IsSeparated(sb);
        }

        /// <summary>Overlap with an axis-aligned box given as [minX, minY, minZ, maxX, maxY, maxZ].</summary>
        public bool IntersectsBox(double[] bounds)
        {
            if (NeedsUpdate) Update();
            var boxPts = BoxPoints(bounds);
            var boxAxes = new[] { new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
            foreach (var axis in boxAxes.Concat(_axes))
                if (Separated(axis, _points, boxPts)) return false;
            foreach (var a in _axes)
                foreach (var b in boxAxes)
                    if (Separated(a.Clone().Cross(b), _points, boxPts)) return false;
            return true;
        }

        public bool IntersectsBox(Box3 box) => IntersectsBox(new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z });

        public bool IntersectsTriangle(ExtendedTriangle triangle)
        {
            if (NeedsUpdate) Update();
            if (triangle.NeedsUpdate) triangle.Update();
            var triPts = triangle.Points;
            var triEdges = new[] { triPts[1].Clone().Sub(triPts[0]), triPts[2].Clone().Sub(triPts[1]), triPts[0].Clone().Sub(triPts[2]) };
            var axes = new List<Vector3>(_axes) { triangle.Plane.Normal };
            foreach (var a in _axes)
                foreach (var e in triEdges)
                    axes.Add(a.Clone().Cross(e));
            foreach (var axis in axes)
                if (Separated(axis, _points, triPts)) return false;
            return true;
        }

        /// <summary>Distance to an axis-aligned box given as [minX, minY, minZ, maxX, maxY, maxZ] (0 when they overlap).</summary>
        public double DistanceToBox(double[] bounds)
        {
            if (IntersectsBox(bounds)) return 0;
            var box = new Box3(new Vector3(bounds[0], bounds[1], bounds[2]), new Vector3(bounds[3], bounds[4], bounds[5]));
            double best = double.PositiveInfinity;
            foreach (var p in _points)
                best = Math.Min(best, box.DistanceToPoint(p));
            var boxPts = BoxPoints(bounds);
            var faces = new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 } };
            var tri = new ExtendedTriangle();
            foreach (var f in faces)
            {
                for (int k = 0; k < 2; k++)
                {
                    tri.A = _points[f[0]]; tri.B = _points[f[1 + k]]; tri.C = _points[f[2 + k]];
                    tri.NeedsUpdate = true;
                    foreach (var p in boxPts)
                        best = Math.Min(best, tri.DistanceToPoint(p));
                }
            }
            var edges = new[] { (0, 1), (2, 3), (4, 5), (6, 7), (0, 2), (1, 3), (4, 6), (5, 7), (0, 4), (1, 5), (2, 6), (3, 7) };
            foreach (var (i1, j1) in edges)
                foreach (var (i2, j2) in edges)
                {
                    MathUtilities.ClosestPointsSegmentToSegment(_points[i1], _points[j1], boxPts[i2], boxPts[j2], out var q1, out var q2);
                    best = Math.Min(best, q1.DistanceTo(q2));
                }
            return best;
        }
    }
}
