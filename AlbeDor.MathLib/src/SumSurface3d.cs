/*
 * Evaluates a sum surface by adding curve A at u and curve B at v, then subtracting a corner
 * point, with each parameter remapped from its domain through EvaluateCurvePoint. The
 * constructors, Translate and RotateRoundAxis call UpdateProfiles, which builds a four-edge
 * boundary loop from the first and last sampled points of each curve; the property setters do not,
 * so Profiles can lag behind the curves and origin. Trianglate samples PointAt and NormalAt on a
 * grid, and the transforms move both curves and the origin together so the sum stays consistent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 求和曲面：S(u,v) = C1(u) + C2(v) - origin
    /// 
    /// Rhino参数：
    /// 1. CurveA: 第一条边曲线（参数u，bottom曲线）
    /// 2. CurveB: 第二条边曲线（参数v，left曲线）
    /// 3. DomainU: u方向的参数范围（CurveA的参数范围）
    /// 4. DomainV: v方向的参数范围（CurveB的参数范围）
    /// 5. Origin: 角点坐标（第一个点）
    /// </summary>
    public class SumSurface3d : Surface3d
    {
        /// <summary>
        /// Curve A is evaluated at u over _domainU and curve B at v over _domainV; when either is
        /// null, PointAt throws and NormalAt returns +Z.
        /// </summary>
        private Curve3d _curveA;
        private Curve3d _curveB;
        private Interval _domainU;
        private Interval _domainV;
        /// <summary>
        /// Subtracted once from every point. For example, with A from (1,0,0) to (3,0,0), B from
        /// (1,0,0) to (1,2,0) and origin (1,0,0), the far corner is (3,0,0)+(1,2,0)-(1,0,0) =
        /// (3,2,0).
        /// </summary>
        private Vector3 _origin;

        /// <summary>
        /// 第一条边曲线（bottom曲线，参数u）
        /// </summary>
        public Curve3d CurveA
        {
            get => _curveA;
            // Assigning a curve does not call UpdateProfiles, so Profiles keep the previous
            // boundary until a transform runs.
            set => _curveA = value;
        }

        /// <summary>
        /// 第二条边曲线（left曲线，参数v）
        /// </summary>
        public Curve3d CurveB
        {
            get => _curveB;
            set => _curveB = value;
        }

        /// <summary>
        /// u方向的参数范围
        /// </summary>
        public Interval DomainU
        {
            get => _domainU;
            set => _domainU = value;
        }

        /// <summary>
        /// v方向的参数范围
        /// </summary>
        public Interval DomainV
        {
            get => _domainV;
            set => _domainV = value;
        }

        /// <summary>
        /// 角点坐标
        /// </summary>
        public Vector3 Origin
        {
            get => _origin;
            // The setter stores the given vector itself, so it stays shared with the caller until
            // Translate or RotateRoundAxis replaces it with a transformed copy.
            set => _origin = value;
        }

        /// <summary>
        /// Both curves stay null and Profiles are not built, so PointAt throws until both curves
        /// are assigned.
        /// </summary>
        public SumSurface3d()
        {
            _curveA = null;
            _curveB = null;
            _domainU = new Interval(0, 1);
            _domainV = new Interval(0, 1);
            _origin = new Vector3(0, 0, 0);
        }

        /// <summary>
        /// 创建求和曲面
        /// </summary>
        /// <param name="curveA">第一条边曲线（参数u，bottom曲线）</param>
        /// <param name="curveB">第二条边曲线（参数v，left曲线）</param>
        /// <param name="origin">角点坐标（第一个点）</param>
        public SumSurface3d(Curve3d curveA, Curve3d curveB, Vector3 origin = null)
        {
            _curveA = curveA;
            _curveB = curveB;
            // A null origin falls back to the world origin, so the sum is simply C1 + C2.
            _origin = origin ?? new Vector3(0, 0, 0);
            _domainU = new Interval(0, 1);
            _domainV = new Interval(0, 1);
            // Default domains are [0,1] for both directions.
            UpdateProfiles();
        }

        /// <summary>
        /// 创建求和曲面（支持指定参数范围）
        /// </summary>
        /// <param name="curveA">第一条边曲线（参数u，bottom曲线）</param>
        /// <param name="curveB">第二条边曲线（参数v，left曲线）</param>
        /// <param name="domainU">u方向的参数范围</param>
        /// <param name="domainV">v方向的参数范围</param>
        /// <param name="origin">角点坐标（第一个点）</param>
        public SumSurface3d(Curve3d curveA, Curve3d curveB, Interval domainU, Interval domainV, Vector3 origin = null)
        {
            _curveA = curveA;
            _curveB = curveB;
            // The domains are stored as given and only drive parameter remapping; UpdateProfiles
            // never reads them.
            _domainU = domainU;
            _domainV = domainV;
            _origin = origin ?? new Vector3(0, 0, 0);
            UpdateProfiles();
        }

        /// <summary>
        /// 更新轮廓
        /// </summary>
        private void UpdateProfiles()
        {
            // If either curve is missing, Profiles are left as they were rather than cleared.
            if (_curveA == null || _curveB == null)
                return;

            var ptsA = _curveA.GetPoints();
            var ptsB = _curveB.GetPoints();
            if (ptsA.Count == 0 || ptsB.Count == 0)
                return;

            // The edge corners come from the sampled points, not from evaluation at the domain
            // ends.
            var startA = ptsA.First();
            var endA = ptsA.Last();
            var startB = ptsB.First();
            var endB = ptsB.Last();

            // Each edge is a copy of one curve shifted by the other curve's end point minus the
            // origin, which is the surface with one parameter held at an end. For example, B
            // shifted by startA - origin traces S(u0, v).
            var startB_aligned = _curveB.Clone().Translate(startA.Clone().Sub(_origin));
            var endB_aligned = _curveB.Clone().Translate(endA.Clone().Sub(_origin));
            var startA_aligned = _curveA.Clone().Translate(startB.Clone().Sub(_origin));
            var endA_aligned = _curveA.Clone().Translate(endB.Clone().Sub(_origin));

            // The four edges chain head to tail: A along startB, B along endA, A along endB
            // reversed, and B along startA reversed, returning to startA + startB - origin.
            Profiles = new List<Profile3> {
                new Profile3 { OuterLoop = new List<Curve3d> {
                    startA_aligned, endB_aligned, endA_aligned?.Reverse(), startB_aligned?.Reverse()
                } }
            };
        }

        public Vector3 PointAt(double u, double v)
        {
            if (_curveA == null || _curveB == null)
                throw new InvalidOperationException("CurveA or CurveB is null");

            // Points that cannot be evaluated come back as the zero vector, so the sum still
            // returns a point.
            Vector3 ptA = GetPointOnCurveA(u);
            Vector3 ptB = GetPointOnCurveB(v);

            // Clone keeps the evaluated point from being mutated by Add and Sub.
            return ptA.Clone().Add(ptB).Sub(_origin);
        }

        private Vector3 GetPointOnCurveA(double u)
        {
            return EvaluateCurvePoint(_curveA, u, _domainU) ?? new Vector3();
        }

        private Vector3 GetPointOnCurveB(double v)
        {
            return EvaluateCurvePoint(_curveB, v, _domainV) ?? new Vector3();
        }

        /// <summary>
        /// The normal is tangentA × tangentB; a null or vanishing tangent falls back to a
        /// normalized central difference. Curves parallel at a point give a zero cross product
        /// before Normalize.
        /// </summary>
        public Vector3 NormalAt(double u, double v)
        {
            // Unlike PointAt, this returns a fixed +Z instead of throwing when a curve is missing.
            if (_curveA == null || _curveB == null)
                return new Vector3(0, 0, 1);

            Vector3 tangentU = EvaluateCurveTangent(_curveA, u, _domainU);
            if (tangentU == null || tangentU.Length() <= 1e-8)
            {
                // The step grows with the domain but never drops below 1e-6; a domain [0,1] gives
                // 1e-6 and [0,10000] gives 0.01.
                double epsilon = Math.Max(_domainU.Length * 1e-6, 1e-6);
                Vector3 prevPoint = GetPointOnCurveA(u - epsilon);
                tangentU = GetPointOnCurveA(u + epsilon).Clone().Sub(prevPoint).Normalize();
            }

            Vector3 tangentV = EvaluateCurveTangent(_curveB, v, _domainV);
            if (tangentV == null || tangentV.Length() <= 1e-8)
            {
                double epsilon = Math.Max(_domainV.Length * 1e-6, 1e-6);
                Vector3 prevPoint = GetPointOnCurveB(v - epsilon);
                tangentV = GetPointOnCurveB(v + epsilon).Clone().Sub(prevPoint).Normalize();
            }

            // The order u then v fixes which side the normal faces, so swapping the two curves
            // flips it.
            Vector3 normal = tangentU.Cross(tangentV);

            return normal.Normalize();
        }

        /// <summary>
        /// Same per-cell quad layout as the revolved surface: segU from the LOD by 10 in v, four
        /// unshared vertices per cell.
        /// </summary>
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            var vertices = new ListEx<Vector3>();
            var normals = new ListEx<Vector3>();
            var indices = new ListEx<int>();
            var uvs = new ListEx<double>();

            // Only the u direction follows the LOD, and an unrecognized level is treated as
            // Middle.
            int segU;
            switch (lod)
            {
                case ModelLOD.Low:
                    segU = 10;
                    break;
                case ModelLOD.Middle:
                    segU = 20;
                    break;
                case ModelLOD.High:
                    segU = 40;
                    break;
                default:
                    segU = 20;
                    break;
            }
            int segV = 10;
            // The step sizes split each domain evenly; a domain [0,1] at Middle gives stepU = 0.05
            // and stepV = 0.1.
            double stepU = _domainU.Length / segU;
            double stepV = _domainV.Length / segV;

            // Middle detail gives 20 × 10 = 200 cells, which is 800 vertices and 400 triangles.
            for (int i = 0; i < segU; i++)
            {
                for (int j = 0; j < segV; j++)
                {
                    double u1 = _domainU.T0 + i * stepU;
                    double u2 = _domainU.T0 + (i + 1) * stepU;
                    double v1 = _domainV.T0 + j * stepV;
                    double v2 = _domainV.T0 + (j + 1) * stepV;

                    Vector3 p1 = PointAt(u1, v1);
                    Vector3 p2 = PointAt(u2, v1);
                    Vector3 p3 = PointAt(u1, v2);
                    Vector3 p4 = PointAt(u2, v2);

                    Vector3 n1 = NormalAt(u1, v1);
                    Vector3 n2 = NormalAt(u2, v1);
                    Vector3 n3 = NormalAt(u1, v2);
                    Vector3 n4 = NormalAt(u2, v2);

                    // The base index is read before this cell's four vertices are pushed, so the
                    // indices refer to p1..p4.
                    int idx = vertices.Count;
                    indices.Push(idx, idx + 1, idx + 2);
                    indices.Push(idx + 2, idx + 1, idx + 3);

                    vertices.Push(p1, p2, p3, p4);
                    normals.Push(n1, n2, n3, n4);

                    // Texture coordinates run from 0 to 1 across each domain, with two values per
                    // vertex in vertex order.
                    double[] uv1 = new double[] { _domainU.NormalizedParameterAt(u1), _domainV.NormalizedParameterAt(v1) };
                    double[] uv2 = new double[] { _domainU.NormalizedParameterAt(u2), _domainV.NormalizedParameterAt(v1) };
                    double[] uv3 = new double[] { _domainU.NormalizedParameterAt(u1), _domainV.NormalizedParameterAt(v2) };
                    double[] uv4 = new double[] { _domainU.NormalizedParameterAt(u2), _domainV.NormalizedParameterAt(v2) };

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
            if (_curveA != null)
            {
                _curveA.Translate(offset);
            }
            if (_curveB != null)
            {
                _curveB.Translate(offset);
            }
            // Origin is translated together with the curves so C1 + C2 - origin moves by exactly
            // the offset once.
            _origin = _origin.Clone().Add(offset);
            // The boundary is rebuilt from the moved curves and origin so Profiles match the new
            // placement.
            UpdateProfiles();
        }

        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            if (_curveA != null)
            {
                _curveA.RotateRoundAxis(origin, axis, angle);
            }
            if (_curveB != null)
            {
                _curveB.RotateRoundAxis(origin, axis, angle);
            }
            // Origin is rotated on a copy, as in Translate, so a Vector3 passed into the
            // constructor or the setter is left as it was.
            _origin = _origin.Clone().RotateRoundAxis(origin, axis, angle);
            UpdateProfiles();
        }

        public SumSurface3d Clone()
        {
            // Origin is cloned so the copy does not share the mutable vector; Profiles are not
            // rebuilt.
            return new SumSurface3d
            {
                _curveA = _curveA?.Clone(),
                _curveB = _curveB?.Clone(),
                _domainU = _domainU,
                _domainV = _domainV,
                _origin = _origin.Clone()
            };
        }
    }
}
