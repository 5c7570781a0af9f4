/*
 * Helpers for projecting 3D edges onto the xz plane, with Y as the viewing axis, and for working
 * out which parts of an edge triangles hide. They chain together. TrimToBeneathTriPlane keeps the
 * part of an edge on the lower-Y side of a triangle's plane. GetProjectedLineOverlap finds where
 * an edge falls inside a triangle seen along Y. GetOverlapRange and InsertOverlap turn such pieces
 * into a sorted, merged list of [0,1] ranges, which OverlapsToLines converts into hidden or
 * visible segments. TriangleIsInsidePaths tests a triangle against 2D outlines by counting ray
 * crossings. Scratch objects come from one per-thread context, so values left in them are
 * overwritten by the next call on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;
using AlbeDor.MathLib;
using ThreeJs4Net.bvh;

namespace ThreeJs4Net.projection
{
    /// <summary>
    /// Bundle of reusable scratch objects. The ProjectionUtils methods that need temporaries all
    /// draw from the single instance of the calling thread, so a caller must be done with a field
    /// before calling another method that writes it.
    /// </summary>
    public sealed class ProjectionUtilsContext
    {
        /// <summary>
        /// A [ThreadStatic] field must not have an initializer, since it would run only for the
        /// first thread; the instance is instead created lazily per thread in GetCurrThreadContext.
        /// </summary>
        [ThreadStatic]
        private static ProjectionUtilsContext _context;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        public static ProjectionUtilsContext GetCurrThreadContext()
        {
            // The first call on a thread creates its context and later calls on that thread return
            // the same object, so no locking is needed.
            return _context ?? (_context = new ProjectionUtilsContext());
        }

        // Shared temporaries to minimize allocations hitting the GC
        public readonly Line3d TempLine = new Line3d();
        public readonly Plane TempPlane = new Plane(null, 0);
        public readonly Vector3 LineDirection = new Vector3();
        public readonly Vector3 PlaneHit = new Vector3();

        public readonly Plane OrthoPlane = new Plane(null, 0);
        public readonly Vector3 Point = new Vector3();
        public readonly Vector3 Vec = new Vector3();
        public readonly ExtendedTriangle FlattenedTriangle = new ExtendedTriangle();
        public readonly Line3d LineCopy = new Line3d();
        public readonly Line3d TriLine = new Line3d();
        public readonly Vector3 Dir = new Vector3();
        public readonly Vector3 Ortho = new Vector3();
        public readonly Vector3 TriDir = new Vector3();
        public readonly Vector3 OverlapDir = new Vector3();
        public readonly Vector3 OverlapV0 = new Vector3();
        public readonly Vector3 OverlapV1 = new Vector3();

        /// <summary>
        /// Three edge slots, one per triangle side, filled by TriangleIsInsidePaths; both overloads
        /// write the same slots.
        /// </summary>
        public readonly Line3d[] PathEdges = { new Line3d(), new Line3d(), new Line3d() };
        public readonly Line3d PathLine = new Line3d();
        public readonly Line3d PathRay = new Line3d();
        public readonly Vector3[] TriPoints = new Vector3[3];
    }

    public class ProjectionUtils
    {
        private const double EPSILON = 1e-16;
        private const double AreaEpsilon = 1e-16;
        private const double DistEpsilon = 1e-16;
        /// <summary>
        /// Y is treated as up throughout: projections drop Y, and plane normals are compared
        /// against this vector.
        /// </summary>
        private static readonly Vector3 UP_VECTOR = new Vector3(0, 1, 0);

        private static ProjectionUtilsContext GetContext() => ProjectionUtilsContext.GetCurrThreadContext();

        /// <summary>
        /// Walks every scene with traverse and collects, in traversal order, each visited object
        /// whose own visible flag is set and that implements IGeometry with a non-null geometry.
        /// The HashSet reduces an object reachable from several scenes, or passed twice, to a
        /// single entry.
        /// </summary>
        public static Object3D[] GetAllMeshes(params Object3D[] scenes)
        {
            var result = new List<Object3D>();
            var seen = new HashSet<Object3D>();

            foreach (var scene in scenes)
            {
                scene.traverse(child =>
                {
                    if (child.visible)
                    {
                        // seen.Add runs last, so only objects that pass the geometry checks are
                        // recorded, and its false return for a repeat skips the add to result.
                        if (child is IGeometry geomObj && geomObj.getGeometry() != null && seen.Add(child))
                        {
                            result.Add(child);
                        }
                    }
                });
            }
            return result.ToArray();
        }

        /// <summary>
        /// Degenerate means the segment's xz projection is essentially a point: either the squared
        /// length is at most EPSILON, or Y carries almost all of the length. Squares avoid a square
        /// root. For example, dx=0, dy=2, dz=0 gives dy²=4 ≥ len²·ratio², so the segment is
        /// degenerate, while dx=1, dy=2 gives 4 &lt; 5·ratio², so it is not.
        /// </summary>
        public static bool IsYProjectedLineDegenerate(Line3d line)
        {
            var dx = line.End.X - line.Start.X;
            var dy = line.End.Y - line.Start.Y;
            var dz = line.End.Z - line.Start.Z;

            var len2 = dx * dx + dy * dy + dz * dz;
            if (len2 <= EPSILON) return true;

            const double maxRatio = 1.0 - 1e-16;
            return dy * dy >= len2 * maxRatio * maxRatio;
        }

        /// <summary>
        /// A triangle whose plane normal is perpendicular to Y stands vertical, so seen along Y it
        /// collapses to a line. The plane is rebuilt first when NeedsUpdate is set, because Plane
        /// is only recomputed by Update.
        /// </summary>
        public static bool IsYProjectedTriangleDegenerate(ExtendedTriangle tri)
        {
            if (tri.NeedsUpdate) tri.Update();
            return Math.Abs(tri.Plane.Normal.Dot(UP_VECTOR)) <= EPSILON;
        }

        /// <summary>
        /// True when each endpoint of line lies within EPSILON (squared distance) of some triangle
        /// vertex. The two endpoints are matched independently, and the loop exits as soon as both
        /// are found.
        /// </summary>
        public static bool IsLineTriangleEdge(ExtendedTriangle tri, Line3d line)
        {
            var start = line.Start;
            var end = line.End;
            var tp = tri.Points; // Array references

            bool foundStart = false;
            bool foundEnd = false;

            for (int i = 0; i < 3; i++)
            {
                var p = tp[i];
                if (!foundStart && start.DistanceToSquared(p) <= EPSILON) foundStart = true;
                if (!foundEnd && end.DistanceToSquared(p) <= EPSILON) foundEnd = true;

                if (foundStart && foundEnd) return true;
            }

            return foundStart && foundEnd;
        }

        /// <summary>
        /// Turns sorted, merged [0,1] overlap ranges into segments of the line: with isHidden the
        /// overlaps themselves, otherwise the gaps between them. Returns how many arrays were
        /// appended to target.
        /// </summary>
        public static int OverlapsToLines(Line3d line, List<(double start, double end)> overlaps, bool isHidden, List<double[]> target)
        {
            // Segments pass through the shared TempLine and are then copied out as six-number
            // arrays [sx, sy, sz, ex, ey, ez], so nothing in target refers to the scratch line.
            var ctx = GetContext();
            var lineTarget = ctx.TempLine;

            // With no overlaps nothing is hidden: the hidden case adds nothing, and the visible
            // case adds the whole line.
            if (overlaps.Count == 0)
            {
                if (isHidden) return 0;
                lineTarget.Start.Copy(line.Start);
                lineTarget.End.Copy(line.End);
                target.Add(new double[] { lineTarget.Start.X, lineTarget.Start.Y, lineTarget.Start.Z, lineTarget.End.X, lineTarget.End.Y, lineTarget.End.Z });
                return 1;
            }

            // Boundary pairs [start, end] of the segments to emit.
            List<(double start, double end)> boundaryPairs;

            if (isHidden)
            {
                boundaryPairs = overlaps;
            }
            else
            {
                // Gaps are built by splitting. Starting from (0,1), each overlap cuts the last
                // pair at its start and opens a new pair at its end. For example, overlaps
                // (0.2,0.4),(0.6,0.8) give (0,0.2),(0.4,0.6),(0.8,1), which is k+1 gaps. This
                // depends on the overlaps being sorted and disjoint, as InsertOverlap keeps them.
                int k = overlaps.Count;
                boundaryPairs = new List<(double start, double end)>(k + 1) { (0.0, 1.0) };
                for (int i = 0; i < k; i++)
                {
                    var pair = boundaryPairs[i];
                    var overlap = overlaps[i];
                    boundaryPairs[i] = (pair.start, overlap.start);
                    boundaryPairs.Add((overlap.end, 1.0));
                }
            }

            // Each parameter pair becomes a point pair by interpolating from line.Start to
            // line.End, so 0.25 lands a quarter of the way along.
            foreach (var pair in boundaryPairs)
            {
                double overlapStart = pair.start;
                double overlapEnd = pair.end;

                // Interpolate points
                lineTarget.Start.LerpVectors(line.Start, line.End, overlapStart);
                lineTarget.End.LerpVectors(line.Start, line.End, overlapEnd);

                target.Add(new double[] { lineTarget.Start.X, lineTarget.Start.Y, lineTarget.Start.Z, lineTarget.End.X, lineTarget.End.Y, lineTarget.End.Z });
            }

            // The hidden case returns the overlap count, and the visible case returns k+1.
            return boundaryPairs.Count;
        }

        /// <summary>
        /// Writes into lineTarget the part of line strictly on the lower-Y side of the triangle's
        /// plane and returns true, or returns false when no such part exists. The plane is oriented
        /// with its normal toward +Y, so a negative signed distance means below.
        /// </summary>
        public static bool TrimToBeneathTriPlane(ExtendedTriangle tri, Line3d line, Line3d lineTarget)
        {
            var ctx = GetContext();
            if (tri.NeedsUpdate) tri.Update();
            // The plane is copied into TempPlane so that flipping it leaves the triangle's own
            // plane untouched.
            var plane = ctx.TempPlane.Copy(tri.Plane);
            var lineDirection = ctx.LineDirection;
            var planeHit = ctx.PlaneHit;

            // Negating both the normal and the constant describes the same plane facing the other
            // way.
            if (plane.Normal.Dot(UP_VECTOR) < 0)
            {
                plane.Normal.MulScalar(-1);
                plane.Constant *= -1;
            }

            double d1 = plane.DistanceToPoint(line.Start);
            double d2 = plane.DistanceToPoint(line.End);

            // belowStart is true when the start lies on the plane within EPSILON, not when it lies
            // below it. It is used only in the parallel case.
            bool belowStart = Math.Abs(d1) < EPSILON;

            bool behindTriStart = d1 < 0;
            bool behindTriEnd = d2 < 0;

            lineDirection.SubVectors(line.End, line.Start).Normalize();

            // When the line is parallel to the plane, both ends share one distance, so the start
            // alone decides. A line on or above the plane gives false; otherwise the whole line is
            // kept.
            if (Math.Abs(plane.Normal.Dot(lineDirection)) < EPSILON)
            {
                if (belowStart || !behindTriStart) return false;
                lineTarget.Start.Copy(line.Start);
                lineTarget.End.Copy(line.End);
                return true;
            }

            // Both ends below keeps the whole line, and both at or above keeps nothing. Only a
            // line crossing the plane reaches the split.
            if (behindTriStart && behindTriEnd)
            {
                lineTarget.Start.Copy(line.Start);
                lineTarget.End.Copy(line.End);
                return true;
            }
            else if (!behindTriStart && !behindTriEnd)
            {
                return false;
            }

            // Line hit with triangle plane
            double t = (0 - d1) / (d2 - d1);
            // t is where the signed distance, which is linear along the line, reaches zero. For
            // example, d1 = -1 and d2 = 3 give t = 0.25; since the start is below, the kept part
            // runs from Start to the point a quarter of the way along.
            line.At(t, planeHit);

            if (behindTriStart)
            {
                lineTarget.Start.Copy(line.Start);
                lineTarget.End.Copy(planeHit);
            }
            else
            {
                lineTarget.End.Copy(line.End);
                lineTarget.Start.Copy(planeHit);
            }

            return true;
        }

        // Returns the overlap (subsection) of line that is in the triangle when projected onto xz-plane
        // Preferred if passed in lineTarget is valid
        // Returns a new Line3d if the subsection line isn't the same as `line` passed in
        // Null if there is no overlap
        public static Line3d GetProjectedLineOverlap(Line3d line, ExtendedTriangle triangle, Line3d lineTarget = null)
        {
            // Flattens the triangle and the line onto y = 0 and finds the chord where the line's
            // infinite xz extension crosses the triangle. It then clips that chord to the line's
            // own extent and maps it back onto the 3D line. Flattening leaves x and z unchanged,
            // so a fraction of the flattened length is the same fraction along the 3D line. The
            // result goes into lineTarget when given, otherwise into a new Line3d.
            var ctx = GetContext();
            var orthoPlane = ctx.OrthoPlane;
            var point = ctx.Point;
            var vec = ctx.Vec;
            var flatTriangle = ctx.FlattenedTriangle;
            var lineCopy = ctx.LineCopy;
            var triLine = ctx.TriLine;
            var dir = ctx.Dir;
            var ortho = ctx.Ortho;
            var triDir = ctx.TriDir;

            // The triangle is copied into scratch and its plane is rebuilt after Y is zeroed, so
            // the input triangle is never modified.
            flatTriangle.Copy(triangle);
            flatTriangle.A.Y = 0;
            flatTriangle.B.Y = 0;
            flatTriangle.C.Y = 0;
            flatTriangle.NeedsUpdate = true;
            flatTriangle.Update();
            lineCopy.Copy(line);
            lineCopy.Start.Y = 0;
            lineCopy.End.Y = 0;

            // Triangle isn't valid in projected space so return
            if (flatTriangle.GetArea() <= AreaEpsilon)
            {
                return null;
            }

            double dxL = lineCopy.End.X - lineCopy.Start.X;
            double dyL = lineCopy.End.Y - lineCopy.Start.Y;
            double dzL = lineCopy.End.Z - lineCopy.Start.Z;
            double magL = Math.Sqrt(dxL * dxL + dyL * dyL + dzL * dzL);
            // invMagL holds the length itself, with 1 in place of zero so the division never
            // divides by zero.
            double invMagL = magL == 0d ? 1d : magL;
            dir.Set(dxL / invMagL, dyL / invMagL, dzL / invMagL);
            // The flattened normal lies along Y, so ortho is horizontal and perpendicular to the
            // line, and orthoPlane is the vertical plane containing the line. Triangle edges
            // crossing this plane mark where the line's extension enters and leaves the triangle.
            ortho.Copy(dir).Cross(flatTriangle.Plane.Normal).Normalize();
            orthoPlane.SetFromNormalAndCoplanarPoint(ortho, lineCopy.Start);

            int count = 0;
            var tp = flatTriangle.Points;
            for (int i = 0; i < 3; i++)
            {
                var p1 = tp[i];
                var p2 = tp[(i + 1) % 3];
                double dist1 = orthoPlane.DistanceToPoint(p1);
                double dist2 = orthoPlane.DistanceToPoint(p2);
                bool zero1 = Math.Abs(dist1) < EPSILON;
                bool zero2 = Math.Abs(dist2) < EPSILON;
                if (zero1 && zero2) continue;

                // A vertex on the plane is taken as the start of the edge leaving it. The edge
                // arriving at that vertex skips it, so the point is not counted twice.
                if (zero1)
                {
                    point.Copy(p1);
                }
                else if (zero2)
                {
                    continue; // Will be caught when the 2nd point is handled by next segment
                }
                else if ((dist1 < 0) != (dist2 < 0))
                {
                    // Opposite signs mean the edge crosses the plane, and t is the fraction where
                    // the distance reaches zero. For example, dist1 = 2 and dist2 = -6 give t =
                    // 0.25.
                    double t = dist1 / (dist1 - dist2);
                    point.LerpVectors(p1, p2, t);
                }
                else
                {
                    continue;
                }

                switch (count)
                {
                    case 0:
                        triLine.Start.Copy(point);
                        break;
                    case 1:
                        triLine.End.Copy(point);
                        break;
                }
                count++;
                // A triangle's boundary meets a plane in at most two points, so the loop stops at
                // two.
                if (count == 2) break;
            }

            // There were less than 2 intersections
            if (count != 2)
            {
                // Fewer than two crossings means the extension misses the triangle or only grazes
                // a vertex.
                return null;
            }

            // Ensure direction of triLine is the same as the projected line
            double dxT = triLine.End.X - triLine.Start.X;
            double dyT = triLine.End.Y - triLine.Start.Y;
            double dzT = triLine.End.Z - triLine.Start.Z;
            double magT = Math.Sqrt(dxT * dxT + dyT * dyT + dzT * dzT);
            double invMagT = magT == 0d ? 1d : magT;
            triDir.Set(dxT / invMagT, dyT / invMagT, dzT / invMagT);
            // The chord is reversed to run the same way as the line so that diff1 ≤ diff2 below.
            // point is free scratch by now and serves as the swap temporary.
            if (dir.Dot(triDir) < 0)
            {
                var temp = point.Copy(triLine.Start);
                triLine.Start.Copy(triLine.End);
                triLine.End.Copy(temp);
            }

            // ----------------------------------------------------
            // Intersect triLine with the real 3d line
            //
            // Supported segments of the projected has to exist in the first half of triLine and the last half

            double zeroVal = 0;
            // All three values are signed distances along dir from the flattened start: dirDot is
            // the flattened length, and diff1 and diff2 are where the chord begins and ends.
            double dirDot = vec.SubVectors(lineCopy.End, lineCopy.Start).Dot(dir);
            double diff1 = vec.SubVectors(triLine.Start, lineCopy.Start).Dot(dir);
            double diff2 = vec.SubVectors(triLine.End, lineCopy.Start).Dot(dir);

            // There is no overlap when the chord starts at or after the line's end or ends at or
            // before its start; merely touching counts as no overlap.
            bool triLineBeforeLine = dirDot <= diff1;
            bool lineBeforeTriLine = diff2 <= zeroVal;
            if (triLineBeforeLine || lineBeforeTriLine)
            {
                return null;
            }

            // Remap points to original line space
            double start3d = Math.Max(zeroVal, diff1);
            // Clipping to [0, dirDot] and dividing by the length gives line parameters. For
            // example, a flattened length of 10 with the chord at 4..15 gives start3d 4 and end3d
            // 10, so t1 = 0.4 and t2 = 1.
            double end3d = Math.Min(dirDot, diff2);

            double t1 = start3d / magL;
            double t2 = end3d / magL;

            lineTarget ??= new Line3d();
            line.At(t1, lineTarget.Start);
            line.At(t2, lineTarget.End);

            return lineTarget;
        }

        /// <summary>
        /// Adds the parameter range of overlapLine along line to the merged list and reports
        /// whether it did. A range too short to keep is dropped and gives false.
        /// </summary>
        public static bool AppendOverlapRange(Line3d line, Line3d overlapLine, List<(double start, double end)> overlapsTarget)
        {
            var overlapRange = GetOverlapRange(line, overlapLine);
            if (overlapRange.HasValue)
            {
                InsertOverlap(overlapRange.Value, overlapsTarget);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts an overlap segment into a (start, end) pair of parameters by dividing each
        /// endpoint's distance from line.Start by the line's length, then clamping to [0,1]. The
        /// distances are unsigned, so the result equals the true parameter only for points between
        /// Start and End, such as those GetProjectedLineOverlap returns. For example, length 10
        /// with endpoints 2 and 7 from Start gives (0.2, 0.7). A range no wider than EPSILON gives
        /// null.
        /// </summary>
        public static (double start, double end)? GetOverlapRange(Line3d line, Line3d overlapLine)
        {
            var ctx = GetContext();
            var dir = ctx.OverlapDir;
            var v0 = ctx.OverlapV0;
            var v1 = ctx.OverlapV1;

            dir.SubVectors(line.End, line.Start);
            v0.SubVectors(overlapLine.Start, line.Start);
            v1.SubVectors(overlapLine.End, line.Start);

            double lineLength = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            double invLen = lineLength == 0d ? 1d : lineLength;
            double v0Dot = Math.Sqrt(v0.X * v0.X + v0.Y * v0.Y + v0.Z * v0.Z) / invLen;
            double v1Dot = Math.Sqrt(v1.X * v1.X + v1.Y * v1.Y + v1.Z * v1.Z) / invLen;

            v0Dot = AlbeDor.Compatibility.FrameworkCompatibility.Clamp(v0Dot, 0, 1);
            v1Dot = AlbeDor.Compatibility.FrameworkCompatibility.Clamp(v1Dot, 0, 1);

            if (Math.Abs(v0Dot - v1Dot) <= EPSILON)
            {
                return null;
            }
            return (v0Dot, v1Dot);
        }

        /// <summary>
        /// Inserts a range into a list kept sorted by start, in which no two ranges overlap or
        /// touch, merging every range the new one overlaps or touches. For example, with the list
        /// (0.1,0.3),(0.5,0.6) and the new range (0.25,0.55), the search stops at index 1 and steps
        /// back to 0. Both ranges then merge into (0.1,0.6), so two are removed and one is
        /// inserted.
        /// </summary>
        public static void InsertOverlap((double start, double end) result, List<(double start, double end)> overlapsTarget)
        {
            double r0 = result.start;
            double r1 = result.end;

            // Binary search for insert index
            int low = 0;
            // low ends at the first index whose start exceeds r0.
            int high = overlapsTarget.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (overlapsTarget[mid].start <= r0) low = mid + 1;
                else high = mid;
            }
            // Stepping back one includes the preceding range, which starts at or before r0 and may
            // still reach past it.
            int insertIndex = Math.Max(0, low - 1);

            // Scan forward for merge
            int removeCount = 0;
            for (int k = insertIndex; k < overlapsTarget.Count; k++)
            {
                var curr = overlapsTarget[k];
                double c0 = curr.start;
                double c1 = curr.end;

                // Using <= and >= makes ranges that only share an endpoint merge.
                bool isOverlapping = (r0 <= c1) && (r1 >= c0);
                bool startsAfter = r0 >= c0;

                if (isOverlapping)
                {
                    r0 = Math.Min(c0, r0);
                    r1 = Math.Max(c1, r1);
                    removeCount++;
                }
                else
                {
                    // A range lying wholly before the new one moves the insertion point past it.
                    // The first range wholly after it ends the scan, because sorting means none
                    // further can overlap; merged ranges therefore run contiguously from
                    // insertIndex.
                    if (!startsAfter) break;
                    insertIndex = k + 1;
                }
            }

            // The merged run is replaced by one range; with removeCount 0 this is a plain insert.
            overlapsTarget.RemoveRange(insertIndex, removeCount);
            overlapsTarget.Insert(insertIndex, (r0, r1));
        }

        /// <summary>
        /// Moves x and z into x and y and clears z, so 2D tests in the XY plane see the xz
        /// projection. v.Z is read before target.Z is cleared, which lets v and target be the same
        /// vector, as the callers use it.
        /// </summary>
        private static void XzToXzCopy(Vector3 v, Vector3 target)
        {
            target.X = v.X;
            target.Y = v.Z;
            target.Z = 0;
        }

        private static bool EpsEquals(double a, double b) => Math.Abs(a - b) <= 500.0;

        private static bool VectorEpsEquals(Vector3 v0, Vector3 v1)
        {
            return EpsEquals(v0.X, v1.X) && EpsEquals(v0.Y, v1.Y) && EpsEquals(v0.Z, v1.Z);
        }

        /// <summary>
        /// Segment intersection in the XY plane by orientation: the segments cross when c and d lie
        /// on opposite sides of ab and a and b lie on opposite sides of cd. Z is ignored.
        /// </summary>
        private static bool LineCrossesLine(Line3d l1, Line3d l2)
        {
            // True when a, b, c turn counterclockwise, judged by the sign of the 2D cross product;
            // collinear points give false.
            static bool Ccw(Vector3 A, Vector3 B, Vector3 C) =>
                (C.Y - A.Y) * (B.X - A.X) > (B.Y - A.Y) * (C.X - A.X);

            var a = l1.Start; var b = l1.End;
            var c = l2.Start; var d = l2.End;

            return Ccw(a, c, d) != Ccw(b, c, d) && Ccw(a, b, c) != Ccw(a, b, d);
        }

        /// <summary>
        /// Decides whether the triangle's xz projection lies inside the region bounded by the
        /// paths. It casts a long segment from the centroid toward +Y and counts path-edge
        /// crossings; an odd count means inside under the even-odd rule. Any triangle edge crossing
        /// a path edge, or any endpoint equal within the EpsEquals tolerance, returns false at
        /// once. Path points are used as given, so the triangle's x and z must already be in the
        /// paths' integer units.
        /// </summary>
        public static bool TriangleIsInsidePaths(Triangle tri, Paths64 paths)
        {
            var ctx = GetContext();
            var pathEdges = ctx.PathEdges;
            var pathLine = ctx.PathLine;
            var pathRay = ctx.PathRay;
            var tp = ctx.TriPoints;
            tp[0] = tri.A;
            tp[1] = tri.B;
            tp[2] = tri.C;

            // The centroid is the average of the three vertices, then moved into the 2D XY frame.
            pathRay.Start.Set(0, 0, 0);
            pathRay.Start.AddScaledVector(tri.A, 1.0 / 3.0);
            pathRay.Start.AddScaledVector(tri.B, 1.0 / 3.0);
            pathRay.Start.AddScaledVector(tri.C, 1.0 / 3.0);
            XzToXzCopy(pathRay.Start, pathRay.Start);
            pathRay.End.Copy(pathRay.Start);
            // A length of 1e10 along Y stands in for an infinite ray; it must reach past every
            // path point for the crossing count to hold.
            pathRay.End.Y += 1e10;

            for (int i = 0; i < 3; i++)
            {
                int next = (i + 1) % 3;
                var edge = pathEdges[i];
                XzToXzCopy(tp[i], edge.Start);
                XzToXzCopy(tp[next], edge.End);
            }

            int count = 0;
            foreach (var path in paths)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    // Wrapping next with modulo adds the closing edge from the last point back to
                    // the first, so each path is treated as closed.
                    int next = (i + 1) % path.Count;
                    var p1 = path[i];
                    var p2 = path[next];
                    // Clipper points have only X and Y, which hold the 2D coordinates; Z is set to
                    // 0 to match the frame.
                    pathLine.Start.X = p1.X; pathLine.Start.Y = p1.Y; pathLine.Start.Z = 0;
                    pathLine.End.X = p2.X; pathLine.End.Y = p2.Y; pathLine.End.Z = 0;

                    if (LineCrossesLine(pathRay, pathLine)) count++;

                    for (int j = 0; j < 3; j++)
                    {
                        var pe = pathEdges[j];
                        if (LineCrossesLine(pe, pathLine)
                            || VectorEpsEquals(pe.Start, pathLine.Start) || VectorEpsEquals(pe.End, pathLine.End)
                            || VectorEpsEquals(pe.End, pathLine.Start) || VectorEpsEquals(pe.Start, pathLine.End))
                        {
                            return false;
                        }
                    }
                }
            }

            return count % 2 == 1;
        }

        /// <summary>
        /// Runs the same test for paths given as Vector3 lists whose X and Y already hold the 2D
        /// coordinates; Z is dropped. It writes the same context slots as the Paths64 overload.
        /// </summary>
        public static bool TriangleIsInsidePaths(Triangle tri, IList<IList<Vector3>> paths)
        {
            var ctx = GetContext();

            var pathEdges = ctx.PathEdges;
            var pathLine = ctx.PathLine;
            var pathRay = ctx.PathRay;
            var tp = ctx.TriPoints;
            tp[0] = tri.A; tp[1] = tri.B; tp[2] = tri.C;

            pathRay.Start.Set(0, 0, 0);
            pathRay.Start.AddScaledVector(tri.A, 1.0 / 3.0);
            pathRay.Start.AddScaledVector(tri.B, 1.0 / 3.0);
            pathRay.Start.AddScaledVector(tri.C, 1.0 / 3.0);
            XzToXzCopy(pathRay.Start, pathRay.Start);
            pathRay.End.Copy(pathRay.Start);
            pathRay.End.Y += 1e10;

            for (int i = 0; i < 3; i++)
            {
                int next = (i + 1) % 3;
                var edge = pathEdges[i];
                XzToXzCopy(tp[i], edge.Start);
                XzToXzCopy(tp[next], edge.End);
            }

            int count = 0;
            foreach (var path in paths)
            {
                for (int i = 0; i < path.Count; i++)
                {
                    int next = (i + 1) % path.Count;
                    pathLine.Start.Copy(path[i]);
                    pathLine.Start.Z = 0;
                    pathLine.End.Copy(path[next]);
                    pathLine.End.Z = 0;

                    if (LineCrossesLine(pathRay, pathLine)) count++;

                    for (int j = 0; j < 3; j++)
                    {
                        var pe = pathEdges[j];
                        if (LineCrossesLine(pe, pathLine)
                            || VectorEpsEquals(pe.Start, pathLine.Start) || VectorEpsEquals(pe.End, pathLine.End)
                            || VectorEpsEquals(pe.End, pathLine.Start) || VectorEpsEquals(pe.Start, pathLine.End))
                        {
                            return false;
                        }
                    }
                }
            }

            return count % 2 == 1;
        }
    }
}
