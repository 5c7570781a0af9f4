/*
 * Models a leader dimension. LeaderData holds the geometry: a list of start points, each joined by
 * a segment to a shared bend point, then one segment from the bend point to the text base point.
 * DimLeader wraps that data and places two child texts, one above and one below the base point.
 * The translate, mirror, rotate, scale and matrix operations all change a clone of LeaderData and
 * assign it back through the LeaderData setter. That setter goes through SetProps and SetProp,
 * which raise the before and after change events and reset the bounding box, and then realigns and
 * repositions both texts. The per-point properties use their own property ids but read and write
 * the same LeaderData instance, so leaderData must exist before any of them is set.
 */
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Core.Enums;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Plain geometry container with no change notification; DimLeader never edits its stored
    /// instance in place during a transform, only a clone of it.
    /// </summary>
    public class LeaderData
    {
        /// <summary>
        /// 多个引线标注起始点
        /// </summary>
        public List<Vector2> DimPoints;

        /// <summary>
        /// 引线第二段的终点
        /// </summary>
        public Vector2 LeaderLinePoint;

        /// <summary>
        /// 引线第三段的终点
        /// </summary>
        public Vector2 TextBaseLinePoint;

        public LeaderData()
        {

        }

        /// <summary>
        /// Builds a new instance from the Clone of every start point and of both end points;
        /// DimPoints must not be null, since Select throws ArgumentNullException on a null source.
        /// </summary>
        public LeaderData Clone()
        {
           return new LeaderData()
            {
                DimPoints = DimPoints.Select(delegate (Vector2 v){ return v.Clone(); }).ToList(),
                LeaderLinePoint = LeaderLinePoint.Clone(),
                TextBaseLinePoint = TextBaseLinePoint.Clone()
            };
        }
        /// <summary>
        /// Replaces DimPoints with a new list made of the results of Add, and replaces both end
        /// points with the results of the + operator.
        /// </summary>
        public void Translate(Vector2 vec)
        {
            DimPoints = DimPoints.Select(delegate (Vector2 point) { return point.Add(vec); }).ToList();
            LeaderLinePoint = LeaderLinePoint + vec;
            TextBaseLinePoint = TextBaseLinePoint + vec;
        }

        /// <summary>
        /// The scaling comes entirely from matrix3, which already carries the base point and factor
        /// it was built with.
        /// </summary>
        public void Scale(double scaleFactor , Matrix3 matrix3)
        {
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            // The list that ToList builds is not kept; ToList only forces the lazy Select to run,
            // and without it ApplyMatrix3 would never be called on any point.
            DimPoints.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
        }

        /// <summary>
        /// Builds one rotation matrix about basePoint and applies it to the bend point, the text
        /// base point and every start point.
        /// </summary>
        public void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var matrix3  = Matrix3.RotateInRadian(rotateAngle , basePoint);
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
        }

        /// <summary>
        /// Builds one reflection matrix from the two axis points and applies it to all the points
        /// in the same way as Rotate.
        /// </summary>
        public void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var matrix3 = Matrix3.GetMirror(axisStart, axisEnd);
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
        }
        /// <summary>
        /// Returns this so the caller can chain it onto Clone, as DimLeader.ApplyMatrix does.
        /// </summary>
        public LeaderData ApplyMatrix(Matrix3 matrix3)
        {
            LeaderLinePoint.ApplyMatrix3(matrix3);
            TextBaseLinePoint.ApplyMatrix3(matrix3);
            DimPoints.Select(dimPoint => dimPoint.ApplyMatrix3(matrix3)).ToList();
            return this;
        }
    }
    public class DimLeader : LcElement
    {
        /// <summary>
        /// Backing store read by the LeaderData getter and replaced only in SetProp, so assigning
        /// this field directly raises no change events.
        /// </summary>
        LeaderData leaderData;
        public const int PN_LeaderData = 10100;
        /// <summary>
        /// 引线数据
        /// </summary>
        public LeaderData LeaderData { 
            get { return leaderData; }
            // The alignment and text positions are recomputed here because every transform in this
            // class ends by assigning this property.
            set
            {
                SetProps((PN_LeaderData, value));
                // OffsetXDir is +1 when the text base point lies to the right of the bend point
                // and -1 when it lies to the left, so the texts are anchored on their right or
                // left corner to suit.
                if (OffsetXDir > 0)
                {
                    SupText.AlignmentMode = Alignment.TopRight;
                    SubText.AlignmentMode = Alignment.TopRight;
                }
                else
                {
                    SupText.AlignmentMode = Alignment.TopLeft;
                    SubText.AlignmentMode = Alignment.TopLeft;
                }
                // With the defaults (offset 0.3, height 3.5, scale 100), the upper text sits (0.3
                // + 3.5) × 100 = 380 units above the base point and the lower text sits 0.3 × 100
                // = 30 units below it.
                SupText.Location = TextBaseLinePoint + (TextOffset + TextHeight) * DimScale * Vector2.UnitY;
                SubText.Location = TextBaseLinePoint + TextOffset * DimScale * -Vector2.UnitY;
            }
        }

        /// <summary>
        /// 多个引线标注起始点
        /// </summary>     
        public const int PN_DimPoints = 10101;
        /// <summary>
        /// Reads and writes the list held by the current LeaderData, so it must not be used before
        /// leaderData is assigned.
        /// </summary>
        public List<Vector2> DimPoints { 
            get { return LeaderData.DimPoints; }
            set { SetProps((PN_DimPoints, value)); }
        }

        public const int PN_LeaderLinePoint = 10102;
        /// <summary>
        /// 引线第二段的终点
        /// </summary>
        public Vector2 LeaderLinePoint { 
            get { return LeaderData.LeaderLinePoint; }
            set { SetProps((PN_LeaderLinePoint, value)); }
        }

        public const int PN_TextBaseLinePoint = 10103;        
        /// <summary>
        /// 引线第三段的终点
        /// </summary>
        public Vector2 TextBaseLinePoint { 
            get { return LeaderData.TextBaseLinePoint; }
            set
            {
                // The texts are placed after SetProps so that OffsetXDir and the Location sums
                // read the new base point.
                SetProps((PN_TextBaseLinePoint, value));
                if (OffsetXDir > 0)
                {
                    SupText.AlignmentMode = Alignment.TopRight;
                    SubText.AlignmentMode = Alignment.TopRight;
                }
                else
                {
                    SupText.AlignmentMode = Alignment.TopLeft;
                    SubText.AlignmentMode = Alignment.TopLeft;
                }
                SupText.Location = TextBaseLinePoint + (TextOffset + TextHeight) * DimScale * Vector2.UnitY;
                SubText.Location = TextBaseLinePoint + TextOffset * DimScale * -Vector2.UnitY;
            }
        }

        public LcText SupText;
        /// <summary>
        /// The getter reads only SupText; the setter writes both texts so their heights stay the
        /// same.
        /// </summary>
        public double TextHeight
        {
            get { return SupText.Height; }
            set { 
                SupText.Height = value;
                SubText.Height = value;
            }
        }

        public string TextStyle
        {
            get { return SupText.TextStyleName; }
            set
            {
                SupText.TextStyleName = value;
                SubText.TextStyleName = value;
            }
        }
        public string SupTextString
        {
            get { return SupText.TextString; }
            set
            {
                SupText.TextString = value;
            }
        }

        public LcText SubText;
        public string SubTextString
        {
            get { return SubText.TextString; }
            set
            {
                SubText.TextString = value;
            }
        }

        public string TextColor
        {
            get { return SupText.Color; }
            set
            {
                SupText.Color = value;
                SubText.Color = value;
            }
        }

        double textOffset;
        public const int PN_TextOffset = 10104;
        /// <summary>
        /// The setter repositions both texts because the offset enters both Location sums, scaled
        /// by DimScale.
        /// </summary>
        public double TextOffset { 
            get { return textOffset;  }
            set { 
                SetProps((PN_TextOffset, value));
                SupText.Location = TextBaseLinePoint + (TextOffset + TextHeight) * DimScale * Vector2.UnitY;
                SubText.Location = TextBaseLinePoint + TextOffset * DimScale * -Vector2.UnitY;
            }
        }

        string arrowStyle;
        public const int PN_ArrowStyle = 10105;
        public string ArrowStyle { 
            get { return arrowStyle; }
            set { SetProps((PN_ArrowStyle, value)); }
        }

        double arrowSize;
        public const int PN_ArrowSize = 10106;
        public double ArrowSize { 
            get { return arrowSize; }
            set { SetProps((PN_ArrowSize, value)); }
        }

        int dimScale;
        public const int PN_DimScale = 10107;
        /// <summary>
        /// Changing the scale also moves the text base point by value / old DimScale about the bend
        /// point. For example, going from 100 to 50 gives a ratio of 0.5, so a base point 200 units
        /// right of the bend point ends up 100 units right of it.
        /// </summary>
        public int DimScale
        {
            get { return dimScale; }
            set
            {
                // 全局的比例，例图纸比例为1：100，那么DimScale就是100
                var ratio = (double)value / DimScale;
                SetProps((PN_DimScale, value));
                var matrix3 = Matrix3.GetScale(LeaderLinePoint, ratio);
                // Assigning through the TextBaseLinePoint setter raises its change events and
                // realigns the texts.
                TextBaseLinePoint = TextBaseLinePoint.Clone().ApplyMatrix3(matrix3);
                SupText.Location = TextBaseLinePoint + (TextOffset + TextHeight) * DimScale * Vector2.UnitY;
                SubText.Location = TextBaseLinePoint + TextOffset * DimScale * -Vector2.UnitY;
            }
        }

        bool isHideLeader;
        public const int PN_IsHideLeader = 10108;
        public bool IsHideLeader
        {
            get { return isHideLeader; }
            set
            {
                SetProps((PN_IsHideLeader, value));
            }
        }

        public double OffsetXDir
        {
            // Evaluates |dx| / dx, which gives 1 or -1. When the two points share an X, this is
            // 0/0, which gives NaN in double arithmetic; NaN > 0 is false, so callers fall back to
            // left alignment.
            get { return Math.Abs(TextBaseLinePoint.X - LeaderLinePoint.X) / (TextBaseLinePoint.X - LeaderLinePoint.X); }
        }

        /// <summary>
        /// The order of steps matters here. leaderData has to exist before DimPoints is set, and
        /// both texts have to exist before the text properties forward to them.
        /// </summary>
        public DimLeader() 
        {
            Type = BuiltinElementType.DimLeader;
            leaderData = new LeaderData();
            DimPoints = new List<Vector2>();
            SupText = new LcText();
            SubText = new LcText();
            SupText.Parent = this;
            SubText.Parent = this;
            
            SupTextString = "1";
            SubTextString = "1";
            TextHeight = 3.5;
            TextStyle = "Standard";
            TextColor = ValueFrom.ColorList["白"];

            // textOffset and dimScale are set through their fields because their setters would
            // position the texts from TextBaseLinePoint, which is still null at this point, and
            // the DimScale setter would also divide by the old scale of 0.
            textOffset = 0.3;
            ArrowStyle = "点";
            ArrowSize = 3;
            dimScale = 100;
            Layer = "DIM_LEAD";
        }

        /// <summary>
        /// The points are assigned in order, with LeaderLinePoint before TextBaseLinePoint, because
        /// the TextBaseLinePoint setter reads LeaderLinePoint through OffsetXDir.
        /// </summary>
        public DimLeader(List<Vector2> points, Vector2 leaderLinePoint, Vector2 textBaseLinePoint) : this()
        {
            DimPoints = points;
            LeaderLinePoint = leaderLinePoint;
            TextBaseLinePoint = textBaseLinePoint;
        }
        /// <summary>
        /// Always returns a new, empty list.
        /// </summary>
        public List<LcText> CreateTexts()
        {
            return new List<LcText>();
        }

        /// <summary>
        /// The child texts are not registered as elements themselves, so the document is passed on
        /// to them here.
        /// </summary>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
            SupText.Document = document;
            SubText.Document = document;
        }
        public override LcElement Clone()
        {
            var result = new DimLeader();
            result.Copy(this);
            // Initilize runs after Copy so that the document reaches both texts of the copy.
            result.Initilize(Document);
            return result;
        }
        /// <summary>
        /// If src is not a DimLeader, lis is null and the first access through it throws.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var lis = src as DimLeader;
            // 使用Setter
            LeaderData = lis.LeaderData.Clone();
            TextHeight = lis.TextHeight;
            TextStyle = lis.TextStyle;
            SubTextString = lis.SubTextString;
            SupTextString = lis.SupTextString;
            TextColor = lis.TextColor;
            TextOffset = lis.TextOffset;
            ArrowStyle = lis.ArrowStyle;
            ArrowSize = lis.ArrowSize;
            // The field is set directly because the copied TextBaseLinePoint already matches the
            // source DimScale and must not be rescaled.
            dimScale = lis.DimScale;
            IsHideLeader = lis.IsHideLeader;
            // The source's alignment and text locations are copied last, so they override whatever
            // the setters computed above.
            SupText.AlignmentMode = lis.SupText.AlignmentMode;
            SubText.AlignmentMode = lis.SubText.AlignmentMode;
            SupText.Location = lis.SupText.Location.Clone();
            SubText.Location = lis.SubText.Location.Clone();
        }
        /// <summary>
        /// The matrix is applied to a clone, so the old LeaderData object passed to the change
        /// events still holds the previous geometry.
        /// </summary>
        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            LeaderData = LeaderData.Clone().ApplyMatrix(matrix);
            return this;
        }
        /// <summary>
        /// Returns one line for each start point plus the final segment; two start points, for
        /// example, give three lines. IsHideLeader does not affect the result.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            var result = new List<Curve2d>();
            foreach (var item in DimPoints)
            {
                result.Add(new Line2d(item, LeaderLinePoint));
                
            }
            result.Add(new Line2d(LeaderLinePoint, TextBaseLinePoint));
  
            return result.ToArray();

        }
        /// <summary>
        /// Combines the start points, the two end points and both text boxes into one box.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            Box2 result = new Box2();
            result.Union(new Box2().SetFromPoints(DimPoints)); 
            result.Union(new Box2().SetFromPoints(new Vector2[] { LeaderLinePoint, TextBaseLinePoint}));            
            result.Union(SupText.BoundingBox).Union(SubText.BoundingBox);
            return result;
        }
        /// <summary>
        /// After a quick bounding-box rejection, the element counts as included only when all four
        /// corners of its own bounding box lie inside testPoly.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var box = BoundingBox;
            if (!box.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            var points = new Vector2[] { box.LeftTop, box.LeftBottom, box.RightBottom, box.RightTop };
            return Polygon2d.ContainPolygon(testPoly.Points, points);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (BoundingBox.IntersectsBox(testPoly.BoundingBox) == false)
            {
                return false;
            }

            var curves = GetCurves();
            // The foreach casts each curve to Line2d, which holds because GetCurves creates only
            // Line2d instances.
            foreach (Line2d line in curves)
            {
                if (Intersect2d.IsPolygonWithLine(testPoly.Points, line.Start, line.End))
                {
                    return true;
                }
            }

            // The texts are checked only when none of the leader lines crosses the polygon.
            if (SupText.IntersectWithBox(testPoly, intersectChildren)) return true;
            if (SubText.IntersectWithBox(testPoly, intersectChildren)) return true;

            return false;

        }

        /// <summary>
        /// Like every transform below, this edits a clone and assigns it back, so the events see
        /// both the old and the new data.
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            var leaderData = LeaderData.Clone();
            leaderData.Translate(new Vector2(dx, dy));
            LeaderData = leaderData;
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var leaderData = LeaderData.Clone();
            leaderData.Mirror(axisStart, axisEnd);
            LeaderData = leaderData;
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle returns early, so no change event is raised.
            if (rotateAngle != 0)
            {
                var leaderData = LeaderData.Clone();
                leaderData.Rotate(basePoint, rotateAngle);
                LeaderData = leaderData;
            }
        }

        /// <summary>
        /// Builds the scale matrix about basePoint and passes it to the matrix overload, which does
        /// the work.
        /// </summary>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var scaleMatrix = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, scaleMatrix);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // A factor of exactly 1 is skipped and raises no events.
            if (scaleFactor != 1)
            {
                var leaderData = LeaderData.Clone();
                leaderData.Scale(scaleFactor, matrix3);
                LeaderData = leaderData;
            }
        }
        /// <summary>
        /// This overload scales X and Y independently; a vector of (1, 1) returns before any clone
        /// or event.
        /// </summary>
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector != null)
            {
                var (x,y) = scaleVector;
                if (x == 1 && y == 1)
                {
                    return;
                }                
            }       
            var leaderData = LeaderData.Clone();
            leaderData.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
            LeaderData = leaderData;
        }
        /// <summary>
        /// The base class is asked first. Only when it returns null is the id matched against this
        /// class's ids, and an unknown id yields null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var result = base.GetProp(propId);      
            if(result == null)
            {
                switch (propId)
                {
                    case PN_LeaderData:
                        return LeaderData;
                    case PN_DimPoints:
                        return DimPoints;
                    case PN_LeaderLinePoint:
                        return LeaderLinePoint;
                    case PN_TextBaseLinePoint:
                        return TextBaseLinePoint;
                    case PN_TextOffset:
                        return TextOffset;
                    case PN_ArrowStyle:
                        return ArrowStyle;
                    case PN_ArrowSize:
                        return ArrowSize;
                    case PN_DimScale:
                        return DimScale;
                    case PN_IsHideLeader:
                        return IsHideLeader;
                    default:                      
                        break;
                }
            }
            return result;
        }
        /// <summary>
        /// A false return from the base class means the id is not one of its own. Each case below
        /// then raises the before event, stores the value, raises the after event with the old and
        /// new values, and resets the bounding box.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_LeaderData:
                        OnPropertyChangedBefore("LeaderData", LeaderData, propVal);
                        var oldLeaderData = LeaderData;
                        // The as casts in the geometry cases store null when propVal has another
                        // type, whereas the unboxing casts below throw in that case.
                        leaderData = propVal as LeaderData;
                        OnPropertyChangedAfter("LeaderData", oldLeaderData, LeaderData);
                        ResetBoundingBox();
                        return true;
                    case PN_DimPoints:
                        OnPropertyChangedBefore("DimPoints", DimPoints, propVal);
                        var oldDimPoints = DimPoints;
                        LeaderData.DimPoints = propVal as List<Vector2>;
                        OnPropertyChangedAfter("DimPoints", oldDimPoints, DimPoints);
                        ResetBoundingBox();
                        return true;
                    case PN_LeaderLinePoint:
                        OnPropertyChangedBefore("LeaderLinePoint", LeaderLinePoint, propVal);
                        var oldLeaderLinePoint = LeaderLinePoint;
                        LeaderData.LeaderLinePoint = propVal as Vector2;
                        OnPropertyChangedAfter("LeaderLinePoint", oldLeaderLinePoint, LeaderLinePoint);
                        ResetBoundingBox();
                        return true;
                    case PN_TextBaseLinePoint:
                        OnPropertyChangedBefore("TextBaseLinePoint", TextBaseLinePoint, propVal);
                        var oldTextBaseLinePoint = TextBaseLinePoint;
                        LeaderData.TextBaseLinePoint = propVal as Vector2;
                        OnPropertyChangedAfter("TextBaseLinePoint", oldTextBaseLinePoint, TextBaseLinePoint);
                        ResetBoundingBox();
                        return true;
                    case PN_TextOffset:
                        OnPropertyChangedBefore("TextOffset", TextOffset, propVal);
                        var oldTextOffset = TextOffset;
                        textOffset = (double)propVal;
                        OnPropertyChangedAfter("TextOffset", oldTextOffset, TextOffset);
                        ResetBoundingBox();
                        return true;
                    case PN_ArrowStyle:
                        OnPropertyChangedBefore("ArrowStyle", ArrowStyle, propVal);
                        var oldArrowStyle = ArrowStyle;
                        arrowStyle = (string)propVal;
                        OnPropertyChangedAfter("ArrowStyle", oldArrowStyle, ArrowStyle);
                        ResetBoundingBox();
                        return true;
                    case PN_ArrowSize:
                        OnPropertyChangedBefore("ArrowSize", ArrowSize, propVal);
                        var oldArrowSize = ArrowSize;
                        arrowSize = (double)propVal;
                        OnPropertyChangedAfter("ArrowSize", oldArrowSize, ArrowSize);
                        ResetBoundingBox();
                        return true;
                    case PN_DimScale:
                        OnPropertyChangedBefore("DimScale", DimScale, propVal);
                        var oldDimScale = DimScale;
                        dimScale = (int)propVal;
                        OnPropertyChangedAfter("DimScale", oldDimScale, DimScale);
                        ResetBoundingBox();
                        return true;
                    case PN_IsHideLeader:
                        OnPropertyChangedBefore("IsHideLeader", IsHideLeader, propVal);
                        var oldIsHideLeader = IsHideLeader;
                        isHideLeader = (bool)propVal;
                        OnPropertyChangedAfter("IsHideLeader", oldIsHideLeader, IsHideLeader);
                        ResetBoundingBox();
                        return true;
                    default:
                        break;
                }
                return false;
            }
            // A layer change handled by the base class is copied to both child texts. The null
            // checks cover a call made before the texts exist.
            if(propId == PN_Layer)
            {
                if(SupText != null)
                    SupText.Layer = Layer;
                if (SubText != null)
                    SubText.Layer = Layer;
            }
            return true;

        }



        /// <summary>
        /// Writes the points and text settings under fixed keys after the base entries.
        /// FromDictionary reads them back under the same names.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("DimPoints", DimPoints);
            dict.Add("LeaderLinePoint", LeaderLinePoint );
            dict.Add("TextBaseLinePoint", TextBaseLinePoint );
            dict.Add( "TextHeight", TextHeight );
            dict.Add( "TextStyle", TextStyle );
            dict.Add( "SupTextString", SupTextString );
            dict.Add( "SubTextString", SubTextString );
            dict.Add("TextColor", TextColor );
            dict.Add( "TextOffset", TextOffset );
            dict.Add("ArrowStyle", ArrowStyle );
            dict.Add("ArrowSize", ArrowSize );
            dict.Add("DimScale" , DimScale );
            dict.Add("IsHideLeader", IsHideLeader );
            return dict;
        }

        /// <summary>
        /// The text settings are restored first, and textOffset and dimScale go straight to their
        /// fields so that no rescaling happens. The points come last, with LeaderLinePoint before
        /// TextBaseLinePoint, so that the final setter aligns and positions the texts from fully
        /// restored values.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            TextHeight = props.GetDouble("TextHeight");
            TextStyle = props.GetString("TextStyle");
            SupTextString = props.GetString("SupTextString");
            SubTextString = props.GetString("SubTextString");
            TextColor = props.GetString("TextColor");
            textOffset = props.GetDouble("TextOffset");
            ArrowStyle = props.GetString("ArrowStyle");
            ArrowSize = props.GetDouble("ArrowSize");
            dimScale = props.GetInt("DimScale");
            IsHideLeader = props.GetBool("IsHideLeader");
            DimPoints = props.GetVector2Array<List<Vector2>>("DimPoints");
            LeaderLinePoint = props.GetVector2("LeaderLinePoint");
            TextBaseLinePoint = props.GetVector2("TextBaseLinePoint");           
        }

        /// <summary>
        /// The replacement list is assigned through DimPoints so that the change goes through
        /// SetProps and raises the events. Removing and inserting at the same index swaps one
        /// entry: for [A, B, C], index 1 and P give [A, P, C]. An index outside the list makes
        /// RemoveAt throw ArgumentOutOfRangeException.
        /// </summary>
        public void UpdateDimPoint(int index , Vector2 point)
        {
            var points = DimPoints.Clone();
            points.RemoveAt(index);
            points.Insert(index, point);
            DimPoints = points;
        }
    }
}
