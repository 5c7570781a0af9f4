/*
 * Runs the angular dimension command and handles the two angular dimension element types once they
 * exist. ExecCreate takes either an arc (a whole arc or an arc segment of a polyline) or two
 * lines, then a placement point. It creates a DimPoint3Angular or a DimLineAngular, and
 * CreateDimElement gives it a text object and adds it to the active element set. While the command
 * runs, DrawTemp builds a preview from the DimArc2d, DimLine2dStart and DimLine2dEnd fields that
 * ExecCreate fills and from the pointer position held by PointInputer. Grip editing runs in two
 * phases: SetDragGrip records the grip name and position during a drag and DrawDragGrip previews
 * the move on a clone; a last SetDragGrip call with isEnd true writes the recorded change through
 * SetProps. Draw renders both stored elements and that drag preview, and GetPropertyObservers
 * builds the property panel entries for these dimensions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;
using Elements = AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Action for angular dimensions. Instances built with an editor run the creation command, and
    /// the shared instance from Initilize, built without an editor, serves drawing, grips and
    /// properties for both element types.
    /// </summary>
    public class DimAngularAction : DimAction
    {
        #region 命令静态成员

        /// <summary>
        /// Holds one creation method with four prompt steps, built in the static constructor.
        /// ExecCreate reads Steps[0] to Steps[3] by index, so the array order must match the order
        /// in which the prompts are used.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods;

        #endregion

        /// <summary>
        /// Arc taken in step 0, either from an arc element or from an arc segment of a polyline. A
        /// non-null value makes DrawTemp preview the arc path rather than the two-line path.
        /// </summary>
        private AlbeDor.MathLib.Arc2d DimArc2d { get; set; }
        /// <summary>
        /// First line of the two-line path, taken from a line element or from a polyline line
        /// segment under the pick point.
        /// </summary>
        private AlbeDor.MathLib.Line2d DimLine2dStart { get; set; }
        /// <summary>
        /// Second line, set after the second element pick. DrawTemp previews the two-line path only
        /// when this and DimLine2dStart are both set.
        /// </summary>
        private AlbeDor.MathLib.Line2d DimLine2dEnd { get; set; }
        /// <summary>
        /// Name of the grip being dragged, recorded while the drag is in progress. The final
        /// SetDragGrip call compares it with the grip names given out by GetControlGrips.
        /// </summary>
        private string DimAngularName { get; set; }
        /// <summary>
        /// Pointer position recorded during the drag. The final SetDragGrip call applies this
        /// value, not the position passed to that call.
        /// </summary>
        private Vector2 DimAngularPosition { get; set; }
        /// <summary>
        /// Clone of the element being dragged. DrawDragGrip moves points on this copy, so the
        /// stored element only changes when the drag ends.
        /// </summary>
        private AlbeDor.Core.Elements.DimAngular DimAngular { get; set; }

        /// <summary>
        /// Set by the in-progress SetDragGrip calls and cleared by the final one. DrawDragGrip
        /// draws a preview only while it is true.
        /// </summary>
        private bool IsChange { get; set; }

        /// <summary>
        /// Point picker used for the placement point and the arc radius point. DrawTemp also reads
        /// its InputP as the live pointer position.
        /// </summary>
        private PointInputer PointInputer { get; set; }
        /// <summary>
        /// Element picker for the first and second selections. Its result carries the element in
        /// ValueX and the pick point in Extent.
        /// </summary>
        private ElementInputerOnce ElementInputerOnce { get; set; }

        /// <summary>
        /// Document taken from the runtime in the editor constructor. CreateDimElement creates the
        /// text objects through it.
        /// </summary>
        LcDocument LcDocument { get; set; }
        /// <summary>
        /// Used only by Initilize to build the shared instance, which never runs the command, so no
        /// inputers or document are set here.
        /// </summary>
        private DimAngularAction()
        {

        }

        /// <summary>
        /// Writes the command name to the command line and binds both inputers to the editor, so
        /// the prompts in ExecCreate appear in this editor.
        /// </summary>
        public DimAngularAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：DAG");
            PointInputer = new PointInputer(this.docEditor);
            ElementInputerOnce = new ElementInputerOnce(this.docEditor);
            LcDocument = this.docRt.Document;
        }

        #region 公开方法
        /// <summary>
        /// Fills CreateMethods once per type, before any instance is used.
        /// </summary>
        static DimAngularAction()
        {
            CreateMethods = new LcCreateMethod[]
            {
                new LcCreateMethod()
                {
                        Name="创建角度标注",
                        Description="创建角度标注",
                        Steps = new LcCreateStep[]
                    {
                        new LcCreateStep(){Name="Step0",Options="选择圆弧、圆、直线或 <指定顶点>:" },
                        new LcCreateStep(){Name="Step1",Options="指定角的第二个端点:" },
                        new LcCreateStep(){Name="Step2",Options="选择第二条直线:" },
                        new LcCreateStep(){Name="Step3",Options="指定标注弧线位置或 [多行文字(M)/文字(T)/角度(A)/象限点(Q)]:" },
                    }
                }
            };
        }
        #endregion

        #region 初始化

        /// <summary>
        /// Registers a single shared instance under both angular element types. Drawing, grip and
        /// property requests for either kind of dimension therefore come to this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.DimAngular = new DimAngularAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DimLineAngular, ElementActions.DimAngular);
            LcDocument.ElementActions.Add(BuiltinElementType.DimPoint3Angular, ElementActions.DimAngular);
        }
        #endregion

        #region 标注命令

        /// <summary>
        /// Runs the whole interaction. Step 0 picks the first element. An arc then takes a radius
        /// point and creates a DimPoint3Angular. A line takes a second line and a placement point
        /// and creates a DimLineAngular. Being async void, callers cannot await it, and the
        /// dimension is added to the view inside the method.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // 正在创建标注
            await base.StartCreating();

            //当前要创建的方式
            LcCreateMethod curMethod = CreateMethods[0];
            //当前创建结果
            DimAngular dimAngular = null;
            //交互是否已结束
            bool isEnd = false;
            //是否按圆弧标注
            bool isArcDim = false;
            //是否选择了圆
            bool isCircle = false;
            InputResult result = null;
            //输入交互步骤0
            //选择圆弧、圆、直线或 <指定顶点>:
            do
            {
                // Before an element pick, dynamic input is switched with SetInputUnState; before a
                // point pick, it is switched with SetInputCoordinate. Each loop repeats the prompt
                // while ValueX is empty, and ends the command on cancel or on a null result.
                var step = curMethod.Steps[0];//更新params输入
                this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                //开始交互
                result = await ElementInputerOnce.Execute(step.Options);
                if (ElementInputerOnce.isCancelled) { Cancel(); isEnd = true; break; }//取消创建
                if (result == null) { Cancel(); isEnd = true; break; }//结束创建
            } while (result.ValueX == null);//重新输入

            if (!isEnd)
            {
                // ValueX holds the picked element and Extent holds the pick point. The polyline
                // branch uses Extent to find the segment under the cursor.
                LcElement element = (LcElement)result.ValueX;
                if (element is Elements.LcArc)
                {
                    DimArc2d = ((Elements.LcArc)element).Arc;
                    isArcDim = true;
                }
                else if (element is Elements.LcPolyLine)
                {
                    Elements.LcPolyLine lcPolyLine = (Elements.LcPolyLine)element;
                    // A polyline takes the arc path only when an arc segment is found under the
                    // pick point.
                    isArcDim = false;
                    foreach (Curve2d curve2d in lcPolyLine.Curve2ds)
                    {
                        // A polyline segment is matched to the pick point within a tolerance of
                        // 200. An arc segment selects the arc path, and a line segment selects
                        // the two-line path.
                        if (curve2d.Type == Curve2dType.Line2d && curve2d.IsPointOn((Vector2)result.Extent, 200))
                        {
                            // Only the first matching segment in Curve2ds order is used, so where
                            // two segments meet near the pick, the earlier one decides the path.
                            DimLine2dStart = (Line2d)curve2d;
                            isArcDim = false;
                            break;
                        }
                        else if (curve2d.Type == Curve2dType.Arc2d && curve2d.IsPointOn((Vector2)result.Extent, 200))
                        {
                            DimArc2d = (Arc2d)curve2d;
                            isArcDim = true;
                            break;
                        }
                    }
                }
                else if (element is Elements.LcCircle)
                {
                    // A circle only sets this flag. No geometry is stored from the circle itself.
                    isCircle = true;
                }
                else if (element is Elements.LcLine)
                {
                    DimLine2dStart = ((Elements.LcLine)element).Line;
                }
                else
                {
                    // Any other element type ends the command without creating a dimension.
                    // EndCreating still runs at the bottom of the method.
                    Cancel();
                    isEnd = true;
                }
            }

            // Arc path: one more point fixes how far from the arc center the dimension arc sits.
            if (!isEnd && isArcDim)
            {
                //输入1
                //指定角的第二个端点:
                do
                {
                    var step1 = curMethod.Steps[1];//更新params输入
                    // The radius point is a coordinate input, so dynamic input is switched back
                    // from the element-pick mode used in step 0.
                    this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                    //开始交互
                    result = await PointInputer.Execute(step1.Options, false);
                    if (PointInputer.isCancelled) { Cancel(); isEnd = true; break; }//取消创建
                    if (result == null) { Cancel(); isEnd = true; break; }//结束创建
                } while (result.ValueX == null);//重新输入
                if (!isEnd)
                {
                    // Only the pick's distance from the center matters, not its direction.
                    // Example: center (0,0), radius 10, start angle 0, end angle π/2, pick at
                    // (0,20). Then angle = π/2 and dimRadius = 20. The arc midpoint at 45° is
                    // turned by an eighth of the sweep (11.25°), and the result is moved outward
                    // by 20 − 10 = 10, so it lands at radius 20.
                    double angle = DimArc2d.EndAngle - DimArc2d.StartAngle;
                    double dimRadius = Vector2.Distance(DimArc2d.Center, (Vector2)result.ValueX);
                    Vector2 arcPoint = DimArc2d.Midp.Clone().RotateAround(DimArc2d.Center, -angle * 1 / 8);
                    Vector2 dimArcPoint = arcPoint + (arcPoint - DimArc2d.Center).Normalize() * (dimRadius - DimArc2d.Radius);
                    // Passes the arc start, the center, the arc end and the computed arc point, in
                    // that order. The created element stores these as its definition points.
                    dimAngular = this.docRt.Document.CreateObject<Elements.DimPoint3Angular>(DimArc2d.Startp, DimArc2d.Center, DimArc2d.Endp, dimArcPoint);
                }
            }
            else if (!isEnd)
            {
                // Two-line path. A circle choice first takes one point input, shown with the
                // step-2 prompt, before the element pick below.
                if (isCircle)
                {
                    //输入2
                    //选择第二条直线:
                    do
                    {
                        var step = curMethod.Steps[2];//更新params输入
                        //开始交互
                        result = await PointInputer.Execute(step.Options, false);
                        if (PointInputer.isCancelled) { Cancel(); isEnd = true; break; }//取消创建
                        if (result == null) { Cancel(); isEnd = true; break; }//结束创建
                    } while (result.ValueX == null);//重新输入
                }
                // Picks the second element. An element pick needs the unstated dynamic input mode
                // again.
                if (!isEnd)
                {
                    //输入3
                    //选择第二条直线:
                    do
                    {
                        var step = curMethod.Steps[2];//更新params输入
                        this.ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                        //开始交互
                        result = await ElementInputerOnce.Execute(step.Options);
                        if (ElementInputerOnce.isCancelled) { Cancel(); isEnd = true; break; }//取消创建
                        if (result == null) { Cancel(); isEnd = true; break; }//结束创建
                    } while (result.ValueX == null);//重新输入
                }
                if (!isEnd)
                {
                    // A non-line pick only writes a message and leaves DimLine2dEnd unchanged. The
                    // placement prompt below still runs.
                    LcElement element = (LcElement)result.ValueX;
                    if (element is Elements.LcLine)
                    {
                        DimLine2dEnd = ((Elements.LcLine)element).Line;
                    }
                    else if(element is Elements.LcPolyLine)
                    {
                        Elements.LcPolyLine lcPolyLine = (Elements.LcPolyLine)element;
                        // For a polyline as the second pick, only line segments are matched,
                        // within a tolerance of 10 of the pick point; arc segments are skipped.
                        foreach (Curve2d curve2d in lcPolyLine.Curve2ds)
                        {
                            if (curve2d.Type == Curve2dType.Line2d && curve2d.IsPointOn((Vector2)result.Extent, 10))
                            {
                                DimLine2dEnd = (Line2d)curve2d;
                                break;
                            }
                        }
                    }
                    else
                    {
                        this.commandCenter.WriteInfo("所选对象不是直线。");
                    }

                    //输入4
                    //指定标注弧线位置或 [多行文字(M)/文字(T)/角度(A)/象限点(Q)]:
                    do
                    {
                        var step1 = curMethod.Steps[3];//更新params输入
                        this.PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                        //开始交互
                        result = await PointInputer.Execute(step1.Options, false);
                        if (PointInputer.isCancelled) { Cancel(); isEnd = true; break; }//取消创建
                        if (result == null) { Cancel(); isEnd = true; break; }//结束创建
                    } while (result.ValueX == null);//重新输入
                    // Both lines must be set for a DimLineAngular to be created. Otherwise the
                    // placement point is taken and the command ends without a dimension.
                    if (!isEnd && DimLine2dStart != null && DimLine2dEnd != null)
                    {
                        Vector2 dimArcPoint = (Vector2)result.ValueX;
                        // Stores both lines' start and end points, then the placement point, which
                        // decides on which side of the vertex the arc is drawn.
                        dimAngular = this.docRt.Document.CreateObject<Elements.DimLineAngular>(DimLine2dStart.Start, DimLine2dStart.End, DimLine2dEnd.Start, DimLine2dEnd.End, dimArcPoint);
                    }
                }
            }

            // A null result here covers cancel, an empty result, an unsupported element and
            // missing lines. Every branch falls through to this point, so EndCreating runs on
            // every exit path.
            if (dimAngular != null)
            {
                CreateDimElement(dimAngular);
            }
            EndCreating();
        }


        #endregion
        /// <summary>
        /// Attaches a new text object to a freshly created angular dimension and then adds the
        /// dimension to the active element set. Both subtype branches do the same work; they differ
        /// only in the type they cast to.
        /// </summary>
        void CreateDimElement(DimAngular dimAngular)
        {

            if(dimAngular is Elements. DimPoint3Angular dimPoint3Angular)
            {
                Elements.LcText dimText = LcDocument.CreateObject<Elements.LcText>();
                dimPoint3Angular.DimText = dimText;
                // The text starts at the midpoint of the dimension arc. SetDragGrip and
                // DrawDragGrip later move it from here.
                dimPoint3Angular.TextLocation = dimPoint3Angular.DimArc2d.Midp;
                //first set values
                dimText.Height = dimPoint3Angular.TextHeight * dimPoint3Angular.DimScale;
                dimText.Color = dimPoint3Angular.TextColor;
                dimText.TextStyleName = dimPoint3Angular.TextStyle;
                dimText.AlignmentMode = Alignment.MiddleCenter;
            }
            if(dimAngular is Elements.DimLineAngular dimLineAngular)
            {

                Elements.LcText dimText = LcDocument.CreateObject<Elements.LcText>();
                dimLineAngular.DimText = dimText;
                dimLineAngular.TextLocation = dimLineAngular.DimArc2d.Midp;
                //first set values
                dimText.Height = dimLineAngular.TextHeight * dimLineAngular.DimScale;
                dimText.Color = dimLineAngular.TextColor;
                dimText.TextStyleName = dimLineAngular.TextStyle;
                dimText.AlignmentMode = Alignment.MiddleCenter;
            }
            // Runs after the text is attached, so the dimension already has its DimText when it is
            // added.
            vportRt.ActiveElementSet.AddLcDim(dimAngular);
        }

        #region 显示模块

        /// <summary>
        /// Renders a stored angular dimension, or the clone during a grip drag, with the given
        /// transform. Extension lengths are scaled by DimScale. Example:
        /// ExceedingLength_ExtensionLine 1.25 with DimScale 2 gives 2.5 drawing units past the arc.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            DimAngular dimAngular = (DimAngular)element;

            double extensionElength = dimAngular.ExceedingLength_ExtensionLine * dimAngular.DimScale;//尺寸界线超出的长度

            double offsetLength = dimAngular.OffsetLength_ExtensionLine * dimAngular.DimScale;//尺寸界线偏离起点的距离

            LcPaint dimLinePaint = GetDimensionLineDrawPen(dimAngular);
            LcPaint exline1Paint = GetExtensionLine1DrawPen(dimAngular);
            LcPaint exline2Paint = GetExtensionLine2DrawPen(dimAngular);

            if (dimAngular is Elements.DimPoint3Angular dimPoint3Angular)
            {
                //角的两侧尺寸线
                if (!dimPoint3Angular.IsHide_Dimension1)
                {
                    DrawCADArrow(canvas, dimPoint3Angular, matrix, dimPoint3Angular.ArrowType_Start, dimPoint3Angular.DimArc2d.Startp, 90 + dimPoint3Angular.DimArc2d.StartAngle * 180 / Math.PI);
                    canvas.DrawCurve(dimLinePaint, Arc2d.CreatePCE(dimPoint3Angular.DimArc2d.Startp, dimPoint3Angular.DimArc2d.Center, dimPoint3Angular.DimArc2d.Midp), matrix);
                }
                if (!dimPoint3Angular.IsHide_Dimension2)
                {
                    // The end arrow uses the end angle in degrees minus 90, pointing back along
                    // the arc. Example: an end angle of π gives 90°.
                    DrawCADArrow(canvas, dimPoint3Angular, matrix, dimPoint3Angular.ArrowType_End, dimPoint3Angular.DimArc2d.Endp, -90 + dimPoint3Angular.DimArc2d.EndAngle * 180 / Math.PI);
                    canvas.DrawCurve(dimLinePaint, Arc2d.CreatePCE(dimPoint3Angular.DimArc2d.Midp, dimPoint3Angular.DimArc2d.Center, dimPoint3Angular.DimArc2d.Endp), matrix);
                }

                //界线
                if (!dimPoint3Angular.IsHide_ExtensionLine1)
                {
                    Vector2 exline1Dir = (dimPoint3Angular.XLine1Point - dimPoint3Angular.CenterPoint).Normalize();
                    canvas.DrawLine(exline1Paint, dimPoint3Angular.XLine1Point + exline1Dir * offsetLength,
                                                  dimPoint3Angular.DimArc2d.Startp + exline1Dir * extensionElength, matrix);
                }

                if (!dimPoint3Angular.IsHide_ExtensionLine2)
                {
                    Vector2 exline2Dir = (dimPoint3Angular.DimArc2d.Endp - dimPoint3Angular.XLine2Point).Normalize();
                    canvas.DrawLine(exline2Paint, dimPoint3Angular.XLine2Point + exline2Dir * offsetLength,
                                                  dimPoint3Angular.DimArc2d.Endp + exline2Dir * extensionElength, matrix);
                }

                //绘制标注文字
                double textRotation = ((dimPoint3Angular.DimText.Location - dimPoint3Angular.CenterPoint).Normalize().Angle()) * 180 / Math.PI;
                // The text is drawn from the element's stored DimText.
                DrawDimText(canvas, dimPoint3Angular, matrix);

            }
            if(dimAngular is Elements.DimLineAngular dimLineAngular)
            {
                //角的两侧尺寸线
                if (!dimLineAngular.IsHide_Dimension1)
                {
                    DrawCADArrow(canvas, dimLineAngular, matrix, dimLineAngular.ArrowType_Start, dimLineAngular.DimArc2d.Startp, 90 + dimLineAngular.DimArc2d.StartAngle * 180 / Math.PI);
                    canvas.DrawCurve(dimLinePaint, Arc2d.CreatePCE(dimLineAngular.DimArc2d.Startp, dimLineAngular.DimArc2d.Center, dimLineAngular.DimArc2d.Midp), matrix);
                }
                if (!dimLineAngular.IsHide_Dimension2)
                {
                    DrawCADArrow(canvas, dimLineAngular, matrix, dimLineAngular.ArrowType_End, dimLineAngular.DimArc2d.Endp, -90 + dimLineAngular.DimArc2d.EndAngle * 180 / Math.PI);
                    canvas.DrawCurve(dimLinePaint, Arc2d.CreatePCE(dimLineAngular.DimArc2d.Midp, dimLineAngular.DimArc2d.Center, dimLineAngular.DimArc2d.Endp), matrix);

                }

                // Rebuilds both definition lines from the stored endpoints, so the extension line
                // tests below use the element's current geometry.
                Line2d xline1 = new Line2d(dimLineAngular.XLine1Start, dimLineAngular.XLine1End);
                Line2d xline2 = new Line2d(dimLineAngular.XLine2Start, dimLineAngular.XLine2End);



                //界线
                if (!dimLineAngular.IsHide_ExtensionLine1)
                {
                    // An extension line is drawn only when the arc start lies on the infinite line
                    // through a definition line but outside its segment. It starts from the nearer
                    // segment end. Example: segment (0,0)-(10,0) and arc start (15,0): the point
                    // is on the line but not on the segment, its distances to the ends are 15 and
                    // 5, so the line starts at (10,0). Both lines are tested because the arc start
                    // may fall on either of them.
                    Vector2 exline1Dir = (dimLineAngular.DimArc2d.Startp - dimLineAngular.DimArc2d.Center).Normalize();
                    if (!xline1.IsPointOn(dimLineAngular.DimArc2d.Startp) && Line2d.IsPointOnLine(dimLineAngular.DimArc2d.Startp, xline1))
                    {
                        if (Vector2.Distance(dimLineAngular.DimArc2d.Startp, xline1.Start) < Vector2.Distance(dimLineAngular.DimArc2d.Startp, xline1.End))
                        {
                            canvas.DrawLine(exline1Paint, xline1.Start + exline1Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Startp + exline1Dir * extensionElength, matrix);
                        }
                        else
                        {
                            canvas.DrawLine(exline1Paint, xline1.End + exline1Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Startp + exline1Dir * extensionElength, matrix);
                        }
                    }
                    if (!xline2.IsPointOn(dimLineAngular.DimArc2d.Startp) && Line2d.IsPointOnLine(dimLineAngular.DimArc2d.Startp, xline2))
                    {
                        if (Vector2.Distance(dimLineAngular.DimArc2d.Startp, xline2.Start) < Vector2.Distance(dimLineAngular.DimArc2d.Startp, xline2.End))
                        {
                            canvas.DrawLine(exline1Paint, xline2.Start + exline1Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Startp + exline1Dir * extensionElength, matrix);
                        }
                        else
                        {
                            canvas.DrawLine(exline1Paint, xline2.End + exline1Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Startp + exline1Dir * extensionElength, matrix);
                        }
                    }
                }

                if (!dimLineAngular.IsHide_ExtensionLine2)
                {
                    // Same test for the arc end. The direction runs from the arc center out
                    // through the arc end, and again the nearer end of whichever line carries the
                    // point is the start.
                    Vector2 exline2Dir = (dimLineAngular.DimArc2d.Endp - dimLineAngular.DimArc2d.Center).Normalize();
                    if (!xline1.IsPointOn(dimLineAngular.DimArc2d.Endp) && Line2d.IsPointOnLine(dimLineAngular.DimArc2d.Endp, xline1))
                    {
                        if (Vector2.Distance(dimLineAngular.DimArc2d.Endp, xline1.Start) < Vector2.Distance(dimLineAngular.DimArc2d.Endp, xline1.End))
                        {
                            canvas.DrawLine(exline1Paint, xline1.Start + exline2Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Endp + exline2Dir * extensionElength, matrix);
                        }
                        else
                        {
                            canvas.DrawLine(exline1Paint, xline1.End + exline2Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Endp + exline2Dir * extensionElength, matrix);
                        }
                    }
                    if (!xline2.IsPointOn(dimLineAngular.DimArc2d.Endp) && Line2d.IsPointOnLine(dimLineAngular.DimArc2d.Endp, xline2))
                    {
                        if (Vector2.Distance(dimLineAngular.DimArc2d.Endp, xline2.Start) < Vector2.Distance(dimLineAngular.DimArc2d.Endp, xline2.End))
                        {
                            canvas.DrawLine(exline1Paint, xline2.Start + exline2Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Endp + exline2Dir * extensionElength, matrix);
                        }
                        else
                        {
                            canvas.DrawLine(exline1Paint, xline2.End + exline2Dir * offsetLength,
                                                          dimLineAngular.DimArc2d.Endp + exline2Dir * extensionElength, matrix);
                        }
                    }
                }


                Line2d xline11 = new Line2d(dimLineAngular.XLine1Start, dimLineAngular.XLine1End);
                Line2d xline22 = new Line2d(dimLineAngular.XLine2Start, dimLineAngular.XLine2End);
                
                //绘制标注文字
                Elements.LcText lcText = dimLineAngular.DimText;
                // Intersection of the two definition lines, the vertex of the measured angle.
                Vector2 a = Line2d.GetIntersection(xline11, xline22);
                double textRotation = ((lcText.Location - a).Normalize().Angle()) * 180 / Math.PI;
                // Text is drawn from the element's DimText, whose location CreateDimElement,
                // SetDragGrip or DrawDragGrip set.
                DrawDimText(canvas, dimLineAngular, matrix);

            }

        }

        /// <summary>
        /// 鼠标绘制临时图形，鼠标移动
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            // The preview uses the document's active dimension style rather than an element,
            // because no element exists yet while the command runs.
            Elements.LcDimStyle dimStyle = docRt.Document.ActiveDimStyle;
            Vector2 inputP = PointInputer.InputP;

            // Before the first pick, none of the fields are set, so nothing is drawn.
            if (DimArc2d == null && DimLine2dStart == null && DimLine2dEnd == null)
            {
                return;
            }

            double extensionElength = dimStyle.ExceedingLength_ExtensionLine;//尺寸界线超出的长度

            double offsetLength = dimStyle.OffsetLength_ExtensionLine;//尺寸界线偏离起点的距离

            // The arrow length is ArrowSize times DimScale, while the two extension lengths above
            // are taken from the style unscaled. Example: ArrowSize 2.5 with DimScale 2 gives a
            // length of 5, a width of 7 and a bit width of 7/9.
            double arrowLength = dimStyle.ArrowSize * dimStyle.DimScale;//箭头大小

            double arrowWidth = 1.4 * arrowLength;//箭头宽度

            double arrowBİtWidth = arrowWidth / 9;
            LcPaint dimLinePaint =  GetAuxDimensionLineDrawPen();
            LcPaint exline1Paint = GetAuxExtensionLine1DrawPen();
            LcPaint exline2Paint = GetAuxExtensionLine2DrawPen();
            if (DimArc2d != null)
            {
                // Arc path: the preview dimension arc is derived from the picked arc and the
                // current pointer position.
                Arc2d dimArc = FromNewVector2GetArc2d(DimArc2d, inputP);
                //角的两侧尺寸线
                if (!dimStyle.IsHide_Dimension1)
                {
                    DrawAuxStartArrow(canvas, dimArc.Startp, 90 + dimArc.StartAngle * 180 / Math.PI, arrowWidth, arrowBİtWidth);
                    canvas.DrawCurve(dimLinePaint, dimArc, new Matrix3());
                }
                if (!dimStyle.IsHide_Dimension2)
                {
                    DrawAuxEndArrow(canvas, dimArc.Endp, -90 + dimArc.EndAngle * 180 / Math.PI, arrowWidth, arrowBİtWidth);

                    canvas.DrawCurve(dimLinePaint, dimArc, new Matrix3());
                }

                //界线
                if (!dimStyle.IsHide_ExtensionLine1)
                {
                    // The extension line runs from the preview arc start toward the picked arc's
                    // start, offset from the preview end and reaching extensionElength past the
                    // picked arc.
                    Vector2 exline1Dir = (DimArc2d.Startp - dimArc.Startp).Normalize();
                    Line2d exline1Start = new Line2d(dimArc.Startp + exline1Dir * offsetLength,
                                                                  DimArc2d.Startp + exline1Dir * extensionElength);
                    canvas.DrawCurve(exline1Paint, exline1Start, new Matrix3());
                }

                if (!dimStyle.IsHide_ExtensionLine2)
                {
                    Vector2 exline2Dir = (DimArc2d.Endp - dimArc.Endp).Normalize();
                    Line2d exline2Start = new Line2d(dimArc.Endp + exline2Dir * offsetLength,
                                                                  DimArc2d.Endp + exline2Dir * extensionElength);
                    canvas.DrawCurve(exline2Paint, exline2Start, new Matrix3());
                }


                //绘制标注文字
                Vector2 textPoint = DimArc2d.Center + (DimArc2d.Midp-DimArc2d.Center).Normalize()*dimArc.Radius;

               



                double textRotation;
                // The text follows the chord between the arc ends. Its direction is chosen from
                // whether the midpoint lies above the center and from the arc's orientation.
                // Example: a counterclockwise arc from (10,0) to (0,10) around the origin has its
                // midpoint above the center, so the chord is taken from (0,10) to (10,0).
                if(DimArc2d.Midp.Y> DimArc2d.Center.Y)
                {
                    textRotation = DimArc2d.IsClockwise ? (new Line2d(DimArc2d.Startp, DimArc2d.Endp).Angle * 180 / Math.PI) : (new Line2d(DimArc2d.Endp, DimArc2d.Startp).Angle * 180 / Math.PI);
                }
                else
                {
                    textRotation = DimArc2d.IsClockwise ? (new Line2d(DimArc2d.Endp, DimArc2d.Startp).Angle * 180 / Math.PI) :( new Line2d(DimArc2d.Startp, DimArc2d.Endp).Angle * 180 / Math.PI);

                }

                // Text size is TextHeight times DimScale. The text is placed at the point on the
                // picked arc's mid-direction at the preview radius.
                LcTextPaint dimPaint = new LcTextPaint()
                {
                    Color = new AlbeDor.MathLib.Color(0xFFFFFF),
                    FontName = "仿宋",
                    //设置字体
                    FontName2 = "仿宋",
                    //字体大小
                    Size = dimStyle.TextHeight * dimStyle.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = textPoint,
                    Rotation = textRotation
                };

                // The label is the sweep in degrees, folded below 180. Example: a sweep of 270°
                // gives |270 − 360| = 90 and is shown as "90.00"; a sweep of 120° stays 120.
                double angle = Math.Abs((DimArc2d.EndAngle - DimArc2d.StartAngle) * 180 / Math.PI);
                angle = angle < 180 ? angle : Math.Abs(angle - 360);

                canvas.DrawText(dimPaint, angle.ToString("0.00"), new Matrix3(), out List<Box3> box3s);
            }
            else if (DimLine2dStart != null && DimLine2dEnd != null)
            {
                //绘制角的两侧标注线                
                Vector2 dimArcPoint = Line2d.GetIntersection(DimLine2dStart, DimLine2dEnd);
                // Parallel lines have no intersection, so the preview is skipped until the second
                // line meets the first.
                if(dimArcPoint == null)
                {
                    return;
                }                
                // The pointer's distance from the vertex sets the preview radius.
                double dimRadius = Vector2.Distance(inputP, dimArcPoint);
                // Feet of the perpendiculars from the pointer onto each line. They give the
                // direction of each arc end from the vertex.
                Vector2 startArcPoint = Line2d.FindFoot(DimLine2dStart.Start, DimLine2dStart.End, inputP);
                Vector2 enndArcPoint = Line2d.FindFoot(DimLine2dEnd.Start, DimLine2dEnd.End, inputP);
                Vector2 dimStartp = !Line2d.IsIntersectionFiniteLine(new Line2d(inputP, startArcPoint), DimLine2dEnd) ? 
                                           dimArcPoint + (startArcPoint - dimArcPoint).Normalize() * dimRadius :
                                           dimArcPoint + (dimArcPoint - startArcPoint).Normalize() * dimRadius;
                Vector2 dimEndp = !Line2d.IsIntersectionFiniteLine(new Line2d(inputP, enndArcPoint), DimLine2dStart) ?
                                           dimArcPoint + (enndArcPoint - dimArcPoint).Normalize() * dimRadius:
                                           dimArcPoint + (dimArcPoint - enndArcPoint).Normalize() * dimRadius;
                // The three side tests choose which of the two three-point arcs through the
                // pointer is built, so the arc runs from one line to the other and passes under
                // the cursor.
                int order1 = GeoUtil.PointLocationWithLine(dimArcPoint, dimStartp,inputP);
                int order2 = GeoUtil.PointLocationWithLine(dimArcPoint, dimEndp, inputP);
                int order3 = GeoUtil.PointLocationWithLine(dimArcPoint, dimEndp, dimStartp);
                // Both choices pass through inputP and swap only the start and end, which decides
                // the sweep direction and so which ends carry the start and end arrows.
                Arc2d dimArc = ((order1 == order2 && order3 < 0) || (order2 > 0 && order1 < 0)) ? Arc2d.CreateARC(dimStartp, inputP, dimEndp) : Arc2d.CreateARC(dimEndp, inputP, dimStartp);

                //角的两侧尺寸线
                if (!dimStyle.IsHide_Dimension1)
                {
                    // Arrow angles are the tangents at the arc ends, as in Draw, but use the
                    // preview arc and style sizes.
                    DrawAuxStartArrow(canvas, dimArc.Startp, 90 + dimArc.StartAngle * 180 / Math.PI, arrowWidth, arrowBİtWidth);
                    canvas.DrawCurve(dimLinePaint, dimArc, new Matrix3());
                }
                if (!dimStyle.IsHide_Dimension2)
                {
                    DrawAuxEndArrow(canvas, dimArc.Endp, -90 + dimArc.EndAngle * 180 / Math.PI, arrowWidth, arrowBİtWidth);

                    canvas.DrawCurve(dimLinePaint, dimArc, new Matrix3());
                }
                //界线
                if (!dimStyle.IsHide_ExtensionLine1)
                {
                    Vector2 exline1Dir = (dimArc.Startp - dimArc.Startp).Normalize();
                    Line2d exline1Start = new Line2d(dimArc.Startp + exline1Dir * offsetLength,
                                                                  dimArc.Startp + exline1Dir * extensionElength);

                    canvas.DrawCurve(exline1Paint, exline1Start, new Matrix3());
                }

                if (!dimStyle.IsHide_ExtensionLine2)
                {
                    Vector2 exline2Dir = (dimArc.Endp - dimArc.Endp).Normalize();
                    Line2d exline2Start = new Line2d(dimArc.Endp + exline2Dir * offsetLength,
                                                                  dimArc.Endp + exline2Dir * extensionElength);

                    canvas.DrawCurve(exline2Paint, exline2Start, new Matrix3());
                }

                //绘制标注文字
                Vector2 textPoint = dimArc.Center + (dimArc.Midp - dimArc.Center).Normalize() * dimArc.Radius;


                double textRotation;
                // Same chord-based text rotation as the arc path, applied to the preview arc built
                // from the two lines.
                if (dimArc.Midp.Y > dimArc.Center.Y)
                {
                    textRotation = dimArc.IsClockwise ? (new Line2d(dimArc.Startp, dimArc.Endp).Angle * 180 / Math.PI) : (new Line2d(dimArc.Endp, dimArc.Startp).Angle * 180 / Math.PI);
                }
                else
                {
                    textRotation = dimArc.IsClockwise ? (new Line2d(dimArc.Endp, dimArc.Startp).Angle * 180 / Math.PI) : (new Line2d(dimArc.Startp, dimArc.Endp).Angle * 180 / Math.PI);

                }


                LcTextPaint dimPaint = new LcTextPaint()
                {
                    Color = new AlbeDor.MathLib.Color(0xFFFFFF),
                    FontName = "仿宋",
                    //设置字体
                    FontName2 = "仿宋",
                    //字体大小
                    Size = dimStyle.TextHeight * dimStyle.DimScale,
                    WordSpace = 5,
                    WidthFactor = 1,
                    Position = textPoint,
                    Rotation = textRotation
                };


                // Same folding of the sweep below 180° as the arc path before printing with two
                // decimals.
                double angle = Math.Abs((dimArc.EndAngle - dimArc.StartAngle) * 180 / Math.PI);
                angle = angle < 180 ? angle : Math.Abs(angle - 360);
                canvas.DrawText(dimPaint, angle.ToString("0.00"), new Matrix3(), out List<Box3> box3s2);
            }
        }

        #endregion
        #region 夹点编辑模块

        /// <summary>
        /// Returns the grips for one element. Their Name strings are matched in SetDragGrip and
        /// DrawDragGrip, so a name must stay the same in all three places. A DimPoint3Angular has
        /// five grips and a DimLineAngular six.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            Elements.DimAngular dimAngular = (Elements.DimAngular)element;
            List<ControlGrip> controlGrips = new List<ControlGrip>();
            if(dimAngular is Elements.DimPoint3Angular dimPoint3Angular)
            {
                ControlGrip grip1 = new ControlGrip() { Element = dimPoint3Angular, Name = "XLine1Point", Position = dimPoint3Angular.XLine1Point };
                controlGrips.Add(grip1);
                ControlGrip grip2 = new ControlGrip() { Element = dimPoint3Angular, Name = "XLine2Point", Position = dimPoint3Angular.XLine2Point };
                controlGrips.Add(grip2);
                ControlGrip grip3 = new ControlGrip() { Element = dimPoint3Angular, Name = "ArcPoint", Position = dimPoint3Angular.ArcPoint };
                controlGrips.Add(grip3);
                ControlGrip grip4 = new ControlGrip() { Element = dimPoint3Angular, Name = "CenterPoint", Position = dimPoint3Angular.CenterPoint };
                controlGrips.Add(grip4);
                // The text grip sits a third of the text height from the text location along
                // TextOffsetDir. Example: height 3 puts it 1 unit off along that direction.
                ControlGrip grip5 = new ControlGrip() { Element = dimPoint3Angular, Name = "TextPoint", Position = dimPoint3Angular.DimText.Location + dimPoint3Angular.TextOffsetDir * dimPoint3Angular.DimText.Height/3};
                controlGrips.Add(grip5);
            }
            if (dimAngular is Elements.DimLineAngular dimLineAngular)
            {
                ControlGrip grip1 = new ControlGrip() { Element = dimLineAngular, Name = "XLine1Start", Position = dimLineAngular.XLine1Start };
                controlGrips.Add(grip1);
                ControlGrip grip2 = new ControlGrip() { Element = dimLineAngular, Name = "XLine1End", Position = dimLineAngular.XLine1End };
                controlGrips.Add(grip2);
                ControlGrip grip3 = new ControlGrip() { Element = dimLineAngular, Name = "XLine2Start", Position = dimLineAngular.XLine2Start };
                controlGrips.Add(grip3);
                ControlGrip grip4 = new ControlGrip() { Element = dimLineAngular, Name = "XLine2End", Position = dimLineAngular.XLine2End };
                controlGrips.Add(grip4);
                // The arc point grip moves the dimension arc in or out. The four endpoint grips
                // move the definition lines themselves.
                ControlGrip grip5 = new ControlGrip() { Element = dimLineAngular, Name = "ArcPoint", Position = dimLineAngular.ArcPoint };
                controlGrips.Add(grip5);

                ControlGrip grip6 = new ControlGrip() { Element = dimLineAngular, Name = "TextPoint", Position = dimLineAngular.DimText.Location + dimLineAngular.TextOffsetDir * dimLineAngular.DimText.Height / 3 };
                controlGrips.Add(grip6);
            }
            return controlGrips.ToArray();
        }

        /// <summary>
        /// Called during a drag with isEnd false, and once more at the end with isEnd true. Each
        /// call refreshes the DimAngular clone. In-progress calls only record the name and position
        /// and return; the final call applies the recorded values to the element through SetProps.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            Elements.DimAngular dimAngular = (Elements.DimAngular)element;
            DimAngular = (Elements.DimAngular)element.Clone();

            if (isEnd == false)
            {
                DimAngularName = grip.Name;
                DimAngularPosition = position;
                IsChange = true;
                return;
            }
            IsChange = false;
            if (dimAngular is Elements.DimPoint3Angular dimPoint3Angular)
            {
                if (DimAngularName == "XLine1Point")
                {
                    dimPoint3Angular.SetProps((Elements.DimPoint3Angular.PN_XLine1Point, DimAngularPosition));
                }
                if (DimAngularName == "XLine2Point")
                {
                    dimPoint3Angular.SetProps((Elements.DimPoint3Angular.PN_XLine2Point, DimAngularPosition));
                }
                if (DimAngularName == "ArcPoint")
                {
                    // Keeps the arc point's direction from the center and changes only its radius.
                    // Example: center (0,0) with the arc point at (10,0), dragged to (0,15), gives
                    // radius 15 and a new arc point at (15,0).
                    double radius = Vector2.Distance(DimAngularPosition, dimPoint3Angular.DimArc2d.Center);
                    Vector2 a = dimPoint3Angular.CenterPoint + (dimPoint3Angular.ArcPoint - dimPoint3Angular.DimArc2d.Center).Normalize() * radius;
                    dimPoint3Angular.SetProps((Elements.DimPoint3Angular.PN_ArcPoint, a));
                }
                if (DimAngularName == "CenterPoint")
                {
                    dimPoint3Angular.SetProps((Elements.DimPoint3Angular.PN_CenterPoint, DimAngularPosition));
                }
                if (DimAngularName == "TextPoint")
                {
                    // Moving the text also moves the arc point to the text's distance from the
                    // center, along the arc point's old direction. All point values go through a
                    // single PN_DimData SetProps call, with the other three points kept as they
                    // were.
                    dimPoint3Angular.IsTextPositionChange = true;
                    Point3AngularData point3AngularData = new Elements.Point3AngularData();
                    point3AngularData.TextLocation = DimAngularPosition;
                    double radius = Vector2.Distance(DimAngularPosition, dimPoint3Angular.CenterPoint);
                    Vector2 a = dimPoint3Angular.CenterPoint + (dimPoint3Angular.ArcPoint - dimPoint3Angular.CenterPoint).Normalize() * radius;
                    point3AngularData.ArcPoint = a;
                    point3AngularData.CenterPoint = dimPoint3Angular.CenterPoint;
                    point3AngularData.XLine1Point = dimPoint3Angular.XLine1Point;
                    point3AngularData.XLine2Point = dimPoint3Angular.XLine2Point;
                    dimPoint3Angular.SetProps((Elements.DimPoint3Angular.PN_DimData, point3AngularData));
                }
            }
            if (dimAngular is Elements.DimLineAngular dimLineAngular)
            {
                if (DimAngularName == "XLine1Start")
                {
                    // After an endpoint moves, the arc point is rebuilt from the element's
                    // DimArc2d as read after the SetProps call. It is set an eighth of the sweep
                    // off the arc midpoint, at the old arc point's distance from the center, using
                    // the same formula ExecCreate uses for the arc path.
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_XLine1Start, DimAngularPosition));
                    double angle = dimLineAngular.DimArc2d.EndAngle - dimLineAngular.DimArc2d.StartAngle;
                    double radius = Vector2.Distance(dimLineAngular.DimArc2d.Center, dimLineAngular.ArcPoint);
                    Vector2 arcPoint = dimLineAngular.DimArc2d.Midp.Clone().RotateAround(dimLineAngular.DimArc2d.Center, -angle * 1 / 8);
                    Vector2 dimArcPoint = arcPoint + (arcPoint - dimLineAngular.DimArc2d.Center).Normalize() * (radius - dimLineAngular.DimArc2d.Radius);
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_ArcPoint, dimArcPoint));
                }
                if (DimAngularName == "XLine1End")
                {
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_XLine1End, DimAngularPosition));
                    double angle = dimLineAngular.DimArc2d.EndAngle - dimLineAngular.DimArc2d.StartAngle;
                    double radius = Vector2.Distance(dimLineAngular.DimArc2d.Center, dimLineAngular.ArcPoint);
                    Vector2 arcPoint = dimLineAngular.DimArc2d.Midp.Clone().RotateAround(dimLineAngular.DimArc2d.Center, -angle * 1 / 8);
                    Vector2 dimArcPoint = arcPoint + (arcPoint - dimLineAngular.DimArc2d.Center).Normalize() * (radius - dimLineAngular.DimArc2d.Radius);
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_ArcPoint, dimArcPoint));
                }
                if (DimAngularName == "XLine2Start")
                {
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_XLine2Start, DimAngularPosition));
                    double angle = dimLineAngular.DimArc2d.EndAngle - dimLineAngular.DimArc2d.StartAngle;
                    double radius = Vector2.Distance(dimLineAngular.DimArc2d.Center, dimLineAngular.ArcPoint);
                    Vector2 arcPoint = dimLineAngular.DimArc2d.Midp.Clone().RotateAround(dimLineAngular.DimArc2d.Center, -angle * 1 / 8);
                    Vector2 dimArcPoint = arcPoint + (arcPoint - dimLineAngular.DimArc2d.Center).Normalize() * (radius - dimLineAngular.DimArc2d.Radius);
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_ArcPoint, dimArcPoint));
                }
                if (DimAngularName == "XLine2End")
                {
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_XLine2End, DimAngularPosition));
                    double angle = dimLineAngular.DimArc2d.EndAngle - dimLineAngular.DimArc2d.StartAngle;
                    double radius = Vector2.Distance(dimLineAngular.DimArc2d.Center, dimLineAngular.ArcPoint);
                    Vector2 arcPoint = dimLineAngular.DimArc2d.Midp.Clone().RotateAround(dimLineAngular.DimArc2d.Center, -angle * 1 / 8);
                    Vector2 dimArcPoint = arcPoint + (arcPoint - dimLineAngular.DimArc2d.Center).Normalize() * (radius - dimLineAngular.DimArc2d.Radius);
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_ArcPoint, dimArcPoint));
                }
                if (DimAngularName == "ArcPoint")
                {
                    // Here radius is a radial shift: the drag's distance from the center minus the
                    // arc radius. The arc point moves outward along its own direction by that
                    // amount. Example: arc radius 10, drag at distance 14 from the center, so the
                    // arc point moves 4 outward.
                    double radius =Vector2.Distance(DimAngularPosition, dimLineAngular.DimArc2d.Center) - dimLineAngular.DimArc2d.Radius;
                    Vector2 a = dimLineAngular.ArcPoint + (dimLineAngular.ArcPoint - dimLineAngular.DimArc2d.Center).Normalize() * radius;
                    dimLineAngular.SetProps((Elements.DimLineAngular.PN_ArcPoint, a));
                }
                if (DimAngularName == "TextPoint")
                {
                    // Sets the flag and stores the dragged position directly as the text location.
                    dimAngular.IsTextPositionChange = true;
                    dimAngular.SetProps((Elements.DimAngular.PN_TextLocation, DimAngularPosition));
                }
            }
        }



        /// <summary>
        /// Draws the drag preview on the DimAngular clone. It first draws a guide line from the
        /// grip's old point to the pointer, then moves the clone's point by a translation from the
        /// old point to the pointer, and finally renders the clone with Draw.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (DimAngular == null) { return; }
            if (IsChange)
            {
                if(DimAngular is Elements.DimPoint3Angular dimPoint3Angular)
                {
                    if (DimAngularName == "XLine1Point")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimPoint3Angular.XLine1Point, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimPoint3Angular.XLine1Point, DimAngularPosition);
                        dimPoint3Angular.XLine1Point.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "XLine2Point")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimPoint3Angular.XLine2Point, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimPoint3Angular.XLine2Point, DimAngularPosition);
                        dimPoint3Angular.XLine2Point.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "ArcPoint")
                    {

                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimPoint3Angular.ArcPoint, DimAngularPosition);
                        double radius = Vector2.Distance(DimAngularPosition, dimPoint3Angular.DimArc2d.Center) - dimPoint3Angular.DimArc2d.Radius;
                        Vector2 a = dimPoint3Angular.ArcPoint + (dimPoint3Angular.ArcPoint - dimPoint3Angular.DimArc2d.Center).Normalize() * radius;
                        Matrix3 matrix3 = Matrix3.GetMove(dimPoint3Angular.ArcPoint, a);
                        dimPoint3Angular.ArcPoint.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "CenterPoint")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimPoint3Angular.CenterPoint, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimPoint3Angular.CenterPoint, DimAngularPosition);
                        dimPoint3Angular.CenterPoint.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "TextPoint")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimPoint3Angular.DimText.Location, DimAngularPosition);
                        // The text target adds TextOffsetDir times TextOffset times DimScale to
                        // the pointer position. Example: TextOffset 1 with scale 2 shifts it 2
                        // units along the direction.
                        Matrix3 matrix3 = Matrix3.GetMove(dimPoint3Angular.DimText.Location, DimAngularPosition + dimPoint3Angular.TextOffsetDir * dimPoint3Angular.TextOffset * dimPoint3Angular.DimScale);
                        dimPoint3Angular.DimText.Location.ApplyMatrix3(matrix3);

                        // After the text moves, the clone's arc point is moved onto the text's
                        // radius, keeping its direction from CenterPoint, as the final SetDragGrip
                        // call does.
                        double r = Vector2.Distance(dimPoint3Angular.DimText.Location, dimPoint3Angular.CenterPoint);
                        Vector2 a = dimPoint3Angular.CenterPoint + (dimPoint3Angular.ArcPoint - dimPoint3Angular.CenterPoint).Normalize() * r;
                        Matrix3 matrix33 = Matrix3.GetMove(dimPoint3Angular.ArcPoint, a);
                        dimPoint3Angular.ArcPoint.ApplyMatrix3(matrix33);
                    }
                }
                if (DimAngular is Elements.DimLineAngular dimLineAngular)
                {
                    // The arc midpoint is saved before any point moves. The translation below then
                    // carries the text along with any change of the arc midpoint. Example: a
                    // midpoint moving from (5,5) to (6,7) shifts the text by (1,2).
                    Vector2 a = dimLineAngular.DimArc2d.Midp.Clone();
                    
                    if (DimAngularName == "XLine1Start")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimLineAngular.XLine1Start, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimLineAngular.XLine1Start, DimAngularPosition);
                        dimLineAngular.XLine1Start.ApplyMatrix3(matrix3);

                    }
                    if (DimAngularName == "XLine1End")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimLineAngular.XLine1End, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimLineAngular.XLine1End, DimAngularPosition);
                        dimLineAngular.XLine1End.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "XLine2Start")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimLineAngular.XLine2Start, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimLineAngular.XLine2Start, DimAngularPosition);
                        dimLineAngular.XLine2Start.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "XLine2End")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, dimLineAngular.XLine2End, DimAngularPosition);
                        Matrix3 matrix3 = Matrix3.GetMove(dimLineAngular.XLine2End, DimAngularPosition);
                        dimLineAngular.XLine2End.ApplyMatrix3(matrix3);
                    }
                    if (DimAngularName == "ArcPoint")
                    {

                        double radius = Vector2.Distance(DimAngularPosition, dimLineAngular.DimArc2d.Center) - dimLineAngular.DimArc2d.Radius;
                        Vector2 ba = dimLineAngular.ArcPoint + (dimLineAngular.ArcPoint - dimLineAngular.DimArc2d.Center).Normalize() * radius;
                        Matrix3 matrix3 = Matrix3.GetMove(dimLineAngular.ArcPoint, ba);
                        dimLineAngular.ArcPoint.ApplyMatrix3(matrix3);
                    }
                    Matrix3 matrix = Matrix3.GetMove(a, dimLineAngular.DimArc2d.Midp);
                    dimLineAngular.DimText.Location.ApplyMatrix3(matrix);

                }

                // The clone is drawn with the identity transform because its points are already in
                // their moved places.
                Draw(canvas, DimAngular, Matrix3.Identity);
            }
        }

        #endregion

        #region 属性面板

        /// <summary>
        /// Starts from the base class's observers, drops one entry, and inserts sixteen entries for
        /// line and arrow properties.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            var observers = base.GetPropertyObservers();

            // The removal happens before the insertion, so index 8 refers to the base list's own
            // order.
            observers.RemoveAt(8);

            // Each entry casts the element to LcDim. The hide and show entries map true to one
            // label in the getter, and the setter sets true only for that same label and false for
            // any other value. The color entries look the name up in reverse with FirstOrDefault,
            // and the setter indexes ColorList by the chosen name.
            var temp = new List<PropertyObserver>()
            {
                new PropertyObserver() {
                // Arrow type entries offer two fixed names and store the chosen value as a string
                // on the start or end arrow type.
                Name = "Arrows1",
                DisplayName = "箭头1",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => new string[] { "实心闭合", "建筑标记" },
                Getter = ele => ((LcDim)ele).ArrowType_Start,
                Setter = (ele, value) => ((LcDim)ele).ArrowType_Start = value.ToString()
                },
            new PropertyObserver() {
                Name = "Arrows2",
                DisplayName = "箭头2",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => new string[] { "实心闭合", "建筑标记" },
                Getter = ele => ((LcDim)ele).ArrowType_End,
                Setter = (ele, value) => ((LcDim)ele).ArrowType_End = value.ToString()
                },
                new PropertyObserver() {
                Name = "ArrowsSize",
                DisplayName = "箭头大小",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                Getter = ele => ((LcDim)ele).ArrowSize,
                Setter = (ele, value) =>
                {
                    double arrowSize;
                    // Text that does not parse as a number is ignored without a message, and the
                    // old size stays.
                    if (double.TryParse(value.ToString(), out arrowSize))
                    {
                        // Zero counts as invalid here, as does any negative value. Example: 0
                        // shows the message box and keeps the old size, while 0.5 is stored.
                        if (arrowSize > 0)
                        {
                            ((LcDim)ele).ArrowSize = arrowSize;
                        }
                        else
                        {
                            Runtime.AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Exclamation);
                        }
                    }
                },
                },
                new PropertyObserver() {
                Name = "LineWeight_DimensionLine",
                DisplayName = "尺寸线线宽",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                Getter = ele => ((LcDim)ele).LineWeight_DimensionLine,
                Setter = (ele, value) => ((LcDim)ele).LineWeight_DimensionLine = value.ToString(),
                },
                new PropertyObserver() {
                Name = "LineWeight_ExtensionLine",
                DisplayName = "尺寸界线宽度",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                Getter = ele => ((LcDim)ele).LineWeight_ExtensionLine,
                Setter = (ele, value) => ((LcDim)ele).LineWeight_ExtensionLine = value.ToString(),
                },
                new PropertyObserver() {
                Name = "IsHide_Dimension1",
                DisplayName = "尺寸线1",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.OpenOrClose,
                Getter = ele => ((LcDim)ele).IsHide_Dimension1 == true? "关" :"开",
                Setter = (ele, value) => ((LcDim)ele).IsHide_Dimension1  = (value as string) == "关"? true : false,
                },
                 new PropertyObserver() {
                Name = "IsHide_Dimension2",
                DisplayName = "尺寸线2",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.OpenOrClose,
                 Getter = ele => ((LcDim)ele).IsHide_Dimension2 == true? "关" :"开",
                Setter = (ele, value) => ((LcDim)ele).IsHide_Dimension2  = (value as string) == "关"? true : false,
                 },
                 new PropertyObserver() {
                Name = "Color_DimensionLine",
                DisplayName = "尺寸线颜色",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                Getter = ele => ValueFrom.ColorList.FirstOrDefault(c=>c.Value == ((LcDim)ele).Color_DimensionLine).Key,
                Setter = (ele, value) => ((LcDim)ele).Color_DimensionLine = ValueFrom.ColorList[(string)value]
                },
                new PropertyObserver() {
                Name = "LineType_DimensionLine",
                DisplayName = "尺寸线的线型",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => Linetypes,
                Getter = ele => ((LcDim)ele).LineType_DimensionLine,
                Setter = (ele, value) => ((LcDim)ele).LineType_DimensionLine = value.ToString(),
                },
                new PropertyObserver() {
                Name = "LineType_ExtensionLine1",
                DisplayName = "尺寸界线1的线型",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => Linetypes,
                Getter = ele => ((LcDim)ele).LineType_ExtensionLine1,
                Setter = (ele, value) => ((LcDim)ele).LineType_ExtensionLine1 = value.ToString(),
                },
                new PropertyObserver() {
                Name = "LineType_ExtensionLine2",
                DisplayName = "尺寸界线2的线型",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => Linetypes,
                Getter = ele => ((LcDim)ele).LineType_ExtensionLine2,
                Setter = (ele, value) => ((LcDim)ele).LineType_ExtensionLine2 = value.ToString(),
                },
                 new PropertyObserver() {
                Name = "IsHide_ExtensionLine1",
                DisplayName = "尺寸界线1",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.OpenOrClose,
                Getter = ele => ((LcDim)ele).IsHide_ExtensionLine1 == true? "关" :"开",
                Setter = (ele, value) => ((LcDim)ele).IsHide_ExtensionLine1 = (value.ToString()== "关"? true : false),
                },
                new PropertyObserver() {
                Name = "IsHide_ExtensionLine2",
                DisplayName = "尺寸界线2",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.OpenOrClose,
                Getter = ele => ((LcDim)ele).IsHide_ExtensionLine2 == true? "关" :"开",
                Setter = (ele, value) => ((LcDim)ele).IsHide_ExtensionLine2 = (value.ToString()== "关"? true : false),
                },
                new PropertyObserver() {
                Name = "Color_ExtensionLine",
                DisplayName = "尺寸界线颜色",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                PropType = PropertyType.Array,
                Source = ele => ValueFrom.ColorList.Keys.ToArray(),
                Getter = ele => ValueFrom.ColorList.FirstOrDefault(c => c.Value == ((LcDim)ele).Color_ExtensionLine).Key,
                Setter = (ele, value) => ((LcDim)ele).Color_ExtensionLine = ValueFrom.ColorList[(string)value],
                 },
                 new PropertyObserver() {
                Name = "ExceedingLength_ExtensionLine",
                DisplayName = "尺寸界线范围",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                Getter = ele => ((LcDim)ele).ExceedingLength_ExtensionLine,
                Setter = (ele,value) =>
                {
                    double exceedingLength;
                    // Same pattern as the arrow size: unparsable text is ignored and the value
                    // stays.
                    if (double.TryParse(value.ToString(), out exceedingLength))
                    {
                        // Only values above zero are stored; zero or less shows the message box.
                        if(exceedingLength > 0)
                        {
                            ((LcDim)ele).ExceedingLength_ExtensionLine = exceedingLength;
                        }
                        else
                        {
                            Runtime.AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Exclamation);
                        }
                    }
                },
                },
                 new PropertyObserver() {
                Name = "OffsetLength_ExtensionLine",
                DisplayName = "尺寸界线偏移",
                CategoryName = "LineAndArrows",
                CategoryDisplayName = "直线和箭头",
                Getter = ele => ((LcDim)ele).OffsetLength_ExtensionLine,
                Setter = (ele,value) =>
                {
                    double offsetLength;
                    // Same parse-then-check pattern as the two entries above, applied to the
                    // extension line offset.
                    if (double.TryParse(value.ToString(), out offsetLength))
                    {
                        // An offset of zero is rejected just like a negative one.
                        if (offsetLength > 0)
                        {
                            ((LcDim)ele).OffsetLength_ExtensionLine = offsetLength;
                        }
                        else
                        {
                            Runtime.AppRuntime.UISystem.ShowMessageBox("必须非负", "错误", LcMessageBoxButtons.OK, LcMessageBoxIcon.Exclamation);
                        }
                    }
                },
                }

            };

            // Inserting at index 2 places all sixteen entries after the first two base observers
            // and before the rest.
            observers.InsertRange(2, temp);
            return observers;
        }
        #endregion
    }
}
