/*
 * Defines a detail-index dimension element whose geometry lives in a DetailIndicatorData object: a
 * polyline of DimPointLists plus a DimLinePoint. DetailIndicatorBox's property setters send writes
 * through SetProps into SetProp, which raises before/after change events, resets the bounding box
 * and marks the element changed. Geometric edits clone the data, transform the clone and assign it
 * back through the DetailIndicatorData property, so the change events receive the untouched old
 * object. Bounding box and selection tests treat consecutive pairs of DimPointLists as segments.
 * AlignedData is a separate data class that applies each transform to its four points.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Plain holder for the polyline vertices and the dimension line point with no change tracking
    /// of its own; DetailIndicatorBox's transform methods work on a clone of it and then reassign
    /// it.
    /// </summary>
    public class DetailIndicatorData
    {
        public List<Vector2> DimPointLists;
        public Vector2 DimLinePoint;
        public DetailIndicatorData() { }

        /// <summary>
        /// Deep copy: each vertex and the line point are cloned into a new list, so transforming
        /// the copy leaves the source's vectors alone. Select throws if DimPointLists is null, as
        /// it is on an instance made by the parameterless constructor.
        /// </summary>
        public DetailIndicatorData Clone()
        {
            return new()
            {
                DimPointLists = this.DimPointLists.Select(vec => vec.Clone()).ToList(),
                DimLinePoint = this.DimLinePoint.Clone()
            };
        }

        /// <summary>
        /// Builds a new vertex list from the result of Add on each point, and calls Add on
        /// DimLinePoint.
        /// </summary>
        public void Translate(Vector2 vec)
        {
            DimPointLists = DimPointLists.Select(point => point.Add(vec)).ToList();
            DimLinePoint.Add(vec);
        }

        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            DimPointLists.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
            DimLinePoint.ApplyMatrix3(matrix3);
        }

        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // The angle and base point go straight to Matrix3.RotateInRadian, which builds the
            // rotation matrix.
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            DimPointLists.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
            DimLinePoint.ApplyMatrix3(matrix3);
        }

        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // The mirror matrix is built from the two axis points.
            var matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            DimPointLists.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
            DimLinePoint.ApplyMatrix3(matrix3);
        }

    }
    /// <summary>
    /// 详图索引标注
    /// </summary>
    public class DetailIndicatorBox : LcDim
    {
        /// <summary>
        /// Backing field, written only in SetProp and Copy, so its value is tracked by
        /// property-change events except when copied.
        /// </summary>
        DetailIndicatorData detailIndicatorData;
        public DetailIndicatorData DetailIndicatorData
        {
            get => detailIndicatorData;
            set => this.SetProps((PN_DetailIndicatorData, value));
        }

        /// <summary>
        /// Pass-through to the current data object's list; reading throws if DetailIndicatorData is
        /// null, and writing replaces the list inside the current data object rather than swapping
        /// the data object.
        /// </summary>
        public List<Vector2> DimPointLists
        {
            get => this.DetailIndicatorData.DimPointLists;
            set => this.SetProps((PN_DimPointLists, value));
        }
        public Vector2 DimLinePoint
        {
            get => this.DetailIndicatorData.DimLinePoint;
            set => this.SetProps((PN_DimLinePoint, value));
        }

        /// <summary>
        /// Public field defaulting to 100; writing it directly skips SetProp, so no change events
        /// fire and the bounding box is not reset, unlike writes through CircleDiameter.
        /// </summary>
        public double circleDiameter = 100;
        public double CircleDiameter
        {
            get => circleDiameter;
            set => this.SetProps((PN_CircleDiameter, value));
        }

        /// <summary>
        /// Public field defaulting to 1000; as with circleDiameter, direct writes bypass SetProp.
        /// </summary>
        public double filletRadius = 1000;
        public double FilletRadius
        {
            get => filletRadius;
            set => this.SetProps((PN_FilletRadius, value));
        }

        #region 属性ID定义
        /// <summary>
        /// Property ids dispatched by SetProp and GetProp; they must not collide with ids the base
        /// class handles, because base.SetProp and base.GetProp are consulted first and would take
        /// them.
        /// </summary>
        public const int PN_DetailIndicatorData = 10140;
        public const int PN_DimPointLists = 10141;
        public const int PN_DimLinePoint = 10143;
        public const int PN_CircleDiameter = 10144;
        public const int PN_FilletRadius = 10145;
        #endregion

        /// <summary>
        /// Assigns through the DetailIndicatorData setter, so the empty data object is installed
        /// via SetProp with its change events; its DimPointLists and DimLinePoint start null.
        /// </summary>
        public DetailIndicatorBox() : base()
        {
            Type = BuiltinElementType.DetailIndicatorBox;
            DetailIndicatorData = new DetailIndicatorData();
        }

        /// <summary>
        /// Stores the caller's list and point by reference, writing straight into the data object
        /// without SetProp, so later changes the caller makes to that list show up in the element.
        /// </summary>
        public DetailIndicatorBox(List<Vector2> dimPointLists, Vector2
            dimLinePoint) : this()
        {
            this.DetailIndicatorData.DimPointLists = dimPointLists;
            this.DetailIndicatorData.DimLinePoint = dimLinePoint;
        }

        /// <summary>
        /// If the base class recognises the id and returns true, nothing here runs. Otherwise the
        /// switch applies one of this class's ids, each case capturing the old value before the
        /// write and raising before/after events around it; after the switch the bounding box is
        /// reset and DirtyType is set to Change.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                case PN_DetailIndicatorData:
                    OnPropertyChangedBefore("DetailIndicatorData", DetailIndicatorData, propVal);
                    var old = this.DetailIndicatorData;
                    // The as cast yields null for a value of another type, and that null is what
                    // gets stored.
                    detailIndicatorData = propVal as DetailIndicatorData;
                    OnPropertyChangedAfter("DetailIndicatorData", old, DetailIndicatorData);
                    break;

                case PN_DimPointLists:
                    OnPropertyChangedBefore("DimPointLists", DimPointLists, propVal);
                    var old2 = this.DimPointLists;
                    // Writes into the current data object, so the DimPointLists getter reads back
                    // the new list while the old list object is handed to the after-event.
                    this.detailIndicatorData.DimPointLists = propVal as List<Vector2>;
                    OnPropertyChangedAfter("DimPointLists", old2, DimPointLists);
                    break;

                case PN_DimLinePoint:
                    OnPropertyChangedBefore("DimLinePoint", DimLinePoint, propVal);
                    var old4 = this.DimLinePoint;
                    this.detailIndicatorData.DimLinePoint = propVal as Vector2;
                    OnPropertyChangedAfter("DimLinePoint", old4, DimLinePoint);
                    break;

                case PN_CircleDiameter:
                    OnPropertyChangedBefore("CircleDiameter", CircleDiameter, propVal);
                    var old5 = this.CircleDiameter;
                    // Unboxing cast: propVal must be a boxed double; a boxed int, for example,
                    // throws InvalidCastException.
                    this.circleDiameter = (double)propVal;
                    OnPropertyChangedAfter("CircleDiameter", old5, CircleDiameter);
                    break;

                case PN_FilletRadius:
                    OnPropertyChangedBefore("FilletRadius", FilletRadius, propVal);
                    var old6 = this.FilletRadius;
                    this.filletRadius = (double)propVal;
                    OnPropertyChangedAfter("FilletRadius", old6, FilletRadius);
                    break;
            }

            ResetBoundingBox();
            DirtyType = DirtyType.Change;
            return true;
        }

        /// <summary>
        /// A non-null base value wins; otherwise the three data-related ids return their current
        /// values and any other id falls through to return null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var propVal = base.GetProp(propId);
            if (propVal != null)
                return propVal;

            switch (propId)
            {
                case PN_DetailIndicatorData:
                    return DetailIndicatorData;
                case PN_DimPointLists:
                    return DimPointLists;
                case PN_DimLinePoint:
                    return DimLinePoint;
            }

            return propVal;
        }

        public override LcElement Clone()
        {
            // Builds an empty box, deep-copies this one into it, then initializes it against this
            // element's document.
            DetailIndicatorBox box = new DetailIndicatorBox();
            box.Copy(this);
            box.Initilize(this.Document);
            return box;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcObj = src as DetailIndicatorBox;
            // Cloning the data means source and copy share no point objects, so transforming one
            // never moves the other.
            this.detailIndicatorData = srcObj.DetailIndicatorData.Clone();
            this.circleDiameter = srcObj.CircleDiameter;
            this.filletRadius = srcObj.FilletRadius;
        }

        /// <summary>
        /// Needs at least two points. Starts from the box of the first segment and unions each
        /// later segment's box; for points A, B, C the loop runs once with i = 1, adding box(B, C)
        /// to box(A, B).
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 result = null;
            result = new Box2().SetFromPoints(DimPointLists[0], DimPointLists[1]);
            for (int i = 1, len = DimPointLists.Count - 1; i < len; i++)
            {
                result.Union(new Box2().SetFromPoints(DimPointLists[i], DimPointLists[i + 1]));
            }
            return result;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            var pps = new List<bool>();
            // One test per consecutive pair, so n points give n - 1 segments; with fewer than two
            // points the list stays empty and Any returns false.
            for (var i = 0; i < DimPointLists.Count - 1; i++)
            {
                pps.Add(Intersect2d.IsPolygonWithLine(testPoly.Points, DimPointLists[i], DimPointLists[i + 1]));
            }
            //任一边相交即可
            return pps.Any(b => b);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // Cheap bounding-box rejection first; the per-segment test that follows is the same
            // one IntersectWithBox uses.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            var pps = new List<bool>();
            for (var i = 0; i < DimPointLists.Count - 1; i++)
            {
                pps.Add(Intersect2d.IsPolygonWithLine(testPoly.Points, DimPointLists[i], DimPointLists[i + 1]));
            }
            //任一边相交即可
            return pps.Any(b => b);
        }

        public override void Translate(Vector2 vec)
        {
            // A zero vector returns before any clone is made or any change event is raised.
            if (vec?.X == 0 && vec?.Y == 0) return;
            // Working on a clone keeps the current data object intact, and assigning through the
            // property lets SetProp pass that object as the old value to the change events;
            // mutating in place would make old and new the same object.
            var dimData = this.DetailIndicatorData.Clone();
            dimData.Translate(vec);
            this.DetailIndicatorData = dimData;
        }

        /// <summary>
        /// 几何元素进行平移（重头戏，因为编辑器的编辑主要发生在此方法中）
        /// 注意平移过程不要改变实体，而应克隆实体，并修改克隆元素的坐标
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public override void Translate(double dx, double dy)
        {
            this.Translate(new Vector2(dx, dy));
        }

        /// <summary>
        /// 几何元素根据镜像线进行镜像
        /// 注意镜像过程不要改变实体，克隆实体，并修改克隆元素的坐标
        /// </summary>
        /// <param name="axisStart"></param>
        /// <param name="axisEnd"></param>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var dimData = this.DetailIndicatorData.Clone();
            dimData.Mirror(axisStart, axisEnd);
            this.DetailIndicatorData = dimData;
        }
        /// <summary>
        /// 几何元素根据基点和旋转角度进行旋转
        /// </summary>
        /// <param name="basePoint">基点</param>
        /// <param name="rotateAngle">旋转角(任意方向旋转度数，正数为逆时针，负数为顺时针)</param>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle skips cloning and raises no change events.
            if (rotateAngle != 0)
            {
                var dimData = this.DetailIndicatorData.Clone();
                dimData.Rotate(basePoint, rotateAngle);
                this.DetailIndicatorData = dimData;
            }
        }

        /// <summary>
        /// 几何元素按基点缩放，等比例
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="scaleFactor"></param>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds the scale matrix about basePoint and delegates to the matrix overload, which
            // does the clone-and-assign.
            Matrix3 matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix3);
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of 1 returns without events; otherwise the factor is only forwarded, since
            // the matrix carries the actual transform.
            if (scaleFactor != 1)
            {
                var dimData = this.DetailIndicatorData.Clone();
                dimData.Scale(scaleFactor, matrix3);
                this.DetailIndicatorData = dimData;
            }
        }

        //不支持不等比例缩放
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (!(scaleVector?.X == 1 && scaleVector?.Y == 1))
            {
                Matrix3.GetScale(basePoint, scaleVector, BoundingBox);
            }
        }

        #region 序列化
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // The data object is built from the two serialized keys and installed through the
            // property before the base class reads its own keys.
            var detailIndicatorData = new DetailIndicatorData();
            detailIndicatorData.DimPointLists = props.GetVector2Array<List<Vector2>>("DimPointLists");
            detailIndicatorData.DimLinePoint = props.GetVector2("DimLinePoint");
            DetailIndicatorData = detailIndicatorData;
            base.FromDictionary(props);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Appends the polyline and line point after the base entries, under the same keys
            // FromDictionary reads.
            dict = base.ToDictionary(dict);
            dict.Add("DimPointLists", DimPointLists);
            dict.Add("DimLinePoint", DimLinePoint);
            return dict;
        }
        #endregion
    }
    /// <summary>
    /// 对齐标注数据，注意实体元素（状态可以修改）应定义属性（可持久化和记录操作）
    /// </summary>
    public class AlignedData : DimData
    {
        /// <summary>
        /// 第一条尺寸线点
        /// </summary>
        public Vector2 XLine1Point;
        /// <summary>
        /// 第二条尺寸线点
        /// </summary>
        public Vector2 XLine2Point;
        /// <summary>
        /// 尺寸线位置
        /// </summary>
        public Vector2 DimLinePoint;
        public AlignedData() { }

        /// <summary>
        /// Clones the three dimension points and the inherited TextLocation; a null in any of them
        /// throws.
        /// </summary>
        public AlignedData Clone()
        {
            return new()
            {
                XLine1Point = this.XLine1Point.Clone(),
                XLine2Point = this.XLine2Point.Clone(),
                DimLinePoint = this.DimLinePoint.Clone(),
                TextLocation = this.TextLocation.Clone()
            };
        }

        /// <summary>
        /// Calls Add on each of the four points directly, creating no new list or objects here.
        /// </summary>
        public override void Translate(Vector2 vec)
        {
            XLine1Point.Add(vec);
            XLine2Point.Add(vec);
            DimLinePoint.Add(vec);
            TextLocation.Add(vec);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            XLine1Point.ApplyMatrix3(matrix3);
            XLine2Point.ApplyMatrix3(matrix3);
            DimLinePoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // One rotation matrix about basePoint is applied to all four points, so their layout
            // relative to each other is kept.
            var matrix3 = Matrix3.RotateInRadian(rotateAngle, basePoint);
            XLine1Point.ApplyMatrix3(matrix3);
            XLine2Point.ApplyMatrix3(matrix3);
            DimLinePoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            XLine1Point.ApplyMatrix3(matrix3);
            XLine2Point.ApplyMatrix3(matrix3);
            DimLinePoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
        }

    }
}
