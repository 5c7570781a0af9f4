/*
 * Models a leader: a path of points with an upper and a lower LcText. Style values go through
 * SetProps into SetProp, which raises before and after change events, resets the bounding box and
 * marks the element changed. The text height, style and color setters skip that path and write
 * straight into both LcText objects, and their getters read only SupText. Drawing and hit tests
 * turn consecutive path points into line segments, and intersection tests also check the two
 * texts.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
#nullable disable

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Leader element: a polyline path with text above and below its last segment, and default
    /// styling set in the constructor.
    /// </summary>
    public class DimArrow : LcElement
    {

        /// <summary>
        /// 尺寸标注线路径点
        /// </summary>
        private List<Vector2> dimPoints;

        /// <summary>
        /// PN_DimPoints and the other PN_ ids below are the switch keys in SetProp. GetProp handles
        /// only PN_DimPoints here, so the other ids return whatever the base class gives back.
        /// </summary>
        public const int PN_DimPoints = 10100;

        /// <summary>
        /// Created in the constructor and never replaced by Copy, which copies into the existing
        /// instance. The getters of TextHeight, TextStyle and TextColor read from this text alone.
        /// </summary>
        public LcText SupText;

        /// <summary>
        /// Gets the same height, style and color as SupText through the shared setters, but the
        /// constructor sets no string for it.
        /// </summary>
        public LcText SubText;

        /// <summary>
        /// 标注文本对齐方式
        /// </summary>
        private string textAlign;

        public const int PN_TextAlign = 10103;
        /// <summary>
        /// 文字与标注线偏移量
        /// </summary>
        private double textOffset;
        public const int PN_TextOffset = 10104;
        /// <summary>
        /// 箭头样式
        /// </summary>
        private string arrowStyle;
        public const int PN_ArrowStyle = 10105;
        /// <summary>
        /// 箭头尺寸
        /// </summary>
        private double arrowSize;
        public const int PN_ArrowSize = 10106;
        /// <summary>
        /// 标注比例
        /// </summary>
        private int dimScale;
        public const int PN_DimScale = 10107;
        /// <summary>
        /// The getter returns the stored list itself. The setter stores the passed reference
        /// without copying, so later edits to the caller's list change this element without raising
        /// any event.
        /// </summary>
        public List<Vector2> DimPoints
        {
            get { return dimPoints; }
            set { SetProps((PN_DimPoints, value)); }
        }
        /// <summary>
        /// Writes both texts directly, so no change event fires and the bounding box is not reset.
        /// If the two heights differ, for example after SubText.Copy, the getter reports SupText's
        /// height.
        /// </summary>
        public double TextHeight
        {
            get { return this.SupText.Height; }
            set
            {
                this.SupText.Height = value;
                this.SubText.Height = value;
            }
        }
        public string TextStyle
        {
            get { return this.SupText.TextStyleName; }
            set
            {
                this.SupText.TextStyleName = value;
                this.SubText.TextStyleName = value;
            }
        }

        /// <summary>
        /// Sets only the upper text. SubTextString below sets the lower one.
        /// </summary>
        public string SupTextString
        {
            get { return this.SupText.TextString; }
            set
            {
                this.SupText.TextString = value;
            }
        }
        public string SubTextString
        {
            get { return this.SubText.TextString; }
            set { this.SubText.TextString = value; }
        }

        public string TextColor
        {
            get { return this.SupText.Color; }
            set
            {
                this.SupText.Color = value;
                this.SubText.Color = value;
            }
        }
        public string TextAlign
        {
            get { return textAlign; }
            set { SetProps((PN_TextAlign, value)); }
        }
        public double TextOffset
        {
            get { return textOffset; }
            set { SetProps((PN_TextOffset, value)); }
        }
        public string ArrowStyle
        {
            get { return arrowStyle; }
            set { SetProps((PN_ArrowStyle, value)); }
        }
        public double ArrowSize
        {
            get { return arrowSize; }
            set { SetProps((PN_ArrowSize, value)); }
        }
        public int DimScale
        {
            get { return dimScale; }
            set
            {
                // This reads the old scale before storing the new one. A stored scale of 0 makes
                // the double division give infinity rather than throw.
                double cd = (double)value / (double)DimScale;
                SetProps((PN_DimScale, value));
            }
        }
        public Vector2 TextStartPoint
        {
            get
            {
                // TextStartPoint and TextEndPoint need at least two path points, or indexing
                // throws.
                return DimPoints[DimPoints.Count - 2];
            }
        }
        /// <summary>
        /// Together with TextStartPoint this gives the last path segment. With points A, B, C it
        /// returns C, and TextStartPoint returns B.
        /// </summary>
        public Vector2 TextEndPoint
        {
            get
            {
                return DimPoints[DimPoints.Count - 1];
            }
        }

        #region Method
        public DimArrow()
            : base()
        {
            this.Type = BuiltinElementType.DimArrow;
            // Goes through SetProps, so change events fire during construction. The empty list
            // makes GetCurves return no segments until points are added.
            this.DimPoints = new List<Vector2>();
            this.SupText = new LcText();
            this.SubText = new LcText();
            this.SupTextString = "上";
            this.TextHeight = 3.5;
            this.TextStyle = "_FY_PIPEDN";
            this.TextColor = ValueFrom.ColorList["白"];
            // textOffset and dimScale are assigned to their fields directly, so no change events
            // fire for these two defaults.
            this.textOffset = 0.3;
            // ArrowStyle and ArrowSize go through SetProps like TextAlign, so their defaults raise
            // change events, unlike the direct field writes below.
            this.ArrowStyle = "箭头";
            this.ArrowSize = 2;
            this.dimScale = 100;
            this.Layer = "DIM_LEAD";
            // The default align must be one of ArrowTextAligns.
            this.TextAlign = "线尾";
        }
        public override LcElement Clone()
        {
            var clone = new DimArrow();
            clone.Copy(this);
            // Copy runs on a fresh instance whose constructor has already created both texts,
            // which Copy then overwrites in place.
            clone.Initilize(this.Document);
            return clone;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var arrow = (DimArrow)src;
            // The list is new but holds the same Vector2 objects as the source. Adding or removing
            // points in the clone leaves the source alone, but changing a point object in place
            // affects both.
            this.dimPoints = arrow.DimPoints == null ? null : new List<Vector2>(arrow.DimPoints);
            // The texts are copied into this element's own LcText objects rather than shared with
            // the source.
            this.SupText.Copy(arrow.SupText);
            this.SubText.Copy(arrow.SubText);
            // The style fields are copied directly, so no change events fire for the clone.
            this.textAlign = arrow.textAlign;
            this.textOffset = arrow.textOffset;
            this.arrowStyle = arrow.arrowStyle;
            this.arrowSize = arrow.arrowSize;
            this.dimScale = arrow.dimScale;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Every id reaching here, known or not, resets the bounding box and marks the element
            // changed.
            if (base.SetProp(propId, propVal))
                return true;

            // Each case unboxes with a direct cast, which needs the exact boxed type. A boxed int
            // passed for PN_TextOffset or PN_ArrowSize throws InvalidCastException, and a boxed
            // double for PN_DimScale does the same.
            switch (propId)
            {
                case PN_DimPoints:
                    {
                        OnPropertyChangedBefore(nameof(DimPoints), this.DimPoints, propVal);
                        var orgVal = this.DimPoints;
                        // Because of the as cast, a value that is not a List<Vector2> is stored as
                        // null and is not rejected.
                        this.dimPoints = propVal as List<Vector2>;
                        OnPropertyChangedAfter(nameof(DimPoints), orgVal, this.DimPoints);
                    }
                    break;
                case PN_TextAlign:
                    {
                        OnPropertyChangedBefore(nameof(TextAlign), this.TextAlign, propVal);
                        var orgVal = this.TextAlign;
                        this.textAlign = (string)propVal;
                        OnPropertyChangedAfter(nameof(TextAlign), orgVal, this.TextAlign);
                    }
                    break;
                case PN_TextOffset:
                    {
                        OnPropertyChangedBefore(nameof(TextOffset), this.TextOffset, propVal);
                        var orgVal = this.TextOffset;
                        this.textOffset = (double)propVal;
                        OnPropertyChangedAfter(nameof(TextOffset), orgVal, this.TextOffset);
                    }
                    break;
                case PN_ArrowStyle:
                    {
                        OnPropertyChangedBefore(nameof(ArrowStyle), this.ArrowStyle, propVal);
                        var orgVal = this.ArrowStyle;
                        this.arrowStyle = (string)propVal;
                        OnPropertyChangedAfter(nameof(ArrowStyle), orgVal, this.ArrowStyle);
                    }
                    break;
                case PN_ArrowSize:
                    {
                        OnPropertyChangedBefore(nameof(ArrowSize), this.ArrowSize, propVal);
                        var orgVal = this.ArrowSize;
                        this.arrowSize = (double)propVal;
                        OnPropertyChangedAfter(nameof(ArrowSize), orgVal, this.ArrowSize);
                    }
                    break;
                case PN_DimScale:
                    {
                        OnPropertyChangedBefore(nameof(DimScale), this.DimScale, propVal);
                        var orgVal = this.DimScale;
                        this.dimScale = (int)propVal;
                        OnPropertyChangedAfter(nameof(DimScale), orgVal, this.DimScale);
                    }
                    break;
            }
            // This runs after the switch for every id the base class did not handle, including ids
            // no case matches.
            ResetBoundingBox();
            this.DirtyType = DirtyType.Change;
            return true;
        }

        protected override object GetProp(int propId)
        {
            var result = base.GetProp(propId);
            if (result == null)
            {
                switch (propId)
                {
                    case PN_DimPoints: return this.DimPoints;
                    default:
                        break;
                }
                return result;
            }
            return result;
        }

        /// <summary>
        /// Only consecutive points are joined, and the path is not closed. Three points give two
        /// Line2d segments. One point or an empty list gives an empty array.
        /// </summary>
        public override Curve2d[] GetCurves()
        {
            var curves = new List<Curve2d>();
            //本身绘制的路径
            for (int i = 0; i < DimPoints.Count - 1; i++)
            {
                Line2d line2d = new Line2d(DimPoints[i], DimPoints[i + 1]);
                curves.Add(line2d);
            }
            return curves.ToArray();
        }

        public override Box2 GetBoundingBox()
        {
            // The box comes from path points only. The upper and lower texts do not widen it.
            return new Box2(null, null).SetFromPoints(DimPoints);
        }

        /// <summary>
        /// 测试是图元是否被多边形选中， 包含相交
        /// </summary>
        /// <param name="testPoly">测试多边形（左下、右上点定义的方形）</param>
        /// <param name="includedChildren">返回被选中的子图元的“索引链”数组</param>
        /// <returns>图元加入结果集返回true</returns>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            var bbox = this.BoundingBox;
            // The element counts as included only when its whole bounding rectangle lies inside
            // the polygon.
            if (!bbox.IntersectsBox(testPoly.BoundingBox))
                return false;
            // These are the corners of the path-only bounding box, which ContainPolygon checks
            // against the test polygon's points.
            var bboxQuad = new Vector2[]
            {
                bbox.LeftTop, bbox.LeftBottom, bbox.RightBottom, bbox.RightTop,
            };
            if (Polygon2d.ContainPolygon(testPoly.Points, bboxQuad))
                return true;
            return false;
        }

        /// <summary>
        /// 测试是图元是否穿越多边形
        /// </summary>
        /// <param name="testPoly">测试多边形（左下、右上点定义的方形）</param>
        /// <param name="intersectChildren">返回穿越的子图元的“索引链”数组</param>
        /// <returns>图元加入结果集返回true</returns>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // This early return uses the path-only box, so text that extends beyond the path
            // cannot be hit when the polygon misses that box.
            if (!this.BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            //如果任意线段与多边形相交， 相交为真
            var curves = this.GetCurves();
            // GetCurves yields only Line2d segments, so each curve reaches the line test. The
            // first segment that crosses the polygon ends the loop with true.
            foreach (var curve in curves)
            {
                //线段检测
                if (curve is Line2d line2d)
                {
                    if (MathLib.Intersect2d.IsPolygonWithLine(testPoly.Points, line2d.Start, line2d.End))
                    {
                        return true;
                    }
                }
            }
            // The path segments are tested before the upper and lower texts, and the first hit
            // returns true.
            if (SupText.IntersectWithBox(testPoly, intersectChildren))
            {
                return true;
            }
            if (SubText.IntersectWithBox(testPoly, intersectChildren))
            {
                return true;
            }
            return false;
        }

        public override void Translate(Vector2 vec)
        {
        }
        public override void Translate(double dx, double dy)
        {
            this.Translate(new Vector2(dx, dy));
        }

        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
        }

        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
        }

        /// <summary>
        /// Builds the scale matrix about the base point and passes it to the matrix overload with
        /// the same factor.
        /// </summary>
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var matrix3 = Matrix3.GetScale(basePoint, scaleFactor);
            this.Scale(scaleFactor, matrix3);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
        }

        /// <summary>
        /// 伸缩变换， 坐标变换矩阵 (当沿坐标轴进行变换时)，
        /// [ 2, 0, 0 ] |x|   |2x|
        /// [ 0, 2, 0 ] |y| = |2y|
        /// </summary>
        /// <param name="basePoint">伸缩基点</param>
        /// <param name="scaleVector">X, Y轴伸缩比例</param>
        public override void Scale(Vector2 basePoint, Vector2 scaleVector)
        {
            if (scaleVector == null || !(scaleVector.X == 1 && scaleVector.Y == 1))
            {
                // The matrix is built from the scale vector and this element's bounding box.
                var matrix3 = Matrix3.GetScale(basePoint, scaleVector, this.BoundingBox);
            }
        }

        #endregion

        #region Serialize
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            return dict;
        }
        #endregion

        /// <summary>
        /// Allowed TextAlign values: "线尾" is the constructor default.
        /// </summary>
        public static List<string> ArrowTextAligns = new List<string>()
        {
           "线尾","线中"
        };

    }
}
