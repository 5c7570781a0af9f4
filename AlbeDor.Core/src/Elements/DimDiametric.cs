/*
 * Describes a diameter dimension. DiametricData holds the two ends of a diameter chord, the text
 * location and optional arc points. DimDiametric exposes these as properties over LcDim's DimData,
 * sending point changes through SetProps so that change events fire and the bounding box resets.
 * Each transform clones the data, changes the clone and assigns it back to DimData. The centre is
 * cached on first read and cleared in SetProp when a chord end or DimData changes.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 直径尺寸数据
    /// </summary>
    public class DiametricData : DimData
    {
        /// <summary>
        /// 一个端点
        /// </summary>
        public Vector2 ChordPoint;
        /// <summary>
        /// 另一个端点
        /// </summary>
        public Vector2 FarChordPoint;

        /// <summary>
        /// 两条弧线端点
        /// </summary>
        public List<Vector2> ArcPoints = new List<Vector2>();
        public DiametricData() : base()
        {
        }

        /// <summary>
        /// A deep copy: every point, including each arc point, is cloned so that transforming the
        /// copy leaves this data unchanged. Of the base DimData, only TextLocation is copied.
        /// </summary>
        public DiametricData Clone()
        {
            DiametricData cloneData = new DiametricData();
            cloneData.ChordPoint = ChordPoint.Clone();
            cloneData.FarChordPoint = FarChordPoint.Clone();
            cloneData.TextLocation = TextLocation.Clone();
            foreach (Vector2 item in ArcPoints)
            {
                cloneData.ArcPoints.Add(item.Clone());
            }
            return cloneData;
        }

        /// <summary>
        /// Return values are ignored, so Add changes each vector in place; DimDiametric calls this
        /// on a clone.
        /// </summary>
        public void Translate(Vector2 vec)
        {
            ChordPoint.Add(vec);
            FarChordPoint.Add(vec);
            TextLocation.Add(vec);
            foreach(Vector2 item in ArcPoints)
            {
                item.Add(vec);
            }
        }

        /// <summary>
        /// scaleFactor is not used here; the matrix alone carries the scale.
        /// </summary>
        public void Scale(double scaleFactor, Matrix3 matrix3)
        {
            ChordPoint.ApplyMatrix3(matrix3);
            FarChordPoint.ApplyMatrix3(matrix3);
            TextLocation.ApplyMatrix3(matrix3);
            foreach (Vector2 item in ArcPoints)
            {
                item.ApplyMatrix3(matrix3);
            }
        }
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A single rotation matrix about basePoint is built and applied to every point.
            var m = Matrix3.RotateInRadian(rotateAngle, basePoint);
            ChordPoint.ApplyMatrix3(m);
            FarChordPoint.ApplyMatrix3(m);
            TextLocation.ApplyMatrix3(m);
            foreach (Vector2 item in ArcPoints)
            {
                item.ApplyMatrix3(m);
            }
        }
        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var axisVector = axisEnd - axisStart;
            axisVector.Normalize();
            // Reflects across the line through axisStart and axisEnd.
            var mtx = Matrix3.GetMirror(axisStart, axisEnd);
            ChordPoint.ApplyMatrix3(mtx);
            FarChordPoint.ApplyMatrix3(mtx);
            TextLocation.ApplyMatrix3(mtx);
            foreach (Vector2 item in ArcPoints)
            {
                item.ApplyMatrix3(mtx);
            }
        }
    }

    public class DimDiametric : LcDim
    {
        /// <summary>
        /// Cached centre; null means it has not been computed since the last change.
        /// </summary>
        Vector2 center;

        /// <summary>
        /// 直径圆心位置
        /// </summary>
        public Vector2 Center
        {
            get
            {
                // Computed on first read as the chord midpoint, so ends (0,0) and (10,0) give
                // (5,0).
                if(center == null)
                {
                    center = (ChordPoint + FarChordPoint) / 2;
                }
                return center;
            }
        }

        /// <summary>
        /// 0为切线加单圆弧样式
        /// 1为双圆弧加小切线
        /// </summary>
        public int Situation = 0;

        public DiametricData DiametricData
        {
            // DimData is downcast with 'as', so this returns null if DimData holds some other kind
            // of data.
            get
                => this.DimData as DiametricData;
            set
                => this.DimData = value;
        }

        /// <summary>
        /// 表示圆直径的弦的一个端点
        /// </summary>
        public Vector2 ChordPoint
        {
            get
            {
                return DiametricData.ChordPoint;
            }
            set
            {
                // SetProp also clears the cached centre, so Center follows the new end.
                SetProps((PN_ChordPoint, value));
            }
        }
        public const int PN_ChordPoint = 10301;

        /// <summary>
        /// 表示圆直径的弦的另一个端点
        /// </summary>
        public Vector2 FarChordPoint
        {
            get
            {
                return DiametricData.FarChordPoint;
            }
            set
            {
                SetProps((PN_FarChordPoint, value));
            }
        }
        public const int PN_FarChordPoint = 10302;

         /// <summary>
        /// 直径弦上的双圆弧点，起点靠近ChordPoint
        /// </summary>
        public List<Vector2> ArcPoints
        {
            get
            {
                return DiametricData.ArcPoints;
            }
            set
            {
                // Replaces the list directly, with no change events and no bounding-box reset.
                DiametricData.ArcPoints = value;
            }
        }

        /// <summary>
        /// 存储文字距圆的距离
        /// </summary>
        public double LeaderLenth;

        /// <summary>
        /// 半径长度
        /// </summary>
        public double Radius
        {
            // Half the chord length: ends (0,0) and (10,0) give 5.
            get => ChordPoint.DistanceTo(FarChordPoint) / 2;
        }

        /// <summary>
        /// 文字距离圆心距离
        /// </summary>
        public double TextToCenter
        {
            // Measured from the cached Center.
            get => TextLocation.DistanceTo(Center);
        }

        public DimDiametric() : base()
        {
            // The data object is created here so the point getters never read through a null
            // DiametricData.
            Type = BuiltinElementType.DimDiametric;
            this.DiametricData = new DiametricData();
        }

        public DimDiametric(Vector2 chordPoint, Vector2 farChordPoint, Vector2 textLocation) : this()
        {
            // Direct writes raise no events, and the centre is still null, so it is computed on
            // first use.
            DiametricData.ChordPoint = chordPoint;
            DiametricData.FarChordPoint = farChordPoint;
            DiametricData.TextLocation = textLocation;
        }

        /// <summary>
        /// 复制自身，并返回一个新的实例
        /// </summary>
        /// <returns></returns>
        public override  LcElement Clone()
        {
            DimDiametric dim = new DimDiametric();
            dim.Copy(this);
            return dim;
        }

        /// <summary>
        /// 复制图元的所有属性，参数为同类型的另一个图元
        /// </summary>
        /// <param name="src"></param>
        public override  void Copy(LcElement src)
        {
            base.Copy(src);
            // A hard cast: any other element type throws InvalidCastException.
            var dim = (DimDiametric)src;
            this.DiametricData = dim.DiametricData.Clone();
            this.LeaderLenth = dim.LeaderLenth;
        }

        public override Box2 GetBoundingBox()
        {
            Box2 box2;

            // Text closer to the centre than the radius is boxed with ChordPoint, otherwise with
            // FarChordPoint. With radius 5, text 3 from the centre uses ChordPoint.
            if (TextToCenter < Radius)
            {
                box2 = new Box2().SetFromPoints(ChordPoint, TextLocation);
            }
            else
            {
                box2 = new Box2().SetFromPoints(FarChordPoint, TextLocation);
            }

            // When there are arc points, the box adds the arc from ChordPoint about Center to
            // whichever of the first two arc points is nearer, with a tie going to the first. The
            // list must then hold at least two points.
            if (ArcPoints.Count > 0)
            {
                if (ChordPoint.DistanceTo(ArcPoints[0]) <= ChordPoint.DistanceTo(ArcPoints[1]))
                {
                    var dim1 = Arc2d.CreatePCE(ChordPoint, Center, ArcPoints[0]);
                    return box2.Union(dim1.ComputeBoundingBox());
                }
                else
                {
                    var dim2 = Arc2d.CreatePCE(ChordPoint, Center, ArcPoints[1]);
                    return box2.Union(dim2.ComputeBoundingBox());
                }
            }
            else
            {
                return box2;
            }
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // The hit test builds its arc from FarChordPoint about Center to the arc point
            // nearer FarChordPoint, which is not the arc used for the bounding box.
            if(ArcPoints.Count > 0 )
            {
                if (FarChordPoint.DistanceTo(ArcPoints[0]) <= FarChordPoint.DistanceTo(ArcPoints[1]))
                {
                    var arc1 = Arc2d.CreatePCE(FarChordPoint, Center, ArcPoints[0]);
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc1))
                    {
                        return true;
                    }
                } else
                {
                    var arc2 = Arc2d.CreatePCE(FarChordPoint, Center, ArcPoints[1]);
                    if (Intersect2d.IsPolygonWithArc(testPoly.Points, arc2))
                    {
                        return true;
                    }
                }
            }

            Vector2 startPoint, endPoint;
            // With no leader length, the tested segment is the whole diameter when there is no
            // text, else ChordPoint to the text. With a leader, it runs from FarChordPoint to the
            // text.
            if (LeaderLenth == 0)
            {
                if(TextLocation == null)
                {
                    //仅渲染直径线
                    startPoint = ChordPoint;
                    endPoint = FarChordPoint;
                }
                else
                {
                    startPoint = ChordPoint;
                    endPoint = TextLocation;
                }
            }
            else
            {
                startPoint = FarChordPoint;
                endPoint = TextLocation;
            }

            // If no polygon edge crosses the segment, the polygon may still enclose it;
            // ContainLine covers that case.
            if (Intersect2d.IsPolygonWithLine(testPoly.Points, startPoint, endPoint))
            {
                return true;
            }
            else
            {
                //判断多边形是否完全在直线框内
                return Polygon2d.ContainLine(testPoly.Points, startPoint, endPoint);
            }
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The element counts as included only when all four bounding-box corners lie in the
            // test polygon.
            var bbox = BoundingBox;
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            var boxPoints = new Vector2[] {
                    bbox.LeftTop,
                    bbox.LeftBottom,
                    bbox.RightBottom,
                    bbox.RightTop
                };
            return Polygon2d.ContainPolygon(testPoly.Points, boxPoints);
        }

        /// <summary>
        /// 平移
        /// </summary>
        /// <param name="vec"></param>
        public override void Translate(Vector2 vec)
        {
            // A zero vector is skipped, so no empty change is recorded.
            if (vec == null || vec.X != 0 || vec.Y != 0)
            {
                DiametricData cloneData = this.DiametricData.Clone();
                cloneData.Translate(vec);
                this.DiametricData = cloneData;
            }
        }

        /// <summary>
        /// 平移
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public override void Translate(double dx, double dy)
        {
            Translate(new Vector2(dx, dy));
        }
        //缩放
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var matrix = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix);
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // TextHeight scales too, so 2.5 with factor 2 becomes 5. The non-uniform Scale below
            // leaves TextHeight unchanged.
            if (scaleFactor != 1)
            {
                DiametricData cloneData = this.DiametricData.Clone();
                cloneData.Scale(scaleFactor, matrix3);
                //文字缩放
                TextHeight *= scaleFactor;
                this.DiametricData = cloneData;
            }
        }
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector == null || scaleVector.X != 1 || scaleVector.Y != 1)
            {
                DiametricData cloneData = this.DiametricData.Clone();
                // DiametricData.Scale ignores the factor, so passing 1 has no effect; the matrix
                // does all the work.
                cloneData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
                this.DiametricData = cloneData;
            }
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // Mirroring has no no-op check.
            DiametricData cloneData = this.DiametricData.Clone();
            cloneData.Mirror(axisStart, axisEnd);
            this.DiametricData = cloneData;
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            if (rotateAngle != 0)
            {
                // A zero angle is skipped.
                DiametricData cloneData = this.DiametricData.Clone();
                cloneData.Rotate(basePoint, rotateAngle);
                this.DiametricData = cloneData;
            }
        }

        /// <summary>
        /// 获取属性，请在重载函数里先调用基类的此方法。
        /// 重载属性编号从MaxPropertyIndex开始，最小化属性映射表的大小
        /// </summary>
        /// <param name="propId"></param>
        /// <returns></returns>
        protected override object GetProp(int propId)
        {
            // The base class answers first; only chord ends are handled here.
            object v = base.GetProp(propId);
            if (v != null)
            {
                return v;
            }
            else
            {
                switch (propId)
                {
                    case PN_ChordPoint:
                        return ChordPoint;
                    case PN_FarChordPoint:
                        return FarChordPoint;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// 设置属性，请在设置属性值前后通知系统发生变化，并接收变化的反馈。
        /// 请在重载函数里先调用基类的此方法。
        /// 重载属性编号从MaxPropertyIndex开始，最小化属性映射表的大小
        /// </summary>
        /// <param name="propId"></param>
        /// <param name="propVal"></param>
        /// <returns></returns>
        protected override bool SetProp(int propId, object propVal)
        {
            if (propId == LcDim.PN_DimData)
            {
                // Cleared before the base stores the new DimData, so Center never reports the old
                // chord's midpoint.
                center = null;
            }
            if (base.SetProp(propId, propVal))
            {
                return true;
            }
            else
            {
                switch (propId)
                {
                    case PN_ChordPoint:
                        OnPropertyChangedBefore(nameof(ChordPoint), ChordPoint, propVal);
                        var bakPoint = ChordPoint;
                        DiametricData.ChordPoint = (Vector2)propVal;
                        // Dropping the cache makes the next Center read use the new end.
                        center = null;
                        OnPropertyChangedAfter(nameof(ChordPoint), bakPoint, ChordPoint);
                        ResetBoundingBox();
                        return true;
                    case PN_FarChordPoint:
                        OnPropertyChangedBefore(nameof(FarChordPoint), FarChordPoint, propVal);
                        var bakFarPoint = FarChordPoint;
                        DiametricData.FarChordPoint = (Vector2)propVal;
                        center = null;
                        OnPropertyChangedAfter(nameof(FarChordPoint), bakFarPoint, FarChordPoint);
                        ResetBoundingBox();
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// 完全从字典序列化
        /// </summary>
        /// <param name="dict"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Written directly into the data object, so loading raises no change events.
            DiametricData.ChordPoint = props.GetVector2("ChordPoint");
            DiametricData.FarChordPoint = props.GetVector2("FarChordPoint");
            this.LeaderLenth = props.GetDouble("LeaderLenth");
            // A missing ArcPoints entry becomes an empty list, so the Count checks in
            // GetBoundingBox and IntersectWithBox see zero.
            this.ArcPoints = props.GetVector2Array<List<Vector2>>("ArcPoints") ?? new List<Vector2>();
        }

        /// <summary>
        /// 完全序列化为字典
        /// </summary>
        /// <param name="dict"></param>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // The keys match those read by FromDictionary; Situation and the cached centre are not
            // saved.
            dict.Add("ChordPoint", this.ChordPoint);
            dict.Add("FarChordPoint", this.FarChordPoint);
            dict.Add("LeaderLenth", this.LeaderLenth);
            dict.Add("ArcPoints", this.ArcPoints);
            return dict;
        }

        public override Vector2 ResetDimTextLocation()
        {
            return base.ResetDimTextLocation();
        }

        protected override string GetAutoTextString()
        {
            // Puts the diameter sign in front of the base auto text, so a base text of 20 gives
            // ∅20.
            return "∅" + base.GetAutoTextString();
        }
    }
}
