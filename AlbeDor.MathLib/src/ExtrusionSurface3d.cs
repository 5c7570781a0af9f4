/*
 * Represents a surface swept by moving a profile curve a given distance along a unit direction,
 * parametrised by u on the curve (DomainU) and v along the sweep (DomainV). UpdateProfiles
 * rebuilds the single boundary loop from the stored fields and has to run after they change. The
 * curve constructors, Translate, RotateRoundAxis and Clone call it; the property setters and the
 * parameterless constructor do not. PointAt and NormalAt evaluate the surface through Surface3d's
 * curve helpers, and Trianglate grids the u–v domain into quads built from those two calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 拉伸曲面
    /// </summary>
    public class ExtrusionSurface3d : Surface3d
    {
        // 描述曲线
        private Curve3d _profileCurve;

        // profileCurve 扫掠的方向
        private Vector3 _extrusionDirection;

        // 扫掠曲线的向量范围
        private Interval _domainU;

        // 扫掠的向量范围
        private Interval _domainV;

        // 拉伸距离
        private double _extrusionDistance;

        // 是否封顶
        private bool _isCapped;

        // 属性访问器
        public Curve3d ProfileCurve
        {
            get => _profileCurve;
            set => _profileCurve = value;
        }

        public Vector3 ExtrusionDirection
        {
            get => _extrusionDirection;
            // The direction is stored normalized, so PointAt moves exactly movementDistance along
            // it.
            set => _extrusionDirection = value.Normalize();
        }

        public Interval DomainU
        {
            get => _domainU;
            set => _domainU = value;
        }

        public Interval DomainV
        {
            get => _domainV;
            set => _domainV = value;
        }

        public double ExtrusionDistance
        {
            get => _extrusionDistance;
            set => _extrusionDistance = value;
        }

        public bool IsCapped
        {
            get => _isCapped;
            set => _isCapped = value;
        }

        // 构造函数
        public ExtrusionSurface3d()
        {
            _profileCurve = null;
            _extrusionDirection = new Vector3(0, 0, 1);
            _domainU = new Interval(0, 1);
            _domainV = new Interval(0, 1);
            // The defaults give a unit extrusion along +z with both domains [0, 1] and no profile
            // curve; Profiles is not built here.
            _extrusionDistance = 1.0;
            _isCapped = false;
        }

        public ExtrusionSurface3d(Curve3d profileCurve, Vector3 extrusionDirection, double extrusionDistance)
        {
            _profileCurve = profileCurve;
            _extrusionDirection = extrusionDirection.Normalize();
            _domainU = new Interval(0, 1);
            // DomainV is [0, extrusionDistance], so v is measured in length units.
            _domainV = new Interval(0, extrusionDistance);
            _extrusionDistance = extrusionDistance;
            _isCapped = false;
            UpdateProfiles();
        }

        public ExtrusionSurface3d(Curve3d profileCurve, Vector3 extrusionDirection, Interval domainV)
        {
            _profileCurve = profileCurve;
            _extrusionDirection = extrusionDirection.Normalize();
            _domainU = new Interval(0, 1);
            _domainV = domainV;
            // Length is absolute, so a decreasing interval such as [5, 2] still gives distance 3.
            _extrusionDistance = domainV.Length;
            _isCapped = false;
            UpdateProfiles();
        }

        /// <summary>
        /// The end profile and the connectors are displaced by DomainV.Length, not by
        /// _extrusionDistance; the constructors make the two equal. Null loop entries are filtered
        /// out, so with no end points the loop holds only the two profiles.
        /// </summary>
        private void UpdateProfiles()
        {
            if (_profileCurve == null)
                return;

            // 创建挤出后的轮廓
            Curve3d startProfile = _profileCurve.Clone();
            Curve3d endProfile = _profileCurve.Clone().Translate(_extrusionDirection.Clone().MulScalar(_domainV.Length));

            // 创建轮廓之间的连接线（轮廓曲线的两头连接）
            List<Vector3> pts = _profileCurve.GetPoints();
            List<Curve3d> connectors = new List<Curve3d>();

            // The endpoints come from the curve's sampled points when GetPoints returns any, and
            // otherwise from GetStartPoint and GetEndPoint.
            var startPoint = pts?.Count > 0 ? pts.First() : _profileCurve.GetStartPoint();
            var endPoint = pts?.Count > 0 ? pts.Last() : _profileCurve.GetEndPoint();

            if (startPoint != null && endPoint != null)
            {
                Vector3 startDisplaced = startPoint.Clone().Add(_extrusionDirection.Clone().MulScalar(_domainV.Length));
                Vector3 endDisplaced = endPoint.Clone().Add(_extrusionDirection.Clone().MulScalar(_domainV.Length));

                connectors.Add(new Line3d(startPoint, startDisplaced));
                connectors.Add(new Line3d(endPoint, endDisplaced));
            }

            // 创建轮廓列表
            Profiles = new List<Profile3>()
            {
                new Profile3()
                {
                    // 外边界：起始轮廓 + 连接线 + 结束轮廓 + 连接线
                    OuterLoop = new List<Curve3d>()
                    {
                        startProfile, // 起始轮廓
                        connectors.Count > 0 ? connectors[0] : null, // 连接线1
                        endProfile != null ? endProfile.Reverse() : null, // 结束轮廓
                        connectors.Count > 1 ? connectors[1]?.Reverse() : null // 连接线2
                    }.Where(c => c != null).ToList()
                }
            };
        }

        // 计算曲面上指定参数点的位置
        public Vector3 PointAt(double u, double v)
        {
            if (_profileCurve == null)
                throw new InvalidOperationException("ProfileCurve is null");

            // 获取轮廓曲线上的点
            Vector3 profilePoint = GetPointOnCurve(u);

            // 沿扫掠方向移动
            double movementDistance = _domainV.NormalizedParameterAt(v) * _extrusionDistance;
            Vector3 extrusionMovement = _extrusionDirection.Clone().MulScalar(movementDistance);

            return profilePoint.Add(extrusionMovement);
        }

        // 获取轮廓上指定参数位置的点
        private Vector3 GetPointOnCurve(double u)
        {
            // A null evaluation falls back to the zero vector instead of failing.
            return Surface3d.EvaluateCurvePoint(_profileCurve, u, _domainU) ?? new Vector3();
        }

        // 计算曲面在指定参数点的法向量
        public Vector3 NormalAt(double u, double v)
        {
            // With no profile curve, the sweep direction is returned as the normal.
            if (_profileCurve == null)
                return _extrusionDirection.Clone();

            // The normal is direction × curve tangent, normalized. If the helper gives no usable
            // tangent (null or length ≤ 1e-8), a central difference over u ± delta is used, with
            // delta = max(DomainU.Length·1e-6, 1e-6). Example: direction (0,0,1) and tangent
            // (1,0,0) give (0,1,0).
            Vector3 thetaVector = Surface3d.EvaluateCurveTangent(_profileCurve, u, _domainU);
            if (thetaVector == null || thetaVector.Length() <= 1e-8)
            {
                double delta = Math.Max(_domainU.Length * 1e-6, 1e-6);
                Vector3 prevPoint = GetPointOnCurve(u - delta);
                Vector3 nextPoint = GetPointOnCurve(u + delta);
                thetaVector = nextPoint.Clone().Sub(prevPoint).Normalize();
            }

            return _extrusionDirection.Cross(thetaVector).Normalize();
        }

        // 三角化曲面
        public override TrianglateResult Trianglate(ModelLOD lod)
        {
            ListEx<Vector3> vertices = new ListEx<Vector3>();
            ListEx<Vector3> normals = new ListEx<Vector3>();
            ListEx<int> faces = new ListEx<int>();
            ListEx<double> uvs = new ListEx<double>();

            // 根据LOD设置划分数量
            int uSegments, vSegments;
            // Each of the uSegments × 10 cells gets 4 unshared vertices and 2 triangles, so Low
            // (10 u segments) yields 400 vertices and 200 triangles.
            switch (lod)
            {
                case ModelLOD.Low:
                    uSegments = 10;
                    break;
                case ModelLOD.Middle:
                    uSegments = 20;
                    break;
                case ModelLOD.High:
                    uSegments = 40;
                    break;
                default:
                    uSegments = 20;
                    break;
            }
            vSegments = 10; // 扫掠方向划分

            // 计算每一步的增量
            double uStep = _domainU.Length / uSegments;
            double vStep = _domainV.Length / vSegments;

            // 为曲面的每个小部分创建三角化
            for (int i = 0; i < uSegments; i++)
            {
                for (int j = 0; j < vSegments; j++)
                {
                    // 当前参数范围
                    double u0 = _domainU.T0 + i * uStep;
                    double u1 = _domainU.T0 + (i + 1) * uStep;
                    double v0 = _domainV.T0 + j * vStep;
                    double v1 = _domainV.T0 + (j + 1) * vStep;

                    // 四个角点
                    Vector3 p00 = PointAt(u0, v0);
                    Vector3 p10 = PointAt(u1, v0);
                    Vector3 p01 = PointAt(u0, v1);
                    Vector3 p11 = PointAt(u1, v1);

                    // 对应的法向量
                    Vector3 n00 = NormalAt(u0, v0);
                    Vector3 n10 = NormalAt(u1, v0);
                    Vector3 n01 = NormalAt(u0, v1);
                    Vector3 n11 = NormalAt(u1, v1);

                    // 添加顶点和法向量
                    int vertexStart = vertices.Count;

                    // 三角形1
                    faces.Push(vertexStart, vertexStart + 1, vertexStart + 2);
                    // 三角形2
                    faces.Push(vertexStart + 2, vertexStart + 1, vertexStart + 3);

                    // vertexStart was captured before this push, so the faces above refer to p00,
                    // p10, p01 and p11 in that order. The two triangles (p00, p10, p01) and (p01,
                    // p10, p11) share the p10–p01 diagonal.
                    vertices.Push(p00, p10, p01, p11);
                    normals.Push(n00, n10, n01, n11);

                    // UV坐标
                    double uvU0 = _domainU.NormalizedParameterAt(u0);
                    double uvU1 = _domainU.NormalizedParameterAt(u1);
                    double uvV0 = _domainV.NormalizedParameterAt(v0);
                    double uvV1 = _domainV.NormalizedParameterAt(v1);

                    // The UVs are each corner's parameters normalized into its domain, two doubles
                    // per vertex in vertex order.
                    uvs.Push(uvU0, uvV0,  // p00
                             uvU1, uvV0,  // p10
                             uvU0, uvV1,  // p01
                             uvU1, uvV1); // p11
                }
            }

            // 转换为数组形式
            double[] verticesArray = GeoUtil.GenerateVertexArr(vertices);
            double[] normalsArray = GeoUtil.GenerateVertexArr(normals);
            double[] uvsArray = uvs.ToArray();
            return new TrianglateResult(verticesArray, faces.ToArray(), normalsArray, uvsArray);
        }

        // 应用变换
        public override void Translate(Vector3 offset)
        {
            if (_profileCurve != null)
            {
                // A translation leaves the sweep direction unchanged; only the curve is moved
                // before the loop is rebuilt.
                _profileCurve.Translate(offset);
            }
            UpdateProfiles();
        }

        public override void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            if (_profileCurve != null)
            {
                _profileCurve.RotateRoundAxis(origin, axis, angle);
            }
            // The direction is rotated about the zero vector because it is a direction rather than
            // a point; rotating it about origin would add an offset.
            _extrusionDirection.RotateRoundAxis(new Vector3(), axis, angle);
            UpdateProfiles();
        }

        // 克隆此曲面
        public ExtrusionSurface3d Clone()
        {
            // The object initializer runs after the parameterless constructor, which does not call
            // UpdateProfiles. So the clone's Profiles are rebuilt after it is set up.
            var clone = new ExtrusionSurface3d
            {
                _profileCurve = _profileCurve?.Clone(),
                _extrusionDirection = _extrusionDirection.Clone(),
                _domainU = _domainU,
                _domainV = _domainV,   // Interval是值类型
                _extrusionDistance = _extrusionDistance,
                _isCapped = _isCapped
            };
            clone.UpdateProfiles();
            return clone;
        }
    }
}
