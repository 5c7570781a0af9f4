/*
 * Represents a flat surface lying on Plane and bounded by profiles, each made of an outer loop and
 * optional hole loops built from curves. GetWorldMatrix builds a local frame on the plane, and
 * Trianglate uses its inverse to flatten the boundary into 2D for triangulation while keeping the
 * 3D points as vertices. Translate and RotateRoundAxis move the plane, the optional parameter
 * frame and every profile together in place. Plane intersection runs from IntersectPlane through
 * ComputeIntersectionLine and FindPointOnIntersectionLine, then through IntersectCurveWithLine for
 * each boundary curve, and yields one segment per crossed profile.
 */
using AlbeDor.MathLib;

namespace AlbeDor.MathLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    /*
     * 面类   参数有标准面参数，Profile
     */
    public class PlanarSurface3d : Surface3d
    {
        /// <summary>
        /// Fixed at construction but changed in place by Translate and RotateRoundAxis; the methods
        /// here read it as the plane with n·p + Constant = 0.
        /// </summary>
        public Plane Plane { get; private set; }
        public Vector3 Normal => this.Plane.Normal;

        //参数点坐标系原点
        public Vector3 ParameterOrigin { get; set; }
        //参数坐标系X轴
        public Vector3 ParameterXAxis { get; set; }
        //参数坐标系Y轴
        public Vector3 ParameterYAxis { get; set; }

        /*
         * 
         * 平面构造函数  默认第一次插入
         * 
         */
        public PlanarSurface3d(Plane plane, List<Curve3d> outloop)
        {
            this.Plane = plane;
            // The curve list is wrapped in a new profile with no holes; the list itself is kept,
            // not copied.
            Profiles = new List<Profile3> { new Profile3 { OuterLoop = outloop } };
        }

        public PlanarSurface3d(Plane plane, Profile3 profile)
        {
            this.Plane = plane;
            Profiles = new List<Profile3> { profile };
        }

        public PlanarSurface3d(Plane plane, List<Profile3> profiles)
        {
            this.Plane = plane;
            // The given list is stored itself, so later changes to it are visible to this surface.
            Profiles = profiles;
        }

        /// <summary>
        /// Two ways of mapping: with the full parameter frame set, origin (1,0,0), X axis (1,0,0),
        /// Y axis (0,1,0), u = 2 and v = 3 give (3,3,0); otherwise (u, v, 0) is projected onto
        /// Plane.
        /// </summary>
        public Vector3 PointAt(double u, double v)
        {
            if (ParameterOrigin != null && ParameterXAxis != null && ParameterYAxis != null)
            {
                // Clone first so AddScaledVector does not move ParameterOrigin itself.
                return ParameterOrigin.Clone().AddScaledVector(ParameterXAxis, u).AddScaledVector(ParameterYAxis, v);
            }

            var p = new Vector3(u, v, 0.0);
            // Without a plane the raw point (u, v, 0) is returned unchanged.
            return Plane?.ProjectPoint(p) ?? p;
        }

        public Matrix4 GetWorldMatrix()
        {
            // This matrix comes from the current thread context's _m1 and is overwritten in place
            // instead of newly allocated, so Trianglate clones it before inverting.
            var matrix = ThreadContext.GetCurrThreadContext().Matrix4Ctx._m1;

            // The preferred frame is anchored on the first curve of the first outer loop, which
            // gives an origin that lies on the boundary.
            if (Profiles.Count > 0 && Profiles[0].OuterLoop.Count > 0)
            {
                var firstLoop = Profiles[0].OuterLoop[0].GetPoints();
                if (firstLoop.Count >= 2)
                {
                    // 使用第一条边作为X轴
                    var origin = firstLoop[0];
                    // The X axis runs from the curve's first sampled point to its second, so it
                    // lies in the plane when both points do.
                    var xAxis = firstLoop[1].Clone().Sub(origin).Normalize();

                    // 确保Y轴垂直于X轴和法线
                    var yAxis = Normal.Clone().Cross(xAxis).Normalize();

                    // The axes are X, Normal × X and Normal; the origin is set to the first
                    // boundary point.
                    matrix.Identity().MakeBasis(xAxis, yAxis, Normal);
                    matrix.SetPosition(origin);
                    return matrix;
                }
            }

            // 默认情况：找另一个垂直向量
            Vector3 arbitraryVector;
            // (1,0,0) is crossed with the normal unless the normal lies close to the X direction
            // (|Nx| ≥ 0.9), because then the cross product would nearly vanish; for normal (1,0,0)
            // the code uses (0,1,0), which gives X axis (0,0,-1) and Y axis (0,1,0).
            if (Math.Abs(Normal.X) < 0.9)
            {
                arbitraryVector = new Vector3(1, 0, 0);
            }
            else
            {
                arbitraryVector = new Vector3(0, 1, 0);
            }

            var xAxisDefault = arbitraryVector.Clone().Cross(Normal).Normalize();
            var yAxisDefault = Normal.Clone().Cross(xAxisDefault).Normalize();
            // -Constant·Normal is the plane's point nearest the world origin when the normal is
            // unit length; for normal (0,0,1) and Constant -5 this is (0,0,5).
            var positionDefault = Normal.Clone().MulScalar(-Plane.Constant);

            matrix.Identity().MakeBasis(xAxisDefault, yAxisDefault, Normal);
            matrix.SetPosition(positionDefault);
            return matrix;
        }

        /// <summary>
        /// Each profile is flattened and triangulated separately, and its triangle indices are
        /// shifted to point into one shared vertex list for the whole surface.
        /// </summary>
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            var unitMatrix = GetWorldMatrix();
            // Clone before Invert, because inverting in place would corrupt the shared context
            // matrix.
            var fromWorldMat = unitMatrix.Clone().Invert();
            var newVertexes = new ListEx<Vector3>();
            var newIndexes = new ListEx<Int32>();
            var newNormals = new ListEx<Vector3>();

            foreach (var profile in Profiles)
            {

                // Vertices of earlier profiles come first, so this profile's local triangle
                // indices start at this offset.
                int startOutLoopIndex = newVertexes.Count;

                ListEx<Vector2> outLoopPoints = new ListEx<Vector2>();
                ListEx<ListEx<Vector2>> innerLoopPoints = new ListEx<ListEx<Vector2>>();
                for (int m = 0; m < profile.OuterLoop.Count; m++)
                {
                    var outLoopCurve = profile.OuterLoop[m].GetPoints(lod);
                    var outLoopCurveByUnit = outLoopCurve.Select(p => p.Clone().ApplyMatrix4(fromWorldMat)).ToList();
                    // Each curve's last sample is skipped so that the point shared with the next
                    // curve's start is added only once; four curves sampled at 2 points each give
                    // 4 vertices.
                    for (int i = 0; i < outLoopCurveByUnit.Count - 1; i++)
                    {
                        Vector2 point2d = new Vector2(outLoopCurveByUnit[i].X, outLoopCurveByUnit[i].Y);
                        // The vertex keeps its original 3D position and only the triangulation
                        // input is flattened, so the output stays on the real surface.
                        newVertexes.Add(outLoopCurve[i]);
                        // Every vertex gets the same plane normal, so shading is flat.
                        newNormals.Add(this.Plane.Normal);
                        outLoopPoints.Add(point2d);
                    }
                }

                // Hole points are added after the outer points, in loop order, which keeps the
                // vertex order matching the order that the triangle indices assume.
                for (int i = 0; i < profile.InnerLoops.Count; i++)
                {
                    var innerLoop = profile.InnerLoops[i];
                    var innerLoopPs = new ListEx<Vector2>();
                    innerLoopPoints.Add(innerLoopPs);
                    for (int n = 0; n < innerLoop.Count; n++)
                    {
                        var innerLoopCurve = innerLoop[n].GetPoints(lod);
                        var innerLoopCurveByUnit = innerLoopCurve.Select(p => p.Clone().ApplyMatrix4(fromWorldMat)).ToList();
                        for (int m = 0; m < innerLoopCurveByUnit.Count - 1; m++)
                        {
                            Vector2 point2d = new Vector2(innerLoopCurveByUnit[m].X, innerLoopCurveByUnit[m].Y);
                            innerLoopPs.Add(point2d);
                            newVertexes.Add(innerLoopCurve[m]);
                            newNormals.Add(this.Plane.Normal);
                        }
                    }
                }

                var triangleout = new TriangulateOutput();
                var newTriangles = ShapeUtils.triangulateShape(outLoopPoints, innerLoopPoints, triangleout);
                for (int i = 0; i < newTriangles.Length; i++)
                {
                    var trianle = newTriangles[i];
                    // The offset is applied here: if earlier profiles already produced 8 vertices,
                    // local triangle (0,1,2) becomes (8,9,10).
                    newIndexes.Push(startOutLoopIndex + trianle[0], startOutLoopIndex + trianle[1], startOutLoopIndex + trianle[2]);
                }

            }
            var positions = GeoUtil.GenerateVertexArr(newVertexes);
            var normals = GeoUtil.GenerateVertexArr(newNormals);
            // The three-component vectors are packed into flat arrays; the last result argument is
            // null.
            return new TrianglateResult(positions, newIndexes.ToArray(), normals, null);
        }

        /// <summary>
        /// 平移面
        /// </summary>
        /// <param name="offset"></param>
        public override void Translate(Vector3 offset)
        {
            // The plane and the boundary curves must move together, otherwise the curves would no
            // longer lie on Plane.
            this.Plane.Translate(offset);

            // Only the frame origin is moved; ParameterXAxis and ParameterYAxis are directions,
            // and a translation leaves them unchanged.
            if (ParameterOrigin != null)
            {
                ParameterOrigin.Add(offset);
            }

            foreach (var profile in Profiles)
            {
                profile.Translate(offset);
            }
        }

        /// <summary>
        /// 绕轴变换
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="axis"></param>
        /// <param name="angle"></param>
        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {

            // The rotation matrix turns about an axis through the world origin, so the plane is
            // shifted by -origin, rotated, and shifted back in order to turn about the axis
            // through origin.
            var matrix = new Matrix4().MakeRotationAxis(axis, angle);
            this.Plane.Translate(origin.Clone().MulScalar(-1));
            this.Plane.ApplyMatrix4(matrix);
            this.Plane.Translate(origin);
            if (ParameterOrigin != null)
            {
                ParameterOrigin.RotateRoundAxis(origin, axis, angle);
            }
            if (ParameterXAxis != null)
            {
                // The axes are directions, so they turn about the world origin without the shift
                // applied to points.
                ParameterXAxis.RotateRoundAxis(new Vector3(0, 0, 0), axis, angle);
            }
            if (ParameterYAxis != null)
            {
                ParameterYAxis.RotateRoundAxis(new Vector3(0, 0, 0), axis, angle);
            }
            foreach (var profile in Profiles)
            {
                profile.RotateRoundAxis(origin, axis, angle);
            }
        }

        //求两个面之间的夹角(弧度)
        public static double GetIncludedAngleByTwoPSurface(Vector3 n1, Vector3 n2)
        {
            // Gives the angle between the planes' normal lines, from 0 to π/2 because of Abs:
            // (0,0,1) and (0,0,-1) give 0, while (0,0,1) and (1,0,1) give acos(1/√2) = π/4.
            double x1 = n1.X;
            double x2 = n2.X;
            double y1 = n1.Y;
            double y2 = n2.Y;
            double z1 = n1.Z;
            double z2 = n2.Z;

            double a = Math.Abs(x1 * x2 + y1 * y2 + z1 * z2);
            double b = Math.Sqrt(Math.Pow(x1, 2) + Math.Pow(y1, 2) + Math.Pow(z1, 2));
            double c = Math.Sqrt(Math.Pow(x2, 2) + Math.Pow(y2, 2) + Math.Pow(z2, 2));

            // Min keeps rounding above 1 from making Acos return NaN; a zero-length normal still
            // gives 0/0 and so NaN.
            return Math.Acos(Math.Min(1.0, a / (b * c)));

        }

        /// <summary>
        /// Profiles are compared in order, one by one, after the plane, the normal and the profile
        /// count; the parameter frame is not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = true;
            PlanarSurface3d surface = obj as PlanarSurface3d;
            if (surface == null) return false;

            isEqual &= surface.Plane.Equals(this.Plane);
            isEqual &= surface.Normal == this.Normal;
            if (this.Profiles.Count != surface.Profiles.Count)
            {
                return false;
            }

            for (int i = 0; i < this.Profiles.Count; i++)
            {
                isEqual &= this.Profiles[i].Equals(surface.Profiles[i]);
            }
            return isEqual;
        }

        /// <summary>
        /// 计算临时构造平面  这里适用于面
        /// </summary>
        /// <param name="origin">最初始位置</param>
        /// <returns></returns>
        public WorkPlane CalTempPlane(Vector3 origin, Matrix4 matrix)
        {
            // The CoordPlane is built from this surface and a copy of origin, then its centre is
            // recomputed with matrix; only Origin is cloned into the result, and the axis vectors
            // are passed on as they are.
            var plane = new CoordPlane().GetCoordPlane(this, origin.Clone());
            plane.CalcuGravityCenter(this, matrix);
            return new WorkPlane
            {
                Origin = plane.Origin.Clone(),
                XAxis = plane.XAxis,
                YAxis = plane.YAxis,
                ZAxis = plane.ZAxis
            };
        }

        /// <summary>
        /// 复制
        /// </summary>
        /// <returns></returns>
        public PlanarSurface3d Clone()
        {
            // Plane, profiles and any parameter-frame vectors are cloned, so moving the copy
            // leaves this surface unchanged.
            return new PlanarSurface3d(this.Plane.Clone(), Profiles.Select(p => p.Clone() as Profile3).ToList())
            {
                ParameterOrigin = this.ParameterOrigin?.Clone(),
                ParameterXAxis = this.ParameterXAxis?.Clone(),
                ParameterYAxis = this.ParameterYAxis?.Clone()
            };
        }

        /// <summary>
        /// 计算快面和面的交线
        /// </summary>
        /// <param name="cuttingPlane"></param>
        /// <param name="tolerance">过滤阈值</param>
        /// <returns></returns>
        public override List<Curve3d> IntersectPlane(Plane cuttingPlane, double tolerance = 1e-8)
        {
            var intersectCurves = new List<Curve3d>();

            //两个面平行 没有交点或交线为整个面
            if (Math.Abs(this.Plane.Normal.Dot(cuttingPlane.Normal)) > 0.9999)
            {
                // Compares the constants with the cutting constant's sign matched to the normals'
                // direction, so opposite-facing normals of the same plane are treated as coplanar.
                if (Math.Abs(this.Plane.Constant - Math.Sign(this.Plane.Normal.Dot(cuttingPlane.Normal)) * cuttingPlane.Constant) < tolerance)
                {

                    // For a coplanar cutter the whole boundary is the intersection; the curve
                    // objects themselves are returned, not copies.
                    foreach (var profile in Profiles)
                    {
                        intersectCurves.AddRange(profile.OuterLoop);
                        foreach (var innerLoop in profile.InnerLoops)
                        {
                            intersectCurves.AddRange(innerLoop);
                        }
                    }
                }
                // Parallel planes that are not coplanar give an empty list.
                return intersectCurves;
            }

            var intersectionLine = ComputeIntersectionLine(cuttingPlane);
            if (intersectionLine == null)
            {
                // Null means no sampled point of the first outer curve lay on this plane, and then
                // no intersection is reported.
                return intersectCurves;
            }

            // 步骤2：检查交线是否在边界内
            foreach (var profile in Profiles)
            {
                // Hits on the outer loop and on the holes are pooled, so the extremes can come
                // from either.
                var outlinePoints = new List<Vector3>();
                // 检查外边界曲线
                foreach (var curve in profile.OuterLoop)
                {
                    var curvePoints = IntersectCurveWithLine(curve, intersectionLine);
                    outlinePoints.AddRange(curvePoints);
                }

                foreach (var innerLoop in profile.InnerLoops)
                {
                    foreach (var curve in innerLoop)
                    {
                        var curvePoints = IntersectCurveWithLine(curve, intersectionLine);
                        outlinePoints.AddRange(curvePoints);
                    }
                }

                // 步骤3：生成交线并检查是否在边界内
                if (outlinePoints.Count >= 2)
                {
                    // Sorting along the intersection line direction puts the extreme points first
                    // and last.
                    outlinePoints.Sort((a, b) => a.Dot(intersectionLine.Dir).CompareTo(b.Dot(intersectionLine.Dir)));
                    // Each profile contributes at most one segment, from the smallest to the
                    // largest position along the line; a profile with fewer than two hits
                    // contributes none.
                    intersectCurves.Add(new Line3d(outlinePoints[0], outlinePoints[outlinePoints.Count - 1]));
                }
            }

            return intersectCurves;
        }

        private Line3d ComputeIntersectionLine(Plane otherPlane)
        {
            // 步骤1：计算两个平面的交线
            var lineDirection = this.Plane.Normal.Clone().Cross(otherPlane.Normal).Normalize();

            // 找到交线上的一个点
            var linePoint = FindPointOnIntersectionLine(otherPlane);
            if (linePoint != null)
            {
                // The line is stored as two points one unit apart, so Dir gives its direction.
                return new Line3d(linePoint, linePoint.Clone().Add(lineDirection));
            }

            return null;
        }

        private Vector3 FindPointOnIntersectionLine(Plane otherPlane)
        {
            if (Profiles.Count > 0 && Profiles[0].OuterLoop.Count > 0)
            {
                // Searches just 10 samples of the first outer curve for a point exactly on this
                // plane (within 1e-8), then slides it within this plane onto the other plane.
                var points = Profiles[0].OuterLoop[0].GetPoints(10);
                foreach (var point in points)
                {
                    if (Math.Abs(point.Dot(Plane.Normal) + Plane.Constant) < 1e-8)
                    {
                        // Moving along the other normal's component inside this plane keeps the
                        // point on this plane while changing its distance to the other plane.
                        var toOther = otherPlane.Normal.Clone().ProjectOnPlane(Plane.Normal);
                        // The step is -d / (n2·toOther), where d is the signed distance; for this
                        // plane z = 0, the other plane x = 2 and point (0,0,0), d is -2, the step
                        // is 2 and the result is (2,0,0).
                        return point.Clone().AddScaledVector(toOther, -otherPlane.DistanceToPoint(point) / otherPlane.Normal.Dot(toOther));
                    }
                }
            }
            return null;
        }

        private List<Vector3> IntersectCurveWithLine(Curve3d curve, Line3d line)
        {
            var intersections = new List<Vector3>();

            if (curve is Line3d line3d)
            {
                // The line runs without end: the plane through it, upright on this surface, meets the
                // edge where the line does.
                var intersectionPoint = new Plane().SetFromNormalAndCoplanarPoint(line.Dir.Cross(Plane.Normal), line.Start).IntersectLine(line3d);
                // Only a non-null hit is recorded for a straight edge.
                if (intersectionPoint != null)
                {
                    intersections.Add(intersectionPoint);
                }
            }
            else if (curve is Arc3d arc)
            {
                // The arc is sampled at the count passed to GetPoints, and only samples within
                // 1e-8 of the unbounded line (false turns off clamping; the third argument
                // receives the closest point) are kept; curves that are neither Line3d nor Arc3d
                // add no points.
                var points = arc.GetPoints(50);
                foreach (var point in points)
                {
                    if (line.ClosestPointToPoint(point, false, new Vector3()).DistanceTo(point) < 1e-8)
                    {
                        intersections.Add(point);
                    }
                }
            }

            return intersections;
        }

    }
}
