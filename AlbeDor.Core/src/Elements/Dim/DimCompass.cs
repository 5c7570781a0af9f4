/*
 * Draws a compass annotation: a circle, a diameter along a direction given in whole degrees, and a
 * child text label placed beyond the circle along that direction. Drawing sizes are multiplied by
 * DimScale, so the default Radius of 12 at scale 100 gives a circle of radius 1200. DimScale,
 * Angle, Radius and Location go through SetProps; each change recomputes the label position and
 * resets the bounding box, and layer changes are passed on to the label. Constructors, Copy and
 * FromDictionary assign backing fields directly, which skips notifications and lets a stored label
 * position be kept.
 */
using AlbeDor.Core.Elements.Dim;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Core.Enums;
using System.Linq;

namespace AlbeDor.Core.Elements.Dim;

/// <summary>
/// 指北针标注
/// </summary>
public class DimCompass : LcElement
{
    /// <summary>
    /// Multiplier applied to the radius and the label offset; the default is 100.
    /// </summary>
    private int dimScale; // 绘制指北针时使用图纸单位 dimScale 倍
    public const int PN_DimScale = 10100;
    public LcText DimText;
    public string TextString { get { return DimText.TextString; } set { DimText.TextString = value; } }
    public string TextStyle { get { return DimText.TextStyleName; } set { DimText.TextStyleName = value; } }
    public string TextColor { get { return DimText.Color; } set { DimText.Color = value; } }
    public double TextHeight
    {
        get {return DimText.Height; }
        set {
                DimText.Height = value;
                // The label sits at Location + Dir*(Radius + TextHeight/2 + 2.5)*DimScale; with
                // Radius 12, height 5 and scale 100 it lies (12+2.5+2.5)*100 = 1700 units from the
                // centre.
                DimText.Location = Location + Dir * (Radius+TextHeight / 2 + 2.5) * DimScale;
            }
    }

    private int angle;
    public const int PN_Angle = 10101;

    private double radius;
    public const int PN_Radius = 10102;

    private Vector2 location;
    public const int PN_Location = 10103;

    /// <summary>
    /// Unit vector for Angle, converted from degrees to radians on each read.
    /// </summary>
    public Vector2 Dir { get { return new Vector2().SetFromAngle(MathEx.DegreeToRadian(Angle)); } }

    public int DimScale { 
        get { return dimScale; } 
        set { SetProps([(PN_DimScale, value)]); } 
    }
     
    public int Angle { 
        get { return angle; } 
        set { SetProps([(PN_Angle, value)]); } 
    }

    public double Radius { 
        get { return radius; }
        set { SetProps([(PN_Radius, value)]); } 
    }

    public Vector2 Location {
        get { return location;}
        set { SetProps([(PN_Location, value)]); }
    }

    public DimCompass()
    {
        this.Type = BuiltinElementType.DimCompass;
        DimText = new LcText();
        DimText.Parent = this;
        this.TextString = "北";
        this.TextStyle = "Standard";
        this.TextColor = ValueFrom.ColorList["白"];
        this.DimText.Height = 5;
        this.DimText.AlignmentMode = Alignment.Middle;
        // Defaults go to fields rather than properties, so construction raises no change
        // notifications.
        this.dimScale = 100;
        this.radius = 12;
        this.Layer = "DIM_SYMB";
    }

    public DimCompass(Vector2 location, int angle) : this()
    {
        this.location = location;
        this.angle = angle;
        // The placement needs location and angle assigned first; it uses the height of 5 set by
        // the default constructor.
        DimText.Location = Location + Dir * (Radius + TextHeight / 2 + 2.5) * DimScale;
    }

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="document"></param>
    public override void Initilize(LcDocument document)
    {
        // The label gets the same document but is not itself initialized here.
        base.Initilize(document);
        DimText.Document = document;
    }

    /// <summary>
    /// 克隆
    /// </summary>
    /// <returns></returns>
    public override LcElement Clone()
    {
        // Creates the instance directly, then copies into it and initializes it with this
        // element's document.
        var dimCompass = new DimCompass();
        dimCompass.Copy(this);
        dimCompass.Initilize(this.Document);
        return dimCompass;
    }

    /// <summary>
    /// 复制
    /// </summary>
    /// <param name="src"></param>
    public override void Copy(LcElement src)
    {
        base.Copy(src);
        DimCompass dimCompass = src as DimCompass;
        this.TextString = dimCompass.TextString;
        this.TextStyle = dimCompass.TextStyle;
        this.TextColor = dimCompass.TextColor;
        // Set on DimText directly; the label position is copied from the source once the fields
        // below are assigned.
        this.DimText.Height = dimCompass.TextHeight;
        // Backing fields are used to avoid SetProp, which would raise notifications and recompute
        // the label position.
        this.dimScale = dimCompass.DimScale;
        this.radius = dimCompass.Radius;
        this.location = dimCompass.Location.Clone();
        this.angle = dimCompass.Angle;
        this.DimText.Location = dimCompass.DimText.Location.Clone();
    }

    /// <summary>
    /// 获取构成图元的所有曲线
    /// </summary>
    /// <returns></returns>
    public override Curve2d[] GetCurves()
    {
        // Both the circle and the diameter are scaled by DimScale; the line runs from Location +
        // Dir*R*scale to Location - Dir*R*scale.
        var curves = new List<Curve2d>()
        {
            new Circle2d(this.Location, this.Radius * DimScale),
            new Line2d(this.Location + Dir * Radius * DimScale , this.Location - Dir * Radius * DimScale)
        };
        return curves.ToArray();
    }

    /// <summary>
    /// 获取包围盒
    /// </summary>
    /// <returns></returns>
    public override Box2 GetBoundingBox()
    {
        Box2 box = new Box2();
        // The box covers the scaled circle and the label.
        box.Union(new Box2().SetFromPoints(Location).ExpandByScalar(Radius * DimScale));
        box.Union(this.DimText.BoundingBox);
        return box;
    }

    public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
    {
        Box2 box = this.BoundingBox;
        if (!box.IntersectsBox(testPoly.BoundingBox))
            return false;
        // After the early rejection, all four corners of this element's bounding box must lie
        // inside the polygon.
        Vector2[] pts = [box.LeftTop, box.LeftBottom, box.RightBottom, box.RightTop];

        return Polygon2d.ContainPolygon(testPoly.Points, pts);
    }

    public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
    {
        if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            return false;

        // Tests the circle and the diameter first, then the label.
        var curves = this.GetCurves().ToList();
        if (Intersect2d.IsPolygonWithCurves(testPoly.Points, curves))
            return true;
        if (DimText.IntersectWithBox(testPoly, intersectChildren))
            return true;
        return false;
    }

    public override void Translate(double dx, double dy)
    {
        // Goes through the Location setter, so the label moves to its computed position rather
        // than by the same delta, which discards any custom placement.
        Location += new Vector2(dx, dy);
    }

    protected override object GetProp(int propId)
    {
        var res = base.GetProp(propId);
        if (res != null)
            return res;
        switch (propId)
        {
            case PN_DimScale: return DimScale;
            case PN_Angle: return Angle;
            case PN_Radius: return Radius;
            case PN_Location: return Location;
        }
        return res;
    }
    protected override bool SetProp(int propId, object propVal)
    {
        // Every case follows the same steps: notify before, store, notify after with the old
        // value, recompute the label position from the new values, then reset the bounding box.
        // Ids the base handles skip the switch.
        if (!base.SetProp(propId, propVal))
        {
            switch (propId)
            {
                case PN_DimScale:
                    OnPropertyChangedBefore(nameof(DimScale), DimScale, propVal);
                    int scale = this.DimScale;
                    // DimScale and Angle unbox propVal as int and Radius as double; a boxed value
                    // of any other numeric type throws InvalidCastException.
                    this.dimScale = (int)propVal;
                    OnPropertyChangedAfter(nameof(DimScale), scale, DimScale);
                    DimText.Location = Location + Dir * (Radius + TextHeight / 2 + 2.5) * DimScale;
                    ResetBoundingBox();
                    break;
                case PN_Angle:
                    OnPropertyChangedBefore(nameof(Angle), Angle, propVal);
                    int angleData = this.Angle;
                    this.angle = (int)propVal;
                    OnPropertyChangedAfter(nameof(Angle), angleData, Angle);
                    DimText.Location = Location + Dir * (Radius + TextHeight / 2 + 2.5) * DimScale;
                    ResetBoundingBox();
                    break;
                case PN_Radius:
                    OnPropertyChangedBefore(nameof(Radius), Radius, propVal);
                    double radiusData = this.Radius;
                    this.radius = (double)propVal;
                    OnPropertyChangedAfter(nameof(Radius), radiusData, Radius);
                    DimText.Location = Location + Dir * (Radius + TextHeight / 2 + 2.5) * DimScale;
                    ResetBoundingBox();
                    break;
                case PN_Location:
                    OnPropertyChangedBefore(nameof(Location), Location, propVal);
                    Vector2 data = Location;
                    this.location = propVal as Vector2;
                    OnPropertyChangedAfter(nameof(Location), data, Location);
                    DimText.Location = Location + Dir * (Radius + TextHeight / 2 + 2.5) * DimScale;
                    ResetBoundingBox();
                    break;
                default:
                    return false;
            }
        }
        // Runs after the base class has applied the layer, so the label follows it.
        if (propId == PN_Layer && DimText != null)
            DimText.Layer = Layer;

        return true;
    }

    /// <summary>
    /// 转成字典
    /// </summary>
    /// <param name="dict"></param>
    /// <returns></returns>
    public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
    {
        dict = base.ToDictionary(dict);
        dict.Add("DimScale", DimScale);
        dict.Add("TextString", TextString);
        dict.Add("TextStyle", TextStyle);
        dict.Add("TextColor", TextColor);
        dict.Add("TextHeight", TextHeight);
        dict.Add("Angle", Angle);
        dict.Add("Radius", Radius);
        dict.Add("Location", Location);
        // The label position is saved so a custom placement survives a round trip.
        dict.Add("TextLocation", DimText.Location);
        return dict;
    }

    /// <summary>
    /// 从字段转换
    /// </summary>
    /// <param name="props"></param>
    public override void FromDictionary(Dictionary<string, PropertyObject> props)
    {
        base.FromDictionary(props);
        TextString = props.GetString("TextString");
        TextStyle = props.GetString("TextStyle");
        TextColor = props.GetString("TextColor");
        // Fields are restored directly and the label position is set last, so the saved placement
        // is not overwritten by the computed one.
        DimText.Height = props.GetDouble("TextHeight");
        this.dimScale = props.GetInt("DimScale"); 
        this.radius = props.GetDouble("Radius");
        this.location = props.GetVector2("Location");
        this.angle = props.GetInt("Angle");
        DimText.Location = props.GetVector2("TextLocation");
    }
}
