/*
 * Models a point-index annotation: a marker circle, a bent leader and a row of numbered cells. Its
 * geometry lives in a PointIndexData object, while the index count and the scale are kept as
 * fields on the element. Every public setter goes through SetProps into SetProp, which raises
 * before and after change events, keeps RangePoint where the leader meets the marker circle, moves
 * the two label texts and resets the bounding box. Geometric transforms clone the data, change the
 * clone and assign it back through the PointIndexData setter, so they reuse that same path.
 * GetShapes, GetBoundingBox and IntersectWithBox each rebuild the same layout of cells that are
 * Diameter*DimScale wide.
 */
using AlbeDor.Core.Elements.Dim;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Point-index annotation: a marker circle at IndexPoint, a leader bent at TurnPoint, and
    /// IndexNum numbered circles starting at TextIndexPoint.
    /// </summary>
    public class DimPointIndex : LcElement, IDimDraw
    {
        /// <summary>
        /// Property ids passed to SetProps; they route through SetProp so every change raises
        /// before and after events.
        /// </summary>
        public const int PN_PointIndexData = 10101;
        /// <summary>
        /// Each id maps to one case in GetProp and one case in SetProp.
        /// </summary>
        public const int PN_IndexPoint = 10102;
        public const int PN_RangePoint = 10103;
        public const int PN_TurnPoint = 10104;
        public const int PN_TextIndexPoint = 10105;
        public const int PN_IndexNum = 10106;
        public const int PN_Diameter = 10107;
        public const int PN_DimScale = 10108;
        /// <summary>
        /// Holds the four points and Diameter. IndexNum and DimScale are separate fields, so
        /// replacing this object leaves them as they are.
        /// </summary>
        private PointIndexData pointIndexData;
        /// <summary>
        /// 引线点数据
        /// </summary>
        public PointIndexData PointIndexData 
        {
            // Returns the stored instance itself, so changing it directly skips events and text
            // placement. Setters go through SetProps instead.
            get { return pointIndexData; }
            set 
            {
                // Replacing the whole data also recomputes both label locations from the new
                // TextIndexPoint and TurnPoint.
                SetProps((PN_PointIndexData, value));
            }
        }
        /// <summary>
        /// 被指物 记号点
        /// </summary>
        public Vector2 IndexPoint 
        {
            get { return PointIndexData.IndexPoint; }
            set
            {
                // In Circle mode RangePoint is carried along with this point and then snapped back
                // onto the leader; see the PN_IndexPoint case.
                SetProps((PN_IndexPoint, value));
            }
        }
        /// <summary>
        /// 款注点
        /// </summary>
        public Vector2 RangePoint 
        {
            get { return PointIndexData.RangePoint; }
            set
            {
                // The new point's distance to IndexPoint becomes the marker radius, and in Circle
                // mode the point is then snapped onto the leader.
                SetProps((PN_RangePoint, value));
            }
        }
        /// <summary>
        /// 折点
        /// </summary>
        public Vector2 TurnPoint 
        {
            get { return PointIndexData.TurnPoint; }
            set
            {
                // TextIndexPoint and both label texts move by the same offset as this point.
                SetProps((PN_TurnPoint, value));
            }
        }
        /// <summary>
        /// 文字索引点
        /// </summary>
        public Vector2 TextIndexPoint 
        {
            get { return PointIndexData.TextIndexPoint; }
            set
            {
                // Both label texts are placed again relative to the new point.
                SetProps((PN_TextIndexPoint, value));
            }
        }
        /// <summary>
        /// 编号图形类型
        /// </summary>
        public DimPointIndexType PointIndexType { get; set; } = DimPointIndexType.Circle;

        /// <summary>
        /// 编号组-数量
        /// </summary>
        int indexNum = 1;
        /// <summary>
        /// GetShapes draws one cell per count, so zero or a negative value draws no cells, while
        /// IntersectWithBox still tests one circle.
        /// </summary>
        public int IndexNum 
        { 
            get { return indexNum; } 
            set
            {
                // Changing the count only resets the bounding box. Label positions do not depend
                // on it.
                SetProps((PN_IndexNum, value));
            }
        }

        /// <summary>
        /// End of the numbered row, e.g. Diameter 10, DimScale 100, IndexNum 2 puts it 2000 units
        /// past TextIndexPoint along the turn-to-text direction.
        /// </summary>
        public Vector2 IndexNumPoint => TextIndexPoint + (TextIndexPoint - TurnPoint).Normalize() * Diameter * DimScale * IndexNum;

        /// <summary>
        /// 编号直径
        /// </summary>
        public double Diameter 
        {
            // Diameter times DimScale gives the drawn cell width; for example, 10 and 100 give
            // 1000 units, with circles of radius 500.
            get { return PointIndexData.Diameter; }
            set
            {
                SetProps((PN_Diameter, value));
            }
        }
        /// <summary>
        /// 标注比例
        /// </summary>
        int dimScale = 100;
        /// <summary>
        /// Stored as an int and multiplied with Diameter in every size calculation. It lives
        /// outside PointIndexData.
        /// </summary>
        public int DimScale 
        {
            get { return dimScale; }
            set
            {
                SetProps((PN_DimScale, value));
            }
        }
        /// <summary>
        /// 编号值文字
        /// </summary>
        public LcText TextIndexNumber { get; set; }
        /// <summary>
        /// 编号符号文字
        /// </summary>
        public LcText TextIndexSymbol { get; set; }

        /// <summary>
        /// These plain strings are what ToDictionary saves. FromDictionary builds the drawn LcText
        /// objects from them.
        /// </summary>
        public string IndexNumber { get; set; } = "1";
        public string IndexSymbol { get; set; } = "-";
        public string IndexTextStyleName { get; set; }
        public string DimTextStyleName { get; set; }


        /// <summary>
        /// Starts with empty point data and null label texts. The full constructor or
        /// FromDictionary supplies the texts that GetShapes, Copy and OnRemoveAfter read.
        /// </summary>
        public DimPointIndex() : base()
        {
            Type = BuiltinElementType.DimPointIndex;
            pointIndexData=new PointIndexData();
        }
        /// <summary>
        /// The label texts are stored exactly as passed, without being placed relative to
        /// TextIndexPoint.
        /// </summary>
        public DimPointIndex(DimPointIndexType pointIndexType,
            Vector2 indexPoint, Vector2 rangePoint, Vector2 turnPoint,
            Vector2 textIndexPoint, string indexNumber,LcText textIndexNumber, string indexSymbol, LcText textIndexSymbol) : this()
        {
            PointIndexType = pointIndexType;
            // These assign straight into the data, bypassing SetProp, so no change events or text
            // relocation happen during construction.
            PointIndexData.IndexPoint = indexPoint;
            PointIndexData.RangePoint = rangePoint;
            PointIndexData.TurnPoint = turnPoint;
            PointIndexData.TextIndexPoint = textIndexPoint;
            IndexNumber = indexNumber;
            TextIndexNumber = textIndexNumber;
            IndexSymbol = indexSymbol;
            TextIndexSymbol = textIndexSymbol;
        }            
        /// <summary>
        /// Builds a blank element and fills it through Copy, so the clone gets its own data object
        /// and its own label clones.
        /// </summary>
        public override LcElement Clone()
        {
            var clone = new DimPointIndex();
            clone.Copy(this);
            return clone;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            // Copy expects a DimPointIndex source, because the as-cast yields null for any other
            // type.
            var src1 = src as DimPointIndex;
            // The point data is deep-cloned so moving the copy leaves the source untouched; both
            // text objects must be non-null on the source.
            this.pointIndexData = src1.PointIndexData.Clone();
            this.IndexNumber = src1.IndexNumber;
            this.IndexSymbol = src1.IndexSymbol;
            // Copied through the fields rather than the properties, so no change events fire on
            // the target.
            this.indexNum = src1.IndexNum;
            this.dimScale = src1.DimScale;
            this.TextIndexNumber = src1.TextIndexNumber.Clone() as LcText;
            this.TextIndexSymbol = src1.TextIndexSymbol.Clone() as LcText;
        }

        /// <summary>
        /// The leader starts at IndexPoint when TurnPoint lies inside the marker circle, otherwise
        /// at the circle edge (RangePoint), so it never crosses the circle.
        /// </summary>
        public List<LcElement> GetShapes()
        {
            var shapes = new List<LcElement>();
            // The radius is the distance from IndexPoint to RangePoint.
            shapes.Add(new LcCircle(IndexPoint, RangePoint.DistanceTo(IndexPoint)));
            if (IndexPoint.DistanceTo(TurnPoint) <= IndexPoint.DistanceTo(RangePoint))
            {
                shapes.Add(new LcLine(IndexPoint, TurnPoint));
            }
            else
            {
                shapes.Add(new LcLine(RangePoint, TurnPoint));
            }
            // Second leader segment, running from the bend to the start of the numbered row.
            shapes.Add(new LcLine(TurnPoint, TextIndexPoint));

            // Each numbered cell is Diameter*DimScale wide and grows leftward when the text point
            // is left of the turn point.
            var dx = Diameter * DimScale;
            if (TextIndexPoint.X < TurnPoint.X)  //标注在左侧
                dx = -dx;
            // endPoint closes the first underline and numPos centres the first circle half a cell
            // out. For example, TextIndexPoint (0,0), TurnPoint (100,0), Diameter 10 and DimScale
            // 100 give dx -1000, endPoint (-1000,0) and numPos (-500,0).
            var endPoint = new Vector2(TextIndexPoint.X + dx, TextIndexPoint.Y);
            var numPos = new Vector2(TextIndexPoint.X + dx / 2, TextIndexPoint.Y);
            // Every cell repeats the same circle, underline and two texts shifted by one cell
            // width.
            for (var i=0;i< IndexNum; i++)
            {
                // Continuing that example, i = 1 shifts by -1000, so the second circle is centred
                // at (-1500,0) and its underline runs from (-1000,0) to (-2000,0).
                var matrix = new Matrix3().MakeTranslation(dx * i, 0);
                // The radius is half a cell, so neighbouring circles touch at the cell borders.
                shapes.Add(new LcCircle(numPos.Clone().ApplyMatrix3(matrix),  Diameter/2* DimScale));
                shapes.Add(new LcLine(TextIndexPoint.Clone().ApplyMatrix3(matrix), endPoint.Clone().ApplyMatrix3(matrix)));
                var textNumber = TextIndexNumber.Clone() as LcText;
                textNumber.Location.ApplyMatrix3(matrix);
                shapes.Add(textNumber);
                var textSymbol = TextIndexSymbol.Clone() as LcText;
                textSymbol.Location.ApplyMatrix3(matrix);
                shapes.Add(textSymbol);
            }
            return shapes;
        }
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            // Each removal releases one use of each text style that still exists in the document.
            if (Document.TextStyles.GetTextStyleByName(TextIndexNumber.TextStyleName) is { } numberStyle) numberStyle.UsedNum--;
            if (Document.TextStyles.GetTextStyleByName(TextIndexSymbol.TextStyleName) is { } symbolStyle) symbolStyle.UsedNum--;
        }
        protected override object GetProp(int propId)
        {
            // Base properties take precedence. The switch answers only when the base returns null,
            // and any unknown id ends at null.
            var value = base.GetProp(propId);
            if (value != null)
                return value;
            switch (propId)
            {
                case PN_PointIndexData:return PointIndexData;
                case PN_IndexPoint: return IndexPoint;
                case PN_RangePoint:  return RangePoint;
                case PN_TurnPoint:  return TurnPoint;
                case PN_TextIndexPoint: return TextIndexPoint;
                case PN_IndexNum: return IndexNum;
                case PN_Diameter: return Diameter;
                case PN_DimScale: return DimScale;
            }
            return null;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base gets the first chance at every id. A true return means it handled the id,
            // and none of these cases run.
            if (base.SetProp(propId, propVal))
                return true;
            switch (propId)
            {
                case PN_PointIndexData:
                    {
                        // Each case brackets its change with the before and after events,
                        // capturing the old value before assigning.
                        OnPropertyChangedBefore(nameof(PointIndexData), PointIndexData, propVal);
                        var old = this.PointIndexData;
                        // The value must be a PointIndexData, because the lines below read the new
                        // points and Diameter through the getters.
                        this.pointIndexData = propVal as PointIndexData;
                        // dx puts the text half a cell toward the row's outward side; the number
                        // sits a quarter cell above the row and the symbol a quarter cell below.
                        var dx = (TextIndexPoint - TurnPoint).Normalize().X * (Diameter * DimScale / 2);
                        // Labels are moved only when both exist, which is not yet the case on an
                        // element built with the parameterless constructor.
                        if (TextIndexNumber != null && TextIndexSymbol != null)
                        {
                            this.TextIndexNumber.ResetLocation(this.TextIndexPoint
                                + new Vector2(dx, Diameter * DimScale / 4));
                            this.TextIndexSymbol.ResetLocation(this.TextIndexPoint
                                + new Vector2(dx, -Diameter * DimScale / 4));
                        }
                        OnPropertyChangedAfter(nameof(PointIndexData), old, this.PointIndexData);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_IndexPoint:
                    {
                        OnPropertyChangedBefore(nameof(IndexPoint), IndexPoint, propVal);
                        var old = IndexPoint;
                        this.PointIndexData.IndexPoint = (Vector2)propVal;
                        // For any other type only the stored point changes.
                        if (PointIndexType == DimPointIndexType.Circle)
                        {
                            // RangePoint moves with IndexPoint to keep the marker radius, then is
                            // snapped onto the leader line so the leader meets the circle edge.
                            this.PointIndexData.RangePoint += (this.IndexPoint - old);
                            // When LineWithCircle returns results for the IndexPoint–TurnPoint
                            // line and the marker circle, the first result becomes RangePoint.
                            // Otherwise RangePoint keeps its shifted value.
                            var intersections=Intersect2d.LineWithCircle(new Line2d(IndexPoint, TurnPoint),
                              new Circle2d(IndexPoint, IndexPoint.DistanceTo(RangePoint)));
                            if (intersections != null)
                                this.PointIndexData.RangePoint = intersections[0];
                        }
                        
                        OnPropertyChangedAfter(nameof(IndexPoint), old, this.IndexPoint);
                        ResetBoundingBox();
                        return true;
                    }

                case PN_RangePoint:
                    {
                        OnPropertyChangedBefore(nameof(RangePoint), RangePoint, propVal);
                        var old = RangePoint;
                        // RangePoint is assigned first, so the radius below uses the new value,
                        // and snapping then moves the point onto the leader at that radius.
                        this.PointIndexData.RangePoint = (Vector2)propVal;
                        if (PointIndexType == DimPointIndexType.Circle)
                        {
                            var intersections = Intersect2d.LineWithCircle(new Line2d(IndexPoint, TurnPoint),
                              new Circle2d(IndexPoint, IndexPoint.DistanceTo(RangePoint)));
                            if (intersections != null)
                                this.PointIndexData.RangePoint = intersections[0];
                        }
                        OnPropertyChangedAfter(nameof(RangePoint), old, this.RangePoint);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_TurnPoint:
                    {
                        OnPropertyChangedBefore(nameof(TurnPoint), TurnPoint, propVal);
                        // The old value is kept to derive the offset; for example, moving from
                        // (0,0) to (5,2) gives an offset of (5,2).
                        var turnPoint = TurnPoint;
                        this.PointIndexData.TurnPoint = (Vector2)propVal;
                        var offset = TurnPoint - turnPoint;
                        // The whole text row follows the turn point by the same offset so the row
                        // keeps its shape.
                        this.PointIndexData.TextIndexPoint.Add(offset); 
                        // The leader direction has changed, so RangePoint is re-snapped at the
                        // unchanged radius.
                        if (PointIndexType == DimPointIndexType.Circle)
                        {
                            var intersections = Intersect2d.LineWithCircle(new Line2d(IndexPoint, TurnPoint),
                              new Circle2d(IndexPoint, IndexPoint.DistanceTo(RangePoint)));
                            if (intersections != null)
                                this.PointIndexData.RangePoint = intersections[0];
                        }
                        if(TextIndexNumber!=null&& TextIndexSymbol != null)
                        {
                            // Labels move by the same offset instead of being recomputed, so their
                            // placement relative to the row is kept.
                            this.TextIndexNumber.ResetLocation( this.TextIndexNumber.Location + offset);
                            this.TextIndexSymbol.ResetLocation(this.TextIndexSymbol.Location + offset);
                        }
                        OnPropertyChangedAfter(nameof(TurnPoint), turnPoint, this.TurnPoint);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_TextIndexPoint:
                    {
                        OnPropertyChangedBefore(nameof(TextIndexPoint), TextIndexPoint, propVal);
                        var old = TextIndexPoint;
                        this.PointIndexData.TextIndexPoint = (Vector2)propVal;
                        // Same placement formula as the whole-data case, using the new
                        // TextIndexPoint and the current TurnPoint.
                        var dx = (TextIndexPoint - TurnPoint).Normalize().X * (Diameter * DimScale / 2);
                        if (TextIndexNumber != null 
                            && TextIndexSymbol != null)
                        {
                            // Unlike the whole-data case this assigns Location directly.
                            this.TextIndexNumber.Location = this.TextIndexPoint 
                                + new Vector2(dx, Diameter * DimScale / 4);
                            this.TextIndexSymbol.Location = this.TextIndexPoint 
                                + new Vector2(dx, -Diameter * DimScale / 4);
                        }
                        OnPropertyChangedAfter(nameof(TextIndexPoint), old, this.TextIndexPoint);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_IndexNum:
                    {
                        OnPropertyChangedBefore(nameof(IndexNum), IndexNum, propVal);
                        var old = IndexNum;
                        // The cast unboxes, so the value must be a boxed int.
                        this.indexNum = (int)propVal;
                        OnPropertyChangedAfter(nameof(IndexNum), old, IndexNum);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_Diameter:
                    {
                        OnPropertyChangedBefore(nameof(Diameter), Diameter, propVal);
                        var old = Diameter;
                        // This unboxes to double, so a boxed int value throws an
                        // InvalidCastException here.
                        this.PointIndexData.Diameter = (double)propVal;
                        OnPropertyChangedAfter(nameof(Diameter), old, Diameter);
                        ResetBoundingBox();
                        return true;
                    }
                case PN_DimScale:
                    {
                        OnPropertyChangedBefore(nameof(DimScale), DimScale, propVal);
                        var old = DimScale;
                        // As with IndexNum, the value must be a boxed int. Labels are not moved
                        // when the scale changes.
                        this.dimScale = (int)propVal;
                        OnPropertyChangedAfter(nameof(DimScale), old, DimScale);
                        ResetBoundingBox();
                        return true;
                    }
            }
            return false;
        }
        
        public override Box2 GetBoundingBox()
        {
            switch (this.PointIndexType)
            {
                    case DimPointIndexType.Circle:
                        {
                            // Square around the marker circle, using the same radius as the drawn
                            // circle.
                            var r = IndexPoint.DistanceTo(RangePoint);
                            var circleBox = new Box2(new Vector2(IndexPoint.X - r, IndexPoint.Y - r),
                                new Vector2(IndexPoint.X + r, IndexPoint.Y + r));
                            // Covers the leader's corner points. RangePoint lies on the marker
                            // circle, so circleBox already includes it.
                            var lineBox = new Box2().SetFromPoints(new Vector2[]
                            {
                            this. IndexPoint,this.TurnPoint,this.TextIndexPoint
                            });
                            Box2 textBox;
                            var cell = Diameter * DimScale;
                            var half = cell / 2;
                            if (TextIndexPoint.X < TurnPoint.X)
                            {
                                // The text box uses cells of Diameter*DimScale with half that as
                                // half-width, matching the drawn shapes.
                                var textStart = TextIndexPoint - new Vector2(half, 0);
                                // For example, cell 1000, half 500 and IndexNum 3 with
                                // TextIndexPoint (0,0) on the left give textStart (-500,0) and
                                // textEnd (-2500,0), so the box spans x from -3000 to 0 and y from
                                // -500 to 500.
                                var textEnd = textStart
                                    - new Vector2(cell * (IndexNum - 1), 0);
                                textBox = new Box2(new Vector2(textEnd.X - half, textEnd.Y - half),
                                    new Vector2(textStart.X + half, textStart.Y + half));
                            }
                            else
                            {
                                // Mirror image for a row running to the right: the first centre is
                                // at +half and the last is IndexNum-1 cells further on.
                                var textStart = TextIndexPoint + new Vector2(half, 0);
                                var textEnd = textStart
                                    + new Vector2(cell * (IndexNum - 1), 0);
                                textBox = new Box2(new Vector2(textStart.X - half, textStart.Y - half),
                                    new Vector2(textEnd.X + half, textEnd.Y + half));
                            }
                                // Only the Circle type has bounds; any other type returns an empty
                                // box at the origin.
                                return circleBox.Union(lineBox).Union(textBox);
                        }
            }
            return new Box2(0, 0, 0, 0);
        }
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // A cheap box test rejects far selections before the per-part geometry checks.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            switch (PointIndexType)
            {
                case DimPointIndexType.Circle:
                    {
                        // The marker circle is tested first, and any hit returns at once.
                        if (Intersect2d.IsPolygonWithCircle(testPoly.Points,
                            IndexPoint, IndexPoint.DistanceTo(RangePoint)))
                            return true;

                        // Uses the same start-point choice for the leader as GetShapes.
                        if (IndexPoint.DistanceTo(TurnPoint) <= IndexPoint.DistanceTo(RangePoint))
                        {
                            if (Intersect2d.IsPolygonWithLine(testPoly.Points,
                            IndexPoint, TurnPoint))
                                return true;
                        }
                        else
                        {
                            if (Intersect2d.IsPolygonWithLine(testPoly.Points,
                            RangePoint, TurnPoint))
                                return true;
                        }

                        if (Intersect2d.IsPolygonWithLine(testPoly.Points,
                            TurnPoint, TextIndexPoint))
                            return true;

                        // Hit testing uses cells of Diameter*DimScale with circles of half that
                        // diameter, as drawn.
                        double delta = Diameter * DimScale;
                        if (TextIndexPoint.X < TurnPoint.X)  //标注在左侧
                            delta = -delta;
                        // One segment stands in for all the underlines; for example, delta -1000
                        // and IndexNum 3 test up to TextIndexPoint + (-3000,0).
                        if (Intersect2d.IsPolygonWithLine(testPoly.Points,
                            TextIndexPoint,
                            TextIndexPoint + new Vector2(delta * IndexNum, 0)))
                            return true;

                        var matrix = new Matrix3().MakeTranslation(delta, 0);
                        // The first centre is half a cell out, and each pass moves pos one cell
                        // further along the row.
                        var pos = TextIndexPoint + new Vector2(delta / 2, 0);
                        int i = 0;
                        // do-while tests at least one circle even if IndexNum is zero.
                        do
                        {
                            if (Intersect2d.IsPolygonWithCircle(testPoly.Points,
                                pos, Diameter / 2 * DimScale))
                                return true;
                            pos.ApplyMatrix3(matrix);
                            i++;
                        } while (i < IndexNum);

                        
                        // Reaching here means no part was hit, so the method falls through to
                        // false.
                        break;
                    }
            }
            return false;
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var box = this.BoundingBox;
            // Quick reject before the corner test.
            if (!box.IntersectsBox(testPoly.BoundingBox))
                return false;
            var points = new Vector2[]
            {
                box.LeftTop,
                box.LeftBottom,
                box.RightBottom,
                box.RightTop
            };

            // Containment is judged on the bounding box corners, not the drawn parts.
            return Polygon2d.ContainPolygon(testPoly.Points, points);
        }
        public override void Translate(Vector2 vec)
        {
            // A null vector fails both comparisons as not-equal and so goes on into Translate.
            if (vec?.X != 0 || vec?.Y != 0)
            {
                // Cloning first leaves the old data object unchanged, and it is passed as the old
                // value to the change events.
                var data = PointIndexData.Clone();
                data.Translate(vec);
                PointIndexData = data;
            }
        }

        public override void Translate(double dx, double dy)
        {
            // Wraps the offsets in a vector and uses the vector overload, including its zero
            // check.
            Translate(new Vector2(dx, dy));
        }
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            // Builds a scale matrix about basePoint and hands it to the factor-and-matrix
            // overload.
            var matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            Scale(scaleFactor, matrix3);
        }
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            // Text heights scale before the data is assigned, so the text relocation done by that
            // assignment sees the new data and heights.
            if (scaleFactor != 1)
            {
                var data = PointIndexData.Clone();
                data.Scale(scaleFactor, matrix3);

                // Label heights are multiplied by the factor; for example, 500 at 0.5 becomes 250.
                // Both labels must be non-null.
                TextIndexNumber.Height *= scaleFactor;
                TextIndexSymbol.Height *= scaleFactor;

                PointIndexData = data;
            }
        }
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            // The non-uniform path passes factor 1 to data.Scale and leaves the label heights as
            // they are.
            if (scaleVector?.X != 1 || scaleVector?.Y != 1)
            {
                var data = PointIndexData.Clone();
                data.Scale(1, Matrix3.GetScale(basePoint, scaleVector.X, scaleVector.Y));
                PointIndexData = data;
            }
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // There is no identity check here, so every call raises change events and relocates
            // the labels.
            var data = PointIndexData.Clone();
            data.Mirror(axisStart, axisEnd);
            PointIndexData = data;
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            // A zero angle is skipped, so no events fire.
            if (rotateAngle != 0)
            {
                var data = PointIndexData.Clone();
                data.Rotate(basePoint, rotateAngle);
                // Assigning the rotated data relocates both labels from the new TextIndexPoint and
                // TurnPoint.
                PointIndexData = data;
            }
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base fills its keys first. Dictionary.Add throws on a duplicate key, so these
            // names must not clash with any base key.
            dict=base.ToDictionary(dict);

            dict.Add("IndexPoint", IndexPoint);
            dict.Add("TurnPoint", TurnPoint);
            dict.Add("TextIndexPoint",TextIndexPoint);
            // RangePoint is written only when non-null, matching the ContainsKey check on load.
            if (this.RangePoint != null)
                dict.Add("RangePoint",RangePoint);
            dict.Add("IndexNum", IndexNum);
            dict.Add("Diameter", Diameter);
            dict.Add("DimScale", DimScale);

            // Only the label strings are saved, not the LcText objects or their styles.
            dict.Add(nameof(IndexNumber), IndexNumber);
            dict.Add(nameof(IndexSymbol), IndexSymbol);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Writes into the data directly, so loading raises no events and does no RangePoint
            // snapping.
            this.PointIndexData.IndexPoint = props.GetVector2("IndexPoint");
            this.PointIndexData.TurnPoint = props.GetVector2("TurnPoint");
            this.PointIndexData.TextIndexPoint = props.GetVector2("TextIndexPoint");
            // A missing RangePoint leaves whatever value the data already holds.
            if(props.ContainsKey("RangePoint"))
                this.PointIndexData.RangePoint=props.GetVector2("RangePoint");
            // Texts are rebuilt at load with height 500 and the active text style, so saved text
            // styling is not restored.
            this.indexNum = props.GetInt("IndexNum");
            this.PointIndexData.Diameter = props.GetDouble("Diameter");
            // A missing DimScale keeps the current value, which is 100 on a freshly built element.
            if (props.ContainsKey("DimScale"))
                this.dimScale = props.GetInt("DimScale");

            this.IndexNumber=props.GetString(nameof(IndexNumber));
            this.IndexSymbol=props.GetString( nameof(IndexSymbol));
            // Requires Document to be set, since both labels are created through it and take its
            // active text style.
            this.TextIndexNumber =Document.CreateObject<LcText>();
            this.TextIndexNumber.TextString = this.IndexNumber;
            this.TextIndexNumber.Height = 500;
            this.TextIndexNumber.TextStyleName = Document.ActiveTextStyle.StyleName;
            this.TextIndexNumber.AlignmentMode = AlbeDor.Core.Enums.Alignment.MiddleCenter;
            this.TextIndexSymbol = Document.CreateObject<LcText>();
            this.TextIndexSymbol.TextString = this.IndexSymbol;
            this.TextIndexSymbol.Height = 500;
            this.TextIndexSymbol.TextStyleName = Document.ActiveTextStyle.StyleName;
            this.TextIndexSymbol.AlignmentMode = Alignment.MiddleCenter;
            // Same placement formula as the setters, run only after all points, Diameter and
            // DimScale are loaded.
            var dx = (TextIndexPoint - TurnPoint).Normalize().X * (Diameter * DimScale / 2);
            this.TextIndexNumber.Location = this.TextIndexPoint
                + new Vector2(dx, Diameter * DimScale / 4);
            this.TextIndexSymbol.Location = this.TextIndexPoint
                + new Vector2(dx, -Diameter * DimScale / 4);
        }
    }
}
