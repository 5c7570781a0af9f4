/*
 * Chains 3D curve segments into one path, where the integer part of a parameter picks a segment
 * and the fraction is passed to that segment. Point lists are joined on the assumption that each
 * segment starts where the previous one ends. Translate, ApplyMatrix4 and the projection work by
 * calling each segment in turn, while Reverse builds a new list of reversed clones. The
 * nearest-parameter search works only when every segment is a Line3d.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    public class Polyline3d : Curve3d
    {

        /// <summary>
        /// Segments are held by reference, so Translate and ApplyMatrix4 change these objects in
        /// place.
        /// </summary>
        public List<Curve3d> Curve3ds { get; set; } = new List<Curve3d>();

        public bool IsClosed
        {
            get
            {
                if (Curve3ds?.Count == 0)
                {
                    return false;
                }

                // Compares the first point of the first segment with the last point of the last
                // segment using Vec3EQ; an empty list counts as open.
                return GeoUtil.Vec3EQ(Curve3ds[0].GetPoints(1)[0], Curve3ds.Last().GetPoints(1).Last());
            }
        }

        public Polyline3d() : base()
        {
            this.Type = Curve3dType.Polyline3d;
        }

        public override bool Equals(Curve3d obj)
        {
            var polyline = obj as Polyline3d;
            // Segments must match one for one in the same order, so a reversed copy does not
            // compare equal.
            if (polyline == null || Curve3ds.Count != polyline.Curve3ds.Count)
            {
                return false;
            }
            for (int i = 0; i < Curve3ds.Count; i++)
            {
                if (!Curve3ds[i].Equals(polyline.Curve3ds[i])) return false;
            }
            return true;
        }

        public override Curve3d Clone()
        {
            var result = new Polyline3d();
            result.Copy(this);
            return result;

        }

        public override void Copy(Curve3d src)
        {
            var polyline = src as Polyline3d;
            // Each segment is cloned, so the copy can be transformed without moving the source.
            this.Curve3ds = polyline.Curve3ds.Select(c => c.Clone()).ToList();
        }

        public override Curve3d Translate(Vector3 offset)
        {
            for (int i = 0; i < this.Curve3ds.Count; ++i)
            {
                this.Curve3ds[i].Translate(offset);
            }
            return this;
        }


        public override Curve3d Reverse()
        {
            var reversedCurves = new List<Curve3d>();
            for (int i = this.Curve3ds.Count - 1; i >= 0; --i)
            {
                // Reversing the order and each segment makes the path run backwards without a
                // break; clones are used, so the old segment objects are not altered.
                reversedCurves.Add(this.Curve3ds[i].Clone().Reverse());
            }
            this.Curve3ds = reversedCurves;
            return this;
        }

        public override Curve2d ToCurve2d()
        {
            return new Polyline2d() { Curve2ds = this.Curve3ds.Select(c => c.ToCurve2d()).ToList() };
        }

        public override List<Vector3> GetPoints()
        {
            var result = new ListEx<Vector3>();
            for (int i = 0; i < Curve3ds.Count; ++i)
            {
                // Drops the first point of every segment after the first, because it repeats the
                // previous end. Two two-point lines give three points.
                var pts = Curve3ds[i].GetPoints();
                if (i != 0)
                {
                    result.AddRange(pts.Skip(1));
                }
                else
                {
                    result.AddRange(pts);
                }
            }
            return result;

        }
        
        public override List<Vector3> GetPoints(int div)
        {
            var result = new ListEx<Vector3>();
            for (int i = 0; i < Curve3ds.Count; ++i)
            {
                var pts = Curve3ds[i].GetPoints(div);
                if (i != 0)
                {
                    result.AddRange(pts.Skip(1));
                }
                else
                {
                    result.AddRange(pts);
                }
            }
            return result;
        }


        public override Vector3 GetStartPoint()
        {
            // Returns null when there are no segments.
            return Curve3ds?.FirstOrDefault()?.GetStartPoint();
        }

        public override Vector3 GetEndPoint()
        {
            return Curve3ds?.LastOrDefault()?.GetEndPoint();
        }

        public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
        {
            // u runs from 0 to the segment count. With 3 segments, u = 1.25 is segment 1 at 0.25,
            // and u = 3 or more is the last segment at 1.0.
            if (!TryGetSegmentParameter(u, out var segmentIndex, out var segmentParameter))
            {
                return null;
            }

            return Curve3ds[segmentIndex].GetPointAt(segmentParameter, optioinTarget);
        }

        public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
        {
            if (!TryGetSegmentParameter(u, out var segmentIndex, out var segmentParameter))
            {
                return null;
            }

            Vector3 result = Curve3ds[segmentIndex].GetTangentAt(segmentParameter, optioinTarget);
            // If the segment gives no tangent, a line falls back to its normalized end-minus-start
            // direction.
            if (result != null)
            {
                return result;
            }

            if (Curve3ds[segmentIndex] is Line3d line)
            {
                return (optioinTarget ?? new Vector3()).Copy(line.End).Sub(line.Start).Normalize();
            }

            return null;
        }

        private bool TryGetSegmentParameter(double parameter, out int segmentIndex, out double segmentParameter)
        {
            segmentIndex = 0;
            segmentParameter = 0;
            if (Curve3ds == null || Curve3ds.Count == 0)
            {
                return false;
            }

            segmentIndex = (int)Math.Floor(parameter);
            if (segmentIndex < 0)
            {
                segmentIndex = 0;
                // A negative parameter is passed unchanged to the first segment.
                segmentParameter = parameter;
            }
            else if (segmentIndex >= Curve3ds.Count)
            {
                segmentIndex = Curve3ds.Count - 1;
                segmentParameter = 1.0;
            }
            else
            {
                segmentParameter = parameter - segmentIndex;
            }

            return true;
        }

        public override bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
        {
            parameter = 0;
            // Returns false for a null point, no segments, or any segment that is not a Line3d.
            if (point == null || Curve3ds == null || Curve3ds.Count == 0 ||
                Curve3ds.Any(c => !(c is Line3d)))
            {
                return false;
            }

            double bestU = 0;
            bool hasBest = false;
            double bestDist = 0;

            for (int s = 0; s < Curve3ds.Count; s++)
            {
                var line = (Line3d)Curve3ds[s];
                double dist = line.Distance();
                double localT = 0;
                // Zero-length lines keep a local parameter of 0.
                if (dist >= 1e-8)
                {
                    var dir = line.End.Clone().Sub(line.Start).Normalize();
                    bool fromEnd = point.DistanceTo(line.Start) > point.DistanceTo(line.End);
                    var basePt = fromEnd ? line.End : line.Start;
                    // Projects from the nearer end. From End, the dot product is negative, so 1 +
                    // dot/length gives the same value as measuring from Start; on a line of length
                    // 10, a point 2 units before End gives 0.8.
                    localT = point.Clone().Sub(basePt).Dot(dir) / dist;
                    if (fromEnd)
                    {
                        localT = 1.0 + localT;
                    }
                    localT = MathEx.Clamp(localT, 0, 1);
                }

                var candidate = line.GetPointAt(localT);
                double candDist = point.DistanceTo(candidate);
                if (!hasBest || candDist < bestDist)
                {
                    bestDist = candDist;
                    // Segment index plus local parameter matches what TryGetSegmentParameter
                    // expects. The strict comparison lets the earlier segment win ties.
                    bestU = s + localT;
                    hasBest = true;
                }
            }

            parameter = bestU;
            return hasBest;
        }

        public Polyline3d ApplyMatrix4(Matrix4 matrix)
        {
            // A typed wrapper that returns the same polyline after its segments are transformed in
            // place.
            return (Polyline3d)this.ApplyMatrix4Core(matrix);
        }

        protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            this.Curve3ds.ForEach((c) => { c.ApplyMatrix4(matrix); });

            return this;

        }

        public override Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            if (direction == null)
            {
                direction = -plane.Normal;
            }

            List<Curve2d> projectedCurves = new List<Curve2d>();

            foreach (var curve in Curve3ds)
            {
                // Each segment projects itself, and segments that return null are left out. If
                // none remain, the result is null.
                var projectedCurve = curve.ProjectToPlane(plane, direction);
                if (projectedCurve != null)
                {
                    projectedCurves.Add(projectedCurve);
                }
            }

            if (projectedCurves.Count == 0)
                return null;

            return new Polyline2d { Curve2ds = projectedCurves };
        }
    }
}
