/*
 * Runs the interactive command that places an aligned dimension from three picked points, and also
 * draws, previews, grip-edits and lists properties for finished DimAligned elements. ExecCreate
 * awaits the first extension-line origin, the second origin and the dimension-line position in
 * that order, storing them in XLine1Point, XLine2Point and DimLinePoint. DrawAuxLines and DrawTemp
 * read those fields and the PointInputer cursor to paint rubber-band previews, using which fields
 * are null to tell which step is pending. After the third pick the position is projected onto the
 * perpendicular through the second origin, and the element is built and inserted. The fields are
 * then cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class DimAlignedAction : Action.DimAction
    {
        /// <summary>
        /// Preview label for the measured length. It is created after the first pick, gets its
        /// string after the second pick, and DrawTemp moves and rotates it on every redraw during
        /// the third step.
        /// </summary>
        private LcText AuxText;
        /// <summary>
        /// These three points are filled one per step by ExecCreate and reset to null when creation
        /// succeeds. DrawTemp and DrawAuxLines test them for null to decide which preview to paint.
        /// </summary>
        private Vector2 XLine1Point { get; set; }
        private Vector2 XLine2Point { get; set; }
        private Vector2 DimLinePoint { get; set; }
        /// <summary>
        /// A new inputer is made for each ExecCreate run. The preview methods read its InputP as
        /// the live cursor position, so they must only run while it is set.
        /// </summary>
        private PointInputer PointInputer { get; set; }
        private LcDocument document { get; set; }
        private DimAligned DimAligned { get; set; }
        /// <summary>
        /// Holds the viewport's ortho mode while the dimension-line position is picked with ortho
        /// forced off.
        /// </summary>
        private bool oldOrtho;
        /// <summary>
        /// Parameterless constructor used only by Initilize to build the prototype registered for
        /// the element type.
        /// </summary>
        private DimAlignedAction() { }
        /// <summary>
        /// Caches the document so later steps and DrawTemp can read its active dimension style
        /// without going through docRt.
        /// </summary>
        public DimAlignedAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Dimaligned");
            this.document = this.docRt.Document;
        }
        /// <summary>
        /// One creation method with three steps. ExecCreate selects them by index 0, 1 and 2, so
        /// the order of this array must match the order of the prompts in ExecCreate.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod
            {
                Name = "创建对齐标注",
                Description = "创建对齐标注",
                Steps = new LcCreateStep[]{
                    new LcCreateStep
                    {
                        Name = "Step0",
                        Options = "指定第一个尺寸界线原点或 <选择对象>:"
                    },
                    new LcCreateStep
                    {
                        Name = "Step1",
                        Options = "指定第二条尺寸界线原点:"
                    },
                    new LcCreateStep
                    {
                        Name = "Step2",
                        Options = "指定尺寸线位置:"
                    }
                }
            }
        };
        /// <summary>
        /// Registers one shared instance as the action for BuiltinElementType.DimAligned. The
        /// document uses it for Draw, grips and properties of every element of that type.
        /// </summary>
        internal static new void Initilize()
        {
            ElementActions.DimAligned = new DimAlignedAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimAligned, ElementActions.DimAligned);
        }

        /// <summary>
        /// Each of the three steps repeats the same loop. A cancelled input calls Cancel and
        /// returns. An input with neither a point nor an option also cancels. An option with no
        /// point re-prompts the same step. A point ends the loop. Because the method is async void,
        /// callers cannot await its completion.
        /// </summary>
        public async void ExecCreate(String[] args = null)
        {
            await StartCreating();
            LcCreateMethod curMethod = SetCurMethod(CreateMethods, 0);
            commandCtrl.WriteInfo("命令：DimAligned");
            PointInputer = new PointInputer(docEditor);
            // The mode is saved here once, so step 2 can restore it after each of its prompts.
            this.oldOrtho = AlbeDor.Drawing.ViewportRuntime.IsOrthogonality;
            LcDimStyle dimStyle = document.ActiveDimStyle;
            #region step0
            InputResult ret;
            while (true)
            {
                LcCreateStep step1 = SetCurStep(curMethod, 0);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                ret = await PointInputer.Execute(step1.Options);
                if (ret.IsCancelled)
                {
                    Cancel();
                    return;
                }
                else if (ret.ValueX == null)
                {
                    // A result that has no coordinate and no chosen option ends the whole command
                    // instead of re-prompting.
                    if (ret.Option == null)
                    {
                        Cancel();
                        return;
                    }
                    else { continue; }
                }
                break;
            }
            // The label is created only after a first point exists. DrawTemp reaches AuxText only
            // once XLine2Point is set, so the label is present whenever it is drawn.
            AuxText = this.docRt.Document.CreateObject<LcText>();
            AuxText.Layer = document.ActiveColor;
            // A "ByBlock" text colour in the style is shown as "ByLayer" on the preview label. Any
            // other value is copied unchanged.
            AuxText.Color = dimStyle.TextColor == "ByBlock" ? "ByLayer" : dimStyle.TextColor;
            // Label height is the style's text height times its scale. For example, 2.5 × 10 gives
            // 25 drawing units.
            AuxText.Height = dimStyle.TextHeight * dimStyle.DimScale;
            AuxText.TextStyleName = dimStyle.TextStyle;
            AuxText.AlignmentMode = Core.Enums.Alignment.MiddleCenter;
            // Assigned only after the loop, so DrawAuxLines starts its rubber-band line only when
            // a valid first point exists.
            this.XLine1Point = (Vector2)ret.ValueX;

            #endregion
            #region step1
            while (true)
            {
                LcCreateStep step2 = SetCurStep(curMethod, 1);
                // The second origin is entered as a length and angle relative to the first point
                // instead of as absolute coordinates.
                PointInputer.InputSystem.DynamicInput.SetInputEditLengthAngle();
                ret = await this.PointInputer.Execute(step2.Options);
                if (ret.IsCancelled)
                {
                    Cancel();
                    return;
                }
                else if (ret.ValueX == null)
                {
                    if (ret.Option == null)
                    {
                        Cancel();
                        return;
                    }
                    else { continue; }
                }
                break;
            }
            this.XLine2Point = (Vector2)ret.ValueX;
            // Precision is used as the numeric format string, and the '.' in the result is swapped
            // for the style's separator. For example, points (0,0) and (3,4) give 5; format "0.00"
            // yields "5.00", and separator ',' turns it into "5,00".
            AuxText.TextString = this.XLine2Point.DistanceTo(XLine1Point).ToString(dimStyle.Precision).Replace('.', dimStyle.Separator);



            #endregion
            #region step2
            while (true)
            {
                // Ortho is turned off only for the duration of this prompt. It is restored right
                // after Execute returns and before any cancel check, so every exit path puts the
                // user's setting back.
                AlbeDor.Drawing.ViewportRuntime.IsOrthogonality = false;
                LcCreateStep step3 = SetCurStep(curMethod, 2);
                // The dimension-line position is an absolute coordinate, unlike the length/angle
                // entry used for the second origin.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                ret = await this.PointInputer.Execute(step3.Options);
                AlbeDor.Drawing.ViewportRuntime.IsOrthogonality = oldOrtho;
                if (ret.IsCancelled)
                {
                    Cancel();
                    return;
                }
                else if (ret.ValueX == null)
                {
                    if (ret.Option == null)
                    {
                        Cancel();
                        return;
                    }
                    else { continue; }
                }
                break;
            }
            Vector2 p1 = (Vector2)ret.ValueX;




            // Unit vector perpendicular to the measured segment, rotated 90° counter-clockwise.
            // When both origins coincide, the normalized difference is zero and so is this vector.
            Vector2 dir = ((this.XLine2Point - this.XLine1Point).Normalize()).Clone().RotateAround(Vector2.Zero, Math.PI / 2).Normalize();
            // The zero-vector fallback makes the extension lines vertical, so FindFoot still gets
            // a line with two distinct points.
            if (dir == Vector2.Zero)
            {
                dir = Vector2.UnitY;
            }
            // Projects the pick onto the line through the second origin along dir. For example,
            // with origins (0,0) and (10,0), dir is (0,1), and a pick at (4,6) gives the point
            // (10,6). The stored point therefore always lies on the second extension line, at the
            // picked distance from the segment.
            Vector2 p2 = Line2d.FindFoot(this.XLine2Point, this.XLine2Point + dir * 10, p1);
            DimLinePoint = p2;
            // The element is built from the three stored points and initialised against the
            // document before it is inserted into the active element set.
            DimAligned dim = new DimAligned(XLine1Point, XLine2Point, DimLinePoint);
            dim.Initilize(document);
            vportRt.ActiveElementSet.InsertElement(dim);


            // Clearing the points and the inputer makes DrawTemp and DrawAuxLines stop painting
            // previews before EndCreating runs.
            this.XLine1Point = null;
            this.XLine2Point = null;
            this.DimLinePoint = null;
            this.PointInputer = null;
            EndCreating();
            #endregion

        }


        /// <summary>
        /// Called on every abort path of ExecCreate; it ends the creation session after the base
        /// cancel.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            EndCreating();
        }
        /// <summary>
        /// Renders a committed element from its own stored geometry and style, not from this
        /// action's fields. All style lengths are multiplied by the element's DimScale before use.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DimAligned dim = element as DimAligned;
            double exceedinglength = dim.ExceedingLength_ExtensionLine * dim.DimScale;                  //超处延伸线的长度
            double offsetlength = dim.OffsetLength_ExtensionLine * dim.DimScale;                        //延伸线作为X轴的起点偏移直线起点
            Vector2 xlinedir = dim.ELineDir;            //延伸线方向

            // Distance along the extension direction from the origins to the dimension line; it
            // places the arrows and sizes the extension lines.
            double xlinelength = dim.ELineLenth;              //延伸线长度
            Vector2 dimlinedir = dim.DLineDir;                 //尺寸线方向
            double arrowsize = dim.ArrowSize * dim.DimScale;
            // Arrow angle in degrees. The start arrow uses this angle and the end arrow uses 180 +
            // angle, so the two arrows point opposite ways.
            double angle = MathEx.RadianToDegree(dimlinedir.Angle());                     //尺寸线夹角
            LcPaint paint = this.GetDimensionLineDrawPen(dim);
            //尺寸线
            if (!dim.IsHide_Dimension1)
            {
                // Each hide flag controls one arrow. Either visible half draws the whole segment
                // between DimStartPoint and DimLinePoint, in opposite directions.
                Polyline2d shape1 = ElementAction.GetArrowShape(dim.ArrowType_Start, dim.XLine1Point + xlinedir * xlinelength, arrowsize, angle);
                canvas.DrawCurve(paint, shape1, matrix);
                canvas.DrawLine(paint, dim.DimStartPoint, dim.DimLinePoint, matrix);
            }
            if (!dim.IsHide_Dimension2)
            {
                Polyline2d shape2 = ElementAction.GetArrowShape(dim.ArrowType_End, dim.DimLinePoint, arrowsize, 180 + angle);
                canvas.DrawCurve(paint, shape2, matrix);
                canvas.DrawLine(paint, dim.DimLinePoint, dim.DimStartPoint, matrix);
            }

            //X轴
            if (!dim.IsHide_ExtensionLine1)
            {
                LcPaint xline1paint = this.GetExtensionLine1DrawPen(dim);
                // Extension lines start offsetlength away from the origin and stop exceedinglength
                // beyond the dimension line. For example, offset 0.625, length 20 and exceeding
                // 1.25 draw from 0.625 to 21.25 along xlinedir.
                canvas.DrawLine(xline1paint, dim.XLine1Point + xlinedir * offsetlength, dim.XLine1Point + xlinedir * (xlinelength + exceedinglength), matrix);
            }
            if (!dim.IsHide_ExtensionLine2)
            {
                LcPaint xline2paint = this.GetExtensionLine2DrawPen(dim);
                canvas.DrawLine(xline2paint, dim.XLine2Point + xlinedir * offsetlength, dim.XLine2Point + xlinedir * (xlinelength + exceedinglength), matrix);
            }

            // The text is drawn last, by the shared dimension drawing code, so it paints over the
            // lines.
            this.DrawDimText(canvas, dim, matrix);
        }
        /// <summary>
        /// Paints only while the third point is pending: the second origin is set and the
        /// dimension-line point is not. It uses the document's active style because no element
        /// exists yet.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (this.XLine2Point != null && this.DimLinePoint == null)
            {

                Vector2 p1 = this.PointInputer.InputP;
                LcPaint auxpaint = this.GetAuxDimensionLineDrawPen();
                LcDimStyle dimStyle = document.ActiveDimStyle;
                double offsetlength = dimStyle.OffsetLength_ExtensionLine * dimStyle.DimScale;                        //延伸线作为X轴的起点偏移直线起点
                double exceedinglength = dimStyle.ExceedingLength_ExtensionLine * dimStyle.DimScale;                  //超处延伸线的长度
                double textOffset = dimStyle.TextOffset * dimStyle.DimScale;//文字偏移量
                double arrowsize = dimStyle.ArrowSize * dimStyle.DimScale;

                // Unlike ExecCreate, which works on the perpendicular, this keeps the segment
                // direction for the text angle and the cross-product test, and derives the
                // perpendicular separately.
                Vector2 dir = (this.XLine2Point - this.XLine1Point).Normalize();
                Vector2 xlinedir = dir.Clone().RotateAround(Vector2.Zero, Math.PI / 2).Normalize();
                if (xlinedir == Vector2.Zero)
                {
                    xlinedir = Vector2.UnitY;
                }
                //按直角三角形相似计算
                Vector2 p2 = Line2d.FindFoot(this.XLine2Point, this.XLine2Point + xlinedir * 10, p1);//临时点p1与点XLine2Point 延托长线的垂足
                //偏移向量
                Vector2 offsetVec = (p2 - this.XLine2Point).Normalize();
                double xlinelength = p2.DistanceTo(this.XLine2Point);
                double angle = MathEx.RadianToDegree(dir.Angle());
                // Both extension lines and the dimension line are offset by the same xlinelength,
                // so the preview stays parallel to the measured segment.
                canvas.DrawLine(auxpaint, this.XLine1Point + offsetVec * offsetlength, this.XLine1Point + offsetVec * (xlinelength + exceedinglength));
                canvas.DrawLine(auxpaint, this.XLine2Point + offsetVec * offsetlength, this.XLine2Point + offsetVec * (xlinelength + exceedinglength));
                canvas.DrawLine(auxpaint, this.XLine1Point + offsetVec * xlinelength, this.XLine2Point + offsetVec * xlinelength);
                Polyline2d shape1 = ElementAction.GetArrowShape(dimStyle.ArrowType_Start, this.XLine1Point + offsetVec * xlinelength, arrowsize, angle);
                Polyline2d shape2 = ElementAction.GetArrowShape(dimStyle.ArrowType_End, this.XLine2Point + offsetVec * xlinelength, arrowsize, 180 + angle);
                canvas.DrawCurve(auxpaint, shape1, (Matrix3)null);
                canvas.DrawCurve(auxpaint, shape2, (Matrix3)null);

                //使文字方向统一
                if (angle > 90 && angle <= 270)
                {
                    // The cross product tells which side of the segment the cursor is on. Each
                    // branch shifts the label so it sits on the text's upper side of the dimension
                    // line, by half its height (it is centre-aligned) plus the style's text
                    // offset. For example, dir (1,0) with the cursor above gives cross 1, so the
                    // label goes above.
                    if (dir.Cross(offsetVec) > 0)
                    {
                        AuxText.Location = (this.XLine1Point + offsetVec * xlinelength + this.XLine2Point + offsetVec * xlinelength) / 2 - offsetVec * (AuxText.Height / 2 + textOffset);
                    }
                    else
                    {
                        AuxText.Location = (this.XLine1Point + offsetVec * xlinelength + this.XLine2Point + offsetVec * xlinelength) / 2 + offsetVec * (AuxText.Height / 2 + textOffset);
                    }
                    AuxText.Rotation = angle - 180;
                }
                else
                {
                    if (dir.Cross(offsetVec) > 0)
                    {
                        AuxText.Location = (this.XLine1Point + offsetVec * xlinelength + this.XLine2Point + offsetVec * xlinelength) / 2 + offsetVec * (AuxText.Height / 2 + textOffset);
                    }
                    else
                    {
                        AuxText.Location = (this.XLine1Point + offsetVec * xlinelength + this.XLine2Point + offsetVec * xlinelength) / 2 - offsetVec * (AuxText.Height / 2 + textOffset);
                    }
                    AuxText.Rotation = angle;
                }
                (AuxText.RtAction as ElementAction).Draw(canvas, AuxText, Matrix3.Identity);
            }

        }
        /// <summary>
        /// Paints only while the second origin is pending: an orange line from the first origin to
        /// the live cursor.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (this.XLine1Point != null && this.XLine2Point == null)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, this.XLine1Point, this.PointInputer.InputP);
            }
        }

        private ControlGrip _grip;
        private Vector2 _position;
        /// <summary>
        /// Exposes five grips named after the element's properties. SetDragGrip compares grip.Name
        /// against the same nameof values, so those names must stay in step.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            DimAligned dim = element as DimAligned;
            List<ControlGrip> grips = new List<ControlGrip>();
            ControlGrip grip1 = new ControlGrip { Element = dim, Name = nameof(dim.XLine1Point), Position = dim.XLine1Point };
            grips.Add(grip1);
            ControlGrip grip2 = new ControlGrip { Element = dim, Name = nameof(dim.XLine2Point), Position = dim.XLine2Point };
            grips.Add(grip2);
            ControlGrip grip3 = new ControlGrip { Element = dim, Name = nameof(dim.DimStartPoint), Position = dim.DimStartPoint };
            grips.Add(grip3);
            ControlGrip grip4 = new ControlGrip { Element = dim, Name = nameof(dim.DimLinePoint), Position = dim.DimLinePoint };
            grips.Add(grip4);
            ControlGrip grip5 = new ControlGrip { Element = dim, Name = nameof(dim.TextLocation), Position = dim.TextLocation };
            grips.Add(grip5);
            return grips.ToArray();
        }
        private DimAligned _dimAligned;
        private DimAligned newDim;
        /// <summary>
        /// Calls with isEnd false record the grip and position. On the first such call, for any
        /// grip other than the text, they also make a translucent clone on layer "0". The call with
        /// isEnd true writes the result into the element.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            DimAligned dim = element as DimAligned;
            if (!isEnd)
            {
                _grip = grip;
                _position = position;
                //初始化
                if (this._dimAligned == null)
                {
                    _dimAligned = dim;
                    if (_grip.Name != nameof(dim.TextLocation))
                    {
                        newDim = dim.Clone() as DimAligned;
                        newDim.Layer = "0";
                        newDim.Transparency = "70";
                        newDim.DimText.Transparency = "70";
                    }
                }
            }
            else
            {
                if (grip.Name == nameof(dim.XLine1Point))
                {
                    // Keeps the dimension line's perpendicular offset when the first origin moves.
                    // The old offset is DimLinePoint minus its foot on the new baseline, and it is
                    // re-applied at the second origin. For example, with a new origin (0,0),
                    // second origin (10,0) and old point (10,5), the foot is (10,0) and the point
                    // stays (10,5).
                    Vector2 p1 = Line2d.FindFoot(position, dim.XLine2Point, dim.DimLinePoint);
                    dim.DimLinePoint = dim.XLine2Point + dim.DimLinePoint - p1;
                    dim.XLine1Point = position;
                }
                else if (grip.Name == nameof(dim.XLine2Point))
                {
                    // Same rule as the first-origin case, but the offset is re-applied at the new
                    // second origin, so the dimension line follows the moved point.
                    Vector2 p1 = Line2d.FindFoot(dim.XLine1Point, position, dim.DimLinePoint);
                    dim.DimLinePoint = position + dim.DimLinePoint - p1;
                    dim.XLine2Point = position;
                }
                else if (grip.Name == nameof(dim.DimLinePoint))
                {
                    // Only the cursor's perpendicular distance from the baseline is kept; its
                    // position along the baseline is dropped. For example, with baseline
                    // (0,0)–(10,0) and a drag to (3,7), the foot is (3,0) and the new point is
                    // (10,7).
                    Vector2 p1 = Line2d.FindFoot(dim.XLine1Point, dim.XLine2Point, position);
                    dim.DimLinePoint = dim.XLine2Point + position - p1;
                }
                else if (grip.Name == nameof(dim.TextLocation))
                {
                    // The text is the only grip placed freely, with no projection.
                    dim.TextLocation = position;
                }
            }
        }
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (DimAligned == null)
            {
                return;
            }
        }


        /// <summary>
        /// Starts from the base dimension properties, removes one entry, and splices sixteen
        /// line-and-arrow entries in at index 2. Array-type entries offer their Source values. Hide
        /// flags show as "关" or "开", and "关" means hidden. Colour entries translate between display
        /// names and stored values through ValueFrom.ColorList. A stored colour that matches no
        /// list value reads back as the default key.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var properties = base.GetPropertyObservers();
            // RemoveAt runs before InsertRange, so index 8 refers to the base list, which must
            // hold at least nine entries or this throws.
            properties.RemoveAt(8);
            var propertyInterests = new List<PropertyObserver>()
            {
                new PropertyObserver
                {
                    Name = "Arrows1",
                    DisplayName = "箭头1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>new string[]{ "实心闭合", "建筑标记"},
                    Getter = (ele)=>(ele as DimAligned).ArrowType_Start,
                    Setter = (ele,value)=> (ele as DimAligned).ArrowType_Start=value.ToString(),
                },
                new PropertyObserver
                {
                    Name = "Arrows2",
                    DisplayName = "箭头2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>new string[]{ "实心闭合", "建筑标记"},
                    Getter = (ele)=>(ele as DimAligned).ArrowType_End,
                    Setter = (ele,value)=> (ele as DimAligned).ArrowType_End=value.ToString(),
                },
                new PropertyObserver
                {
                    Name = "ArrowsSize",
                    DisplayName = "箭头大小",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = (ele)=>(ele as DimAligned).ArrowSize,
                    Setter = (ele,value)=> {
                        // Text that does not parse as a number is ignored without a message. A
                        // value of zero or less shows an error box and keeps the old arrow size.
                        if(double.TryParse(value.ToString(),out double arrowSize))
                        {
                            if(arrowSize > 0)
                            {
                                (ele as DimAligned).ArrowSize=arrowSize;
                            }
                            else
                            {
                                AppRuntime.UISystem.ShowMessageBox("必须非负","错误");
                            }
                        }
                    },
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.LineWeight_DimensionLine),
                    DisplayName = "尺寸线线宽",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = (ele)=>(ele as DimAligned).LineWeight_DimensionLine,
                    Setter = (ele,value)=> (ele as DimAligned).LineWeight_DimensionLine = value.ToString(),
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.LineWeight_ExtensionLine),
                    DisplayName = "尺寸界线宽度",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = (ele)=>(ele as DimAligned).LineWeight_ExtensionLine,
                    Setter = (ele,value)=> (ele as DimAligned).LineWeight_ExtensionLine = value.ToString(),
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.IsHide_Dimension1),
                    DisplayName = "尺寸线1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>ValueFrom.OpenOrClose,
                    Getter = (ele)=>(ele as DimAligned).IsHide_Dimension1 ? "关" : "开",
                    Setter = (ele,value)=> (ele as DimAligned).IsHide_Dimension1 = value =="关"? true : false,
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.IsHide_Dimension2),
                    DisplayName = "尺寸线2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>ValueFrom.OpenOrClose,
                    Getter = (ele)=>(ele as DimAligned).IsHide_Dimension2 ? "关" : "开",
                    Setter = (ele,value)=> (ele as DimAligned).IsHide_Dimension2 = value =="关"? true : false,
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.Color_DimensionLine),
                    DisplayName = "尺寸线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=> ValueFrom.ColorList.Keys.ToArray(),
                    Getter = (ele)=>ValueFrom.ColorList.FirstOrDefault(c=>c.Value == (ele as DimAligned).Color_DimensionLine).Key,
                    Setter = (ele,value)=> (ele as DimAligned).Color_DimensionLine  = ValueFrom.ColorList[(string)value],
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.LineType_DimensionLine),
                    DisplayName = "尺寸线的线型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>Linetypes,
                    Getter = (ele)=>(ele as DimAligned).LineType_DimensionLine,
                    Setter = (ele,value)=> (ele as DimAligned).LineType_DimensionLine = value.ToString(),
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.LineType_ExtensionLine1),
                    DisplayName = "尺寸界线1的线型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>Linetypes,
                    Getter = (ele)=>(ele as DimAligned).LineType_ExtensionLine1,
                    Setter = (ele,value)=> (ele as DimAligned).LineType_ExtensionLine1 = value.ToString(),
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.LineType_ExtensionLine2),
                    DisplayName = "尺寸界线2的线型",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>Linetypes,
                    Getter = (ele)=>(ele as DimAligned).LineType_ExtensionLine2,
                    Setter = (ele,value)=> (ele as DimAligned).LineType_ExtensionLine2 = value.ToString(),
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.IsHide_ExtensionLine1),
                    DisplayName = "尺寸界线1",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>ValueFrom.OpenOrClose,
                    Getter = (ele)=>(ele as DimAligned).IsHide_ExtensionLine1 ? "关" : "开",
                    Setter = (ele,value)=> (ele as DimAligned).IsHide_ExtensionLine1 = value.ToString()=="关"? true : false,
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.IsHide_ExtensionLine2),
                    DisplayName = "尺寸界线2",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=>ValueFrom.OpenOrClose,
                    Getter = (ele)=>(ele as DimAligned).IsHide_ExtensionLine2 ? "关" : "开",
                    Setter = (ele,value)=> (ele as DimAligned).IsHide_ExtensionLine2 = value.ToString()=="关"? true : false,
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.Color_ExtensionLine),
                    DisplayName = "尺寸界线颜色",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    PropType = PropertyType.Array,
                    Source = (ele)=> ValueFrom.ColorList.Keys.ToArray(),
                    Getter = (ele)=>ValueFrom.ColorList.FirstOrDefault(c=>c.Value == (ele as DimAligned).Color_ExtensionLine).Key,
                    Setter = (ele,value)=> (ele as DimAligned).Color_ExtensionLine  = ValueFrom.ColorList[(string)value],
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.ExceedingLength_ExtensionLine),
                    DisplayName = "尺寸界线范围",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = (ele)=>(ele as DimAligned).ExceedingLength_ExtensionLine,
                    Setter = (ele,value)=> {
                        // Same validation as arrow size: unparsable input is ignored, and values
                        // of zero or less are rejected with a message box.
                        if(double.TryParse(value.ToString(),out double exceedingLength))
                        {
                            if(exceedingLength > 0)
                            {
                                (ele as DimAligned).ExceedingLength_ExtensionLine=exceedingLength;
                            }
                            else
                            {
                                AppRuntime.UISystem.ShowMessageBox("必须非负","错误");
                            }
                        }
                    },
                },
                new PropertyObserver
                {
                    Name = nameof(DimAligned.OffsetLength_ExtensionLine),
                    DisplayName = "尺寸界线偏移",
                    CategoryName = "LineAndArrows",
                    CategoryDisplayName = "直线和箭头",
                    Getter = (ele)=>(ele as DimAligned).OffsetLength_ExtensionLine,
                    Setter = (ele,value)=> {
                        // Same validation again: only a parsed value greater than zero replaces
                        // the extension-line offset.
                        if(double.TryParse(value.ToString(),out double offsetLength))
                        {
                            if(offsetLength > 0)
                            {
                                (ele as DimAligned).OffsetLength_ExtensionLine=offsetLength;
                            }
                            else
                            {
                                AppRuntime.UISystem.ShowMessageBox("必须非负","错误");
                            }
                        }
                    },
                },
            };
            // Inserting at index 2 places the whole block after the first two base entries, in the
            // order listed above.
            properties.InsertRange(2, propertyInterests);
            return properties;
        }
    }

}
