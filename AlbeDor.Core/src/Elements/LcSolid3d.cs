/*
 * Models a 3D solid element: a Solid3d geometry placed by a Transform3d, plus a main material, a
 * material id and four material lists, all reached through numeric property ids. Every property
 * setter passes an id/value pair to SetProps, and SetProp handles those ids: it raises
 * before/after notifications, stores the value and calls ResetCache. ResetCache drops the snap
 * points, bounding box and projected 2D outlines, which are rebuilt lazily on the next read.
 * GetShapes projects the transformed mesh to 2D curves, and the 2D bounding box, hit test and
 * selection overrides all read those cached curves. Move, rotate and mirror compute a new Position
 * or Matrix and assign it through the same setters.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    [Serializable]
    // 实际表示部分牵扯3D 模型的表示
    // 可以是Mesh
    public class LcSolid3d : LcElement, IElement3d
    {
        /// <summary>
        /// Property ids matched in SetProp and GetProp; base.SetProp and base.GetProp run first, so
        /// an id the base class also answers never reaches this class's switch.
        /// </summary>
        public const int PN_Position = 10100;
        public const int PN_Transform = 10101;
        public const int PN_Matrix = 10102;
        public const int PN_SolidMaterial = 10103;   
        public const int PN_IsSolid = 10104;

        public const int PN_Materials = 10105;
        public const int PN_DesignMaterials = 10106;
        public const int PN_EdgeMaterials = 10107;
        public const int PN_CurveMaterials = 10108;

        public const int PN_Solid3d = 10109;

        public const int PN_SolidMaterialId = 10190;

        #region Properties
        /// <summary>
        /// Untransformed geometry; placement is kept separately in _transform3d, and GetShapes,
        /// GetSolid and GetBoundingBox3 each apply it themselves.
        /// </summary>
        private Solid3d _solid3d;

        /// <summary>
        /// Position and Matrix setters write into this object rather than replacing it, so it must
        /// be non-null before either is set.
        /// </summary>
        private Transform3d _transform3d; // 3维成员的新方式

        public Solid3d Solid3d
        {
            get => _solid3d;
            set => SetProps((PN_Solid3d, value));
        }

        /// <summary>
        /// 需要修改点的描述方法：
        /// 根据3D iftc表示 结合 Transform 可以得到
        /// </summary>
        public Transform3d Transform3d
        {
            get => _transform3d;
            set => SetProps((PN_Transform, value));
        }

        public Vector3 Position
        {
            // Unlike Matrix, this getter has no null check and throws when no transform is set.
            get => Transform3d.Position;
            set => SetProps((PN_Position, value));
        }

        public Matrix4 Matrix
        {
            get => Transform3d?.Matrix;
            set => SetProps((PN_Matrix, value));
        }

        private string solidMaterialId;
        /// <summary>
        /// 材料记录Id
        /// </summary>
        public string SolidMaterialId
        {
            get => solidMaterialId; set => SetProps((PN_SolidMaterialId, value));
        }

        private MaterialInfo _solidMaterial;
        /// <summary>
        /// 模型材料，用于模型渲染
        /// <para>类型为无类型字符串时，材料为字符串</para>
        /// </summary>
        public MaterialInfo SolidMaterial
        {
            //在算法中设置定制材料时，使用SetSolidMaterialDirect方法直接设置，否则会当做动画编辑而导致撤销记录失效
            get => _solidMaterial;
            set => SetProps((PN_SolidMaterial, value));
        }
        /// <summary>
        /// Writes the field alone, skipping the notifications and ResetCache that the SolidMaterial
        /// setter's SetProp path runs.
        /// </summary>
        protected void SetSolidMaterialDirect(MaterialInfo material) => _solidMaterial = material;

        private bool _isSolid = true;
        /// <summary>
        /// 模型是否实体
        /// </summary>
        public bool IsSolid
        {
            get => _isSolid; set => SetProps((PN_IsSolid, value));
        }

        private LcList<MaterialInfo> _materials;
        /// <summary>
        /// 材料列表
        /// </summary>
        public LcList<MaterialInfo> Materials
        {
            get => _materials; set => SetProps((PN_Materials, value));
        }
        /// <summary>
        /// Matches the PN_Materials case without notifications or ResetCache, but still binds the
        /// list to this element's document under the "Materials" name.
        /// </summary>
        protected void SetMaterialsDirect(LcList<MaterialInfo> materials)
        {
            _materials = materials;
            _materials?.Set(GetDocument, "Materials", this);
        }

        private LcList<MaterialInfo> _designMaterials;
        /// <summary>
        /// 结构材料列表
        /// </summary>
        public LcList<MaterialInfo> DesignMaterials
        {
            get => _designMaterials; set => SetProps((PN_DesignMaterials, value));
        }

        private LcList<MaterialInfo> _edgeMaterials;
        /// <summary>
        /// 轮廓边线材料
        /// </summary>
        public LcList<MaterialInfo> EdgeMaterials
        {
            get => _edgeMaterials; set => SetProps((PN_EdgeMaterials, value));
        }

        public LcList<MaterialInfo> _curveMaterials;
        /// <summary>
        /// 全部边线材料
        /// </summary>
        public LcList<MaterialInfo> CurveMaterials
        {
            get => _curveMaterials; set => SetProps((PN_CurveMaterials, value));
        }
        /// <summary>
        /// Created once per instance and never replaced; Copy, ToDictionary and FromDictionary
        /// leave it untouched.
        /// </summary>
        public CombinationSetCollection Combinations { get; } = new CombinationSetCollection();
        #endregion

        /// <summary>
        /// Asks the solid for a triangle mesh built with this element's transform at the LOD in
        /// options; throws when Solid3d or options is null.
        /// </summary>
        public virtual Solid3d GetSolid(Core.Component.ModelOptions options)
        {
            return Solid3d.CreateMeshWithTrans(Transform3d,options.LOD); // 三角形
        }

        /// <summary>
        /// Every handled case keeps one order: capture the old value, raise the before event,
        /// store, ResetCache, raise the after event, so listeners of the after event see caches
        /// already cleared. Returns false only for ids neither this class nor the base accepts.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Position:
                        {
                            var oldVal = Position;
                            OnPropertyChangedBefore(nameof(Position), oldVal, propVal);
                            // The as-cast turns a non-Vector3 value into null; the write throws
                            // when _transform3d is null.
                            _transform3d.Position = propVal as Vector3;
                            ResetCache();
                            // Bound dimensions are told the element moved only in the three
                            // placement cases, after the caches are cleared.
                            BingDimmensions3?.ForEach(d => { d.OnReferenceEleChange(this); });
                            OnPropertyChangedAfter(nameof(Position), oldVal, propVal);
                        }
                        break;
                    case PN_Transform:
                        {
                            var oldVal = Transform3d;
                            OnPropertyChangedBefore(nameof(Transform3d), oldVal, propVal);
                            _transform3d = propVal as Transform3d;
                            ResetCache();
                            BingDimmensions3?.ForEach(d => { d.OnReferenceEleChange(this); });
                            OnPropertyChangedAfter(nameof(Transform3d), oldVal, propVal);
                        }
                        break;
                    case PN_Matrix:
                        {
                            var oldVal = Matrix;
                            OnPropertyChangedBefore(nameof(Matrix), oldVal, propVal);
                            _transform3d.Matrix = propVal as Matrix4;
                            ResetCache();
                            BingDimmensions3?.ForEach(d => { d.OnReferenceEleChange(this); });
                            OnPropertyChangedAfter(nameof(Matrix), oldVal, propVal);
                        }
                        break;
                    case PN_SolidMaterial:
                        {
                            var oldVal = _solidMaterial;
                            OnPropertyChangedBefore(nameof(SolidMaterial), oldVal, propVal);
                            _solidMaterial = propVal as MaterialInfo;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(SolidMaterial), oldVal, propVal);
                        }
                        break;
                    case PN_IsSolid:
                        {

                            var oldVal = _isSolid;
                            OnPropertyChangedBefore(nameof(IsSolid), oldVal, propVal);
                            // Unboxing cast: null throws NullReferenceException and a non-bool
                            // value throws InvalidCastException.
                            _isSolid = (bool)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(IsSolid), oldVal, propVal);
                        }
                        break;
                    case PN_Materials:
                        {
                            var oldVal = _materials;
                            OnPropertyChangedBefore(nameof(Materials), oldVal, propVal);
                            _materials = (LcList<MaterialInfo>)propVal;
                            // Binds the new list to the document under its property name; a null
                            // list is stored but not bound.
                            _materials?.Set(GetDocument, "Materials", this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Materials), oldVal, propVal);
                        }
                        break;
                    case PN_DesignMaterials:
                        {
                            var oldVal = _designMaterials;
                            OnPropertyChangedBefore(nameof(DesignMaterials), oldVal, propVal);
                            _designMaterials = (LcList<MaterialInfo>)propVal;
                            _designMaterials?.Set(GetDocument, "DesignMaterials", this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(DesignMaterials), oldVal, propVal);
                        }
                        break;
                    case PN_EdgeMaterials:
                        {
                            var oldVal = _edgeMaterials;
                            OnPropertyChangedBefore(nameof(EdgeMaterials), oldVal, propVal);
                            _edgeMaterials = (LcList<MaterialInfo>)propVal;
                            _edgeMaterials?.Set(GetDocument, "EdgeMaterials", this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(EdgeMaterials), oldVal, propVal);
                        }
                        break;
                    case PN_CurveMaterials:
                        {
                            var oldVal = _curveMaterials;
                            OnPropertyChangedBefore(nameof(CurveMaterials), oldVal, propVal);
                            _curveMaterials = (LcList<MaterialInfo>)propVal;
                            _curveMaterials?.Set(GetDocument, "CurveMaterials", this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(CurveMaterials), oldVal, propVal);
                        }
                        break;
                    case PN_Solid3d:
                        {
                            var oldVal = _solid3d;
                            OnPropertyChangedBefore(nameof(Solid3d), oldVal, propVal);
                            _solid3d = (Solid3d)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Solid3d), oldVal, propVal);
                        }

                        break;
                    case PN_SolidMaterialId:
                        {
                            string oldVal = solidMaterialId;
                            OnPropertyChangedBefore(nameof(SolidMaterialId), oldVal, propVal);
                            // Accepts a plain string or a dictionary form, from which only the
                            // "Uuid" entry is kept; a dictionary without that key throws
                            // KeyNotFoundException and any other non-string value throws
                            // InvalidCastException.
                            if (propVal is Dictionary<string, PropertyObject> dict)
                            {
                                solidMaterialId = dict["Uuid"].ToString();
                            }
                            else
                            {
                                solidMaterialId = (string)propVal;
                            }
                            ResetCache();
                            OnPropertyChangedAfter(nameof(SolidMaterialId), oldVal, propVal);
                        }
                        break;
                    default:
                        return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Falls back to this class's properties only when the base returns null, so an id unknown
        /// to both yields null; IsSolid comes back boxed.
        /// </summary>
        protected override object GetProp(int propId)
        {
            object propVal = base.GetProp(propId);
            if (propVal == null)
            {
                switch (propId)
                {
                    case PN_Position:
                        propVal = Position;
                        break;
                    case PN_Transform:
                        propVal = Transform3d;
                        break;
                    case PN_Matrix:
                        propVal = Matrix;
                        break;
                    case PN_SolidMaterial:
                        propVal = SolidMaterial;
                        break;
                    case PN_Materials:
                        propVal = Materials;
                        break;
                    case PN_IsSolid:
                        propVal = IsSolid;
                        break;
                    case PN_DesignMaterials:
                        propVal = DesignMaterials;
                        break;
                    case PN_EdgeMaterials:
                        propVal = EdgeMaterials;
                        break;
                    case PN_CurveMaterials:
                        propVal = CurveMaterials;
                        break;
                    case PN_Solid3d:
                        propVal = Solid3d;
                        break;
                    case PN_SolidMaterialId:
                        propVal = SolidMaterialId;
                        break;
                    default:
                        break;
                }
            }
            return propVal;
        }

        private object _action;
        /// <summary>
        /// Looked up once per element in the document-wide action table keyed by Type; when no
        /// entry exists the field stays null and the lookup repeats on every read.
        /// </summary>
        public object Rt3DAction
        {
            get
            {
                if (_action == null)
                {
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                }
                return _action;
            }
        }
        /// <summary>
        /// 吸附点
        /// </summary>
        public ListEx<Vector3> snap3dPoints;
        /// <summary>
        /// Built on first read and kept until ResetCache or ResetSnap3dPoints clears the field.
        /// </summary>
        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                if (snap3dPoints == null)
                {
                    snap3dPoints = GetSnap3dPoint();
                }
                return snap3dPoints;
            }
        }

        /// <summary>
        /// Reads the solid's edge vertex array as flat x,y,z triples, e.g. [0,0,0, 1,0,0] gives the
        /// two points (0,0,0) and (1,0,0); a null edge or vertex array gives an empty list, and a
        /// null Solid3d throws.
        /// </summary>
        protected virtual ListEx<Vector3> GetSnap3dPoint()
        {
            ListEx<Vector3> res = new ListEx<Vector3>();
            double[] verteics = Solid3d.Edge?.Verteics;
            for (int i = 0; i < verteics?.Length; i += 3)
            {
                res.PushNoRepeat(new Vector3(verteics[i], verteics[i + 1], verteics[i + 2]));
            }
            return res;
        }
        /// <summary>
        /// Returns this so a call can be chained; the points are rebuilt on the next Snap3dPoints
        /// read.
        /// </summary>
        public LcSolid3d ResetSnap3dPoints()
        {
            snap3dPoints = null;
            return this;
        }

        public virtual bool HasDims() => false;

        /// <summary>
        /// An empty id, or one starting with the literal prefix tested here, falls back to the
        /// SolidMaterial object; any other id is looked up in the document's material table.
        /// </summary>
        public MaterialInfo GetSolidMaterial()
        {
            if (string.IsNullOrEmpty(SolidMaterialId) ||
                SolidMaterialId.StartsWith("<按类别"))
                return SolidMaterial;
            return Document.MaterialInfos[SolidMaterialId];
        }

        public virtual bool HasParamDims()
        {
            return false;
        }

        /// <summary>
        /// All assignments go through the public setters, so each one raises notifications and
        /// clears caches just like any other edit.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var elem = (LcSolid3d)src;
            Type = elem.Type;

            Solid3d = elem.Solid3d;
            // With no own transform the source's is cloned; with one it is overwritten in place
            // via Copy, so an existing Transform3d reference held elsewhere stays in step.
            if (Transform3d == null)
            {
                if (elem.Transform3d != null)
                {
                    Transform3d = elem.Transform3d.Clone();
                }
            }
            else
            {
                if (elem.Transform3d != null)
                {
                    Transform3d.Copy(elem.Transform3d);
                }
                else
                {
                    Transform3d.IsIdentity();
                }
            }

            SolidMaterial = elem.SolidMaterial?.Clone();

            // Each list is rebuilt with cloned entries, keeping null entries null; a null source
            // list sets the target list to null.
            Materials = elem.Materials?.Select(m => m?.Clone()).ToLcList();
            DesignMaterials = elem.DesignMaterials?.Select(m => m?.Clone()).ToLcList();
            EdgeMaterials = elem.EdgeMaterials?.Select(m => m?.Clone()).ToLcList();
            CurveMaterials = elem.CurveMaterials?.Select(m => m?.Clone()).ToLcList();
            SolidMaterialId = elem.SolidMaterialId;
        }

        /// <summary>
        /// Always creates a plain LcSolid3d, then fills it through Copy.
        /// </summary>
        public override LcElement Clone()
        {
            var elem = new LcSolid3d();
            elem.Copy(this);
            return elem;
        }


        /// <summary>
        /// Cached projected outlines; cleared by ResetCache.
        /// </summary>
        private ListEx<Curve2d> shapes;
        /// <summary>
        /// On a cache miss, builds a low-LOD mesh, clones its geometry, applies Transform3d to the
        /// clone and projects it to 2D curves, then stores the result for later calls.
        /// </summary>
        public ListEx<Curve2d> GetShapes()
        {
            var shapes=this.shapes;
            if (shapes == null)
            {
                var geomdata = Solid3d;
                geomdata.CreateMesh(ModelLOD.Low);
                var gemdata=geomdata?.Geometry?.Clone();
                // A null return is not stored in the cache, so the whole build is retried on the
                // next call.
                if (gemdata?.Verteics == null || gemdata.Indics == null || Transform3d == null) return null;
                gemdata.ApplyTransform(Transform3d);
                // The index count is read from the solid's own geometry. Past 6000 indices, e.g.
                // 2500 triangles giving 7500, the outline is just the 2D rectangle of the
                // transformed vertices' 3D box rather than a full projection.
                if (geomdata.Geometry.Indics.Length > 6000)
                {
                    Vector3 vector = new Vector3();
                    Box3 box = new Box3(null, null);
                    for (int i = 0; i < gemdata.Verteics.Length; i = i + 3)
                    {
                        vector.FromArray(gemdata.Verteics, i);
                        box.ExpandByPoint(vector);
                    }
                    // The 3D box is flattened to 2D and turned into one polygon, so the list holds
                    // exactly one curve.
                    var polygon = box.ToBox2().ToPolygon();
                    ListEx<Curve2d> list = new ListEx<Curve2d>();
                    list.Add(polygon);
                    shapes = list;
                }
                else
                {
                    // Below the limit the transformed mesh is projected into outline curves.
                    shapes = Projection.GetProjectionResult(gemdata, null);
                }
            }
            this.shapes = shapes;
            return shapes;
        }

        /// <summary>
        /// Called by every SetProp case and by UpdateTransformMatrix; UpdateSolid runs last so the
        /// solid's topology is reset after the derived caches are dropped.
        /// </summary>
        public virtual void ResetCache()
        {
            ResetSnap3dPoints();
            ResetBoundingBox();
            shapes = null;
            UpdateSolid();
        }

        /// <summary>
        /// Spans every point of every projected curve; with no shapes the box is returned as newly
        /// constructed.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            var box = new Box2();
            var curves = GetShapes();
            if (curves != null)
                box.SetFromPoints(curves.SelectMany(c => c.GetPoints()).ToArray());
            return box;
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            Box2 box = new Box2();
            var curves = GetShapes();
            if (curves != null)
                box.SetFromPoints(curves.SelectMany(c => c.GetPoints()).ToArray());
            return box;
        }
        /// <summary>
        /// Checks the cached BoundingBox first and runs segment tests only when the boxes overlap.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                var vec2s = GetShapes()?.SelectMany(c => c.GetPoints()).ToArray();
                // Points of all curves are joined into one sequence and each consecutive pair is
                // tested as a segment; the first crossing returns true.
                for (int i = 0; i < vec2s.Length - 1; i++)
                {
                    if (Intersect2d.IsPolygonWithLine(testPoly.Points, vec2s[i], vec2s[i + 1]))
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the same bounding-box check and segment sequence as IntersectWithBox.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                var vec2s = GetShapes()?.SelectMany(c => c.GetPoints()).ToArray();
                // With a single point the loop does no work and the element counts as included.
                for (int i = 0; i < vec2s.Length - 1; i++)
                {
                    // Every segment must lie inside the box to count as included.
                    if (!Polygon2d.ContainLine(testPoly.Points, vec2s[i], vec2s[i + 1]))
                        return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// With Multiply appending on the right, points are moved by T(bp)·Rz·T(−bp)·M, i.e.
        /// rotated about the vertical line through bp. For bp=(10,0,0) and a quarter turn, (11,0,0)
        /// goes to (1,0,0), then (0,1,0), then (10,1,0).
        /// </summary>
        public void Rotate(Vector3 bp, double rotateAngle)
        {//创建一个绕Z轴旋转的矩阵
            Matrix4 a = new Matrix4().MakeRotationZ(rotateAngle);
            //平移矩阵a到复制点
            a.Multiply(new Matrix4().MakeTranslation(-bp.X, -bp.Y, -bp.Z));
            Matrix4 b = new Matrix4().MakeTranslation(bp.X, bp.Y, bp.Z);

            b.Multiply(a);
            // Assigning Matrix goes through PN_Matrix, which writes into the existing transform
            // and notifies bound dimensions.
            Matrix = b.Multiply(Transform3d.Matrix);
        }
        public void Move(Vector3 startPoint, Vector3 endPoint)
        {
            double deltaX = endPoint.X - startPoint.X;
            double deltaY = endPoint.Y - startPoint.Y;
            double deltaZ = endPoint.Z - startPoint.Z;
            Translate(deltaX, deltaY, deltaZ);
        }

        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            Move(startPoint.ToVector3(), endPoint.ToVector3());
        }
        public void MoveTo(Vector3 pos)
        {
            MoveTo(pos.X, pos.Y, pos.Z);
        }
        /// <summary>
        /// The delta is taken from the current Position, e.g. at (1,2,3) MoveTo(4,2,0) translates
        /// by (3,0,−3).
        /// </summary>
        public void MoveTo(double x, double y, double z)
        {
            double deltaX = x - Position.X;
            double deltaY = y - Position.Y;
            double deltaZ = z - Position.Z;
            Translate(deltaX, deltaY, deltaZ);
        }
        public override void Translate(double dx, double dy)
        {
            Translate(dx, dy, 0);
        }
        public void Translate(double dx, double dy, double dz)
        {
            // Works on a clone so the transform's current Position object is not altered before
            // the setter captures it as the old value.
            var pos = Position.Clone();
            pos.X += dx;
            pos.Y += dy;
            pos.Z += dz;
            Position = pos;
        }

        /// <summary>
        /// The axis direction turned a quarter turn becomes the normal of a plane through
        /// axisStart. For the axis (0,0)→(1,0) the normal is (0,1), the plane is y=0, and y values
        /// flip sign.
        /// </summary>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var dir = axisEnd - axisStart;
            dir.RotateAround(new Vector2(), Math.PI / 2).Normalize();

            var mirrorPlane = new Plane().SetFromNormalAndCoplanarPoint(dir.ToVector3(), axisStart.ToVector3());
            Matrix4 matrix = new Matrix4();
            matrix.MakeMirror(mirrorPlane);
            // Multiply places the mirror after the existing matrix, in the same order that
            // Rotate uses.
            Matrix = matrix.Multiply(Matrix);
        }

        /// <summary>
        /// The plane is used as given, so any 3D mirror plane is accepted.
        /// </summary>
        public void Mirror(Plane plane)
        {
            Matrix4 matrix = new Matrix4();
            matrix.MakeMirror(plane);
            // Like the 2D overload, this one multiplies in the same order.
            Matrix = matrix.Multiply(Matrix);
        }

        /// <summary>
        /// Raises change events with the same Transform3d as old and new value, because the object
        /// is updated in place rather than replaced.
        /// </summary>
        public LcSolid3d UpdateTransformMatrix()
        {
            base.OnPropertyChangedBefore(nameof(Transform3d), Transform3d, Transform3d);
            Transform3d.Update();
            ResetCache();
            base.OnPropertyChangedAfter(nameof(Transform3d), Transform3d, Transform3d);
            return this;
        }

        /// <summary>
        /// Uses the solid's stored geometry vertices, each moved by Matrix; throws when Geometry or
        /// its vertex array is null, and leaves the box as constructed when there are no vertices.
        /// </summary>
        public virtual Box3 GetBoundingBox3()
        {
            Box3 box = new Box3();
            double[] d = Solid3d.Geometry.Verteics;
            Vector3 v = new Vector3();
            for (int i = 0; i < d.Length; i = i + 3)
            {
                v.Set(d[i], d[i + 1], d[i + 2]);
                v.ApplyMatrix4(Matrix);
                box.ExpandByPoint(v);
            }
            return box;
        }

        /// <summary>
        /// Tolerates a null solid and returns the current Solid3d either way.
        /// </summary>
        public virtual Solid3d UpdateSolid()
        {
            Solid3d?.ResetTopoModel(); // 更新几何体的 TopoModel

            return Solid3d;
        }

        /// <summary>
        /// Transform3d, SolidMaterial, IsSolid and SolidMaterialId are always written; a material
        /// list is written only when it has at least one entry.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            PropertyObjectExt.Add(dict, nameof(Transform3d), Transform3d);
            PropertyObjectExt.Add(dict, nameof(SolidMaterial), SolidMaterial);
            PropertyObjectExt.Add(dict, nameof(IsSolid), IsSolid);
            PropertyObjectExt.Add(dict, nameof(SolidMaterialId), SolidMaterialId);
            // An empty list is written nowhere, so after FromDictionary its property keeps
            // whatever value the element already had (null on a new element).
            if (Materials?.Count > 0)
                PropertyObjectExt.Add(dict, nameof(Materials), Materials);
            if (DesignMaterials?.Count > 0)
                PropertyObjectExt.Add(dict, nameof(DesignMaterials), DesignMaterials);
            if (EdgeMaterials?.Count > 0)
                PropertyObjectExt.Add(dict, nameof(EdgeMaterials), EdgeMaterials);
            if (CurveMaterials?.Count > 0)
                PropertyObjectExt.Add(dict, nameof(CurveMaterials), CurveMaterials);
            return dict;
        }
        /// <summary>
        /// The local factory lets the Get helpers build each MaterialInfo from its nested
        /// dictionary.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            MaterialInfo createMaterialInfo(Dictionary<string, PropertyObject> dict)
            {
                var res = new MaterialInfo();
                JsonUtils.FromDictionary(res, dict);
                return res;
            }
            base.FromDictionary(props);
            // Assigned even when the key is absent, whatever GetTransform3 returns in that case.
            Transform3d = PropertyObjectExt.GetTransform3(props, nameof(Transform3d));
            if (props.ContainsKey(nameof(IsSolid))) IsSolid = PropertyObjectExt.GetBool(props, nameof(IsSolid));
            // The key "SolidMateril" is read first when present, otherwise nameof(SolidMaterial);
            // either way the field is set directly, with no notifications or ResetCache.
            if (props.ContainsKey("SolidMateril"))
                _solidMaterial = PropertyObjectExt.GetObject<MaterialInfo>(props, "SolidMateril", func: createMaterialInfo);
            else
                _solidMaterial = PropertyObjectExt.GetObject<MaterialInfo>(props, nameof(SolidMaterial), func: createMaterialInfo);
            // Each list is replaced only when its key is present, through the setters, so each
            // raises events and binds to the document.
            if (props.ContainsKey(nameof(Materials)))
                Materials = PropertyObjectExt.GetObjects<LcList<MaterialInfo>, MaterialInfo>(props, nameof(Materials), createMaterialInfo);
            if (props.ContainsKey(nameof(DesignMaterials)))
                DesignMaterials = PropertyObjectExt.GetObjects<LcList<MaterialInfo>, MaterialInfo>(props, nameof(DesignMaterials), createMaterialInfo);
            if (props.ContainsKey(nameof(EdgeMaterials)))
                EdgeMaterials = PropertyObjectExt.GetObjects<LcList<MaterialInfo>, MaterialInfo>(props, nameof(EdgeMaterials), createMaterialInfo);
            if (props.ContainsKey(nameof(CurveMaterials)))
                CurveMaterials = PropertyObjectExt.GetObjects<LcList<MaterialInfo>, MaterialInfo>(props, nameof(CurveMaterials), createMaterialInfo);
            if (props.ContainsKey(nameof(SolidMaterialId)))
                SolidMaterialId = PropertyObjectExt.GetString(props, nameof(SolidMaterialId));
        }

        /// <summary>
        /// Empty handler: this element takes no action on this model event.
        /// </summary>
        public void OnModelCreateAfter(ModelObject node)
        {

        }

        public void OnNodeRenderAfter(ModelNode node)
        {

        }

        public void OnModelRemoveAfter(ModelObject node)
        {

        }

        public void OnModelChangeAfter(ModelObject node)
        {

        }

        /// <summary>
        /// Batch notifications are passed on unchanged to the shared DefaultOnModelBatchNotify
        /// handler.
        /// </summary>
        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            this.DefaultOnModelBatchNotify(groupedNodes);
        }
    }
}
