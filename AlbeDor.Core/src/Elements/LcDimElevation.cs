/*
 * Models an elevation mark: a downward-pointing triangle at an insert point, optionally with a
 * base line and a lead line, plus rows of elevation text and remarks packed into one string.
 * Properties go through SetProps into SetProp, which raises before and after change notifications
 * and resets the bounding box; grip fields are often written directly and skip that path. The
 * mark's facing comes from the quadrant of SecondPoint relative to MarkInsertPoint.
 * GetElevationDirection turns that quadrant into a mirror matrix for the cached triangle, which is
 * drawn at the origin and then moved to the insert point. RefreshLcDimElevationBoxPoint chains the
 * static helpers (content parsing, lead length, text placement) to rebuild outline points, and
 * GetAllPoints feeds the bounding and selection tests. Translate, Move, Mirror, Rotate and Scale
 * all build a matrix and hand it to ResetPoint.
 */
using System.Collections.Generic;
using AlbeDor.Core;
using AlbeDor.MathLib;
using System.Linq;
using System;
using ThreeJs4Net;
using System.Text.RegularExpressions;
using AlbeDor.Core.Enums;
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Geometry is built in mark-local coordinates with the triangle tip at the origin and only
    /// then translated to MarkInsertPoint; new geometry should keep that convention so the
    /// direction mirrors stay centred on the tip.
    /// </summary>
    public  class LcDimElevation : LcElement
    {
        #region PropertyId/属性ID
        /// <summary>
        /// SetProp and GetProp switch on these IDs only after the base class has declined them, so
        /// a new property needs a case in both and an ID the base class does not already handle.
        /// </summary>
        public const int PN_MarkTextContent                     = 10190;
        public const int PN_IsHasBaseLine                       = 10191;
        public const int PN_IsHasLeandLine                      = 10192;
        public const int PN_IsHasSolidFill                      = 10193;
        public const int PN_BaseLineDistanceCoefficient         = 10194;
        public const int PN_Accuracy                            = 10195;
        public const int PN_TextColor                           = 10196;
        public const int PN_MarkInsertPoint                     = 10197;
        //4个夹点一直就存
        public const int PN_GripElevationDirection              = 10198;
        public const int PN_GripTextMoveBaseLinePoint           = 10199;
        public const int PN_GripTextMovePosition                = 10200;
        public const int PN_SecondPoint                         = 10201;
        public const int PN_TextInsertPoint                     = 10202;
        #endregion
        #region 标高的属性
        /// <summary>
        /// Width of the triangle in drawing units. Half of it (300) is the triangle height and
        /// recurs as the lead-line rise, the text base height and the grip offset. Static, so a
        /// change here affects every mark, although the cached TrianglePoints keep the size they
        /// were first built with.
        /// </summary>
        public static double                          markWidrhFactor         = 600;  // 比例因数
        public static double                          lineSpacingFactor       = 29;        //行间距因数
        public static double                          textHeightFactor        = 130;    //文字高度因数
        public static double                          textWidthFactor         = 57; //文字间隔因数
        public static double                          leadLineHeight          = 600;       //引线高度
        public static double                          textLeadLineLen         = 1000;     //文字尾线长度
        public static double                          MarkHasSolidFillTextOffset= 115;     //当有标高有实体填充是，文字的向右的偏移量
        /// <summary>
        /// GetMarkLeadLength never returns a value below this.
        /// </summary>
        public static double                          minLeadLength           = 700;      //文字长度小于 700  按 700计算
        /// <summary>
        /// Height of the vertical leg CalcLendLinePoint draws when a lead line is on;
        /// CalcElevationMarkTextInsertP raises the text by this minus the triangle height (700 -
        /// 300 = 400) in that mode.
        /// </summary>
        public static double                          LendLineVerticalLength  = 700;   //测头线垂直延伸长度
        /// <summary>
        /// The public fields below are assigned directly, so they raise no change notifications and
        /// do not reset the bounding box; they are still carried by Copy, ToDictionary and
        /// FromDictionary.
        /// </summary>
        public  bool ElevationTextIsAlignment;
        /// <summary>
        /// Unscaled; most geometry multiplies it by ActiveDimStyle.DimScale before use.
        /// </summary>
        public double                                       TextHeight;
        public string                                       TextStyleName;
        public bool                                     ElevationAddBrackets;
        public bool                                     RemarkAddBrackets;
        /// <summary>
        /// Grip points. Besides SetProps, the methods SetGripPiont, MoveText, MoveLeadLineEnd,
        /// ResetPoint and FromDictionary write these fields directly, without notifications.
        /// </summary>
        private Vector2                                      gripElevationDirection;
        private Vector2                                      gripTextMoveBaseLinePoint;
        private Vector2                                      gripTextMovePosition;
        private Vector2                                      markInsertPoint;
        private Vector2                                      textInsertPoint;
        /// <summary>
        /// 高距点
        /// </summary>
        public Vector2 secondPoint;

        /// <summary>
        /// Read by RefreshLcDimElevationBoxPoint: the base-line flag adds the base-line points,
        /// solid fill suppresses the lead line, and the lead-line flag chooses between a flat top
        /// line and a vertical leg.
        /// </summary>
        private bool                                     isHasBaseLine;
        private bool                                     isHasLeandLine;
        private bool                                     isHasSolidFill;
        /// <summary>
        /// 基线距离比例系数
        /// </summary>
        private double                                   baseLineDistanceCoefficient;
        /// <summary>
        /// Passed as a .NET numeric format string to ToString in GetElevationContents, e.g.
        /// "0.000", for elevations that parse as numbers.
        /// </summary>
        private string                                      accuracy;
        /// <summary>
        /// Outline of a text row; refilled by RefreshLcDimElevationBoxPoint, moved by ResetPoint,
        /// copied by Copy and saved by ToDictionary.
        /// </summary>
        List<Vector2> MarkTextBoxPoints = new List<Vector2>();
        /// <summary>
        /// Line and triangle points refilled only by RefreshLcDimElevationBoxPoint.
        /// </summary>
        List<Vector2> MarkLineBoxPoints = new List<Vector2>();
        /// <summary>
        /// Holds "ByLayer", "ByBlock", a decimal color number or an HTML color;
        /// GetDimTextColorValue resolves it.
        /// </summary>
        String                                     textColor;
        /// <summary>
        /// Shared cache filled by the first CreateElevationMarkTriangle call and returned by
        /// reference afterwards, so every caller clones its points before transforming them.
        /// </summary>
        public static  List<Vector2> TrianglePoints = new List<Vector2>();
        /// <summary>
        /// 标高文字的内容
        /// </summary>
        private string                                      markTextContent = string.Empty;
        /// <summary>
        /// Like every property here, the getter reads the backing field while the setter routes
        /// through SetProps into SetProp; assigning the field instead skips change events and the
        /// bounding box reset.
        /// </summary>
        public  string                                      MarkTextContent
        {
            get => markTextContent;
            set
            {
                SetProps((PN_MarkTextContent, value));
            }
        }
        public string                                       Accuracy
        {
            get => accuracy;
            set
            {
                SetProps((PN_Accuracy, value));
            }
        }
        public bool                                     IsHasBaseLine
        {
            get => isHasBaseLine;
            set
            {
                SetProps((PN_IsHasBaseLine, value));
            }
        }

        public bool                                     IsHasLeandLine
        {
            get => isHasLeandLine;
            set
            {
                SetProps((PN_IsHasLeandLine, value));
            }
        }

        public bool                                     IsHasSolidFill
        {
            get => isHasSolidFill;
            set
            {
                SetProps((PN_IsHasSolidFill, value));
            }
        }

        public string                                       TextColor
        {
            get => textColor;
            set
            {
                SetProps((PN_TextColor, value));
            }
        }
        public Vector2                                      MarkInsertPoint
        {
            get => markInsertPoint; //设置基点的时候, "基点的定义" 要和 CalcElevationMarkTextInsertP() 中定义的一样
            set
            {
                SetProps((PN_MarkInsertPoint, value));
            }
        }
        public Vector2                                      TextInsertPoint
        {
            get => textInsertPoint;
            set
            {
                SetProps((PN_TextInsertPoint, value));
            }
        }
        public Vector2                                      SecondPoint
        {
            get => secondPoint;
            set
            {
                SetProps((PN_SecondPoint, value));
            }
        }
        public Vector2                                      GripElevationDirection
        {
            get => gripElevationDirection;
            set
            {
                SetProps((PN_GripElevationDirection, value));
            }
        }
        public Vector2                                      GripTextMoveBaseLinePoint
        {
            get => gripTextMoveBaseLinePoint;
            set
            {
                SetProps((PN_GripTextMoveBaseLinePoint, value));
            }
        }
        public Vector2                                      GripTextMovePosition
        {
            get => gripTextMovePosition;
            set
            {
                SetProps((PN_GripTextMovePosition, value));
            }
        }
        /// <summary>
        /// 基线距离比例系数
        /// </summary>
        public  double                                      BaseLineDistanceCoefficient
        {
            get => baseLineDistanceCoefficient;
            set
            {
                SetProps((PN_BaseLineDistanceCoefficient, value));
            }
        }
        #endregion
        /// <summary>
        /// Only the element type is set; the Vector2 fields stay null until assigned.
        /// </summary>
        public LcDimElevation()
        {
            Type = BuiltinElementType.DimElevation;
        }
        /// <summary>
        /// Assigns the insert point through the property, so SetProp records it with change
        /// notifications.
        /// </summary>
        public LcDimElevation(Vector2 insertPoint, List<string> floorElevatioInfos) : this()
        {
            MarkInsertPoint = insertPoint;
        }
        /// <summary>
        /// The base class claims its own IDs first. Each case raises OnPropertyChangedBefore with
        /// the current and incoming values, stores the cast value (a wrong runtime type throws),
        /// then raises OnPropertyChangedAfter with the old and new values.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal)) return true;
            switch (propId)
            {
                case PN_MarkTextContent:
                    OnPropertyChangedBefore(nameof(MarkTextContent), MarkTextContent, propVal);
                    var OldMarkTextContent=MarkTextContent;
                    markTextContent = (string)propVal;
                    OnPropertyChangedAfter(nameof(MarkTextContent), OldMarkTextContent, MarkTextContent);
                    break;
                case PN_IsHasBaseLine:
                    OnPropertyChangedBefore(nameof(IsHasBaseLine), IsHasBaseLine, propVal);
                    var OldIsHasBaseLine=IsHasBaseLine;
                    isHasBaseLine = (bool)propVal;
                    OnPropertyChangedAfter(nameof(IsHasBaseLine), OldIsHasBaseLine, IsHasBaseLine);
                    break;
                case PN_IsHasLeandLine:
                    OnPropertyChangedBefore(nameof(IsHasLeandLine), IsHasLeandLine, propVal);
                    var OldIsHasLeandLine=IsHasLeandLine;
                    isHasLeandLine = (bool)propVal;
                    OnPropertyChangedAfter(nameof(IsHasLeandLine), OldIsHasLeandLine, IsHasLeandLine);
                    break;
                case PN_IsHasSolidFill:
                    OnPropertyChangedBefore(nameof(IsHasSolidFill), IsHasSolidFill, propVal);
                    var OldIsHasSolidFill=IsHasSolidFill;
                    isHasSolidFill = (bool)propVal;
                    OnPropertyChangedAfter(nameof(IsHasSolidFill), OldIsHasSolidFill, IsHasSolidFill);
                    break;
                case PN_BaseLineDistanceCoefficient:
                    OnPropertyChangedBefore(nameof(BaseLineDistanceCoefficient), BaseLineDistanceCoefficient, propVal);
                    var OldBaseLineDistanceCoefficient=BaseLineDistanceCoefficient;
                    baseLineDistanceCoefficient = (double)propVal;
                    OnPropertyChangedAfter(nameof(BaseLineDistanceCoefficient), OldBaseLineDistanceCoefficient, BaseLineDistanceCoefficient);
                    break;
                case PN_Accuracy:
                    OnPropertyChangedBefore(nameof(Accuracy), Accuracy, propVal);
                    var OldAccuracy=Accuracy;
                    accuracy = (string)propVal;
                    OnPropertyChangedAfter(nameof(Accuracy), OldAccuracy, Accuracy);
                    break;
                case PN_TextColor:
                    OnPropertyChangedBefore(nameof(TextColor), TextColor, propVal);
                    var OldTextColor=TextColor;
                    textColor = (string)propVal;
                    OnPropertyChangedAfter(nameof(TextColor), OldTextColor, TextColor);
                    break;
                case PN_MarkInsertPoint:
                    OnPropertyChangedBefore(nameof(MarkInsertPoint), MarkInsertPoint, propVal);
                    var OldMarkInsertPoint=MarkInsertPoint;
                    markInsertPoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(MarkInsertPoint), OldMarkInsertPoint, MarkInsertPoint);
                    break;
                case PN_TextInsertPoint:
                    OnPropertyChangedBefore(nameof(TextInsertPoint), TextInsertPoint, propVal);
                    var OldTextInsertPoint=TextInsertPoint;
                    textInsertPoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(TextInsertPoint), OldTextInsertPoint, TextInsertPoint);
                    break;
                case PN_SecondPoint:
                    OnPropertyChangedBefore(nameof(SecondPoint), SecondPoint, propVal);
                    var OldSecondPoint=SecondPoint;
                    secondPoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(SecondPoint), OldSecondPoint, SecondPoint);
                    break;
                case PN_GripElevationDirection:
                    OnPropertyChangedBefore(nameof(GripElevationDirection), GripElevationDirection, propVal);
                    var OldGripElevationDirection=GripElevationDirection;
                    gripElevationDirection = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(GripElevationDirection), OldGripElevationDirection, GripElevationDirection);
                    break;
                case PN_GripTextMoveBaseLinePoint:
                    OnPropertyChangedBefore(nameof(GripTextMoveBaseLinePoint), GripTextMoveBaseLinePoint, propVal);
                    var OldGripTextMoveBaseLinePoint=GripTextMoveBaseLinePoint;
                    gripTextMoveBaseLinePoint = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(GripTextMoveBaseLinePoint), OldGripTextMoveBaseLinePoint, GripTextMoveBaseLinePoint);
                    break;
                case PN_GripTextMovePosition:
                    OnPropertyChangedBefore(nameof(GripTextMovePosition), GripTextMovePosition, propVal);
                    var OldGripTextMovePosition=GripTextMovePosition;
                    gripTextMovePosition = (Vector2)propVal;
                    OnPropertyChangedAfter(nameof(GripTextMovePosition), OldGripTextMovePosition, GripTextMovePosition);
                    break;
            }
            // Runs for every ID that reaches the switch; ResetPoint counts on this by assigning
            // MarkInsertPoint through its property last.
            ResetBoundingBox();
            return true;
        }

        /// <summary>
        /// A non-null base value wins; otherwise the switch maps each ID to its property, and an
        /// unknown ID returns the base result, which is null here.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var value = base.GetProp(propId);
            if (value != null)
            {
                return value;
            }
            switch (propId)
            {
                case PN_MarkTextContent: return MarkTextContent;
                case PN_IsHasBaseLine: return IsHasBaseLine;
                case PN_IsHasLeandLine: return IsHasLeandLine;
                case PN_IsHasSolidFill: return IsHasSolidFill;
                case PN_BaseLineDistanceCoefficient: return BaseLineDistanceCoefficient;
                case PN_Accuracy: return Accuracy;
                case PN_TextColor: return TextColor;
                case PN_MarkInsertPoint: return MarkInsertPoint;
                case PN_SecondPoint: return SecondPoint;
                case PN_TextInsertPoint: return TextInsertPoint;
                case PN_GripElevationDirection: return GripElevationDirection;
                case PN_GripTextMoveBaseLinePoint: return GripTextMoveBaseLinePoint;
                case PN_GripTextMovePosition: return GripTextMovePosition;
            }
            return value;
        }
        

        /// <summary>
        /// Creates the new element through Document.CreateObject, copies all state into it with
        /// Copy, then initializes it against the same document.
        /// </summary>
        public override LcElement Clone()
        {
            var newData = Document.CreateObject<LcDimElevation>();
            newData.Copy(this);
            newData.Initilize(Document);
            return newData;
        }
        /// <summary>
        /// Vector2 values are cloned so the two elements share no point objects. The source must
        /// have MarkInsertPoint, SecondPoint and all three grips set, since those are cloned
        /// without a null check; only TextInsertPoint tolerates null. Property assignments raise
        /// change events on the new element.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcData = (LcDimElevation)src;
            MarkInsertPoint = srcData.MarkInsertPoint.Clone();
            SecondPoint = srcData.SecondPoint.Clone();
            MarkTextBoxPoints=srcData.MarkTextBoxPoints.Select(p => p.Clone()).ToList();
            gripElevationDirection = srcData.gripElevationDirection.Clone();
            gripTextMoveBaseLinePoint = srcData.gripTextMoveBaseLinePoint.Clone();
            gripTextMovePosition = srcData.gripTextMovePosition.Clone();
            TextStyleName = srcData.TextStyleName;
            TextInsertPoint = srcData.TextInsertPoint?.Clone();
            MarkTextContent = srcData.MarkTextContent;
            Accuracy = srcData.Accuracy;
            ElevationAddBrackets = srcData.ElevationAddBrackets;
            RemarkAddBrackets = srcData.RemarkAddBrackets;
            ElevationTextIsAlignment=srcData.ElevationTextIsAlignment;
            TextHeight=srcData.TextHeight;
            IsHasBaseLine=srcData.IsHasBaseLine;
            IsHasLeandLine=srcData.IsHasLeandLine;
            IsHasSolidFill=srcData.IsHasSolidFill;
            BaseLineDistanceCoefficient=srcData.BaseLineDistanceCoefficient;
            TextColor=srcData.TextColor;
        }
        /// <summary>
        /// The identity matrix leaves GetAllPoints as they are, giving the box in the element's own
        /// coordinates.
        /// </summary>
        public override Box2 GetBoundingBox()
        {
            return GetBoundingBox(Matrix3.Identity);
        }
        /// <summary>
        /// Each point is cloned before the matrix is applied, so the list from GetAllPoints is not
        /// transformed in place.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            var points = GetAllPoints();
            points = points.Select(p => p.Clone().ApplyMatrix3(matrix)).ToList();
            return new Box2(null, null).SetFromPoints(points);
        }

        /// <summary>
        /// A null or zero vector returns at once, so no change notification fires; otherwise the
        /// shift becomes a move matrix from the origin to vec.
        /// </summary>
        public override void Translate(Vector2 vec)
        {
            if (vec == null) return;
            vec.Deconstruct(out double dx, out double dy);
            if (dx != 0 || dy != 0)
            {
                var mat = Matrix3.GetMove(new Vector2(), vec);
                ResetPoint(mat);
            }
        }
        /// <summary>
        /// Moves only the text: the text grip and TextInsertPoint shift by endPoint - startPoint
        /// while the triangle and base-line grip stay. TextInsertPoint must be set, and its setter
        /// raises the change events and resets the bounding box.
        /// </summary>
        public void MoveText(Vector2 startPoint, Vector2 endPoint)
        {
            var mat = Matrix3.GetMove(startPoint, endPoint);
            gripTextMovePosition = gripTextMovePosition.Clone().ApplyMatrix3(mat);
            TextInsertPoint = TextInsertPoint.Clone().ApplyMatrix3(mat);
        }
        /// <summary>
        /// Shifts the base-line grip, the text grip and the text insert point by the same vector,
        /// so dragging the lead line end carries the text with it.
        /// </summary>
        public void MoveLeadLineEnd(Vector2 startPoint, Vector2 endPoint)
        {
            var mat = Matrix3.GetMove(startPoint, endPoint);
            gripTextMoveBaseLinePoint = gripTextMoveBaseLinePoint.Clone().ApplyMatrix3(mat);
            gripTextMovePosition = gripTextMovePosition.Clone().ApplyMatrix3(mat);
            TextInsertPoint = textInsertPoint.Clone().ApplyMatrix3(mat);
        }
        /// <summary>
        /// Moves the whole mark by the vector from startPoint to endPoint.
        /// </summary>
        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            var mat = Matrix3.GetMove(startPoint, endPoint);
            ResetPoint(mat);
        }

        public override void Translate(double dx,double dy)
        {
            Translate(new Vector2(dx, dy));
        }
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            var mat = Matrix3.GetMirror(axisStart, axisEnd);
            ResetPoint(mat);
        }
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            var mat = Matrix3.RotateInRadian(rotateAngle, basePoint);
            ResetPoint(mat);
        }
        public override void Scale(Vector2 basePoint, double scaleFactor)
        {
            var mat = Matrix3.GetScale(basePoint, scaleFactor);
            ResetPoint(mat);
        }
        /// <summary>
        /// A factor of exactly 1 counts as no change and matrix3 is ignored; any other factor
        /// applies matrix3 as given.
        /// </summary>
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            if (scaleFactor != 1)
            {
                ResetPoint(matrix3);
            }
        }
        /// <summary>
        /// Applies one matrix to every stored point. secondPoint, the grips and textInsertPoint are
        /// written as fields without events. MarkInsertPoint goes last through its property, so its
        /// single SetProp call and bounding box reset see the other points already moved.
        /// MarkTextBoxPoints is replaced with transformed clones.
        /// </summary>
        private void ResetPoint(Matrix3 matrix3)
        {
            secondPoint = secondPoint.Clone().ApplyMatrix3(matrix3);
            MarkTextBoxPoints=MarkTextBoxPoints.Select(p => p.Clone().ApplyMatrix3(matrix3)).ToList();
            gripElevationDirection = gripElevationDirection.Clone().ApplyMatrix3(matrix3);
            gripTextMoveBaseLinePoint = gripTextMoveBaseLinePoint.Clone().ApplyMatrix3(matrix3);
            gripTextMovePosition = gripTextMovePosition.Clone().ApplyMatrix3(matrix3);
            textInsertPoint=TextInsertPoint?.Clone().ApplyMatrix3(matrix3);
            MarkInsertPoint = MarkInsertPoint.Clone().ApplyMatrix3(matrix3);
        }
        /// <summary>
        /// Coarse test: any overlap of the two bounding boxes counts as an intersection; the
        /// polygon's shape and intersectChildren are not consulted.
        /// </summary>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;
            return true;
        }
        /// <summary>
        /// 获取所有的点 包括三角形的点 包括文字包裹的矩形的点
        /// </summary>
        /// <returns></returns>
        public  List<Vector2> GetAllPoints()
        {
            // The local shadows the static field of the same name but holds the same cached list.
            var TrianglePoints = CreateElevationMarkTriangle();
            List<Vector2> triangleAndTextPoints = new List<Vector2>();
            // A null second point gives quadrant 0, which keeps the unmirrored direction matrix,
            // as quadrant 1 does.
            int quadrant = secondPoint == null ? 0 : GetRelativeQuadrant(markInsertPoint, secondPoint);
            var elevationDir = GetElevationDirection(quadrant);
            var mat = Matrix3.GetMove(new Vector2(), markInsertPoint);
            // The triangle gets the same direction matrix as the drawn mark before it is moved to
            // the insert point, so the extents follow the quadrant the mark faces.
            List<Vector2> triangle = TrianglePoints.Select(m => m.Clone().ApplyMatrix3(elevationDir).ApplyMatrix3(mat)).ToList();
            triangleAndTextPoints.AddRange(triangle);
            if (GripTextMoveBaseLinePoint != null)
            {
                // Only the grip's X is used, at the level of the triangle's wide edge, so the box
                // stretches sideways to reach the grip.
                triangleAndTextPoints.Add(new Vector2(GripTextMoveBaseLinePoint.X, triangle[1].Y));
            }
            double textHeight = Document.ActiveDimStyle.DimScale * TextHeight;
            // Quadrants 3 and 4 flip the triangle downward, so the text block grows toward
            // negative Y there.
            double textDir = (quadrant == 3 || quadrant == 4) ? -1 : 1;
            if (GripTextMovePosition != null && !string.IsNullOrEmpty(markTextContent))
            {
                // Each "$" separated entry is one text row, so the text block is rows times the
                // scaled text height tall. For example, 2 rows at DimScale 1 and TextHeight 130
                // give a block 260 tall beyond the triangle top, below it when the mark faces down.
                List<string> texts = JsString.split(markTextContent, "$").ToList();
                // Corners at the text grip's X and at triangle[1].X bound the text block
                // horizontally.
                triangleAndTextPoints.Add(new Vector2(GripTextMovePosition.X, triangle[1].Y));
                triangleAndTextPoints.Add(new Vector2(GripTextMovePosition.X, triangle[1].Y + textDir * texts.Count * textHeight));
                triangleAndTextPoints.Add(new Vector2(triangle[1].X, triangle[1].Y + textDir * texts.Count * textHeight));
            }
            return triangleAndTextPoints;
        }
        /// <summary>
        /// After the cheap overlap check, the element counts as included only if the test polygon's
        /// bounding box contains this element's box and every point from GetAllPoints lies inside
        /// the polygon itself.
        /// </summary>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox)) return false;
            var points = GetAllPoints();
            testPoly.BoundingBox.ContainsBox(BoundingBox);
            return testPoly.BoundingBox.ContainsBox(BoundingBox) && points.All(p => Polygon2d.ContainPoint(testPoly.Points, p));
        }
        /// <summary>
        /// Keys match those FromDictionary reads back; the grip keys use the lowercase field names,
        /// so renaming one side stops values from loading. Dictionary.Add throws if the base class
        /// already added the same key.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("MarkInsertPoint", MarkInsertPoint);
            dict.Add("SecondPoint", SecondPoint);
            dict.Add("MarkTextBoxPoints", MarkTextBoxPoints);
            dict.Add("gripElevationDirection", gripElevationDirection);
            dict.Add("gripTextMoveBaseLinePoint", gripTextMoveBaseLinePoint);
            dict.Add("gripTextMovePosition", gripTextMovePosition);
            dict.Add("TextStyleName", TextStyleName);
            dict.Add("TextInsertPoint", TextInsertPoint);
            dict.Add("MarkTextContent", MarkTextContent);
            dict.Add("Accuracy", Accuracy);
            dict.Add("ElevationAddBrackets", ElevationAddBrackets);
            dict.Add("RemarkAddBrackets", RemarkAddBrackets);
            dict.Add("ElevationTextIsAlignment", ElevationTextIsAlignment);
            dict.Add("TextHeight", TextHeight);
            dict.Add("IsHasBaseLine", IsHasBaseLine);
            dict.Add("IsHasLeandLine", IsHasLeandLine);
            dict.Add("IsHasSolidFill", IsHasSolidFill);
            dict.Add("BaseLineDistanceCoefficient", BaseLineDistanceCoefficient);
            dict.Add("TextColor", TextColor);
            return dict;
        }
        /// <summary>
        /// Restores each value ToDictionary wrote. Grips and MarkTextBoxPoints are assigned to
        /// fields directly, the rest through properties or public fields. MarkLineBoxPoints is not
        /// among the keys; only RefreshLcDimElevationBoxPoint refills it.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            MarkInsertPoint = props.GetVector2("MarkInsertPoint");
            SecondPoint = props.GetVector2("SecondPoint");
            MarkTextBoxPoints = props.GetList("MarkTextBoxPoints", prop => prop.ToVector2());
            gripElevationDirection = props.GetVector2("gripElevationDirection");
            gripTextMoveBaseLinePoint = props.GetVector2("gripTextMoveBaseLinePoint");
            gripTextMovePosition = props.GetVector2("gripTextMovePosition");
            TextStyleName = props.GetString("TextStyleName");
            TextInsertPoint = props.GetVector2("TextInsertPoint");
            MarkTextContent = props.GetString("MarkTextContent");
            Accuracy = props.GetString("Accuracy");
            ElevationAddBrackets = props.GetBool("ElevationAddBrackets");
            RemarkAddBrackets = props.GetBool("RemarkAddBrackets");
            ElevationTextIsAlignment = props.GetBool("ElevationTextIsAlignment");
            TextHeight = props.GetDouble("TextHeight");
            IsHasBaseLine = props.GetBool("IsHasBaseLine");
            IsHasLeandLine = props.GetBool("IsHasLeandLine");
            IsHasSolidFill = props.GetBool("IsHasSolidFill");
            BaseLineDistanceCoefficient = props.GetDouble("BaseLineDistanceCoefficient");
            TextColor = props.GetString("TextColor");
        }
        /// <summary>
        /// 刷新标高边界点
        /// </summary>
        public void RefreshLcDimElevationBoxPoint()
        {
            int offsetDirKeyByQuadrant = GetRelativeQuadrant(MarkInsertPoint, SecondPoint);
            var elevationDir = GetElevationDirection(offsetDirKeyByQuadrant);
            var TrianglePoints = CreateElevationMarkTriangle();
            // Rows that keep their remarks ("elevation&remark") drive text placement; rows with
            // elevations only size the lead line, measured at the scaled text height.
            List<string> elevationInfos = GetElevationContents(MarkTextContent, Accuracy, ElevationAddBrackets, RemarkAddBrackets, true);
            List<string> markTextContents = GetElevationContents(MarkTextContent, Accuracy, ElevationAddBrackets, RemarkAddBrackets, false);
            double leadLength = GetMarkLeadLength(TextStyleName, markTextContents, Document.ActiveDimStyle.DimScale * TextHeight);
            Matrix3 elevationMarkMoveMat = Matrix3.GetMove(new Vector2(), MarkInsertPoint);
            // Both lists are emptied first, so a repeated call does not pile up stale points.
            MarkTextBoxPoints.Clear();
            MarkLineBoxPoints.Clear(); ;
            if (IsHasBaseLine == true)
            {
                // The base line runs through the triangle tip (the origin), 300 to one side and
                // 700 to the other, mirrored with the mark and then moved.
                var baseLines = CalcBaseLinePoint(TrianglePoints[0], elevationDir);
                baseLines.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
                MarkLineBoxPoints.AddRange(baseLines);
            }
            // Without solid fill a lead line is added: either a flat line at the triangle height
            // or, with IsHasLeandLine, a vertical leg followed by a horizontal run of leadLength.
            if (isHasSolidFill == false)
            {
                var lendline = CalcLendLinePoint(TrianglePoints[0], elevationDir, leadLength, isHasLeandLine);
                lendline.ForEach(p => p.ApplyMatrix3(elevationMarkMoveMat));
                MarkLineBoxPoints.AddRange(lendline);
            }
            // Cloning keeps the shared cached triangle untouched while each corner is turned by
            // the direction matrix and moved to the insert point.
            var pts = TrianglePoints.Select(m => m.Clone().ApplyMatrix3(elevationDir).ApplyMatrix3(elevationMarkMoveMat)).ToLcList();
            // Solid fill keeps the three corners; the outline case adds all four points, including
            // the closing copy of the tip.
            if (isHasSolidFill == true)
            {
                MarkLineBoxPoints.Add(pts[0]);
                MarkLineBoxPoints.Add(pts[1]);
                MarkLineBoxPoints.Add(pts[2]);
            }
            else
            {
                MarkLineBoxPoints.AddRange(pts.ToArray());
            }
            double textHeightValue = TextHeight * Document.ActiveDimStyle.DimScale;
            // Each non-empty row gets a text box measured at the origin and shifted to
            // MarkInsertPoint plus the offset from CalcElevationMarkTextInsertP. Each pass
            // replaces MarkTextBoxPoints, so after the loop it holds the box of the last non-empty
            // row.
            for (int i = 0; i < elevationInfos.Count; i++)
            {
                string content = elevationInfos[i];
                if (string.IsNullOrEmpty(content))
                    continue;
                // CalcTextInsertPoint takes the unscaled height and DimScale separately and
                // multiplies them itself, while CalcElevationMarkTextInsertP takes the already
                // scaled value.
                var textPositionItem = CalcTextInsertPoint(content, i, ElevationTextIsAlignment, TextStyleName, TextHeight, Document.ActiveDimStyle.DimScale, leadLength);
                var textMatrix = CalcElevationMarkTextInsertP(textPositionItem, textHeightValue, offsetDirKeyByQuadrant, elevationDir, ElevationTextIsAlignment, leadLength, isHasLeandLine, isHasSolidFill, baseLineDistanceCoefficient);
                var textpoints = GetTextBox(content, TextHeight, TextStyleName);
                var textPt = MarkInsertPoint.Clone().ApplyMatrix3(textMatrix);
                // Add changes each measured point in place, translating it from the origin to
                // textPt.
                textpoints.ForEach(p => p.Add(textPt));
                MarkTextBoxPoints = textpoints;
            }
        }
        /// <summary>
        /// 刷新一下夹点的值
        /// </summary>
        /// <param name="gripTextMoveBaseLinePoint"></param>
        /// <param name="markInsertPoint"></param>
        /// <param name="gripElevationDirection"></param>
        /// <param name="gripTextMovePosition"></param>
        public void SetGripPiont(Vector2 gripTextMoveBaseLinePoint, Vector2 markInsertPoint, Vector2 gripElevationDirection, Vector2 gripTextMovePosition)
        {
            if (gripTextMoveBaseLinePoint != null)
            {
                this.gripTextMoveBaseLinePoint = gripTextMoveBaseLinePoint;
            }
            if (markInsertPoint != null)
            {
                this.markInsertPoint = markInsertPoint;
            }
            if (gripElevationDirection != null)
            {
                this.gripElevationDirection = gripElevationDirection;
            }
            if (gripTextMovePosition != null)
            {
                this.gripTextMovePosition = gripTextMovePosition;
            }
        }

        /// <summary>
        /// Measures from the point half the mark width above markInsertPoint to endPoint after mat
        /// is applied; a null endPoint gives 0. For insert point (0, 0), endPoint (1000, 300) and
        /// an identity mat, the result is 1000.
        /// </summary>
        public static double GetGripMoveEndLeadLength(Vector2 markInsertPoint, Vector2 endPoint, Matrix3 mat)
        {
            //获取夹点拖动后的文字的长度
            if (endPoint == null)
            {
                return 0;
            }
            var p1 = new Vector2(markInsertPoint.X, markInsertPoint.Y + markWidrhFactor / 2);
            // Cloned so ApplyMatrix3 does not change the caller's endPoint.
            var temPoint = endPoint.Clone().ApplyMatrix3(mat);
            return p1.DistanceTo(temPoint);
        }

        /// <summary>
        /// 获取倒三角标记
        /// </summary>
        /// <returns></returns>
        public static List<Vector2> CreateElevationMarkTriangle()
        {
            //实体标记都在 0，0点画， 但每次拖拽的时候 点方向会变 。--暂时的解决方案是：  每次画完实体都归位到 0,0点 然后返回它的点位；
            //点都归位到 0，0 点上， 每次画完实体 并 返回点时 都回到原位置， 为了方便 下一次点的移动。
            Vector2 triangleBase = new Vector2();
            // The cache is never rebuilt, so changing markWidrhFactor after the first call does
            // not resize the triangle.
            if (TrianglePoints.Count > 0)
            {
                return TrianglePoints;
            }

            //1 倒三角右点
            var basePoint1 =new Vector2( triangleBase.X + markWidrhFactor / 2, triangleBase.Y + markWidrhFactor / 2);
            //2 倒三角底部点
            var basePoint2 = triangleBase.Clone();
            //3 倒三角左点
            var basePoint3 =new Vector2( triangleBase.X - markWidrhFactor / 2, triangleBase.Y + markWidrhFactor / 2);

            // The tip comes first and last so the four points trace a closed outline; GetAllPoints
            // relies on index 1 being the left corner.
            TrianglePoints = new List<Vector2>() { basePoint2, basePoint3, basePoint1, basePoint2 };
            return TrianglePoints;
        }
        /// <summary>
        /// 获取计算基线的系数距离
        /// </summary>
        /// <param name="baselineCoefficientScale"></param>
        /// <returns></returns>
        public static double GetBaselineCoefficientDistance(double baselineCoefficientScale)
        {
            int baselineCoefficientDistance = 300;
            return  baselineCoefficientScale * baselineCoefficientDistance;
        }

        /// <summary>
        /// 获取基线
        /// </summary>
        /// <param name="basePoiint"></param>
        /// <param name="elevationDir"></param>
        /// <returns></returns>
        public static List<Vector2> CalcBaseLinePoint(Vector2 basePoiint, Matrix3 elevationDir)
        {
            int rightLineLength = 300;
            int leftLineLength = 700;
            var rightPoint = new Vector2(basePoiint.X + rightLineLength, basePoiint.Y) ;
            var leftPoint = new Vector2(basePoiint.X - leftLineLength, basePoiint.Y);
            rightPoint.ApplyMatrix3(elevationDir);
            leftPoint.ApplyMatrix3(elevationDir);
            return new List<Vector2>() { rightPoint, leftPoint };
        }

        /// <summary>
        /// 获取标高方向矩阵
        /// </summary>
        /// <param name="offsetDirKeyByQuadrant"></param>
        /// <returns></returns>
        public static Matrix3 GetElevationDirection(int offsetDirKeyByQuadrant)
        {
            var elevationDir = new Matrix3();
            Vector2 elevaPoint = new Vector2();
            switch (offsetDirKeyByQuadrant)
            {
                //根据方向键记录的数据 设置 markInsertPoint方向 
                case 0:
                case 1:
                    break;
                case 2://向左
                    elevationDir = Matrix3.GetMirror(elevaPoint, new Vector2(elevaPoint.X, elevaPoint.Y + 1000));

                    break;
                case 3://向下
                    var elevationDir2 = Matrix3.GetMirror(elevaPoint, new Vector2(elevaPoint.X, elevaPoint.Y + 1000));
                    var elevationDir1 = Matrix3.GetMirror(elevaPoint, new Vector2(elevaPoint.X + 1000, elevaPoint.Y));
                    elevationDir = elevationDir2.Multiply(elevationDir1);
                    break;
                case 4://向右
                    elevationDir = Matrix3.GetMirror(elevaPoint, new Vector2(elevaPoint.X + 1000, elevaPoint.Y));
                    break;
            }
            return elevationDir;
        }


        /// <summary>
        /// 获取文字包裹的多边形.
        /// </summary>
        /// <param name="text"></param>
        /// <param name="size"></param>
        /// <param name="textStyleName"></param>
        public static List<Vector2> GetTextBox(string text, double size, string textStyleName)
        {
            List<Vector2> points = new List<Vector2>();
            Vector2 insertPoint = new Vector2();
            double rotation = 0;
            double wordSpace = 1d;
            int grade = 0;
            Vector2 originLocation = new Vector2();
            double paragraphAngleOffset = 0;
            // grade is fixed at 0, so no half turn is added and the angle offset stays 0.
            if (grade != 0)
            {
                paragraphAngleOffset += Math.PI;
            }
            double oblique = MathEx.DegreeToRadian(rotation);
            double wordSpacing = size / 10;
            var textProps = new LcTextParams()
            {
                TextStyleName = textStyleName,
                TextStyleName2 = textStyleName,
                Size = size,
                Oblique = oblique,
                WidthFactor = wordSpace,
                WordSpace = wordSpacing
            };
            if (string.IsNullOrEmpty(text))
            {
                text = "1";
            }
            var textPolygon = TextManager.GetObliqueBoxPolygon(textProps, text, originLocation, paragraphAngleOffset);
            if (textPolygon == null)
            {
                return points;
            }
            var leftDown = textPolygon.Points[0];
            var rightDown = textPolygon.Points[1];
            var rigtTop = textPolygon.Points[2];
            var leftTop = textPolygon.Points[3];
           points = new List<Vector2> { textPolygon.Points[0], textPolygon.Points[1], textPolygon.Points[2], textPolygon.Points[3] };
            return points;
        }

        /// <summary>
        /// 获取标高关键点和 标高位置的关键点的象限
        /// </summary>
        /// <param name="keyPoint"></param>
        /// <param name="secondPoint"></param>
        /// <returns></returns>
        public static int GetRelativeQuadrant(Vector2 keyPoint, Vector2 secondPoint)
        {
            var offsetVector = secondPoint.X - keyPoint.X;
            var offsetVector2 = secondPoint.Y - keyPoint.Y;
            if (offsetVector > 0 && offsetVector2 > 0)
            {
                return 1;
            }
            else if (offsetVector < 0 && offsetVector2 > 0)
            {
                return 2;
            }
            else if (offsetVector < 0 && offsetVector2 < 0)
            {
                return 3;
            }
            else if (offsetVector > 0 && offsetVector2 < 0)
            {
                return 4;
            }
            else
            {
                if (offsetVector2 == 0)
                {
                    if (offsetVector < 0)
                    {
                        return 2;
                    }
                    else if (offsetVector > 0)
                    {
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }
                }

                if (offsetVector == 0)
                {
                    if (offsetVector2 < 0)
                    {
                        return 3;
                    }
                    else if (offsetVector2 > 0)
                    {
                        return 2;
                    }
                    else
                    {
                        return 0;
                    }

                }

            }
            return 0;
        }

        /// <summary>
        /// 计算引线的位置点
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="elevationDir"></param>
        /// <param name="leadLength"></param>
        /// <returns></returns>
        public static List<Vector2> CalcLendLinePoint(Vector2 basePoint, Matrix3 elevationDir, double leadLength, bool isHasLeandLine)
        {

            Vector2 leadStartPoint=null, vertical = null, leadEndPoint = null;
            if (!isHasLeandLine)
            {
                leadStartPoint = new Vector2(basePoint.X, basePoint.Y+markWidrhFactor/2);
                leadEndPoint = new Vector2(leadStartPoint.X + leadLength, leadStartPoint.Y);
                leadStartPoint.ApplyMatrix3(elevationDir);
                leadEndPoint.ApplyMatrix3(elevationDir);
                return new List<Vector2>() { leadStartPoint, leadEndPoint };
            }
            // Cloned because basePoint is the cached triangle tip and ApplyMatrix3 below changes
            // vectors in place.
            leadStartPoint = basePoint.Clone();
            vertical = new Vector2(basePoint.X, basePoint.Y + LendLineVerticalLength);
            leadEndPoint = new Vector2(basePoint.X + leadLength, vertical.Y);
            leadStartPoint.ApplyMatrix3(elevationDir);
            vertical.ApplyMatrix3(elevationDir);
            leadEndPoint.ApplyMatrix3(elevationDir);
            return new List<Vector2>() { leadStartPoint, vertical, leadEndPoint };
        }
        /// <summary>
        /// 获取标高内容
        /// </summary>
        /// <param name="markTextContent"></param>
        /// <param name="accuracy"></param>
        /// <param name="elevationAddBrackets"></param>
        /// <param name="remarkAddBrackets"></param>
        /// <param name="isOkHasRemark"> true: 标高内容对象结构是 数组（项含“&”：数组含索引1）； false：data 数组（项含“&”：数组含索引0，索引转为string）</param>
        /// <returns></returns>
        public static List<string> GetElevationContents(string markTextContent, string accuracy, bool elevationAddBrackets, bool remarkAddBrackets, bool isOkHasRemark)
        {
            var result = new List<string>() {};
            // Null or empty content yields an empty list, so callers loop zero times.
            if (string.IsNullOrEmpty(markTextContent)) return result;
            var info = markTextContent;
            if (!string.IsNullOrEmpty(info))
            {
                var vals = JsString.split(info, "$").ToList();
                foreach (var content in vals)
                {
                    var elevatio = "";
                    var remark = "";
                    var list = JsString.split(content, "&");
                    // Only the first two "&" parts are read; anything after a second "&" is
                    // dropped, and trailing whitespace is trimmed.
                    elevatio = list[0].TrimEnd();
                    if (list.Length > 1)
                    {
                        remark = list[1].TrimEnd();
                    }
                    // Parsing and formatting use the current culture; a null or empty accuracy
                    // gives the general numeric format.
                    if(double.TryParse(elevatio, out double doubleResult))
                    {
                        elevatio = doubleResult.ToString(accuracy);
                    }

                    if (elevationAddBrackets)
                    {
                        elevatio = "(" + elevatio + ")";
                    }
                    // An empty remark never gets brackets, so it stays empty.
                    if (remarkAddBrackets && remark != "")
                    {
                        remark = "(" + remark + ")";
                    }
                    if (isOkHasRemark)
                    {
                        result.Add(elevatio + "&" + remark);
                    }
                    else
                    {
                        result.Add(elevatio);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 获取文字插入点和边界点
        /// </summary>
        /// <param name="textContent"></param>
        /// <returns></returns>
        public static ElevationMarkTextInfo CalcTextInsertPoint(string textContent, int rowNumber, bool textIsAlignment, string textStyleName, double textHeight, double dimScale, double leadLength)
        {
            ElevationMarkTextInfo newTemplateText = new ElevationMarkTextInfo();
            var basePoint = new Vector2();
            if (textIsAlignment)
            {
                basePoint = new Vector2(markWidrhFactor, markWidrhFactor / 2);
            }
            else
            {
                basePoint = new Vector2(-markWidrhFactor, markWidrhFactor / 2);
            }

            var texts = JsString.split(textContent, "&");
            // Only the elevation part before "&" is measured for the alignment.
            newTemplateText.InsertPoint = GetPositon(AlbeDor.Core.Enums.Alignment.Right, textStyleName, texts[0], basePoint, textHeight * dimScale);
            newTemplateText.InsertPoint.X += leadLength-markWidrhFactor/2;
            newTemplateText.InsertPoint.Y += rowNumber * textHeight * dimScale;
            // Removing "&" joins elevation and remark into one display string.
            newTemplateText.Content = JsString.replace(textContent, "&", "");
            return newTemplateText;
        }
        /// <summary>
        /// 获取文字的计算点
        /// </summary>
        /// <param name="alignmentMode"></param>
        /// <param name="textStyleName"></param>
        /// <param name="text"></param>
        /// <param name="originLocation"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static Vector2 GetPositon(Alignment alignmentMode, string textStyleName, string text, Vector2 originLocation, double size)
        {
            Vector2 result = new Vector2();
            Vector2 insertPoint = new Vector2();
            double rotation = 0;
            double wordSpace = 1d;
            int grade = 0;
            Vector2 originLocation1 = new Vector2();
            double paragraphAngleOffset = 0;
            if (grade != 0)
            {
                paragraphAngleOffset += Math.PI;
            }
            double oblique = MathEx.DegreeToRadian(rotation);
            double wordSpacing = size / 10;
            var textProps = new LcTextParams()
            {
                TextStyleName = textStyleName,
                TextStyleName2 = textStyleName,
                Size = size,
                Oblique = oblique,
                WidthFactor = wordSpace,
                WordSpace = wordSpacing
            };
            if (string.IsNullOrEmpty(text))
            {
                text = "1";
            }
            // The text is always measured at the local origin, so the box's edge vectors are
            // relative and can be subtracted from originLocation.
            var textPolygon = TextManager.GetObliqueBoxPolygon(textProps, text, originLocation1, paragraphAngleOffset);
            if (textPolygon == null)
            {
                return result;
            }
            var leftDown = textPolygon.Points[0];
            var rightDown = textPolygon.Points[1];
            var rigtTop = textPolygon.Points[2];
            var leftTop = textPolygon.Points[3];
            var width = leftDown.DistanceTo(rightDown);
            switch (alignmentMode)
            {
                case Alignment.Left:
                    // Cloned so in-place edits of the result, such as the += in
                    // CalcTextInsertPoint, leave the caller's point alone.
                    result =  originLocation.Clone();
                    break;
                case Alignment.Right:
                    result = originLocation  - (rightDown - leftDown);
                    break;
                case Alignment.Center:
                    result =  originLocation -(rightDown - leftDown)/2 ;
                    break;
                case AlbeDor.Core.Enums.Alignment.Middle:
                    result = originLocation - (rigtTop - leftDown) / 2;
                    break;
                case AlbeDor.Core.Enums.Alignment.MiddleCenter:
                    result = originLocation - (rigtTop - leftDown) / 2;
                    break;
                case Alignment.TopLeft:
                    result = originLocation - (leftTop - leftDown);
                    break;
                case AlbeDor.Core.Enums.Alignment.TopCenter:
                    result = originLocation - (leftTop - leftDown) - (rightDown - leftDown)/2 ;
                    break;
                case Alignment.TopRight:
                    result =  originLocation -( rigtTop-leftDown);
                    break;
                case Alignment.MiddleLeft:
                    result = originLocation - (leftTop - leftDown) / 2;
                    break;
                case Alignment.MiddleRight:
                    result = originLocation - (rightDown - leftDown)- (leftTop - leftDown) / 2;
                    break;
                case Alignment.BottomLeft:
                    result =  originLocation.Clone().Add(0,size*0.3);
                    break;
                case Alignment.BottomCenter:
                    result =  (originLocation - (rightDown - leftDown) / 2).Add(0, size * 0.3);
                    break;
                case Alignment.BottomRight:
                    result = (originLocation - (rightDown - leftDown)).Add(0, size * 0.3);
                    break;
            }
            return result;
        }
        /// <summary>
        /// 计算标高文字的位置数据
        /// </summary>
        /// <param name="elevationMarkTextInfo"></param>
        /// <param name="textSize"></param>
        /// <returns></returns>
        public static Matrix3 CalcElevationMarkTextInsertP(ElevationMarkTextInfo elevationMarkTextInfo, double textSize, int offsetDirKeyByQuadrant, Matrix3 elevationDir, bool textIsAlignment, double leadLength, bool isHasLeandLine = false, bool isHasSolidFill = false, double baseLineToTextDistanceScale = 0.3)
        {
            Vector2 offset = elevationMarkTextInfo.InsertPoint.Clone();
            var baselineCoefficientDistance = GetBaselineCoefficientDistance(baseLineToTextDistanceScale);
            Vector2 markInsertPoint = new Vector2();
           
            if (isHasSolidFill)
            {
                offset.X += markWidrhFactor / 2;
            }
            else if (isHasLeandLine)
            {
                offset.Y += LendLineVerticalLength - markWidrhFactor / 2;
            }

            // For quadrant 1, no fill, no lead line, coefficient 0.3 and an insert point of
            // (600,300), the gap is 90 and the result is (600,390).
            offset.Y += baselineCoefficientDistance;
            var MarkIncludecalPoints = new Vector2();
            var mirror = new Matrix3();
            switch (offsetDirKeyByQuadrant)
            {
                case 0:
                case 1:
                    MarkIncludecalPoints = offset.Clone();
                    break;
                // Quadrants 2 and 3 start from (0,0) rather than offset, so X is -leadLength when
                // aligned or -(leadLength - 300) otherwise, and only offset.Y is kept.
                case 2:
                    if (textIsAlignment)
                    {
                        MarkIncludecalPoints.X -= leadLength;
                    }
                    else
                    {
                        MarkIncludecalPoints.X -= (leadLength - markWidrhFactor / 2);
                    }
                    MarkIncludecalPoints.Y = offset.Y;
                    break;
                case 3:
                    if (textIsAlignment)
                    {
                        MarkIncludecalPoints.X -= leadLength;
                    }
                    else
                    {
                        MarkIncludecalPoints.X -= (leadLength - markWidrhFactor / 2);
                    }
                    MarkIncludecalPoints.Y = offset.Y;
                    // Mirroring across the X axis negates Y. With offset.Y 390, leadLength 700,
                    // aligned and textSize 130, the point becomes (-700,-390) and then
                    // (-700,-520), below the flipped mark.
                    mirror = Matrix3.GetMirror(new Vector2(0, 0), new Vector2(1000, 0));
                    MarkIncludecalPoints.ApplyMatrix3(mirror);
                    MarkIncludecalPoints.Y -= textSize;
                    break;
                case 4:
                    // In quadrant 4 elevationDir is the X-axis mirror, so only Y is negated before
                    // dropping one text height.
                    MarkIncludecalPoints = offset.Clone().ApplyMatrix3(elevationDir);
                    MarkIncludecalPoints.Y -= textSize;

                    break;
            }
            // A zero elevation gets a "±" prefix, written back into the passed
            // ElevationMarkTextInfo, and X shifts 300 left. It matches only when the row has no
            // remark, because Content is elevation and remark joined.
            if (elevationMarkTextInfo.Content == "0.00" || elevationMarkTextInfo.Content == "0.000")
            {
                elevationMarkTextInfo.Content = "±" + elevationMarkTextInfo.Content;
                MarkIncludecalPoints.X -= 300;
            }
            return Matrix3.GetMove(new Vector2(), MarkIncludecalPoints);
        }

        /// <summary>
        ///根据文字的选择获取文字的长度 用于确定 标高引线线的长度；
        /// </summary>
        /// <param name="textStyleName"></param>
        /// <param name="textContents"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public static double GetMarkLeadLength(string textStyleName, List<string> textContents, double size)
        {
            var basePoint1 = new Vector2(markWidrhFactor, markWidrhFactor / 2);
            var basePoint2 = new Vector2(markWidrhFactor / 2, markWidrhFactor / 2);
            var maxStrText = textContents.OrderByDescending(m => m.Length).FirstOrDefault();
            var p1 = GetPositon(AlbeDor.Core.Enums.Alignment.Right, textStyleName, maxStrText, basePoint1, size);
            var p2 = GetPositon(AlbeDor.Core.Enums.Alignment.Right, textStyleName, maxStrText, basePoint2, size);
            var p3 = basePoint1.DistanceTo(p1);
            if (p3 < minLeadLength)
            {
                return minLeadLength;
            }
            return p3;
        }
        /// <summary>
        /// 如果是基线模式，拖拽箭头的位置永远在引线的最右边
        /// </summary>
        /// <param name="gripTextMoveBaseLinePoint"></param>
        public static Vector2 GetTextGripPosition(Vector2 gripTextMoveBaseLinePoint, int offsetDirKeyByQuadrant, double baseLineDistanceCoefficient)
        {
            gripTextMoveBaseLinePoint = gripTextMoveBaseLinePoint == null ? new Vector2() : gripTextMoveBaseLinePoint;
            Vector2 gripTextMovePosition = new Vector2();
            var baselineCoefficientDistance = GetBaselineCoefficientDistance(baseLineDistanceCoefficient);
            switch (offsetDirKeyByQuadrant)
            {
                case 1:
                case 2:
                    gripTextMovePosition = new Vector2(gripTextMoveBaseLinePoint.X, gripTextMoveBaseLinePoint.Y + baselineCoefficientDistance);
                    break;
                case 3:
                case 4:
                    gripTextMovePosition = new Vector2(gripTextMoveBaseLinePoint.X, gripTextMoveBaseLinePoint.Y - baselineCoefficientDistance);
                    break;
            }
            return gripTextMovePosition;
        }
        /// <summary>
        /// "ByLayer" returns the layer's color and "ByBlock" whatever GetColorValue returns. A
        /// decimal string is used as the number itself. Any other string with a character outside
        /// 0-9 and A-F, such as "#FF0000" or "Red", goes through ColorTranslator.FromHtml as ARGB.
        /// Null, and all-hex strings without "#" such as "FF0000", end as opaque black 0xFF000000.
        /// </summary>
        public uint GetDimTextColorValue()
        {
            if (TextColor == "ByLayer")
            {
                return layerValue.Color;
            }
            else if (TextColor == "ByBlock")
            {
                return GetColorValue();
            }
            else
            {
                string pattern = "([^A-Fa-f0-9]|\\s+?)+";
                if (uint.TryParse(TextColor, out uint result))
                {
                    return result;
                }
                else
                {
                    if (TextColor != null && Regex.IsMatch(TextColor, pattern))
                        return (uint)System.Drawing.ColorTranslator.FromHtml(TextColor).ToArgb();
                    else
                        return 0xFF000000;

                }

            }
        }
    }
}
