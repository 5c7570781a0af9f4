/*
 * Models connection points for building systems, a base point plus water, air-duct and electric
 * subclasses. The base class keeps a full 3D placement (Transform3d), a name, a system name and a
 * default entry direction. It round-trips them through Copy/Clone and ToDictionary/FromDictionary.
 * Each subclass calls the base version first and then adds its own size fields. The water point's
 * plan footprint is a circle of Radius around the position. The other two use a Width by Height
 * rectangle centred there, and the selection tests reject on BoundingBox overlap before the exact
 * shape test.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 点连接点：供暖水系统连接,挂接到管网,通风系统连接,挂接到空调,电力系统连接,挂接到弱电
    /// </summary>
    public class LcConnecter : LcElement,IElement3d
    {
        /// <summary>
        /// Position has no storage of its own and reads and writes Transform3d.Position. Replacing
        /// Transform3d, as Copy and FromDictionary do, therefore also moves Position.
        /// </summary>
        public Vector3 Position
        {
            get => Transform3d.Position;
            set=> Transform3d.Position = value;
        }
        /// <summary>
        /// 连接点的完整方位
        /// </summary>
        public Transform3d Transform3d { get; set; } = new Transform3d();

        /// <summary>
        /// 连接点的名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 连接点系统名称
        /// </summary>
        public string SystemName { get; set; }

        /// <summary>
        /// 对风管等设备指定默认接入方向
        /// </summary>
        public Vector3 Direction { get; set; } = new Vector3();

        #region 三维渲染
        /// <summary>
        /// 构造函数
        /// </summary>
        public LcConnecter()
        {
            Type = BuiltinElementType.Connecter;
        }
        private object _action;

        /// <summary>
        /// Looks up the render action for Type on first read and caches it in _action. Because the
        /// lookup is lazy, it sees the subclass Type set after this constructor. If no entry
        /// exists, _action stays null and the lookup is tried again on the next read.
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
        /// The public field and Snap3dPoints hand out the same list, so additions through either
        /// are visible through both. Nothing in these classes fills it.
        /// </summary>
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();

        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                return snap3dPoints;
            }
        }
        #endregion

        #region IElement3d Interface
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
        /// This is the only IElement3d hook with behaviour; it passes grouped nodes to the shared
        /// default handler. The other hooks are empty.
        /// </summary>
        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            this.DefaultOnModelBatchNotify(groupedNodes);
        }

        public void ResetCache()
        {
        }
        #endregion

        #region 复制
        /// <summary>
        /// src must be an LcConnecter or a subclass, otherwise src1 is null and the first member
        /// access throws. Transform3d and Direction go through Clone(), while the two strings are
        /// assigned.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src1 = src as LcConnecter;
            this.Transform3d = src1.Transform3d.Clone();
            this.Name = src1.Name;
            this.SystemName = src1.SystemName;
            this.Direction = src1.Direction.Clone();
        }
        /// <summary>
        /// Creates the concrete type before Copy, so each subclass overrides this to keep its own
        /// type and extra fields.
        /// </summary>
        public override LcElement Clone()
        {
            var ent = new LcConnecter();
            ent.Copy(this);
            return ent;
        }
        #endregion
        #region ToDictionary
        /// <summary>
        /// The base keys go in first. Dictionary.Add throws on a repeated key, so these names must
        /// differ from base and subclass keys.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Transform3d", Transform3d);
            dict.Add("Name", Name);
            dict.Add("SystemName", SystemName);
            dict.Add("Direction",Direction);
            return dict;
        }
        #endregion

        #region FromDictionary
        /// <summary>
        /// Reads back exactly the keys written by ToDictionary, and Transform3d is replaced as a
        /// whole.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.Transform3d = props.GetTransform3("Transform3d");
            this.Name = props.GetString("Name");
            this.SystemName = props.GetString("SystemName");
            this.Direction=props.GetVector3("Direction");
        }
        #endregion
    }

    /// <summary>
    /// 给水排水连接点
    /// </summary>
    public class LcWaterConnecter : LcConnecter
    {
        /// <summary>
        /// 半径，用于计算包围盒和绘制图形
        /// </summary>
        public double Radius { get; set; }
        public LcWaterConnecter()
        {
            Type = BuiltinElementType.WaterConnecter;
        }

        #region 包围盒
        /// <summary>
        /// Works in plan only. For example, a plan position of (10, 20) with Radius 2 gives a box
        /// from (8, 18) to (12, 22).
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            var pt = Position.ToVector2();
            return new Box2(new Vector2(pt.X - Radius, pt.Y - Radius), new Vector2(pt.X + Radius, pt.Y + Radius));
        }
        /// <summary>
        /// The radius is transformed by mapping the centre and a point Radius above it, then
        /// measuring their distance. For example, with a uniform scale of 3, position (1, 1) and
        /// Radius 2, pt1 is (3, 3), pt2 is (3, 9) and r is 6, so the box runs from (-3, -3) to (9,
        /// 9). Only the scale along the local Y direction is measured.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            var pt = Position.ToVector2();
            var pt1 = matrix.MultiplyPoint(pt);
            var pt2 = matrix.MultiplyPoint(pt + new Vector2(0,Radius));
            var r = Vector2.Distance(pt1, pt2);
            return new Box2(new Vector2(pt1.X - r, pt1.Y - r), new Vector2(pt1.X + r, pt1.Y + r));
        }
        #endregion

        #region IntersectOrInclude
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Skips the circle test when the boxes do not even overlap.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;

            var p = Position.ToVector2();
            return AlbeDor.MathLib.Intersect2d.IsPolygonWithCircle(testPoly.Points, p, Radius);
        }

        /// <summary>
        /// Containment needs overlap as well, so the same box check rejects early before testing
        /// whether the whole circle lies inside the polygon.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;

            var p = Position.ToVector2();
            return Polygon2d.ContainCircle(testPoly.Points, p, Radius);
        }
        #endregion

        #region 复制


        /// <summary>
        /// The base Copy sets placement and names, and only Radius is added here. src must be an
        /// LcWaterConnecter.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src1 = src as LcWaterConnecter;
            this.Radius = src1.Radius;
        }
        public override LcElement Clone()
        {
            var ent = new LcWaterConnecter();
            ent.Copy(this);
            return ent;
        }
        #endregion

        #region PropertyObject

        /// <summary>
        /// Adds Radius after the base keys, and FromDictionary below reads it back with the same
        /// key.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Radius", Radius);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.Radius = props.GetDouble("Radius");
        }
        #endregion
    }

    /// <summary>
    /// 空调通风系统连接
    /// </summary>
    public class LcHvacConnecter : LcConnecter
    {
        /// <summary>
        /// 风管或止回阀宽度
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 风管或止回阀高度
        /// </summary>
        public double Height { get; set; }

        public LcHvacConnecter()
        {
            Type = BuiltinElementType.HvacConnecter;
        }


        #region 包围盒
        /// <summary>
        /// The rectangle is axis-aligned in plan and centred on the position, whatever
        /// Transform3d's rotation is.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Vector2 p=this.Position.ToVector2();           
            return new Box2().SetFromCenterAndSize(p, new Vector2(Width, Height));
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // Only the centre goes through the matrix. Width and Height are not scaled or rotated,
            // unlike the water point, whose radius follows the matrix scale.
            Vector2 p = matrix.MultiplyPoint(this.Position.ToVector2());
            return new Box2().SetFromCenterAndSize(p, new Vector2(Width, Height));
        }
        #endregion

        #region IntersectOrInclude
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // The footprint tested is the bounding box itself, so the exact test checks an
            // axis-aligned rectangle against the polygon.
            var box=this.BoundingBox; 
            if (!box.IntersectsBox(testPoly.BoundingBox))
                return false;

            // Builds the rectangle's corner points from the box corners for the polygon
            // intersection test.
            var thisPoly = new AlbeDor.MathLib.Rect2d(box.Min.Clone(), box.Max.Clone()).GetPoints();
            return AlbeDor.MathLib.Intersect2d.IsPolygonWithPolygon(testPoly.Points, thisPoly);
        }
        /// <summary>
        /// True only when the whole rectangle lies inside testPoly. A box that does not overlap at
        /// all is rejected first.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var box=this.BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
                return false;

            var thisPoly = new AlbeDor.MathLib.Rect2d(box.Min.Clone(), box.Max.Clone()).GetPoints();
            return Polygon2d.ContainPolygon(testPoly.Points, thisPoly);
        }
        #endregion

        #region 复制
        /// <summary>
        /// src must be an LcHvacConnecter, and both size fields are copied after the base fields.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src1 = src as LcHvacConnecter;
            this.Width = src1.Width;
            this.Height = src1.Height;
        }
        public override LcElement Clone()
        {
            var ent = new LcHvacConnecter();
            ent.Copy(this);
            return ent;
        }
        #endregion

        #region PropertyObject
        /// <summary>
        /// Adds Width and Height after the base keys, which FromDictionary reads back.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Width", Width);
            dict.Add("Height", Height);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.Width = props.GetDouble("Width");
            this.Height = props.GetDouble("Height");
        }
        #endregion
    }

    /// <summary>
    /// 电力系统连接
    /// </summary>
    public class LcElectricConnecter : LcConnecter
    {
        /// <summary>
        /// 风管或止回阀宽度
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 风管或止回阀高度
        /// </summary>
        public double Height { get; set; }

        /// <summary>
        /// The electric point uses the same centred Width by Height rectangle as the air-duct point
        /// but its own element type.
        /// </summary>
        public LcElectricConnecter()
        {
            Type = BuiltinElementType.ElectricConnecter;
        }


        #region 包围盒
        /// <summary>
        /// Centres a plan rectangle on the position; the extents do not depend on Transform3d's
        /// rotation.
        /// </summary>
        public override Box2 GetBoundingBox()
        {           
            return new Box2().SetFromCenterAndSize(Position.ToVector2(),new Vector2(Width,Height));
        }
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The matrix is applied to a 2D copy, so the stored Position is left as it is. The box
            // keeps the untransformed Width and Height.
            var pos = matrix.MultiplyPoint(this.Position.ToVector2());
            return new Box2().SetFromCenterAndSize(pos, new Vector2(Width, Height));
        }
        #endregion

        #region IntersectOrInclude
        #endregion

        #region 复制
        /// <summary>
        /// src must be an LcElectricConnecter, otherwise src1 is null and reading Width throws.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src1 = src as LcElectricConnecter;
            this.Width = src1.Width;
            this.Height = src1.Height;
        }
        public override LcElement Clone()
        {
            var ent = new LcElectricConnecter();
            ent.Copy(this);
            return ent;
        }
        #endregion

        #region PropertyObject
        /// <summary>
        /// Writes Width and Height after the base keys; these keys must match those read in
        /// FromDictionary.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Width", Width);
            dict.Add("Height", Height);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.Width = props.GetDouble("Width");
            this.Height = props.GetDouble("Height");
        }
        #endregion
    }
}
