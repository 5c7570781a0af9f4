/*
 * Implements the circle command and how circle elements are edited. ExecCreate runs an awaited
 * state machine over the six creation methods in CreateMethods. It prompts through a PointInputer
 * or an ElementInputerOnce and keeps picked points, lines and typed values in instance fields. It
 * ends in the Create state, which calls CreateCircleElement to add the circle. While input is
 * pending, DrawAuxLines and DrawTemp read the same fields, chosen by _methodName, to draw guides
 * and a preview circle. The shared instance registered by Initilize handles copies, mirrors,
 * scaling, the property panel and grip dragging, where SetDragGrip stores the drag state that
 * DrawDragGrip draws.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;
using static AlbeDor.Runtime.Constants;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// Keeps the input of one command run in instance fields, while last_radius and the method
    /// table are static and shared by every instance.
    /// </summary>
    public class CircleAction : Curve2dAction
    {

        #region ====静态初始化====

        /// <summary>
        /// Public and not readonly. The editor constructor writes it into the command-line message
        /// when a command instance is built.
        /// </summary>
        public static string CommandName = "CIRCLE";

        /// <summary>
        /// The radius or diameter typed in the current run. Zero means nothing was typed, and
        /// CreateCircleElement uses that to choose between a typed value and a picked point. The T
        /// states also store computed radii here.
        /// </summary>
        public double radius;
        /// <summary>
        /// Shared by every CircleAction instance, so a radius carries over between commands. Zero
        /// means no remembered radius, and CreateCircleElement then measures the radius from the
        /// picked points.
        /// </summary>
        public static double last_radius = 0;

        /// <summary>
        /// The six methods sit at fixed indexes that ExecCreate passes to SetCurMethod: 0 CR, 1 3P,
        /// 2 2P, 3 CD, 4 T, 5 TTT. Step indexes passed to SetCurStep are fixed the same way, so
        /// reordering methods or steps changes the prompt each state shows. Each Name is also an
        /// ExecCreate state name.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[6] {
        new LcCreateMethod() {Name="CR",
            Description="圆心半径画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyCenter",
                        Options="Circle 指定圆的圆心或" +
                        "[三点(3P) 二点(2P) 切点、切点、半径(T)]: "},//指定圆心
                    new LcCreateStep(){Name="SpecifyRadius",
                        Options="Circle 指定圆的半径或[直径(D)]: "},//指定圆半径
                    new LcCreateStep(){Name="SpecifyDiameter",
                        Options="Circle 指定圆的直径: "},//指定圆直径
                }
            },
            new LcCreateMethod() {Name="3P",
                Description="三点画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyPoint1",
                        Options="Circle 指定圆的圆心或[三点(3P)" +
                        " 两点(2P) 切点、切点、半径(T)]: _3p指定圆上的第一个点: "},//指定圆上第一个点
                    new LcCreateStep(){Name="SpecifyPoint2",
                        Options="Circle 指定圆上的第二个点: "},//指定圆上第二个点
                    new LcCreateStep(){Name="SpecifyPoint3",
                        Options="Circle 指定圆上的第三个点: "},//指定圆上的第三个点
                    new LcCreateStep(){Name="SpecifyPoint4",
                        Options="Circle 指定圆上的第一个点: "},//指定圆上第一个点
                }
            },
            new LcCreateMethod() {Name="2P",
                Description="二点画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyPoint1",
                        Options="Circle 指定圆的圆心或[三点(3P) 两点(2P)" +
                        " 切点、切点、半径(T)]: _2p指定圆直径的第一个端点: "},//指定圆直径第一个点
                    new LcCreateStep(){Name="SpecifyPoint2",
                        Options="Circle 指定圆直径的第二个端点: "},//指定圆直径第二个点
                }
            },
            new LcCreateMethod() {Name="CD",
                Description="圆心直径画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyCenter",
                        Options="Circle 指定圆的圆心或[三点(3P)" +
                        " 两点(2P) 切点、切点、半径(T)]: "},//指定圆心
                    new LcCreateStep(){Name="SpecifyDiameter",
                        Options="Circle 指定圆的半径或[直径(D)]: _d 指定圆的直径: "},//指定圆直径
                }
            },
            new LcCreateMethod() {Name="T",
                Description="相切相切半径画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyPoint1",
                        Options="Circle 指定对象与圆的第一个切点: "},//指定与圆的第一个切点
                    new LcCreateStep(){Name="SpecifyPoint2",
                        Options="Circle 指定对象与圆的第二个切点: "},//指定与圆的第二个切点
                    new LcCreateStep(){Name="SpecifyRadius",
                        Options="Circle 指定圆的半径: "},//指定圆半径
                    new LcCreateStep(){Name="SpecifyPoint3",
                        Options="Circle 指定圆的半径: 指定第二点: "},//指定圆半径的第二点
                    new LcCreateStep(){Name="SpecifyPoint4",
                        Options="Circle 两条直线平行，指定一点确定圆心: "},
                }
            },
            new LcCreateMethod() {Name="TTT",
                Description="相切相切相切画圆",
                Steps=new LcCreateStep[] {
                    new LcCreateStep(){Name="SpecifyPoint1",
                        Options="Circle 指定圆的圆心或 [三点(3P) " +
                        "两点(2P) 切点、切点、半径(T)]: _3p 指定圆上的第一个点: _tan 到" },//指定圆上第一个点
                    new LcCreateStep(){Name="SpecifyPoint2",
                        Options="Circle 指定圆上的第二个点: _tan 到"},//指定圆上第二个点
                    new LcCreateStep(){Name="SpecifyPoint3",
                        Options="Circle 指定圆上的第三个点: _tan 到"},
                }
            },
        };

        #endregion

        #region ====变量成员====

        /// <summary>
        /// These points are reference values that stay null until their step has been entered.
        /// DrawAuxLines and DrawTemp test them for null before drawing from them.
        /// </summary>
        private Vector2 cr_center;//圆心半径画圆輸入圆心
        private Vector2 cr_point;//圆心半径画圆輸入圆弧上的点
        private Vector2 _point1;//三点画圆輸入圆周上的第一个点
        private Vector2 _point2;//三点画圆輸入圆周上的第二个点
        private Vector2 _point3;//三点画圆輸入圆周上的第三个点
        private Vector2 _point4;//相切相切半径画圆输入半径的第二点
        private Vector2 _point5;//三点画圆输入两个直线平行的半径画圆上的圆心
        /// <summary>
        /// cd_point is also filled when CR switches to diameter input with the D option, and
        /// CreateCircleElement reads it in that case.
        /// </summary>
        private Vector2 cd_center;//圆心直径画圆輸入圆心
        private Vector2 cd_point;//圆心直径画圆輸入圆弧上的点

        /// <summary>
        /// Chooses the branch in CreateCircleElement and the preview in DrawAuxLines and DrawTemp.
        /// ExecCreate updates it whenever a state switches to another method.
        /// </summary>
        private string _methodName;//当前画圆的方式
        /// <summary>
        /// Set to "D" only by the CR radius prompt and never cleared in this class, so it holds for
        /// the rest of this instance's run.
        /// </summary>
        private string _methodArg;//当前画圆方式的参数

        /// <summary>
        /// Drag state. SetDragGrip stores the grip name, cursor position and circle while a drag is
        /// in progress, and DrawDragGrip draws from them.
        /// </summary>
        private string _gripName;
        private Vector2 _position;
        private LcCircle _circle;

        /// <summary>
        /// Set to true only when a 3P input is rejected and never set back to false in this class,
        /// so both 3P previews stay off for this instance afterwards.
        /// </summary>
        private bool temp11;
        /// <summary>
        /// Whether the two T tangent lines are parallel. It is a field so that DrawTemp can switch
        /// its T preview to the parallel case.
        /// </summary>
        private bool result;
        /// <summary>
        /// The center solved by the T or TParallel state, read by the T branch of
        /// CreateCircleElement.
        /// </summary>
        private Vector2 center;

        #endregion

        /// <summary>
        /// Used by Initilize for the shared element instance. It writes no command message and does
        /// not call the base constructor that takes a document editor.
        /// </summary>
        public CircleAction() { }

        /// <summary>
        /// Registers one shared instance as the handler for circle elements in the document.
        /// </summary>
        internal static void Initilize()
        {
            // The shared instance serves element-level calls such as grips, property observers and
            // copies, most of which take the element as a parameter.
            ElementActions.Circle = new CircleAction();
            // Registering under BuiltinElementType.Circle is how LcDocument finds this instance
            // for circle elements.
            LcDocument.ElementActions.Add(BuiltinElementType.Circle, ElementActions.Circle);
        }

        public CircleAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Announces the command name on the command line as soon as the instance is built,
            // before ExecCreate shows any prompt.
            commandCenter.WriteInfo("命令：" + CommandName, false);
        }


        #region ====主要方法====

        /// <summary>
        /// Sets the current method to the named one and returns it.
        /// </summary>
        private LcCreateMethod GetMethod(string method)
        {
            if (method == null)
            {
                return SetCurMethod(CreateMethods, 0);
            }

            // An unknown method name falls back to index 0, which is "CR", the same as a null
            // name.
            int arg = CreateMethods.ToList().FindIndex(m => m.Name == method);
            // The match is exact and case-sensitive, so "2p" is not found here, although the
            // in-command prompts accept keywords in any case.
            if (arg == -1)
            {
                return SetCurMethod(CreateMethods, 0);

            }
            return SetCurMethod(CreateMethods, arg);


        }
        /// <summary>
        /// 执行几种画圆方式
        /// </summary>
        /// <param name="args"></param>
        public async void ExecCreate(string[] args = null)
        {
            // Creation mode starts before any prompt. Each return in the loop below is preceded by
            // Cancel, and the loop otherwise ends after the Create state calls EndCreating.
            await StartCreating();
            // Without arguments the command starts in CR. Otherwise the first argument names the
            // method and is matched in GetMethod.
            var method = "CR";
            if (args != null && args.Length > 0)
            {
                method = args[0];
            }
            var curMethod = GetMethod(method);
            _methodName = curMethod.Name;
            // Fresh inputers are made for each run. The point inputer is set to null again in the
            // Create state.
            inputer = new PointInputer(docEditor);
            elementInputerOnce = new ElementInputerOnce(docEditor);
            // States are the method names plus the internal steps Radius, 2PSecond, TParallel and
            // Create. The start state is always a method name because GetMethod returns an entry
            // of CreateMethods. No state moves to TTT, so TTT is reached only as the starting
            // method.
            string state = curMethod.Name;
            // Each case sets next to the state to run after it; a null next ends the loop.
            // "Create" never sets next, so creating the circle always ends the command.
            while (state != null)
            {
                string next = null;
                switch (state)
                {
                    // 圆心半径画圆
                    case "CR":
                        // 圆心
                        InputResult result;
                        // The center prompt repeats until a point, a whole number or one of the
                        // 2P, 3P or T keywords is entered.
                        while (true)
                        {
                            // The method is reset on every pass so that the CR prompt and
                            // _methodName are current again after an invalid entry.
                            curMethod = SetCurMethod(CreateMethods, 0);
                            _methodName = curMethod.Name;
                            // Step 0 of CR is the center prompt, which also lists the other
                            // methods as keywords.
                            var cen = SetCurStep(curMethod, 0);
                            inputer.InputSystem.DynamicInput.SetInputCoordinate();
                            result = await inputer.Execute(cen.Options, false);
                            // isCancelled is checked right after each await, before the result is
                            // read.
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            // A picked point ends the center loop. It is read after the loop.
                            if (result.ValueX != null)
                            {
                                break;
                            }
                            if (result.Option == null)
                            {
                                inputer.WriteInfo("需要点或选项关键字。", "", "");
                                continue;
                            }
                            // Keywords are compared in upper case, so 2p, 3p and t work as well.
                            // next is set and the loop breaks, and the check after the loop then
                            // leaves the switch without reading a center.
                            if (result.Option != null && result.Option.ToUpper() == "2P")
                            {
                                next = "2P";
                                break;
                            }
                            if (result.Option != null && result.Option.ToUpper() == "3P")
                            {
                                next = "3P";
                                break;
                            }
                            if (result.Option != null && result.Option.ToUpper() == "T")
                            {
                                next = "T";
                                break;
                            }
                            // A numeric entry carries its point in Extent. Copying it into ValueX
                            // lets the code after the loop treat it like a picked point.
                            if (int.TryParse(result.Option, out int centerNumber))
                            {
                                if (result.Extent != null)
                                {
                                    result.ValueX = result.Extent;
                                }
                                break;
                            }
                            inputer.WriteInfo("需要点或选项关键字。", "", "");
                        }
                        if (next != null)
                        {
                            break;
                        }
                        // The center is stored only now, after the loop has settled on a point.
                        cr_center = (Vector2)result.ValueX;
                        // 半径
                        while (true)
                        {
                            // Step 1 of CR asks for the radius and offers the D keyword for a
                            // diameter.
                            var rad = SetCurStep(curMethod, 1);
                            inputer.InputSystem.DynamicInput.SetInputLength();
                            InputResult result1 = await inputer.Execute(rad.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (result1.ValueX != null)
                            {
                                cr_point = (Vector2)result1.ValueX;
                                // A picked radius point clears the remembered radius.
                                // CreateCircleElement then takes the distance from cr_center to
                                // cr_point instead of an older value.
                                last_radius = 0;
                                next = "Create";
                                break;
                            }
                            if (result1.Option == null)
                            {
                                inputer.WriteInfo("需要第二点或选项关键字。", "", "");
                                continue;
                            }
                            // The keyword only marks the coming value as a diameter. The value
                            // itself is read by the Radius state.
                            if (result1.Option.ToUpper() == "D")
                            {
                                _methodArg = "D";
                                next = "Radius";
                                break;
                            }
                            // Only whole numbers parse here, so an entry such as 2.5 falls through
                            // to the "distance or second point" message. Zero and negative values
                            // are rejected and the prompt repeats.
                            if (int.TryParse(result1.Option, out int radiusNumber))
                            {
                                if (radiusNumber < 0 || radiusNumber == 0)
                                {
                                    commandCenter.WriteInfo("输入值无效", false);
                                    continue;
                                }

                                // Typing 5 stores 5, and CreateCircleElement then makes a circle
                                // of radius 5 at cr_center and remembers 5 in last_radius.
                                radius = radiusNumber;
                                next = "Create";
                                break;
                            }
                            // A space entry reuses the remembered radius. The radius field stays 0
                            // here, so CreateCircleElement takes its last_radius branch.
                            if (result1.Option == " " && last_radius != 0)
                            {
                                next = "Create";
                                break;
                            }
                            commandCenter.WriteInfo("需要数值距离或第二点。", false);
                        }
                        // Every way out of the radius loop has set next to Create or Radius, so
                        // this break does not end the command.
                        break;
                    case "CD":
                        // 圆心
                        InputResult Dresult;
                        // Works like the CR center loop, except that a null option gets no message
                        // of its own. int.TryParse returns false for null, so that input reaches
                        // the general message at the end.
                        while (true)
                        {
                            // Index 3 is CD. curMethod stays CD afterwards, and the Radius state
                            // uses it for the diameter prompt.
                            curMethod = SetCurMethod(CreateMethods, 3);
                            _methodName = curMethod.Name;
                            var cenn = SetCurStep(curMethod, 0);
                            inputer.InputSystem.DynamicInput.SetInputCoordinate();
                            Dresult = await inputer.Execute(cenn.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (Dresult.ValueX != null)
                            {
                                break;
                            }
                            if (Dresult.Option != null && Dresult.Option.ToUpper() == "2P")
                            {
                                next = "2P";
                                break;
                            }
                            if (Dresult.Option != null && Dresult.Option.ToUpper() == "3P")
                            {
                                next = "3P";
                                break;
                            }
                            if (Dresult.Option != null && Dresult.Option.ToUpper() == "T")
                            {
                                next = "T";
                                break;
                            }
                            if (int.TryParse(Dresult.Option, out int cdCenterNumber))
                            {
                                if (Dresult.Extent != null)
                                {
                                    Dresult.ValueX = Dresult.Extent;
                                }
                                break;
                            }

                            inputer.WriteInfo("需要点或选项关键字", "", "");
                        }
                        if (next != null)
                        {
                            break;
                        }
                        cd_center = (Vector2)Dresult.ValueX;
                        // The diameter is read by the shared Radius state, which also serves CR's
                        // D option.
                        next = "Radius";
                        break;
                    case "Radius":
                        // 半径
                        while (true)
                        {
                            // Reached from CR's "D" option as well as from CD. With "D" the prompt
                            // switches to CD's diameter step, but _methodName stays "CR", so
                            // CreateCircleElement halves the value through _methodArg.
                            if (_methodArg == "D")
                            {
                                curMethod = SetCurMethod(CreateMethods, 3);
                            }
                            // Step 1 of CD is the diameter prompt, on both the CD path and the
                            // CR-with-D path.
                            var cenN = SetCurStep(curMethod, 1);
                            inputer.InputSystem.DynamicInput.SetInputLength();
                            InputResult Dresult1 = await inputer.Execute(cenN.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (Dresult1.ValueX != null)
                            {
                                // The picked point goes into cd_point on both paths.
                                // CreateCircleElement measures it from cd_center for CD and from
                                // cr_center for CR with D.
                                cd_point = (Vector2)Dresult1.ValueX;
                                last_radius = 0;
                                break;
                            }
                            if (Dresult1.Option == null)
                            {
                                inputer.WriteInfo("需要第二点或选项关键字。", "", "");
                                continue;
                            }
                            if (int.TryParse(Dresult1.Option, out int cdRadiusNumber))
                            {
                                if (cdRadiusNumber < 0 || cdRadiusNumber == 0)
                                {
                                    commandCenter.WriteInfo("输入值无效", false);
                                    continue;
                                }

                                // The typed number is stored as it is and halved later in
                                // CreateCircleElement, so 10 gives a circle of radius 5 on both
                                // paths.
                                radius = cdRadiusNumber;
                                break;
                            }
                            // A space reuses last_radius directly, without halving, because radius
                            // stays 0.
                            if (Dresult1.Option == " " && last_radius != 0)
                            {
                                break;
                            }
                            commandCenter.WriteInfo("需要数值距离或第二点。", false);
                        }
                        // Only a point, a positive whole number or a space with a remembered
                        // radius leaves the loop, and all three go to Create.
                        next = "Create";
                        break;
                    case "2P":
                        // 两点
                        curMethod = SetCurMethod(CreateMethods, 2);
                        _methodName = curMethod.Name;
                        var PS1 = SetCurStep(curMethod, 0);
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();
                        InputResult Tpointresult = await inputer.Execute(PS1.Options, false);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        // Without a picked point, only a whole number is accepted, and its point
                        // comes from Extent. Any other text repeats this state through next.
                        if (Tpointresult.ValueX == null)
                        {
                            if (int.TryParse(Tpointresult.Option, out int firstNumber))
                            {
                                if (Tpointresult.Extent != null)
                                {
                                    Tpointresult.ValueX = Tpointresult.Extent;
                                }
                            }
                            else
                            {
                                inputer.WriteInfo("点无效。", "", "");
                                next = "2P";
                                break;
                            }
                        }
                        _point1 = (Vector2)Tpointresult.ValueX;
                        // The second point has its own state, so an invalid entry repeats only
                        // that prompt.
                        next = "2PSecond";
                        break;
                    case "2PSecond":
                        // curMethod still holds 2P here. It was set either by the 2P state or by
                        // the 3P state when its second point equalled the first.
                        var PS2 = SetCurStep(curMethod, 1);
                        inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                        InputResult Tpointresult1 = await inputer.Execute(PS2.Options, false);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (Tpointresult1.ValueX == null)
                        {
                            // Only whole numbers are accepted here, and negative ones pass this
                            // check. A nonzero value takes its point from Extent.
                            if (int.TryParse(Tpointresult1.Option, out int secondNumber))
                            {
                                // A zero length would place the second point on the first, so it
                                // is rejected.
                                if (secondNumber == 0)
                                {
                                    commandCenter.WriteInfo("输入值无效", false);
                                    next = "2PSecond";
                                    break;
                                }

                                Tpointresult1.ValueX = Tpointresult1.Extent;
                                _point2 = (Vector2)Tpointresult1.ValueX;
                                next = "Create";
                                break;
                            }
                            commandCenter.WriteInfo("点无效。", false);
                            next = "2PSecond";
                            break;
                        }
                        _point2 = (Vector2)Tpointresult1.ValueX;
                        // Two equal points would make a zero-size circle, so the second point is
                        // asked for again.
                        if (_point2 == _point1)
                        {
                            commandCenter.WriteInfo("点无效。", false);
                            next = "2PSecond";
                            break;
                        }
                        next = "Create";
                        break;
                    case "3P":
                        // 首点
                        curMethod = SetCurMethod(CreateMethods, 1);
                        _methodName = curMethod.Name;
                        var TS1 = SetCurStep(curMethod, 0);
                        inputer.InputSystem.DynamicInput.SetInputCoordinate();
                        InputResult TSpoint1 = await inputer.Execute(TS1.Options, false);
                        if (inputer.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        if (TSpoint1.ValueX == null)
                        {
                            if (TSpoint1.Option != null && TSpoint1.Option.ToUpper() == "2P")
                            {
                                next = "2P";
                                break;
                            }
                            if (TSpoint1.Option != null && TSpoint1.Option.ToUpper() == "3P")
                            {
                                next = "3P";
                                break;
                            }
                            if (TSpoint1.Option != null && TSpoint1.Option.ToUpper() == "T")
                            {
                                next = "T";
                                break;
                            }
                            if (int.TryParse(TSpoint1.Option, out int tsFirstNumber))
                            {
                                if (TSpoint1.Extent != null)
                                {
                                    TSpoint1.ValueX = TSpoint1.Extent;
                                }
                            }
                            else
                            {
                                inputer.WriteInfo("点无效。", "", "");
                                next = "2P";
                                break;
                            }
                        }
                        // The first point is stored before the second loop, so DrawAuxLines and
                        // DrawTemp can guide from it while the second point is asked for.
                        _point1 = (Vector2)TSpoint1.ValueX;

                        // 次点
                        while (true)
                        {
                            var TS2 = SetCurStep(curMethod, 1);
                            inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                            InputResult TSpoint2 = await inputer.Execute(TS2.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (TSpoint2.ValueX == null)
                            {
                                if (int.TryParse(TSpoint2.Option, out int tsSecondNumber))
                                {
                                    if (tsSecondNumber == 0)
                                    {
                                        commandCenter.WriteInfo("输入值无效", false);
                                        continue;
                                    }
                                    // A nonzero whole number takes its point from Extent, as for
                                    // the 2P second point.
                                    TSpoint2.ValueX = TSpoint2.Extent;
                                    _point2 = (Vector2)TSpoint2.ValueX;
                                    break;
                                }
                                commandCenter.WriteInfo("点无效。", false);
                                continue;
                            }
                            _point2 = (Vector2)TSpoint2.ValueX;
                            // A second point equal to the first switches to two-point mode. The
                            // command then continues at the 2P second-point prompt instead of
                            // asking for a third point.
                            if (_point2 == _point1)
                            {
                                curMethod = SetCurMethod(CreateMethods, 2);
                                _methodName = curMethod.Name;
                                next = "2PSecond";
                            }
                            break;
                        }
                        // Only the switch to 2P sets next here. Otherwise the third point is asked
                        // for.
                        if (next != null)
                        {
                            break;
                        }
                        // 三点
                        while (true)
                        {
                            var TS3 = SetCurStep(curMethod, 2);
                            inputer.InputSystem.DynamicInput.SetInputLengthAngle();
                            InputResult TSpoint3 = await inputer.Execute(TS3.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (TSpoint3.ValueX == null)
                            {
                                if (int.TryParse(TSpoint3.Option, out int tsThirdNumber))
                                {
                                    if (tsThirdNumber == 0)
                                    {
                                        commandCenter.WriteInfo("输入值无效", false);
                                        continue;
                                    }
                                    TSpoint3.ValueX = TSpoint3.Extent;
                                    _point3 = (Vector2)TSpoint3.ValueX;
                                    break;
                                }
                                commandCenter.WriteInfo("点无效。", false);
                                continue;
                            }
                            _point3 = (Vector2)TSpoint3.ValueX;
                            // Coincident points, or three points on one vertical or horizontal
                            // line, define no circle, so the command is cancelled. Setting temp11
                            // stops the 3P previews from drawing afterwards.
                            if (_point3 == _point2 || _point3 == _point1)
                            {
                                temp11 = true;
                                Cancel();
                                commandCenter.WriteInfo("圆不存在", false);
                                return;
                            }
                            else if (_point3.X == _point2.X && _point3.X == _point1.X)
                            {
                                // Reached when all three X values match, for example (2,0), (2,3)
                                // and (2,5).
                                temp11 = true;
                                Cancel();
                                commandCenter.WriteInfo("圆不存在", false);
                                return;
                            }
                            else if (_point3.Y == _point2.Y && _point3.Y == _point1.Y)
                            {
                                // Reached when all three Y values match, for example (0,1), (4,1)
                                // and (7,1).
                                temp11 = true;
                                Cancel();
                                commandCenter.WriteInfo("圆不存在", false);
                                return;
                            }
                            break;
                        }
                        // All other point sets go to Create, where GetCircleBy3P decides whether a
                        // circle exists.
                        next = "Create";
                        break;
                    case "T":
                        // 相切
                        // 第一个相切
                        curMethod = SetCurMethod(CreateMethods, 4);
                        _methodName = curMethod.Name;
                        var CTss1 = SetCurStep(curMethod, 0);
                        elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                        // Tangent objects are picked as elements. This first pick uses the element
                        // inputer made at the start of ExecCreate.
                        InputResult result2 = await elementInputerOnce.Execute(CTss1.Options);
                        if (elementInputerOnce.isCancelled)
                        {
                            Cancel();
                            return;
                        }
                        // An empty pick repeats the whole T state through next.
                        if (result2.ValueX == null)
                        {
                            inputer.WriteInfo($"*需要“切点”对象捕捉并且选择圆、圆弧或直线。", "", "");
                            next = "T";
                            break;
                        }
                        // Only lines are recorded as tangent objects. li1 is an instance field, so
                        // any lines from an earlier pass through this state are still in it.
                        if (result2.ValueX is LcLine)
                        {
                            li1.Add(result2.ValueX as LcLine);
                        }
                        else
                        {
                            commandCenter.WriteInfo("选取的点无效", false);
                            next = "T";
                            break;
                        }

                        // 第二个相切
                        while (true)
                        {
                            var CTss2 = SetCurStep(curMethod, 1);
                            // A new element inputer is made for each attempt at the second pick.
                            elementInputerOnce = new ElementInputerOnce(docEditor);
                            elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                            InputResult result4 = await elementInputerOnce.Execute(CTss2.Options);
                            if (elementInputerOnce.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (result4.ValueX == null)
                            {
                                inputer.WriteInfo("*需要“切点”对象捕捉并且选择圆、圆弧或直线。", "", "");
                            }
                            else if (result4.ValueX is LcLine)
                            {
                                // The second tangent line must be a different line from the first.
                                // Picking the same one again repeats the prompt.
                                if (result4.ValueX as LcLine != li1[0])
                                {
                                    li1.Add(result4.ValueX as LcLine);
                                    break;
                                }
                                commandCenter.WriteInfo("选取的点在同一直线上", false);
                            }
                            else
                            {
                                commandCenter.WriteInfo("选取的点无效", false);
                            }
                        }

                        // 两条直线平行时改为指定圆心
                        if (li1.Count == 2)
                        {
                            // The parallel check runs only when li1 holds exactly two lines. this.
                            // is needed because the local InputResult named result, declared in
                            // the CR case, is in scope across the whole switch block.
                            this.result = li1[0].Line.IsParallel(li1[1].Line);
                            if (this.result)
                            {
                                next = "TParallel";
                                break;
                            }
                        }

                        // 半径
                        InputResult result5;
                        // The radius prompt takes either a typed number or the first of two points
                        // whose distance gives the radius.
                        while (true)
                        {
                            var CTss3 = SetCurStep(curMethod, 2);
                            inputer.InputSystem.DynamicInput.SetInputCoordinate();
                            result5 = await inputer.Execute(CTss3.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            // A picked point leaves radius at 0, and the check after the loop uses
                            // that to ask for a second point.
                            if (result5.ValueX != null)
                            {
                                break;
                            }
                            // The integer check runs first, so only whole-number radii get
                            // through. Negative whole numbers pass this check and are rejected
                            // with zero below.
                            if (!int.TryParse(result5.Option, out _))
                            {
                                inputer.WriteInfo(" 需要数值距离或两点。", "", "");
                                continue;
                            }
                            // For a whole number double.TryParse also succeeds. The value is kept
                            // when it is above zero, and the prompt repeats otherwise.
                            if (double.TryParse(result5.Option, out double radiusInput))
                            {
                                if (radiusInput > 0)
                                {
                                    radius = radiusInput;
                                    break;
                                }
                                inputer.WriteInfo(" 值必须为正且非零。", "", "");
                            }
                        }

                        // When a number was typed, ValueX is null, so _point3 becomes null and
                        // DrawAuxLines draws no T guide.
                        _point3 = (Vector2)result5.ValueX;
                        // A nonzero radius here means a number was typed. Otherwise the radius
                        // comes from two picked points as half their distance.
                        if (radius != 0)
                        {
                            // GetCircleByT takes the two tangent lines and the radius and returns
                            // the center. The radius stays in the field for CreateCircleElement.
                            center = Circle2d.GetCircleByT(li1[0].Line, li1[1].Line, radius);
                            next = "Create";
                            break;
                        }

                        // 半径的第二点
                        while (true)
                        {
                            // Step 3 asks for the point that ends the radius measured from
                            // _point3. Meanwhile DrawAuxLines draws a line from _point3 to the
                            // cursor.
                            var CTss4 = SetCurStep(curMethod, 3);
                            inputer.InputSystem.DynamicInput.SetInputCoordinate();
                            InputResult result6 = await inputer.Execute(CTss4.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (result6.ValueX != null)
                            {
                                _point4 = (Vector2)result6.ValueX;
                                // Half the distance between the two picked points becomes the
                                // radius. For points (0,0) and (10,0) the radius is 5.
                                radius = _point3.DistanceTo(_point4) / 2;
                                center = Circle2d.GetCircleByT(li1[0].Line, li1[1].Line, radius);
                                break;
                            }
                            // A typed whole number here replaces the measured radius instead of
                            // giving a second point.
                            if (int.TryParse(result6.Option, out int distance))
                            {
                                if (distance == 0)
                                {
                                    inputer.WriteInfo(" 值必须为正且非零。", "", "");
                                    continue;
                                }
                                else if (distance < 0)
                                {
                                    // A negative distance is taken by magnitude, so -5 gives a
                                    // radius of 5.
                                    radius = Math.Abs(distance);
                                    center = Circle2d.GetCircleByT(li1[0].Line, li1[1].Line, radius);
                                    break;
                                }
                                else
                                {
                                    radius = distance;
                                    center = Circle2d.GetCircleByT(li1[0].Line, li1[1].Line, radius);
                                    break;
                                }
                            }
                            inputer.WriteInfo(" 需要数值距离或两点。", "", "");
                        }
                        // Each exit from the second-point loop has set radius and center before
                        // Create.
                        next = "Create";
                        break;
                    case "TParallel":
                        // 选取平行的两条线段，指定一点确定圆心
                        InputResult result8;
                        // The prompt repeats until a point is picked. Typed text and keywords are
                        // passed over with no message.
                        do
                        {
                            // Step 4 is the center prompt for parallel lines. During it DrawTemp
                            // previews a circle at the cursor, because this.result is true.
                            var CTss7 = SetCurStep(curMethod, 4);
                            inputer.InputSystem.DynamicInput.SetInputCoordinate();
                            result8 = await inputer.Execute(CTss7.Options, false);
                            if (inputer.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                        } while (result8.ValueX == null);
                        // A circle between two parallel lines touches both, so its radius is half
                        // the gap. Lines 10 apart give a radius of 5, measured from the first line
                        // to a point of the second.
                        radius = Line2d.DistanceTo(li1[0].Line.Start, li1[0].Line.End, li1[1].Line.Start) / 2;
                        _point5 = (Vector2)result8.ValueX;
                        // GetCircleByParallel takes the picked point and both lines and returns
                        // the center. The circle then uses the half-gap radius set above.
                        center = Circle2d.GetCircleByParallel(_point5, li1[0].Line, li1[1].Line);
                        next = "Create";
                        break;
                    case "TTT":
                        // 相切相切相切画圆
                        // 第一个相切
                        while (true)
                        {
                            // Index 5 is TTT. As in CR's center loop, it is set again on every
                            // pass.
                            curMethod = SetCurMethod(CreateMethods, 5);
                            _methodName = curMethod.Name;
                            var CTTTss5 = SetCurStep(curMethod, 0);
                            elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                            InputResult result9 = await elementInputerOnce.Execute(CTTTss5.Options);
                            if (elementInputerOnce.isCancelled)
                            {
                                Cancel();
                                return;
                            }

                            if (result9.ValueX == null)
                            {
                                // Keywords switch to another method, as at the CR center prompt.
                                if (result9.Option != null && result9.Option.ToUpper() == "2P")
                                {
                                    next = "2P";
                                    break;
                                }
                                if (result9.Option != null && result9.Option.ToUpper() == "3P")
                                {
                                    next = "3P";
                                    break;
                                }
                                if (result9.Option != null && result9.Option.ToUpper() == "T")
                                {
                                    next = "T";
                                    break;
                                }

                                // A typed point adds no tangent line, so the prompt repeats.
                                if (result9.Option != null)
                                {
                                    // InputUtils.ParsePoint separates typed coordinates from other
                                    // text, and the two get different messages. Both repeat the
                                    // prompt, and an empty entry repeats it with no message.
                                    var variable = InputUtils.ParsePoint(result9.Option);

                                    if (variable != null)
                                    {
                                        commandCenter.WriteInfo("选取的点无效", false);
                                        continue;
                                    }
                                    inputer.WriteInfo("点无效。", "", "");
                                }
                            }
                            else
                            {
                                // Only lines count as tangent objects. They are collected in li,
                                // which CreateCircleElement reads at indexes 0 to 2.
                                if (result9.ValueX is LcLine)
                                {
                                    li.Add(result9.ValueX as LcLine);
                                    break;
                                }
                                commandCenter.WriteInfo("选取的点无效", false);
                            }
                        }
                        if (next != null)
                        {
                            break;
                        }

                        // 第二个相切
                        while (true)
                        {
                            var CTTTss6 = SetCurStep(curMethod, 1);
                            // As in the T state, the second and third picks each use a new element
                            // inputer on every attempt.
                            elementInputerOnce = new ElementInputerOnce(docEditor);
                            elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                            InputResult result10 = await elementInputerOnce.Execute(CTTTss6.Options);
                            if (elementInputerOnce.isCancelled)
                            {
                                Cancel();
                                return;
                            }

                            if (result10.ValueX == null)
                            {
                                inputer.WriteInfo("二维点无效。", "", "");
                            }
                            else if (result10.ValueX is LcLine)
                            {
                                // The second line must differ from li[0], the first line recorded
                                // in li.
                                if (result10.ValueX as LcLine != li[0])
                                {
                                    li.Add(result10.ValueX as LcLine);
                                    break;
                                }
                                commandCenter.WriteInfo("选取的点在同一直线上", false);
                            }
                            else
                            {
                                commandCenter.WriteInfo("二维点无效。", false);
                            }
                        }

                        // 第三个相切
                        while (true)
                        {
                            var CTTTss7 = SetCurStep(curMethod, 2);
                            elementInputerOnce = new ElementInputerOnce(docEditor);
                            elementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                            InputResult result11 = await elementInputerOnce.Execute(CTTTss7.Options);
                            if (elementInputerOnce.isCancelled)
                            {
                                Cancel();
                                return;
                            }
                            if (result11.ValueX == null)
                            {
                                inputer.WriteInfo("二维点无效。", "", "");
                            }
                            else if (result11.ValueX is LcLine)
                            {
                                // The third tangent line must differ from both earlier lines.
                                if (result11.ValueX as LcLine != li[0] && result11.ValueX as LcLine != li[1])
                                {
                                    li.Add(result11.ValueX as LcLine);
                                    break;
                                }
                                commandCenter.WriteInfo("选取的点在同一直线上", false);
                            }
                            else
                            {
                                commandCenter.WriteInfo("选取的点无效", false);
                            }
                        }
                        // With three lines in li, the Create state solves the tangent circle.
                        next = "Create";
                        break;
                    case "Create":
                        // CreateCircleElement reads the fields this run filled, with the branch
                        // chosen by _methodName.
                        CreateCircleElement();
                        // Clearing the inputer makes InputP null in the preview methods, which
                        // ends any preview for this command.
                        inputer = null;
                        // EndCreating runs after the circle has been added and the point inputer
                        // cleared.
                        EndCreating();
                        break;
                    default: break;
                }
                state = next;
            }
        }

        //用到的变量
        private PointInputer inputer { get; set; }
        private ElementInputerOnce elementInputerOnce { get; set; }
        private List<LcLine> li = new List<LcLine>();
        private List<LcLine> li1 = new List<LcLine>();


        #endregion

        #region ====重写Action中方法====

        /// <summary>
        /// The base cancel runs first and then the command prompt is removed. Every state in
        /// ExecCreate calls this before it returns on a cancelled input.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Builds the circle from whatever the finished method collected. Which fields are read
        /// depends on _methodName.
        /// </summary>
        private void CreateCircleElement()
        {
            // Branches that solve a circle fill these two locals, and the AddCircle call after the
            // branches uses them.
            Vector2 circleCenter = new Vector2();
            double circleRadius = 0.0;
            // For a typed value, "D" means the value is a diameter: radius 10 with "D" gives a
            // circle of radius 5. Without "D" the value is the radius itself.
            if (_methodName == "CR")
            {
                // A nonzero radius means a whole number was typed at the CR radius prompt or at
                // the diameter prompt.
                if (radius != 0)
                {
                    if (_methodArg == "D")
                    {
                        circleCenter = cr_center;
                        circleRadius = radius / 2;
                    }
                    else
                    {
                        circleCenter = cr_center;
                        circleRadius = radius;
                    }
                    // The result is remembered, so after a circle of radius 5 a later space entry
                    // reuses 5.
                    last_radius = circleRadius;
                }
                else if (radius == 0)
                {
                    // A zero radius means a point was picked or a space chose to reuse
                    // last_radius.
                    if (last_radius == 0)
                    {
                        // The picked point lies on the rim, so the radius is its distance from the
                        // center. For center (0,0) and point (3,4) the radius is 5.
                        last_radius = _methodArg == "D" ? Vector2.Distance(cd_point, cr_center) / 2 : Vector2.Distance(cr_point, cr_center);
                        vportRt.ActiveElementSet.AddCircle(cr_center, last_radius);
                    }
                    else
                    {
                        // Reached by a space entry. last_radius is still set, and the same radius
                        // is used again.
                        vportRt.ActiveElementSet.AddCircle(cr_center, last_radius);
                    }
                }
            }
            else if (_methodName == "CD")
            {
                // At the CD prompt a typed number is a diameter, so 10 gives radius 5, which is
                // also remembered.
                if (radius != 0)
                {
                    circleCenter = cd_center;
                    circleRadius = radius / 2;
                    last_radius = radius / 2;
                }
                else if (last_radius == 0)
                {
                    // The picked point is the far end of a diameter through the center. For center
                    // (0,0) and point (6,8) the diameter is 10 and the radius is 5.
                    vportRt.ActiveElementSet.AddCircle(cd_center, Vector2.Distance(cd_point, cd_center) / 2);
                    last_radius = Vector2.Distance(cd_center, cd_point) / 2;
                }
                else
                {
                    // A space entry reuses last_radius as the radius, without halving.
                    vportRt.ActiveElementSet.AddCircle(cd_center, last_radius);
                }
            }
            else if (_methodName == "2P")
            {
                // The two points are the ends of a diameter. (0,0) and (6,8) give center (3,4) and
                // radius 5.
                circleCenter = (_point1 + _point2) / 2;
                circleRadius = Vector2.Distance(_point1, _point2) / 2;
                // As in the other branches that make a circle, the radius is remembered for a
                // later space entry.
                last_radius = circleRadius;
            }
            else if (_methodName == "3P")
            {
                // The circle is only kept when the three points are solvable. Otherwise
                // circleRadius stays 0 and nothing is added.
                if (Circle2d.GetCircleBy3P(_point1, _point2, _point3, out Vector2 center3P, out double radius3P))
                {
                    circleCenter = center3P;
                    circleRadius = radius3P;
                    last_radius = radius3P;
                }
            }
            else if (_methodName == "T")
            {
                // center and radius come from the T or TParallel state. T uses GetCircleByT with a
                // typed or measured radius, and TParallel uses GetCircleByParallel with half the
                // gap between the lines.
                circleCenter = center;
                circleRadius = radius;
                last_radius = radius;
            }
            else if (_methodName == "TTT")
            {
                // Each tangent line is rebuilt as a Line2d from its own start and end points
                // before the solver runs.
                LcLine first = li[0];
                LcLine second = li[1];
                LcLine third = li[2];
                Line2d line1 = new Line2d(first.Start, first.End);
                Line2d line2 = new Line2d(second.Start, second.End);
                Line2d line3 = new Line2d(third.Start, third.End);
                // Like 3P, a configuration with no tangent circle leaves circleRadius at 0 and
                // adds nothing.
                if (Circle2d.GetCircleByTTT(out Vector2 tttCenter, out double tttRadius, line1, line2, line3))
                {
                    circleCenter = tttCenter;
                    circleRadius = tttRadius;
                    last_radius = tttRadius;
                }
            }
            // Zero doubles as "nothing to add". Unsolvable 3P and TTT inputs leave it at 0, and so
            // do the CR and CD branches that already added their circle.
            if (circleRadius != 0)
            {
                vportRt.ActiveElementSet.AddCircle(circleCenter, circleRadius);
            }
        }

        /// <summary>
        /// Returns the first model-space line passing within 0.001 of the point, or null if no line
        /// does.
        /// </summary>
        private LcLine pointInLine(Vector2 point)
        {
            // ToList takes a snapshot of the model-space lines before they are tested. The first
            // line, in model-space order, that passes the 0.001 check is returned.
            foreach (var element in docRt.Document.ModelSpace.Elements.Where(e => e.Type == BuiltinElementType.Line).ToList())
            {
                LcLine line = element as LcLine;
                if (line.Line.IsPointOn(point, 0.001))
                {
                    return line;
                }
            }
            return null;
        }

        /// <summary>
        /// A copy moves the center through the matrix and keeps the radius unchanged.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            // The element is cast with as, so it must be an LcCircle.
            LcCircle circle = element as LcCircle;
            // If the matrix moves by (5,0), center (1,1) becomes (6,1) and the radius stays the
            // same.
            vportRt.ActiveElementSet.AddCircle(matrix.MultiplyPoint(circle.Center), circle.Radius);
        }

        /// <summary>
        /// Mirroring a circle only moves its center. The radius and shape are unchanged, so the
        /// mirror angle plays no part.
        /// </summary>
        public override void CreateMirrorElement(LcElement element, Matrix3 matrix, double mirrAngel)
        {
            LcCircle circle = element as LcCircle;
            // If the matrix mirrors about the Y axis, center (3,2) becomes (-3,2) with the same
            // radius.
            vportRt.ActiveElementSet.AddCircle(matrix.MultiplyPoint(circle.Center), circle.Radius);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            LcCircle circle = element as LcCircle;
            // Scaling about the base point moves the center and multiplies the radius. Factor 2
            // about the origin turns center (1,0) with radius 3 into center (2,0) with radius 6.
            Matrix3 matrix = Matrix3.GetScale(scaleFactor, basePoint);
            vportRt.ActiveElementSet.AddCircle(matrix.MultiplyPoint(circle.Center), circle.Radius * scaleFactor);
        }

        public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
        {
            LcCircle circle = element as LcCircle;
            // The matrix places only the center. The radius is scaled by scaleFactor alone, and
            // the matrix is not read for it.
            vportRt.ActiveElementSet.AddCircle(matrix3.MultiplyPoint(circle.Center), circle.Radius * scaleFactor);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            LcCircle circle = element as LcCircle;
            // The factor is the base-to-target distance over half the bounding-box width, which is
            // the radius. A distance of 20 with a width of 10 gives a factor of 4.
            double scale = Vector2.Distance(basePoint, scaleVector) / (circle.BoundingBox.Width / 2);
            // Matrix3.GetScale builds the transform from the base point, target point and bounding
            // box, and that transform moves the center. The radius uses the factor computed above.
            Matrix3 matrix = Matrix3.GetScale(basePoint, scaleVector, circle.BoundingBox);
            vportRt.ActiveElementSet.AddCircle(matrix.MultiplyPoint(circle.Center), circle.Radius * scale);
        }
        #endregion

        #region ====绘制辅助线====

        /// <summary>
        /// Guide lines for the running command: a line from the last recorded point to the cursor,
        /// with a length gauge, and for 2P and 3P an angle gauge as well.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            // Null whenever no point input is running, for example after creation.
            Vector2 point2 = inputer?.InputP;

            switch (_methodName)
            {

                case "CR":
                    if (cr_center == null) { return; }
                    Vector2 end_point = point2;
                    // Nothing is drawn while the cursor sits exactly on the center, because a
                    // zero-length line would be drawn.
                    if (cr_center == end_point) { return; }
                    canvas.DrawLine(AuxOrangePaint, cr_center, end_point);
                    // The gauge offset is divided by the viewport scale so it stays the same size
                    // on screen at any zoom.
                    DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, cr_center, end_point);
                    // Only CR and CD clear ElementAction.AuxiliaryArc2D after drawing. The other
                    // cases leave it as it is.
                    ElementAction.AuxiliaryArc2D = null;
                    break;
                case "CD":
                    if (cd_center == null) { return; }
                    Vector2 end_point1 = point2;
                    if (cd_center == end_point1) { return; }
                    canvas.DrawLine(AuxOrangePaint, cd_center, end_point1);
                    // The gauge is shifted to span a diameter centered on the center. For center
                    // (0,0) and cursor (4,0) it runs from (-2,0) to (2,0), the same length as the
                    // cursor distance.
                    DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, 3 * cd_center / 2 - end_point1 / 2, (cd_center + end_point1) / 2);
                    ElementAction.AuxiliaryArc2D = null;
                    break;
                case "2P":
                    if (_point1 == null) { return; }
                    Vector2 end_point2 = point2;
                    Vector2 first_point1 = _point1;
                    if (first_point1 == end_point2) { return; }
                    canvas.DrawLine(AuxOrangePaint, first_point1, end_point2);
                    DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, first_point1, end_point2);
                    // 2P also draws an angle gauge between the first point and the cursor.
                    DrawingGauxiliaryAngle(canvas, first_point1, end_point2);
                    break;
                case "3P":
                    if (temp11)
                    {
                        break;
                    }
                    if (_point1 == null) { return; }
                    Vector2 end_point3 = point2;
                    Vector2 first_point2 = _point1;
                    // Before the second point exists, the guide runs from the first point. After
                    // that it runs from the second point.
                    if (_point2 == null)
                    {
                        if (first_point2 == end_point3) { return; }
                        canvas.DrawLine(AuxOrangePaint, first_point2, end_point3);
                        DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, first_point2, end_point3);
                        DrawingGauxiliaryAngle(canvas, first_point2, end_point3);
                        break;
                    }
                    Vector2 two_point1 = _point2;

                    if (two_point1 == end_point3) { return; }
                    canvas.DrawLine(AuxOrangePaint, two_point1, end_point3);
                    DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, two_point1, end_point3);
                    DrawingGauxiliaryAngle(canvas, two_point1, end_point3);

                    break;
                case "T":
                    // T guides from _point3, the first point of a measured radius. A typed radius
                    // leaves it null, and nothing is drawn.
                    if (_point3 == null) { return; }
                    Vector2 end_point5 = point2;
                    Vector2 first_point4 = _point3;

                    if (first_point4 == end_point5) { return; }
                    canvas.DrawLine(AuxOrangePaint, first_point4, end_point5);
                    break;

                default:
                    break;

            }
        }

        #endregion

        #region ====绘制临时图形====

        /// <summary>
        /// Preview circles for the running command, drawn with the auxiliary pen from the recorded
        /// points and the cursor.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            Vector2 point2 = inputer?.InputP;
            Vector2 end_point = point2;
            // GetAuxDrawPen supplies the pen for every preview circle in this method.
            LcPaint pen = GetAuxDrawPen();
            switch (_methodName)
            {
                case "CR":
                    // Without D the cursor distance from the center is the preview radius, so a
                    // cursor at (3,4) from center (0,0) previews radius 5.
                    if (_methodArg != "D")
                    {
                        if (cr_center == null) { return; }
                        Vector2 end_point1 = point2;
                        if (cr_center == end_point1) { return; }
                        canvas.DrawArc(pen, cr_center, cr_center.DistanceTo(end_point1), 0, Math.PI * 2, false);
                    }
                    else
                    {
                        if (cr_center == null) { return; }
                        Vector2 end_point2 = point2;
                        if (cr_center == end_point2) { return; }
                        // With "D" the cursor distance is a diameter, so the preview radius is
                        // half of it.
                        canvas.DrawArc(pen, cr_center, cr_center.DistanceTo(end_point2) / 2, 0, Math.PI * 2, false);
                    }
                    break;
                case "CD":
                    if (cd_center == null) { return; }
                    Vector2 end_point3 = point2;
                    if (cd_center == end_point3) { return; }
                    // CD previews half the cursor distance, because the cursor marks the far end
                    // of a diameter.
                    canvas.DrawArc(pen, cd_center, cd_center.DistanceTo(end_point3) / 2, 0, Math.PI * 2, false);
                    break;
                case "2P":
                    if (_point1 == null) { return; }
                    Vector2 end_point4 = point2;
                    Vector2 first_point1 = _point1;
                    if (first_point1 == end_point4) { return; }
                    // 计算圆心坐标的X和Y分量  
                    double centerX = (first_point1.X + end_point4.X) / 2;
                    // Together with centerX this gives the midpoint: (0,0) and a cursor at (6,8)
                    // give center (3,4) and radius 5.
                    double centerY = (first_point1.Y + end_point4.Y) / 2;

                    // 计算半径  
                    double radius = first_point1.DistanceTo(end_point4) / 2;
                    // The local radius declared above shadows the radius field for the rest of the
                    // switch block, which is why the T case writes this.radius.
                    canvas.DrawArc(pen, new Vector2(centerX, centerY), radius, 0, Math.PI * 2, false);
                    break;
                case "3P":
                    if (temp11) { break; }
                    if (_point1 == null) { return; }
                    Vector2 end_point5 = point2;
                    Vector2 first_point2 = _point1;

                    // With only the first point known nothing is drawn here, apart from the early
                    // return when the cursor is on that point.
                    if (_point2 == null)
                    {
                        if (first_point2 == end_point5) { return; }
                    }
                    else
                    {
                        Vector2 two_point = _point2;
                        if (two_point == end_point5) { return; }
                        // When the second point equals the first, a straight guide is drawn as
                        // well, because only two distinct points are known.
                        if (two_point == first_point2)
                        {
                            canvas.DrawLine(AuxOrangePaint, first_point2, end_point5);
                            DrawingGauxiliaryLine(canvas, 40 / vportRt.Viewport.Scale, first_point2, end_point5);
                            DrawingGauxiliaryAngle(canvas, first_point2, end_point5);
                        }
                        // Solves the circle through the first point, the second point and the
                        // cursor.
                        Circle2d.GetCircleBy3P(first_point2, two_point, end_point5, out Vector2 centerP, out double radius3);

                        // The solved center and radius are drawn even if the three points have no
                        // circle.
                        canvas.DrawArc(pen, new Vector2((float)centerP?.X, (float)centerP?.Y), (float)radius3, 0, Math.PI * 2, false);
                    }
                    break;
                case "T":
                    // this.result is true when the T state found the two tangent lines parallel.
                    // The preview then follows the cursor as its center.
                    if (result)
                    {
                        Vector2 endpoint = end_point;
                        // Writes the radius field as the distance from the first line to the start
                        // of the second. The TParallel state sets radius again after its point is
                        // picked, before Create.
                        this.radius = Line2d.DistanceTo(li1[0].Line.Start, li1[0].Line.End, li1[1].Line.Start);
                        canvas.DrawArc(pen, endpoint, this.radius, 0, Math.PI * 2, false);
                    }
                    else
                    {
                        if (_point3 == null) { return; }
                        break;
                    }
                    break;
                default:
                    break;

            }

        }
        #endregion

        #region ====双击编辑====

        /// <summary>
        /// Property panel entries for a circle, in display order. Each getter reads the element
        /// passed in, and each setter writes through SetProps with the center key or the radius
        /// key.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>()
            {
                new PropertyObserver(){ Name = "CenterX", DisplayName = "圆心 X 坐标",
                    Getter = (LcElement ele) => {
                        // Values are rounded to 4 decimals for display only; the stored geometry
                        // is not rounded.
                        return Math.Round(((LcCircle)ele).Center.X, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        double x = Convert.ToDouble(value);//编辑的数据x
                        Vector2 center = new Vector2(x, c.Center.Y);
                        // Editing one coordinate keeps the other, so only X moves here. The same
                        // key is used when the center grip is dragged.
                        c.SetProps((LcCircle.PN_Center, center));
                    }
                },
                new PropertyObserver(){ Name = "CenterY", DisplayName = "圆心 Y 坐标",
                    Getter = (LcElement ele) => {
                        return Math.Round(((LcCircle)ele).Center.Y, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        double y = Convert.ToDouble(value);
                        Vector2 center = new Vector2(c.Center.X, y);
                        c.SetProps((LcCircle.PN_Center, center));
                    }
                },
                new PropertyObserver(){ Name = "Radius", DisplayName = "半径",
                    Getter = (LcElement ele) => {
                        return Math.Round(((LcCircle)ele).Radius, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        double r = Convert.ToDouble(value);
                        // The value is passed to SetProps as entered. This setter does not check
                        // its sign.
                        c.SetProps((LcCircle.PN_Radius, r));
                    }
                },
                new PropertyObserver(){ Name = "Diameter", DisplayName = "直径",
                    Getter = (LcElement ele) => {
                        // For radius 5 the panel shows 10.
                        return Math.Round(((LcCircle)ele).Radius * 2, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        // The diameter is halved before it is stored as a radius, so 10 gives a
                        // radius of 5.
                        double r = Convert.ToDouble(value) / 2;
                        c.SetProps((LcCircle.PN_Radius, r));
                    }
                },
                new PropertyObserver(){ Name = "Circumference", DisplayName = "周长",
                    Getter = (LcElement ele) => {
                        // For radius 5 the panel shows 31.4159.
                        return Math.Round(((LcCircle)ele).Radius * 2 * Math.PI, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        // The radius is the circumference over 2π, so 31.4159 gives about 5.
                        double r = Convert.ToDouble(value) / 2 / Math.PI;
                        c.SetProps((LcCircle.PN_Radius, r));
                    }
                },
                new PropertyObserver(){ Name = "Area", DisplayName = "面积",
                    Getter = (LcElement ele) => {
                        // For radius 5 the panel shows 78.5398.
                        return Math.Round(Math.Pow(((LcCircle)ele).Radius, 2) * Math.PI, 4);
                    },
                    Setter = (LcElement ele, object value) => {
                        LcCircle c = (LcCircle)ele;
                        // The radius is the square root of area over π, so 78.5398 gives about 5.
                        double r = Math.Sqrt(Convert.ToDouble(value) / Math.PI);
                        c.SetProps((LcCircle.PN_Radius, r));
                    }
                },
                new PropertyObserver(){ Name = "NormalX", DisplayName = "法向 X 坐标",
                    Getter = (LcElement ele) => {
                        // Circles here always lie in the XY plane, so the normal is fixed at
                        // (0,0,1). These entries have no setter.
                        return 0;
                    }
                },
                new PropertyObserver(){ Name = "NormalY", DisplayName = "法向 Y 坐标",
                    Getter = (LcElement ele) => {
                        return 0;
                    }
                },
                new PropertyObserver(){ Name = "NormalZ", DisplayName = "法向 Z 坐标",
                    Getter = (LcElement ele) => {
                        return 1;
                    }
                }
            };
        }

        #endregion

        #region ====控制夹点====

        /// <summary>
        /// Returns five grips: the center, which moves the circle, and four quadrant points, which
        /// resize it.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // A direct cast, so the element must be an LcCircle.
            LcCircle circle = (LcCircle)element;
            List<ControlGrip> grips = new List<ControlGrip>();

            ControlGrip gripMid = new ControlGrip()
            {
                Element = circle,

                    Name = "Center", //控制夹点位于中心，编辑后作为移动元素
                Position =circle.Center
            };
            grips.Add(gripMid);

            // For center (0,0) and radius 5, the rim grips sit at (-5,0), (0,5), (5,0) and (0,-5),
            // added in the order left, top, right, bottom.
            ControlGrip gripLeft = new ControlGrip()  //夹点的位置计算
            {
                Element = circle,
                Name = "Left",
                Position = new Vector2(circle.Center.X - circle.Radius, circle.Center.Y)
            };
            grips.Add(gripLeft);

            ControlGrip gripTop = new ControlGrip()
            {
                Element = circle,
                Name = "Top",
                Position = new Vector2(circle.Center.X, circle.Center.Y + circle.Radius)
            };
            grips.Add(gripTop);

            ControlGrip gripRight = new ControlGrip()
            {
                Element = circle,
                Name = "Right",
                Position = new Vector2(circle.Center.X + circle.Radius, circle.Center.Y)
            };
            grips.Add(gripRight);

            ControlGrip gripBottom = new ControlGrip()
            {
                Element = circle,
                Name = "Bottom",
                Position = new Vector2(circle.Center.X, circle.Center.Y - circle.Radius)
            };
            grips.Add(gripBottom);

            // Circles inside a group are marked selected and graphically dirty so that they redraw
            // with their grips.
            if (element.Parent is LcGroup)
            {
                LcCircle c = (LcCircle)element;
                c.IsSelected = true;
                c.IsSelectChange = true;
                c.DirtyType =  DirtyType.UpdateRenderData;
            }
            // The center grip comes first in the returned array.
            return grips.ToArray();
        }

        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Nothing is drawn until SetDragGrip has stored a circle.
            if (_circle == null) { return; }
            LcCircle circle = _circle;
            Vector2 center = circle.Center;
            double radius = circle.Radius;
            // Drawing goes through the inverse of the current UCS, or an identity matrix when
            // there is no UCS.
            Matrix3 matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            // Unlike the release in SetDragGrip, this preview uses the raw cursor position without
            // snapping.
            if (_gripName == "Center")       //拖拽自己这个夹点时，改变自己位置
            {
                // Moving the center keeps the stored radius, so the preview is the same circle
                // shifted to the cursor.
                center = _position;
            }
            else //拖拽其它的夹点时，只改变自己的大小
            {
                // Every rim grip resizes in the same way: the new radius is the distance from the
                // unchanged center to the cursor.
                radius = Vector2.Distance(_circle.Center, _position);
            }

            // The preview uses the circle's own draw pen and is drawn through the UCS matrix.
            canvas.DrawArc(GetDrawPen(_circle, true), center, radius, 0, Math.PI * 2, false, matrix);
        }

        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            LcCircle cir = (LcCircle)element;
            // The circle is stored on every call, including the final one.
            _circle = cir;
            // While the drag is in progress only the grip and position are stored for
            // DrawDragGrip. The element itself changes only when isEnd is true.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }

            // The drop point starts as the cursor position.
            Vector2 endPoint = position;

            // On release, an active snap point replaces the raw cursor position.
            if (vportRt.SnapRt?.Current != null)
            {
                endPoint = vportRt.SnapRt.Current.SnapPoint;
            }

            if (grip.Name == "Center")      //拖拽自己这个夹点时，改变自己位置
            {
                // A center grip dropped at (4,2) moves the center to (4,2) and keeps the radius.
                cir.SetProps((LcCircle.PN_Center, endPoint));
            }
            else //拖拽其它的夹点时，只改变自己的大小
            {
                // The radius is measured from the current center, so dropping a rim grip on the
                // center would give radius 0.
                double r = Vector2.Distance(cir.Center, endPoint);
                // For center (0,0) and a drop at (3,4), the new radius is 5.
                cir.SetProps((LcCircle.PN_Radius, r));
            }
        }

        #endregion

    }

}
