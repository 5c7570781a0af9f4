/*
 * Builds mesh pieces from 2D outlines placed in 3D space. A connector lifts a loop's points into
 * the plane given by an origin and a normal, then keeps those points, the origin and the normal in
 * step under matrices and rotations. A local frame is built from a named plane, or from two or
 * three axes, into a basis-plus-position matrix. A duct reducer pairs the points of its two end
 * loops one to one and emits quad and cap triangles, vertices and outline lines into a
 * GmAttribute. Edges hold points in pairs as line segments, turn them into indexed BufferGeometry
 * and can merge many into one with rebased indices; ellipses sample their outline at angles from
 * the setting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmConnector
    {
        /// <summary>
        /// 线框所在平面的原点
        /// </summary>
        public Vector3 origin { get; set; }
        /// <summary>
        /// 用于变换连接框的临时点
        /// </summary>
        Vector3 tempPoint { get; set; }
        /// <summary>
        /// 线框所在平面的法线
        /// </summary>
        public Vector3 direction { get; set; }
        /// <summary>
        /// 线框把所有点
        /// </summary>
        public List<Vector3> points { get; set; }
        /// <summary>
        /// 连接框所在的轮廓线
        /// </summary>
        public GmLoop face { get; set; }
        /// <summary>
        /// Places the loop's points in the plane through _origin with normal dir. forward = dir × Z
        /// and left = dir × forward; with Z as the basis z column, local XY maps onto that plane.
        /// For example, dir = (1,0,0) gives forward (0,-1,0) and left (0,0,-1), so local (1,0,0)
        /// lands at origin + (0,-1,0).
        /// </summary>
        public GmConnector(GmLoop face, Vector3 _origin, Vector3 dir)
        {
            var points = face.toPoints();
            origin = _origin.Clone();
            direction = dir.Clone();

            var forward = new Vector3(1, 0, 0);
            var left = new Vector3(0, 1, 0);
            var up = new Vector3(0, 0, 1);

            // When dir is parallel to world Z the cross product would be zero, so world X and Y
            // are kept as forward and left; the test relies on dir being unit length, since only
            // then does |dir·Z| reach 1.
            if (Math.Abs(dir.Dot(up)) < 1)
            {
                forward = dir.Clone().Cross(up).Normalize();
                left = dir.Clone().Cross(forward).Normalize();
            }
            var objectOriention = new Matrix4();
            objectOriention.MakeBasis(forward, left, dir);
            objectOriention.SetPosition(origin);

            this.points = new List<Vector3>();

            points.ForEach(c =>
            {
                this.points.Add(c.ApplyMatrix4(objectOriention));
            });

            // A point 10 units behind origin along the normal. It is computed on clones, so origin
            // and direction keep their values. applyMatrix transforms this point and origin as
            // points and rebuilds direction from them, so a matrix's translation never leaks into
            // the normal.
            tempPoint = origin.Clone().Add(direction.Clone().Negate().MulScalar(10));
            this.face = face.clone();
        }
        /// <summary>
        /// Moves the tracking point, origin and every frame point by the same matrix, then rebuilds
        /// the normal from origin minus the tracking point. For example, scale (1,1,-1) with origin
        /// (0,0,0) and direction (0,0,1) moves the tracking point from (0,0,-10) to (0,0,10), so
        /// direction becomes (0,0,-1).
        /// </summary>
        public GmConnector applyMatrix(Matrix4 matrix)
        {
            tempPoint.ApplyMatrix4(matrix);
            origin.ApplyMatrix4(matrix);
            points.ForEach(c =>
            {
                c.ApplyMatrix4(matrix);
            });
            direction = origin.Clone().Sub(tempPoint).Normalize();
            return this;
        }
        /// <summary>
        /// Rotates about the world X axis through the world origin, not about the connector's own
        /// origin. direction is rotated about (0,0,0) like a free vector and renormalized so
        /// rounding does not drift its length.
        /// </summary>
        public GmConnector rotateX(double angle)
        {
            var org = new Vector3();
            var axis = new Vector3(1, 0, 0);
            direction.RotateRoundAxis(org, axis, angle).Normalize();
            origin.RotateRoundAxis(org, axis, angle);
            points.ForEach(c => c.RotateRoundAxis(org, axis, angle));
            return this;
        }
        public GmConnector rotateY(double angle)
        {
            var org = new Vector3();
            var axis = new Vector3(0, 1, 0);
            direction.RotateRoundAxis(org, axis, angle).Normalize();
            origin.RotateRoundAxis(org, axis, angle);
            points.ForEach(c => c.RotateRoundAxis(org, axis, angle));
            return this;
        }

        public GmConnector rotateZ(double angle)
        {
            var org = new Vector3();
            var axis = new Vector3(0, 0, 1);
            direction.RotateRoundAxis(org, axis, angle).Normalize();
            origin.RotateRoundAxis(org, axis, angle);
            points.ForEach(c => c.RotateRoundAxis(org, axis, angle));
            return this;
        }

        /// <summary>
        /// Goes through applyMatrix rather than scaling fields one by one, so the normal is
        /// recomputed from the scaled points. A negative factor along the normal therefore flips
        /// it.
        /// </summary>
        public GmConnector scale(double x, double y, double z)
        {
            var matrix = new Matrix4();
            matrix.MakeScale(x, y, z);
            return applyMatrix(matrix);
        }
    }
    public class GmCoord
    {
        /// <summary>
        /// 局部坐标系原点
        /// </summary>
        public Vector3 origin;
        /// <summary>
        /// 局部坐标系X轴方向
        /// </summary>
        public Vector3 xAxis;
        /// <summary>
        /// 局部坐标系Y轴方向
        /// </summary>
        public Vector3 yAxis;
        /// <summary>
        /// 局部坐标系Z轴方向
        /// </summary>
        public Vector3 zAxis;
        /// <summary>
        /// 局部坐标系矩阵
        /// </summary>
        public Matrix4 matrix;

        /// <summary>
        /// 局部坐标系逆矩阵
        /// </summary>
        private Matrix4 _inverseMatrix;
        /// <summary>
        /// Built on the first read and cached in _inverseMatrix, so it holds the inverse of matrix
        /// as it was at that read. The inner call reaches the freshly created backing field, which
        /// is already non-null, and fills it in.
        /// </summary>
        public Matrix4 inverseMatrix
        {
            get
            {
                if (_inverseMatrix == null)
                {
                    _inverseMatrix = new Matrix4();
                    this.inverseMatrix.GetInverse(this.matrix, false);
                }
                return _inverseMatrix;
            }
        }

        /// <summary>
        /// 判断是否是单位矩阵
        /// </summary>
        public bool isIdentity
        {
            // Compares all 16 elements exactly, with no tolerance, so a matrix off by a rounding
            // error such as 1e-16 reports false.
            get
            {
                var ele = this.matrix.Elements;
                return ele[0] == 1
                    && ele[1] == 0
                    && ele[2] == 0
                    && ele[3] == 0
                    && ele[4] == 0
                    && ele[5] == 1
                    && ele[6] == 0
                    && ele[7] == 0
                    && ele[8] == 0
                    && ele[9] == 0
                    && ele[10] == 1
                    && ele[11] == 0
                    && ele[12] == 0
                    && ele[13] == 0
                    && ele[14] == 0
                    && ele[15] == 1;
            }
        }
        /// <summary>
        /// Takes the axes from the named plane and builds the matrix with those axes as basis
        /// columns and the origin as translation.
        /// </summary>
        public GmCoord(GmSpecPlane plane, double originX, double originY, double originZ)
        {
            this.origin = new Vector3(originX, originY, originZ);
            setPlane(plane);
            this.matrix = new Matrix4().MakeBasis(this.xAxis, this.yAxis, this.zAxis).SetPosition(this.origin);
        }

        public GmCoord(GmSpecPlane plane, Vector3 origin)
        {
            this.origin = origin;
            setPlane(plane);
            this.matrix = new Matrix4().MakeBasis(this.xAxis, this.yAxis, this.zAxis).SetPosition(this.origin);
        }

        /// <summary>
        /// With all three axes given they are used as they are. With two, the third comes from a
        /// cross product in right-handed order: x × y = z, y × z = x, z × x = y. For example, x
        /// (1,0,0) and y (0,1,0) give z (0,0,1). The matrix is only built when origin is not null.
        /// </summary>
        public GmCoord(Vector3 origin, Vector3 xAxis = null, Vector3 yAxis = null, Vector3 zAxis = null)
        {
            this.origin = origin;
            if (xAxis != null && yAxis != null && zAxis != null)
            {
                this.xAxis = xAxis; this.yAxis = yAxis; this.zAxis = zAxis;
            }
            else if (xAxis != null && yAxis != null)
            {
                this.xAxis = xAxis; this.yAxis = yAxis;
                this.zAxis = new Vector3().CrossVectors(this.xAxis, this.yAxis);
            }
            else if (yAxis != null && zAxis != null)
            {
                this.xAxis = new Vector3().CrossVectors(yAxis, zAxis);
                this.yAxis = yAxis;
                this.zAxis = zAxis;
            }
            else if (xAxis != null && zAxis != null)
            {
                this.xAxis = xAxis;
                this.yAxis = new Vector3().CrossVectors(zAxis, this.xAxis);
                this.zAxis = zAxis;
            }
            if (this.origin != null)
            {
                this.matrix = new Matrix4().MakeBasis(this.xAxis, this.yAxis, this.zAxis).SetPosition(this.origin);
            }
        }
        /// <summary>
        /// In each of the six cases zAxis equals xAxis × yAxis, so each frame is right-handed. For
        /// example, NZY gives (0,0,-1) × (0,1,0) = (1,0,0), and XZ gives (1,0,0) × (0,0,1) =
        /// (0,-1,0).
        /// </summary>
        private void setPlane(GmSpecPlane plane)
        {
            switch (plane)
            {
                case GmSpecPlane.XY:
                    this.xAxis = new Vector3(1, 0, 0);
                    this.yAxis = new Vector3(0, 1, 0);
                    this.zAxis = new Vector3(0, 0, 1);
                    break;
                case GmSpecPlane.NXY:
                    this.xAxis = new Vector3(-1, 0, 0);
                    this.yAxis = new Vector3(0, 1, 0);
                    this.zAxis = new Vector3(0, 0, -1);
                    break;
                case GmSpecPlane.NZY:
                    this.xAxis = new Vector3(0, 0, -1);
                    this.yAxis = new Vector3(0, 1, 0);
                    this.zAxis = new Vector3(1, 0, 0);
                    break;
                case GmSpecPlane.ZY:
                    this.xAxis = new Vector3(0, 0, 1);
                    this.yAxis = new Vector3(0, 1, 0);
                    this.zAxis = new Vector3(-1, 0, 0);
                    break;
                case GmSpecPlane.NXZ:
                    this.xAxis = new Vector3(-1, 0, 0);
                    this.yAxis = new Vector3(0, 0, 1);
                    this.zAxis = new Vector3(0, 1, 0);
                    break;
                case GmSpecPlane.XZ:
                    this.xAxis = new Vector3(1, 0, 0);
                    this.yAxis = new Vector3(0, 0, 1);
                    this.zAxis = new Vector3(0, -1, 0);
                    break;
            }
        }
    }
    public class GmCsgGeometry
    {
        public GmGeometry getGeometry()
        {
            return null;
        }
        public BufferGeometry getBufferGeometry()
        {
            return null;
        }
        public GmCsgGeometry clone()
        {
            return null;
        }
    }
    public class GmCsgUtil
    {
        /// <summary>
        /// 对一个给定的几何体，用一个平面去做哪个剖切求交
        /// </summary>
        /// <param name="geometry"></param>
        /// <param name="plane"></param>
        /// <returns></returns>
        public GmCsgGeometry cutByPlane(GmCsgGeometry geometry, Plane plane)
        {
            return null;
        }
        /// <summary>
        /// 对一个给定的几何体和剖面轮廓，用一个平面去做裁剪求交
        /// </summary>
        /// <param name="geometry"></param>
        /// <param name="plane"></param>
        /// <returns></returns>
        public GmCsgGeometry[] splitByPlane(GmCsgGeometry geometry, Plane plane, bool withSection)
        {
            return null;
        }
        public GmCsgGeometry makeHole(GmCsgGeometry geometry, GmLoop holeLoop, Vector3 holeDir)
        {
            return null;
        }
        public GmCsgGeometry cutByGeometry(GmCsgGeometry targetGeometry, GmCsgGeometry cutGeometry)
        {
            return null;
        }
        public GmCsgGeometry mergeGeometries(params GmCsgGeometry[] geometries)
        {
            return null;
        }
    }
    // 曲线类
    public abstract class GmCurve
    {
        public GeometryMaker gm;
        public long id;
        public GmState state;
        public readonly GmCurveType type;
        internal ListEx<Vector3> points;
        internal ListEx<Vector3> normals;
        internal int divCount;
        /// <summary>
        /// Every curve starts in the Define state; type is fixed for the curve's lifetime.
        /// </summary>
        public GmCurve(GmCurveType type)
        {
            this.type = type;
            this.state = GmState.Define;
        }
        public virtual ListEx<Vector3> toPoints(GeometryMaker gm, bool hasEnd)
        {
            return null;
        }
        public virtual ListEx<Vector3> toNormals(GeometryMaker gm, bool hasEnd)
        {
            return null;
        }
        public virtual GmCurve clone()
        {
            return null;
        }
        /// <summary>
        /// Reads the cached points directly, so points must already be filled and non-empty before
        /// getStart or getEnd is called.
        /// </summary>
        public virtual Vector3 getStart()
        {
            return points[0];
        }
        public virtual Vector3 getEnd()
        {
            return points[points.Length - 1];
        }
    }
    // 连续变化异形变径类
    public class GmDuctReducing : GmFace
    {
        public bool fromFace;
        public bool toFace;
        public GmLoop fromLoop;
        public GmLoop toLoop;
        public Vector3 fromPoint;
        public Vector3 toPoint;
        public Vector3 fromNormal;
        public Vector3 toNormal;
        public double angle;
        /// <summary>
        /// 变进去两端做旋转
        /// </summary>
        public GmDuctReducing(GeometryMaker gm, string id, GmLoop fromLoop, GmLoop toLoop, Vector3 fromPoint, Vector3 toPoint, Vector3 faceNormal, double angle)
        {
            this.gm = gm;
            this.id = id;
            this.fromLoop = fromLoop;
            this.toLoop = toLoop;
            this.fromPoint = fromPoint;
            this.toPoint = toPoint;
            this.fromNormal = faceNormal;
            this.toNormal = faceNormal.Clone().Negate();
            this.angle = angle;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// 变进去两端不转动 参考XY平面 自定义神奇
        /// </summary>
        public GmDuctReducing(GeometryMaker gm, string id, GmLoop fromLoop, GmLoop toLoop, Vector3 fromPoint, Vector3 toPoint, Vector3 _fromNormal, Vector3 _toNormal)
        {
            this.gm = gm;
            this.id = id;
            this.fromLoop = fromLoop;
            this.toLoop = toLoop;
            this.fromPoint = fromPoint;
            this.toPoint = toPoint;
            this.fromNormal = _fromNormal;
            this.toNormal = _toNormal;

            this.angle = 0;
            this.gm.geometry.faces.Add(this);
        }
        /// <summary>
        /// Samples both end loops into equal-length point rings, moves each ring to its end with a
        /// matrix from the end normal, angle and point, and joins matching points into quads. Caps
        /// are added only after close has set the flags. If the two rings end up with different
        /// counts, an empty attribute is returned.
        /// </summary>
        public override GmAttribute generate(GmSetting setting = null)
        {
            var attr = new GmAttribute();
            bool smoothScpoe = false;
            ListEx<Vector3> fpts = null;
            ListEx<Vector3> tpts = null;
            // A rectangle paired with another loop type is cut into 32 divisions. The other loop
            // is cast to GmCircle and sampled at the same angle keys, so point i on one end
            // matches point i on the other.
            if (fromLoop.GetType() != toLoop.GetType())//两个端面类型不一样
            {
                smoothScpoe = true;
                int div = 32;
                var fdpts = new System.Collections.Generic.Dictionary<double, Vector3>();
                var tdpts = new System.Collections.Generic.Dictionary<double, Vector3>();
                if (fromLoop is GmRect)
                {
                    fdpts = (fromLoop as GmRect).GetPointsByDivCount(div);
                    tdpts = (toLoop as GmCircle).GetPointsByAngles(fdpts.Keys.ToList());
                    fpts = fdpts.Values.ToListEx();
                    tpts = tdpts.Values.ToListEx();

                }
                else if (toLoop is GmRect)
                {
                    fdpts = (toLoop as GmRect).GetPointsByDivCount(div);
                    fpts = (fromLoop as GmCircle).GetPointsByAngles(fdpts.Keys.ToList()).Values.ToListEx();
                    tpts = fdpts.Values.ToListEx();
                }
            }
            else if (fromLoop is GmCircle && toLoop is GmCircle)//有可能是不做旋转的不同圆形变径
            {
                var fg = fromLoop as GmCircle;
                var tg = toLoop as GmCircle;
                // Both circles are sampled against the larger radius, so the two rings get
                // matching point counts even when the radii differ.
                double radius = Math.Max(fg.radius, tg.radius);//原本采用矩形变径做的
                fpts = fromLoop.toReducingPoints(radius);
                tpts = toLoop.toReducingPoints(radius);

                smoothScpoe = true;
            }
            else
            {
                fpts = fromLoop.toPoints();
                tpts = toLoop.toPoints();
            }
            if (fpts.Count != tpts.Count) return attr;
            var fdir = this.fromNormal;
            Vector3 tdir = null;
            Vector3 tnor = null;

            tnor = toNormal;
            // Picks the far-end direction so that its dot product with fdir is never positive. For
            // example, fdir (0,0,1) with tnor (0,0,1) gives a dot of 1, so tdir becomes (0,0,-1).
            tdir = (fdir.Dot(tnor) < 0) ? tnor.Clone() : tnor.Clone().Negate();

            var fmatrix = this.gm.util.getMatrix(fdir, angle, fromPoint);
            var tmatrix = this.gm.util.getMatrix(tdir, angle, toPoint);
            fpts.ForEach(c =>
            {
                c.ApplyMatrix4(fmatrix);
            });
            tpts.ForEach(c =>
            {
                c.ApplyMatrix4(tmatrix);
            });

            //方管变径特殊处理-有旋转时垂直地面的
            if (Math.Abs(fdir.Y) > 0.99 && angle!=0)//fdir平行与Y轴-垂直地面
            {
                // When the normal has a negative component the turn is mirrored. For example, fdir
                // (0,-1,0) with angle π/6 becomes 5π/6. This writes to the angle field, so the new
                // value persists after this call.
                if (fdir.X < 0 || fdir.Y < 0 || fdir.Z < 0)
                {
                    angle = Math.PI - angle;
                }
                fpts.ForEach(c =>
                {
                    c.RotateRoundAxis(fromPoint, fdir, angle);
                });
                tpts.ForEach(c =>
                {
                    c.RotateRoundAxis(toPoint, fdir, angle);
                });
            }

            // Reversing both rings keeps the pairs matched by index while reversing the direction
            // each quad is wound.
            if (sideTurned)
            {
                fpts.Reverse();
                tpts.Reverse();
            }

            // Each step emits the triangles (p11,p21,p22) and (p11,p22,p12) from the four points.
            // The last step wraps to index 0 to close the tube; with 4 points, step 3 joins point
            // 3 to point 0.
            for (int i = 0; i < fpts.Count; i++)
            {
                var p11 = fpts[i];
                var p12 = i + 1 >= fpts.Count ? fpts[0] : fpts[i + 1];
                var p21 = tpts[i];
                var p22 = i + 1 >= tpts.Count ? tpts[0] : tpts[i + 1];
                attr.addIndics(new int[] { 0, 1, 2, 0, 2, 3 });
                attr.addPoints(new Vector3[] { p11, p21, p22, p12 });

                // Lengthwise seam lines are only drawn for faceted ducts; smooth ones show just
                // the two end outlines, added whole on the first and last steps.
                if (!smoothScpoe)
                {
                    attr.addLinePoints(new Vector3[] { p11, p21 });
                }
                if (i == 0)
                {
                    attr.addLinePoints(fpts.ToArray());
                }
                if (i == fpts.Count - 1)
                {
                    attr.addLinePoints(tpts.ToArray());
                }
            }
            if (fromLoop is GmCircle || toLoop is GmCircle)
            {
                attr.addSmoothScope();
            }
            if (this.fromFace)
            {
                Vector3 p0 = null;
                // Fans triangles from the first ring point: Count points give Count - 2 triangles.
                // For example, 5 points give (0,1,2), (0,2,3) and (0,3,4). p0 is set on the first
                // step and reused by the later ones.
                for (int i = 0; i < fpts.Count - 2; i++)
                {
                    if (i == 0)
                    {
                        p0 = fpts[i];
                    }
                    var p1 = fpts[i + 1];
                    var p2 = fpts[i + 2];
                    attr.addIndics(new int[] { 0, 1, 2 });
                    attr.addPoints(new Vector3[] { p0, p1, p2 });
                }
                if (fromLoop is GmCircle || toLoop is GmCircle)
                {
                    attr.addPlaneScope();
                }
            }
            if (this.toFace)
            {
                Vector3 p0 = null;
                for (int i = 0; i < tpts.Count - 2; i++)
                {
                    if (i == 0)
                    {
                        p0 = tpts[i];
                    }
                    var p1 = tpts[i + 1];
                    var p2 = tpts[i + 2];
                    // Uses reversed index order compared with the start cap, so the end cap is
                    // wound the opposite way and faces away from the start.
                    attr.addIndics(new int[] { 2, 1, 0 });
                    attr.addPoints(new Vector3[] { p0, p1, p2 });
                }
                if (fromLoop is GmCircle || toLoop is GmCircle)
                {
                    attr.addPlaneScope();
                }
            }
            return attr;
        }
        /// <summary>
        /// Sets which ends get a cap and returns this for chaining; it must run before generate for
        /// the caps to be emitted.
        /// </summary>
        public GmDuctReducing close(bool from, bool to)
        {
            this.fromFace = from;
            this.toFace = to;
            return this;
        }
    }
    public class GmEdge
    {
        public ListEx<Vector3> points;
        public GmTransform transform;
        public GmEdge()
        {
            this.points = new ListEx<Vector3>();
        }
        /// <summary>
        /// The transform is created on first use, and each offset or rotate call adds to that one
        /// shared GmTransform.
        /// </summary>
        public GmEdge offset(Vector3 v)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            this.transform.offset(v);
            return this;
        }
        public GmEdge offset(double x, double y, double z)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            this.transform.offset(x, y, z);
            return this;
        }
        public GmEdge rotate(Vector3 origin, GmAxis axis, double angle)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            this.transform.rotate(origin, axis, angle);
            return this;
        }
        /// <summary>
        /// Takes the pivot as an XY pair and places it at z = 0.
        /// </summary>
        public GmEdge rotate(double originX, double originY, GmAxis axis, double angle)
        {
            if (this.transform == null)
            {
                this.transform = new GmTransform();
            }
            var org = new Vector3(originX, originY, 0);
            this.transform.rotate(org, axis, angle);
            return this;
        }
        public void applyTransform(ListEx<Vector3> points)
        {
            if (this.transform != null)
            {
                points = this.transform.applyTransform(points);
            }
        }
        /// <summary>
        /// Points are used in pairs as segments, so an odd count drops the last point. For example,
        /// 5 points give 4 vertices. Positions are written as three floats per vertex, with indices
        /// 0,1,2,… in order.
        /// </summary>
        private BufferGeometry generateBufferGeo(ListEx<Vector3> linrPoints)
        {
            var posArr = new ListEx<double>();
            var indexArr = new ListEx<int>();
            bool pointCountEven = linrPoints.Count % 2 == 0;

            int vCount = linrPoints.Count;
            if (!pointCountEven) vCount = linrPoints.Count - 1;
            for (int i = 0; i < vCount; i++)
            {
                var p = this.points[i];
                posArr.Push(p.X, p.Y, p.Z);
                indexArr.Push(indexArr.Count);
            }
            var geometry = new BufferGeometry()
            {
                attributes =
                {
                    { "position",new Float32BufferAttribute(posArr.ToArray(),3,false) }
                }
            };
            geometry.setIndex(indexArr.ToArray());
            return geometry;
        }
        /// <summary>
        /// The transform step is skipped for an empty point list.
        /// </summary>
        public BufferGeometry generate()
        {
            if (this.points.Count > 0)
            {
                applyTransform(this.points);
            }
            return generateBufferGeo(this.points);
        }
        /// <summary>
        /// Replaces any existing points with this single segment, lifting both 2D ends to z = 0.
        /// </summary>
        public GmEdge toLine(Vector2 sp, Vector2 ep)
        {
            var _sp = new Vector3(sp.X, sp.Y, 0);
            var _ep = new Vector3(ep.X, ep.Y, 0);
            var g = this;
            ListEx<Vector3> g2 = new ListEx<Vector3>();
            g2.Add(_sp);
            g2.Add(_ep);
            g.points = g2;
            return this;
        }
        public GmEdge toRect(double width, double height)
        {
            double w = width / 2;
            double h = height / 2;
            var p1 = new Vector3(-w, -h, 0);
            var p2 = new Vector3(w, -h, 0);
            var p3 = new Vector3(w, h, 0);
            var p4 = new Vector3(-w, h, 0);
            var g = this;
            // Each corner after the first is repeated so that the 8 points form 4 separate
            // segments: p1–p2, p2–p3, p3–p4, p4–p1. For example, width 4 and height 2 give corners
            // (-2,-1), (2,-1), (2,1), (-2,1).
            g.points = new ListEx<Vector3>
            {
                p1,
                p2,
                p2.Clone(),
                p3,
                p3.Clone(),
                p4,
                p4.Clone(),
                p1.Clone()
            };
            return this;
        }

        /// <summary>
        /// Works in two passes. The first sizes the merged position and index arrays, and the
        /// second copies data across. Geometries with no attributes are skipped in both passes, so
        /// the sizes and the offsets stay aligned.
        /// </summary>
        public static BufferGeometry merge(BufferGeometry[] edgeGeos)
        {
            BufferGeometry mergedGeometry = new BufferGeometry();
            int totalPositions = 0;
            int totalIndices = 0;

            // 计算总共需要的空间
            foreach (var geo in edgeGeos)
            {
                if (geo.attributes.Count == 0) continue;
                totalPositions += geo.attributes["position"].array.Length;
                totalIndices += geo.index?.intArray.Length ?? 0;
            }

            // 初始化新的属性和索引
            mergedGeometry.setAttribute("position", new Float32BufferAttribute(totalPositions, 3, false), false);
            var mergedIndices = new Uint32BufferAttribute(totalIndices, 1, false);
            mergedGeometry.setIndex(mergedIndices, false);

            // 填充数据
            int positionOffset = 0;
            int indexOffset = 0;


            var mergedPositionsArray = mergedGeometry.attributes["position"].array;
            var mergedIndicesArray = mergedGeometry.index.intArray;

            foreach (var geo in edgeGeos)
            {
                if (geo.attributes.Count == 0) continue;
                var positionsArray = geo.attributes["position"].array;
                var indicesArray = new int[0];
                // Indices are shifted by the number of vertices already copied. For example, if
                // the first geometry held 12 floats (4 vertices), its indices 0..3 stay the same,
                // and a second geometry's 0,1 become 4,5.
                int vertexCount = positionOffset / 3;
                if (geo.index != null)
                {
                    indicesArray = geo.index.intArray;
                    // 复制索引
                    for (int i = 0; i < indicesArray.Length; i++)
                    {
                        mergedIndicesArray[indexOffset + i] = indicesArray[i] + vertexCount;
                    }
                    indexOffset += indicesArray.Length;
                }

                // 复制顶点数据
                for (int i = 0; i < positionsArray.Length; i += 3)
                {
                    mergedPositionsArray[positionOffset + i] = positionsArray[i];
                    mergedPositionsArray[positionOffset + i + 1] = positionsArray[i + 1];
                    mergedPositionsArray[positionOffset + i + 2] = positionsArray[i + 2];
                }
                positionOffset += positionsArray.Length;
            }
            // When no input carried indices, the merged index is removed so the result is drawn as
            // non-indexed.
            if (mergedGeometry.index.intArray.Length == 0)
            {
                mergedGeometry.index = null;
            }
            return mergedGeometry;
        }
    }
    // 椭圆类
    public class GmEllipse : GmLoop
    {
        Vector3 center;
        double radiusX;
        double radiusY;
        public GmEllipse(GeometryMaker gm, string id)
        {
            this.gm = gm;
            this.id = id;
        }
        public GmEllipse(GeometryMaker gm, string id, Vector3 center, double radiusX, double radiusY, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.center = center;
            this.radiusX = radiusX;
            this.radiusY = radiusY;
            this.clockwise = clockwise;
        }
        public GmEllipse(GeometryMaker gm, string id, double cx, double cy, double radiusX, double radiusY, bool clockwise)
        {
            this.gm = gm;
            this.id = id;
            this.center = new Vector3(cx, cy, 0);
            this.radiusX = radiusX;
            this.radiusY = radiusY;
            this.clockwise = clockwise;
        }
        public override Vector3 getCenter()
        {
            return this.center.Clone();
        }
        /// <summary>
        /// destLoop must be a GmEllipse for the cast to work. Each hole is cloned rather than
        /// shared, so later changes to the copy's holes do not reach this loop.
        /// </summary>
        public override void copyTo(GmLoop destLoop)
        {
            base.copyTo(destLoop);
            var _destLoop = destLoop as GmEllipse;
            _destLoop.center = this.center.Clone();
            _destLoop.radiusX = this.radiusX;
            _destLoop.radiusY = this.radiusY;
            foreach (GmLoop _hole in this.holes)
            {
                _destLoop.holes.Push(_hole.clone());
            }
        }
        /// <summary>
        /// The copy gets a fresh GUID as its id and records this loop's id in baseId.
        /// </summary>
        public override GmLoop clone()
        {
            var newId = System.Guid.NewGuid().ToString();
            var g = new GmEllipse(this.gm, newId);
            this.copyTo(g);
            g.baseId = this.id;
            return g;
        }
        /// <summary>
        /// Divides 0..2π with the larger radius deciding how many points to use, and tmpDivCount is
        /// passed by ref to getDivAngles. Each angle a gives (radiusX·cos a + cx, radiusY·sin a +
        /// cy); for example, radii 2 and 1 around (0,0) at a = π/2 give (0,1). Clockwise loops are
        /// reversed, and the loop transform is applied last.
        /// </summary>
        public override ListEx<Vector3> toPoints()
        {
            var angles = this.gm.setting.getDivAngles(0, Math.PI * 2, Math.Max(radiusX, radiusY), ref tmpDivCount, false);
            var points = new ListEx<Vector3>();
            foreach (double angle in angles)
            {
                var x = this.radiusX * Math.Cos(angle) + center.X;
                var y = this.radiusY * Math.Sin(angle) + center.Y;
                var p = new Vector3(x, y, 0);
                points.Add(p);
            }

            if (this.clockwise)
            {
                points.Reverse();
            }
            applyTransform(points);
            return points;
        }
        /// <summary>
        /// Samples the same angles as toPoints but writes flat x,y pairs, walking the angles
        /// backwards for clockwise loops. No loop transform is applied here.
        /// </summary>
        public override double[] getXYArray()
        {
            var posArr = new ListEx<double>();
            ListEx<double> angles = this.gm.setting.getDivAngles(0, Math.PI * 2, Math.Max(radiusX, radiusY), ref tmpDivCount, false);
            if (this.clockwise)
            {
                for (int i = angles.Length - 1; i >= 0; i--)
                {
                    var x = this.radiusX * Math.Cos(angles[i]) + center.X;
                    var y = this.radiusY * Math.Sin(angles[i]) + center.Y;
                    posArr.Push(x, y);
                }
            }
            else
            {
                for (int i = 0; i < angles.Length; i++)
                {
                    var x = this.radiusX * Math.Cos(angles[i]) + center.X;
                    var y = this.radiusY * Math.Sin(angles[i]) + center.Y;
                    posArr.Push(x, y);
                }
            }

            return posArr.ToArray();
        }
        public override ListEx<GmCurve> toCurves()
        {
            return base.toCurves();
        }
    }
}
