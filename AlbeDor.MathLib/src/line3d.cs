/*
 * Models a straight 3D segment between two mutable Vector3 endpoints and implements the Curve3d
 * operations on it: sampling, tangents, projection to 2D, transforms and closest-parameter lookup.
 * Most instance operations change Start and End in place and return this, while Clone, Copy and
 * GetLineLoop build separate copies. TryGetClosestParameter borrows scratch vectors from the
 * current thread's context instead of allocating, and ClosestPointToPointParameter and
 * ClosestPointToPoint are built on it. Static helpers handle line–line and line–triangle
 * intersection, projecting a point onto a plane, and corner chamfering, which returns a line, an
 * arc and a line.
 */
using System;
using System.Collections.Generic;


namespace AlbeDor.MathLib
{
   
    public class Line3d:Curve3d
    {
        /// <summary>
        /// Returns the Line3Context of the current thread's context, so closest-parameter queries
        /// can reuse the same two vectors instead of allocating.
        /// </summary>
        private static Line3Context GetContext()
        {
            return ThreadContext.GetCurrThreadContext().Line3Ctx;
        }

        public override Curve3dType Type => Curve3dType.Line3d;

        /// <summary>
        /// Clones End before subtracting, so reading Dir never changes the endpoints.
        /// </summary>
        public Vector3 Dir => End.Clone().Sub(Start).Normalize() ;

        public Vector3 MidP => (End + Start) / 2;

        public double Length => Start.DistanceTo(End);

        public Line3d(): this(null, null) { }

        public Line3d(Vector3 start = null, Vector3 end = null)
        {
            // Null endpoints become new zero vectors, so a line built with no arguments has zero
            // length and sits at the origin.
            if (start == null)
            {
                start = new Vector3();
            }
            if (end == null)
            {
                end = new Vector3();
            }

            Start = start;
            End = end;
        }
        /// <summary>
        /// Joins consecutive points only: n points give n-1 segments, and fewer than two give an
        /// empty list. Each point is cloned, so the segments share no vectors with the input list
        /// or with each other.
        /// </summary>
        public static List<Line3d> GetLineLoop(List<Vector3> points)
        {
            List<Line3d> list = new List<Line3d>();
            for (int i = 0; i < points.Count-1; i++)
            {
                Vector3 start = points[i].Clone();
                Vector3 end = points[i + 1].Clone();
                list.Add(new Line3d(start,end));
            }
            return list;
        }

        public override Vector3 GetStartPoint()
        {
            return Start;
        }

        public override Vector3 GetEndPoint()
        {
            return End;
        }

        public override Curve2d ToCurve2d()
        {
            return new Line2d(Start.ToVector2(),End.ToVector2());
        }

        public override Curve2d ProjectToPlane(Plane plane, Vector3 direction = null)
        {
            // With no direction given, points are projected along the plane's reversed normal.
            if (direction == null)
            {
                direction = -plane.Normal;
            }
            Vector3 startNew = ProjectPointToPlane(Start, plane, direction);
            Vector3 endNew = ProjectPointToPlane(End, plane, direction);
            if (startNew == null || endNew == null)
            {
                return null;
            }
            Vector2 s = PointToUV(startNew, plane);
            Vector2 e = PointToUV(endNew, plane);
            return new Line2d(s, e);
        }
        private static Vector3 ProjectPointToPlane(Vector3 point, Plane plane, Vector3 direction)
        {
            // The point is turned into a segment reaching 1e6 units each way along the direction,
            // so the plane intersection is found on either side of the point. A null from
            // IntersectLine for either endpoint makes the whole projection null.
            Vector3 end = point.Clone().AddScaledVector(direction, 1e6);
            Line3d line = new Line3d(point.Clone().AddScaledVector(direction, -1e6), end);
            // 计算射线与平面的交点
            return plane.IntersectLine(line);
        }

        public override Vector3 GetStartTangent()
        {
            return new Vector3().SubVectors(End, Start).Normalize();
        }

        public override Vector3 GetEndTangent()
        {
            // A straight segment has a constant direction, so the end tangent equals the start
            // tangent.
            return GetStartTangent();
        }
        public override Vector3 GetPointAt(double u, Vector3 optioinTarget = null)
        {
            Vector3 point = optioinTarget ?? new Vector3();
            // u is a fraction of the length, measured from Start along Dir; for example u = 0.5 on
            // a 10-unit line lands 5 units from Start. If a target is given, it is overwritten and
            // returned.
            double len = GetLength() * u;
            return point.Copy(Start).AddScaledVector(Dir,len);
        }
        public override Vector3 GetTangentAt(double u, Vector3 optioinTarget = null)
        {
            return (optioinTarget ?? new Vector3()).Copy(End).Sub(Start).Normalize();
        }
        public override List<Vector3> GetPoints(int div)
        {
            // A div of 2 or less returns only the two endpoints, with no midpoint.
            if (div <= 2)
            {
                return new List<Vector3>() { Start.Clone(), End.Clone() };
            }
            // Splits the segment into div equal steps, which gives div+1 points. For example,
            // Start (0,0,0), End (8,0,0) and div 4 give a step of 2 and points at x = 0, 2, 4, 6,
            // 8.
            double s = End.DistanceTo(Start) / div;
            Vector3 d = Dir;
            // The first entry is this line's own Start instance, while every later point is a new
            // vector.
            List<Vector3> points = new List<Vector3> {Start};
            for (int i = 1; i <= div; i++)
            {
                points.Add(Start.Clone().Add(d.Clone().MulScalar(i * s)));
            }
            return points;
        }
        public override List<Vector3> GetPoints()
        {
            return GetPoints(2);
        }

        /// <summary>
        /// Copies the given coordinates into the existing endpoint vectors rather than replacing
        /// them, so anything holding these vectors sees the change.
        /// </summary>
        public Line3d Set(Vector3 start, Vector3 end)
        {
            Start.Copy(start);
            End.Copy(end);

            return this;
        }

        public override void Copy(Curve3d src)
        {
            var line3d = src as Line3d;
            // Endpoints are cloned, so the copy and its source can be changed independently.
            Start = line3d.Start.Clone();
            End = line3d.End.Clone();
        }

        public override Curve3d Clone()
        {
            Line3d l = new Line3d();
            l.Copy(this);
            return l;
        }

        /// <summary>
        /// Moves both endpoints in place and returns this, so calls can be chained.
        /// </summary>
        public override Curve3d Translate(Vector3 offset)
        {
            Start.Add(offset);
            End.Add(offset);
            return this;
        }

        public override Curve3d Reverse()
        {
            // Swaps the endpoint references themselves, so the line's direction flips without
            // copying coordinates.
            Vector3 temp = Start;
            Start = End;
            End = temp;
            return this;
        }

        public override Curve3d RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            Start.RotateRoundAxis(origin, axis, angle);
            End.RotateRoundAxis(origin, axis, angle);
            return this;
        }

        public Vector3 GetCenter(Vector3 target = null)
        {
            target = target ?? new Vector3();
            return target.AddVectors(Start, End).MulScalar(0.5);
        }

        public Vector3 Delta(Vector3 target = null)
        {
            target = target ?? new Vector3();
            return target.SubVectors(End, Start);
        }

        public double DistanceSq()
        {
            return Start.DistanceToSquared(End);
        }

        public double Distance()
        {
            return Start.DistanceTo(End);
        }

        /// <summary>
        /// Linear interpolation Start + t·(End − Start): t = 0 gives Start and t = 1 gives End, and
        /// values outside [0,1] extend the line. The result is written into target.
        /// </summary>
        public Vector3 At(double t,Vector3 target)
        {
            return Delta(target).MulScalar(t).Add(Start);
        }

        public double ClosestPointToPointParameter(Vector3 point, bool clampToLine)
        {
            TryGetClosestParameter(point, out double parameter, clampToLine);
            return parameter;
        }

        /// <summary>
        /// Returns true in every case. The parameter is 0 at Start and 1 at End, and is clamped to
        /// [0,1] only when clampToCurve is set.
        /// </summary>
        public override bool TryGetClosestParameter(Vector3 point, out double parameter, bool clampToCurve = true)
        {
            parameter = 0;
            // These scratch vectors are shared through the thread context and overwritten on every
            // call.
            Vector3 _startP = GetContext()._startP;
            Vector3 _startEnd = GetContext()._startEnd;

            _startP.SubVectors(point, Start);
            _startEnd.SubVectors(End, Start);

            double startEnd2 = _startEnd.Dot(_startEnd);
            // A zero-length line has no direction to project onto, so the parameter stays 0.
            if (startEnd2 <= 0)
            {
                return true;
            }
            double startEnd_startP = _startP.LengthSq();
            // Measures from whichever endpoint is nearer the point. For Start (0,0,0), End
            // (10,0,0) and point (8,3,0), the squared distance to Start is 73 against 13 to End.
            // End − point gives (-2,3,0), whose dot with (10,0,0) is -20, so the parameter is 1 −
            // 20/100 = 0.8.
            if (startEnd_startP <= point.DistanceToSquared(End))
            {
                parameter = _startP.Dot(_startEnd) / startEnd2;
            }
            else
            {
                Vector3 _endP = point.Clone().Sub(End);
                parameter = 1 + _endP.Dot(_startEnd) / startEnd2;
            }
            if (clampToCurve)
            {
                parameter = MathEx.Clamp(parameter, 0, 1);
            }
            return true;
        }
        public Vector3 ClosestPointToPoint(Vector3 point, bool clampToLine, Vector3 target = null)
        {
            double t = ClosestPointToPointParameter(point, clampToLine);

            return Delta(target).MulScalar(t).Add(Start);
        }

        public Line3d ApplyMatrix4(Matrix4 matrix)
        {
            return (Line3d)ApplyMatrix4Core(matrix);
        }

        protected override Curve3d ApplyMatrix4Core(Matrix4 matrix)
        {
            Start.ApplyMatrix4(matrix);
            End.ApplyMatrix4(matrix);
            return this;
        }

        /// <summary>
        /// p1 and p2 are points and v1 and v2 are directions; each line is bounded as the segment
        /// from p to p + v. The intersection stays NaN when the code exits before computing it.
        /// </summary>
        public static bool LineLineIntersection(out Vector3 intersection, Vector3 p1, Vector3 v1, Vector3 p2, Vector3 v2)
        {
            intersection = new Vector3(Double.NaN, double.NaN, double.NaN);
            //两个方向向量平行 无交点
            if (v1.Clone().Dot(v2) == 1)
            {
                return false; // No intersection
            }
            
            // If z·(v1×v2) falls outside ±0.1, the lines are treated as not coplanar and false is
            // returned.
            Vector3 z = p2 - p1;
            Vector3 crossV1V2 = (v1.Clone().Cross(v2));
            Vector3 zcross2 = z.Clone().Cross(v2);

            float temp3 = (float)z.Clone().Dot((crossV1V2));
            if (temp3 >= 0.1f || temp3 <= -0.1f)
                return false;
            // Solves t = ((z×v2)·(v1×v2)) / |v1×v2|², with the result cut to float. For example,
            // p1 (0,0,0), v1 (2,0,0), p2 (1,-1,0) and v2 (0,2,0) give 8/16 = 0.5, so the
            // intersection is (1,0,0), which lies on both segments.
            float temp4 = (float)((zcross2.Clone().Dot(crossV1V2)) / (crossV1V2.LengthSq()));            
            intersection = p1 + v1 * temp4;
            // 检查交点是否在线段范围内
            Line3d lineA = new Line3d(p1, p1 + v1);
            Line3d lineB = new Line3d(p2, p2 + v2);
            // Even when this check fails, intersection keeps the computed point.
            if (lineA.IsPointOn(intersection, 0.001) && lineB.IsPointOn(intersection, 0.001))
            {
                return true; // Intersection found
            }
            else
            {
                return false; // No intersection within bounds
            }
        }

        /// <summary>
        /// Uses the triangle inequality: the distances from p to Start and to End add up to the
        /// segment length only when p lies on the segment. For Start (0,0,0), End (10,0,0) and p
        /// (5,1,0), the sum is about 10.198, which is off by more than 0.001, so the result is
        /// false.
        /// </summary>
        public override bool IsPointOn(Vector3 p, double epsilon = 0.001)
        {
            Vector3 end2P = p - End;
            Vector3 start2P = p - Start;
            double end2PLength = end2P.Length();
            double start2PLength = start2P.Length();
            double s2eLength = (End - Start).Length();
            if (MathEx.FloatEQ(start2PLength + end2PLength, s2eLength, epsilon))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The possible outcomes of LineTriIntersect.
        /// </summary>
        public enum LineTriInter
        {
            None,          // 无交点
            Coplane,       // 共面
            AcrossEdge,    // 线段穿过三角形的某条边
            ThroughTriangle, // 线段穿过三角形内部
            ThroughVertex    // 线段穿过三角形的某个顶点
        }

        /// <summary>
        /// Compares the line through line.Start and line.End with each directed triangle edge (A→B,
        /// B→C, C→A) and reads the signs of the three results. The answer depends only on that
        /// line; where Start and End lie along it is not tested.
        /// </summary>
        public static LineTriInter LineTriIntersect(Line3d line, Triangle tri)
        {
            // 计算普吕克坐标以确定线段与三角形的相对位置
            double[] Pulcker(Vector3 m, Vector3 n)
            {
                double a = m.X * n.Y - n.X * m.Y;
                double b = m.X * n.Z - n.X * m.Z;
                double c = m.X - n.X;
                double d = m.Y * n.Z - n.Y * m.Z;
                double e = m.Z - n.Z;
                double f = n.Y - m.Y;
                return new double[] { a, b, c, d, e, f }; // 普吕克坐标
            }

            double SideOp(double[] u, double[] v)
            {
                // Multiplies the components of the two coordinate sets crosswise; the sign of the
                // sum says which way one line passes the other, and zero means they meet or are
                // parallel.
                return u[0] * v[4] + u[1] * v[5] + u[2] * v[3] + u[3] * v[2] + u[4] * v[0] + u[5] * v[1];
            }

            Vector3 p1 = line.Start.Clone();
            Vector3 p2 = line.End.Clone();
            Vector3 q1 = tri.A.Clone();
            Vector3 q2 = tri.B.Clone();
            Vector3 q3 = tri.C.Clone();

            double[] sp1q1 = Pulcker(q2, q1);
            double[] sp2q2 = Pulcker(q3, q2);
            double[] sp3q3 = Pulcker(q1, q3);
            double[] sq = Pulcker(p1, p2);

            double s1 = SideOp(sq, sp1q1);
            double s2 = SideOp(sq, sp2q2);
            double s3 = SideOp(sq, sp3q3);

            // Coplane is tested first because three zeros would also satisfy the two-zero vertex
            // test below.
            if (s1 == 0 && s2 == 0 && s3 == 0)
            {
                return LineTriInter.Coplane; // 共面
            }

            if ((s1 > 0 && s2 > 0 && s3 > 0) || (s1 < 0 && s2 < 0 && s3 < 0))
            {
                return LineTriInter.ThroughTriangle; // 线段穿过三角形内部
            }

            // Exactly one zero, with the other two of the same sign, means the line passes through
            // an edge.
            if ((s1 == 0 && s2 * s3 > 0) || (s2 == 0 && s1 * s3 > 0) || (s3 == 0 && s1 * s2 > 0))
            {
                return LineTriInter.AcrossEdge; // 线段穿过三角形的某条边
            }
            if ((s1 == 0 && s2 == 0) || (s1 == 0 && s3 == 0) || (s2 == 0 && s3 == 0))
            {
                return LineTriInter.ThroughVertex; // 线段穿过三角形的某个顶点
            }

            return LineTriInter.None; // 无交点
        }

        // 计算点到平面的投影
        public static Vector3 PointToPlane(Vector3 point,Vector3 normal,Vector3 planeP)
        {
            double A = normal.X;
            double B = normal.Y;
            double C = normal.Z;

            double X0 = planeP.X;
            double Y0 = planeP.Y;
            double Z0 = planeP.Z;

            double test_x = point.X;
            double test_y = point.Y;
            double test_z = point.Z;

            // Solves k = (n·planeP − n·point) / |n|² and returns point + k·n, so the normal need
            // not be unit length. For example, normal (0,0,2), planeP (0,0,1) and point (3,4,5)
            // give k = (2 − 10)/4 = -2 and the result (3,4,1).
            double k = ((A * X0 + B * Y0 + C * Z0) - (A * test_x + B * test_y + C * test_z)) / (Math.Pow(A, 2) + Math.Pow(B, 2) + Math.Pow(C, 2));

            return new Vector3(test_x + A * k, test_y + B * k, test_z + C * k);
        }

        /// <summary>
        /// Treats line1.End as the corner shared with line2. The result is line1 trimmed to the
        /// first tangent point, an arc, and line2 starting at the second tangent point.
        /// </summary>
        public static List<Curve3d> Chamfer3d(Line3d line1,Line3d line2,double distance)
        {
            List<Curve3d> curves = new List<Curve3d>();
            Vector3 v = line1.End;
            Vector3 d1 = -line1.Dir;
            Vector3 d2 = line2.Dir;

            double angle = Math.Acos(d1.Dot(d2));
            // The tangent points lie distance from the corner along each line, and the radius is
            // distance·tan(θ/2), where θ is the angle between the two lines. At a right angle with
            // distance 1, the radius is 1.
            double offset = distance * Math.Tan(angle / 2);

            Vector3 p1 = v + d1 * distance;
            Vector3 p2 = v + d2 * distance;

            Vector3 cmd = (d1 + d2).Normalize();
            // The arc centre lies on the bisector at √(distance² + radius²) from the corner; in
            // the right-angle case that is √2.
            double arcR = Math.Sqrt(distance * distance + offset * offset);

            Vector3 arcCenter = v + cmd * arcR;

            Vector3 normal = (p1 - arcCenter).Cross(p2 - arcCenter).Normalize();


            double startRad = 0;
            // The arc sweeps from 0 up to the angle between the two centre-to-tangent-point
            // vectors, measured from an X axis that points toward p1.
            double endRad = (p1 - arcCenter).AngleTo(p2 - arcCenter);
            curves.Add(new Line3d(line1.Start, p1));
            curves.Add(new Arc3d(arcCenter, offset, startRad, endRad, false)
            {
                Normal = normal,
                XAxis = (p1 - arcCenter).Normalize(),
            });
            curves.Add(new Line3d(p2, line2.End));

            return curves;

        }

        /// <summary>
        /// Endpoints must match in order, so a line equals neither its reverse nor any other curve
        /// type.
        /// </summary>
        public override bool Equals(Curve3d obj)
        {
            var line3d = obj as Line3d;
            if (line3d == null)
            {
                return false;
            }
            return Start.Equals(line3d.Start) && End.Equals(line3d.End);
        }

        public Line3d OffsetLineinPlane(double offset)
        {
            var dir = End.Clone().Sub(Start);
            // The cross product with the Y axis gives a horizontal direction perpendicular to the
            // segment, and a negative offset moves to the other side. For example, Start (0,0,0),
            // End (1,0,0) and offset 2 shift both endpoints by (0,0,2).
            dir.Cross(new Vector3(0, 1, 0)).Normalize();
            if (offset < 0)
            {
                offset = Math.Abs(offset);
                dir.Negate();
            }
            var newStart = Start.Clone().Add(dir.Clone().MulScalar(offset));
            var newEnd = End.Clone().Add(dir.Clone().MulScalar(offset));
            return new Line3d(newStart, newEnd);
        }

    }
}
