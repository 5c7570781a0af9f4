/*
 * Runs an interactive command that adds infinite construction lines (LcXLine) to a 2D drawing, and
 * also supplies the grip and property-panel hooks for existing construction lines. ExecCreate
 * first loops on an opening prompt. It then runs a state machine keyed by the string next, with
 * states 2P, H, V, A, R, B, O, T and their sub-states. Each state turns points, typed integers,
 * keywords or a picked line element into originPoint and thruPoint, and then calls CreateXLine.
 * The values collected along the way (firstPoint, secondPoint, lastPoint, angle, slope,
 * _methodName) are instance fields, so DrawAuxLines and DrawTemp read the same state to draw live
 * previews while a prompt is open. The static CreateMethods table supplies the prompt text for
 * every step. SetDragGrip stores or commits a grip drag, and DrawDragGrip previews it from what
 * SetDragGrip stored.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{

    /// <summary>
    /// ExecCreate keeps its progress in instance fields. Running it twice on one instance therefore
    /// carries over values such as angle, slope, arg and the picked-element lists, because only
    /// some of them are reassigned by each state.
    /// </summary>
    public class XLineAction : Curve2dAction
    {
        public Vector2 PrePoint { get;  set; }
        /// <summary>
        /// Echoed on the command line by the editor-bound constructor.
        /// </summary>
        public static string CommandName = "XLINE";
        /// <summary>
        /// Name of the grip being dragged, stored by SetDragGrip while the drag is in progress.
        /// DrawDragGrip uses it to choose which guide line to draw and whether the base point or
        /// the direction follows the cursor.
        /// </summary>
        private string _gripName;
        /// <summary>
        /// Cursor position of a drag in progress. It is updated only while isEnd is false, so after
        /// a drag is committed it still holds the last in-progress position.
        /// </summary>
        private Vector2 _position;
        /// <summary>
        /// First point of a two-point input. It is the first angle point in A and RFirst, the
        /// vertex in B, and the first distance point in O. DrawAuxLines anchors its rubber-band
        /// line here for A, R, B and O.
        /// </summary>
        private Vector2 firstPoint;
        /// <summary>
        /// Start point of the angle in BStart, or second distance point in OSecond. DrawAuxLines
        /// and DrawTemp test it for null to tell which stage of B or O has been reached.
        /// </summary>
        private Vector2 secondPoint;
        /// <summary>
        /// Second angle point in ASecond and RSecond, end point in BEnd, or side point in the
        /// offset step. DrawTemp checks it in R mode.
        /// </summary>
        private Vector2 lastPoint;
        /// <summary>
        /// Construction line whose grip is being dragged. DrawDragGrip draws nothing until
        /// SetDragGrip has stored one.
        /// </summary>
        LcXLine _line;
        /// <summary>
        /// Point the new line passes through. Together with thruPoint it is all CreateXLine uses.
        /// The type is a reference type (Cancel assigns null), so null means no origin has been
        /// chosen yet.
        /// </summary>
        Vector2 originPoint { get;  set; }
        /// <summary>
        /// Second point that fixes the direction. Most states derive it from originPoint by
        /// stepping 100 units in X along the current slope rather than asking for it.
        /// </summary>
        Vector2 thruPoint { get;  set; }
        /// <summary>
        /// Angle of the line being built. A and B compute it in degrees from typed integers or
        /// Atan/Atan2 of point pairs. R, O and T take it from the picked element, and only an
        /// LcLine angle is converted with 180/π first. Other states turn it into slope with
        /// Math.Tan(angle·π/180).
        /// </summary>
        public double angle;
        /// <summary>
        /// In B, direction from the vertex to the start point in degrees, from Atan2, so it lies
        /// between -180 and 180.
        /// </summary>
        public double angle1;
        /// <summary>
        /// In B, direction from the vertex to the end point (or to the cursor during preview), in
        /// the same range as angle1.
        /// </summary>
        public double angle2;
        /// <summary>
        /// Rise over run of the line. Every slope-based state places thruPoint at originPoint +
        /// (100, 100·slope). For example, angle 45 gives slope 1 and thruPoint = origin + (100,
        /// 100).
        /// </summary>
        public double slope;
        public double slope1;
        public bool STAETdRWA;
        public double slope2;
        /// <summary>
        /// Y-intercept of the bisector through the vertex, written by DrawTemp's B preview as
        /// originPoint.Y − slope·originPoint.X.
        /// </summary>
        public double b;
        public double newPointX;
        /// <summary>
        /// Preview line built by DrawTemp. It persists between calls, so when no branch assigns it,
        /// DrawTemp draws the previous preview again.
        /// </summary>
        public XLine2d xLine;
        /// <summary>
        /// Set to "A" when ASecond or RSecond accepts input. DrawAuxLines draws the first-point
        /// rubber band in A and R only while this is null.
        /// </summary>
        public string arg;
        private Vector2 tempDir;
        /// <summary>
        /// Single-element picker for the R, OSelect and T states. It is created once per ExecCreate
        /// run and reused, whereas the point inputer is usually rebuilt per prompt.
        /// </summary>
        private ElementInputerOnce elementInputerOnce { get; set; }
        /// <summary>
        /// Point and keyword inputer. Most states assign a new instance before prompting, and the
        /// preview methods read the cursor position from its InputP.
        /// </summary>
        private PointInputer inputer { get; set; }
        /// <summary>
        /// Offset distance for O, from a positive typed integer or from the distance between two
        /// picked points.
        /// </summary>
        public double distance;
        /// <summary>
        /// Prompt tables by index: 0 two-point, 1 H, 2 V, 3 A, 4 R, 5 B, 6 O, 7 T. ExecCreate
        /// selects both the method and the step by index, so reordering entries or steps changes
        /// which prompt each state shows.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[8];
        /// <summary>
        /// Fills CreateMethods once for the type. Each index here must match the index that
        /// ExecCreate uses for that mode and step.
        /// </summary>
        static XLineAction()
        {
            // Step0 is the opening prompt, which lists the keywords H, V, A, B and O accepted by
            // the first loop. Step1 asks for the through point in two-point mode.
            CreateMethods[0] = new LcCreateMethod()
            {
                Name = "2P",
                Description = "两点创建直线",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "指定点或 [水平(H) 垂直(V) 角度(A) 二等分(B) 偏移(O)]："},
                        new LcCreateStep(){ Name = "Step1", Options = "指定通过点："}
               }
            };
            // H and V each have a single through-point step; the code fixes the direction.
            CreateMethods[1] = new LcCreateMethod()
            {
                Name = "H",
                Description = "水平",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "指定通过点:"}
               }
            };
            CreateMethods[2] = new LcCreateMethod()
            {
                Name = "V",
                Description = "垂直",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "指定通过点:"}
               }
            };
            // Step0 takes an angle or the R keyword, Step1 the second point of a two-point angle,
            // and Step2 the through point.
            CreateMethods[3] = new LcCreateMethod()
            {
                Name = "A",
                Description = "角度",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "输入构造线的角度 (0) 或 [参照(R)]:"},
                        new LcCreateStep(){ Name = "Step1", Options = "输入构造线的角度 (0) 或 [参照(R)]:   指定第二点:"},
                        new LcCreateStep(){ Name = "Step2", Options = "指定通过点:"}

               }
            };
            // Steps in order: pick the reference element, an added angle or first point, a second
            // point, then the through point.
            CreateMethods[4] = new LcCreateMethod()
            {
                Name = "R",
                Description = "参照",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "选择直线对象: "},
                        new LcCreateStep(){ Name = "Step1", Options = "输入构造线的角度 <0>:"},
                        new LcCreateStep(){ Name = "Step2", Options = "输入构造线的角度 <0>:  指定第二点:"},
                        new LcCreateStep(){ Name = "Step3", Options = "指定通过点:"}


                }
            };
            // Steps in order: vertex, start point, end point. BStart and BEnd index Steps[1] and
            // Steps[2] of this entry.
            CreateMethods[5] = new LcCreateMethod()
            {
                Name = "B",
                Description = "二等分",
                Steps = new LcCreateStep[]
                {
                        new LcCreateStep(){ Name = "Step0", Options = "指定角的顶点:"},
                        new LcCreateStep(){ Name = "Step1", Options = "指定角的起点:"},
                        new LcCreateStep(){ Name = "Step2", Options = "指定角的端点:"}
                }
            };
            // Steps in order: a distance or T, a second distance point, the line to offset, then
            // the side point. OSelect uses Step2 and Step3.
            CreateMethods[6] = new LcCreateMethod()
            {
                Name = "O",
                Description = "偏移",
                Steps = new LcCreateStep[]
                {
                         new LcCreateStep(){ Name = "Step0", Options = "指定偏移距离或 [通过(T)] "},
                         new LcCreateStep(){ Name = "Step1", Options = "指定偏移距离或 [通过(T)]:指定第二点: "},
                         new LcCreateStep(){ Name = "Step2", Options = "选择直线对象:"},
                         new LcCreateStep(){ Name = "Step3", Options = "指定向哪侧偏移:"}

                }
            };
            // Steps for the through variant of offset: pick the reference element, then the
            // through point.
            CreateMethods[7] = new LcCreateMethod()
            {
                Name = "T",
                Description = "偏移",
                Steps = new LcCreateStep[]
                {
                         new LcCreateStep(){ Name = "Step0", Options = "选择直线对象:"},
                         new LcCreateStep(){ Name = "Step1", Options = "指定通过点:"}

                }
            };
        }
        /// <summary>
        /// Creates one shared instance with the private parameterless constructor and stores it
        /// both in ElementActions.XLine and in the document's element-action map under
        /// BuiltinElementType.XLine. Step 136 runs first, so both entries refer to the same object.
        /// </summary>
        internal static void Initilize()
        {
            ElementActions.XLine = new XLineAction();
            AlbeDor.Core.LcDocument.ElementActions.Add(BuiltinElementType.XLine, ElementActions.XLine);
        }
        /// <summary>
        /// Lines, rays and construction lines picked as references accumulate here across
        /// iterations and are never cleared. The R, O and T states read the last pick.
        /// </summary>
        private List<LcLine> li = new List<LcLine>();
        /// <summary>
        /// Rays picked as references. As with li, only the last entry is read.
        /// </summary>
        private List<LcRay> li1 = new List<LcRay>();
        /// <summary>
        /// Private, so the only shown caller is Initilize. It does not pass through the base
        /// constructor that takes a document editor.
        /// </summary>
        private XLineAction() { }
        /// <summary>
        /// Construction lines picked as references. Only the last entry is read, and it provides
        /// the StartPoint and Direction used by the offset step.
        /// </summary>
        List<LcXLine> li2 = new List<LcXLine>();
        /// <summary>
        /// Editor-bound instance for running the command. It writes the command name to the command
        /// line as soon as it is constructed.
        /// </summary>
        public XLineAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：" + CommandName);
        }
        /// <summary>
        /// Current mode name (2P, H, V, A, R, B, O or T), read by DrawAuxLines and DrawTemp.
        /// Sub-states such as ASecond, RFirst, BStart and BEnd leave it unchanged, so previews keep
        /// the parent mode's branch.
        /// </summary>
        string _methodName;
        string _methodArg;
        /// <summary>
        /// Runs the command in two phases. The first loop repeats the opening prompt until it gets
        /// a point, a typed integer, or one of H, V, A, B and O. The second loop is a state machine
        /// on next: each pass shows one prompt and then changes next, keeps it (usually after
        /// adding a line, so the mode repeats), or sets it to null on a lone space. A cancelled
        /// prompt calls Cancel and returns at once, skipping the inputer reset and EndCreating at
        /// the end.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            // Awaited, so the creation setup from the base class completes before any inputer is
            // created or prompt shown.
            await StartCreating();
            inputer = new PointInputer(docEditor);
            // Built once here and shared by the R, OSelect and T states for picking an element.
            elementInputerOnce= new ElementInputerOnce(docEditor);
            LcCreateMethod curMethod = CreateMethods[0];
            LcCreateStep step;
            InputResult result;
            // State name for the second loop; null ends it and leads to EndCreating.
            string next = null;
            while (true)
            {
                // Resets to the two-point method on every retry, so Steps[0] is always the opening
                // prompt and _methodName reads 2P.
                curMethod = CreateMethods[0];
                _methodName = curMethod.Name;
                step = curMethod.Steps[0];
                // Coordinate entry for point prompts. Prompts that expect an angle or a distance
                // call SetInputEditValue instead.
                inputer.InputSystem.DynamicInput.SetInputCoordinate();
                result = await inputer.Execute(step.Options);
                if (inputer.isCancelled)
                {
                    Cancel();
                    return;
                }
                // A picked point fixes the origin for two-point mode. Every line that mode adds
                // shares this origin.
                if (result.ValueX != null)
                {
                    originPoint = ((Vector2)result.ValueX);
                    next = "2P";
                    break;
                }
                // Upper-casing lets lower-case keywords match, and a null Option stays null and
                // matches nothing. R and T are not offered here: R is reached from A, and T from
                // O.
                var option = result.Option?.ToUpper();
                if (option == "H" || option == "V" || option == "A" || option == "B" || option == "O")
                {
                    next = option;
                    break;
                }
                // A bare integer is treated as typed input for a point, with Extent supplying it
                // when present. If Extent and ValueX are both null, originPoint becomes null, and
                // CreateXLine then adds nothing.
                if (int.TryParse(result.Option, out _))
                {
                    if (result.Extent != null)
                        result.ValueX = result.Extent;
                    originPoint = ((Vector2)result.ValueX);
                    next = "2P";
                    break;
                }
                // Any other input reports the need for a point or keyword and repeats the opening
                // prompt.
                inputer.WriteInfo("需要点或选项关键字", "", "");
            }

            // Each pass handles exactly one prompt for the state named by next.
            while (next != null)
            {
                // Two-point mode keeps the origin from the opening prompt and asks for through
                // points repeatedly, adding one line per point until a lone space ends the
                // command.
                if (next == "2P")
                {
                    step = curMethod.Steps[1];
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (result.IsCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // Without a point: an integer takes the point from Extent, a single space ends
                    // the command, and anything else reports an invalid point and repeats this
                    // state.
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    thruPoint = ((Vector2)result.ValueX);
                    // A through point equal to the origin gives no direction, so nothing is added
                    // and the prompt repeats.
                    if (thruPoint == originPoint)
                        base.commandCenter.WriteInfo("*无效*", false);
                    else
                        CreateXLine();
                }
                else if (next == "H")
                {
                    // Horizontal mode: each picked point becomes the origin and thruPoint is 100
                    // units to its right. For example, (10, 20) gives thruPoint (110, 20). The
                    // state repeats for more lines.
                    curMethod = CreateMethods[1];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    originPoint = ((Vector2)result.ValueX);
                    thruPoint =new Vector2(originPoint.X+100,originPoint.Y);
                    CreateXLine();
                }
                else if (next == "V")
                {
                    // Vertical mode: thruPoint is 100 units above the picked point. For example,
                    // (10, 20) gives (10, 120).
                    curMethod = CreateMethods[2];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    originPoint = ((Vector2)result.ValueX);
                    thruPoint = new Vector2(originPoint.X, originPoint.Y+100);
                    CreateXLine();
                }
                else if (next == "A")
                {
                    // First angle prompt. A point starts a two-point angle, an integer is taken as
                    // degrees, and R switches to reference mode. A lone space changes nothing, so
                    // this prompt repeats.
                    curMethod = CreateMethods[3];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        firstPoint = ((Vector2)result.ValueX);
                        next = "ASecond";
                    }
                    else if (int.TryParse(result.Option, out int angleValue))
                    {
                        angle = angleValue;
                        slope = Math.Tan(angle * Math.PI / 180);
                        next = "AThrough";
                    }
                    else if (result.Option != " ")
                    {
                        if (result.Option.ToUpper() == "R")
                            next = "R";
                        else
                            base.commandCenter.WriteInfo("需要有效的数值角度、两点或选项关键字。", false);
                    }
                }
                else if (next == "ASecond")
                {
                    // Second point of a two-point angle. Only the direction between the two points
                    // is kept, not their position.
                    curMethod = CreateMethods[3];
                    step = curMethod.Steps[1];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        arg = "A";
                        lastPoint = ((Vector2)result.ValueX);
                        // Vertical or horizontal point pairs hand over to the V or H state, which
                        // then asks for through points and stays in that mode. Checking before the
                        // division avoids dividing by a zero run.
                        if (lastPoint.X - firstPoint.X == 0)
                        {
                            next = "V";
                        }
                        else if (lastPoint.Y - firstPoint.Y == 0)
                        {
                            next = "H";
                        }
                        else
                        {
                            // For example, (0, 0) then (2, 1) gives slope 0.5.
                            slope = (lastPoint.Y - firstPoint.Y) / (lastPoint.X - firstPoint.X);
                            next = "AThrough";
                        }
                    }
                    else if (int.TryParse(result.Option, out int secondAngle))
                    {
                        // An integer here is also an angle in whole degrees, as at the first
                        // prompt.
                        arg = "A";
                        angle = secondAngle;
                        slope = Math.Tan(angle * Math.PI / 180);
                        next = "AThrough";
                    }
                    else if (result.Option == " ")
                    {
                        next = null;
                    }
                    else
                    {
                        base.commandCenter.WriteInfo("需要有效的数值角度、两点或选项关键字。", false);
                    }
                }
                else if (next == "AThrough")
                {
                    curMethod = CreateMethods[3];
                    step = curMethod.Steps[2];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    originPoint = ((Vector2)result.ValueX);
                    // yy is the y-intercept of the line through originPoint with this slope.
                    // Stepping 100 in X along it gives thruPoint, and any nonzero step would give
                    // the same line. For example, slope 0.5 and point (10, 20) give yy = 15 and
                    // thruPoint (110, 70).
                    double yy = originPoint.Y - slope * originPoint.X;
                    double xX = originPoint.X + 100;
                    thruPoint =new Vector2(xX, slope * xX + yy);
                    CreateXLine();
                }
                else if (next == "R")
                {
                    curMethod = CreateMethods[4];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    result = await elementInputerOnce.Execute(step.Options);
                    // This checks the cancel flag of elementInputerOnce, which performed the
                    // selection.
                    if (elementInputerOnce.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // Nothing picked: the state reports an invalid selection and repeats the pick.
                    if (result.ValueX == null)
                    {
                        inputer.WriteInfo("*无效选择*\r\n需要点或编组(G)", "", "");
                        continue;
                    }
                    // If the element is none of the three types, angle stays as it was and the
                    // state still moves on to RFirst.
                    if (result.ValueX is LcLine)
                    {
                        li.Add(result.ValueX as LcLine);
                        angle = li[li.Count - 1].Angle * 180 / Math.PI;
                    }
                    else if (result.ValueX is LcRay)
                    {
                        li1.Add(result.ValueX as LcRay);
                        angle = li1[li1.Count - 1].Angle;
                    }
                    else if (result.ValueX is LcXLine)
                    {
                        li2.Add(result.ValueX as LcXLine);
                        angle = li2[li2.Count - 1].Angle();
                    }
                    next = "RFirst";
                }
                else if (next == "RFirst")
                {
                    curMethod = CreateMethods[4];
                    step = curMethod.Steps[1];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        firstPoint = ((Vector2)result.ValueX);
                        next = "RSecond";
                    }
                    else if (int.TryParse(result.Option, out int addedAngle))
                    {
                        angle += addedAngle;
                        slope = Math.Tan(angle * Math.PI / 180);
                        next = "RThrough";
                    }
                    else if (result.Option != " ")
                    {
                        base.commandCenter.WriteInfo("需要有效的数值角度或两点。", false);
                    }
                }
                else if (next == "RSecond")
                {
                    curMethod = CreateMethods[4];
                    step = curMethod.Steps[2];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        arg = "A";
                        lastPoint = ((Vector2)result.ValueX);
                        // For a vertical pair this floating-point division yields infinity or NaN
                        // rather than throwing. The value is replaced when slope is recomputed
                        // from angle below.
                        slope = (lastPoint.Y - firstPoint.Y) / (lastPoint.X - firstPoint.X);
                        if (lastPoint.X - firstPoint.X == 0)
                            angle += 90;
                        else if (lastPoint.Y - firstPoint.Y != 0)
                            angle += Math.Atan(slope) * 180 / Math.PI;
                        slope = Math.Tan(angle * Math.PI / 180);
                        next = "RThrough";
                    }
                    else if (int.TryParse(result.Option, out int addedAngle))
                    {
                        arg = "A";
                        angle += addedAngle;
                        slope = Math.Tan(angle * Math.PI / 180);
                        next = "RThrough";
                    }
                    else if (result.Option == " ")
                    {
                        next = null;
                    }
                    else
                    {
                        base.commandCenter.WriteInfo("需要有效的数值角度或两点。", false);
                    }
                }
                else if (next == "RThrough")
                {
                    curMethod = CreateMethods[4];
                    step = curMethod.Steps[3];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            next = "AThrough";
                            continue;
                        }
                    }
                    originPoint = ((Vector2)result.ValueX);
                    double yy = originPoint.Y - slope * originPoint.X;
                    double xX = originPoint.X + 100;
                    thruPoint =new Vector2(xX, slope * xX + yy);
                    CreateXLine();
                }
                else if (next == "B")
                {
                    curMethod = CreateMethods[5];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        firstPoint = ((Vector2)result.ValueX);
                        originPoint = firstPoint;
                        next = "BStart";
                    }
                    else if (int.TryParse(result.Option, out _))
                    {
                        result.ValueX = result.Extent;
                        firstPoint = ((Vector2)result.ValueX);
                        originPoint = firstPoint;
                        next = "BStart";
                    }
                    else if (result.Option == " ")
                    {
                        next = null;
                    }
                    else
                    {
                        base.commandCenter.WriteInfo("点无效。", false);
                    }
                }
                else if (next == "BStart")
                {
                    step = curMethod.Steps[1];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputCoordinate();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    secondPoint = ((Vector2)result.ValueX);
                    // A start point equal to the vertex has no direction, so the prompt repeats.
                    if (secondPoint == firstPoint)
                    {
                        base.commandCenter.WriteInfo("起点必须不同于顶点", false);
                    }
                    else
                    {
                        slope1 = (secondPoint.Y - firstPoint.Y) / (secondPoint.X - firstPoint.X);
                        // For example, vertex (0, 0) and start (1, 0) give angle1 0.
                        angle1 = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180 / Math.PI;
                        next = "BEnd";
                    }
                }
                else if (next == "BEnd")
                {
                    step = curMethod.Steps[2];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            continue;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }
                    }
                    lastPoint = ((Vector2)result.ValueX);
                    slope2 = (lastPoint.Y - firstPoint.Y) / (lastPoint.X - firstPoint.X);
                    angle2 =  Math.Atan2(lastPoint.Y - firstPoint.Y, lastPoint.X - firstPoint.X) * 180 / Math.PI;
                    // The plain mean of the two Atan2 angles is enough, because an infinite line
                    // at θ is the same line as at θ+180. For example, start (1, 0) and end (0, 1)
                    // give 0 and 90, so angle 45 and thruPoint vertex + (100, 100). Likewise 170
                    // and −170 average to 0, the same line as 180.
                    angle = (angle2 - angle1) / 2 + angle1;
                    slope = Math.Tan(angle * Math.PI / 180);
                    double yy = originPoint.Y - slope * originPoint.X;
                    double xX = originPoint.X + 100;
                    thruPoint =new Vector2(xX, slope * xX + yy);
                    CreateXLine();
                }
                else if (next == "O")
                {
                    curMethod = CreateMethods[6];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        firstPoint = ((Vector2)result.ValueX);
                        next = "OSecond";
                    }
                    else if (int.TryParse(result.Option, out int offsetDistance))
                    {
                        if (offsetDistance <= 0)
                            base.commandCenter.WriteInfo("值必须为正且非零。", false);
                        else
                            distance = offsetDistance;
                        next = "OSelect";
                    }
                    else if (result.Option == " ")
                    {
                        next = null;
                    }
                    else if (result.Option.ToUpper() == "T")
                    {
                        next = "T";
                    }
                    else
                    {
                        base.commandCenter.WriteInfo("需要数值距离、两点或选项关键字。", false);
                    }
                }
                else if (next == "OSecond")
                {
                    curMethod = CreateMethods[6];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[1];
                    inputer = new PointInputer(docEditor);
                    inputer.InputSystem.DynamicInput.SetInputEditValue();
                    result = await inputer.Execute(step.Options);
                    if (inputer.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX != null)
                    {
                        secondPoint = ((Vector2)result.ValueX);
                        distance = Vector2.Distance(firstPoint, secondPoint);
                        next = "OSelect";
                    }
                    else if (int.TryParse(result.Option, out int offsetDistance))
                    {
                        if (offsetDistance <= 0)
                            base.commandCenter.WriteInfo("值必须为正且非零。", false);
                        else
                            distance = offsetDistance;
                        next = "OSelect";
                    }
                    else if (result.Option == " ")
                    {
                        next = null;
                    }
                    else
                    {
                        base.commandCenter.WriteInfo("需要数值距离、两点或选项关键字。", false);
                    }
                }
                else if (next == "OSelect")
                {
                    curMethod = CreateMethods[6];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[2];
                    elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    result = await elementInputerOnce.Execute(step.Options);
                    if (elementInputerOnce.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    // Nothing picked but some option text entered switches to the reference state
                    // R. With no option, OSelect repeats.
                    if (result.ValueX == null)
                    {
                        inputer.WriteInfo("*无效选择*\r\n需要点或编组(G)", "", "");
                        if (result.Option != null)
                            next = "R";
                        continue;
                    }
                    // Kept so the side step below knows which of li, li1 and li2 holds the picked
                    // element.
                    var selected = result.ValueX;
                    if (selected is LcLine)
                    {
                        li.Add(selected as LcLine);
                        angle = li[li.Count -1].Angle*180/Math.PI;
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else if (selected is LcRay)
                    {
                        li1.Add(selected as LcRay);
                        angle = li1[li1.Count - 1].Angle;
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else if(selected is LcXLine)
                    {
                        li2.Add(selected as LcXLine);
                        angle = li2[li2.Count - 1].Angle();
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else
                    {
                        inputer.WriteInfo("选择直线对象: 未选择可用对象", "", "");
                        continue;
                    }
                    // Repeats only on invalid input. After one line is added it breaks out, and
                    // because next is still OSelect, the outer loop asks for another line to
                    // offset.
                    while (true)
                    {
                        curMethod = CreateMethods[6];
                        _methodName = curMethod.Name;
                        step = curMethod.Steps[3];
                        inputer = new PointInputer(docEditor);
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();
                        result = await inputer.Execute(step.Options);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result.ValueX != null)
                        {
                            lastPoint = ((Vector2)result.ValueX);
                        }
                        else if (int.TryParse(result.Option, out int sideOffset))
                        {
                            if (selected is LcLine)
                                lastPoint = new Vector2(li[li.Count - 1].Start.X + sideOffset, li[li.Count - 1].Start.Y);
                            else if (selected is LcRay)
                                lastPoint = new Vector2(li1[li1.Count - 1].StartPoint.X + sideOffset, li1[li1.Count - 1].StartPoint.Y);
                            else if (selected is LcXLine)
                                lastPoint = new Vector2(li2[li2.Count - 1].StartPoint.X + sideOffset, li2[li2.Count - 1].StartPoint.Y);
                        }
                        else if (result.Option == " ")
                        {
                            next = null;
                            break;
                        }
                        else
                        {
                            base.commandCenter.WriteInfo("点无效。", false);
                            continue;
                        }

                        // The offset direction is the unit vector from the point that FindFoot
                        // returns to the side point. The new origin is the element's start moved
                        // distance units that way, with the element's slope. For example, line (0,
                        // 0)–(10, 0), side point (4, 3) and distance 2: if FindFoot returns (4,
                        // 0), the direction is (0, 1) and the origin (0, 2).
                        if (selected is LcLine)
                        {
                            var a = Line2d.FindFoot(li[li.Count - 1].Start, li[li.Count - 1].End, lastPoint);
                            originPoint = li[li.Count - 1].Start + (lastPoint - a).Normalize() * distance;
                        }
                        else if (selected is LcRay)
                        {
                            // Rays and construction lines have no end point, so FindFoot is given
                            // a second point 10 units along Direction from the start point.
                            var a = Line2d.FindFoot(li1[li1.Count - 1].StartPoint, li1[li1.Count - 1].StartPoint + li1[li1.Count - 1].Direction * 10, lastPoint);
                            originPoint = li1[li1.Count - 1].StartPoint + (lastPoint - a).Normalize() * distance;
                        }
                        else if (selected is LcXLine)
                        {
                            var a = Line2d.FindFoot(li2[li2.Count - 1].StartPoint, li2[li2.Count - 1].StartPoint + li2[li2.Count - 1].Direction * 10, lastPoint);
                            originPoint = li2[li2.Count - 1].StartPoint + (lastPoint - a).Normalize() * distance;
                        }
                        double yy = originPoint.Y - slope * originPoint.X;
                        double xX = originPoint.X + 100;
                        thruPoint =new Vector2(xX, slope * xX + yy);
                        CreateXLine();
                        break;
                    }
                }
                else if (next == "T")
                {
                    curMethod = CreateMethods[7];
                    _methodName = curMethod.Name;
                    step = curMethod.Steps[0];
                    elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                    result = await elementInputerOnce.Execute(step.Options);
                    if (elementInputerOnce.isCancelled)
                    {
                        Cancel();
                        return;
                    }
                    if (result.ValueX == null)
                    {
                        inputer.WriteInfo("*无效选择*\r\n需要点或编组(G)", "", "");
                        if (result.Option != null)
                            next = "R";
                        else
                            next = "OSelect";
                        continue;
                    }
                    if (result.ValueX is LcLine)
                    {
                        li.Add(result.ValueX as LcLine);
                        angle = li[li.Count - 1].Angle * 180 / Math.PI;
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else if (result.ValueX is LcRay)
                    {
                        li1.Add(result.ValueX as LcRay);
                        angle = li1[li1.Count - 1].Angle;
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else if (result.ValueX is LcXLine)
                    {
                        li2.Add(result.ValueX as LcXLine);
                        angle = li2[li2.Count - 1].Angle();
                        slope = Math.Tan(angle * Math.PI / 180);
                    }
                    else
                    {
                        inputer.WriteInfo("选择直线对象: 未选择可用对象", "", "");
                        continue;
                    }
                    // Loops until it gets a point, an integer (point taken from Extent) or a lone
                    // space. Only the space sets next to null.
                    while (true)
                    {
                        curMethod = CreateMethods[7];
                        _methodName = curMethod.Name;
                        step = curMethod.Steps[1];
                        inputer = new PointInputer(docEditor);
                        inputer.InputSystem.DynamicInput.SetInputEditValue();
                        result = await inputer.Execute(step.Options);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (result.ValueX != null)
                        {
                            break;
                        }
                        if (int.TryParse(result.Option, out _))
                        {
                            result.ValueX = result.Extent;
                            break;
                        }
                        if (result.Option == " ")
                        {
                            next = null;
                            break;
                        }
                        base.commandCenter.WriteInfo("点无效。", false);
                    }
                    // A null next means the space ended the command. Continuing skips the drawing
                    // and lets the outer loop exit.
                    if (next == null)
                        continue;
                    originPoint = ((Vector2)result.ValueX);
                    double yy = originPoint.Y - slope * originPoint.X;
                    double xX = originPoint.X + 100;
                    thruPoint =new Vector2(xX, slope * xX + yy);
                    CreateXLine();
                }
            }
            // Reached only when a state sets next to null. Cancelled prompts have already
            // returned, so they never get here.
            inputer = null;
            EndCreating();
        }

        /// <summary>
        /// Called from ExecCreate whenever a prompt is cancelled. Clearing both points makes the
        /// two-point previews, which test originPoint, draw nothing, and makes a later CreateXLine
        /// add nothing.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
            originPoint = null;
            thruPoint = null;
        }

        /// <summary>
        /// Passes originPoint and thruPoint to AddXLine on the active element set, and adds nothing
        /// if either is null. Both points stay set afterwards, and the next state overwrites them.
        /// </summary>
        public void CreateXLine()
        {
            if(originPoint!=null&&thruPoint!=null)
            vportRt.ActiveElementSet.AddXLine(originPoint, thruPoint);
        }
        /// <summary>
        /// Draws the orange rubber-band line from the mode's anchor to the cursor. The anchor is
        /// the origin in 2P; the first point in A and R while arg and originPoint are null; the
        /// vertex in B once the start point exists; and the first distance point in O before the
        /// second point is set. Nothing is drawn when the anchor is null or equals the cursor.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // Cursor position, or null when there is no inputer.
            Vector2 b = inputer?.InputP;
            if (_methodName == "2P")
            {
                if (originPoint == null)
                    return;
                Vector2 c = b;
                if (originPoint == c)
                    return;
                canvas.DrawLine(Constants.AuxOrangePaint, originPoint, c);
            }
            else if (_methodName == "A" && this.arg == null || _methodName == "R" && this.arg == null)
            {
                if (firstPoint == null)
                    return;
                Vector2 c = b;
                if (firstPoint == c)
                    return;
                if (originPoint == null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, firstPoint, c);
                }
    
            }
            else if (_methodName == "B")
            {
                if (firstPoint == null)
                    return;
                Vector2 c = b;
                if (firstPoint == c)
                    return;
                if (secondPoint != null)
                {
                    canvas.DrawLine(Constants.AuxOrangePaint, firstPoint, c);
                }
              
            }
            else if (this._methodName == "O")
            {
                if (firstPoint == null)
                    return;
                Vector2 c = b;
                if (firstPoint == c)
                    return;
                if (secondPoint == null)
                    canvas.DrawLine(Constants.AuxOrangePaint, firstPoint, b);
            }
        }
        /// <summary>
        /// Builds the preview line for the current mode from the cursor and the stored points or
        /// slope, then draws it across the canvas. O has no branch here, and some branches do not
        /// always assign, so xLine can still hold the previous preview.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (_methodName == "2P")
            {
                if (originPoint == null)
                    return;
                inputer = new PointInputer(docEditor);
                var mousePoint = inputer?.InputP;
                // Direction runs from the cursor toward the origin. The reverse direction would
                // draw the same infinite line.
                xLine = new XLine2d(originPoint, (originPoint - mousePoint).Normalize());
            }
            else if (this._methodName == "H")
            {
                var mousePoint = inputer?.InputP;
                // The horizontal preview passes through the cursor. Its direction is −X, which
                // draws the same line as +X.
                Vector2 pointOnLine = new Vector2(mousePoint.X + 100, mousePoint.Y);
                xLine = new XLine2d(mousePoint, (mousePoint - pointOnLine).Normalize());
            }
            else if (this._methodName == "V")
            {
                // The vertical preview passes through the cursor with direction −Y.
                var mousePoint = inputer.InputP;
                Vector2 pointOnLine = new Vector2(mousePoint.X, mousePoint.Y + 100);
                xLine = new XLine2d(mousePoint, (mousePoint - pointOnLine).Normalize());
            }
            else if (this._methodName == "A")
            {
                // Both branches preview a line through the cursor with the stored slope. When
                // angle is 0 the preview is skipped only if slope is also 0. A two-point angle
                // sets slope without changing angle, so it still gets a preview.
                if (angle != 0)
                {
                    var mousePoint = inputer.InputP;
                    double yy = mousePoint.Y - slope * mousePoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + yy);
                    xLine = new XLine2d(mousePoint, (pointOnLine - mousePoint).Normalize());
                }
                else
                {
                    if (slope == 0)
                        return;
                    var mousePoint = inputer.InputP;
                    double yy = mousePoint.Y - slope * mousePoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + yy);
                    xLine = new XLine2d(mousePoint, (pointOnLine - mousePoint).Normalize());
                }
            }
            else if (this._methodName == "R")
            {
                // Same through-the-cursor preview with the stored slope as in A. Without lastPoint
                // it is skipped only while slope is 0.
                if (lastPoint != null)
                {
                    var mousePoint = inputer.InputP;
                    double yy = mousePoint.Y - slope * mousePoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + yy);
                    xLine = new XLine2d(mousePoint, (pointOnLine - mousePoint).Normalize());
                }
                else
                {
                    if (slope == 0)
                        return;
                    var mousePoint = inputer.InputP;
                    double yy = mousePoint.Y - slope * mousePoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + yy);
                    xLine = new XLine2d(mousePoint, (pointOnLine - mousePoint).Normalize());
                }
            }
            else if (_methodName == "B")
            {
                // Once the start point exists, recomputes the bisector from the cursor exactly as
                // BEnd does and previews it through the vertex.
                if (this.secondPoint != null)
                {
                    if (this.firstPoint == null)
                        return;
                    var mousePoint = inputer.InputP;
                    slope1 = (secondPoint.Y - firstPoint.Y) / (secondPoint.X - firstPoint.X);
                    angle1 = Math.Atan2(secondPoint.Y - firstPoint.Y, secondPoint.X - firstPoint.X) * 180 / Math.PI;
                    slope2 = (mousePoint.Y - this.firstPoint.Y) / (mousePoint.X - this.firstPoint.X);
                    angle2 = Math.Atan2( mousePoint.Y - this.firstPoint.Y, mousePoint.X - this.firstPoint.X) * 180 / Math.PI;
                    angle = (angle2 - angle1) / 2 + angle1;
                    slope = Math.Tan(angle * Math.PI / 180);
                    // Intercept of the bisector through originPoint, which equals the vertex in B.
                    b = originPoint.Y - slope * originPoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + b);
                    xLine = new XLine2d(this.originPoint, (pointOnLine - this.originPoint).Normalize());
                }
            }
            else if (_methodName == "T")
            {
                // Previews a parallel line through the cursor as soon as any reference element has
                // been picked.
                if (this.li.Count > 0 || this.li1.Count > 0 || this.li2.Count > 0)
                {
                    var mousePoint = inputer.InputP;
                    double yy = mousePoint.Y - slope * mousePoint.X;
                    double xX = mousePoint.X + 100;
                    Vector2 pointOnLine = new Vector2(xX, slope * xX + yy);
                    xLine = new XLine2d(mousePoint, (pointOnLine - mousePoint).Normalize());
                }
            }
            // Extends the preview by the canvas diagonal in world units on each side of its
            // origin, so the line crosses the whole view from any origin inside it.
            if (xLine != null)
            {
                // Clone keeps AddScaledVector, which changes the vector it is called on, from
                // moving xLine.Origin itself.
                Vector2 startPoint = xLine.Origin.Clone().AddScaledVector(xLine.Direction, -canvas.DiagonalLengthWorld);
                Vector2 endP = xLine.Origin.Clone().AddScaledVector(xLine.Direction, canvas.DiagonalLengthWorld);
                canvas.DrawLine(LcPaint.Default, startPoint, endP);
            }
        }

        /// <summary>
        /// Property-panel entries for a construction line: the base point, a second point one unit
        /// along the direction from the base, and the direction components. The Z entries always
        /// read 0 and have no setter, and the direction entries have no setter.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                new PropertyObserver{ Name="PointX", DisplayName="基点 X 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).StartPoint.X,
                    Setter=(ele,value)=>
                    {
                        // Changing the base X keeps the base Y and the direction unchanged.
                        var line=ele as LcXLine;
                        var nPos=new Vector2(Convert.ToDouble(value), line.StartPoint.Y);
                        line.SetProps(new (int, object)[] { (LcXLine.PN_Start, nPos) });
                    },
                },
                new PropertyObserver{ Name="PointY", DisplayName="基点 Y 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).StartPoint.Y,
                    Setter=(ele,value)=>
                    {
                        // Changing the base Y keeps the base X and the direction unchanged.
                        var line=ele as LcXLine;
                        var yy = Convert.ToDouble(value);
                        var nPos=new Vector2(line.StartPoint.X,yy);
                        line.SetProps(new (int, object)[] { (LcXLine.PN_Start, nPos) });
                    },
                },
                new PropertyObserver{ Name="PointZ", DisplayName="基点 Z 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>0,
                    
                },
                new PropertyObserver{ Name="SecondPointX", DisplayName="第二点 X 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).Direction.X+(ele as LcXLine).StartPoint.X,
                    Setter=(ele,value)=>
                    {
                        // Builds a point from the new X and the current second-point Y, then
                        // stores only the normalized direction to it. The second point therefore
                        // reads back one unit from the base. For example, base (0, 0), direction
                        // (0, 1), new X 1: the point (1, 1) gives direction (0.707, 0.707).
                        var line=ele as LcXLine;
                        var nPos=new Vector2(Convert.ToDouble(value), line.StartPoint.Y + line.Direction.Y);
                        line.SetProps(new (int, object)[] { (LcXLine.PN_Direction, (nPos - line.StartPoint).Normalize()) });
                    },
                },
                new PropertyObserver{ Name="SecondPointY", DisplayName="第二点 Y 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).Direction.Y+(ele as LcXLine).StartPoint.Y,
                    Setter=(ele,value)=>
                    {
                        // Same as the X setter with the roles of X and Y swapped. Only the
                        // normalized direction is stored, so the second point again lies one unit
                        // from the base.
                        var line=ele as LcXLine;
                        var yy = Convert.ToDouble(value);
                        var nPos=new Vector2(line.StartPoint.X + line.Direction.X,yy);
                        line.SetProps(new (int, object)[] { (LcXLine.PN_Direction, (nPos - line.StartPoint).Normalize()) });
                    },
                },
                new PropertyObserver{ Name="SecondPointZ", DisplayName="第二点 Z 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>0,
                },


                new PropertyObserver{ Name="NormalX", DisplayName="法向 X 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).Direction.X,
                },
                new PropertyObserver{ Name="NormalY", DisplayName="法向 Y 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>(ele as LcXLine).Direction.Y,
                },
                new PropertyObserver{ Name="NormalZ", DisplayName="法向 Z 坐标", CategoryName="Geometry", CategoryDisplayName="几何图形",
                    Getter=ele=>0,
                },


            };
        }

        /// <summary>
        /// Previews a grip drag. It draws an orange guide from the grabbed grip's rest position to
        /// the cursor, plus the line as it would be after release.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // The drag position is the one last stored by SetDragGrip.
            Vector2 position = _position;

            if (_line == null)
                return;
            // Draws through the inverse matrix of the current UCS, or a new Matrix3 when there is
            // no UCS.
            var matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();

            var pt0 = _line.StartPoint.Clone();
            if (_gripName == "Start")
                canvas.DrawLine(Constants.AuxOrangePaint, pt0, position, matrix);
            // pt1 and pt2 match the End and End2 grip positions from GetControlGrips, 100 units
            // forward and backward along the direction.
            var pt1 = pt0 + _line.Direction * 100;
            if (_gripName == "End" && position!=null)
                canvas.DrawLine(Constants.AuxOrangePaint, pt1, position, matrix);
            var pt2 = pt0 - _line.Direction * 100;
            if (_gripName == "End2")
                canvas.DrawLine(Constants.AuxOrangePaint, pt2, position, matrix);

            XLine2d newLine;
            // Start moves the base and keeps the direction. End and End2 keep the base and aim the
            // direction at the cursor, so after release the End grip, not End2, lies on the cursor
            // side.
            if (_gripName != "Start")
                newLine = new XLine2d(_line.StartPoint, (position-_line.StartPoint).Normalize());
            else newLine = new XLine2d(position, _line.Direction);
            canvas.DrawCurve(Constants.DraggingPen, newLine, matrix);
        }

        /// <summary>
        /// Called with isEnd false during a drag, to store the element, grip name and cursor for
        /// DrawDragGrip. Called with isEnd true to commit: Start writes the new base, and End or
        /// End2 write the normalized direction from the base to the cursor. Other grip names change
        /// nothing.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var line = element as LcXLine;
            _line = line;
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                if (grip.Name == "Start")
                    line.SetProps(new (int, object)[] { (LcXLine.PN_Start, position) });
                else if (grip.Name == "End")
                    line.SetProps(new (int, object)[] { (LcXLine.PN_Direction, (position - line.StartPoint).Normalize()) });
                else if (grip.Name == "End2")
                    line.SetProps(new (int, object)[] { (LcXLine.PN_Direction, (position - line.StartPoint).Normalize()) });
            }
        }

        /// <summary>
        /// Returns three grips: the base point, and points 100 units forward and backward along the
        /// unit direction. The distance only places the handles, since the line itself is infinite.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var line = element as LcXLine;
            List<ControlGrip> list = new List<ControlGrip>();
            list.Add(new ControlGrip
            {
                Element = line,
                Name = "Start",
                Position = line.StartPoint
            });

            list.Add(new ControlGrip
            {
                Element = line,
                Name = "End",
                Position = line.StartPoint + line.Direction * 100
            });
            list.Add(new ControlGrip
            {
                Element = line,
                Name = "End2",
                Position = line.StartPoint - line.Direction * 100
            });
            // When the line belongs to a group, it is marked as selected and its render data is
            // flagged for update.
            if(element.Parent is LcGroup)
            {
                var el = (LcXLine)element;
                el.IsSelected = true;
                el.IsSelectChange = true;
                el.DirtyType = DirtyType.UpdateRenderData;
            }
            return list.ToArray();
        }

    }
}
