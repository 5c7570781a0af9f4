/*
 * Runs the interactive PLINE command and also supplies grip editing, drag previews and
 * property-panel entries for existing polylines. ExecCreate calls StartCreating, then CreatePoly,
 * then EndCreating. CreatePoly is a prompt loop driven by PointInputer. It adds Line2d and Arc2d
 * segments straight into the new LcPolyLine's curve list and advances firstPoint to the new end.
 * While that loop waits for input, DrawTemp and DrawAuxLines redraw the preview from the same
 * shared fields (firstPoint, secondPoint, Angle, CommandName, polyLineType), and the Ctrl key
 * handlers set isCtrl, which CtrlShift reads. For editing, GetControlGrips stores the grips in a
 * field that SetDragGrip and DrawDragGrip later read, and the grip names carry the segment index
 * that GetDragCurves and DrawDragCurves parse back out.
 */
using AlbeDor.Drawing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Offset;
using AlbeDor.Runtime;
using System.Text.RegularExpressions;
using AlbeDor.Core.Elements;
using AlbeDor.Core;


namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// The creation state lives in instance fields and not in locals, because two parties read it:
    /// the awaited prompt loop writes it, and the canvas callbacks read it between awaits. The
    /// preview can then show the segment that the next input would create without any values being
    /// passed to it.
    /// </summary>
    public class GeneralPolyLineAction : Curve2dAction
    {
        /// <summary>
        /// This is static, so every instance shares the prompt set. SetGeneralPolyLineAction
        /// overwrites it with the prompt prefix of the newest instance.
        /// </summary>
        public static LcCreateMethod[] CreateMethods;

        Vector2 fpUcs;
        /// <summary>
        /// Set by OnViewportKeyDown and cleared by OnViewportKeyUp. It starts false, so arcs keep
        /// the sweep their constructor gave them until Ctrl is pressed. The preview and the
        /// committed arc both read it at the moment they are built, so holding Ctrl while clicking
        /// flips the arc that is stored.
        /// </summary>
        bool isCtrl = false;
        public static bool AddPoint = false;

        
        #region SetParameter
        /// <summary>
        /// CommandName holds the arc sub-mode: "S", "CE", "R", "A", "D", "PCA", "PCL", "PRA",
        /// "PAC", "PAR", "L" or "CL". DrawTemp and DrawAuxLines pick their preview from it, so it
        /// has to match stepIndex in CreatePoly.
        /// </summary>
        public static string CommandName = "";
        /// <summary>
        /// Name of the grip being dragged. SetDragGrip records it on each intermediate call. While
        /// it is null, DrawDragGrip returns without drawing, so no drag preview appears before the
        /// first drag event.
        /// </summary>
        string _gripName;
        /// <summary>
        /// Latest cursor position of a grip drag, recorded together with _gripName. DrawDragGrip
        /// previews with it, and SetDragGrip passes it on to GetDragCurves when the drag ends.
        /// </summary>
        Vector2 _position;

        string _methodName;
        string _methodArg;

        /// <summary>
        /// A new LcPolyLine is created for each CreatePoly run, and ExecCreate clears this field to
        /// null before creation starts. DrawTemp reads its PolyLine and Curve to draw the part that
        /// is already committed.
        /// </summary>
        public LcPolyLine CurrentPoly;
        /// <summary>
        /// Assigned in CreatePoly to the same list object as CurrentPoly.Curve2ds. Add and Remove
        /// calls made through this field, by the steps, rc, rd and re, therefore change the
        /// polyline itself.
        /// </summary>
        LcList<Curve2d> Segments;
        /// <summary>
        /// Assigned in CreatePoly to CurrentPoly.LineWidths, the same list object, so any width
        /// written through it lands directly on the polyline being built.
        /// </summary>
        LcList<(double, double)> LineWidths;
        /// <summary>
        /// startWidth and endWidth both stay 0 in the code shown here. DrawTemp pairs them with the
        /// single preview segment as its (start, end) width.
        /// </summary>
        double startWidth = 0;
        double endWidth = 0;
        bool isWidth = false;

        Vector2 RecRotateP;
        bool isRecBySize;
        /// <summary>
        /// Chooses between the straight preview and the arc preview in DrawTemp, and whether
        /// DrawAuxLines draws the orange arc guide. The point-collecting arc steps (4, 6, 8, 10,
        /// 12, 16, 19) set it to Line. The steps that produce an arc set it to Arc. Steps 14 and 15
        /// don't set it, so they keep the Arc value left by step 7.
        /// </summary>
        LcPolyLine.PlineSegmentType polyLineType { get; set; } = LcPolyLine.PlineSegmentType.Line;
        /// <summary>
        /// ExecCreate sets this to 1. DrawAuxLines tests it before Polygon and Rectang, so while it
        /// is 1 only the polyline guides are drawn.
        /// </summary>
        public int PolyLine { get;  set; }
        Vector2 startPoint { get;  set; }
        /// <summary>
        /// Stays null until a start point is chosen. DrawTemp and DrawAuxLines check for null
        /// before using it, so nothing is drawn from a missing start.
        /// </summary>
        Vector2 firstPoint { get;  set; }
        /// <summary>
        /// What this holds depends on the arc mode: the second arc point (S), the centre (CE), a
        /// radius point (R), an angle point (A), a direction point (D) or a chord-direction point.
        /// Steps 8, 10 and 12 set it to null when a number is typed instead, and the following
        /// steps pick a value-based Arc2d constructor on null and a point-based one otherwise.
        /// </summary>
        Vector2 secondPoint { get;  set; }
        /// <summary>
        /// Usually the arc end point. Steps 14, 15 and 16 set it to null when a value is typed, and
        /// the step that consumes it reads null as "use the typed value". Step 16 stores a clicked
        /// point here, and step 17 passes it to CreatePRA.
        /// </summary>
        Vector2 threePoint { get;  set; }
        /// <summary>
        /// Set from a typed number in steps 8 and 19. Steps 9 and 17 recompute it from the distance
        /// between firstPoint and secondPoint when secondPoint is set. For example, start (0,0) and
        /// secondPoint (3,4) give radius 5.
        /// </summary>
        double radius { get;  set; }
        /// <summary>
        /// One field is shared by several modes: the tangent value from GetCircleBylinePoint
        /// (Item3) in step 3, the included angle from step 10, the direction from step 12, and the
        /// angle used by CreatePCA in step 18 and the PAC preview. Whatever a mode leaves here is
        /// the ANG that the next GetVerticalpoint call receives.
        /// </summary>
        double Angle { get;  set; }
        /// <summary>
        /// Written by steps 10 and 16 as the entered angle or its 360 complement, and passed to
        /// CreatePRA by step 17 and the PRA and PAR previews. For example, 90 with the cursor above
        /// the start gives 270 in step 10.
        /// </summary>
        double Angle1 { get;  set; }
        /// <summary>
        /// Chord length typed in step 15. The PCL preview in DrawTemp also uses it when secondPoint
        /// is null.
        /// </summary>
        double Length { get;  set; }
        /// <summary>
        /// Written by step 17 in degrees, from a typed number reduced modulo 360 or from the cursor
        /// direction when Enter is pressed, and passed to the value-based CreatePRA.
        /// </summary>
        double chordAngle { get;  set; }
        /// <summary>
        /// Clicked chord direction in step 17. It is set to null when a number or Enter is given,
        /// which switches step 17 to the chordAngle form of CreatePRA.
        /// </summary>
        Vector2 fourthpoint { get;  set; }
        Vector2 insertBaseP;
        Vector2 insertBaseSP;
        Vector2 insertBaseEP;
        /// <summary>
        /// Tested by DrawAuxLines only after PolyLine and Polygon are not 1. A value of 1 selects
        /// the rectangle gauges.
        /// </summary>
        int Rectang { get;  set; }
        double Area { get;  set; }
        double Width { get;  set; }
        /// <summary>
        /// When this is 1 and PolyLine is not, DrawAuxLines draws the polygon guide from Center to
        /// the cursor.
        /// </summary>
        int Polygon { get;  set; }
        /// <summary>
        /// Polygon centre read by DrawAuxLines. While it is null, no polygon guide is drawn.
        /// </summary>
        Vector2 Center { get;  set; }
        /// <summary>
        /// Static, so every instance shares one side count. It reads 5 until the Sides setter
        /// changes it.
        /// </summary>
        static int sides = 5;
        public static int Sides
        {
            get { return sides; }
            set { sides = value; }
        }
        /// <summary>
        /// Static and shared across instances. DrawAuxLines acts only on "I" or "C", so the empty
        /// default draws no polygon guide.
        /// </summary>
        static string inCircle = "";
        public static string InCircle
        {
            get { return inCircle; }
            set { inCircle = value; }
        }
        /// <summary>
        /// Passed to the canvas calls in the global-offset drawing branches. The plain branches
        /// pass a fresh new Matrix3() instead.
        /// </summary>
        Matrix3 Matrix3 { get;  set; }
        Matrix3 FMatrix3 { get;  set; }
        int R {  get;  set; }
        int r {  get;  set; }


        #endregion

        #region 构造方法

        /// <summary>
        /// Builds the single create method with 21 steps, Step0 to Step20. Their array positions
        /// are the stepIndex values that CreatePoly switches on, so inserting or reordering a step
        /// would pair the cases with the wrong prompts. text is prepended to every prompt, and the
        /// same prefix is echoed back in the undo messages.
        /// </summary>
        void SetGeneralPolyLineAction(string text)
        {
            // An array of length one. CreatePoly reads only CreateMethods[0].
            CreateMethods = new LcCreateMethod[1];
            CreateMethods[0] = new LcCreateMethod()
            {
                Name = "CreatePolyLine",
                Description = "创建多段线",
                Steps = new LcCreateStep[]
                {
                    new LcCreateStep{Name ="Step0", Options = text + "指定起点:" },
                    new LcCreateStep{Name ="Step1", Options = text + "下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep{Name ="Step2", Options = text + "下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep{Name ="Step3", Options = text + "[角度(A)/圆心(CE)/闭合(CL)/方向(D)/半宽(H)/直线(L)/半径(R)/第二个点(S)/放弃(U)/宽度(W)]：" },
                    new LcCreateStep{Name ="Step4", Options =  text + "指定圆弧上的第二个点：" },
                    new LcCreateStep{Name ="Step5", Options =  text + "指定圆弧的端点：" },
                    new LcCreateStep{Name ="Step6", Options =  text + "指定圆弧的圆心：" },
                    new LcCreateStep{Name ="Step7", Options =  text + "指定圆弧的端点(按住Ctrl键以切换方向)或[角度(A)长度(L)]：" },
                    new LcCreateStep{Name ="Step8", Options =  text + "指定圆弧的半径：" },
                    new LcCreateStep{Name ="Step9", Options = text + "指定圆弧的端点(按住Ctrl键以切换方向)或[角度(A)]：" },
                    new LcCreateStep{Name ="Step10", Options =  text + "指定夹角：" },
                    new LcCreateStep{Name ="Step11", Options =  text + "指定圆弧的端点(按住Ctrl键以切换方向)或[圆心(CE)半径(R)]：" },
                    new LcCreateStep{Name ="Step12", Options =  text + "指定圆弧的起点切向：" },
                    new LcCreateStep{Name ="Step13", Options =  text + "指定圆弧的端点(按住Ctrl键以切换方向)：" },
                    new LcCreateStep{Name ="Step14", Options =  text + "指定夹角(按住Ctrl键以切换方向)：" },
                    new LcCreateStep{Name ="Step15", Options =  text + "指定弦长(按住Ctrl键以切换方向)：" },
                    new LcCreateStep{Name ="Step16", Options = text +  "指定夹角：" },
                    new LcCreateStep{Name ="Step17", Options =  text + "指定圆弧的弦方向(按住Ctrl键以切换方向)：" },
                    new LcCreateStep{Name ="Step18", Options =  text + "指定圆弧的圆心：" },
                    new LcCreateStep{Name ="Step19", Options =  text + "指定圆弧的半径：" },
                    new LcCreateStep{Name ="Step20", Options =  text + "指定直线的长度：" },
                } };
        }
        #endregion
               
        #region 功能入口
        /// <summary>
        /// Has an empty body, so calling it has no effect.
        /// </summary>
        internal static void Initilize()
        {
        }

        CmdTextInputer CmdTextInputer { get; set; }
        /// <summary>
        /// Prompt prefix passed to the constructor. The undo branches of steps 2 and 3 put it in
        /// front of the echoed prompt, while the undo echo in step 1 writes its own fixed prefix.
        /// </summary>
        string textinfo { get; set; }
        /// <summary>
        /// Doesn't call SetGeneralPolyLineAction, so the static CreateMethods keeps whatever the
        /// last constructed instance set, or stays null if none has run.
        /// </summary>
        public GeneralPolyLineAction() { }
        /// <summary>
        /// The order is: store the prefix, write the command echo, then rebuild the shared prompt
        /// set with the prefix, so the set is ready before ExecCreate can reach CreatePoly.
        /// </summary>
        public GeneralPolyLineAction(IDocumentEditor docEditor, string text) : base(docEditor)
        {
            textinfo = text;
            commandCtrl.WriteInfo("命令：PLINE");
            SetGeneralPolyLineAction(text);
        }
        /// <summary>
        /// Created at the start of CreatePoly. DrawTemp and DrawAuxLines return while it is null,
        /// and they read its InputP as the live cursor for the preview.
        /// </summary>
        PointInputer PointInputer { get; set; }
        /// <summary>
        /// Replaced on every GetControlGrips call. SetDragGrip and DrawDragGrip read this list, and
        /// DrawDragGrip takes the edited polyline from grips[0].Element.
        /// </summary>
        List<ControlGrip> grips = new List<ControlGrip>();
        List<Vector2> vertexes = new List<Vector2>();
        /// <summary>
        /// async void means exceptions here are not seen by the caller. EndCreating runs only after
        /// CreatePoly returns, and a cancel also leads there.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // Cleared before StartCreating, so nothing from an earlier run is held here while
            // creation begins. CreatePoly assigns the new polyline.
            CurrentPoly = null;
            // Switches DrawAuxLines to its polyline branch for as long as this instance runs the
            // command.
            PolyLine = 1;
            await StartCreating();
            await CreatePoly();
            EndCreating();
        }
        public async void ExecAddPoint()
        {

        }
        public async void ExecRemovePoint()
        {

        }
        
        #region CreatePoly
        /// <summary>
        /// Runs the PLINE prompt loop as a state machine. stepIndex selects the prompt in
        /// CreateMethods[0].Steps, and -1 ends the loop. firstPoint is always the current end of
        /// the polyline, and each new segment starts there. CommandName tells DrawTemp which arc
        /// preview to build for the current step.
        /// </summary>
        public async Task CreatePoly()
        {
            // CommandName is static, so a value left by an earlier command or instance would
            // otherwise select an arc preview on the first prompt.
            CommandName = "";
            CurrentPoly = new LcPolyLine();
            // Segments and LineWidths are the polyline's own lists, not copies. Adding a segment
            // here changes CurrentPoly directly, and the live preview reads from it.
            Segments = CurrentPoly.Curve2ds;
            LineWidths = CurrentPoly.LineWidths;
            // Only the first create method is used. Its Steps array is indexed directly by
            // stepIndex.
            var curMethod = CreateMethods[0];
            // Created together with PointInputer for this run. All prompts below go through
            // PointInputer.
            CmdTextInputer = new CmdTextInputer(docEditor);
            PointInputer = new PointInputer(docEditor);
            // Reused by the arc steps, which each assign a newly built arc before adding it. Arc2d
            // instances are reference objects, so assigning a new one to this variable never
            // changes an arc already in Segments.
            Arc2d arc2D = new Arc2d();
            // -1 means no start point yet. The second loop runs only after the first loop has set
            // this to 1.
            int stepIndex = -1;
            // The start point can be typed or clicked. A null Option falls back to the document's
            // previous point, and a blank option falls back to the viewport's last end point. A
            // null result ends the command with no start, and stepIndex then stays -1.
            while (true)
            {
                // The start prompt previews no arc, so the type is reset to Line on every retry.
                polyLineType = LcPolyLine.PlineSegmentType.Line;
                var step = curMethod.Steps[0];
                // The start prompt takes coordinates. The later line and arc steps switch dynamic
                // input to length/angle entry instead.
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var pointResult = await PointInputer.Execute(step.Options, false);
                // A cancel returns before any segment exists, so the global offset at the end of
                // the method is skipped.
                if (PointInputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                if (pointResult == null)
                {
                    break;
                }
                // A clicked or typed coordinate arrives in ValueX. It becomes both the remembered
                // start and the current end.
                if (pointResult.ValueX != null)
                {
                    startPoint = (Vector2)pointResult.ValueX;
                    firstPoint = (Vector2)pointResult.ValueX;
                    stepIndex = 1;
                    break;
                }
                // A numeric entry at the start-point prompt is rejected and re-prompted, because a
                // bare distance has no reference point yet.
                if (!int.TryParse(pointResult.Option, out int Com))
                {
                    if (pointResult.Option == null)
                    {
                        startPoint = docRt.Document.PrePoint.Clone();
                        firstPoint = docRt.Document.PrePoint.Clone();
                        stepIndex = 1;
                        break;
                    }
                    else if (pointResult.Option.ToUpper() == " " || pointResult.Option.ToUpper() == "")
                    {
                        startPoint = vportRt.LastEnd;
                        firstPoint = vportRt.LastEnd;
                        stepIndex = 1;
                        break;
                    }
                    // Any other keyword writes the invalid-point message, and the loop asks for
                    // the start again.
                    commandCenter.WriteInfo("点无效。", false);
                }
            }

            // Cancelling at any step only sets stepIndex to -1. The segments built so far stay in
            // CurrentPoly, and the global offset below is still applied.
            while (stepIndex >= 0)
            {
                // A case that leaves stepIndex unchanged makes the loop ask the same prompt again.
                // Invalid entries and repeated line points rely on this.
                var step = curMethod.Steps[stepIndex];
                switch (stepIndex)
                {
                    case 1:
                        {
                            // Step 1 is the first segment prompt, which has no Close option
                            // because there is no segment to close back to.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                            var result = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            // With no point in ValueX, Option holds a keyword, a number or blank
                            // text.
                            if (result.ValueX == null)
                            {
                                if (result.Option == null)
                                {
                                    // A null Option ends the command with the segments added so
                                    // far.
                                    stepIndex = -1;
                                }
                                else if (result.Option.ToUpper() == "A")
                                {
                                    // Switches to the arc prompt. The first arc starts from the
                                    // current firstPoint.
                                    stepIndex = 3;
                                }
                                else if (result.Option.ToUpper() == "L")
                                {
                                    // Step 20 asks for a length and builds the line in the
                                    // direction worked out there. The preview stays straight
                                    // because step 20 sets the Line type.
                                    CommandName = "L";
                                    stepIndex = 20;
                                }
                                else if (result.Option.ToUpper() == "U")
                                {
                                    // With no segments there is nothing to undo, so the prompt
                                    // stays at step 1 after reporting that every segment has been
                                    // given up.
                                    if (Segments.Count != 0)
                                    {
                                        stepIndex = 2;
                                    }
                                    else
                                    {
                                        commandCenter.WriteInfo($"PLINE下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}", false);
                                        commandCenter.WriteInfo("已放弃所有线段。", false);
                                    }
                                }
                                else if (result.Option.ToUpper() == " ")
                                {
                                    stepIndex = -1;
                                }
                                else if (int.TryParse(result.Option, out int com))
                                {
                                    // A typed number is read as a distance. The input's Extent
                                    // carries the point it gives, and that point becomes the
                                    // segment end and the new current end.
                                    secondPoint = result.Extent as Vector2;
                                    Line2d line = new Line2d();
                                    line.Start = firstPoint;
                                    line.End = secondPoint;
                                    Segments.Add(line);
                                    firstPoint = result.Extent as Vector2;
                                    stepIndex = 2;
                                }
                                else
                                {
                                    commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                }
                            }
                            else
                            {
                                // A clicked point ends the first segment and becomes the new
                                // current end. The next prompt then offers Close.
                                secondPoint = (Vector2)result.ValueX;
                                Line2d line2 = new Line2d();
                                line2.Start = firstPoint;
                                line2.End = secondPoint;
                                Segments.Add(line2);
                                firstPoint = (Vector2)result.ValueX;
                                stepIndex = 2;
                            }
                            break;
                        }
                    case 2:
                        {
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                            var result = await PointInputer.Execute(step.Options, false);
                            // Leaving step 2 with an empty CommandName keeps any earlier arc
                            // sub-mode from shaping the next preview.
                            CommandName = "";
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result.ValueX == null)
                            {
                                if (result.Option == null)
                                {
                                    stepIndex = -1;
                                }
                                else if (result.Option.ToUpper() == "A")
                                {
                                    stepIndex = 3;
                                }
                                else if (result.Option.ToUpper() == "C")
                                {
                                    // re appends the closing segment. The loop then ends, so
                                    // nothing can follow a close.
                                    re();
                                    stepIndex = -1;
                                }
                                else if (result.Option.ToUpper() == "L")
                                {
                                    CommandName = "L";
                                    stepIndex = 20;
                                }
                                else if (result.Option.ToUpper() == "U")
                                {
                                    // With an empty list, undo just goes back to the first-segment
                                    // prompt.
                                    if (Segments.Count == 0)
                                    {
                                        stepIndex = 1;
                                    }
                                    else if (Segments.Count == 1)
                                    {
                                        commandCenter.WriteInfo($"{textinfo}下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}", false);
                                        // rc removes the only segment and moves firstPoint back to
                                        // its start. Step 1 follows because one point remains and
                                        // Close no longer applies.
                                        rc();
                                        stepIndex = 1;
                                    }
                                    else
                                    {
                                        commandCenter.WriteInfo($"{textinfo}下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result.Option}", false);
                                        rc();
                                        // If the segment now last is an arc, the arc prompt
                                        // resumes. Otherwise stepIndex stays 2 and the line prompt
                                        // repeats from the restored end.
                                        if (Segments[Segments.Count - 1] is Arc2d)
                                        {
                                            commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换方向)或", false);
                                            stepIndex = 3;
                                        }
                                    }
                                }
                                else if (result.Option.ToUpper() == " " || result.Option.ToUpper() == "")
                                {
                                    stepIndex = -1;
                                }
                                else if (int.TryParse(result.Option, out int dir))
                                {
                                    secondPoint = result.Extent as Vector2;
                                    Line2d l = new Line2d();
                                    l.Start = firstPoint;
                                    l.End = secondPoint;
                                    Segments.Add(l);
                                    // stepIndex is not changed here, so step 2 runs again from the
                                    // new end. Consecutive typed distances therefore chain line
                                    // segments.
                                    firstPoint = l.End;
                                }
                                else
                                {
                                    commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                }
                            }
                            else
                            {
                                secondPoint = (Vector2)result.ValueX;
                                Line2d line2 = new Line2d();
                                line2.Start = firstPoint;
                                line2.End = secondPoint;
                                Segments.Add(line2);
                                firstPoint = (Vector2)result.ValueX;
                            }
                            break;
                        }
                    case 3:
                        {
                            CommandName = "";
                            // Setting Arc makes DrawTemp preview a tangent arc from the current
                            // end to the cursor while this prompt waits.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            PointInputer.InputSystem.DynamicInput.SetInputLengthAngle();
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX == null)
                            {
                                if (result1.Option == null)
                                {
                                    stepIndex = -1;
                                }
                                else if (result1.Option.ToUpper() == "L")
                                {
                                    // Leaves arc mode and returns to the line prompt from the
                                    // current end.
                                    stepIndex = 2;
                                }
                                else if (result1.Option.ToUpper() == "CL")
                                {
                                    // Closes from the arc prompt the same way that C does in step
                                    // 2, then ends the loop.
                                    re();
                                    stepIndex = -1;
                                }
                                else if (result1.Option.ToUpper() == "U")
                                {
                                    if (Segments.Count == 0)
                                    {
                                        // With nothing to undo, only the message is written, and
                                        // the arc prompt repeats.
                                        commandCenter.WriteInfo("已放弃所有线段。", false);
                                    }
                                    else if (Segments.Count == 1)
                                    {
                                        commandCenter.WriteInfo($"{textinfo}下一个点或[圆弧(A)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result1.Option}", false);
                                        // rd takes back the only segment. The first-segment prompt
                                        // follows because no Close option applies.
                                        rd();
                                        stepIndex = 1;
                                    }
                                    else
                                    {
                                        commandCenter.WriteInfo($"{textinfo}下一个点或[圆弧(A)/闭合(C)/半宽(H)/长度(L)/放弃(U)/宽度(W)]：{result1.Option}", false);
                                        rd();
                                        // After the undo, the arc prompt stays active if the last
                                        // remaining segment is an arc. If it is a line, the line
                                        // prompt takes over.
                                        if (Segments[Segments.Count - 1] is Arc2d)
                                        {
                                            commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换方向)或", false);
                                        }
                                        else
                                        {
                                            stepIndex = 2;
                                        }
                                    }
                                }
                                else if (result1.Option.ToUpper() == "S")
                                {
                                    // S asks for a second point and then an end, and builds a
                                    // three-point arc in step 5.
                                    CommandName = "S";
                                    stepIndex = 4;
                                }
                                else if (result1.Option.ToUpper() == "CE")
                                {
                                    CommandName = "CE";
                                    stepIndex = 6;
                                }
                                else if (result1.Option.ToUpper() == "R")
                                {
                                    CommandName = "R";
                                    stepIndex = 8;
                                }
                                else if (result1.Option.ToUpper() == "A")
                                {
                                    CommandName = "A";
                                    stepIndex = 10;
                                }
                                else if (result1.Option.ToUpper() == "D")
                                {
                                    CommandName = "D";
                                    stepIndex = 12;
                                }
                                else if (result1.Option.ToUpper() == " " || result1.Option.ToUpper() == "")
                                {
                                    stepIndex = -1;
                                }
                                else if (int.TryParse(result1.Option, out int Com))
                                {
                                    // A typed 0 adds nothing, and the arc prompt repeats.
                                    if (Com == 0)
                                    {
                                        break;
                                    }
                                    secondPoint = result1.Extent as Vector2;
                                    LcPolyLine.PlineSegment Segment = new LcPolyLine.PlineSegment();
                                    Segment.Start = firstPoint;
                                    Segment.End = secondPoint;
                                    Vector2 point;
                                    // The tangent reference point comes before firstPoint. With no
                                    // segments yet, it is a point 5 units to the left, so the
                                    // first arc starts tangent to the +X direction. After a line,
                                    // it is the line's start. After an arc, it comes from
                                    // GetVerticalpoint. GetCircleBylinePoint returns null when the
                                    // three points are collinear, and the segment is then added as
                                    // a straight line.
                                    if (Segments.Count == 0)
                                    {
                                        point = new Vector2(firstPoint.X - 5, firstPoint.Y);
                                    }
                                    else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                                    {
                                        Arc2d last = Segments.LastOrDefault() as Arc2d;
                                        point = GetVerticalpoint(last.Endp, last.Center, last.Startp, Angle);
                                    }
                                    else
                                    {
                                        point = (Segments.LastOrDefault() as Line2d).Start;
                                    }
                                    var arc = Circle2d.GetCircleBylinePoint(point, Segment.Start, Segment.End);
                                    if (arc == null)
                                    {
                                        Line2d line3 = new Line2d();
                                        line3.Start = firstPoint;
                                        line3.End = secondPoint;
                                        Segments.Add(line3);
                                        firstPoint = line3.End;
                                        break;
                                    }
                                    // The third item returned by GetCircleBylinePoint is kept in
                                    // Angle. The next arc passes it to GetVerticalpoint as ANG,
                                    // where a value of 180 or more changes how the reference point
                                    // is built.
                                    Angle = arc.Item3;
                                    // CreatePCE takes the start, the centre found by
                                    // GetCircleBylinePoint and the end, so the arc runs through
                                    // both picked points on the tangent circle.
                                    arc2D = Arc2d.CreatePCE(firstPoint, arc.Item1, secondPoint);
                                    // The side of the chord that the reference point lies on
                                    // decides the arc direction, so the new arc bends away from
                                    // the previous segment and stays tangent to it.
                                    if (GeoUtil.PointLocationWithLine(point, firstPoint, secondPoint) > 0)
                                    {
                                        arc2D.IsClockwise = true;
                                    }
                                    // Midp is recomputed after IsClockwise changes. The midpoint
                                    // that CreatePCE set belongs to the other sweep direction.
                                    arc2D.Midp = arc2D.GetMidPoint(arc2D.IsClockwise);
                                    Segments.Add(arc2D);
                                    firstPoint = arc2D.Endp;
                                }
                                else
                                {
                                    commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                    commandCenter.WriteInfo("指定圆弧的端点(按住Ctrl键以切换)或", false);
                                }
                            }
                            else
                            {
                                secondPoint = (Vector2)result1.ValueX;
                                LcPolyLine.PlineSegment Segment = new LcPolyLine.PlineSegment();
                                Segment.Start = firstPoint;
                                Segment.End = secondPoint;
                                // Segment only carries Start and End into GetCircleBylinePoint. It
                                // is never added to the polyline itself.
                                Segment.Type = LcPolyLine.PlineSegmentType.Arc;
                                Vector2 point;
                                if (Segments.Count == 0)
                                {
                                    point = new Vector2(firstPoint.X - 5, firstPoint.Y);
                                }
                                else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
                                {
                                    Arc2d last = Segments.LastOrDefault() as Arc2d;
                                    point = GetVerticalpoint(last.Endp, last.Center, last.Startp, Angle);
                                }
                                else
                                {
                                    point = (Segments.LastOrDefault() as Line2d).Start;
                                }
                                var arc = Circle2d.GetCircleBylinePoint(point, Segment.Start, Segment.End);
                                if (arc == null)
                                {
                                    Line2d line = new Line2d();
                                    line.Start = firstPoint;
                                    line.End = secondPoint;
                                    Segments.Add(line);
                                    firstPoint = line.End;
                                    break;
                                }
                                Angle = arc.Item3;
                                // Same rule as in the typed-distance branch: the reference point
                                // on the positive side of the chord makes the arc clockwise.
                                // Otherwise the arc keeps the direction that CreatePCE gave it.
                                if (GeoUtil.PointLocationWithLine(point, firstPoint, secondPoint) > 0)
                                {
                                    arc2D = Arc2d.CreatePCE(firstPoint, arc.Item1, secondPoint);
                                    arc2D.IsClockwise = true;
                                }
                                else
                                {
                                    arc2D = Arc2d.CreatePCE(firstPoint, arc.Item1, secondPoint);
                                }
                                arc2D.Midp = arc2D.GetMidPoint(arc2D.IsClockwise);
                                Segments.Add(arc2D);
                                firstPoint = arc2D.Endp;
                            }
                            break;
                        }
                    case 4:
                        {
                            // While the second arc point is requested, the preview is a straight
                            // line from the current end to the cursor. DrawAuxLines draws no
                            // orange guide because the type is Line.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX == null)
                            {
                                // A typed number gives its point through Extent, in the same way
                                // as the line steps.
                                if (int.TryParse(result1.Option, out int com))
                                {
                                    secondPoint = result1.Extent as Vector2;
                                }
                                else
                                {
                                    // Blank input writes an invalid-point message. Any other
                                    // non-numeric keyword is ignored. Both leave stepIndex at 4,
                                    // so the prompt repeats.
                                    if (result1.Option?.ToUpper() == " ")
                                    {
                                        commandCenter.WriteInfo("二维点无效。", false);
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                secondPoint = (Vector2)result1.ValueX;
                            }
                            // The second arc point must differ from the start. CreateARC needs
                            // three distinct points to define a circle.
                            if (secondPoint == firstPoint)
                            {
                                commandCenter.WriteInfo("输入点无效，请重新输入。", false);
                                break;
                            }
                            // Step 5 then asks for the arc end, and the second point stays in
                            // secondPoint for the S preview.
                            stepIndex = 5;
                            break;
                        }
                    case 5:
                        {
                            // With CommandName "S" and the Arc type, DrawTemp previews the
                            // three-point arc through secondPoint to the cursor.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX == null)
                            {
                                if (int.TryParse(result1.Option, out int com))
                                {
                                    threePoint = result1.Extent as Vector2;
                                }
                                else
                                {
                                    if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                    {
                                        commandCenter.WriteInfo("二维点无效。", false);
                                    }
                                    break;
                                }
                            }
                            else
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            // An end equal to either earlier point would leave fewer than three
                            // distinct points, so the end is asked for again.
                            if (threePoint == firstPoint || threePoint == secondPoint)
                            {
                                commandCenter.WriteInfo("输入点无效，请重新输入。", false);
                                break;
                            }
                            // CtrlShift is not applied in this mode. The three points already fix
                            // which side the arc bulges to.
                            arc2D = Arc2d.CreateARC(firstPoint, secondPoint, threePoint);
                            Segments.Add(arc2D);
                            // The typed or clicked end becomes the new current end, and the arc
                            // prompt takes over again for the next segment.
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 6:
                        {
                            // Asks for the arc centre. The preview is straight until step 7 sets
                            // the Arc type.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            // A clicked or typed-distance centre goes into secondPoint, and step 7
                            // then asks for the end.
                            if (result1.ValueX != null)
                            {
                                secondPoint = (Vector2)result1.ValueX;
                                stepIndex = 7;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                secondPoint = result1.Extent as Vector2;
                                stepIndex = 7;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                    case 7:
                        {
                            // With CommandName "CE", DrawTemp projects the cursor onto the circle
                            // in the same way as the click branch below.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            // A clicked end point only sets the direction from the centre. The end
                            // is placed at the radius |first − centre| along it, so the arc always
                            // ends on its circle. For example, centre (0,0), start (3,4), click
                            // (10,0) gives the end (5,0).
                            if (result1.ValueX != null)
                            {
                                // chord3 is the distance from the start firstPoint to the centre
                                // secondPoint, which is the arc radius. For example, start (3,4)
                                // and centre (0,0) give 5.
                                var chord1 = secondPoint.X - firstPoint.X;
                                var chord2 = secondPoint.Y - firstPoint.Y;
                                var chord3 = Math.Sqrt(Math.Pow(chord1, 2) + Math.Pow(chord2, 2));
                                var vector = ((Vector2)result1.ValueX - secondPoint).Normalize();
                                threePoint = secondPoint + vector * chord3;
                            }
                            else if (result1.Option?.ToUpper() == "A")
                            {
                                // Switches to an included-angle end for the centre arc. PCA also
                                // makes DrawAuxLines draw the guide from the centre.
                                CommandName = "PCA";
                                stepIndex = 14;
                                break;
                            }
                            else if (result1.Option?.ToUpper() == "L")
                            {
                                // Switches to a chord-length end for the centre arc, asked for in
                                // step 15.
                                CommandName = "PCL";
                                stepIndex = 15;
                                break;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                // A typed angle is reduced to the range (-180, 180]. The end point
                                // is the centre plus the radius at that polar angle. For example,
                                // 270 becomes -90, which puts the end directly below the centre.
                                com = com % 360;
                                // from is the radius, the distance from the start to the centre.
                                var from = Vector2.Distance(firstPoint, secondPoint);
                                if (com > 180)
                                {
                                    com = com - 360;
                                }
                                if (com < -180)
                                {
                                    com = com + 360;
                                }
                                if (com > 0)
                                {
                                    threePoint = new Vector2();
                                    threePoint.X = secondPoint.X + from * Math.Cos((com * Math.PI) / 180);
                                    threePoint.Y = secondPoint.Y + from * Math.Sin((com * Math.PI) / 180);
                                }
                                else
                                {
                                    // For a zero or negative angle, its absolute value is used
                                    // with the sine subtracted, which gives the same point as the
                                    // signed angle. For example, -90 with radius 5 and centre
                                    // (0,0) gives (0,-5).
                                    com = Math.Abs(com);
                                    threePoint = new Vector2();
                                    threePoint.X = secondPoint.X + from * Math.Cos((com * Math.PI) / 180);
                                    threePoint.Y = secondPoint.Y - from * Math.Sin((com * Math.PI) / 180);
                                }
                            }
                            else
                            {
                                commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                break;
                            }
                            // Start, centre and computed end define the arc. The current Ctrl
                            // state then decides which way it sweeps.
                            arc2D = Arc2d.CreatePCE(firstPoint, secondPoint, threePoint);
                            // Holding Ctrl when the segment is committed reverses the sweep of the
                            // arc. This applies to every arc mode that calls CtrlShift.
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 8:
                        {
                            // Asks for the radius, as a point or as a typed number. The preview
                            // stays straight here.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked point is kept, so step 9 derives the radius from its
                                // distance to the start.
                                secondPoint = (Vector2)result1.ValueX;
                                stepIndex = 9;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                // A typed radius clears secondPoint. Step 9 reads a null
                                // secondPoint as "use radius" and a non-null one as "radius =
                                // distance to secondPoint".
                                radius = com;
                                secondPoint = null;
                                stepIndex = 9;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                    case 9:
                        {
                            // The R preview in DrawTemp reads the same null/non-null secondPoint
                            // test as the construction below.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked end is used directly. The radius comes from the typed
                                // value or from secondPoint.
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (result1.Option?.ToUpper() == "A")
                            {
                                // Switches to the radius plus included-angle form, which continues
                                // in step 16.
                                CommandName = "PRA";
                                stepIndex = 16;
                                break;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                // A clicked radius point overrides any earlier typed radius before
                                // the chord check.
                                if (secondPoint != null)
                                {
                                    radius = Vector2.Distance(firstPoint, secondPoint);
                                }
                                // A chord cannot be longer than the diameter. A chord of 2·radius
                                // or more is rejected. For example, radius 5 allows chord lengths
                                // below 10.
                                if (com < radius * 2)
                                {
                                    threePoint = result1.Extent as Vector2;
                                }
                                else
                                {
                                    commandCenter.WriteInfo("输入长度大于最大弦长，请重新输入或按Ctrl键切换方向。", false);
                                    break;
                                }
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                }
                                break;
                            }
                            // With a typed radius, CreatePER receives the number. With a clicked
                            // radius point, it receives that point.
                            if (secondPoint == null)
                            {
                                arc2D = Arc2d.CreatePER(firstPoint, threePoint, radius);
                            }
                            else
                            {
                                arc2D = Arc2d.CreatePER(firstPoint, threePoint, secondPoint);
                            }
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 10:
                        {
                            // Asks for the included angle as a point or a typed number. Step 11
                            // then asks for the end.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked angle point is passed on to CreatePEA in step 11.
                                secondPoint = (Vector2)result1.ValueX;
                                stepIndex = 11;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                com = com % 360;
                                // The sign of the included angle follows the side of the start
                                // point that the cursor is on. Above it, the entered value is
                                // kept, so 90 gives Angle 90 and Angle1 270. Below it, the two
                                // values are swapped.
                                if (PointInputer?.InputP.Y < firstPoint.Y)
                                {
                                    Angle = 360 - com;
                                    Angle1 = com;
                                }
                                else
                                {
                                    Angle = com;
                                    Angle1 = 360 - com;
                                }
                                // Clearing secondPoint makes step 11 and the A preview use the
                                // stored Angle instead of a point.
                                secondPoint = null;
                                stepIndex = 11;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                    case 11:
                        {
                            // With CommandName "A", DrawTemp previews CreatePEA toward the cursor
                            // using the same inputs as the construction below.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (result1.Option?.ToUpper() == "CE")
                            {
                                // PAC asks next for a centre in step 18, where the included angle
                                // from step 10 still holds.
                                CommandName = "PAC";
                                stepIndex = 18;
                                break;
                            }
                            else if (result1.Option?.ToUpper() == "R")
                            {
                                CommandName = "PAR";
                                stepIndex = 19;
                                break;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                threePoint = result1.Extent as Vector2;
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("需要二维角点或选项关键字。", false);
                                }
                                break;
                            }
                            // A null secondPoint means the included angle was typed, so CreatePEA
                            // takes Angle. Otherwise it takes the clicked angle point.
                            if (secondPoint == null)
                            {
                                arc2D = Arc2d.CreatePEA(firstPoint, threePoint, Angle);
                            }
                            else
                            {
                                arc2D = Arc2d.CreatePEA(firstPoint, threePoint, secondPoint);
                            }
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 12:
                        {
                            // Asks for the start tangent direction. The preview stays straight
                            // until step 13.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked direction point is passed on as is. The angle
                                // normalisation below applies only to typed or Enter input.
                                secondPoint = (Vector2)result1.ValueX;
                                stepIndex = 13;
                                break;
                            }
                            // A typed direction angle, or the cursor direction when Enter is
                            // pressed, is converted to a signed tangent angle in (-180, 180]. It
                            // is negated when the reference point is below the start. For example,
                            // a cursor below the start at Atan2 = -30° gives +30.
                            bool isBelow;
                            if (int.TryParse(result1.Option, out int com))
                            {
                                Angle = com % 360;
                                isBelow = (result1.Extent as Vector2).Y < firstPoint.Y;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                var currnetPoint = PointInputer?.InputP;
                                Angle = Math.Atan2(currnetPoint.Y - firstPoint.Y, currnetPoint.X - firstPoint.X) * 180.0 / Math.PI;
                                isBelow = currnetPoint.Y < firstPoint.Y;
                            }
                            else
                            {
                                break;
                            }
                            // Below the start, the angle is negated or wrapped. For example, 90
                            // becomes -90, 200 becomes 160 and -90 becomes 90.
                            if (isBelow)
                            {
                                if (Angle > 0)
                                {
                                    if (Angle > 180)
                                    {
                                        Angle = 360 - Angle;
                                    }
                                    else
                                    {
                                        Angle = -Angle;
                                    }
                                }
                                else
                                {
                                    if (Angle < -180)
                                    {
                                        Angle = -360 - Angle;
                                    }
                                    else
                                    {
                                        Angle = -Angle;
                                    }
                                }
                            }
                            else
                            {
                                // Above the start, only values outside (-180, 180] are wrapped.
                                // For example, 270 becomes -90 and -270 becomes 90.
                                if (Angle > 0)
                                {
                                    if (Angle > 180)
                                    {
                                        Angle = Angle - 360;
                                    }
                                }
                                else if (Angle < -180)
                                {
                                    Angle = 360 + Angle;
                                }
                            }
                            // Clearing secondPoint makes step 13 and the D preview use the signed
                            // Angle instead of a point.
                            secondPoint = null;
                            stepIndex = 13;
                            break;
                        }
                    case 13:
                        {
                            // With CommandName "D", DrawTemp builds the same CreatePED arc toward
                            // the cursor.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                threePoint = result1.Extent as Vector2;
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("二维点无效。", false);
                                }
                                break;
                            }
                            // CreatePED takes the stored angle when the direction was typed or
                            // taken from the cursor, and the clicked point when one was given.
                            if (secondPoint == null)
                            {
                                arc2D = Arc2d.CreatePED(firstPoint, threePoint, Angle);
                            }
                            else
                            {
                                arc2D = Arc2d.CreatePED(firstPoint, threePoint, secondPoint);
                            }
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 14:
                        {
                            // The prompt keeps the Arc type left by step 7, so the PCA preview
                            // shows while the angle is awaited.
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                Angle = com % 360;
                                // A null threePoint marks a typed included angle, as opposed to a
                                // clicked point. The constructor chosen below depends on that.
                                threePoint = null;
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("二维点无效。", false);
                                }
                                break;
                            }
                            // A typed angle and a clicked end select the two CreatePCA forms. Both
                            // use the centre held in secondPoint.
                            if (threePoint == null)
                            {
                                arc2D = Arc2d.CreatePCA(firstPoint, secondPoint, Angle);
                            }
                            else
                            {
                                arc2D = Arc2d.CreatePCA(firstPoint, secondPoint, threePoint);
                            }
                            arc2D = CtrlShift(isCtrl, arc2D);
                            // threePoint is taken from the built arc's end, because a typed angle
                            // yields an end point that was never clicked. In step 15 this
                            // assignment comes before CtrlShift, so there firstPoint is the end
                            // before the flip.
                            threePoint = arc2D.Endp;
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 15:
                        {
                            // Like step 14, this keeps the Arc type from step 7, so the PCL
                            // preview shows.
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                Length = com;
                                // dis is the radius, the distance from the start to the centre in
                                // secondPoint.
                                double dis = Vector2.Distance(firstPoint, secondPoint);
                                // The chord cannot exceed the diameter, which is twice the
                                // distance to the centre. For example, a centre 5 units away
                                // allows a chord of up to 10.
                                if (Length > 2 * dis)
                                {
                                    commandCenter.WriteInfo("输入的弦长大于最大弦长，请重新输入或按Ctrl键切换方向。", false);
                                    break;
                                }
                                // A null threePoint makes the code below call the length form of
                                // CreatePCL.
                                threePoint = null;
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("二维点无效。", false);
                                }
                                break;
                            }
                            // threePoint is null only after a typed length passed the diameter
                            // check.
                            if (threePoint == null)
                            {
                                arc2D = Arc2d.CreatePCL(firstPoint, secondPoint, Length);
                            }
                            else
                            {
                                arc2D = Arc2d.CreatePCL(firstPoint, secondPoint, threePoint);
                            }
                            threePoint = arc2D.Endp;
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            firstPoint = threePoint;
                            stepIndex = 3;
                            break;
                        }
                    case 16:
                        {
                            // First half of radius plus angle: the angle is taken here, and step
                            // 17 then asks for the chord direction.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked point is kept in threePoint and step 17 combines it
                                // with secondPoint into a point-based CreatePRA.
                                threePoint = (Vector2)result1.ValueX;
                                stepIndex = 17;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                // The angle is reduced modulo 360 before the side test, so 450 is
                                // stored as 90 or 270.
                                com = com % 360;
                                // The stored included angle is the entered value or its 360
                                // complement, depending on whether the cursor is below the start
                                // point.
                                if ((result1.Extent as Vector2).Y < firstPoint.Y)
                                {
                                    Angle1 = com;
                                }
                                else
                                {
                                    Angle1 = 360 - com;
                                }
                                // Clearing threePoint makes step 17 use the radius and Angle1
                                // form.
                                threePoint = null;
                                stepIndex = 17;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                    case 17:
                        {
                            // Called from step 16 (PRA) or step 19 (PAR), and the preview in
                            // DrawTemp follows whichever of the two CommandName values is set.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX == null)
                            {
                                if (int.TryParse(result1.Option, out int com))
                                {
                                    // A typed chord angle is reduced modulo 360. The null
                                    // fourthpoint selects the angle-based constructor below.
                                    chordAngle = com % 360;
                                    fourthpoint = null;
                                }
                                else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    var pos = PointInputer?.InputP;
                                    // This angle is converted to degrees, matching the typed value
                                    // above, so CreatePRA receives one unit through this field.
                                    chordAngle = Math.Atan2(pos.Y - firstPoint.Y, pos.X - firstPoint.X) * 180.0 / Math.PI;
                                    fourthpoint = null;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            else
                            {
                                fourthpoint = (Vector2)result1.ValueX;
                            }
                            // With no clicked direction, the radius comes from the typed value
                            // when secondPoint is null, or from the distance to secondPoint in PRA
                            // mode when the angle was typed.
                            if (fourthpoint == null)
                            {
                                if (secondPoint == null)
                                {
                                    arc2D = Arc2d.CreatePRA(firstPoint, radius, Angle1, chordAngle);
                                }
                                else if (threePoint == null && CommandName == "PRA")
                                {
                                    radius = Vector2.Distance(firstPoint, secondPoint);
                                    arc2D = Arc2d.CreatePRA(firstPoint, radius, Angle1, chordAngle);
                                }
                            }
                            else
                            {
                                // With a clicked direction, the all-points form is used when every
                                // point is set. Otherwise the radius and Angle1 are combined with
                                // the clicked direction.
                                if (secondPoint != null && threePoint != null && fourthpoint != null)
                                {
                                    arc2D = Arc2d.CreatePRA(firstPoint, threePoint, secondPoint, fourthpoint);
                                }
                                else
                                {
                                    arc2D = Arc2d.CreatePRA(firstPoint, radius, Angle1, fourthpoint);
                                }
                            }
                            arc2D = CtrlShift(isCtrl, arc2D);
                            Segments.Add(arc2D);
                            // The end is read from the built arc because neither input gives the
                            // end point directly.
                            firstPoint = arc2D.Endp;
                            stepIndex = 3;
                            break;
                        }
                    case 18:
                        {
                            // PAC: with the included angle already known, the arc centre is asked
                            // for here.
                            polyLineType = LcPolyLine.PlineSegmentType.Arc;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                threePoint = (Vector2)result1.ValueX;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                threePoint = result1.Extent as Vector2;
                            }
                            else
                            {
                                if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                                {
                                    commandCenter.WriteInfo("二维点无效。", false);
                                }
                                break;
                            }
                            // The tangent direction comes from the clicked point as an angle in
                            // [0, 360). For example, a point below and to the right at -45°
                            // becomes 315.
                            if (secondPoint != null)
                            {
                                Angle = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180.0 / Math.PI;
                                if (secondPoint.Y < firstPoint.Y)
                                {
                                    Angle = 360 + Angle;
                                }
                            }
                            // When secondPoint is null, the angle typed in step 10 is used as it
                            // was stored.
                            arc2D = Arc2d.CreatePCA(firstPoint, threePoint, Angle);
                            Segments.Add(arc2D);
                            firstPoint = arc2D.Endp;
                            stepIndex = 3;
                            break;
                        }
                    case 19:
                        {
                            // PAR: asks for the radius, as a point or a typed number, and then
                            // goes to step 17 for the chord direction.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked radius point goes into threePoint, and step 17 uses it
                                // in the point-based CreatePRA.
                                threePoint = (Vector2)result1.ValueX;
                                stepIndex = 17;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                // A typed radius clears threePoint, so step 17 builds from the
                                // radius and Angle1.
                                radius = com;
                                threePoint = null;
                                stepIndex = 17;
                            }
                            else if (result1.Option?.ToUpper() == " " || result1.Option?.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                    case 20:
                        {
                            // Length mode keeps the straight preview from the current end to the
                            // cursor.
                            polyLineType = LcPolyLine.PlineSegmentType.Line;
                            var result1 = await PointInputer.Execute(step.Options, false);
                            if (PointInputer.isCancelled)
                            {
                                stepIndex = -1;
                                break;
                            }
                            if (result1.ValueX != null)
                            {
                                // A clicked point here is only stored in secondPoint, and the line
                                // prompt resumes. No segment is added for it.
                                secondPoint = (Vector2)result1.ValueX;
                                stepIndex = 2;
                            }
                            else if (int.TryParse(result1.Option, out int com))
                            {
                                var line = new Line2d();
                                line.Start = firstPoint;
                                // In length mode, the new line continues the direction of the
                                // previous segment. After a line, that is the line's direction.
                                // After an arc, it is the arc's tangent at its end, in the same
                                // sense as the arc. For the first segment, the viewport's creation
                                // direction is used when elements are active, and otherwise the
                                // direction is +X.
                                if (Segments.Count == 0)
                                {
                                    if (vportRt.ActiveElementSet.Elements.Count > 0 && vportRt.CreateNormalize != null)
                                    {
                                        line.End = firstPoint + com * vportRt.CreateNormalize;
                                    }
                                    else
                                    {
                                        line.End = new Vector2(firstPoint.X + com, firstPoint.Y);
                                    }
                                }
                                else if (Segments.LastOrDefault() is Line2d)
                                {
                                    Line2d last = Segments.LastOrDefault() as Line2d;

                                    var normalvector = (last.End - last.Start).Normalize();
                                    line.End = firstPoint + com * normalvector;
                                }
                                else
                                {
                                    Arc2d arc = Segments.LastOrDefault() as Arc2d;
                                    var normalvector = new Vector2();
                                    // Both branches pass a flag equal to arc.IsClockwise, so the
                                    // tangent follows the arc's own sweep.
                                    if (arc.IsClockwise)
                                    {
                                        normalvector = Arc2d.ArcTangential(arc, true);
                                    }
                                    else
                                    {
                                        normalvector = Arc2d.ArcTangential(arc, false);
                                    }
                                    line.End = firstPoint + com * normalvector;
                                }
                                // The new line extends the polyline, its end becomes the current
                                // end, and step 2 follows.
                                Segments.Add(line);
                                firstPoint = line.End;
                                stepIndex = 2;
                            }
                            else if (result1.Option.ToUpper() == " " || result1.Option.ToUpper() == "")
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                            break;
                        }
                }
            }

            // With the global offset on, the finished polyline is swapped for its offset copy once
            // the loop ends. The offset is applied to the whole shape at the end, not to each
            // segment.
            if (ViewportRuntime.IsGlobalOffSet && CurrentPoly.PolyLine.Curve2ds.Count > 0)
            {
                CurrentPoly.PolyLine = OffsetApi.makeOffsetPolyline(CurrentPoly.PolyLine, true, ViewportRuntime.GlobalOffSetLength);
            }
        }
        #endregion

        #endregion

        #region 辅助线
        /// <summary>
        /// Draws the committed segments and a preview of the next segment toward the cursor. Lines
        /// and arcs follow the current step. The tangent reference point is derived the same way as
        /// in arc step 3, so the preview matches the arc that a click will create.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            // Nothing is previewed until CreatePoly has created the input helper.
            if (this.PointInputer == null) return;
            // dpos is the live cursor. Every preview shape below ends or passes through it.
            Vector2 dpos = this.PointInputer?.InputP;
            // The auxiliary pen is used for both the committed part and the preview segment.
            LcPaint pen = GetAuxDrawPen();
            if (firstPoint == null)
            {
                return;
            }
            Curve2d line = null;
            // The committed segments are drawn first: as their offset copy when the global offset
            // is on, otherwise as the raw curve.
            if (ViewportRuntime.IsGlobalOffSet && CurrentPoly.PolyLine.Curve2ds.Count > 0)
            {
                var line1 = OffsetApi.makeOffsetPolyline(CurrentPoly.PolyLine, true, ViewportRuntime.GlobalOffSetLength);
                canvas.DrawCurve(pen, line1, Matrix3);
            }
            else
            {
                canvas.DrawCurve(pen, CurrentPoly.Curve, new Matrix3());
            }
            Vector2 VerticalPoint = new Vector2();
            // StartPoint is the end of the last committed segment. With no segments it stays at
            // the default new Vector2(), and the cursor check below compares against that.
            Vector2 StartPoint = new Vector2();
            if (Segments.Count == 0)
            {
                VerticalPoint = new Vector2(firstPoint.X - 5, firstPoint.Y);
            }
            else if (Segments.LastOrDefault().Type == Curve2dType.Arc2d)
            {
                Arc2d last = Segments.LastOrDefault() as Arc2d;
                StartPoint = last.Endp;
                VerticalPoint = GetVerticalpoint(last.Endp.Clone(), last.Center.Clone(), last.Startp.Clone(), Angle);
            }
            else
            {
                StartPoint = (Segments.LastOrDefault() as Line2d).End;

                VerticalPoint = (Segments.LastOrDefault() as Line2d).Start;
            }
            // When the cursor sits exactly on the current end there is no segment to preview.
            if (Equals(StartPoint, dpos))
            {
                return;
            }
            Arc2d arc2D = new Arc2d();
            // An arc preview is built only in Arc-type steps. The other steps fall through to the
            // straight line from the current end.
            if (polyLineType == LcPolyLine.PlineSegmentType.Arc)
            {
                if (CommandName == "S")
                {
                    // S mode: a three-point arc from the start, through the second point, ending
                    // at the cursor.
                    arc2D = Arc2d.CreateARC(firstPoint, secondPoint, dpos);
                }
                else if (CommandName == "CE")
                {
                    // CE mode: the cursor is projected onto the circle of radius |start − centre|,
                    // matching what step 7 commits.
                    var from = Vector2.Distance(secondPoint, firstPoint);
                    var vector = (dpos - secondPoint).Normalize();
                    var point = secondPoint + vector * from;
                    arc2D = Arc2d.CreatePCE(firstPoint, secondPoint, point);
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "R")
                {
                    // R mode: a typed radius clears secondPoint, so the numeric form is used.
                    // Otherwise the radius point is passed.
                    if (secondPoint == null)
                    {
                        arc2D = Arc2d.CreatePER(firstPoint, dpos, radius);
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePER(firstPoint, dpos, secondPoint);
                    }
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "A")
                {
                    // A mode follows step 11: the typed Angle is used when secondPoint is null,
                    // and the clicked angle point otherwise.
                    if (secondPoint == null)
                    {
                        arc2D = Arc2d.CreatePEA(firstPoint, dpos, Angle);
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePEA(firstPoint, dpos, secondPoint);
                    }
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "D")
                {
                    // D mode follows step 13: the signed direction angle is used when secondPoint
                    // is null, and the direction point otherwise.
                    if (secondPoint == null)
                    {
                        arc2D = Arc2d.CreatePED(firstPoint, dpos, Angle);
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePED(firstPoint, dpos, secondPoint);
                    }
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "PCA")
                {
                    // PCA: the centre is taken from secondPoint and the cursor sets the end, in
                    // the same way as a click in step 14.
                    arc2D = Arc2d.CreatePCA(firstPoint, secondPoint, dpos);
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "PCL")
                {
                    // PCL: with secondPoint null, the cursor is passed as the second argument with
                    // the stored Length. Otherwise the centre and cursor are passed.
                    if (secondPoint == null)
                    {
                        arc2D = Arc2d.CreatePCL(firstPoint, dpos, Length);
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePCL(firstPoint, secondPoint, dpos);
                    }
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "PRA")
                {
                    if (secondPoint == null)
                    {
                        // The chord angle is measured from the +X direction at the start to the
                        // cursor. Below the start it is replaced by 360 minus itself, so a value
                        // of 90 becomes 270.
                        Vector2 vector = new Vector2(firstPoint.X + 5, firstPoint.Y);
                        var angle = Line2d.AngleTo(firstPoint, vector, firstPoint, dpos);
                        if (dpos.Y < firstPoint.Y)
                        {
                            angle = 360 - angle;
                        }
                        arc2D = Arc2d.CreatePRA(firstPoint, radius, Angle1, angle);
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePRA(firstPoint, secondPoint, threePoint, dpos);
                    }
                    arc2D = CtrlShift(isCtrl, arc2D);
                }
                else if (CommandName == "PAC")
                {
                    if (secondPoint != null)
                    {
                        // Recomputed from the direction point on each redraw, using the same [0,
                        // 360) conversion as step 18.
                        Angle = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180.0 / Math.PI;
                        if (secondPoint.Y < firstPoint.Y)
                        {
                            Angle = 360 + Angle;
                        }
                    }
                    arc2D = Arc2d.CreatePCA(firstPoint, dpos, Angle);
                }
                else if (CommandName == "PAR")
                {
                    if (secondPoint == null)
                    {
                        // Same chord-angle measurement as PRA. This preview is not passed through
                        // CtrlShift.
                        Vector2 vector = new Vector2(firstPoint.X + 5, firstPoint.Y);
                        var angle = Line2d.AngleTo(firstPoint, vector, firstPoint, dpos);
                        if (dpos.Y < firstPoint.Y)
                        {
                            angle = 360 - angle;
                        }
                        arc2D = Arc2d.CreatePRA(firstPoint, radius, Angle1, angle);

                    }
                    else
                    {
                        arc2D = Arc2d.CreatePRA(firstPoint, threePoint, secondPoint, dpos);
                    }
                }
                else
                {
                    // When no arc sub-option is active, a tangent-continuous arc is previewed. A
                    // collinear reference point gives no circle, so a straight line is drawn and
                    // the method returns.
                    var arc = Circle2d.GetCircleBylinePoint(VerticalPoint, firstPoint, dpos);
                    if (arc == null)
                    {
                        arc2D = null;
                        canvas.DrawLine(pen, firstPoint, dpos);
                        return;
                    }
                    // The arc bends away from the reference point's side of the chord, using the
                    // same test as step 3, so the preview matches the committed tangent arc.
                    if (GeoUtil.PointLocationWithLine(VerticalPoint, firstPoint, dpos) > 0)
                    {
                        arc2D = Arc2d.CreatePCE(firstPoint, arc.Item1, dpos);
                        arc2D.IsClockwise = true;
                    }
                    else
                    {
                        arc2D = Arc2d.CreatePCE(firstPoint, arc.Item1, dpos);
                        arc2D.IsClockwise = false;
                    }
                }
                // A previewed arc replaces the null line. A null arc2D leaves line null.
                if (arc2D != null)
                {
                    line = arc2D;
                }
            }
            else
            {
                // Steps with the Line type preview a straight segment from the current end to the
                // cursor.
                line = new Line2d(firstPoint, dpos);
            }
            // The preview segment uses the current start and end widths, so the width shown
            // matches what the committed segment gets.
            Polyline2d polyline2D = new Polyline2d()
            {
                Curve2ds = new List<Curve2d>(1) { line },
                LineWidths = new List<(double, double)>(1) { (startWidth, endWidth) }
            };
            // With the global offset on, the raw preview is drawn in grey and the offset copy in
            // the normal pen, with grey connectors between the matching ends.
            if (ViewportRuntime.IsGlobalOffSet)
            {
                canvas.DrawCurve(Runtime.Constants.AuxGrayPaint, polyline2D, Matrix3);
                Curve2d curveCurveFirst = polyline2D.Curve2ds.First();
                Curve2d curveCurveEnd = polyline2D.Curve2ds.Last();
                // The first and last ends of the raw preview are paired with the matching ends of
                // its offset copy for the grey connectors.
                Vector2 Startpoint = GetPoint(curveCurveFirst, true);
                Vector2 Endpoint = GetPoint(curveCurveEnd, false);
                // The offset is computed anew from the single-segment preview on every redraw. It
                // is never stored.
                var offPolyline2D = OffsetApi.makeOffsetPolyline(polyline2D, true, ViewportRuntime.GlobalOffSetLength);
                canvas.DrawCurve(pen, offPolyline2D, Matrix3);
                Curve2d curveCurveFirst2 = offPolyline2D.Curve2ds.First();
                Curve2d curveCurveEnd2 = offPolyline2D.Curve2ds.Last();
                Vector2 offStartpoint = GetPoint(curveCurveFirst2, true);
                Vector2 offEndpoint = GetPoint(curveCurveEnd2, false);
                canvas.DrawLine(Runtime.Constants.AuxGrayPaint, Startpoint, offStartpoint, Matrix3);
                canvas.DrawLine(Runtime.Constants.AuxGrayPaint, Endpoint, offEndpoint, Matrix3);
            }
            else
            {
                canvas.DrawCurve(pen, polyline2D, new Matrix3());
            }
        }
        /// <summary>
        /// Returns a copy of the start or end point of a line or arc. When an arc has no stored
        /// point, it is computed from the centre, angle and radius. Any other curve type returns
        /// (0,0).
        /// </summary>
        public Vector2 GetPoint(Curve2d cur, bool start)
        {
            Vector2 vertical = new Vector2();
            if (cur is Line2d)
            {
                if (start)
                {
                    vertical = (cur as Line2d).Start.Clone();
                }
                else
                {
                    vertical = (cur as Line2d).End.Clone();
                }
            }
            else if (cur is Arc2d)
            {
                Arc2d arc;
                if (start)
                {
                    arc = cur as Arc2d;
                    if (arc.Startp != null)
                    {
                        vertical = arc.Startp.Clone();
                    }
                    else
                    {
                        // Arcs kept only as centre, angle and radius are turned into a point
                        // through GetArcPoint with the end's angle.
                        vertical = Arc2d.GetArcPoint(arc.Center, arc.StartAngle, arc.Radius).Clone();
                    }
                }
                else
                {
                    arc = cur as Arc2d;
                    if (arc.Endp != null)
                    {
                        vertical = arc.Endp.Clone();
                    }
                    else
                    {
                        vertical = Arc2d.GetArcPoint(arc.Center, arc.EndAngle, arc.Radius).Clone();
                    }
                }
            }
            return vertical;
        }
        /// <summary>
        /// Draws construction guides for the polyline, polygon or rectangle input. PolyLine,
        /// Polygon and Rectang are tested in that order, so one shape's guides are drawn per call.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            if (this.PointInputer == null) return;
            Vector2 position_Mcs = this.PointInputer?.InputP;
            // The polygon and rectangle branches share this helper. For a polyline, the orange
            // guide runs from the arc's defining point, that is the second point, centre or chord
            // start, to the cursor. A length and angle gauge is drawn from the current end.
            if (PolyLine == 1)
            {
                if (polyLineType == LcPolyLine.PlineSegmentType.Arc)
                {
                    if (CommandName == "S" || CommandName == "CE" || CommandName == "PCA")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, secondPoint, position_Mcs);
                    }
                    else if (firstPoint != null)
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, firstPoint, position_Mcs);
                    }
                }
                if (firstPoint != null)
                {
                    // The gauge offset is 60 screen units divided by the zoom scale, so it keeps a
                    // constant on-screen size.
                    DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, firstPoint, position_Mcs);
                    DrawingGauxiliaryAngle(canvas, firstPoint, position_Mcs);
                }
            }
            else if (Polygon == 1)
            {
                // Both "I" and "C" draw the centre-to-cursor guide and gauge and clear
                // AuxiliaryArc2D. "C" also returns at once.
                if (Center != null && InCircle != null)
                {
                    if (InCircle == "I")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, Center, position_Mcs);
                        DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, Center, position_Mcs);
                        ElementAction.AuxiliaryArc2D = null;
                    }
                    if (InCircle == "C")
                    {
                        canvas.DrawLine(Runtime.Constants.AuxOrangePaint, Center, position_Mcs);
                        DrawingGauxiliaryLine(canvas, 60 / vportRt.Viewport.Scale, Center, position_Mcs);
                        ElementAction.AuxiliaryArc2D = null;
                        return;
                    }
                }
            }
            else
            {
                if (Rectang == 1)
                {
                    if (firstPoint != null)
                    {
                        // The rectangle gauges use -60, which puts them on the other side from the
                        // polyline gauge. The horizontal gauge is stored in RectLengthLine2D, and
                        // AuxiliaryArc2D gets a new empty arc.
                        ElementAction.RectLengthLine2D = DrawingGauxiliaryLine(canvas, -60 / vportRt.Viewport.Scale, new Vector2(firstPoint.X, position_Mcs.Y), position_Mcs);
                        DrawingGauxiliaryLine(canvas, -60 / vportRt.Viewport.Scale, position_Mcs, new Vector2(position_Mcs.X, firstPoint.Y));
                        ElementAction.AuxiliaryArc2D = new Arc2d();
                    }
                }
            }
        }
        #endregion

        #region GetControlGrips
        /// <summary>
        /// Keeps the grips in the field so that SetDragGrip and DrawDragGrip can look up positions
        /// by grip name later. Those methods need this call to have run first.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // The list is replaced here, so grips from an earlier selection are not reused by a
            // later drag.
            grips = new List<ControlGrip>();
            var ploy2D = element as LcPolyLine;
            // ToList gives GetPolyLineGrips its own list, and the grip positions come from the
            // curves as they are at this call.
            grips = GetPolyLineGrips(ploy2D.Curve2ds.ToList(), ploy2D).ToList();

            // A polyline inside a group is flagged as selected and dirty in memory, so that it
            // redraws highlighted while its grips are shown.
            if (element.Parent is LcGroup)
            {
                // The cast is direct here, whereas the earlier line uses as. The flags change the
                // element object itself.
                LcPolyLine polyLine = (LcPolyLine)element;
                polyLine.IsSelected = true;
                polyLine.IsSelectChange = true;
                polyLine.DirtyType = DirtyType.Change;
            }
            return grips.ToArray();
        }

        /// <summary>
        /// Produces the Start, Mid and End grips for each segment, named curve type + index + role,
        /// for example "Arc3End". GetDragCurves and DrawDragCurves parse these names, so the format
        /// must stay as it is. Adjacent segments put separate grips at the same shared vertex. A
        /// Center grip at the centroid is added only when the last point equals the first point.
        /// </summary>
        public static ControlGrip[] GetPolyLineGrips(List<Curve2d> curves, LcElement element, bool isAddEnd = true, bool isAddMid = true)
        {
            List<ControlGrip> grips = new List<ControlGrip>();
            string curveName = "";
            Vector2 vector2D;
            for (var i = 0; i < curves.Count; i++)
            {
                var curve = curves[i];
                // The start and end come through LcPolyLine helpers, so the same code serves line
                // and arc segments.
                Vector2 Startp = LcPolyLine.GetStart(curve);
                Vector2 Endp = LcPolyLine.GetEnd(curve);
                Vector2 midp = new Vector2();
                if (curve.Type == Curve2dType.Line2d)
                {
                    // A line's midpoint is the average of its ends. For example, (0,0) and (4,2)
                    // give (2,1).
                    midp = new Vector2((Startp.X + Endp.X) / 2, (Startp.Y + Endp.Y) / 2);
                    curveName = "Line";
                }
                else
                {
                    Arc2d arc = curve as Arc2d;
                    if (arc != null)
                    {
                        // An arc's midpoint follows its sweep direction, so it lies on the drawn
                        // arc and not on the other side of the circle.
                        midp = arc.GetMidPoint(arc.IsClockwise);
                        curveName = "Arc";
                    }
                }
                // Callers can leave out the end grips or the mid grips. The names and Index still
                // carry the segment number either way.
                if (isAddEnd)
                {
                    var grip = new ControlGrip() { Element = element, Name = curveName + i + "Start", Position = Startp, Index = i };
                    grips.Add(grip);
                }
                if (isAddMid)
                {
                    var grip = new ControlGrip() { Element = element, Name = curveName + i + "Mid", Position = midp, Index = i };
                    grips.Add(grip);
                }
                if (isAddEnd)
                {
                    var grip = new ControlGrip() { Element = element, Name = curveName + i + "End", Position = Endp, Index = i };
                    grips.Add(grip);
                }
            }
            // The centroid is computed from the curve points with the simple points excluded. It
            // is used only for the Center grip position, which is the handle for translating the
            // whole polyline.
            var List = Curve2d.GetCurvePsWithoutSimpleP(curves);
            vector2D = Curve2d.GetCenterOfGravityPoint(List);

            // The Center grip is always built, but it is added only when the closure test below
            // holds.
            var griCenter = new ControlGrip() { Element = element, Name = "Center", Position = vector2D };
            //以此判断polyline是否闭合
            if (curves.Count != 0 && curves.LastOrDefault().GetPoints(1).LastOrDefault().Equals(curves.FirstOrDefault().GetPoints(1).FirstOrDefault()))
            {
                grips.Add(griCenter);
            }
            return grips.ToArray();
        }
        #endregion

        #region SetDragGrip
        /// <summary>
        /// While the drag is in progress, only the grip name and cursor are recorded for
        /// DrawDragGrip to preview. The curve list is replaced only on the final call, when isEnd
        /// is true.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            // The cast result is only used on the final call, when the curve list is replaced.
            LcPolyLine pline = element as LcPolyLine;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }
            else
            {
                // GetDragCurves works on a copy made with ToList. The result is converted back
                // with ToLcListCurve, and the move vector in dis is not used.
                pline.Curve2ds = GetDragCurves(grips, _gripName, _position, vportRt, pline.Curve2ds.ToList(), grip, position, isEnd, pline.IsClosed, out Vector2 dis).ToLcListCurve();
            }
        }

        #region GetDragVertexes
        /// <summary>
        /// Applies a finished grip drag to a copy of the curve list and returns it. Every grip
        /// sitting on the same position as the dragged one is moved together, so a shared vertex
        /// moves both segments that meet there. moveVec is the offset from the grip's old position
        /// to the final point.
        /// </summary>
        public static List<Curve2d> GetDragCurves(List<ControlGrip> grips, string _gripName, Vector2 _position, ViewportRuntime vportRt, List<Curve2d> dragCurves, ControlGrip grip, Vector2 position, bool isEnd, bool isClosed, out Vector2 moveVec)
        {
            List<ControlGrip> gripList = new List<ControlGrip>();
            moveVec = new Vector2();
            // On an intermediate call, only the local copies of the parameters change, so the list
            // is returned unchanged.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                Vector2 start, mid, vector;
                //计算容差范围内的顶点
                Vector2 locatePT = position;  //定位点
                //如果有吸附点，把定位点给吸附点
                if (vportRt.SnapRt?.Current != null)
                {
                    locatePT = vportRt.SnapRt.Current.SnapPoint;
                }
                // The dragged grip's position is looked up by name. If no name matches, it stays
                // at the default new Vector2().
                Vector2 currVertex = new Vector2();
                for (int i = 0; i < grips.Count; i++)
                {
                    if (grip.Name == grips[i].Name)
                    {
                        currVertex = grips[i].Position;
                        break;
                    }
                }
                // Similarity matches grips by position and not by name, so the end grip of segment
                // i and the start grip of segment i+1 are collected together when they coincide.
                for (int i = 0; i < grips.Count; i++)
                {
                    if (currVertex.Similarity(grips[i].Position) == true)
                    {
                        gripList.Add(grips[i]);
                    }
                }
                // For example, a grip at (2,1) dropped at (5,5) gives moveVec (3,4).
                moveVec = locatePT - currVertex;
                if (grip.Name.StartsWith("Center"))
                {
                    // A Center drag translates every curve by moveVec. No per-segment edits are
                    // made.
                    dragCurves = Curve2d.TranslateCurves(dragCurves, moveVec);
                }
                else
                {
                    for (int i = 0; i < gripList.Count; i++)
                    {
                        // The segment index comes from the digits in the grip name, so "Line12Mid"
                        // gives 12. This depends on the names built in GetPolyLineGrips, which are
                        // the curve type, then the index, then Start, Mid or End.
                        var segmentIndex = int.Parse(Regex.Replace(gripList[i].Name, "[^0-9]+", ""));
                        if (gripList[i].Name.StartsWith("Line"))
                        {
                            if (gripList[i].Name.EndsWith("Start"))
                            {
                                // A start grip rebuilds the line from the drop point to its old
                                // end. The coincident end grip of the previous segment is handled
                                // in its own pass of this loop.
                                var empoint = (dragCurves[segmentIndex] as Line2d).End.Clone();
                                dragCurves[segmentIndex] = new Line2d(locatePT, empoint);
                            }
                            else if (gripList[i].Name.EndsWith("End"))
                            {
                                // An end grip keeps the old start and moves the end to the drop
                                // point.
                                var empoint = (dragCurves[segmentIndex] as Line2d).Start.Clone();
                                dragCurves[segmentIndex] = new Line2d(empoint, locatePT);
                            }
                            else
                            {
                                start = gripList[i].Position;
                                // vector is the offset from the mid grip to the drop point. For
                                // example, mid (2,0) dropped at (2,3) gives (0,3).
                                vector = new Vector2(locatePT.X - start.X, locatePT.Y - start.Y);

                                // Dragging the midpoint of a line segment moves the whole segment.
                                // Its neighbours keep their far ends and only the shared end
                                // moves, so the polyline stays connected. For the first segment,
                                // the previous neighbour is the last segment, and that wrap-around
                                // only happens when the polyline is closed.
                                if (segmentIndex == 0)
                                {
                                    if (isClosed)
                                    {
                                        var minNum = dragCurves.Count - 1;
                                        if (dragCurves[minNum].Type == Curve2dType.Line2d)
                                        {
                                            // Only the end of the previous line moves, because
                                            // that end touches the dragged segment.
                                            MoveLineEnds(ref dragCurves, minNum, vector, false, true);
                                        }
                                        else
                                        {
                                            dragCurves[minNum] = CreateArc(dragCurves, segmentIndex, minNum, vector);
                                        }
                                    }
                                    // A single-segment polyline has no next neighbour, so index 1
                                    // must not be read.
                                    if (dragCurves.Count != 1)
                                    {
                                        var maxNum = segmentIndex + 1;
                                        if (dragCurves[maxNum].Type == Curve2dType.Line2d)
                                        {
                                            // Only the start of the next line moves, because that
                                            // start touches the dragged segment.
                                            MoveLineEnds(ref dragCurves, maxNum, vector, true, false);
                                        }
                                        else
                                        {
                                            dragCurves[maxNum] = CreateArc(dragCurves, segmentIndex, maxNum, vector);
                                        }
                                    }
                                }
                                else
                                {
                                    var minNum = segmentIndex - 1;

                                    if (dragCurves[minNum].Type == Curve2dType.Line2d)
                                    {
                                        MoveLineEnds(ref dragCurves, minNum, vector, false, true);
                                    }
                                    else
                                    {
                                        dragCurves[minNum] = CreateArc(dragCurves, segmentIndex, minNum, vector);
                                    }
                                    // maxNum stays -1 for the last segment of an open polyline,
                                    // which has no next neighbour. A closed polyline wraps around
                                    // to segment 0.
                                    var maxNum = -1;
                                    if (isClosed && segmentIndex == dragCurves.Count - 1)
                                    {
                                        maxNum = 0;
                                    }
                                    else if (segmentIndex != dragCurves.Count - 1)
                                    {
                                        maxNum = segmentIndex + 1;
                                    }

                                    if (maxNum >= 0)
                                    {
                                        if (dragCurves[maxNum].Type == Curve2dType.Line2d)
                                        {
                                            MoveLineEnds(ref dragCurves, maxNum, vector, true, false);
                                        }
                                        else
                                        {
                                            dragCurves[maxNum] = CreateArc(dragCurves, segmentIndex, maxNum, vector);
                                        }
                                    }
                                }
                                // The dragged segment is moved last. Its neighbours were adjusted
                                // from its old shared points, and moving both ends by the same
                                // vector keeps its length and direction.
                                MoveLineEnds(ref dragCurves, segmentIndex, vector, true, true);
                            }
                        }
                        else
                        {
                            Arc2d arc = new Arc2d();
                            if (gripList[i].Name.EndsWith("Start"))
                            {
                                // Dragging an arc's start keeps its old midpoint and end and
                                // rebuilds a three-point arc through the drop point.
                                mid = (dragCurves[segmentIndex] as Arc2d).GetMidPoint((dragCurves[segmentIndex] as Arc2d).IsClockwise);
                                arc = Arc2d.CreateARC(locatePT, mid, LcPolyLine.GetEnd(dragCurves[segmentIndex]));
                            }
                            else if (gripList[i].Name.EndsWith("End"))
                            {
                                mid = (dragCurves[segmentIndex] as Arc2d).GetMidPoint((dragCurves[segmentIndex] as Arc2d).IsClockwise);
                                arc = Arc2d.CreateARC(LcPolyLine.GetStart(dragCurves[segmentIndex]), mid, locatePT);
                            }
                            else
                            {
                                // Dragging an arc's mid grip keeps both ends, and the arc is
                                // rebuilt to pass through the drop point.
                                arc = Arc2d.CreateARC(LcPolyLine.GetStart(dragCurves[segmentIndex]), locatePT, LcPolyLine.GetEnd(dragCurves[segmentIndex]));
                            }
                            dragCurves[segmentIndex] = arc;
                        }
                    }
                }
            }
            return dragCurves;
        }
        /// <summary>
        /// Rebuilds a neighbouring arc after one of its ends is shifted by vector. It keeps the old
        /// midpoint as the through-point. Comparing the endpoints decides which end of the arc
        /// touches the moved segment. Because the midpoint is fixed, the result is a three-point
        /// arc, not a translated copy.
        /// </summary>
        private static Arc2d CreateArc(List<Curve2d> curves, int oriNum, int influNum, Vector2 vector)
        {
            // The neighbour's old midpoint is kept as the through-point, so the rebuilt arc keeps
            // its side of the chord.
            var midp = (curves[influNum] as Arc2d).GetMidPoint((curves[influNum] as Arc2d).IsClockwise);
            var arc = new Arc2d();
            var point = new Vector2();
            // When the neighbour's end meets the dragged segment's start, it is a previous
            // neighbour and its end moves. Otherwise it is a next neighbour and its start moves.
            if (LcPolyLine.GetEnd(curves[influNum]) == LcPolyLine.GetStart(curves[oriNum]))
            {
                point = LcPolyLine.GetEnd(curves[influNum]) + vector;
                arc = Arc2d.CreateARC(LcPolyLine.GetStart(curves[influNum]), midp, point);
            }
            else
            {
                point = LcPolyLine.GetStart(curves[influNum]) + vector;
                arc = Arc2d.CreateARC(point, midp, LcPolyLine.GetEnd(curves[influNum]));
            }
            return arc;
        }
        #endregion
        #endregion

        #region SetDrawGrip
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // The preview reads the values recorded by the last intermediate SetDragGrip call.
            Vector2 dragposition = _position;
            if (_gripName == null)
            {
                return;
            }
            // Previews are drawn through the inverse of the current UCS matrix. Without a UCS, the
            // identity is used.
            Matrix3 matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            // grips[0] has to exist. GetControlGrips must have produced at least one grip before a
            // drag preview is drawn.
            LcPolyLine polyLine = grips[0].Element as LcPolyLine;
            Vector2 position;
            // Each returned curve is drawn with the dragging pen through the UCS matrix.
            foreach (var elment in DrawDragCurves(polyLine.Curve2ds.ToList(), grips, dragposition, _gripName, polyLine.IsClosed, out position))
            {
                canvas.DrawCurve(Runtime.Constants.DraggingPen, elment, matrix);
            }
            // The line from the cursor to the grip's original position shows how far the grip has
            // been dragged.
            canvas.DrawLine(Runtime.Constants.DraggingPen, dragposition, position, matrix);
        }
        #region DrawDragCurve
        /// <summary>
        /// Builds preview geometry for a grip drag that is still in progress, without changing
        /// polyCurves. It returns only the affected curves, apart from a Center drag, which returns
        /// the whole translated polyline. originalPoint is the grip's starting position, and the
        /// caller draws a line from it to the cursor.
        /// </summary>
        public static List<Curve2d> DrawDragCurves(List<Curve2d> polyCurves, List<ControlGrip> grips, Vector2 dragposition, string _gripName, bool isClosed, out Vector2 originalPoint)
        {
            originalPoint = new Vector2();
            Vector2 start, vector;
            Vector2 mid = new Vector2();
            List<ControlGrip> gripList = new List<ControlGrip>();
            List<Curve2d> dragCurves = new List<Curve2d>();
            // The original grip position is found by name. If no name matches, it stays at the
            // default new Vector2().
            for (int i = 0; i < grips.Count; i++)
            {
                if (_gripName == grips[i].Name)
                {
                    originalPoint = grips[i].Position;
                    break;
                }
            }
            // This uses == on Vector2 to find coincident grips, where GetDragCurves uses
            // Similarity. The preview and the committed result can therefore gather different grip
            // sets when positions differ only slightly.
            for (int i = 0; i < grips.Count; i++)
            {
                if (originalPoint == grips[i].Position)
                {
                    gripList.Add(grips[i]);
                }
            }
            // A Center drag previews the whole polyline moved by the offset from the grip to the
            // cursor.
            if (_gripName.StartsWith("Center"))
            {
                var moveVector = dragposition - originalPoint;
                return Curve2d.TranslateCurves(polyCurves, moveVector);
            }
            else
            {
                for (int i = 0; i < gripList.Count; i++)
                {
                    var number = int.Parse(Regex.Replace(gripList[i].Name, "[^0-9]+", ""));
                    if (gripList[i].Name.StartsWith("Line"))
                    {
                        if (gripList[i].Name.EndsWith("Start"))
                        {
                            // An end-grip preview shows only the changed segment, from the cursor
                            // to its unchanged far end.
                            Line2d line = new Line2d();
                            line.Start = dragposition;
                            line.End = LcPolyLine.GetEnd(polyCurves[number]);
                            dragCurves.Add(line);
                        }
                        else if (gripList[i].Name.EndsWith("End"))
                        {
                            Line2d line = new Line2d();
                            line.Start = LcPolyLine.GetStart(polyCurves[number]);
                            line.End = dragposition;
                            dragCurves.Add(line);
                        }
                        else
                        {
                            Line2d line = new Line2d();
                            start = gripList[i].Position;
                            vector = new Vector2(dragposition.X - start.X, dragposition.Y - start.Y);
                            // The line is added before its coordinates are set and is filled in
                            // further down. The object held in dragCurves is the same one that
                            // gets its final Start and End.
                            dragCurves.Add(line);
                            // For segment 0, the closing segment is a neighbour only when the
                            // polyline is closed, and the next segment exists only when there is
                            // more than one segment.
                            if (number == 0)
                            {
                                if (isClosed)
                                {
                                    RenderCurves(polyCurves, isClosed, number, polyCurves.Count - 1, vector, dragCurves);
                                }
                                if (polyCurves.Count > 1)
                                {
                                    RenderCurves(polyCurves, isClosed, number, number + 1, vector, dragCurves);
                                }
                            }
                            else if (number == polyCurves.Count - 1 && !isClosed)
                            {
                                // The last segment of an open polyline has only a previous
                                // neighbour, whose end moves by vector.
                                if (polyCurves[number - 1].Type == Curve2dType.Line2d)
                                {
                                    var l = new Line2d();
                                    l.End = LcPolyLine.GetEnd(polyCurves[number - 1]) + vector;
                                    l.Start = LcPolyLine.GetStart(polyCurves[number - 1]);
                                    dragCurves.Add(l);
                                }
                                else
                                {
                                    mid = (polyCurves[number - 1] as Arc2d).GetMidPoint(false);
                                    var a = new Arc2d();
                                    var p = new Vector2();
                                    if (LcPolyLine.GetEnd(polyCurves[number - 1]) == LcPolyLine.GetStart(polyCurves[number]))
                                    {
                                        p = LcPolyLine.GetEnd(polyCurves[number - 1]) + vector;
                                        a = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[number - 1]), mid, p);
                                    }
                                    else
                                    {
                                        p = LcPolyLine.GetStart(polyCurves[number - 1]) + vector;
                                        a = Arc2d.CreateARC(p, mid, LcPolyLine.GetEnd(polyCurves[number - 1]));
                                    }
                                    dragCurves.Add(a);
                                }
                            }
                            else
                            {
                                // For a middle segment, the next neighbour is number + 1. For the
                                // last segment of a closed polyline, it wraps to 0.
                                var maxNum = 0;
                                if (isClosed && number == polyCurves.Count - 1)
                                {
                                    maxNum = 0;
                                }
                                else
                                {
                                    maxNum = number + 1;
                                }

                                // The next neighbour's start moves by vector when it is a line. An
                                // arc is rebuilt through its old midpoint.
                                if (polyCurves[maxNum].Type == Curve2dType.Line2d)
                                {
                                    var l = new Line2d();
                                    l.Start = LcPolyLine.GetStart(polyCurves[maxNum]) + vector;
                                    l.End = LcPolyLine.GetEnd(polyCurves[maxNum]);
                                    dragCurves.Add(l);
                                }
                                else
                                {
                                    mid = (polyCurves[maxNum] as Arc2d).GetMidPoint(false);
                                    var a = new Arc2d();
                                    var p = new Vector2();
                                    if (LcPolyLine.GetStart(polyCurves[maxNum]) == LcPolyLine.GetEnd(polyCurves[number]))
                                    {
                                        p = LcPolyLine.GetStart(polyCurves[maxNum]) + vector;
                                        a = Arc2d.CreateARC(p, mid, LcPolyLine.GetEnd(polyCurves[maxNum]));
                                    }
                                    else
                                    {
                                        p = LcPolyLine.GetEnd(polyCurves[maxNum]) + vector;
                                        a = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[maxNum]), mid, p);
                                    }
                                    dragCurves.Add(a);
                                }
                                // This branch runs only for number >= 1, because number 0 is
                                // handled above, so number - 1 is always a valid index.
                                if (polyCurves[number - 1].Type == Curve2dType.Line2d)
                                {
                                    var l = new Line2d();
                                    l.End = LcPolyLine.GetEnd(polyCurves[number - 1]) + vector;
                                    l.Start = LcPolyLine.GetStart(polyCurves[number - 1]);
                                    dragCurves.Add(l);
                                }
                                else
                                {
                                    mid = (polyCurves[number - 1] as Arc2d).GetMidPoint(false);
                                    var a = new Arc2d();
                                    var p = new Vector2();
                                    if (LcPolyLine.GetEnd(polyCurves[number - 1]) == LcPolyLine.GetStart(polyCurves[number]))
                                    {
                                        p = LcPolyLine.GetStart(polyCurves[number - 1]);
                                        a = Arc2d.CreateARC(p, mid, LcPolyLine.GetEnd(polyCurves[number - 1]) + vector);
                                    }
                                    else
                                    {
                                        p = LcPolyLine.GetStart(polyCurves[number - 1]) + vector;
                                        a = Arc2d.CreateARC(p, mid, LcPolyLine.GetEnd(polyCurves[number - 1]));
                                    }
                                    dragCurves.Add(a);
                                }
                            }
                            // The dragged segment keeps its length and direction: both ends move
                            // by the same vector.
                            line.Start = LcPolyLine.GetStart(polyCurves[number]) + vector;
                            line.End = LcPolyLine.GetEnd(polyCurves[number]) + vector;
                        }
                    }
                    else
                    {
                        // Arc grips rebuild only the dragged arc through its kept midpoint or the
                        // dragged point. Neighbours are not previewed.
                        Arc2d arc = polyCurves[number] as Arc2d;
                        mid = arc.GetMidPoint(arc.IsClockwise);
                        Arc2d a = new Arc2d();
                        if (gripList[i].Name.EndsWith("Start"))
                        {
                            a = Arc2d.CreateARC(dragposition, mid, LcPolyLine.GetEnd(polyCurves[number]));
                        }
                        else if (gripList[i].Name.EndsWith("End"))
                        {
                            a = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[number]), mid, dragposition);
                        }
                        else
                        {
                            a = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[number]), dragposition, LcPolyLine.GetEnd(polyCurves[number]));
                        }
                        dragCurves.Add(a);
                    }
                }
            }
            return dragCurves;
        }
        /// <summary>
        /// Adds the preview form of one neighbour of a dragged line midpoint. When the neighbour is
        /// the closing last segment of a closed polyline, it is its end that touches segment 0, so
        /// its end moves. Otherwise its start moves.
        /// </summary>
        private static void RenderCurves(List<Curve2d> polyCurves, bool isClosed, int oriNum, int influenceNum, Vector2 vector, List<Curve2d> curves)
        {
            Vector2 start = new Vector2();
            Vector2 mid = new Vector2();
            // A line neighbour is previewed with only the end that touches the dragged segment
            // moved.
            if (polyCurves[influenceNum].Type == Curve2dType.Line2d)
            {
                Line2d l1 = new Line2d();
                // For segment 0 of a closed polyline, the neighbour at Count − 1 touches it with
                // its end.
                if (isClosed && influenceNum == polyCurves.Count - 1)
                {
                    l1.Start = LcPolyLine.GetStart(polyCurves[influenceNum]);
                    l1.End = LcPolyLine.GetEnd(polyCurves[influenceNum]) + vector;
                }
                else
                {
                    l1.Start = LcPolyLine.GetStart(polyCurves[influenceNum]) + vector;
                    l1.End = LcPolyLine.GetEnd(polyCurves[influenceNum]);
                }
                curves.Add(l1);
            }
            else
            {
                Arc2d arc = polyCurves[influenceNum] as Arc2d;
                mid = arc.GetMidPoint(arc.IsClockwise);
                Arc2d arc2D1 = new Arc2d();
                // When the arc's start meets the dragged segment's end, it is the next neighbour
                // and its start moves. Otherwise its end moves.
                if (LcPolyLine.GetStart(polyCurves[influenceNum]) == LcPolyLine.GetEnd(polyCurves[oriNum]))
                {
                    start = LcPolyLine.GetStart(polyCurves[influenceNum]) + vector;
                    arc2D1 = Arc2d.CreateARC(start, mid, LcPolyLine.GetEnd(polyCurves[influenceNum]));
                }
                else
                {
                    start = LcPolyLine.GetEnd(polyCurves[influenceNum]) + vector;
                    arc2D1 = Arc2d.CreateARC(LcPolyLine.GetStart(polyCurves[influenceNum]), mid, start);
                }
                curves.Add(arc2D1);
            }
        }
        #endregion
        #endregion

        #region GetProperty
        /// <summary>
        /// Computes a reference point for the tangent of the next arc from the previous arc. verX
        /// and verY are the foot of the perpendicular from spoint onto the line through point and
        /// center. The result is spoint moved by the offset from that foot to point, or, when ANG
        /// is 180 or more, the foot moved by the offset from spoint to point. Vertical and
        /// horizontal radius lines are special-cased, because the slope k1 would be infinite or
        /// zero, and k2 = -1/k1 would then divide by zero.
        /// </summary>
        public Vector2 GetVerticalpoint(Vector2 point, Vector2 center, Vector2 spoint, double ANG)
        {
            // point is the previous arc's end, center its centre and spoint its start. The result
            // is the reference point before the next arc's start.
            double paX1 = point.X;
            double paY1 = point.Y;
            double paX2 = center.X;
            double paY2 = center.Y;
            double verX, verY;
            if (paX1 == paX2)
            {
                // For a vertical radius line, the foot of the perpendicular from spoint is
                // (point.X, spoint.Y).
                verY = spoint.Y;
                verX = paX1;
            }
            else if (paY1 == paY2)
            {
                // For a horizontal radius line, the foot is (spoint.X, point.Y).
                verY = paY1;
                verX = spoint.X;
            }
            else
            {
                // Example: point (1,1), center (0,0) and spoint (1,0) give k1 1, b1 0, k2 −1, b2
                // 1, and a foot at (0.5,0.5).
                double k1 = (paY2 - paY1) / (paX2 - paX1);
                double b1 = paY1 - k1 * paX1;
                // The slope of a perpendicular is the negative reciprocal, for example k1 = 2
                // gives k2 = -0.5.
                double k2 = -1 / k1;//求出过端点垂直线方程参数
                double b2 = spoint.Y - k2 * spoint.X;
                // Intersection of y = k1·x + b1 and y = k2·x + b2: x = (b1 − b2)/(k2 − k1).
                verX = (b1 - b2) / (k2 - k1);//求出垂足顶点
                verY = k2 * verX + b2;
            }
            // Continuing the example with ANG below 180, spoint moved by (0.5,0.5) gives
            // (1.5,0.5).
            if (ANG < 180)
                return Matrix3.GetMove(new Vector2(verX, verY), point).MultiplyPoint(spoint);
            else
                return Matrix3.GetMove(spoint, point).MultiplyPoint(new Vector2(verX, verY));

        }
        /// <summary>
        /// Lists the vertex selector, vertex X and Y, segment start and end widths, global width,
        /// length and closed state for the property panel. The getters that touch the current
        /// vertex also highlight it.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            // The vertex, coordinate and width entries all act on the vertex or segment picked
            // through CurrentIndex.
            var observers = new List<PropertyObserver>()
            {
                    new  PropertyObserver(){Name = "CurrentIndex", DisplayName ="当前顶点", CategoryName= "Geometry", CategoryDisplayName="几何图形",PropType = PropertyType.Array, Source = e =>{
                        // Source supplies the selectable vertex numbers for the array-type
                        // CurrentIndex entry.
                        var pline = e as LcPolyLine;
                        List<string> pos = new List<string>();
                        // The vertex list is numbered from 1. An open polyline has segment count +
                        // 1 vertices, so the loop bound is count + 2. A closed one repeats its
                        // first vertex, so one fewer is listed.
                        var count = pline.Curve2ds.Count +2;
                        if (pline.IsClosed)
                        {
                            count = pline.Curve2ds.Count + 1;
                        }
                        for (int i = 1; i < count; i++)
                        {
                            pos.Add(i.ToString());
                        }
                        return pos.ToArray();
                    }
                           , Getter = (e) =>
                           {
                               // Reading the current index also marks that vertex for
                               // highlighting.
                               var pline = e as LcPolyLine;
                               PointHighlight(pline);
                               return pline.CurrentIndex;
                           },Setter = (e, value) =>
                           {
                               var pline = e as LcPolyLine;
                               // The index is taken from the chosen list entry. The X, Y and width
                               // entries then read and write through it.
                               pline.CurrentIndex = Convert.ToInt32(value);
                           }
                   },

                    new  PropertyObserver(){Name = "PositionX", DisplayName ="顶点 X 坐标", CategoryName= "Geometry", CategoryDisplayName="几何图形", Getter = (e) =>
                        {
                            var pline = e as LcPolyLine;
                            // The X shown is that of the vertex chosen by CurrentIndex.
                            Vector2 pos = pline.GetCurrentPoint();
                            PointHighlight(pline);
                            return pos.X;
                        }
                            , Setter = (e, value) =>
                            {
                                var pline = e as LcPolyLine;
                                Vector2 currentpos = pline.GetCurrentPoint();
                                value = $"{(value as string):N4}";
                                Vector2 newpos = new Vector2(Convert.ToDouble(value), currentpos.Y);
                               
                                // Only X changes. The current Y is kept, and the polyline moves
                                // the vertex.
                                pline.SetCurrentCurvePos(newpos);
                            }
                    },

                    new  PropertyObserver(){Name = "PositionY", DisplayName ="顶点 Y 坐标", CategoryName= "Geometry", CategoryDisplayName="几何图形", Getter = (e) =>
                        {
                            var pline = e as LcPolyLine;
                            Vector2 pos = pline.GetCurrentPoint();
                            PointHighlight(pline);
                            return pos.Y;
                        }
                            , Setter = (e, value) =>
                            {
                                var pline = e as LcPolyLine;
                                Vector2 currentpos = ((LcPolyLine)e).GetCurrentPoint();
                                value = $"{(value as string):N4}";
                                double vv = Convert.ToDouble(value);

                                Vector2 newpos = new Vector2(currentpos.X, vv);

                                pline.SetCurrentCurvePos(newpos);
                            }
                    },
                    new  PropertyObserver(){Name = "SLineWidth", DisplayName ="起始线段宽度", CategoryName= "Geometry", CategoryDisplayName="几何图形", Getter = (e) =>
                        {
                            var pline = e as LcPolyLine;
                            var lineWidth = pline.GetCurrentLineWidth();
                            PointHighlight(pline);
                            return lineWidth.Item1;
                        }
                            , Setter = (e, value) =>
                            {
                                var pline = e as LcPolyLine;
                                var lineWidth = pline.GetCurrentLineWidth();
                                value = $"{(value as string):N4}";
                                double slength = Convert.ToDouble(value);
                                // The segment that starts at the current vertex takes the new
                                // start width, and its end width is kept.
                                var index = pline.GetCurveIndex();
                                // Only that segment's width pair is replaced. The other segments
                                // keep theirs.
                                pline.LineWidths.SetLcItem(index, (slength, lineWidth.Item2));
                                // A width set on a single segment clears the global line width,
                                // which then reads as blank because the segments may differ.
                                pline.LineWeight = " ";
                            }
                    },
                    new  PropertyObserver(){Name = "ELineWidth", DisplayName ="终止线段宽度", CategoryName= "Geometry", CategoryDisplayName="几何图形", Getter = (e) =>
                        {
                            var pline = e as LcPolyLine;
                            var lineWidth = pline.GetCurrentLineWidth();
                            PointHighlight(pline);
                            return lineWidth.Item2;
                        }
                            , Setter = (e, value) =>
                            {
                                var pline = e as LcPolyLine;
                                var lineWidth = pline.GetCurrentLineWidth();
                                value = $"{(value as string):N4}";
                                double elength = Convert.ToDouble(value);
                                var index = pline.GetCurveIndex();
                                // Like the start width, this writes one segment's pair, with its
                                // start width kept.
                                pline.LineWidths.SetLcItem(index, (lineWidth.Item1, elength));
                                pline.LineWeight = " ";
                            }
                    },
                    new  PropertyObserver(){Name = "LineWight", DisplayName ="全局线宽", CategoryName= "Geometry", CategoryDisplayName="几何图形", Getter = (e) =>
                        {
                            var pline = e as LcPolyLine;
                            // LineWeight holds the global width as text, or blank after a single
                            // segment's width has been edited.
                            string WeightObj = pline.LineWeight;
                            // A stored global width is shown as a number, or 0 if it doesn't
                            // parse. Blank means the segment widths differ.
                            if (!string.IsNullOrEmpty(WeightObj))
                            {
                                _=double.TryParse(WeightObj, out double number);
                                return number;
                            }
                            else
                            {
                                PointHighlight(pline);
                                return " ";
                            }
                        }
                            , Setter = (e, value) =>
                            {
                                var pline = e as LcPolyLine;
                                value = $"{(value as string):N4}";
                                // The text is parsed without a format, because the N4
                                // interpolation leaves a string unchanged.
                                bool reult = double.TryParse(value.ToString(),out double number);
                                // A valid global width is applied to every segment as both the
                                // start and end width, and is stored as text. Input that is not a
                                // number is ignored.
                                if (reult)
                                {
                                    for (int i = 0; i < pline.LineWidths.Count; i++)
                                    {
                                        pline.LineWidths.SetLcItem(i, (number, number));
                                    }
                                    // The text as entered is kept, so the getter shows it again
                                    // after parsing.
                                    pline.LineWeight = value.ToString(); 
                                }
                            }
                    },

                    new  PropertyObserver(){Name = "Length", DisplayName ="长度", CategoryName= "Geometry", CategoryDisplayName="几何图形",Getter = (e) =>
                            $"{(e as LcPolyLine).Curve.Length:N4}"
                    },
                    new  PropertyObserver(){Name = "Close", DisplayName ="闭合", CategoryName= "Geometry", CategoryDisplayName="几何图形",PropType = PropertyType.Array,
                        Getter = (e) =>
                            (e as LcPolyLine).IsClosed,
                        Setter = (e, value)=>
                        {
                            // Only "true" or "false" is accepted. Any other value leaves the
                            // closed state as it is.
                            var isClosed = bool.TryParse(value.ToString(), out bool result);
                            if (!isClosed) return;
                            (e as LcPolyLine).IsClosed = result;
                        }
                     },
            };
            return observers;
        }
        #endregion
        #region Ctrl键盘监控切换圆弧方向
        /// <summary>
        /// The Ctrl state is tracked from the viewport key events. CtrlShift reads it for the live
        /// preview and also when an arc is committed.
        /// </summary>
        protected override void OnViewportKeyDown(KeyEventRuntime e)
        {
            // Only Control is tracked, and each key-down sets the flag.
            if (e.KeyCode == (int)LcKey.Control)
            {
                isCtrl = true;
            }
        }
        protected override void OnViewportKeyUp(KeyEventRuntime e)
        {
            if (e.KeyCode == (int)LcKey.Control)
            {
                isCtrl = false;
            }
        }

        /// <summary>
        /// Reverses the arc's sweep in place while Ctrl is held, and returns the same instance.
        /// </summary>
        public Arc2d CtrlShift(bool isCtrl, Arc2d arc2D)
        {
            if (isCtrl)
            {
                // Ctrl turns a clockwise arc counter-clockwise and the reverse. Without Ctrl, the
                // arc is returned unchanged.
                if (arc2D.IsClockwise)
                {
                    arc2D.IsClockwise = false;
                }
                else
                {
                    arc2D.IsClockwise = true;
                }
            }
            return arc2D;
        }
        #endregion

        #region tab按钮条
        /// <summary>
        /// Adds one group with three command buttons after the base class's groups.
        /// </summary>
        public override System.Collections.Generic.List<TabButtonGroup> GetTabButtonGroups()
        {
            // The base groups come first, and this group is appended after them.
            var groups = base.GetTabButtonGroups();
            var group = new TabButtonGroup()
            {
                Buttons = new System.Collections.Generic.List<TabButton>() {
                    new TabButton(){ Name = "Explode", Text = "分解多段线", IsCommand =true},
                    new TabButton(){ Name = "ADDPOINT", Text = "添加顶点", IsCommand =true},
                    new TabButton(){ Name = "REMOVEPOINT", Text = "删除顶点", IsCommand =true},
                }
            }; groups.Add(group);
            return groups;
        }
        #endregion

        #region 私有方法
        /// <summary>
        /// Undo of the last segment: firstPoint moves back to its start so that the next segment
        /// continues from there. This needs at least one segment.
        /// </summary>
        private void rc()
        {
            firstPoint = LcPolyLine.GetStart(Segments[Segments.Count - 1]);
            Segments.Remove(Segments[Segments.Count - 1]);
        }
        /// <summary>
        /// Used by the arc-prompt undo. It removes the last segment and restores firstPoint to its
        /// start, just as rc does.
        /// </summary>
        private void rd()
        {
            firstPoint = LcPolyLine.GetStart(Segments[Segments.Count - 1]);
            Segments.Remove(Segments[Segments.Count - 1]);
        }
        /// <summary>
        /// The closing segment is added in place to the shared Segments list. CommandName "CL"
        /// tells the preview that closing is done.
        /// </summary>
        private void re()
        {
            CommandName = "CL";
            // MakeClose works on the shared Segments list, so the closing segment becomes part of
            // CurrentPoly.
            Polyline2d.MakeClose(Segments);
        }
        /// <summary>
        /// Replaces the line at index with a new Line2d, leaving the old instance unchanged. The
        /// start and end each move by vector only when their flag is set.
        /// </summary>
        internal static void MoveLineEnds(ref List<Curve2d> dragCurves, int index, Vector2 vector, bool moveStart = false, bool moveEnd = false)
        {
            var start = (dragCurves[index] as Line2d).Start.Clone();
            var end = (dragCurves[index] as Line2d).End.Clone();
            // For example, the line (0,0)-(4,0) with vector (0,2) and only moveEnd set becomes
            // (0,0)-(4,2).
            if (moveEnd)
            {
                end += vector;
            }
            if (moveStart)
            {
                start += vector;
            }
            // A new Line2d is stored at index, so callers holding the old line don't see the
            // change.
            dragCurves[index] = new Line2d(start, end);
        }
        #endregion

        #region 缩放顶点
        /// <summary>
        /// Marks the current vertex to be drawn as highlighted. This is skipped while the viewport
        /// control is active.
        /// </summary>
        void PointHighlight(LcPolyLine pline)
        {
            // While the viewport control is active, the highlight flag is not changed.
            if (vportRt.Control.IsActive)
            {
                return;
            }
            var currentpos = pline.GetCurrentPoint();
            // The flag carries the vertex position, and the viewport draws the highlight there.
            vportRt.IsPolyLineDrawPoint = (true, currentpos);
        }
        #endregion

    }
}
