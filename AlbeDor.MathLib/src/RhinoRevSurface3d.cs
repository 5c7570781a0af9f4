/*
 * Models a surface made by sweeping a profile curve around an axis line, and evaluates its points
 * and normals and builds a triangle mesh for it. Evaluation maps a (u, v) pair through DomainU and
 * DomainV into a sweep angle in AngleDomain and a curve parameter in CurveDomain, with
 * IsTransposed swapping which of u and v drives the angle. The curve point is then rotated about
 * the axis start. The parameterised constructors and both transforms call UpdateProfiles, which
 * rebuilds the inherited Profiles as one boundary loop. That loop is made from the curve at the
 * start and end angles plus arcs traced by the curve's end points. Trianglate samples PointAt and
 * NormalAt on a grid over the two evaluation domains.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// Rhino 风格的旋转曲面
    /// 
    /// 该类对齐 OpenNURBS 中的 ON_RevSurface 数据语义，
    /// 同时保留当前 Solid3d 体系所需的计算能力。
    /// </summary>
    public class RhinoRevSurface3d : Surface3d
    {
        private Curve3d _revoluteCurve;
        private Line3d _axisOfRevolution;
        /// <summary>
        /// Evaluation range for u; GetAngleParameter or GetCurveParameter rescales values from it
        /// into the angle or curve range, depending on _isTransposed.
        /// </summary>
        private Interval _domainU;
        private Interval _domainV;
        /// <summary>
        /// Sweep angles in radians; UpdateProfiles reads its two ends directly, while evaluation
        /// maps into it.
        /// </summary>
        private Interval _angleDomain;
        /// <summary>
        /// Target range for the curve parameter; EvaluateCurvePoint uses it only to normalize
        /// parameters for curves that are neither NURBS curves nor polylines.
        /// </summary>
        private Interval _curveDomain;
        /// <summary>
        /// When true, v selects the angle and u the curve parameter.
        /// </summary>
        private bool _isTransposed;

        /// <summary>
        /// 旋转曲线（母线）
        /// </summary>
        public Curve3d RevoluteCurve
        {
            get => _revoluteCurve;
            set => _revoluteCurve = value;
        }

        /// <summary>
        /// 旋转轴
        /// </summary>
        public Line3d AxisOfRevolution
        {
            get => _axisOfRevolution;
            set => _axisOfRevolution = value;
        }

        /// <summary>
        /// u 方向参数域
        /// </summary>
        public Interval DomainU
        {
            get => _domainU;
            set => _domainU = value;
        }

        /// <summary>
        /// v 方向参数域
        /// </summary>
        public Interval DomainV
        {
            get => _domainV;
            set => _domainV = value;
        }

        /// <summary>
        /// 旋转角度范围
        /// </summary>
        public Interval AngleDomain
        {
            get => _angleDomain;
            set => _angleDomain = value;
        }

        /// <summary>
        /// 曲线参数范围
        /// </summary>
        public Interval CurveDomain
        {
            get => _curveDomain;
            set => _curveDomain = value;
        }

        /// <summary>
        /// 是否转置
        /// </summary>
        public bool IsTransposed
        {
            get => _isTransposed;
            set => _isTransposed = value;
        }

        /// <summary>
        /// Unit vector from the axis start toward its end, rebuilt on every access; null when no
        /// axis is set.
        /// </summary>
        private Vector3 AxisDirection => _axisOfRevolution?.End.Clone().Sub(_axisOfRevolution.Start).Normalize();

        /// <summary>
        /// Sets a full turn about the Z axis through the origin with no curve; UpdateProfiles is
        /// not called, so Profiles stays empty and PointAt throws while no curve is set.
        /// </summary>
        public RhinoRevSurface3d()
        {
            _revoluteCurve = null;
            _axisOfRevolution = new Line3d(new Vector3(0, 0, 0), new Vector3(0, 0, 1));
            _domainU = new Interval(0, Math.PI * 2);
            _domainV = new Interval(0, 1);
            _angleDomain = _domainU;
            _curveDomain = _domainV;
            _isTransposed = false;
        }

        /// <summary>
        /// 创建 Rhino 风格旋转曲面
        /// </summary>
        /// <param name="revoluteCurve">旋转曲线（母线）</param>
        /// <param name="axisOfRevolution">旋转轴线</param>
        /// <param name="startAngle">起始角度（弧度）</param>
        /// <param name="endAngle">结束角度（弧度）</param>
        public RhinoRevSurface3d(Curve3d revoluteCurve, Line3d axisOfRevolution, double startAngle, double endAngle)
        {
            // The curve and axis instances are kept as given, not copied, so the caller shares
            // them with this surface.
            _revoluteCurve = revoluteCurve;
            _axisOfRevolution = axisOfRevolution;
            _angleDomain = new Interval(startAngle, endAngle);
            _curveDomain = new Interval(0, 1);
            // The u and v ranges equal the angle and curve ranges, so evaluation maps each
            // parameter to itself; e.g. startAngle 0 and endAngle π give u in [0, π], read
            // directly as radians.
            _domainU = _angleDomain;
            _domainV = _curveDomain;
            _isTransposed = false;
            UpdateProfiles();
        }

        /// <summary>
        /// 创建支持 Rhino 参数域的旋转曲面
        /// </summary>
        public RhinoRevSurface3d(Curve3d revoluteCurve, Line3d axisOfRevolution, Interval domainU, Interval domainV)
            : this(revoluteCurve, axisOfRevolution, domainU, domainV, domainU, domainV, false)
        {
        }

        /// <summary>
        /// 创建完整指定参数域的旋转曲面
        /// </summary>
        public RhinoRevSurface3d(Curve3d revoluteCurve, Line3d axisOfRevolution, Interval angleDomain, Interval curveDomain,
            Interval domainU, Interval domainV, bool isTransposed)
        {
            _revoluteCurve = revoluteCurve;
            _axisOfRevolution = axisOfRevolution;
            _angleDomain = angleDomain;
            _curveDomain = curveDomain;
            _domainU = domainU;
            _domainV = domainV;
            _isTransposed = isTransposed;
            UpdateProfiles();
        }

        /// <summary>
        /// 更新轮廓
        /// </summary>
        private void UpdateProfiles()
        {
            // Leaves Profiles as it was when the curve or axis is missing or the curve yields no
            // sample points.
            if (_revoluteCurve == null || _axisOfRevolution == null)
                return;

            var curvePoints = _revoluteCurve.GetPoints();
            if (curvePoints.Count == 0)
                return;

            // The sweep angles are read from AngleDomain, the range evaluation maps into.
            double startAngle = _angleDomain.T0;
            double endAngle = _angleDomain.T1;
            Vector3 axisDir = AxisDirection;

            // Only the curve's end points matter here: each sweeps an arc that closes the loop
            // between the start-angle and end-angle copies of the curve.
            Vector3 firstPoint = curvePoints.First();
            Vector3 lastPoint = curvePoints.Last();

            Vector3 firstProjection = GetProjectionPoint(firstPoint);
            Vector3 lastProjection = GetProjectionPoint(lastPoint);

            // Radius is the distance from the end point to its foot on the axis; e.g. point
            // (3,0,4) with a Z axis through the origin projects to (0,0,4), giving radius 3.
            double firstRadius = firstPoint.DistanceTo(firstProjection);
            double lastRadius = lastPoint.DistanceTo(lastProjection);

            // Copies of the curve rotated to the start and end angles form the loop's two side
            // edges.
            Curve3d startCurve = _revoluteCurve.Clone().RotateRoundAxis(_axisOfRevolution.Start, axisDir, startAngle);
            Curve3d endCurve = _revoluteCurve.Clone().RotateRoundAxis(_axisOfRevolution.Start, axisDir, endAngle);

            Curve3d firstArc = null;
            Curve3d lastArc = null;

            // An end point on the axis (radius at most 1e-8) sweeps no arc, so that edge is left
            // out. The loop then has three edges, or two if both ends lie on the axis.
            if (firstRadius > 1e-8)
            {
                firstArc = CreateArc(firstProjection, firstRadius, startAngle, endAngle, axisDir);
            }

            if (lastRadius > 1e-8)
            {
                // This arc runs from the start angle to the end angle; the first arc is reversed
                // in the loop so it runs from the end angle back to the start angle.
                lastArc = CreateArc(lastProjection, lastRadius, startAngle, endAngle, axisDir);
            }

            // Loop order is start curve, arc at the curve's last point, reversed end curve, then
            // reversed arc at the curve's first point; the null filter drops skipped arcs.
            Profiles = new List<Profile3> {
                new Profile3 {
                    OuterLoop = new List<Curve3d> {
                        startCurve,
                        lastArc,
                        endCurve?.Reverse(),
                        firstArc?.Reverse()
                    }.Where(c => c != null).ToList()
                }
            };
        }

        private Curve3d CreateArc(Vector3 center, double radius, double startAngle, double endAngle, Vector3 normal)
        {
            // The arc is centred on the axis foot, and its Normal is set to the axis direction
            // after construction.
            var arc = new Arc3d(center, radius, startAngle, endAngle, false);
            arc.Normal = normal;
            return arc;
        }

        private Vector3 GetProjectionPoint(Vector3 point)
        {
            Vector3 axisDir = AxisDirection;
            // Projection length is the distance to the axis start times the cosine of the angle to
            // the axis, which is the signed distance along the axis; points behind the start get a
            // negative length.
            Vector3 originToPoint = (point - _axisOfRevolution.Start).Normalize();
            double angle = originToPoint.AngleTo(axisDir);
            double projectionLength = point.DistanceTo(_axisOfRevolution.Start) * Math.Cos(angle);
            return _axisOfRevolution.Start + axisDir.Clone().MulScalar(projectionLength);
        }

        /// <summary>
        /// Maps (u, v) to an angle and a curve parameter, evaluates the curve there, and rotates
        /// that point about the axis by the angle; throws when no curve is set.
        /// </summary>
        public Vector3 PointAt(double u, double v)
        {
            if (_revoluteCurve == null)
                throw new InvalidOperationException("RevoluteCurve is null");

            double angle = GetAngleParameter(u, v);
            double curveParam = GetCurveParameter(u, v);
            Vector3 pointOnCurve = GetPointOnCurve(curveParam);
            return pointOnCurve.Clone().RotateRoundAxis(_axisOfRevolution.Start, AxisDirection, angle);
        }

        private double GetAngleParameter(double u, double v)
        {
            double sourceValue = _isTransposed ? v : u;
            Interval sourceDomain = _isTransposed ? _domainV : _domainU;
            return MapEvaluationParameter(sourceValue, sourceDomain, _angleDomain);
        }

        private double GetCurveParameter(double u, double v)
        {
            double sourceValue = _isTransposed ? u : v;
            Interval sourceDomain = _isTransposed ? _domainU : _domainV;
            return MapEvaluationParameter(sourceValue, sourceDomain, _curveDomain);
        }

        /// <summary>
        /// A zero-length source range collapses to the target's start. Otherwise the value keeps
        /// its relative position, e.g. 5 in [0,10] with target [0,π] gives π/2.
        /// </summary>
        private static double MapEvaluationParameter(double value, Interval sourceDomain, Interval targetDomain)
        {
            if (sourceDomain.IsSingleton)
                return targetDomain.T0;

            double normalized = sourceDomain.NormalizedParameterAt(value);
            return targetDomain.ParameterAt(normalized);
        }

        private Vector3 GetPointOnCurve(double curveParameter)
        {
            // Falls back to a default Vector3 when evaluation returns null.
            return EvaluateCurvePoint(_revoluteCurve, curveParameter, _curveDomain) ?? new Vector3();
        }

        /// <summary>
        /// The normal is the cross product of the circumferential direction and the rotated curve
        /// tangent, normalized at the end.
        /// </summary>
        public Vector3 NormalAt(double u, double v)
        {
            // With no curve, and below for points on the axis, the axis direction stands in for
            // the normal.
            if (_revoluteCurve == null)
                return AxisDirection.Clone();

            Vector3 axisDir = AxisDirection;
            double angle = GetAngleParameter(u, v);
            double curveParam = GetCurveParameter(u, v);

            Vector3 pointOnCurve = GetPointOnCurve(curveParam);
            Vector3 rotatedPoint = pointOnCurve.Clone().RotateRoundAxis(_axisOfRevolution.Start, axisDir, angle);
            Vector3 projectionPoint = GetProjectionPoint(rotatedPoint);
            Vector3 radialVector = rotatedPoint.Clone().Sub(projectionPoint);

            if (radialVector.Length() <= 1e-8)
                return axisDir.Clone();

            // Axis cross radial gives the direction the point moves in as the angle grows.
            Vector3 angleTangent = axisDir.Clone().Cross(radialVector);

            Vector3 curveTangent = EvaluateCurveTangent(_revoluteCurve, curveParam, _curveDomain);
            if (curveTangent == null || curveTangent.Length() <= 1e-8)
            {
                // When the curve gives no usable tangent, a central difference replaces it, with a
                // step of one millionth of the curve range and at least 1e-6; e.g. range [0,1]
                // gives step 1e-6.
                double epsilon = Math.Max(_curveDomain.Length * 1e-6, 1e-6);
                Vector3 prevPoint = GetPointOnCurve(curveParam - epsilon);
                curveTangent = GetPointOnCurve(curveParam + epsilon).Clone().Sub(prevPoint);
            }
            // The tangent is a direction, so it is rotated about an axis through the origin.
            curveTangent.RotateRoundAxis(new Vector3(0, 0, 0), axisDir, angle);

            // Operand order fixes which side the normal faces; swapping them flips it.
            return angleTangent.Cross(curveTangent).Normalize();
        }

        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            var vertices = new ListEx<Vector3>();
            var normals = new ListEx<Vector3>();
            var indices = new ListEx<int>();
            var uvs = new ListEx<double>();

            // LOD sets only the segment count along DomainU (16, 32 or 64, default 32); DomainV
            // always gets 10.
            int segV;
            switch (lod)
            {
                case ModelLOD.Low:
                    segV = 16;
                    break;
                case ModelLOD.Middle:
                    segV = 32;
                    break;
                case ModelLOD.High:
                    segV = 64;
                    break;
                default:
                    segV = 32;
                    break;
            }

            int segU = 10;
            // Despite the names, the v-prefixed values step through DomainU and are passed as
            // PointAt's first argument, and the u-prefixed ones step through DomainV.
            double stepV = _domainU.Length / segV;
            double stepU = _domainV.Length / segU;

            for (int i = 0; i < segV; i++)
            {
                for (int j = 0; j < segU; j++)
                {
                    double v1 = _domainU.T0 + i * stepV;
                    double v2 = _domainU.T0 + (i + 1) * stepV;
                    double u1 = _domainV.T0 + j * stepU;
                    double u2 = _domainV.T0 + (j + 1) * stepU;

                    Vector3 p1 = PointAt(v1, u1);
                    Vector3 p2 = PointAt(v2, u1);
                    Vector3 p3 = PointAt(v1, u2);
                    Vector3 p4 = PointAt(v2, u2);

                    Vector3 n1 = NormalAt(v1, u1);
                    Vector3 n2 = NormalAt(v2, u1);
                    Vector3 n3 = NormalAt(v1, u2);
                    Vector3 n4 = NormalAt(v2, u2);

                    // Each cell pushes four fresh vertices, so no vertex is shared; Low gives 16 ×
                    // 10 cells, 640 vertices and 320 triangles, as (p1,p2,p3) and (p3,p2,p4).
                    int idx = vertices.Count;
                    indices.Push(idx, idx + 1, idx + 2);
                    indices.Push(idx + 2, idx + 1, idx + 3);

                    vertices.Push(p1, p2, p3, p4);
                    normals.Push(n1, n2, n3, n4);

                    // UVs are the normalized positions in DomainU and DomainV, running 0 to 1
                    // across the whole surface.
                    double[] uv1 = new double[] { _domainU.NormalizedParameterAt(v1), _domainV.NormalizedParameterAt(u1) };
                    double[] uv2 = new double[] { _domainU.NormalizedParameterAt(v2), _domainV.NormalizedParameterAt(u1) };
                    double[] uv3 = new double[] { _domainU.NormalizedParameterAt(v1), _domainV.NormalizedParameterAt(u2) };
                    double[] uv4 = new double[] { _domainU.NormalizedParameterAt(v2), _domainV.NormalizedParameterAt(u2) };

                    uvs.Push(uv1[0], uv1[1], uv2[0], uv2[1], uv3[0], uv3[1], uv4[0], uv4[1]);
                }
            }

            double[] verticesArray = GeoUtil.GenerateVertexArr(vertices);
            double[] normalsArray = GeoUtil.GenerateVertexArr(normals);
            double[] uvsArray = uvs.ToArray();

            return new TrianglateResult(verticesArray, indices.ToArray(), normalsArray, uvsArray);
        }

        public override void Translate(Vector3 offset)
        {
            // Transforms move the curve and axis, then rebuild Profiles so that the boundary loop
            // follows them.
            if (_revoluteCurve != null)
            {
                _revoluteCurve.Translate(offset);
            }
            if (_axisOfRevolution != null)
            {
                _axisOfRevolution.Translate(offset);
            }
            UpdateProfiles();
        }

        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            if (_revoluteCurve != null)
            {
                _revoluteCurve.RotateRoundAxis(origin, axis, angle);
            }
            if (_axisOfRevolution != null)
            {
                _axisOfRevolution.RotateRoundAxis(origin, axis, angle);
            }
            UpdateProfiles();
        }

        /// <summary>
        /// Built through the default constructor with fields overwritten, so UpdateProfiles does
        /// not run and the copy's Profiles starts empty; the curve and axis are cloned.
        /// </summary>
        public RhinoRevSurface3d Clone()
        {
            return new RhinoRevSurface3d
            {
                _revoluteCurve = _revoluteCurve?.Clone(),
                _axisOfRevolution = (Line3d)(_axisOfRevolution?.Clone()),
                _domainU = _domainU,
                _domainV = _domainV,
                _angleDomain = _angleDomain,
                _curveDomain = _curveDomain,
                _isTransposed = _isTransposed
            };
        }
    }
}
