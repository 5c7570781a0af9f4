/*
 * Models block arrays as groups of child elements placed relative to a base point. LcArray keeps a
 * template block and a base point. It forwards bounding box, hit tests and translation to its
 * children and moves the base point with them, which lets MoveTo aim at an absolute position.
 * LcArrayPolar adds a centre, a count and a per-step angle in degrees. Its Set method updates
 * these with change notifications, then rebuilds the children as block references rotated around
 * the centre. Clone creates the copy through the document, copies state into it, then initializes
 * it.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements.Basic;

/// <summary>
/// 阵列
/// </summary>
public class LcArray : LcGroup
{

    public Vector2 BasePoint { get; set; }

    public LcArray()
    {
        BaseLcBlock = new LcBlock();
        this.Type = BuiltinElementType.Arrays;
    }
    public LcBlock BaseLcBlock { get; set; }

    /// <summary>
    /// Unions each child's box into an initially empty box, so an array with no children yields
    /// Box2.Empty.
    /// </summary>
    public override Box2 GetBoundingBox()
    {
        var rec = Box2.Empty;
        foreach (var item in Elements)
        {
            rec.Union(item.GetBoundingBox());
        }
        return rec;
    }



    /// <summary>
    /// Returns true as soon as any child touches the polygon; an array with no children returns
    /// false.
    /// </summary>
    public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
    {
        foreach (var element in Elements)
        {
            if (element.IntersectWithBox(testPoly))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rejects early when the cached bounding boxes do not overlap, then requires every child to be
    /// inside; a single child outside returns false.
    /// </summary>
    public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
    {
        var rec = BoundingBox;
        if (!rec.IntersectsBox(testPoly.BoundingBox))
            return false;
        foreach (var element in Elements)
        {
            if (!element.IncludedByBox(testPoly))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Shifts every child and the base point by the same delta, marks the element changed and drops
    /// the cached box so it is recomputed from the moved children.
    /// </summary>
    public override void Translate(double dx, double dy)
    {
        foreach (var element in Elements)
        {
            element.Translate(dx, dy);
        }
        BasePoint = new Vector2(BasePoint.X + dx, BasePoint.Y + dy);
        DirtyType = DirtyType.Change;
        ResetBoundingBox();
    }

    public override void Move(Vector2 startPoint, Vector2 endPoint)
    {
        double dx = endPoint.X - startPoint.X;
        double dy = endPoint.Y - startPoint.Y;
        Translate(dx, dy);
    }

    public override void Scale(Vector2 basePoint, double scaleRatio)
    {
    }

    public override void Scale(double scaleRatio, Matrix3 matrix3)
    {

    }


    public override void Scale(Vector2 basePoint, Vector2 scaleVector)
    {
    }

    public override void Rotate(Vector2 basePoint, double rotateAngle)
    {
    }

    public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
    {
    }

    public void MoveTo(Vector2 pos)
    {
        MoveTo(pos.X, pos.Y);
    }
    /// <summary>
    /// Turns an absolute target for the base point into a delta; for example BasePoint (10,5) with
    /// target (12,8) translates everything by (2,3).
    /// </summary>
    public void MoveTo(double x, double y)
    {
        double dx = x - BasePoint.X;
        double dy = y - BasePoint.Y;
        Translate(dx, dy);
    }

    /// <summary>
    /// Copy runs before Initilize, so the new instance is bound to the document with its state
    /// already in place.
    /// </summary>
    public override LcElement Clone()
    {
        var lcArray = Document.CreateObject<LcArray>();
        lcArray.Copy(this);
        lcArray.Initilize(Document);
        return lcArray;
    }
    /// <summary>
    /// Clones the template block and the base point so the copy does not share them with the
    /// source.
    /// </summary>
    public override void Copy(LcElement src)
    {
        base.Copy(src);
        LcArray lcArray = src as LcArray;
        BaseLcBlock = lcArray.BaseLcBlock.Clone();
        BasePoint = lcArray.BasePoint.Clone();
    }







    public override void FromDictionary(Dictionary<string, PropertyObject> props)
    {
        base.FromDictionary(props);

        if (props.ContainsKey("BasePoint"))
        {
            BasePoint = props.GetVector2("BasePoint");
        }

    }

    /// <summary>
    /// BaseLcBlock and BasePoint are written only when they are non-null.
    /// </summary>
    public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
    {
        dict = base.ToDictionary(dict);

        if (BaseLcBlock != null)
            dict.Add("BaseLcBlock", BaseLcBlock);
        if (BasePoint != null)
            dict.Add("BasePoint", BasePoint);
        return dict;
    }
}

/// <summary>
/// 路径阵列
/// </summary>
public class LcArrayPath : LcArray
{

    public LcArrayPath() : base()
    {

    }
}

/// <summary>
/// 环形阵列
/// </summary>
public class LcArrayPolar : LcArray
{
    public int PolarNumber { get; set; }

    /// <summary>
    /// Step between consecutive instances, in degrees; it is converted to radians wherever a
    /// rotation is computed.
    /// </summary>
    public double PolarUnitAngle { get; set; }

    /// <summary>
    /// Total sweep; for example 6 instances at 60 degrees give 360.
    /// </summary>
    public double PolarAngle { get { return PolarUnitAngle * PolarNumber; } }
    public Vector2 CenterPoint { get; set; }

    /// <summary>
    /// Position of the second instance, that is, the base point rotated one unit angle around the
    /// centre.
    /// </summary>
    public Vector2 PolarEndPoint
    {
        get
        {
            Vector2 vector = BasePoint.Clone();
            return vector.RotateAround(CenterPoint, PolarUnitAngle * Math.PI / 180);
        }
    }

    /// <summary>
    /// The angle works out to PolarUnitAngle*(PolarNumber-1), which is the position of the last
    /// instance; with 6 steps of 60 degrees that is 360*5/6 = 300 degrees.
    /// </summary>
    public Vector2 EndPoint
    {
        get
        {
            Vector2 vector = BasePoint.Clone();
            return vector.RotateAround(CenterPoint, PolarAngle * Math.PI / 180 * (PolarNumber - 1) / PolarNumber);
        }
    }

    public LcArrayPolar() : base()
    {
        this.Type = BuiltinElementType.ArrayPolar;
    }
    /// <summary>
    /// Assigns values directly, without change notifications, and builds no children; call Set or
    /// ResAllElements to generate them.
    /// </summary>
    public LcArrayPolar(LcBlock lcBlock, Vector2 BasePoint, int polarNumber, double polarUnitAngle, Vector2 centerPoint) : this()
    {
        BaseLcBlock = lcBlock;
        this.BasePoint = BasePoint;
        PolarNumber = polarNumber;
        PolarUnitAngle = polarUnitAngle;
        CenterPoint = centerPoint;
    }

    /// <summary>
    /// Discards the existing children and regenerates them from the current polar values.
    /// </summary>
    public void ResAllElements()
    {
        this.Elements.Clear();
        CreateArrayPolarAlElements();
    }

    /// <summary>
    /// Each argument that is supplied and differs from the current value is assigned between before
    /// and after notifications, with the old value captured first. A null argument leaves its value
    /// untouched. The children are rebuilt at the end even when nothing changed.
    /// </summary>
    public void Set(Vector2 basePoint = null, int? polarNumber = null, double? polarUnitAngle = null, Vector2 centerPoint = null)
    {
        if (basePoint != null && basePoint != BasePoint)
        {
            OnPropertyChangedBefore(nameof(BasePoint), BasePoint, basePoint);
            var basePointOld = this.BasePoint;
            this.BasePoint = basePoint;
            OnPropertyChangedAfter(nameof(BasePoint), basePointOld, this.BasePoint);
        }
        if (polarNumber != null && (int)polarNumber != PolarNumber)
        {
            OnPropertyChangedBefore(nameof(PolarNumber), PolarNumber, polarNumber);
            var polarNumberOld = this.PolarNumber;
            this.PolarNumber = (int)polarNumber;
            OnPropertyChangedAfter(nameof(PolarNumber), polarNumberOld, this.PolarNumber);
        }

        if (polarUnitAngle != null && polarUnitAngle != PolarUnitAngle)
        {
            OnPropertyChangedBefore(nameof(PolarUnitAngle), PolarUnitAngle, polarUnitAngle);
            var polarUnitAngleOld = this.PolarUnitAngle;
            this.PolarUnitAngle = (double)polarUnitAngle;
            OnPropertyChangedAfter(nameof(PolarUnitAngle), polarUnitAngleOld, this.PolarUnitAngle);
        }

        if (centerPoint != null && centerPoint != CenterPoint)
        {
            OnPropertyChangedBefore(nameof(CenterPoint), CenterPoint, centerPoint);
            var centerPointOld = this.CenterPoint;
            this.CenterPoint = centerPoint;
            OnPropertyChangedAfter(nameof(CenterPoint), centerPointOld, this.CenterPoint);
        }
        ResAllElements();
    }

    public override LcElement Clone()
    {
        var lcArrayPolar = Document.CreateObject<LcArrayPolar>();
        lcArrayPolar.Copy(this);
        lcArrayPolar.Initilize(Document);
        return lcArrayPolar;
    }

    /// <summary>
    /// base.Copy handles the template block and the base point; the centre is cloned so the two
    /// arrays do not share it.
    /// </summary>
    public override void Copy(LcElement src)
    {
        base.Copy(src);
        LcArrayPolar lcArray = src as LcArrayPolar;
        PolarNumber = lcArray.PolarNumber;
        PolarUnitAngle = lcArray.PolarUnitAngle;
        CenterPoint = lcArray.CenterPoint.Clone();
    }

    /// <summary>
    /// Moves the centre along with the children and the base point, so the arrangement keeps its
    /// relation to it; a null centre stays null.
    /// </summary>
    public override void Translate(double dx, double dy)
    {
        base.Translate(dx, dy);
        if (CenterPoint != null)
            CenterPoint = new Vector2(CenterPoint.X + dx, CenterPoint.Y + dy);
    }
    /// <summary>
    /// Creates one block reference per step, all sharing BaseLcBlock. Instance n sits at the base
    /// point rotated n*PolarUnitAngle degrees about the centre. With base (1,0), centre (0,0) and 4
    /// steps of 90 degrees, the insert points are (1,0), (0,1), (-1,0) and (0,-1). A count of zero
    /// or less creates no instances.
    /// </summary>
    private void CreateArrayPolarAlElements()
    {
        for (int n = 0; n < PolarNumber; n++)
        {
            LcBlockRef lcBlockRef = new LcBlockRef(BaseLcBlock);

            lcBlockRef.Initilize(Document);
            Vector2 vector = BasePoint.Clone();
            lcBlockRef.InsertPoint = vector.RotateAround(CenterPoint, n * PolarUnitAngle * Math.PI / 180);
            Elements.Add(lcBlockRef);
        }
    }

    public override void FromDictionary(Dictionary<string, PropertyObject> props)
    {
        base.FromDictionary(props);

        if (props.ContainsKey("PolarNumber"))
            this.PolarNumber = props.GetInt("PolarNumber");
        if (props.ContainsKey("PolarUnitAngle"))
            this.PolarUnitAngle = props.GetDouble("PolarUnitAngle");
        if (props.ContainsKey("CenterPoint"))
            this.CenterPoint = props.GetVector2("CenterPoint");
    }
    /// <summary>
    /// A zero count, a zero angle and a null centre are omitted; FromDictionary then leaves those
    /// properties at their current values.
    /// </summary>
    public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
    {
        dict = base.ToDictionary(dict);

        if (PolarNumber != 0)
            dict.Add("PolarNumber", PolarNumber);
        if (PolarUnitAngle != 0)
            dict.Add("PolarUnitAngle", PolarUnitAngle);
        if (CenterPoint != null)
            dict.Add("CenterPoint", CenterPoint);
        return dict;
    }
}
