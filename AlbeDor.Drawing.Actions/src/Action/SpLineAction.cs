/*
 * Runs the interactive SPLINE command and supplies the drawing, grip-drag and property-panel
 * behaviour for spline elements. ExecCreate is a goto-driven prompt state machine that collects
 * picked points into whichever list ActivePointSet currently aliases (control points or fit
 * points), then builds an LcSpline and adds its curve to the active element set. While the command
 * runs, DrawAuxLines and DrawTemp read the same instance fields plus the live cursor position from
 * pointInput to preview the curve. Mode, degree, knot parameterization and tolerance are static,
 * so they carry over between runs. Grip editing has two phases: SetDragGrip records the drag and
 * DrawDragGrip previews it on a clone, then a final SetDragGrip call with isEnd writes the change
 * back through Set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using ThreeJs4Net;
using AlbeDor.Drawing;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// The creation fields below are reset at the start of each ExecCreate run. The static settings
    /// are shared by every instance and every run.
    /// </summary>
    public class SpLineAction : Curve2dAction
    {
        #region 变量、属性
        //SPLINE[方式(M) 阶数(D) 节点(K) 对象(O)]
        private Vector2 startPoint = null;
        /// <summary>
        /// Most recent pick from the later prompts. At Point5 and Point9 it is compared with
        /// startPoint before being appended.
        /// </summary>
        private Vector2 nextPoint = null;

        /// <summary>
        /// Set only by the close option at the Step7 prompt, and handed to LcSpline.IsClosed in
        /// Create.
        /// </summary>
        private bool isClosed = false;

        /// <summary>
        /// Holds the control-mode picks. A new list is created per run, so points from an earlier
        /// command never leak in.
        /// </summary>
        private List<Vector2> contrilPoints = null;
        /// <summary>
        /// Holds the fit-mode picks. Like contrilPoints, it is replaced at the start of each run.
        /// </summary>
        private List<Vector2> fitPoints = null;
        /// <summary>
        /// Aliases either contrilPoints or fitPoints, so that the prompt code and the preview code
        /// can add, undo and read points without checking the mode each time.
        /// </summary>
        List<Vector2> ActivePointSet;


        /// <summary>
        /// Kept as a field rather than a local because DrawAuxLines and DrawTemp read its InputP
        /// cursor position during the command.
        /// </summary>
        private PointInputer pointInput;
        /// <summary>
        /// Point3 only accepts values from 1 to 10. Because the field is static, the last accepted
        /// degree is reused by later SPLINE commands.
        /// </summary>
        static int degree = 3;
        static SplineType SpLineType = SplineType.ControlPoints;   //样条线绘制方式：拟合/控制点
        static ParameterType ParameterType = ParameterType.Chord;    //样条线点处理：弦/平方根/统一

        /// <summary>
        /// These display names and the tolerance are declared above CreateMethods on purpose:
        /// static initializers run in textual order, so moving them below it would concatenate null
        /// or 0 into the prompt text.
        /// </summary>
        static string SpLineTypeName = "控制点";
        static string ParamterTypeName = "弦";
        static double FitTolerance = 0;

        /// <summary>
        /// The prompt strings are concatenated once, at type initialization. Later changes to
        /// degree, SpLineTypeName, ParamterTypeName or FitTolerance therefore do not alter the
        /// defaults shown in Options. The step index used by each label below matches the array
        /// position.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
             new LcCreateMethod()
            {
                Name="SPLINE", Description="样条曲线",
                Steps=new LcCreateStep[]
                {
                    new LcCreateStep(){ Name="Step0", Options="SPLINE 指定第一个点或 [方式(M) 阶数(D) 对象(O)]: " },
                    new LcCreateStep(){ Name="Step1", Options="SPLINE 指定第一个点或 [方式(M) 节点(K) 对象(O)]" },
                    new LcCreateStep(){ Name="Step2", Options="SPLINE 输入样条曲线的创建方式 [拟合(F) 控制点(CV)] <"+SpLineTypeName+">: " },
                    new LcCreateStep(){ Name="Step3", Options="SPLINE 输入样条曲线的阶数 <"+ degree.ToString()+">: " },
                    new LcCreateStep(){ Name="Step4", Options="SPLINE 选择多段线: " },
                    new LcCreateStep(){ Name="Step5", Options="SPLINE 输入下一个点: " },
                    new LcCreateStep(){ Name="Step6", Options="SPLINE 输入下一个点或 [放弃(U)]: " },
                    new LcCreateStep(){ Name="Step7", Options="SPLINE 输入下一个点或 [闭合(C) 放弃(U)]: " },
                    new LcCreateStep(){ Name="Step8", Options="SPLINE 输入节点参数化 [弦(C) 平方根(S) 统一(U)] <"+ ParamterTypeName+">: " },
                    new LcCreateStep(){ Name="Step9", Options="SPLINE 输入下一个点或 [起点切向(T) 公差(L)]: " },
                    new LcCreateStep(){ Name="Step10", Options="SPLINE 指定起点切向: " },
                    new LcCreateStep(){ Name="Step11", Options="SPLINE 指定拟合公差<"+ FitTolerance.ToString()+">: " },
                    new LcCreateStep(){ Name="Step12", Options="SPLINE 输入下一个点或 [端点相切(T) 公差(L) 放弃(U)]: " },
                    new LcCreateStep(){ Name="Step13", Options="SPLINE 输入下一个点或 [端点相切(T) 公差(L) 闭合(C) 放弃(U)]: " },
                }
            }
        };

        Vector2 StartTangents = null;
        Vector2 EndTangents = null;

        #endregion

        #region 构造函数

        /// <summary>
        /// Used by Initilize to build the shared registration instance without a document editor.
        /// </summary>
        public SpLineAction()
        {
        }

        public SpLineAction(IDocumentEditor docEditor)
            : base(docEditor)
        {
        }
        #endregion

        /// <summary>
        /// Registers one shared instance under BuiltinElementType.SpLine, so the document can
        /// dispatch drawing, grip and property calls for spline elements to this class.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.SpLine = new SpLineAction();
            LcDocument.ElementActions.Add(BuiltinElementType.SpLine, ElementActions.SpLine);
        }
        #region 拾取创建
        /// <summary>
        /// Prompt flow: control mode starts at Point0 and moves through Point5, Point6 and the
        /// close-capable loop. Fit mode starts at Point1 and loops in Point9. Both reach Create
        /// when Enter is pressed with enough points. A null result from any point prompt means
        /// cancel and jumps to End, so EndCreating runs on every exit path.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // StartCreating is called before the fields are reset; the preview methods only draw
            // once startPoint is set again.
            base.StartCreating();
            //输入器
            contrilPoints = new List<Vector2>();
            fitPoints = new List<Vector2>();
            // Clearing startPoint keeps DrawAuxLines and DrawTemp silent until the first point of
            // this run is picked.
            startPoint = null;
            isClosed = false;
            pointInput = new PointInputer(docEditor);
            var cmdInput = new CmdTextInputer(docEditor);
            var elementInputOnce = new ElementInputerOnce(docEditor);
            //当前方法
            var curMethod = SpLineAction.CreateMethods[0];

            // Selects the active list and prints the settings that matter for the mode: degree for
            // control points, knot parameterization for fit points.
            if (SpLineType == SplineType.ControlPoints)
            {
                ActivePointSet = contrilPoints;
                SpLineTypeName = "控制点";
                commandCtrl.WriteInfo($"当前设置: 方式={SpLineTypeName}    阶数={degree.ToString()}");

            }
            else
            {
                ActivePointSet = fitPoints;
                SpLineTypeName = "拟合";
                commandCtrl.WriteInfo($"当前设置: 方式={SpLineTypeName}    节点={ParamterTypeName}");
                // Fit mode skips the control-point first prompt, which offers degree instead of
                // knots.
                goto Point1;
            }
            //0>指定第一个点或 【方式(M)|阶数(D)|对象(O)】：
        Point0:
            LcCreateStep step0 = SpLineAction.CreateMethods[0].Steps[0];
            pointInput.InputSystem.DynamicInput.SetInputCoordinate();
            var InputResult0 = await pointInput.Execute(step0.Options);
            // A null result is treated as cancel.
            if (InputResult0 == null)
                goto End;
            if (InputResult0.ValueX != null)
            {
                // The first pick is stored in startPoint, and a clone goes into the list. Later
                // steps compare new picks against startPoint.
                startPoint = (Vector2)InputResult0.ValueX;
                ActivePointSet.Add(startPoint.Clone());
                // Control mode continues at Point5, which insists on a second point distinct from
                // the first.
                goto Point5;
            }
            //关键词
            if (InputResult0.Option != null)
            {
                // ToUpper makes the keywords case-insensitive. For example, "m" and "M" both open
                // the mode prompt.
                switch (InputResult0.Option.ToUpper())
                {
                    case "M":
                        goto Point2;
                    case "D":
                        goto Point3;
                    case "O":
                        goto Point4;
                    default:
                        commandCtrl.WriteInfo("需要点或选项关键字。");
                        goto Point0;
                }
            }
            else
            {
                // Input that is neither a point nor a keyword, such as a bare Enter, re-asks the
                // same prompt.
                commandCtrl.WriteInfo("需要点或选项关键字。");
                goto Point0;
            }
        //1>指定第一个点或【方式(M)|节点(K))|对象(O)】：
        Point1:
            LcCreateStep step1 = SpLineAction.CreateMethods[0].Steps[1];
            pointInput.InputSystem.DynamicInput.SetInputCoordinate();
            var InputResult1 = await pointInput.Execute(step1.Options);
            if (InputResult1 == null)
                goto End;
            if (InputResult1.ValueX != null)
            {
                startPoint = (Vector2)InputResult1.ValueX;
                ActivePointSet.Add(startPoint.Clone());
                // Fit mode continues in the Point9 loop, which also offers tangent and tolerance
                // options.
                goto Point9;
            }
            //关键词
            if (InputResult1.Option != null)
            {
                switch (InputResult1.Option.ToUpper())
                {
                    case "M":
                        goto Point2;
                    case "K":
                        // The knot option exists only on this fit-mode prompt and leads to Point8.
                        goto Point8;
                    case "O":
                        goto Point4;
                    default:
                        commandCtrl.WriteInfo("需要点或选项关键字。");
                        goto Point1;
                }
            }
            else
            {
                commandCtrl.WriteInfo("需要点或选项关键字。");
                goto Point1;
            }
        //输入样条曲线的创建方式[拟合(F)|控制点(CV)]<拟合>：
        Point2:
            while (true)
            {
                // The mode prompt is only reachable before any point is picked, so both lists are
                // still empty when ActivePointSet is retargeted below. Cancelling or giving an
                // empty value returns to Point0.
                LcCreateStep step2 = SpLineAction.CreateMethods[0].Steps[2];
                cmdInput.InputSystem.DynamicInput.SetInputEditValue();
                var InputResult2 = await cmdInput.Execute(step2.Options);
                if (InputResult2 == null || InputResult2.ValueX == null)
                    goto Point0;
                switch (InputResult2.ValueX.ToUpper())
                {
                    case "F":
                        SpLineTypeName = "拟合";
                        // Switching to fit mode updates the static type and the alias together.
                        // Both must change, because Create and the previews branch on SpLineType
                        // while the prompts add to ActivePointSet.
                        SpLineType = SplineType.FitPoints;
                        ActivePointSet = fitPoints;
                        commandCtrl.WriteInfo($"当前设置: 方式=拟合     节点={ParamterTypeName}");
                        goto Point1;
                    case "CV":
                        SpLineTypeName = "控制点";
                        SpLineType = SplineType.ControlPoints;
                        ActivePointSet = contrilPoints;
                        commandCtrl.WriteInfo($"当前设置: 方式={SpLineTypeName}    阶数={degree.ToString()}");
                        goto Point0;
                    default:
                        commandCtrl.WriteInfo("无效的选项关键字。");
                        // This break only leaves the switch, so the surrounding while loop asks
                        // again.
                        break;
                }
            }
        //输入样条曲线的阶数<吋>：
        Point3:
            while (true)
            {
                LcCreateStep step3 = SpLineAction.CreateMethods[0].Steps[3];
                cmdInput.InputSystem.DynamicInput.SetInputEditValue();
                var InputResult3 = await cmdInput.Execute(step3.Options);
                // Cancel returns to Point0 without any change; an empty value echoes the current
                // settings first.
                if (InputResult3 == null)
                    goto Point0;
                else if (InputResult3.ValueX == null)
                {
                    commandCtrl.WriteInfo($"当前设置: 方式={SpLineTypeName}    阶数={degree.ToString()}");
                    goto Point0;
                }

                // Parsed values outside 1..10 silently re-prompt through continue. For example,
                // "0" or "11" asks again and "4" sets degree to 4. Text that is not an integer
                // prints the message and loops.
                if (int.TryParse(InputResult3.ValueX, out int intDegree))
                {
                    if (intDegree < 1)
                        continue;
                    else if (intDegree > 10)
                        continue;
                    else
                        degree = intDegree;
                    commandCtrl.WriteInfo($"当前设置: 方式={SpLineTypeName}    阶数={degree.ToString()}");
                    goto Point0;
                }
                commandCtrl.WriteInfo("需要-32768 和 32768 之间的整数，或选项关键字。");
            }
        //选择多段线
        Point4:
            LcCreateStep step4 = SpLineAction.CreateMethods[0].Steps[4];
            elementInputOnce.InputSystem.DynamicInput.SetInputUnState();
            var InputResult4 = await elementInputOnce.Execute(step4.Options);
            // A null selection ends the command. Otherwise control falls through to the Point5
            // prompt.
            if (InputResult4 == null)
                goto End;
        //5>指定下一个点
        Point5:
            LcCreateStep step5;
            // Loops until a second point different from startPoint is picked, so a repeated first
            // point is ignored. A cancel or empty input ends the command without creating
            // anything.
            while (true)
            {
                step5 = SpLineAction.CreateMethods[0].Steps[5];
                pointInput.InputSystem.DynamicInput.SetInputCoordinate();
                var InputResult5 = await pointInput.Execute(step5.Options, false);
                if (InputResult5 == null || InputResult5.ValueX == null)
                    goto End;
                nextPoint = (Vector2)InputResult5.ValueX;
                if (nextPoint != startPoint)
                {
                    ActivePointSet.Add(nextPoint.Clone());
                    break;
                }
            }
        //6>指定下一个点或【放弃(U)】
        Point6:
            while (true)
            {
                // Collects the points after the second one. Undo, handled below, is offered only
                // from this prompt onward.
                LcCreateStep step6 = SpLineAction.CreateMethods[0].Steps[6];
                pointInput.InputSystem.DynamicInput.SetInputCoordinate();
                var InputResult6 = await pointInput.Execute(step6.Options, false);
                if (InputResult6 == null)
                    goto End;
                if (InputResult6.ValueX != null)
                {
                    nextPoint = (Vector2)InputResult6.ValueX;
                    ActivePointSet.Add(nextPoint.Clone());
                    if (ActivePointSet.Count >= 3) //没有第一个点
                        break;
                    continue;
                }
                else if (InputResult6.Option != null)
                {
                    if (InputResult6.Option.ToUpper()=="U")
                    {
                        // Undo drops the most recently picked point, never the first one, and
                        // stays at this prompt.
                        if (ActivePointSet.Count > 1)
                            ActivePointSet.RemoveAt(ActivePointSet.Count - 1);
                        continue;
                    }
                    else
                        commandCtrl.WriteInfo("需要点或选项关键字。");
                }
                else if (ActivePointSet.Count == 1)
                {
                    // An Enter after undoing back to the first point ends the command without
                    // creating anything.
                    goto End;
                }
                else if (ActivePointSet.Count == 2)
                {
                    // With exactly two points, Enter builds the spline from those two points.
                    goto Create;
                }
                else
                    break;
            }
            //指定下一个点或【闭合(C)|放弃(U)】:
            while (true)
            {
                // Reached once at least three points exist. Each new pick is appended, and Enter
                // goes to Create.
                LcCreateStep step7 = SpLineAction.CreateMethods[0].Steps[7];
                pointInput.InputSystem.DynamicInput.SetInputCoordinate();
                var InputResult7 = await pointInput.Execute(step7.Options, false);
                if (InputResult7 == null)
                    goto End;
                if (InputResult7.ValueX != null)
                {
                    nextPoint = (Vector2)InputResult7.ValueX;
                    ActivePointSet.Add(nextPoint.Clone());
                }
                else if (InputResult7.Option != null)
                {
                    if (InputResult7.Option.ToUpper()=="C")
                    {
                        // Closing appends a clone of the first point, so the list ends where it
                        // began, and it flags the spline as closed. For example, picks A, B, C
                        // become A, B, C, A.
                        isClosed = true;
                        ActivePointSet.Add(ActivePointSet[0].Clone());

                        goto Create;
                    }
                    else if (InputResult7.Option.ToUpper()=="U")
                    {
                        // Undo drops the last point. If three or more remain, this loop continues;
                        // otherwise control returns to Point6, where close is not offered. For
                        // example, 3 points followed by U leaves 2 and goes back to Point6.
                        ActivePointSet.RemoveAt(ActivePointSet.Count - 1);
                        if (ActivePointSet.Count >= 3) //没有第一个点
                            continue;
                        else
                            goto Point6;
                    }
                    else
                        commandCtrl.WriteInfo("需要点或选项关键字。");
                }
                else
                    goto Create;
            }
        //输入节点参数化 [弦(C) 平方根(S) 统一(U)] <弦>:
        Point8:
            while (true)
            {
                // Sets the static knot parameterization used by the fit-point constructor. Cancel
                // or empty input returns to Point1 unchanged, and an unknown keyword asks again.
                LcCreateStep step8 = SpLineAction.CreateMethods[0].Steps[8];
                cmdInput.InputSystem.DynamicInput.SetInputEditValue();
                var InputResult8 = await cmdInput.Execute(step8.Options);
                if (InputResult8 == null)
                    goto Point1;
                if (InputResult8.ValueX != null)
                {
                    switch (InputResult8.ValueX.ToUpper())
                    {
                        case "C":
                            ParameterType = ParameterType.Chord;
                            ParamterTypeName = "弦";

                            commandCtrl.WriteInfo($"当前设置: 方式=拟合     节点={ParamterTypeName}");
                            goto Point1;
                        case "S":
                            ParameterType = ParameterType.Square;
                            ParamterTypeName = "平方根";
                            commandCtrl.WriteInfo($"当前设置: 方式=拟合     节点={ParamterTypeName}");
                            goto Point1;
                        case "U":
                            ParameterType = ParameterType.Unify;
                            ParamterTypeName = "统一";
                            commandCtrl.WriteInfo($"当前设置: 方式=拟合     节点={ParamterTypeName}");
                            goto Point1;
                        default:
                            commandCtrl.WriteInfo("无效的选项关键字。");
                            continue;
                    }
                }
                commandCtrl.WriteInfo($"当前设置: 方式=拟合     节点={ParamterTypeName}");
                goto Point1;
            }
        //指定下一个点或【起点切向(T)|公差(L)】：
        Point9:
            while (true)
            {
                // Fit-point loop. A pick that compares equal to startPoint is not added, and Enter
                // builds the spline from the fit points gathered so far.
                LcCreateStep step9 = SpLineAction.CreateMethods[0].Steps[9];
                pointInput.InputSystem.DynamicInput.SetInputCoordinate();
                var InputResult9 = await pointInput.Execute(step9.Options, false);
                if (InputResult9 == null)
                    goto End;
                if (InputResult9.ValueX != null)
                {
                    nextPoint = (Vector2)InputResult9.ValueX;
                    if (nextPoint != startPoint)
                        ActivePointSet.Add(nextPoint.Clone());

                }
                else if (InputResult9.Option != null)
                {
                    switch (InputResult9.Option.ToUpper())
                    {
                        case "T":
                            goto Point10;
                        case "L":
                            goto Point11;
                        default:
                            commandCtrl.WriteInfo("需要点或选项关键字。");
                            // An unknown keyword breaks out of the switch only, and the loop
                            // re-prompts.
                            break;
                    }
                }
                else
                    goto Create;
            }
        //指定起点切向
        Point10:
            LcCreateStep step10 = SpLineAction.CreateMethods[0].Steps[10];
            // The picked point is stored in StartTangents. An empty answer keeps the previous
            // value, a cancel ends the command, and otherwise control returns to Point9.
            pointInput.InputSystem.DynamicInput.SetInputCoordinate();
            var InputResult10 = await pointInput.Execute(step10.Options, false);
            if (InputResult10 == null)
                goto End;
            if (InputResult10.ValueX != null)
                StartTangents = (Vector2)InputResult10.ValueX;
            goto Point9;
        //指定拟合公差
        Point11:
            LcCreateStep step11 = SpLineAction.CreateMethods[0].Steps[11];
            cmdInput.InputSystem.DynamicInput.SetInputEditValue();
            var InputResult11 = await cmdInput.Execute(step11.Options);
            // Only a value that parses as a double replaces the static FitTolerance. Cancel, empty
            // or unparsable input keeps the old value, and control returns to Point9 either way.
            if (InputResult11 != null && InputResult11.ValueX != null && double.TryParse(InputResult11.ValueX, out double tolerance))
                FitTolerance = tolerance;
            goto Point9;
        // The mode picks the constructor: degree plus control points, or parameterization plus fit
        // points. Only the resulting Curve is handed to the active element set.
        Create:
            if (SpLineType == SplineType.ControlPoints)
            {
                var spLine = new LcSpline(degree, contrilPoints) { IsClosed = isClosed };
                vportRt.ActiveElementSet.AddSpLine(spLine.Curve);

            }
            else
            {
                var spLine = new LcSpline(ParameterType, fitPoints) { IsClosed = isClosed };
                vportRt.ActiveElementSet.AddSpLine(spLine.Curve);

            }
        // Both the create path and every cancel path land here, so EndCreating always pairs with
        // the StartCreating above.
        End:
            base.EndCreating();
        }
        #endregion
        #region ICreate
        /// <summary>
        /// Adds the given spline element's curve to the active element set, using the same call as
        /// the Create step of ExecCreate.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix3)
        {
            var spLine= element as LcSpline;
            
                vportRt.ActiveElementSet.AddSpLine(spLine.Curve);
            
        }

        public override void CreateMirrorElement(LcElement element, Matrix3 matrix3, double mirrAngel)
        {
        }

        #endregion
        #region IDraw

        /// <summary>
        /// Draws the curve with the element's pen. When the element is selected and not hidden, it
        /// redraws the curve with the selected pen and, for control-point splines, draws
        /// translucent dashed segments between consecutive control points.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
             var spLine = element as LcSpline;
            var paint = GetDrawPen(element);
            canvas.DrawCurve(paint, spLine.Curve, matrix);

            //当前图元被选中,绘制折线
            if (element.IsSelected && element.RtStatus != ElementStatus.Hidden)
            {
                canvas.DrawCurve(Constants.SelectedPen, spLine.Curve, matrix);
                if (spLine.SpLineType == SplineType.ControlPoints)
                {
                    var ctrlLinePaint = new LcPaint()
                    {
                        Color = new Color(0xffa500).SetAlpha(60),
                        IsStroke = true,
                        IsScrDashLine = true
                    };
                    // Stopping at Count - 1 yields one segment per neighbouring pair. For example,
                    // 4 control points give 3 segments.
                    for (int i = 0; i < spLine.ControlPoints.Count - 1; i++) 
                    {
                        canvas.DrawLine(ctrlLinePaint, spLine.ControlPoints[i], spLine.ControlPoints[i + 1]);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the offset into a translation matrix and reuses the matrix overload.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            Draw(canvas, element, Matrix3.GetTranslate(offset));
        }

        /// <summary>
        /// Draws only after the first pick. In control mode it draws the polyline through the
        /// picked points. In both modes it draws a segment from the last picked point to the
        /// current cursor.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {

            if (startPoint != null)
            {
                var pt = pointInput?.InputP;
                //辅助线
                if (SpLineType == SplineType.ControlPoints)
                {
                    for (int i = 0; i < ActivePointSet.Count - 1; i++)
                    {
                        canvas.DrawLine(Constants.AuxOrangePaint, ActivePointSet[i], ActivePointSet[i + 1]);
                    }

                }
                canvas.DrawLine(Constants.AuxOrangePaint, ActivePointSet.Last(), pt);
            }
        }
        /// <summary>
        /// 绘制临时绘制的绘制代码
        /// </summary>
        /// <param name="canvas"></param>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            // Needs at least two picked points. It copies the list, appends the cursor position
            // unless that equals the last point (to avoid a duplicate), and builds a throwaway
            // LcSpline with the current mode settings on each redraw.
            var paint = base.GetAuxDrawPen();
            if (startPoint != null && ActivePointSet.Count > 1)
            {
                var pt = pointInput?.InputP;
                var pts = new List<Vector2>(ActivePointSet);
                if (pt != pts.Last())
                {
                    pts.Add(pt);
                }
                
                if (SpLineType == SplineType.ControlPoints)
                {
                    var tempSpline = new LcSpline(degree, pts);
                    canvas.DrawCurve(paint, tempSpline.Curve, Matrix3.Identity);
                }
                else
                {
                    var tempSpline = new LcSpline(ParameterType, pts);
                    canvas.DrawCurve(paint, tempSpline.Curve, Matrix3.Identity);
                }
            }
        }

        #endregion
        #region 夹点编辑
        /// <summary>
        ///  返回图元固定的夹点数组
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Produces one grip per control point or fit point, depending on the spline's type.
            // The grip Name tells SetDragGrip and DrawDragGrip which list to edit.
            var ele=element as LcSpline;
            var grips = new List<ControlGrip>();
            if (ele.SpLineType == SplineType.ControlPoints)
            {
                for(int i = 0; i < ele.ControlPoints.Count; i++)
                {
                    var grip = new ControlGrip() { Element = ele, Name = "ControlPoint", Position = ele.ControlPoints[i] };
                    grips.Add(grip);
                }
            }
            else
            {
                for (int i = 0; i < ele.Spline.NumFitPoints; i++)
                {
                    var grip = new ControlGrip() { Element = ele, Name = "FitPoint", Position = ele.FitPoints[i] };
                    grips.Add(grip);
                }
            }
            return grips.ToArray();
        }
        /// <summary>
        /// Drag state written by SetDragGrip and read by DrawDragGrip. It stays null until the
        /// first drag, which keeps DrawDragGrip inert.
        /// </summary>
        LcSpline _spLine = null;
        Vector2 _position = null;
        string _gridName = null;
        ControlGrip _grip = null;
        /// <summary>
        /// Draws a rubber line from the grip's original position to the cursor. It then moves the
        /// matching point of a cloned spline to the cursor and draws the clone, so the real element
        /// changes only when SetDragGrip receives isEnd.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_spLine == null)
                return;
            // Falls back to a new Matrix3 when there is no current UCS.
            var ucsMatrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();

            canvas.DrawLine(Constants.AuxOrangePaint, _grip.Position, _position, ucsMatrix);

            // The preview mutates this clone, never _spLine, because DrawDragGrip runs on every
            // redraw during the drag.
            var spLine = _spLine.Clone() as LcSpline;
            if (_gridName == "ControlPoint")
            {
                for (int i = 0; i < spLine.NumControlPoints; i++)
                {
                    if (spLine.ControlPoints[i] == _grip.Position)
                    {
                        // CurPointIndex is 1-based, matching the property getters that subtract 1.
                        // Setting it on the real element makes the property panel follow the
                        // dragged control point; for example, dragging the first point sets it to
                        // 1.
                        _spLine.CurPointIndex = i + 1;
                        spLine.ControlPoints[i].Copy(_position);
                        break;
                    }
                }
            }
            else if (_gridName == "FitPoint")
            {
                for (int i = 0; i < spLine.NumFitPoints; i++)
                {
                    if (spLine.FitPoints[i] == _grip.Position)
                    {
                        spLine.FitPoints[i].Copy(_position);
                        break;
                    }
                }

            }
            canvas.DrawCurve(GetDrawPen(spLine), spLine.Curve, ucsMatrix);
        }

        /// <summary>
        /// Calls made before the end only record the grip, its name and the cursor position for
        /// DrawDragGrip. The end call applies the new position through Set, using the grip name
        /// recorded by the earlier calls.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            _spLine = element as LcSpline;
            
            if (!isEnd)
            {
                _position = position;
                _gridName = grip.Name;
                _grip = grip;
            }
            else
            {      
               if (_gridName == "ControlPoint")
                {
                    // Passes the new position in the first slot and the grip's original position
                    // as the third argument, the same pattern the control-point property setters
                    // use.
                    _spLine.Set(position, null, grip.Position);
                }
                else if(_gridName == "FitPoint")
                {
                    // Fit points go in the second slot, with the control-point slot left null.
                    _spLine.Set(null, position, grip.Position);
                }
                
            }
        }
        #endregion

        #region 属性面板

        /// <summary>
        /// Exposes the control-point count, the current point selector, the X and Y of the current
        /// control point, and its weight. Every indexed getter and setter reads CurPointIndex - 1;
        /// for example, CurPointIndex 2 addresses ControlPoints[1].
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                 new PropertyObserver()
                {
                    Name = "NumControls",
                    DisplayName = "控制点数",
                    CategoryName = "DataPoint",
                    CategoryDisplayName = "数据点",
                    PropType = PropertyType.Int,
                    Getter = (LcElement ele) => (ele as LcSpline).NumControlPoints,
                },
                new PropertyObserver()
                {
                    Name = "CurControls",
                    DisplayName = "当前控制点",
                    CategoryName = "DataPoint",
                    CategoryDisplayName = "数据点",
                    PropType = PropertyType.Array,
                    Source = (LcElement ele) => {
                       // Builds the selector's choices as 1-based labels. For example, 3 control
                       // points give "1", "2", "3", matching CurPointIndex.
                       var cursource = new string[(ele as LcSpline).NumControlPoints];
                        for (int i = 0; i < cursource.Length; i++)
                        {
                            cursource[i] =  (i + 1).ToString()??"";
                        }
                        return cursource;
                    },
                    Getter = (LcElement ele) => (ele as LcSpline).CurPointIndex,
                    Setter = (LcElement ele, object value) => { (ele as LcSpline).CurPointIndex = Convert.ToInt32(value); },
                },
                new PropertyObserver()
                {
                    Name = "ControlPointX",
                    DisplayName = "控制点 X 坐标",
                    CategoryName = "DataPoint",
                    CategoryDisplayName = "数据点",
                    Getter = (LcElement ele) => (ele as LcSpline).ControlPoints[(ele as LcSpline).CurPointIndex - 1].X,
                    Setter = (LcElement ele, object value) => {
                        var spLine = ele as LcSpline;
                        // Changing X keeps the current Y. The old point is passed to Set so the
                        // element can replace that point.
                        var position = new Vector2(Convert.ToDouble(value), spLine.ControlPoints[spLine.CurPointIndex - 1].Y);
                        spLine.Set(position, null, spLine.ControlPoints[spLine.CurPointIndex - 1]);
                    },
                },
                new PropertyObserver()
                {
                    Name = "ControlPointY",
                    DisplayName = "控制点 Y 坐标",
                    CategoryName = "DataPoint",
                    CategoryDisplayName = "数据点",
                    Getter = (LcElement ele) => (ele as LcSpline).ControlPoints[(ele as LcSpline).CurPointIndex - 1].Y,
                    Setter = (LcElement ele, object value) => {
                        var spLine = ele as LcSpline;
                        var cdata = Convert.ToDouble(value);
                        // Mirrors the X setter: the new Y is combined with the current X.
                        var position = new Vector2( spLine.ControlPoints[spLine.CurPointIndex - 1].X, cdata);
                        spLine.Set(position, null, spLine.ControlPoints[spLine.CurPointIndex - 1]);
                    },
                },
                new PropertyObserver()
                {
                    Name = "Weight",
                    DisplayName = "权值",
                    CategoryName = "DataPoint",
                    CategoryDisplayName = "数据点",
                    Getter = (LcElement ele) => (ele as LcSpline).Weights[(ele as LcSpline).CurPointIndex - 1],
                    Setter = (LcElement ele, object value) => {
                        var spLine = ele as LcSpline;
                        double data = Convert.ToDouble(value);
                        // Edits one entry of a copy of the weights and passes the whole array as
                        // Set's fourth argument. The element's own weights therefore change only
                        // through Set.
                        var weights = spLine.Weights.Clone();
                        weights[spLine.CurPointIndex - 1] = data;
                        spLine.Set(null, null, null, weights);
                    },
                }
            };
        }

        #endregion
    }
}
