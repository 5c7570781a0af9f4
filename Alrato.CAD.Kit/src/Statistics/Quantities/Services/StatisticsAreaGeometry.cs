/*
 * Checks a set of closed planar curves as area boundaries and builds one region for each, working
 * on copies moved into the first curve's plane. It accepts a curve only if its region has the same
 * area and perimeter as the curve itself. In NetRegion mode, pairs of boundaries may not touch,
 * and any overlap must be full containment. Each loop's parent is the smallest loop that contains
 * it, and the resulting Loops are passed to QuantityRules.AreaTotals. NetRegion and
 * RejectContactWith depend on Loops and Regions from Build. RequireCoplanarWith and
 * CopyWorldBoundaries depend on the frame from SetFrame, which Build does not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;

namespace Alrato.CAD.Kit.Statistics.Quantities.Services
{
    /// <summary>
    /// Owns every curve and region clone it adds to Curves and Regions, including those added
    /// before Build throws, so the instance must be disposed on failure paths too.
    /// </summary>
    internal sealed class StatisticsAreaGeometry : IDisposable
    {
        /// <summary>
        /// Compared with the length of a cross product of directions, which is near zero when they
        /// are parallel; it also serves as the evaluation precision for segment lengths.
        /// </summary>
        private const double AngularTolerance = 1e-10;
        /// <summary>
        /// Relative allowance multiplied by the magnitude of an area or length, so floating-point
        /// roundoff on large values is not read as a mismatch.
        /// </summary>
        private const double RoundoffFactor = 1.4210854715202004e-14;

        /// <summary>
        /// Curves, Regions and Loops stay index-aligned with the keys passed to Build.
        /// </summary>
        internal readonly List<Curve> Curves = new List<Curve>();
        internal readonly List<Region> Regions = new List<Region>();
        internal IReadOnlyList<AreaLoop> Loops { get; private set; } = Array.Empty<AreaLoop>();
        /// <summary>
        /// Both stay identity until SetFrame is called.
        /// </summary>
        private Matrix3d _fromWorld = Matrix3d.Identity;
        private Matrix3d _toWorld = Matrix3d.Identity;

        /// <summary>
        /// keys must be index-aligned with sources, and tolerance is a linear distance in drawing
        /// units; ObjectSum measures the source curves and skips nesting checks.
        /// </summary>
        internal void Build(IReadOnlyList<Curve> sources, IReadOnlyList<string> keys, double tolerance, System.Threading.CancellationToken token,
            AreaMeasureMode mode = AreaMeasureMode.NetRegion)
        {
            if (sources.Count == 0)
                throw new ArgumentException("未找到有效封闭边界。");
            using Plane basePlane = sources[0].GetPlane();
            Matrix3d localFrame = Matrix3d.WorldToPlane(basePlane);
            List<double> areas = new List<double>();
            List<double> perimeters = new List<double>();
            for (int i = 0; i < sources.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                Curve source = sources[i];
                if (!(StatisticsCad.SupportedCurve(source) && source.Closed && source.IsPlanar))
                    throw new ArgumentException("边界不是支持的有效闭合平面曲线：" + keys[i]);
                using Plane plane = source.GetPlane();
                Vector3d cross = plane.Normal;
                cross = cross.CrossProduct(basePlane.Normal);
                // The plane normals are treated as parallel when the length of their cross product
                // is at most AngularTolerance.
                if (cross.Length > AngularTolerance)
                    throw new ArgumentException("所选边界不共面：" + keys[i]);
                cross = plane.PointOnPlane - basePlane.PointOnPlane;
                // The plane offset is measured along the reference normal; with tolerance 0.001, a
                // point 0.002 off the base plane is rejected.
                if (Math.Abs(cross.DotProduct(basePlane.Normal)) > tolerance)
                    throw new ArgumentException("所选边界不共面：" + keys[i]);
                Curve local = (Curve)source.Clone();
                // The clone joins Curves before it is transformed, so Dispose still reaches it if
                // a later step throws.
                Curves.Add(local);
                local.TransformBy(localFrame);
                CheckPolylineIntersections(local, tolerance, token);
                using (DBObjectCollection input = new DBObjectCollection())
                {
                    input.Add(local);
                    // A valid boundary must yield exactly one region; zero or several pieces point
                    // to a self-intersecting or degenerate curve.
                    DBObjectCollection loops = Region.CreateFromCurves(input);
                    try
                    {
                        if (loops.Count != 1 || loops[0] is not Region region)
                            throw new ArgumentException("边界不能形成唯一简单区域，可能自交或退化：" + keys[i]);
                        Regions.Add(region);
                        Curve areaSource = mode == AreaMeasureMode.ObjectSum ? source : local;
                        double length = StatisticsCad.Length(areaSource, tolerance, token);
                        double listedLength = BoundaryLength(region, tolerance);
                        double area = areaSource.Area;
                        // With tolerance 0.01, length 40 and area 100, the area margin is about
                        // 0.4 and the length margin about 0.02, plus negligible roundoff terms.
                        double areaMargin = tolerance * length + RoundoffFactor * Math.Abs(area);
                        double lengthMargin = 2d * tolerance + RoundoffFactor * length;
                        if (!QuantityRules.Finite(area) || area <= 0d || Math.Abs(region.Area - area) > areaMargin ||
                            Math.Abs(listedLength - length) > lengthMargin)
                            throw new ArgumentException("原边界与面域面积/周长不一致，拒绝含混拓扑：" + keys[i] +
                                " area=" + area.ToString("R") + "/" + region.Area.ToString("R") +
                                " length=" + length.ToString("R") + "/" + listedLength.ToString("R"));
                        areas.Add(area); perimeters.Add(length);
                    }
                    finally
                    {
                        // Every returned object except the region kept in Regions is released
                        // here, whether validation passed or threw.
                        foreach (DBObject item in loops)
                            if (!Regions.Any(kept => ReferenceEquals(kept, item))) item.Dispose();
                        loops.Dispose();
                    }
                }
            }
            // A parent of -1 marks a top-level loop.
            int[] parent = Enumerable.Repeat(-1, sources.Count).ToArray();
            // Object sum keeps source curves independent; do not impose nesting rules on measurements.
            for (int first = 0; mode == AreaMeasureMode.NetRegion && first < Curves.Count; first++)
                for (int second = first + 1; second < Curves.Count; second++)
                {
                    token.ThrowIfCancellationRequested();
                    // The cheap bounding-box test skips pairs whose boxes cannot meet before the
                    // costlier intersection query.
                    if (!ExtentsMeet(Curves[first], Curves[second], tolerance)) continue;
                    Point3dCollection intersections = new Point3dCollection();
                    Curves[first].IntersectWith(Curves[second], Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                    // Any shared point, including a tangency, is rejected because nesting must be
                    // strict.
                    if (intersections.Count != 0)
                        throw new ArgumentException("边界相交或相切：" + keys[first] + " / " + keys[second]);
                    double overlap = IntersectionArea(Regions[first], Regions[second]);
                    double minimumArea = Math.Min(areas[first], areas[second]);
                    double overlapMargin = tolerance * Math.Min(perimeters[first], perimeters[second]) + RoundoffFactor * minimumArea;
                    // Zero overlap means the two loops are disjoint and have no parent relation.
                    if (overlap == 0d) continue;
                    // A positive overlap this small cannot be told apart from touching, so it is
                    // refused rather than guessed.
                    if (overlap <= overlapMargin)
                        throw new ArgumentException("边界关系低于可可靠判断的阈值：" + keys[first] + " / " + keys[second]);
                    // Overlap equal to both areas means the two loops cover the same ground.
                    if (Math.Abs(overlap - areas[first]) <= overlapMargin && Math.Abs(overlap - areas[second]) <= overlapMargin)
                        throw new ArgumentException("存在重合或无法区分的边界：" + keys[first] + " / " + keys[second]);
                    // The overlap must equal the smaller area, meaning the smaller loop lies fully
                    // inside the larger one.
                    if (Math.Abs(overlap - minimumArea) > overlapMargin)
                        throw new ArgumentException("边界发生部分重叠，不能建立包含层级：" + keys[first] + " / " + keys[second]);
                    // The smaller loop is the child, and it keeps the smallest container found so
                    // far. For example, with A=100, B=50 and C=10 nested, C ends with B as parent,
                    // not A.
                    int child = areas[first] < areas[second] ? first : second;
                    int container = child == first ? second : first;
                    if (parent[child] == -1 || areas[container] < areas[parent[child]])
                        parent[child] = container;
                }
            // Loops is assigned before AreaTotals runs.
            Loops = Enumerable.Range(0, sources.Count).Select(i => new AreaLoop(keys[i], areas[i], perimeters[i], parent[i])).ToArray();
            QuantityRules.AreaTotals(Loops);
        }

        /// <summary>
        /// Maps the other set's curves into this frame and rejects any edge contact. It then
        /// intersects both net regions, holes removed, so loops lying inside each other's holes are
        /// allowed.
        /// </summary>
        internal void RejectContactWith(StatisticsAreaGeometry other, double tolerance, System.Threading.CancellationToken token)
        {
            Matrix3d transform = RequireCoplanarWith(other, tolerance, token);
            for (int first = 0; first < Curves.Count; first++) for (int second = 0; second < other.Curves.Count; second++)
            {
                token.ThrowIfCancellationRequested();
                // Working on a clone leaves the other instance's curves in their own frame.
                using (Curve moved = (Curve)other.Curves[second].Clone())
                {
                    moved.TransformBy(transform);
                    if (!ExtentsMeet(Curves[first], moved, tolerance)) continue;
                    Point3dCollection intersections = new Point3dCollection();
                    Curves[first].IntersectWith(moved, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                    if (intersections.Count != 0)
                        throw new InvalidOperationException("面积记录相交或相切，已暂停面积合计。");
                }
            }
            using (Region left = NetRegion(token))
            using (Region right = other.NetRegion(token))
            {
                // The transformed region is a fresh result from NetRegion, so the other instance's
                // stored regions are not moved.
                right.TransformBy(transform);
                if (IntersectionArea(left, right) > 0d)
                    throw new InvalidOperationException("面积记录重叠，已暂停面积合计。");
            }
        }

        /// <summary>
        /// Composes the matrix from the other instance's local frame to world and then into this
        /// one. The result is coplanar only if the mapped origin keeps Z within tolerance and the Z
        /// axis stays parallel. The matrix is returned for reuse by the caller.
        /// </summary>
        internal Matrix3d RequireCoplanarWith(StatisticsAreaGeometry other, double tolerance, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Matrix3d movement = _fromWorld * other._toWorld;
            Point3d origin = Point3d.Origin.TransformBy(movement);
            Vector3d normal = Vector3d.ZAxis.TransformBy(movement);
            double angular = normal.CrossProduct(Vector3d.ZAxis).Length;
            if (Math.Abs(origin.Z) > tolerance || angular > AngularTolerance)
                throw new InvalidOperationException("面积记录不共面，已暂停面积合计。");
            return movement;
        }

        /// <summary>
        /// The plane is expected to be the one the local curves were built in, since _toWorld is
        /// derived from it.
        /// </summary>
        internal void SetFrame(Plane plane)
        {
            _fromWorld = Matrix3d.WorldToPlane(plane);
            _toWorld = _fromWorld.Inverse();
        }

        /// <summary>
        /// Each clone is added to target before it is transformed, so target owns and must dispose
        /// it, even if the transform throws.
        /// </summary>
        internal void CopyWorldBoundaries(List<Curve> target)
        {
            foreach (Curve local in Curves)
            {
                Curve world = (Curve)local.Clone();
                target.Add(world);
                world.TransformBy(_toWorld);
            }
        }

        /// <summary>
        /// Unites the assembled region of every top-level loop and returns a new region the caller
        /// must dispose; it throws when no top-level loop exists.
        /// </summary>
        private Region NetRegion(System.Threading.CancellationToken token)
        {
            Region? result = null;
            try
            {
                for (int i = 0; i < Loops.Count; i++) if (Loops[i].ParentIndex == -1)
                {
                    using (Region part = Assemble(i, token))
                    {
                        // The first part is cloned because the using block disposes the part
                        // itself.
                        if (result == null) result = (Region)part.Clone();
                        else result.BooleanOperation(BooleanOperationType.BoolUnite, part);
                    }
                }
                return result ?? throw new InvalidOperationException("空面积区域。");
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clones the loop's region and subtracts each direct child's assembled region. Because the
        /// recursion subtracts grandchildren from children first, an island inside a hole stays
        /// filled. The returned clone belongs to the caller.
        /// </summary>
        private Region Assemble(int index, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Region part = (Region)Regions[index].Clone();
            try
            {
                for (int child = 0; child < Loops.Count; child++) if (Loops[child].ParentIndex == index)
                {
                    using (Region hole = Assemble(child, token))
                        part.BooleanOperation(BooleanOperationType.BoolSubtract, hole);
                }
                return part;
            }
            catch
            {
                part.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Explodes the region into edge curves and sums their lengths, splitting the tolerance
        /// among the pieces so total error stays within it; for example, 4 edges at tolerance 0.01
        /// each get 0.0025.
        /// </summary>
        private static double BoundaryLength(Region region, double tolerance)
        {
            using (DBObjectCollection boundaries = new DBObjectCollection())
            {
                try
                {
                    region.Explode(boundaries);
                    if (boundaries.Count == 0) throw new ArgumentException("面域没有可验证边界。");
                    double length = 0d;
                    foreach (DBObject item in boundaries) if (item is Curve curve)
                        length += StatisticsCad.Length(curve, tolerance / boundaries.Count, default);
                        else throw new ArgumentException("面域返回未知边界类型。");
                    return length;
                }
                finally
                {
                    foreach (DBObject item in boundaries) item.Dispose();
                }
            }
        }
        /// <summary>
        /// Works on clones because the boolean operation changes its operand; an empty result
        /// reports zero area.
        /// </summary>
        private static double IntersectionArea(Region first, Region second)
        {
            using (Region left = (Region)first.Clone())
            using (Region right = (Region)second.Clone())
            {
                left.BooleanOperation(BooleanOperationType.BoolIntersect, right);
                return left.IsNull ? 0d : left.Area;
            }
        }

        /// <summary>
        /// Reports whether the two axis-aligned boxes, widened by tolerance, overlap on all three
        /// axes; it is only a prefilter before an exact intersection.
        /// </summary>
        private static bool ExtentsMeet(Curve a, Curve b, double tolerance)
        {
            Extents3d ea = a.GeometricExtents, eb = b.GeometricExtents;
            return ea.MinPoint.X <= eb.MaxPoint.X + tolerance && ea.MaxPoint.X + tolerance >= eb.MinPoint.X && ea.MinPoint.Y <= eb.MaxPoint.Y + tolerance && ea.MaxPoint.Y + tolerance >= eb.MinPoint.Y && ea.MinPoint.Z <= eb.MaxPoint.Z + tolerance && ea.MaxPoint.Z + tolerance >= eb.MinPoint.Z;
        }

        /// <summary>
        /// Runs only for polyline types. It explodes the curve into segments and checks every pair
        /// for unverifiable pieces, segments too short and contacts away from shared vertices.
        /// Adjacent collinear lines that share a start or end point are also rejected.
        /// </summary>
        private static void CheckPolylineIntersections(Curve curve, double tolerance, System.Threading.CancellationToken token)
        {
            if (curve is not Polyline and not Polyline2d and not Polyline3d) return;
            using (DBObjectCollection exploded = new DBObjectCollection())
            {
                try
                {
                    curve.Explode(exploded);
                    if (exploded.Count < 2) throw new ArgumentException("多段线没有足够有效边。");
                    for (int first = 0; first < exploded.Count; first++)
                        for (int second = first + 1; second < exploded.Count; second++)
                        {
                            token.ThrowIfCancellationRequested();
                            if (exploded[first] is not Curve left || exploded[second] is not Curve right)
                                throw new ArgumentException("多段线包含无法验证的分段。");
                            if (StatisticsCad.Length(left, AngularTolerance, default) <= tolerance
                                || StatisticsCad.Length(right, AngularTolerance, default) <= tolerance)
                                throw new ArgumentException("多段线包含退化短边。");
                            if (!ExtentsMeet(left, right, tolerance)) continue;
                            Point3dCollection intersections = new Point3dCollection();
                            left.IntersectWith(right, Intersect.OnBothOperands, intersections, IntPtr.Zero, IntPtr.Zero);
                            // Because the curve is closed, the first and last segments also count
                            // as neighbours.
                            bool adjacent = second == first + 1 || (first == 0 && second == exploded.Count - 1);
                            foreach (Point3d hit in intersections)
                            {
                                // A hit is allowed only at the joint of two neighbours: near
                                // left's end and right's start, or near right's end and left's
                                // start for the wrap-around pair.
                                bool valid = adjacent && ((hit.DistanceTo(left.EndPoint) <= tolerance && hit.DistanceTo(right.StartPoint) <= tolerance)
                                    || (hit.DistanceTo(right.EndPoint) <= tolerance && hit.DistanceTo(left.StartPoint) <= tolerance));
                                if (!valid) throw new ArgumentException("多段线自交或自接触。");
                            }
                            if (left is Line leftLine && right is Line rightLine && adjacent)
                            {
                                Vector3d direction = leftLine.EndPoint - leftLine.StartPoint;
                                Vector3d secondDirection = rightLine.EndPoint - rightLine.StartPoint;
                                Vector3d angle = direction.GetNormal();
                                angle = angle.CrossProduct(secondDirection.GetNormal());
                                // Unit directions whose cross product is near zero mark the two
                                // lines as collinear.
                                if (angle.Length <= AngularTolerance && (leftLine.StartPoint.DistanceTo(rightLine.StartPoint) < tolerance
                                    || leftLine.EndPoint.DistanceTo(rightLine.EndPoint) < tolerance))
                                    throw new ArgumentException("多段线相邻边折返重叠。");
                            }
                        }
                }
                finally
                {
                    foreach (DBObject item in exploded) item.Dispose();
                }
            }
        }

        /// <summary>
        /// Regions and Curves hold separate clones, so both lists are released.
        /// </summary>
        public void Dispose()
        {
            foreach (Region region in Regions) region.Dispose();
            foreach (Curve curve in Curves) curve.Dispose();
        }
    }
}
