/*
 * Represents a point with a radius that carries attached outline elements, heights, drawings and
 * levels. Point and Radius are stored through SetProps/SetProp, which raises change notifications,
 * resets the bounding box and, for Point, asks the hosting drawing to refresh by Name. Each change
 * of Point also translates the attached outlines by the same offset. Loading takes two passes.
 * FromDictionary reads the values, resolves drawings and levels through the document and registers
 * the point with its drawing; ReadObjectRefs later resolves the stored outline ids against the
 * loaded objects. A keyed collection indexes these points by Name.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlbeDor.Core.Elements.Basic
{
    public class LcMetroBasePoint : LcElement
    {
        /// <summary>
        /// Property ids used by SetProp and GetProp. Because base.SetProp is tried first, an id the
        /// base already handles would never reach this class's switch.
        /// </summary>
        public const int PN_Point = 10100; // 对应的属性索引
        public const int PN_Radius = 10101;

        private Vector2 _point; // 点
        private double _radius; // 半径

        public double MetroRotation; // 地铁出口指向
        /// <summary>
        /// Translated whenever Point changes; serialized as ids and rebuilt in ReadObjectRefs.
        /// </summary>
        public List<LcElement> MetroOutLines = new List<LcElement>(); // 地铁出口线
        public List<double> Heights = new List<double>(); // 高度集合
        public List<LcDrawing> HaveDrawings = new List<LcDrawing>(); // 地铁出口关联的图纸
        public List<LcLevel> Levels = new List<LcLevel>(); // 地铁出口线所在楼层
        public event PointChange PointChanged;

        public LcMetroBasePoint()
        {
            this.Type = BuiltinElementType.MetrolBasePoint;
        }
        public LcMetroBasePoint(Vector2 point):this()
        {
            Point = point;
        }
        /// <summary>
        /// 点
        /// </summary>
        public Vector2 Point { 
            get { return _point; } 
            set
            {
                // The offset is computed before the store, so it runs from the old point to the
                // new one. On the first assignment there is no old point, the offset is zero and
                // the outlines stay put. For example, moving from (0,0) to (5,3) shifts each
                // outline by (5,3).
                Vector2 offset = _point == null ? new Vector2(0, 0) : value - _point;
                SetProps([(PN_Point, value)]);
                ResetMetroOutLines(offset);
            }
        }
        /// <summary>
        /// 半径
        /// </summary>
        public double Radius { 
            get { return _radius; }
            set { SetProps([(PN_Radius, value)]); }
        }
        /// <summary>
        /// 所属楼栋
        /// </summary>
        public long BuildingId { get; set; }
        /// <summary>
        /// 所属图纸
        /// </summary>
        public long DrawingId { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        public override LcElement Clone()
        {
            var lcPoint = Document.CreateObject<LcMetroBasePoint>();

            lcPoint.Copy(this);
            lcPoint.Initilize(Document);
            return lcPoint;

        }


        public override void Copy(LcElement src)
        {
            base.Copy(src);

            var lcPoint = (LcMetroBasePoint)src;
            // Radius is assigned before Point, and Point goes through its setter, so this
            // element's existing outlines are translated by the offset from its previous point.
            Radius = lcPoint.Radius;
            Point = lcPoint.Point.Clone();
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets the first chance at every id; only unhandled ids reach the
            // switch, and false is returned for ids neither one recognizes.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Point:
                        var dataOld = _point;
                        OnPropertyChangedBefore(nameof(Point), dataOld, propVal);
                        // The as cast leaves _point null when propVal is not a Vector2.
                        _point = propVal as Vector2;

                        ResetBoundingBox();
                        OnPropertyChangedAfter(nameof(Point), dataOld, propVal);
                        // After the point is stored, the hosting drawing, if there is one, is told
                        // to refresh using this point's Name.
                        if (Host is LcDrawing drawing)
                            drawing.ResetMetrol(Name); // 更新指北针
                        break;
                    case PN_Radius:
                        var dataOldRadius = _radius;
                        OnPropertyChangedBefore(nameof(Radius), dataOldRadius, propVal);

                        // propVal must box a double; unboxing any other numeric type throws
                        // InvalidCastException.
                        _radius = (double)propVal;
                        ResetBoundingBox();

                        OnPropertyChangedAfter(nameof(Radius), dataOldRadius, propVal);
                        break;
                    default:
                        return false;
                }
            }
            // Runs after the base class has applied a layer change, so each outline adopts the new
            // Layer.
            if (propId == PN_Layer)
            {
                foreach (var item in MetroOutLines)
                {
                    item.Layer = Layer;
                }
            }
            return true;
        }

        protected override object GetProp(int propId)
        {
            // A non-null base result wins; otherwise the point or the boxed radius is returned,
            // and unknown ids give null.
            var res = base.GetProp(propId);
            if (res != null)
                return res;
            switch (propId)
            {
                case PN_Point: return _point;
                case PN_Radius: return _radius;
            }
            return res;
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            // Only the point is transformed. Going through the setter translates the outlines by
            // the point's displacement but does not rotate or scale them, and Radius stays
            // unchanged.
            Point = Point.Clone().ApplyMatrix3(matrix);
            return this;
        }

        public override Box2 GetBoundingBox()
        {
            // A square of side 2R centred on Point; Point must already be set.
            return new Box2(new Vector2(Point.X - Radius, Point.Y - Radius), new Vector2(Point.X + Radius, Point.Y + Radius));
        }

        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The radius is measured after the transform, as the distance from the mapped centre
            // to the mapped point R above it, so a uniform scale of 2 doubles it; the result is
            // again a square around the mapped centre.
            var pt = matrix.MultiplyPoint(Point);
            var pt1 = matrix.MultiplyPoint(Point + new Vector2(0, Radius));
            var r = Vector2.Distance(pt, pt1);
            return new Box2(new Vector2(pt.X - r, pt.Y - r), new Vector2(pt.X + r, pt.Y + r));
        }

        public override void Translate(double dx, double dy)
        {
            Point = Point.Clone().Add(dx, dy);
        }
        /// <summary>
        /// 测试点是否与包围盒相交
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="intersectChildren"></param>
        /// <returns></returns>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // After the bounding box rejection, the horizontal and vertical diameters are tested
            // as segments, then two concentric circles of radius R/3 and 2R/3; any hit returns
            // true.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            Vector2 p1 = this.Point + new Vector2(this.Radius, 0);
            Vector2 p2 = this.Point - new Vector2(this.Radius, 0);
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, p1, p2))
                return true;

            p1 = this.Point + new Vector2(0, this.Radius);
            p2 = this.Point - new Vector2(0, this.Radius);
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, p1, p2))
                return true;

            if (Intersect2d.IsPolygonWithCircle(testPoly.Points, this.Point, this.Radius / 3))
                return true;
            if (Intersect2d.IsPolygonWithCircle(testPoly.Points, this.Point, this.Radius / 3 * 2))
                return true;
            return false;
        }
        /// <summary>
        /// 测试点是否被包围盒包含
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="includedChildren"></param>
        /// <returns></returns>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {

            // Tests only whether Point lies inside the polygon's bounding box; the radius and the
            // polygon's exact outline are not considered.
            return testPoly.BoundingBox.ContainsPoint(Point);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // References are written as ids, with 0 standing in for a null drawing or level entry.
            dict = base.ToDictionary(dict);

            dict.Add("Point", Point);
            dict.Add("Radius", Radius);
            dict.Add("MetroRotation", MetroRotation);
            dict.Add("MetroOutLines", MetroOutLines.Select(e => e.Id).ToList());
            dict.Add("Heights", Heights);
            dict.Add("BuildingId", BuildingId);
            dict.Add("DrawingId", DrawingId);
            dict.Add("HaveDrawings", HaveDrawings.Select(d => (d != null) ? d.Id : 0).ToList());
            dict.Add("Levels", Levels.Select(l => (l != null) ? l.Id : 0).ToList());
            dict.Add("Name", Name);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Point goes through its setter, so the SetProp notifications run; at this stage
            // MetroOutLines has not yet been filled by ReadObjectRefs.
            Point = props.GetVector2("Point");
            Radius = props.GetDouble("Radius");
            MetroRotation = props.GetDouble("MetroRotation");
            // The ids are kept until ReadObjectRefs can match them against the loaded objects.
            metroOutLineIds = props.GetLongArray<List<long>>("MetroOutLines");
            Heights = props.GetList<double>("Heights");

            BuildingId = props.GetLong("BuildingId");
            // Levels are looked up only inside this building, so Document.Buildings must already
            // contain it.
            LcBuilding building = Document.Buildings.FirstOrDefault(b => b.Id == BuildingId);
            // 绑定图纸--获得Id,然后 反查图纸对象
            foreach (var drawingId in props.GetLongArray<List<long>>("HaveDrawings"))
            {
                HaveDrawings.Add(Document.ModelSpace.Elements[drawingId] as LcDrawing);
            }

            // 绑定Level--获取LevelId, 其他查找Level对象
            foreach (var levelId in props.GetLongArray<List<long>>("Levels"))
            {
                // A level id that is not found in the building adds a null entry.
                Levels.Add(building.Levels.FirstOrDefault(l => l.Id == levelId));
            }

            Name = props.GetString("Name");
            DrawingId = props.GetLong("DrawingId");
            //地铁出口基点绑定图纸
            LcDrawing drawing = Document.ModelSpace.Elements[DrawingId] as LcDrawing;
            // The point is attached to its drawing last, after Name and the other values are in
            // place.
            Host = drawing;
            drawing.MetrolBasePoints.Add(this);
        }

        private List<long> metroOutLineIds;
        /// <summary>
        /// 遍历目标Id，对其进行赋值操作
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objs"></param>
        public override void ReadObjectRefs<T>(ICollection<T> objs)
        {
            // Depends on metroOutLineIds having been filled by FromDictionary, so it must run
            // after that call.
            base.ReadObjectRefs(objs);


            foreach (var metroOutLineId in metroOutLineIds)
            {
                // Each id is matched by a linear search; an unmatched id adds a null entry.
                LcElement lc = objs.FirstOrDefault(o => o.Id == metroOutLineId) as LcElement;
                MetroOutLines.Add(lc);
            }

        }
        /// <summary>
        /// 图形移动之后 地铁出口线 也要发生移动
        /// </summary>
        /// <param name="offset">移动的量</param>
        public void ResetMetroOutLines(Vector2 offset)
        {
            // The conditional call skips null entries left by unresolved ids.
            foreach (var outline in MetroOutLines)
            {
                outline?.Translate(offset.X, offset.Y);
            }
        }
    }

    /// <summary>
    /// Indexes points by Name. Adding two items with the same name throws ArgumentException, and
    /// renaming an item after insertion does not update its key.
    /// </summary>
    public class MetroBasePointCollection : KeyedCollection<string, LcMetroBasePoint>
    {
        protected override string GetKeyForItem(LcMetroBasePoint item)
        {
            return item.Name;
        }
    } 
}
