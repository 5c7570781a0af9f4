/*
 * Models an ordinate dimension element, plus the data for a three-point angular dimension.
 * DimOrdinate keeps its origin, defining point and leader end point in an OrdinateData object.
 * From these it derives three cached leader points: DefStart, DefEnd and LeaderStart. The hit
 * tests treat those points as three connected segments. A second group of points, Start through
 * Textend, lives in the class's own fields and is written to and read from the property
 * dictionary. Property setters pass a numeric id and a value to SetProps, and SetProp handles
 * those ids: it raises change events, writes the value, clears the cached leader points when their
 * inputs change and resets the bounding box.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements;

/// <summary>
/// 坐标标注
/// </summary>
public class DimOrdinate : LcDim
{
    /// <summary>
    /// Ids 10301 to 10303 address the points held in OrdinateData. GetProp and SetProp switch on
    /// these ids.
    /// </summary>
    public const int PN_Origin = 10301;
    public const int PN_DefiningPoint = 10302;
    public const int PN_LeaderEndPoint = 10303;

    /// <summary>
    /// Ids 10741 to 10745 address the points kept in this class's own fields, Start through
    /// Textend. SetProp handles all five in one shared branch.
    /// </summary>
    public const int PN_Start = 10741;
    public const int PN_End = 10742;
    public const int PN_Second = 10743;
    public const int PN_TextStart = 10744;
    public const int PN_TextEnd = 10745;

    /// <summary>
    /// The derived leader points read only UsingXAxis. When it is true, the leader runs vertically
    /// with offsets on Y; when it is false, the leader runs horizontally with offsets on X.
    /// </summary>
    public bool UsingXAxis;
    public bool UsingYAxis;

    /// <summary>
    /// 坐标标注数据
    /// </summary>
    public OrdinateData? OrdinateData
    {
        // The cast uses "as", so it yields null rather than throwing when DimData holds another
        // data type.
        get { return DimData as OrdinateData; }
        set { DimData = value; }
    }



    /// <summary>
    /// 原点
    /// </summary>
    public Vector2 Origin
    {
        get { return OrdinateData.Origin; }
        set
        {
            // The setter does not write OrdinateData itself. It hands PN_Origin and the value to
            // SetProps, and SetProp is where this id is written, with change events and a
            // bounding-box reset.
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_Origin, value)
            });

        }
    }

    /// <summary>
    /// 定义点
    /// </summary>
    public Vector2 DefiningPoint
    {
        get { return OrdinateData.DefiningPoint; }
        set
        {
            // When this id is written in SetProp, the cached DefStart, DefEnd and LeaderStart are
            // also cleared, since all three are derived from this point.
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_DefiningPoint, value)
            });
        }
    }

    /// <summary>
    /// 引线结束点
    /// </summary>
    public Vector2 LeaderEndPoint
    {
        get { return OrdinateData.LeaderEndPoint; }
        set
        {
            // As with DefiningPoint, writing this id in SetProp clears all three cached leader
            // points.
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_LeaderEndPoint, value)
            });
        }
    }


    /// <summary>
    /// System.Text.Json writes this field under the short name "S" through a custom converter,
    /// while ToDictionary writes it under the key "Start".
    /// </summary>
    [JsonInclude]
    [JsonConverter(typeof(Vector2dConverter))]
    [JsonPropertyName("S")]
    public Vector2 Start;

    [JsonInclude]
    [JsonConverter(typeof(Vector2dConverter))]
    [JsonPropertyName("E")]
    public Vector2 End;

    /// <summary>
    /// Second, Textstart and Textend carry no JSON attributes, unlike Start and End.
    /// </summary>
    public Vector2 Second;

    public Vector2 Textstart;

    public Vector2 Textend;

    /// <summary>
    /// Cache for DefStart, where null means not yet computed. It is cleared when DefiningPoint or
    /// LeaderEndPoint is set through SetProp, in Translate and in ResetDimTextLocation.
    /// </summary>
    private Vector2? defStart;
    public Vector2 DefStart
    {
        get
        {
            // Starts the extension line OffsetLength_ExtensionLine away from the defining point,
            // on the side where DefEnd lies. Reading DefEnd computes and caches it first if
            // needed. With UsingXAxis, DefiningPoint (10,0), DefEnd (10,30) and an offset of 2,
            // DefEnd.Y is greater than 0, so DefStart is (10,2); if DefEnd were below, DefStart
            // would be (10,-2).
            if (defStart == null)
            {
                if (UsingXAxis)
                {
                    Vector2 vecoffset1 = new Vector2(0, this.OffsetLength_ExtensionLine);
                    defStart = this.DefEnd.Y > this.DefiningPoint.Y ? this.DefiningPoint + vecoffset1 : this.DefiningPoint - vecoffset1;
                }
                else
                {
                    Vector2 vecoffset1 = new Vector2(this.OffsetLength_ExtensionLine, 0);
                    defStart = this.DefEnd.X > this.DefiningPoint.X ? this.DefiningPoint + vecoffset1 : this.DefiningPoint - vecoffset1;
                }


            }
            return defStart;
        }
    }

    /// <summary>
    /// Cache for DefEnd, cleared together with defStart and leaderStart.
    /// </summary>
    private Vector2? defEnd;
    public Vector2 DefEnd
    {
        get
        {
            if (defEnd == null)
            {
                Vector2 vecoffset;
                Vector2 vecoffset1;
                if (UsingXAxis)
                {
                    // The offset points 5 units from the leader end back toward the defining
                    // point. A leader end level with the defining point counts as above it.
                    vecoffset = this.LeaderEndPoint.Y >= this.DefiningPoint.Y ? new Vector2(0, -5) : new Vector2(0, 5);
                    // Near case: when the gap along the axis is 15 or less, DefEnd sits 5 units
                    // from the defining point toward the leader end. Far case: DefEnd stops 10
                    // units short of the leader end and keeps the defining point's X. Example:
                    // DefiningPoint (10,0) with LeaderEndPoint (25,12) gives offset (0,-5) and
                    // DefEnd (10,5); LeaderEndPoint (25,40) gives DefEnd (10,30).
                    if (Math.Abs(this.LeaderEndPoint.Y - this.DefiningPoint.Y) <= 15)
                    {
                        defEnd = this.DefiningPoint - vecoffset;
                    }
                    else
                    {
                        defEnd = new Vector2(this.DefiningPoint.X, this.LeaderEndPoint.Y + 2 * vecoffset.Y);
                    }
                }
                else
                {
                    // The same rule applied on the X axis. With DefiningPoint (0,10) and
                    // LeaderEndPoint (40,25), the offset is (-5,0) and the gap of 40 exceeds 15,
                    // so DefEnd is (30,10), keeping the defining point's Y.
                    vecoffset1 = this.LeaderEndPoint.X >= this.DefiningPoint.X ? new Vector2(-5, 0) : new Vector2(5, 0);
                    if (Math.Abs(this.LeaderEndPoint.X - this.DefiningPoint.X) <= 15)
                    {
                        defEnd = this.DefiningPoint - vecoffset1;
                    }
                    else
                    {
                        defEnd = new Vector2(this.LeaderEndPoint.X + 2 * vecoffset1.X, this.DefiningPoint.Y);
                    }
                }


            }
            return defEnd;
        }
    }

    /// <summary>
    /// Cache for LeaderStart, cleared together with the other two leader caches.
    /// </summary>
    private Vector2? leaderStart;
    public Vector2 LeaderStart
    {
        get
        {
            if (leaderStart == null)
            {
                if (UsingXAxis)
                {
                    // LeaderStart lies 5 units back from the leader end toward the defining point,
                    // using the same sign rule as DefEnd but with no distance threshold. For
                    // LeaderEndPoint (25,40) above DefiningPoint (10,0) it is (25,35); for (25,12)
                    // it is (25,7).
                    Vector2 vecoffset = this.LeaderEndPoint.Y >= this.DefiningPoint.Y ? new Vector2(0, -5) : new Vector2(0, 5);
                    leaderStart = this.LeaderEndPoint + vecoffset;
                }
                else
                {
                    Vector2 vecoffset = this.LeaderEndPoint.X >= this.DefiningPoint.X ? new Vector2(-5, 0) : new Vector2(5, 0);
                    leaderStart = this.LeaderEndPoint + vecoffset;
                }

            }
            return leaderStart;
        }
    }



    public Line2d henline = new Line2d();
    public Line2d liline = new Line2d();
    

    #region 构造

    /// <summary>
    /// 构造
    /// </summary>
    public DimOrdinate()
    {
        // Gives the element an OrdinateData so the point properties have data to read. Clone also
        // builds through this constructor.
        this.Type = BuiltinElementType.DimOrdinate;
        OrdinateData = new OrdinateData();
    }

    /// <summary>
    /// 构造
    /// </summary>
    /// <param name="definingPoint">需要标注的位置点</param>
    /// <param name="leaderEndPoint">标注文本位置的位置点</param>
    /// <param name="textLocation">标注文本的位置点</param>
    /// <param name="replaceString">标注文本内容。仅在输入时启用，后续编辑和修改不会影响此参数。输入时变成圆括号而不是尖括号代表是锁定参数。锁定参数输入为空时，为自动标注。非锁定参数输入为空时，标注值为空。</param>
    public DimOrdinate(bool useXAxis, Vector2 definingPoint, Vector2 leaderEndPoint, Vector2 textLocation, string replaceString = "")
        : this()
    {
        // This constructor always sets the two axis flags opposite to each other.
        this.UsingXAxis = useXAxis;
        this.UsingYAxis = !useXAxis;
        // These lines write OrdinateData fields directly rather than through the property setters,
        // so no change events fire. The leader caches are still null and get computed on first
        // read.
        this.OrdinateData.Origin = new Vector2(0, 0);
        this.OrdinateData.DefiningPoint = definingPoint;
        this.OrdinateData.LeaderEndPoint = leaderEndPoint;
        this.OrdinateData.TextLocation = textLocation;
        // An empty replaceString leaves ReplaceTextString as the base set it.
        if (!replaceString.Equals(""))
        {
            this.ReplaceTextString = replaceString;
        }
    }

    /// <summary>
    /// Fills the field-based point group and the three flags. OrdinateData stays as the default
    /// constructor created it, and UsingXAxis stays false, so any derived leader points follow the
    /// horizontal branch.
    /// </summary>
    public DimOrdinate(Vector2 start, Vector2 end,Vector2 second,bool IsZeroy,bool Isfirsth , Vector2 textstart,Vector2 textend,bool iszero) : this()
    {
        this.Start = start;
        this.End = end;
        this.Second = second;
        this.IsZeroY = IsZeroy;
        this.IsfirstH = Isfirsth;
        this.Textstart = textstart;
        this.Textend = textend;
        this.IsZero = iszero;
    }

    public bool IsZeroY { get; set; }
    public bool IsZero { get; set; }

    public bool IsfirstH { get; set; }

    /// <summary>
    /// Builds through the default constructor and then Copy, so the clone receives its own copy of
    /// the ordinate data instead of sharing it.
    /// </summary>
    public override LcElement Clone()
    {
        var dimOrdinate = new DimOrdinate();
        dimOrdinate.Copy(this);
        return dimOrdinate;
    }

    public override void Copy(LcElement src)
    {
        base.Copy(src);
        // The cast throws InvalidCastException when src is not a DimOrdinate.
        var it = (DimOrdinate)src;
        this.OrdinateData = it.OrdinateData.Clone();
        this.UsingXAxis = it.UsingXAxis;
        this.UsingYAxis = it.UsingYAxis;
    }
    #endregion

    #region 属性

    /// <summary>
    /// Wraps the Start field: reads return the field, and writes go through SetProps with PN_Start
    /// so that SetProp raises change events under the name StartPoint. The four wrappers that
    /// follow work the same way.
    /// </summary>
    public Vector2 StartPoint
    {
        get { return Start; }
        set
        {
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_Start, value)
            });
        }
    }

    public Vector2 EndPoint
    {
        get { return End; }
        set
        {
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_End, value)
            });
        }
    }

    public Vector2 SecondPoint
    {
        get { return Second; }
        set
        {
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_Second, value)
            });
        }
    }



    public Vector2 TextStart
    {
        get { return Textstart; }
        set
        {
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_TextStart, value)
            });
        }
    }

    public Vector2 TextEnd
    {
        get { return Textend; }
        set
        {
            SetProps(new ValueTuple<int, object>[]
            {
                (PN_TextEnd, value)
            });
        }
    }

    /// <summary>
    /// A non-null result from the base wins, so these cases are reached only for ids the base does
    /// not answer. Unknown ids give null.
    /// </summary>
    protected override object? GetProp(int propId)
    {
        var val = base.GetProp(propId);
        if (val != null)
            return val;
        switch (propId)
        {
            case PN_Origin:
                return Origin;
            case PN_DefiningPoint:
                return DefiningPoint;
            case PN_LeaderEndPoint:
                return LeaderEndPoint;
            case PN_Start:
                return Start;
            case PN_End:
                return End;
            case PN_Second:
                return Second;
            case PN_TextStart:
                return Textstart;
            case PN_TextEnd:
                return Textend;
        }
        return null;
    }

    protected override bool SetProp(int propId, object propVal)
    {
        // The base gets the id first. If it handles it, the method returns true without touching
        // this class's state; returning false for an unknown id tells the caller nothing handled
        // it.
        if (!base.SetProp(propId, propVal))
        {
            switch (propId)
            {
                case PN_Origin:
                    // Each case raises the before-event with the current and incoming values,
                    // keeps the old value for the after-event, writes, and then resets the
                    // bounding box. The cast throws if propVal is not a Vector2.
                    OnPropertyChangedBefore(nameof(Origin), Origin, propVal);
                    var origin = Origin;
                    OrdinateData.Origin = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(Origin), origin, Origin);
                    // The leader caches are not cleared here, because none of them reads Origin.
                    ResetBoundingBox();
                    return true;
                case PN_DefiningPoint:
                    OnPropertyChangedBefore(nameof(DefiningPoint), DefiningPoint, propVal);
                    var definingPoint = DefiningPoint;
                    OrdinateData.DefiningPoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(DefiningPoint), definingPoint, DefiningPoint);
                    // DefStart, DefEnd and LeaderStart are computed from this point, so their
                    // caches are dropped; otherwise the hit tests would use the old leader.
                    defStart = null;
                    defEnd = null;
                    leaderStart = null;
                    ResetBoundingBox();
                    return true;
                case PN_LeaderEndPoint:
                    OnPropertyChangedBefore(nameof(LeaderEndPoint), LeaderEndPoint, propVal);
                    var leaderEndPoint = LeaderEndPoint;
                    OrdinateData.LeaderEndPoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(LeaderEndPoint), leaderEndPoint, LeaderEndPoint);
                    defStart = null;
                    defEnd = null;
                    leaderStart = null;
                    ResetBoundingBox();
                    return true;
                case PN_Start:
                case PN_End:
                case PN_Second:
                case PN_TextStart:
                case PN_TextEnd:
                    {
                        // The leader's own points: each is stored in its field.
                        string name = propId == PN_Start ? nameof(StartPoint) : propId == PN_End ? nameof(EndPoint)
                            : propId == PN_Second ? nameof(SecondPoint) : propId == PN_TextStart ? nameof(TextStart) : nameof(TextEnd);
                        // The old value is read through GetProp, so both events carry what the
                        // public property showed before the write.
                        var oldVal = GetProp(propId);
                        OnPropertyChangedBefore(name, oldVal, propVal);
                        var point = (Vector2)propVal;
                        switch (propId)
                        {
                            case PN_Start: Start = point; break;
                            case PN_End: End = point; break;
                            case PN_Second: Second = point; break;
                            case PN_TextStart: Textstart = point; break;
                            default: Textend = point; break;
                        }
                        OnPropertyChangedAfter(name, oldVal, point);
                        ResetBoundingBox();
                        return true;
                    }
                default:
                    return false;
            }
        }
        return true;
    }
    #endregion

    /// <summary>
    /// Clears the derived leader caches before the base recomputes the text location, so the next
    /// read rebuilds them.
    /// </summary>
    public override Vector2? ResetDimTextLocation()
    {
        defStart = null;
        defEnd = null;
        leaderStart = null;
        return base.ResetDimTextLocation();
    }

    #region 方法

    /// <summary>
    /// The box covers the defining point, the leader end and the text; it is what IntersectWithBox and
    /// IncludedByBox use for their quick rejection.
    /// </summary>
    public override Box2 GetBoundingBox()
    {
        // DimText's box is unioned in, so text placed far from the leader widens the area used for
        // quick rejection.
        return new Box2().SetFromPoints(new[] {
            DefiningPoint,
            LeaderEndPoint
        }).Union(DimText.GetBoundingBox());
    }

    public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement>? intersectChildren = null)
    {
        // If the two bounding boxes do not overlap, none of the segments or the text can touch the
        // polygon.
        if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            return false;

        // Each leader segment (DefStart to DefEnd, DefEnd to LeaderStart, LeaderStart to
        // LeaderEndPoint) counts if it crosses the polygon or lies inside it. The text is tested
        // last, and the chain stops at the first hit.
        return Intersect2d.IsPolygonWithLine(testPoly.Points, DefStart, DefEnd)
            || Polygon2d.ContainLine(testPoly.Points, DefStart, DefEnd)
            || Intersect2d.IsPolygonWithLine(testPoly.Points, DefEnd, LeaderStart)
            || Polygon2d.ContainLine(testPoly.Points, DefEnd, LeaderStart)
            || Intersect2d.IsPolygonWithLine(testPoly.Points, LeaderStart, LeaderEndPoint)
            || Polygon2d.ContainLine(testPoly.Points, LeaderStart, LeaderEndPoint)
            || DimText.IntersectWithBox(testPoly, intersectChildren);

    }

    public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement>? includedChildren = null)
    {
        // The four corners of the bounding box are passed to ContainPolygon, so inclusion is
        // judged on the box rather than on the leader segments.
        var box = BoundingBox;
        if (!box.IntersectsBox(testPoly.BoundingBox))
            return false;

        Vector2[] points = new Vector2[] {
        box.LeftTop,
        box.LeftBottom,
        box.RightBottom,
        box.RightTop
    };

        return Polygon2d.ContainPolygon(testPoly.Points, points);
    }

    /// <summary>
    /// Translation moves the Start/Second/End/Textstart/Textend points and the ordinate points that
    /// are set (each constructor sets only one of the two groups), and the text location, marks the
    /// element changed and clears the cached child elements so they are rebuilt.
    /// </summary>
    public override void Translate(double dx, double dy)
    {
        // Move builds new Vector2 instances instead of shifting the existing ones. For example,
        // with dx 3 and dy -2, the point (10,0) becomes (13,-2).
        Vector2? Move(Vector2? p) => p == null ? null : new Vector2(p.X + dx, p.Y + dy);
        this.Start = Move(Start);
        this.Second = Move(Second);
        this.End = Move(End);
        this.Textend = Move(Textend);
        this.Textstart = Move(Textstart);
        this.OrdinateData.Origin = Move(Origin);
        this.OrdinateData.DefiningPoint = Move(DefiningPoint);
        this.OrdinateData.LeaderEndPoint = Move(LeaderEndPoint);
        // The cached leader points derive from the points just moved, so they are dropped before
        // the bounding box is reset.
        defStart = null;
        defEnd = null;
        leaderStart = null;
        ResetBoundingBox();
        // The text is moved separately, through its own Location.
        this.DimText.Location = new Vector2(DimText.Location.X + dx, DimText.Location.Y + dy);
        this.DirtyType = DirtyType.Change;
        this.elements.Clear();
    }

    #endregion

    #region 序列化与反序列化

    /// <summary>
    /// Reads the five field points under the same keys that ToDictionary writes, so renaming a key
    /// on one side breaks the round trip.
    /// </summary>
    public override void FromDictionary(Dictionary<string, PropertyObject> props)
    {
        base.FromDictionary(props);
        Start = props.GetVector2("Start");
        End = props.GetVector2("End");
        Second = props.GetVector2("Second");
        Textstart = props.GetVector2("Textstart");
        Textend = props.GetVector2("Textend");
    }

    public override Dictionary<string, PropertyObject>? ToDictionary(Dictionary<string, PropertyObject>? dict = null)
    {
        dict = base.ToDictionary(dict);
        // Dictionary.Add throws ArgumentException if the base has already added a key with one of
        // these names.
        dict.Add("Start", Start);
        dict.Add("End", End);
        dict.Add("Second", Second);
        dict.Add("Textstart", Textstart);
        dict.Add("Textend", Textend);
        return dict;
    }

    #endregion

}

/// <summary>
/// 三点角度标注数据
/// </summary>
public class Point3AngularData : DimData
{

    /// <summary> 
    /// 角度点一
    /// </summary>
    public Vector2 XLine1Point;

    /// <summary>
    /// 角度点二
    /// </summary>
    public Vector2 XLine2Point;

    /// <summary>
    /// 角度点三
    /// </summary>
    public Vector2 ArcPoint;

    /// <summary>
    /// 中心点
    /// </summary>
    public Vector2 CenterPoint;

    /// <summary>
    /// 构造函数
    /// </summary>
    public Point3AngularData()
    {
    }

    /// <summary>
    /// 克隆函数
    /// </summary>
    /// <returns></returns>
    public Point3AngularData Clone()
    {
        // Every point, the text location included, is cloned, so transforming the copy does not
        // touch this instance's points.
        Point3AngularData retData = new Point3AngularData()
        {
            XLine1Point = this.XLine1Point.Clone(),
            XLine2Point = this.XLine2Point.Clone(),
            ArcPoint = this.ArcPoint.Clone(),
            CenterPoint = this.CenterPoint.Clone(),
            TextLocation = this.TextLocation.Clone()
        };

        return retData;
    }

    /// <summary>
    /// Shifts all five points, the text location included, by vec through each point's Add.
    /// </summary>
    public void Translate(Vector2 vec)
    {
        XLine1Point.Add(vec);
        XLine2Point.Add(vec);
        ArcPoint.Add(vec);
        CenterPoint.Add(vec);
        TextLocation.Add(vec);
    }

    public void Scale(double scaleFactor, Matrix3 matrix3)
    {
        // Applies matrix3 to the three angle points, the center and the text location alike.
        XLine1Point.ApplyMatrix3(matrix3);
        XLine2Point.ApplyMatrix3(matrix3);
        ArcPoint.ApplyMatrix3(matrix3);
        CenterPoint.ApplyMatrix3(matrix3);

        TextLocation.ApplyMatrix3(matrix3);
    }

    public void Rotate(Vector2 basePoint, double rotateAngle)
    {
        // Builds one rotation matrix about basePoint, with the angle in radians, and applies it to
        // all five points.
        var matRotate = Matrix3.RotateInRadian(rotateAngle, basePoint);
        XLine1Point.ApplyMatrix3(matRotate);
        XLine2Point.ApplyMatrix3(matRotate);
        ArcPoint.ApplyMatrix3(matRotate);
        CenterPoint.ApplyMatrix3(matRotate);
        TextLocation.ApplyMatrix3(matRotate);
    }

    public void Mirror(Vector2 axisStart, Vector2 axisEnd)
    {
        // Reflects all five points across the line through axisStart and axisEnd.
        var matMirror = Matrix3.GetMirror(axisStart, axisEnd);
        XLine1Point.ApplyMatrix3(matMirror);
        XLine2Point.ApplyMatrix3(matMirror);
        ArcPoint.ApplyMatrix3(matMirror);
        CenterPoint.ApplyMatrix3(matMirror);
        TextLocation.ApplyMatrix3(matMirror);
    }


}
