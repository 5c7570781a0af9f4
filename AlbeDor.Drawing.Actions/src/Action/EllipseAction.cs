/*
 * Runs an interactive command that builds ellipses and elliptical arcs from picked points, typed
 * values and keywords. It also serves the editor's element-level operations on existing ellipses:
 * transformed copies, mirrors, scaling, grip editing and property panels. ExecCreate moves through
 * the prompt steps of three create methods with goto jumps. It stores picked points in _p0 to _p4
 * and typed numbers in length and the angle fields, while DrawTemp and DrawAuxLines read those
 * same fields and the live cursor to draw a preview. When a path completes, Create calls
 * CreateEllipse, which derives center, rotation, radii and arc angles according to _methodName and
 * adds the result to the active element set; Cancel and Clear then reset. Grip edits run in two
 * phases: SetDragGrip caches the start state for DrawDragGrip's preview and writes one property
 * when the drag ends.
 */
using System;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Drawing;
using AlbeDor.Runtime;
using ThreeJs4Net;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// Acts both as the running ellipse command, when built with a document editor, and as the
    /// registered per-type action that the document calls for existing ellipse elements.
    /// </summary>
    public class EllipseAction : Curve2dAction
    {
        /// <summary>
        /// Three create methods, looked up by Name: "C" starts from the center, "" starts from the
        /// two axis endpoints, and "A" builds an arc. ExecCreate selects a step by its index
        /// through SetCurStep, so an index always refers to this array and not to the order of the
        /// prompts. For example, the arc method's center branch prompts steps 0, 5, 6, 2, 3 and 4,
        /// while its endpoint branch prompts steps 0, 1, 2, 3 and 4.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]{
            new LcCreateMethod{
                Name="C",
                Description="指定中心点创建椭圆",
                Steps=new LcCreateStep[]{
                    new LcCreateStep(){ Name="Step0",Options="指定椭圆中心点: "},
                    new LcCreateStep(){ Name="Step1",Options="指定轴的端点: "},
                    new LcCreateStep(){ Name="Step2",Options="指定另一个半轴长度或 [旋转（R）]: "},
                    new LcCreateStep(){ Name="Step3",Options="指定绕长轴旋转的角度: "},

                }
            },
            new LcCreateMethod{
                Name="",
                Description="指定轴，端点创建椭圆",
                Steps=new LcCreateStep[]{
                    new LcCreateStep(){ Name="Step0",Options="指定轴的端点或[圆弧(A) 中心点(C)]: "},
                    new LcCreateStep(){ Name="Step1",Options="指定轴另一个端点: "},
                    new LcCreateStep(){ Name="Step2",Options="指定另一个半轴长度或 [旋转（R）]: "},
                    new LcCreateStep(){ Name="Step3",Options="指定绕长轴旋转的角度: "},

                }
            },
            new LcCreateMethod{
                Name="A",
                Description="椭圆弧",
                Steps=new LcCreateStep[]{
                    new LcCreateStep(){ Name="Step0",Options="指定轴的端点或 [中心点（C）]: "},
                    new LcCreateStep(){ Name="Step1",Options="指定轴的另一个端点: "},
                    new LcCreateStep(){ Name="Step2",Options="指定另一个半轴长度或 [旋转（R）]: "},
                    new LcCreateStep(){ Name="Step3",Options="指定起点角度或 [参数（P）]: "},
                    new LcCreateStep(){ Name="Step4",Options="指定端点角度或 [参数(P) 夹角(I)]: "},
                    new LcCreateStep(){ Name="Step5",Options="指定椭圆中心点: "},
                    new LcCreateStep(){ Name="Step6",Options="指定轴的端点: "},
                    new LcCreateStep(){ Name="Step7",Options="指定绕长轴旋转的角度: "},
                    new LcCreateStep(){ Name="Step8",Options="指定圆弧的夹角: "},
                }
            }
        };

        /// <summary>
        /// Builds the shared instance through the private constructor and registers it for
        /// BuiltinElementType.Ellipse. From then on, grip, property, mirror and transform requests
        /// for ellipse elements reach this class. The new modifier hides the base class's static
        /// Initilize.
        /// </summary>
        internal static new void Initilize()
        {
            // Kept in Actions.ElementActions as well, so other code can reach the same instance
            // that the document registers.
            Actions.ElementActions.Ellipse = new EllipseAction();
            LcDocument.ElementActions.Add(BuiltinElementType.Ellipse, Actions.ElementActions.Ellipse);
        }

        /// <summary>
        /// Replaced by GetControlGrips with the element whose grips were requested. DrawDragGrip
        /// reads its StartAngle, EndAngle and IsClockwise, so grips must be fetched before a drag
        /// preview draws.
        /// </summary>
        private LcEllipse ellipse = new LcEllipse();

        /// <summary>
        /// Selects the branch that CreateEllipse, DrawTemp and DrawAuxLines run: "C", "" or "A". It
        /// is set again each time the prompt flow enters a method's first step, so a keyword switch
        /// between methods also switches the geometry.
        /// </summary>
        private string _methodName;

        /// <summary>
        /// Used only by Initilize, to make the registration instance that has no document editor.
        /// </summary>
        private EllipseAction() : base() { }
        /// <summary>
        /// Makes an instance bound to an editor, which is what ExecCreate's prompts and the active
        /// element set need.
        /// </summary>
        public EllipseAction(IDocumentEditor docEditor) : base(docEditor) { }
        /// <summary>
        /// Created fresh on each ExecCreate run. The preview methods reach InputP through ?. and
        /// return at the _p0 null check before they use it.
        /// </summary>
        private PointInputer inputer { get; set; }


        /// <summary>
        /// Property numbers that are paired with a value and passed to LcEllipse.SetProps. Grip
        /// releases and the property panel setters use them to change one field of the element at a
        /// time.
        /// </summary>
        public const int PN_Center = 10120;
        public const int PN_RadiusX = 10121;
        public const int PN_RadiusY = 10122;
        public const int PN_Rotation = 10123;
        public const int PN_StartAngle = 10124;
        public const int PN_EndAngle = 10125;
        public const int PN_IsClockwise = 10126;

        /// <summary>
        /// Set to "C" only when the arc method's first prompt receives the C keyword. CreateEllipse
        /// and DrawTemp then take _p0 as the center and |_p1 − _p0| as the first half-axis, instead
        /// of the midpoint and half the distance.
        /// </summary>
        private string _currMethod;
        /// <summary>
        /// Set to "R" when the user answers the second half-axis prompt with the rotation keyword.
        /// The second half-axis is then derived as the first half-axis times the absolute cosine of
        /// the angle toward _p2.
        /// </summary>
        private string tempmethod;
        /// <summary>
        /// The second half-axis typed as an integer. When it is nonzero it replaces the distance to
        /// _p2, and CreateEllipse also skips its axis-swap step.
        /// </summary>
        private double length;
        private double rotationAngle;
        /// <summary>
        /// Start angle typed in degrees. temstartangleArg is "A" when it was typed, which tells
        /// CreateEllipse and DrawTemp to use this value instead of the point _p3.
        /// </summary>
        private double temstartangle;
        private string temstartangleArg;
        /// <summary>
        /// "A" when the end angle was typed in degrees into temendangle, instead of being picked as
        /// _p4.
        /// </summary>
        private string temendangleArg;
        private double temendangle;
        /// <summary>
        /// Included angle typed in degrees at step 8. includedangleArg "I" marks that the end angle
        /// is computed as start plus this span.
        /// </summary>
        private double includedAngle;
        private string includedangleArg;
        /// <summary>
        /// A static switch that DrawTemp checks before it draws the arc preview, once a start angle
        /// is known.
        /// </summary>
        public static bool isTrue = true;

        /// <summary>
        /// Resolves a method by exact Name. Null or an unknown name falls back to CreateMethods[0],
        /// the center method. An empty string matches the second entry, so a call with no arguments
        /// selects the axis-endpoint method. Example: args null gives method "", which resolves to
        /// CreateMethods[1].
        /// </summary>
        private LcCreateMethod GetMethod(string method)
        {
            if (method == null) return CreateMethods[0];
            var m = CreateMethods.FirstOrDefault(m => m.Name == method);
            if (m == null) return CreateMethods[0];
            else return m;
        }
        /// <summary>
        /// Prompts the user step by step with a goto state machine. args[0] chooses the entry
        /// point: "" enters at AOption and "A" at A; "C" or any unknown name falls through to
        /// COption, because GetMethod returns the center method for it. Every prompt jumps to
        /// ErrEnd when the input is cancelled or returns null. Each successful end calls Create and
        /// returns, so ErrEnd runs only on cancellation.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {

            // Awaited first, so the base action is in its creating state before any prompt
            // appears.
            await StartCreating();

            // Stays empty when no argument is given; GetMethod then matches the axis-endpoint
            // method.
            string method = "";
            if (args != null && args.Length > 0)
            {
                method = args[0];
            }

            LcCreateMethod curMethod = GetMethod(method);
            _methodName = curMethod.Name;
            // A new inputer for each run, so no input state carries over from an earlier command.
            inputer = new PointInputer(docEditor);


            if (_methodName == null)
            {
                CancelCreate();
                return;
            }
            else if (curMethod.Name == "")
            {
                goto AOption;
            }
            else if (curMethod.Name == "A")
            {
                goto A;
            }

        // Entry of the center method. SetCurMethod and SetCurStep register step 0 as the current
        // prompt. The method is then resolved again by name so that _methodName becomes "C", even
        // when this label is reached by a keyword from another method.
        COption: curMethod = SetCurMethod(CreateMethods, 0);
            LcCreateStep createStep = SetCurStep(curMethod);
            curMethod = GetMethod("C");
            _methodName = curMethod.Name;
            // Puts dynamic input into coordinate mode, because this step expects a point.
            inputer.InputSystem.DynamicInput.SetInputCoordinate();
            InputResult result = await inputer.Execute(createStep.Options, false);
            // Declared once at method scope, so that labels reached by jumps from anywhere in the
            // method can assign and reuse them.
            LcCreateStep createStepP1;
            InputResult resultStep;

            LcCreateStep createStepP1R;
            InputResult resultStepR;

            LcCreateStep createStepP1R1;
            InputResult resultStepR1;

            LcCreateStep createStepTS;
            InputResult resultStepTS;
            LcCreateStep createStepTE;
            InputResult resultStepTE;
            LcCreateStep createStepIA;
            InputResult resultStepIA;
            // A cancelled first prompt ends the command.
            if (inputer.isCancelled || result == null)
            {
                goto ErrEnd;
            }
            // A null ValueX means no point was picked and the answer came in as text in Option.
            if (result.ValueX == null)
            {
                if (result.Option != null)
                {

                    // A text answer that parses as an integer counts as a point only when the
                    // inputer also supplies Extent, which is then used as the point. Text that
                    // does not parse as an integer, including decimals such as "2.5", shows the
                    // invalid-point message and asks again.
                    if (int.TryParse(result.Option, out int num))
                    {
                        if (result.Extent != null)
                        {
                            result.ValueX = result.Extent;
                            _p0 = (Vector2)result.ValueX;
                            // 点输入完成
                        }
                        else { goto COption; }

                    }
                    else
                    {
                        inputer.WriteInfo("点无效！", "", "");
                        goto COption;
                    }
                }
                else { goto COption; }
            }
            else
            {
                // A picked point becomes the center.
                _p0 = (Vector2)result.ValueX;
                // 点输入完成
            }

        // Step 1 asks for the end of the first axis, measured from the center. Length-and-angle
        // input mode lets the point be given relative to _p0.
        RaiusC: createStepP1 = SetCurStep(curMethod, 1);

            inputer.InputSystem.DynamicInput.SetInputLengthAngle();
            resultStep = await inputer.Execute(createStepP1.Options, false);
            if (inputer.isCancelled || resultStep == null) { goto ErrEnd; }

            //如果鼠标点击，此时ValueX取的是点
            if (resultStep.ValueX == null)
            {
                // Same rule as the center prompt: an integer answer is taken only together with
                // Extent; without Extent the step asks again.
                if (int.TryParse(resultStep.Option, out int num))
                {
                    if (resultStep.Extent != null)
                    {
                        resultStep.ValueX = resultStep.Extent;
                        _p1 = (Vector2)resultStep.ValueX;
                        // 点输入完成
                        goto RaiusC1;
                    }
                    else { goto RaiusC; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto RaiusC;
                }
            }
            else
            {
                // The axis endpoint is fixed, and the flow moves on to the second half-axis.
                _p1 = (Vector2)resultStep.ValueX;
                goto RaiusC1;
            }

        // 点输入完成
        RaiusC1: createStepP1R = SetCurStep(curMethod, 2);

            // Step 2 accepts a distance, a point or the R keyword, so the input mode switches to
            // length.
            inputer.InputSystem.DynamicInput.SetInputLength();
            resultStepR = await inputer.Execute(createStepP1R.Options, false);
            if (inputer.isCancelled || resultStepR == null) { goto ErrEnd; }

            if (resultStepR.ValueX == null)
            {
                // The keyword is compared case-insensitively, so "r" also selects rotation. It is
                // tested before the number parse, because "R" is not an integer.
                if (resultStepR.Option.ToUpper() == "R")
                {
                    tempmethod = "R";
                    goto RadiusR;
                }
                else if (int.TryParse(resultStepR.Option, out int Num))
                {
                    // Only whole numbers are accepted. Zero or a negative value shows a message
                    // and asks step 2 again, so a stored length is always positive.
                    length = Num;
                    if (length <= 0)
                    {
                        inputer.WriteInfo("值必须为 正且非零", "", "");
                        goto RaiusC1;
                    }
                    // With a typed length the ellipse is complete. CreateEllipse uses length as
                    // the second half-axis, and _p2 stays null.
                    Create();
                    return;
                }
                else
                {
                    inputer.WriteInfo("需要数值距离、第二点或选项关键。", "", "");
                    goto RaiusC1;
                }
            }
            else
            {
                // A picked point finishes the ellipse; CreateEllipse measures its distance from
                // the center.
                _p2 = (Vector2)resultStepR.ValueX;
                Create();
                return;
            }

        // Step 3 asks for the rotation around the major axis. CreateEllipse takes the direction
        // from the center to _p2 for the cosine, so the answer must be a point.
        RadiusR: createStepP1R1 = SetCurStep(curMethod, 3);
            inputer.InputSystem.DynamicInput.SetInputAngle();
            resultStepR1 = await inputer.Execute(createStepP1R1.Options, false);
            if (inputer.isCancelled || resultStepR1 == null) { goto ErrEnd; }

            if (resultStepR1.ValueX == null)
            {
                // An integer with Extent is used as the point _p2. An integer without Extent jumps
                // to the axis-endpoint method.
                if (int.TryParse(resultStepR1.Option, out int num))
                {
                    if (resultStepR1.Extent != null)
                    {
                        resultStepR1.ValueX = resultStepR1.Extent;
                        _p2 = (Vector2)resultStepR1.ValueX;
                        Create();
                        return;
                        // 点输入完成
                    }
                    else { goto AOption; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto RadiusR;
                }
            }
            else
            {
                // The rotation point completes the ellipse. tempmethod is already "R", so
                // CreateEllipse uses the cosine rule.
                _p2 = (Vector2)resultStepR1.ValueX;
                Create();
                return;
            }

        // Entry of the axis-endpoint method, step 0 of CreateMethods[1]. _methodName is reset to
        // "" so the previews and CreateEllipse use the midpoint of the two endpoints as the
        // center.
        AOption: curMethod = SetCurMethod(CreateMethods, 1);
            createStep = SetCurStep(curMethod);
            curMethod = GetMethod("");
            _methodName = curMethod.Name;

            inputer.InputSystem.DynamicInput.SetInputCoordinate();
            result = await inputer.Execute(createStep.Options, false);
            if (inputer.isCancelled || result == null)
            {
                goto ErrEnd;
            }
            if (result.ValueX == null)
            {
                // This step's prompt also offers the C and A keywords. An integer answer is still
                // tried first as a point, and any other text shows the invalid-point message.
                if (int.TryParse(result.Option, out int num))
                {
                    if (result.Extent != null)
                    {
                        result.ValueX = result.Extent;
                        _p0 = (Vector2)result.ValueX;
                        // 点输入完成
                    }
                    else
                    {
                        // A number without Extent re-prompts for the first endpoint.
                        goto AOption;
                    }

                }
                else if (result.Option.ToUpper() == "C")
                {
                    // Switching to the center method drops nothing, because COption assigns _p0
                    // again.
                    goto COption;
                }
                else if (result.Option.ToUpper() == "A")
                {
                    goto A;
                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto AOption;
                }
            }
            else
            {
                _p0 = (Vector2)result.ValueX;
                // 点输入完成
            }
        // Step 1 asks for the second endpoint of the same axis; the midpoint of _p0 and _p1
        // becomes the center.
        AP1: createStepP1 = SetCurStep(curMethod, 1);

            inputer.InputSystem.DynamicInput.SetInputLengthAngle();
            resultStep = await inputer.Execute(createStepP1.Options, false);
            if (inputer.isCancelled || resultStep == null) { goto ErrEnd; }

            //如果鼠标点击，此时ValueX取的是点
            if (resultStep.ValueX == null)
            {
                // Unlike the center method, an integer without Extent here shows the invalid-point
                // message before it asks again.
                if (int.TryParse(resultStep.Option, out int num))
                {
                    if (resultStep.Extent != null)
                    {
                        resultStep.ValueX = resultStep.Extent;
                        _p1 = (Vector2)resultStep.ValueX;
                        // 点输入完成
                        goto AP1R;
                    }
                    else
                    {
                        inputer.WriteInfo("点无效！", "", "");
                        goto AP1;
                    }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto AP1;
                }
            }
            else
            {
                _p1 = (Vector2)resultStep.ValueX;
                goto AP1R;
            }
        // 点输入完成
        AP1R: createStepP1R = SetCurStep(curMethod, 2);
            // The same second half-axis step as in the center method: a distance, a point or R.
            // The half-axis is measured from the midpoint.
            inputer.InputSystem.DynamicInput.SetInputLength();
            resultStepR = await inputer.Execute(createStepP1R.Options, false);
            if (inputer.isCancelled || resultStepR == null) { goto ErrEnd; }

            if (resultStepR.ValueX == null)
            {
                if (resultStepR.Option.ToUpper() == "R")
                {
                    tempmethod = "R";
                    goto ARadiusR;
                }
                else if (int.TryParse(resultStepR.Option, out int Num))
                {
                    // Typed whole number, positive and nonzero, as at RaiusC1.
                    length = Num;
                    if (length <= 0)
                    {
                        inputer.WriteInfo("值必须为 正且非零", "", "");
                        goto AP1R;
                    }
                    // A typed half-axis finishes the endpoint ellipse, and CreateEllipse's ""
                    // branch uses length directly.
                    Create();
                    return;
                }
                else
                {
                    inputer.WriteInfo("需要数值距离、第二点或选项关键字。", "", "");
                    goto AP1R;
                }
            }
            else
            {
                _p2 = (Vector2)resultStepR.ValueX;
                Create();
                return;
            }

        // Rotation prompt for the endpoint method. The cosine is taken from the direction from the
        // midpoint to _p2.
        ARadiusR: createStepP1R1 = SetCurStep(curMethod, 3);
            inputer.InputSystem.DynamicInput.SetInputAngle();
            resultStepR1 = await inputer.Execute(createStepP1R1.Options, false);
            if (inputer.isCancelled || resultStepR1 == null) { goto ErrEnd; }

            if (resultStepR1.ValueX == null)
            {
                // An integer with Extent gives the point; an integer without Extent leaves for the
                // arc method's entry.
                if (int.TryParse(resultStepR1.Option, out int num))
                {
                    if (resultStepR1.Extent != null)
                    {
                        resultStepR1.ValueX = resultStepR1.Extent;
                        _p2 = (Vector2)resultStepR1.ValueX;
                        Create();
                        return;
                        // 点输入完成
                    }
                    else { goto A; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto ARadiusR;
                }
            }
            else
            {
                _p2 = (Vector2)resultStepR1.ValueX;
                Create();
                return;
            }

        // Entry of the arc method, CreateMethods[2]. _methodName becomes "A", and later steps pick
        // prompts by index from this method's nine steps.
        A: curMethod = SetCurMethod(CreateMethods, 2);
            createStep = SetCurStep(curMethod);

            curMethod = GetMethod("A");
            _methodName = curMethod.Name;

            // Coordinate mode for the first axis endpoint. The C keyword here switches to the
            // arc's center branch.
            inputer.InputSystem.DynamicInput.SetInputCoordinate();
            result = await inputer.Execute(createStep.Options, false);


            if (inputer.isCancelled || result == null)
            {
                goto ErrEnd;
            }
            if (result.ValueX == null)
            {
                if (result.Option != null)
                {

                    // An integer with Extent is the first axis endpoint; an integer without Extent
                    // asks step 0 again.
                    if (int.TryParse(result.Option, out int num))
                    {
                        if (result.Extent != null)
                        {
                            result.ValueX = result.Extent;
                            _p0 = (Vector2)result.ValueX;
                            // 点输入完成
                        }
                        else
                        {
                            goto A;
                        }

                    }

                    else if (result.Option.ToUpper() == "C")
                    {
                        // Marks the center branch for CreateEllipse and the previews before
                        // jumping to step 5, which asks for the center.
                        _currMethod = "C";
                        goto ACenter;
                    }
                    else
                    {
                        inputer.WriteInfo("点无效！", "", "");
                        goto A;
                    }
                }
                else
                {
                    goto A;
                }
            }
            else
            {
                _p0 = (Vector2)result.ValueX;
                // 点输入完成
            }
        // Step 1 of the arc's endpoint branch asks for the other axis endpoint. Both branches then
        // meet at ARD2.
        ACP1: createStepP1 = SetCurStep(curMethod, 1);

            inputer.InputSystem.DynamicInput.SetInputLengthAngle();
            resultStep = await inputer.Execute(createStepP1.Options, false);
            if (inputer.isCancelled || resultStep == null) { goto ErrEnd; }

            //如果鼠标点击，此时ValueX取的是点
            if (resultStep.ValueX == null)
            {
                // An integer without Extent jumps to the center prompt (step 5), although
                // _currMethod has not been set to "C".
                if (int.TryParse(resultStep.Option, out int num))
                {
                    if (resultStep.Extent != null)
                    {
                        resultStep.ValueX = resultStep.Extent;
                        _p1 = (Vector2)resultStep.ValueX;
                        goto ARD2;
                    }
                    else { goto ACenter; }
                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto ACP1;
                }
            }
            else
            {
                _p1 = (Vector2)resultStep.ValueX;
                // 点输入完成
                goto ARD2;
            }
        // Step 5: the arc's center. It is stored in _p0, the field the endpoint branch uses for
        // its first endpoint, and _currMethod "C" tells the geometry which meaning applies.
        ACenter: createStepP1 = SetCurStep(curMethod, 5);
            inputer.InputSystem.DynamicInput.SetInputLength();
            resultStep = await inputer.Execute(createStepP1.Options, false);
            // As in the plain center method, a cancel here ends the command.
            if (inputer.isCancelled || resultStep == null)
            {
                goto ErrEnd;
            }

            //如果鼠标点击，此时ValueX取的是点
            if (resultStep.ValueX == null)
            {
                if (int.TryParse(resultStep.Option, out int num))
                {
                    if (resultStep.Extent != null)
                    {
                        resultStep.ValueX = resultStep.Extent;
                        _p0 = (Vector2)resultStep.ValueX;
                        // 点输入完成
                        goto ARD1;
                    }
                    else { goto ACenter; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto ACenter;
                }
            }
            else
            {
                _p0 = (Vector2)resultStep.ValueX;
                // 点输入完成
            }

        // Step 6: the axis endpoint measured from the center, stored in _p1.
        ARD1: createStepP1R = SetCurStep(curMethod, 6);
            inputer.InputSystem.DynamicInput.SetInputEditValue();
            resultStepR = await inputer.Execute(createStepP1R.Options, false);
            if (inputer.isCancelled || resultStepR == null) { goto ErrEnd; }

            if (resultStepR.ValueX == null)
            {

                //如果鼠标点击，此时ValueX取的是点
                if (int.TryParse(resultStepR.Option, out int num))
                {
                    if (resultStepR.Extent != null)
                    {
                        resultStepR.ValueX = resultStepR.Extent;
                        _p1 = (Vector2)resultStepR.ValueX;
                        goto ARD2;
                    }
                    else { goto ARD1; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto ARD1;
                }
            }
            else
            {
                _p1 = (Vector2)resultStepR.ValueX;
                goto ARD2;
            }
        // 点输入完成
        ARD2: createStepP1R1 = SetCurStep(curMethod, 2);
            // Step 2 is shared by both arc branches. A typed length or a picked point leads on to
            // the angle prompts instead of creating, because an arc needs a start and an end
            // angle.
            inputer.InputSystem.DynamicInput.SetInputLength();
            resultStepR1 = await inputer.Execute(createStepP1R1.Options, false);
            if (inputer.isCancelled || resultStepR1 == null) { goto ErrEnd; }

            if (resultStepR1.ValueX == null)
            {
                if (resultStepR1.Option.ToUpper() == "R")
                {
                    tempmethod = "R";
                    goto RD2;
                }
                else if (int.TryParse(resultStepR1.Option, out int Num1))
                {
                    // Same positive whole-number rule as the full-ellipse half-axis steps.
                    length = Num1;
                    if (length <= 0)
                    {
                        inputer.WriteInfo("值必须为 正且非零", "", "");
                        goto ARD2;
                    }
                    goto Continue10;
                }
                else
                {
                    inputer.WriteInfo("需要数值距离、第二点或选项关键字。", "", "");
                    goto ARD2;
                }
            }
            else
            {
                _p2 = (Vector2)resultStepR1.ValueX;
                goto Continue10;
            }
        // Step 7: the rotation point for the arc. It fills _p2, which CreateEllipse uses for the
        // cosine because tempmethod is "R".
        RD2: createStepTS = SetCurStep(curMethod, 7);
            inputer.InputSystem.DynamicInput.SetInputEditValue();
            resultStepTS = await inputer.Execute(createStepTS.Options, false);
            if (inputer.isCancelled || resultStepTS == null) { goto ErrEnd; }

            if (resultStepTS.ValueX == null)
            {
                // An integer with Extent becomes _p2; an integer without Extent asks step 7 again.
                if (int.TryParse(resultStepTS.Option, out int num))
                {
                    if (resultStepTS.Extent != null)
                    {
                        resultStepTS.ValueX = resultStepTS.Extent;
                        _p2 = (Vector2)resultStepTS.ValueX;
                        goto Continue10;
                    }
                    else { goto RD2; }

                }
                else
                {
                    inputer.WriteInfo("点无效！", "", "");
                    goto RD2;
                }
            }
            else
            {
                _p2 = (Vector2)resultStepTS.ValueX;
                goto Continue10;
            }
        // Step 3: the start angle. A typed integer is kept as degrees and marked "A". A picked
        // point goes to _p3, and CreateEllipse measures its angle about the center. Any other text
        // shows a message and asks again.
        Continue10: createStepTS = SetCurStep(curMethod, 3);
            inputer.InputSystem.DynamicInput.SetInputEditValue();
            resultStepTS = await inputer.Execute(createStepTS.Options, false);
            if (inputer.isCancelled || resultStepTS == null) { goto ErrEnd; }

            if (resultStepTS.ValueX == null)
            {
                if (int.TryParse(resultStepTS.Option, out int degrees))
                {
                    temstartangle = degrees;
                    temstartangleArg = "A";
                    goto Continue11;

                }
                else
                {
                    inputer.WriteInfo("需要有效的数值角度、第二点或选项关键字。", "", "");
                    goto Continue10;
                }
            }
            else
            {
                _p3 = (Vector2)resultStepTS.ValueX;
                goto Continue11;
            }
        Continue11: createStepTE = SetCurStep(curMethod, 4);
            inputer.InputSystem.DynamicInput.SetInputEditValue();
            resultStepTE = await inputer.Execute(createStepTE.Options, false);
            if (inputer.isCancelled || resultStepTE == null) { goto ErrEnd; }

            if (resultStepTE.ValueX == null)
            {
                if (resultStepTE.Option.ToUpper() == "I")
                {

                    includedangleArg = "I";
                    goto AIA;
                }
                else if (int.TryParse(resultStepTE.Option, out int degrees))
                {
                    // Typed end degrees complete the arc. includedAngle is still 0 in this case,
                    // and CreateEllipse requires that for its typed-end branch.
                    temendangle = degrees;
                    temendangleArg = "A";
                    Create();
                    return;

                }
                else
                {
                    inputer.WriteInfo("需要有效的数值角度、第二点或选项关键字。", "", "");
                    goto Continue11;
                }
            }
            else
            {
                _p4 = (Vector2)resultStepTE.ValueX;
                Create();
                return;
            }
        // Step 8: the included angle. A typed integer is the span in degrees, and a picked point
        // in _p4 gives the span from its direction about the center.
        AIA: createStepIA = SetCurStep(curMethod, 8);
            inputer.InputSystem.DynamicInput.SetInputEditValue();

            resultStepIA = await inputer.Execute(createStepIA.Options, false);
            if (inputer.isCancelled || resultStepIA == null) { goto ErrEnd; }

            if (resultStepIA.ValueX == null)
            {
                if (int.TryParse(resultStepIA.Option, out int degrees))
                {
                    includedAngle = degrees;
                    Create();
                    return;

                }
                else
                {
                    // Text that is not a number returns to the end-angle prompt rather than to
                    // this step.
                    inputer.WriteInfo("需要有效的数值角度、第二点或选项关键字。", "", "");
                    goto Continue11;
                }
            }
            else
            {
                _p4 = (Vector2)resultStepIA.ValueX;
                Create();
                return;
            }
        // The only way control reaches here is a cancelled or empty prompt result, so the command
        // ends without adding an element.
        ErrEnd: CancelCreate();
        }

        /// <summary>
        /// 取消创建
        /// </summary>
        private void CancelCreate()
        {
            // Cancel also removes the command prompt. Clear then nulls the points, which makes
            // both preview methods return early.
            Cancel();
            Clear();
        }
        /// <summary>
        /// 完成创建
        /// </summary>
        private void Create()
        {
            // Must run before Clear, because CreateEllipse reads _p0 to _p4 and would find them
            // null afterwards.
            CreateEllipse();
            Cancel();
            // 清除
            Clear();
        }


        /// <summary>
        /// Points gathered by the prompts. _p0 is the center or the first axis endpoint, _p1 the
        /// axis endpoint, _p2 the half-axis or rotation point, _p3 the start angle point, and _p4
        /// the end or included angle point.
        /// </summary>
        private Vector2 _p0;
        private Vector2 _p1;
        private Vector2 _p2;
        private Vector2 _p3;
        private Vector2 _p4;

        /// <summary>
        /// Nulls only the five points. The typed values and keyword markers keep their values until
        /// a prompt assigns them again.
        /// </summary>
        private void Clear()
        {
            _p0 = null;
            _p1 = null;
            _p2 = null;
            _p3 = null;
            _p4 = null;
        }

        /// <summary>
        /// Turns the collected input into one AddEllipse call on the active element set. The radii,
        /// the rotation of the first radius and, for arcs, start and end angles in radians are
        /// chosen by _methodName and by which fields the prompts filled.
        /// </summary>
        private void CreateEllipse()
        {
            if (_methodName == "C")
            {
                // Holds the second half-axis length in this branch.
                double startangle = 0.0d;
                Vector2 s1 = (_p1 - _p0);//获取轴向量
                Vector2 s1nomal = s1.Clone().Normalize();
                // The first half-axis is the full center-to-endpoint distance. Example: _p0 (0,0)
                // and _p1 (10,0) give radiusX 10.
                double radiusX = s1.Length();//获取轴半径
                // The three sources of the second half-axis are applied in order, so a later one
                // wins: distance to _p2, then the rotation rule, then a typed length.
                if (length == 0)//长轴方法中
                {
                    startangle = Vector2.Distance(_p2, _p0);//获取端点距离 作为长轴
                }
                if (tempmethod == "R")//长轴方法中的旋转角度
                {
                    // The angle is the absolute direction from the center to _p2, measured from
                    // the world X axis. Example: axis (0,0) to (10,0) and _p2 at (1, 1.732) give
                    // atan2 60°, so the half-axis is 10 × 0.5 = 5.
                    rotationAngle = Math.Atan2(_p2.Y - _p0.Y, _p2.X - _p0.X);
                    startangle = s1.Length() * Math.Abs(Math.Cos(rotationAngle));//获取一半轴长
                }
                if (length != 0)//获取半轴
                {
                    startangle = length;
                }
                // The ellipse rotation starts as the direction of the picked axis.
                double Rotation_well = s1nomal.Angle();

                // When a picked second half-axis is at least as long as the first, the radii are
                // swapped so radiusX holds the larger. The rotation turns by a quarter turn toward
                // the side of _p2. Example: axis (0,0) to (5,0) and _p2 (0,8) give radii 8 and 5
                // and a rotation of ±π/2.
                if (length == 0 && radiusX <= startangle)
                {
                    if (GeoUtil.PointLocationWithLine(_p0, _p1, _p2) == -1)
                    {
                        var temRadiusX = radiusX;
                        radiusX = startangle;
                        startangle = temRadiusX;

                        Rotation_well = Rotation_well + Math.PI / 2;
                    }
                    else if (GeoUtil.PointLocationWithLine(_p0, _p1, _p2) == 1)
                    {
                        var temRadiusX = radiusX;
                        radiusX = startangle;
                        startangle = temRadiusX;

                        Rotation_well = Rotation_well - Math.PI / 2;
                    }
                    else
                    {
                        var temRadiusX = radiusX;
                        radiusX = startangle;
                        startangle = temRadiusX;
                    }

                }

                // Adds a full ellipse, since no start and end angles are given.
                vportRt.ActiveElementSet.AddEllipse(_p0.Clone(), Rotation_well, radiusX, startangle);

            }
            if (_methodName == "")
            {
                // Holds the second half-axis in the endpoint branch.
                double S_X = 0.0d;
                Vector2 s1 = (_p1 - _p0);//获取长轴向量
                // The center is the midpoint of the two endpoints, and the first half-axis is half
                // their distance. Example: (0,0) and (10,0) give center (5,0) and radiusX 5.
                Vector2 c_W = (_p1 + _p0) / 2;
                double radiusX = s1.Length() / 2;//获取轴半径

                Vector2 s1nomal = s1.Clone().Normalize();
                if (length != 0)//端点方法中的长轴值
                {
                    S_X = length;
                }
                else
                {
                    S_X = Vector2.Distance(_p2, c_W);//获取端点距离 作为长轴
                }
                // Applied after the typed length, so here the rotation rule replaces a nonzero
                // length, unlike the center branch. Example: radiusX 5 and _p2 at 60° from the
                // midpoint give 2.5.
                if (tempmethod == "R")//端点方法中的旋转角度
                {
                    rotationAngle = Math.Atan2(_p2.Y - c_W.Y, _p2.X - c_W.X);
                    S_X = radiusX * Math.Abs(Math.Cos(rotationAngle));//获取一半轴长
                }
                double Rotation_well = s1nomal.Angle();


                // Swap rule for the endpoint branch: side -1 swaps the radii and adds π/2, and any
                // result other than 1 or -1 swaps them without turning. When GeoUtil returns 1,
                // both radii and the rotation stay as they are.
                if (length == 0 && radiusX <= S_X)
                {
                    if (GeoUtil.PointLocationWithLine(_p0, _p1, _p2) == -1)
                    {
                        var temRadiusX = radiusX;
                        radiusX = S_X;
                        S_X = temRadiusX;

                        Rotation_well = Rotation_well + Math.PI / 2;
                    }
                    else if (GeoUtil.PointLocationWithLine(_p0, _p1, _p2) != 1)
                    {
                        var temRadiusX = radiusX;
                        radiusX = S_X;
                        S_X = temRadiusX;
                    }
                }

                vportRt.ActiveElementSet.AddEllipse(c_W.Clone(), Rotation_well, radiusX, S_X);
            }
            if (_methodName == "A")
            {
                // Arc branch. First the center, first half-axis and rotation are found for the
                // chosen sub-branch, then the arc angles are measured relative to that rotation.
                Vector2 c_W = null;
                double Rotation_well = 0.0d;
                double radiusX = 0.0d;
                double radiusY = 0.0d;
                double S_A = 0.0d;
                double e_A = 0.0d;

                //获取转换前的自然角度
                if (_currMethod == "C")
                {
                    c_W = _p0;
                    Vector2 s1 = (_p1 - _p0);//获取长轴向量
                    radiusX = s1.Length();
                    if (length != 0)
                    {
                        S_A = length;
                    }
                    else
                    {
                        S_A = Vector2.Distance(_p2, _p0);//获取端点距离 作为长轴
                    }
                    if (tempmethod == "R")
                    {
                        rotationAngle = Math.Atan2(_p2.Y - c_W.Y, _p2.X - c_W.X);
                        S_A = s1.Length() * Math.Abs(Math.Cos(rotationAngle));//获取一半轴长
                    }
                    Vector2 s1nomal = s1.Clone().Normalize();
                    Rotation_well = s1nomal.Angle();
                    Rotation_well = Rotation_well + Math.PI;

                }
                else
                {
                    // Endpoint sub-branch, using the same midpoint and half-distance as the
                    // full-ellipse "" branch. No π is added here.
                    Vector2 s1 = (_p1 - _p0);//获取端点轴向量
                    c_W = (_p1 + _p0) / 2;
                    radiusX = s1.Length() / 2;//获取轴半径

                    if (length != 0)//端点方法中的长轴值
                    {
                        S_A = length;
                    }
                    else
                    {
                        S_A = Vector2.Distance(_p2, c_W);//获取端点距离 作为长轴
                    }
                    if (tempmethod == "R")//端点方法中的旋转角度
                    {
                        rotationAngle = Math.Atan2(_p2.Y - c_W.Y, _p2.X - c_W.X);
                        S_A = radiusX * Math.Abs(Math.Cos(rotationAngle));//获取一半轴长
                    }

                    Vector2 s1nomal = s1.Clone().Normalize();
                    Rotation_well = s1nomal.Angle();
                }
                //根据绘制特殊情况进行调整
                if (temstartangleArg == "A" && temendangleArg == "A")
                {
                    // Adjusts the rotation by half turns depending on which angles were typed
                    // ("A") and which were picked. The angle formulas below subtract Rotation_well
                    // only for picked points, so these turns change where typed angles land on the
                    // ellipse.
                    if (radiusX >= S_A)
                    {
                        Rotation_well = Rotation_well + Math.PI;
                    }
                }
                else if (temstartangleArg == "A" && temendangleArg != "A")
                {
                    if (radiusX >= S_A && _currMethod != "C" && length == 0)
                    {
                        Rotation_well = Rotation_well - Math.PI;
                    }
                }
                else if (temstartangleArg != "A" && temendangleArg == "A")
                {
                    if (radiusX >= S_A && length == 0)
                    {
                        Rotation_well = Rotation_well + Math.PI;
                    }
                }

                // With no typed length and a second half-axis at least as long as the first, the
                // radii are swapped so the first is the larger, and the rotation turns back a
                // quarter turn. This happens whatever side _p2 lies on.
                if (length == 0 && radiusX <= S_A)
                {
                    //交换长轴半轴
                    var temRadiusX = radiusX;
                    radiusX = S_A;
                    S_A = temRadiusX;

                    //旋转调整
                    Rotation_well = Rotation_well - Math.PI / 2;
                }
                else if (length == 0 && radiusX > S_A && _p3 != null && _p4 != null)
                {
                    Rotation_well = Rotation_well - Math.PI;
                }
                else if (length != 0 && _p2 == null)
                {
                    Rotation_well = Rotation_well + Math.PI;
                }
                // 计算起始角度和结束角度
                double startAngle = 0;
                double endAngle = 0;
                // Typed start degrees become radians as given. Example: 90 gives π/2. A picked _p3
                // gives its direction about the center minus the rotation, so it is relative to
                // the ellipse's first axis.
                if (temstartangleArg == "A")
                {
                    startAngle = (temstartangle) * Math.PI / 180.0;
                }
                else if (temstartangleArg != "A" && _p3 == null)
                {
                    startAngle = ((temstartangle) * Math.PI / 180.0) - Rotation_well;
                }
                else
                {
                    startAngle = (_p3 - c_W).Angle() - Rotation_well;
                }
                // The end angle follows one of three rules: typed degrees, used only while
                // includedAngle is 0; a picked _p4 measured like _p3; or start plus an included
                // span.
                if (temendangleArg == "A" && includedAngle == 0)
                {
                    endAngle = (temendangle) * Math.PI / 180.0;
                }
                else if (temendangleArg != "A" && includedangleArg != "I")
                {
                    endAngle = (_p4 - c_W).Angle() - Rotation_well;
                }
                else if (temendangleArg != "A" && includedangleArg == "I")
                {
                    if (_p4 != null)
                    {
                        // A picked included point replaces includedAngle with its atan2 direction
                        // in radians, so it is not converted again on the next line.
                        includedAngle = Math.Atan2(_p4.Y - c_W.Y, _p4.X - c_W.X);
                    }
                    endAngle = startAngle + (_p4 != null ? includedAngle : includedAngle * Math.PI / 180.0);
                }
                // 确保结束角度大于起始角度
                if (endAngle < startAngle)
                {
                    // An end below the start is moved up one turn so the arc runs forward.
                    // Example: start 1.5 and end 0.5 give end 0.5 + 2π ≈ 6.783.
                    endAngle += 2 * Math.PI;
                }
                //确保角度值为正值
                if (startAngle < 0)
                {
                    // A negative start or end is lifted by one turn. This runs after the ordering
                    // step, so for example start −0.5 with end 1.0 becomes start ≈ 5.783 with end
                    // 1.0.
                    startAngle += 2 * Math.PI;
                }
                if (endAngle < 0)
                {
                    endAngle += 2 * Math.PI;
                }
                // Equal start and end angles become a full turn, so they produce a complete
                // ellipse rather than an empty arc.
                if (endAngle == startAngle)
                {
                    endAngle += 2 * Math.PI;
                }

                // Adds the arc with both angles in radians, after the rotation and radii
                // adjustments above.
                vportRt.ActiveElementSet.AddEllipse(c_W.Clone(), Rotation_well, radiusX, S_A, startAngle, endAngle);
                Ellipse2d ellipse = new Ellipse2d();
                ellipse.Center = c_W;
                ellipse.Rotation = Rotation_well;
                ellipse.RadiusX = radiusX;
                ellipse.RadiusY = S_A;
                ellipse.StartAngle = startAngle;
                ellipse.EndAngle = endAngle;
            }
        }

        public override void Cancel()
        {
            // Runs the base cancel, then removes this command's prompt from the command line.
            // CancelCreate and Create both reach this through Cancel.
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Copy or move with a transform: the center is transformed and the rotation gains the
        /// matrix angle. The radii and the start and end angles are kept.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix3)
        {
            var ellipse = element as LcEllipse;

            // Only the matrix angle is used for the rotation; the center is moved by the full
            // matrix.
            var angle = matrix3.GetAngle();

            vportRt.ActiveElementSet.AddEllipse(matrix3.MultiplyPoint(ellipse.Center), ellipse.Rotation + angle, ellipse.RadiusX, ellipse.RadiusY, ellipse.StartAngle, ellipse.EndAngle, ellipse.IsClockwise);
        }

        /// <summary>
        /// Mirrors across a line at mirrAngel degrees: the new rotation is 2·m − r. For example,
        /// mirroring across 90° turns a rotation of 30° into 150°. The arc angles are reflected
        /// and swapped.
        /// </summary>
        public override void CreateMirrorElement(LcElement element, Matrix3 matrix3, double mirrAngel)
        {
            // Works on a clone, so reading the values cannot touch the source element. The element
            // must be an LcEllipse, because the result of as is dereferenced.
            var c = (element as LcEllipse).Clone() as LcEllipse;
            // The arc is reflected by mapping each angle a to 2π − a and swapping the ends.
            // Example: an arc from 0.5 to 1.5 becomes 2π − 1.5 ≈ 4.783 to 2π − 0.5 ≈ 5.783.
            vportRt.ActiveElementSet.AddEllipse(
                matrix3.MultiplyPoint(c.Center),
                2 * mirrAngel * Math.PI / 180 - c.Rotation,
                c.RadiusX, c.RadiusY, 2 * Math.PI - c.EndAngle, 2 * Math.PI - c.StartAngle, c.IsClockwise);
        }

        /// <summary>
        /// Uniform scale: both radii are multiplied by the factor and the rotation is kept. The arc
        /// angles are kept.
        /// </summary>
        public override void CreateElement(LcElement element, double scaleFactor, Matrix3 matrix3)
        {
            var ellipse = element as LcEllipse;
            vportRt.ActiveElementSet.AddEllipse(matrix3.MultiplyPoint(ellipse.Center), ellipse.Rotation,
                ellipse.RadiusX * scaleFactor, ellipse.RadiusY * scaleFactor, ellipse.StartAngle, ellipse.EndAngle, ellipse.IsClockwise);
        }

        /// <summary>
        /// Scales to a reference: the center is moved by the matrix that Matrix3.GetScale builds
        /// from the base point, the target point and the bounding box. Both radii are scaled by the
        /// distance between the two points divided by half the box width. Example: box width 20 and
        /// a distance of 15 give a factor of 1.5.
        /// </summary>
        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            var ellipse = element as LcEllipse;
            var matrix3 = Matrix3.GetScale(basePoint, scaleVector, ellipse.BoundingBox);
            var scaleFactor = Vector2.Distance(basePoint, scaleVector) / (ellipse.BoundingBox.Width / 2);
            vportRt.ActiveElementSet.AddEllipse(matrix3.MultiplyPoint(ellipse.Center), ellipse.Rotation,
                ellipse.RadiusX * scaleFactor, ellipse.RadiusY * scaleFactor, ellipse.StartAngle, ellipse.EndAngle, ellipse.IsClockwise);
        }

        /// <summary>
        /// Draws orange guide lines toward the cursor while a command runs. It draws nothing until
        /// the first point exists, and nothing at all after Clear.
        /// </summary>
        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            var point = inputer?.InputP;

            if (_p0 == null) return;

            var curPoint = point;

            // Center method: the line runs from the center to the cursor. Before the axis is
            // fixed, length and angle guides are added as well.
            if (_methodName == "C")
            {
                var start = _p0;
                if (_p1 == null)
                {
                    if (start == curPoint) return;
                    canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                    // The guide length is divided by the viewport scale, so it shrinks in drawing
                    // units as the view zooms in.
                    DrawingGauxiliaryLine(canvas, 40 / (double)vportRt.Viewport.Scale, start, curPoint);
                    DrawingGauxiliaryAngle(canvas, start, curPoint);
                }
                else
                {
                    if (_p1 == curPoint) return;
                    canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                }
            }
            else if (_methodName == "")
            {
                var start = _p0;
                if (_p1 == null)
                {
                    if (start == curPoint) return;
                    canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                }
                else
                {
                    // 计算中点
                    Vector2 pC = (_p1 + _p0) / 2;
                    canvas.DrawLine(Constants.AuxOrangePaint, pC, curPoint);
                }
            }
            else if (_methodName == "A")
            {
                Vector2 start;
                if (_currMethod == "C")
                {
                    start = _p0;
                    if (_p1 == null)
                    {
                        if (start == curPoint) return;
                        canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                    }
                    else
                    {
                        if (_p1 == curPoint) return;
                        canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                    }
                }
                else
                {
                    start = _p0;
                    if (_p1 == null)
                    {
                        if (start == curPoint) return;
                        canvas.DrawLine(Constants.AuxOrangePaint, start, curPoint);
                    }
                    else
                    {
                        // 计算中点
                        Vector2 pC = (_p1 + _p0) / 2;
                        canvas.DrawLine(Constants.AuxOrangePaint, pC, curPoint);
                    }
                }
            }
        }

        /// <summary>
        /// Draws the rubber-band ellipse or arc from the stored points and the live cursor, using
        /// the same radius rules as CreateEllipse. It returns before the first point is set.
        /// </summary>
        public override void DrawTemp(LcCanvas2d canvas)
        {
            var pen = GetAuxDrawPen();

            var point = inputer?.InputP;

            if (_p0 == null) return;
            var curPoint = point;

            if (_methodName == "C")
            {
                var start = _p0;
                if (_p1 != null)
                {
                    // Center method: the width is the full center-to-axis distance, and the height
                    // comes from the cursor, either by the rotation rule or as its distance from
                    // the center.
                    var end = _p1;
                    if (end == curPoint) return;
                    var Width = (end - start).Length();
                    var Height = 0.0d;
                    if (tempmethod == "R")
                    {
                        var angle = Math.Atan2(curPoint.Y - _p0.Y, curPoint.X - _p0.X);
                        Height = Width * Math.Abs(Math.Cos(angle));
                        // Equal radii are pushed 0.001 apart in the preview. Example: width 10
                        // with the cursor straight along the X axis gives height 10, drawn as
                        // 10.001.
                        if (Math.Abs(Height - Width) < 0.001)
                        {
                            Height = Height + 0.001;
                        }
                        // Only one kind of guide is kept: the rotation rule shows the angle guide
                        // and drops the line guide, and the other path does the reverse.
                        AuxiliaryLine2D = null;
                        DrawingGauxiliaryAngle(canvas, start, point);
                    }
                    else
                    {
                        Height = (curPoint - start).Length();
                        DrawingGauxiliaryLine(canvas, curPoint, start, end, Height);
                        AuxiliaryArc2D = null;
                    }


                    var vs = (end - start).Clone().Normalize();
                    var rotationAngle = vs.Angle();
                    // Skipped when either radius is near zero, so a cursor on the center or on the
                    // axis line draws nothing.
                    if (!MathEx.IsEqualZero(Width) && !MathEx.IsEqualZero(Height))
                        canvas.DrawEllipse(pen, start, Width, Height, 0, Math.PI * 2, rotationAngle, false);
                }
            }
            else if (_methodName == "")
            {
                // Endpoint method before the second endpoint: only length and angle guides are
                // drawn from _p0.
                if (_p0 != null && _p1 == null)
                {
                    DrawingGauxiliaryLine(canvas, 40 / (double)vportRt.Viewport.Scale, _p0, curPoint);
                    DrawingGauxiliaryAngle(canvas, _p0, curPoint);
                }
                if (_p1 != null)
                {
                    var end = _p1;
                    Vector2 pC = (_p1 + _p0) / 2;
                    // Half the endpoint distance, as in CreateEllipse. Here the 0.001 push applies
                    // to both the rotation and the distance modes.
                    var Width = (_p0 - end).Length() / 2;
                    var Height = 0.0d;
                    Vector2 s1nomal = (_p0 - pC).Clone().Normalize();
                    if (tempmethod == "R")
                    {
                        rotationAngle = Math.Atan2(curPoint.Y - pC.Y, curPoint.X - pC.X);
                        Height = Width * Math.Abs(Math.Cos(rotationAngle));
                    }
                    else
                    {
                        Height = (curPoint - pC).Length();

                    }

                    if (Math.Abs(Height - Width) < 0.001)
                    {
                        Height = Height + 0.001;
                    }
                    AuxiliaryLine2D = null;
                    DrawingGauxiliaryAngle(canvas, pC, curPoint);
                    if (!MathEx.IsEqualZero(Width) && !MathEx.IsEqualZero(Height))
                        canvas.DrawEllipse(pen, pC, Width, Height, 0, Math.PI * 2, s1nomal.Angle(), false);
                }
            }
            else if (_methodName == "A")
            {
                // Arc preview. pC and startangle, which holds the first half-axis, are set only
                // once _p1 exists; the drawing below is guarded by the same check.
                Vector2 pC = null;
                double startangle = 0.0d;
                Vector2 s1nomal = null;

                if (_currMethod == "C")
                {
                    if (_p1 != null)
                    {
                        pC = _p0;
                        s1nomal = (_p1 - pC).Clone().Normalize();
                        startangle = (_p1 - pC).Length();
                    }
                }
                else
                {
                    if (_p1 != null)
                    {
                        pC = (_p1 + _p0) / 2;
                        s1nomal = (_p1 - pC).Clone().Normalize();
                        startangle = (_p1 - _p0).Length() / 2;
                    }
                }

                if (_p0 != null && _p1 == null)
                {
                    DrawingGauxiliaryLine(canvas, 40 / (double)vportRt.Viewport.Scale, _p0, curPoint);
                    DrawingGauxiliaryAngle(canvas, _p0, curPoint);
                }
                if (_p1 != null)
                {
                    var Height = 0.0d;
                    // The height comes from the live cursor while neither _p2 nor a typed length
                    // exists, from the typed length, or else from the stored _p2. The rotation
                    // rule can replace the first and last of these.
                    if (_p2 == null && length == 0)
                    {
                        Height = (curPoint - pC).Length();
                        var rotationAngle = Math.Atan2(curPoint.Y - pC.Y, curPoint.X - pC.X);
                        if (tempmethod == "R")
                        {
                            Height = startangle * Math.Abs(Math.Cos(rotationAngle));
                        }
                        DrawingGauxiliaryLine(canvas, curPoint, pC, _p1, Height);
                        AuxiliaryArc2D = null;
                    }
                    else if (_p2 == null && length != 0)
                    {
                        Height = length;
                        DrawingGauxiliaryLine(canvas, curPoint, pC, _p1, Height);
                        AuxiliaryArc2D = null;
                    }
                    else
                    {
                        Height = (_p2 - pC).Length();
                        var rotationAngle = Math.Atan2(_p2.Y - pC.Y, _p2.X - pC.X);
                        if (tempmethod == "R")
                        {
                            Height = startangle * Math.Abs(Math.Cos(rotationAngle));
                        }
                        AuxiliaryLine2D = null;
                        AuxiliaryArc2D = null;

                    }

                    // 计算旋转角度
                    var rotationAngsls = s1nomal.Angle();

                    // The preview swaps the half-axes and adds a quarter turn when the second is
                    // longer, so the first radius drawn is always the larger one.
                    if (length == 0 && startangle < Height)
                    {

                        var tem = startangle;
                        startangle = Height;
                        Height = tem;
                        rotationAngsls = s1nomal.Angle() + Math.PI / 2;
                    }
                    else if (length != 0 && _p2 == null)
                    {
                        rotationAngsls = rotationAngsls + Math.PI;
                    }

                    // Before a start angle is known, the whole ellipse is drawn. After that, an
                    // arc runs from the start angle to the end source: the cursor, a typed end
                    // angle or an included span.
                    if (_p3 == null && temstartangleArg != "A")
                    {
                        //绘制短轴短轴相同的起始圆上的点
                        if (!MathEx.IsEqualZero(startangle) && !MathEx.IsEqualZero(Height))
                            canvas.DrawEllipse(pen, pC, startangle, Height, 0, Math.PI * 2, rotationAngsls, false);
                    }
                    else if (_p3 != null || temstartangleArg == "A")
                    {
                        Vector2 Point1 = _p3;
                        double startAngle1 = 0.0d;
                        double endAngle1 = 0.0d;
                        if (temstartangleArg == "A")
                        {
                            if (length == 0 && _p2 != null)
                            {
                                rotationAngsls = rotationAngsls + Math.PI;
                            }
                            startAngle1 = (temstartangle) * Math.PI / 180.0;
                        }
                        else
                        {
                            startAngle1 = ((Point1) - pC).Angle() - rotationAngsls;
                        }
                        // A typed end angle adds a half turn to the preview rotation, and the end
                        // angle is used unchanged.
                        if (temendangleArg == "A" && includedangleArg != "I")
                        {
                            rotationAngsls = rotationAngsls + Math.PI;
                            endAngle1 = (temendangle) * Math.PI / 180.0;
                        }
                        else if (temendangleArg != "A" && includedangleArg != "I")
                        {
                            endAngle1 = ((curPoint) - pC).Angle() - rotationAngsls;
                        }
                        else if (temendangleArg != "A" && includedangleArg == "I")
                        {
                            // A typed span is added to the start in radians. Before a span is
                            // typed, the cursor's direction about the center is used as the span.
                            if (includedAngle != 0)
                            {
                                endAngle1 = startAngle1 + includedAngle * Math.PI / 180.0;
                            }
                            else if (includedAngle == 0)
                            {
                                double includedAngle_A = Math.Atan2(curPoint.Y - pC.Y, curPoint.X - pC.X);
                                endAngle1 = startAngle1 + includedAngle_A;
                            }
                        }
                        // 确保结束角度大于起始角度
                        if (endAngle1 < startAngle1)
                        {
                            // The end is kept after the start by adding one turn. Example: start
                            // 2.0 and end 1.0 give end 1.0 + 2π ≈ 7.283.
                            endAngle1 += 2 * Math.PI;
                        }

                        if (EllipseAction.isTrue && !MathEx.IsEqualZero(startangle) && !MathEx.IsEqualZero(Height))
                            canvas.DrawEllipse(pen, pC, startangle, Height, startAngle1, endAngle1, rotationAngsls, false);
                    }
                }

            }
        }
        /// <summary>
        /// Returns five grips for an ellipse: the center and the four axis ends. Example: center
        /// (0,0), AxisX (1,0), RadiusX 4 and RadiusY 2 give Top (0,2), Bottom (0,−2), Left (−4,0)
        /// and Right (4,0). The element is also kept in _ellipse and ellipse for the drag methods.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            _ellipse = element as LcEllipse;

            var grips = new List<ControlGrip>();
            ellipse = _ellipse;
            var center = ellipse.Center;
            // The second axis is AxisX turned a quarter turn, so Top and Bottom lie along it at
            // RadiusY.
            var axisY = Vector2.RotateInRadian(ellipse.AxisX, Math.PI * 0.5);
            var p1 = ellipse.Center + axisY * ellipse.RadiusY;
            var p2 = ellipse.Center - axisY * ellipse.RadiusY;
            var p3 = ellipse.Center + ellipse.AxisX * ellipse.RadiusX;
            var p4 = ellipse.Center - ellipse.AxisX * ellipse.RadiusX;
            grips.AddRange(new ControlGrip[]{
                new ControlGrip{Name ="Center", Position = center, Element = element },
                new ControlGrip{Name ="Top", Position = p1, Element = element },
                new ControlGrip{Name ="Bottom", Position = p2, Element = element },
                new ControlGrip{Name ="Left", Position= p4, Element = element },
                new ControlGrip{Name ="Right", Position = p3, Element = element },
            });

            // 控制柄联动
            if (element.Parent is LcGroup)
            {
                // Inside a group, the element is marked selected and changed and is flagged for a
                // render data update, so the grips show on the grouped ellipse.
                var e = (LcEllipse)element;
                e.IsSelected = true;
                e.IsSelectChange = true;
                e.DirtyType = DirtyType.UpdateRenderData;
            }
            return grips.ToArray();
        }
        /// <summary>
        /// Drag state captured by SetDragGrip when a drag starts and read by DrawDragGrip.
        /// _radiusXY packs RadiusX and RadiusY into one Vector2.
        /// </summary>
        private LcEllipse _ellipse;
        private string _gripName;
        private Vector2 _position;
        private Vector2 _center;
        private Vector2 _radiusXY;
        private Vector2 _axisX;
        private Vector2 _axisY;
        /// <summary>
        /// Previews the drag from the cached start state. The center grip moves the center. Top or
        /// Bottom sets the Y radius, and Left or Right the X radius, to the cursor's distance from
        /// the center. Example: center (0,0) with Right dragged to (6,0) gives radius X 6.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            // Without a current UCS an identity matrix is used. The center is mapped through the
            // inverse UCS matrix, and the matrix angle is added to the rotation.
            var matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
            var center = _center;
            var radiusXY = _radiusXY;
            // Nothing is cached before the first SetDragGrip call, so no preview is drawn.
            if (center == null) return;
            switch (_gripName)
            {
                case "Center":
                    center = _position;
                    break;
                case "Top":
                case "Bottom":
                    radiusXY.Y = (_position - center).Length();
                    break;
                case "Left":
                case "Right":
                    radiusXY.X = (_position - center).Length();
                    break;
            }

            // The ellipse is rebuilt from the cached axis directions and radii, so the rotation
            // shown is the original one.
            var startPoint = center + radiusXY.Y * _axisY;
            var endPoint = center + radiusXY.X * _axisX;
            var radiusX = (endPoint - center).Length();
            var radiusY = (startPoint - center).Length();
            var rotate = (endPoint - center).Clone().Normalize().Angle() + matrix.GetAngle();
            // The arc angles and the direction come from the ellipse field set by GetControlGrips.
            canvas.DrawEllipse(LcPaint.Default, center.Clone().ApplyMatrix3(matrix), radiusX, radiusY, ellipse.StartAngle, ellipse.EndAngle, rotate, ellipse.IsClockwise);
        }

        /// <summary>
        /// Called in two phases. Calls with isEnd false refresh the cached grip name, cursor
        /// position, center, radii and axes for DrawDragGrip. The final call writes exactly one
        /// property through SetProps, and an unknown grip name returns without changes.
        /// </summary>
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            _ellipse = element as LcEllipse;

            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                _center = _ellipse.Center;
                _radiusXY = new Vector2(_ellipse.RadiusX, _ellipse.RadiusY);
                _axisX = _ellipse.AxisX;
                _axisY = Vector2.RotateInRadian(_axisX, Math.PI * 0.5);
            }
            else
            {
                int propNum = -1;
                object value = null;
                switch (grip.Name)
                {
                    case "Center":
                        propNum = PN_Center;
                        value = position;
                        break;
                    case "Top":
                    case "Bottom":
                        propNum = PN_RadiusY;
                        // The new radius is the release point's distance from the element's
                        // center, whatever the direction. Example: center (0,0) and release (0,3)
                        // set RadiusY to 3.
                        value = Vector2.Distance(_ellipse.Center, position);
                        break;
                    case "Left":
                    case "Right":
                        propNum = PN_RadiusX;
                        value = Vector2.Distance(_ellipse.Center, position);
                        break;
                    default:
                        return;
                }
                // SetProps receives a tuple of property number and value.
                _ellipse.SetProps((propNum, value));
            }
        }
        /// <summary>
        /// Builds the property panel entries for ellipses. Each getter reads the element's values,
        /// and each setter, where present, writes one value through SetProps with a PN_ number.
        /// Entries without a setter are read-only.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            return new List<PropertyObserver>
            {
                new PropertyObserver()
                {
                    Name="StartpX",
                    DisplayName="起点 X 坐标",
                    Getter=(LcElement ele)=>
                    {
                        // The start point is the first point that Ellipse2d.GetPoints returns for
                        // the arc; the end point entries below use the last one.
                        return Ellipse2d.GetPoints(-1,1, (ele as LcEllipse).Center, (ele as LcEllipse).RadiusX, (ele as LcEllipse).RadiusY, (ele as LcEllipse).StartAngle, (ele as LcEllipse).EndAngle, (ele as LcEllipse).Rotation, false)[0].X;
                    }
                },
                new PropertyObserver()
                {
                    Name="StartpY",
                    DisplayName="起点 Y 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return Ellipse2d.GetPoints(-1,1, (ele as LcEllipse).Center, (ele as LcEllipse).RadiusX,(ele as LcEllipse).RadiusY, (ele as LcEllipse).StartAngle, (ele as LcEllipse).EndAngle, (ele as LcEllipse).Rotation, false)[0].Y;
                    }
                },
                                new PropertyObserver()
                {
                    Name="StartpZ",
                    DisplayName="起点 Z 坐标",
                    Getter=(LcElement ele)=>
                    {
                        // The shape is planar, so every Z entry returns 0.
                        return 0;
                    }
                },
                new PropertyObserver()
                {
                    Name="CenterX",
                    DisplayName="圆心 X 坐标",
                    Getter=(LcElement ele)=>
                    {
                        // Shown rounded to 4 decimals. The setter builds a new center that keeps
                        // the other coordinate.
                        return Math.Round((ele as LcEllipse).Center.X,4);
                    },
                    Setter=(LcElement ele,object value)=>{
                        var eleRa = (ele as LcEllipse);
                        var centerPoi = new Vector2(Convert.ToDouble(value), eleRa.Center.Y);
                        eleRa.SetProps((PN_Center, centerPoi));
                    }
                },
                new PropertyObserver()
                {
                    Name="CenterY",
                    DisplayName="圆心 Y 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return Math.Round((ele as LcEllipse).Center.Y,4);
                    },
                    Setter=(LcElement ele,object value)=>{
                        var eleRa = (ele as LcEllipse);
                        var rt = Convert.ToDouble(value);
                        var centerPoi = new Vector2(eleRa.Center.X, rt);
                        eleRa.SetProps((PN_Center, centerPoi));
                    }
                },
                                new PropertyObserver()
                {
                    Name="CenterZ",
                    DisplayName="圆心 Z 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return 0;
                    }
                },
                new PropertyObserver()
                {
                    Name="EndpX",
                    DisplayName="端点 X 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return Ellipse2d.GetPoints(-1,1, (ele as LcEllipse).Center, (ele as LcEllipse).RadiusX, (ele as LcEllipse).RadiusY, (ele as LcEllipse).StartAngle, (ele as LcEllipse).EndAngle, (ele as LcEllipse).Rotation, false).Last().X;
                    }
                },
                new PropertyObserver()
                {
                    Name="EndpY",
                    DisplayName="端点 Y 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return Ellipse2d.GetPoints(-1,1, (ele as LcEllipse).Center, (ele as LcEllipse).RadiusX, (ele as LcEllipse).RadiusY, (ele as LcEllipse).StartAngle, (ele as LcEllipse).EndAngle, (ele as LcEllipse).Rotation, false).Last().Y;
                    }
                },
                                new PropertyObserver()
                {
                    Name="EndpZ",
                    DisplayName="端点 Z 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return 0;
                    }
                },
                new PropertyObserver()
                {
                    Name="MaxRidus",
                    DisplayName="长轴半径",
                    Getter=(LcElement ele)=>
                    {
                       // Shows the larger radius. The setter writes whichever radius is larger
                       // now, and on a tie RadiusY. Example: RadiusX 3 and RadiusY 5 write the new
                       // value to RadiusY.
                       return (ele as LcEllipse).RadiusX > (ele as LcEllipse).RadiusY?(ele as LcEllipse).RadiusX:(ele as LcEllipse).RadiusY;
                    },
                    Setter=(LcElement ele,object value)=>{
                        var ra = Convert.ToDouble(value);
                        if((ele as LcEllipse).RadiusX > (ele as LcEllipse).RadiusY)
                        {
                            (ele as LcEllipse).SetProps((PN_RadiusX, ra));
                        }
                        else
                        {
                            (ele as LcEllipse).SetProps((PN_RadiusY, ra));
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name="RidusY",
                    DisplayName="短轴半径",
                    Getter=(LcElement ele)=>
                    {
                        // Shows the smaller radius. On a tie this setter also writes RadiusY,
                        // because RadiusX < RadiusY is false.
                        return (ele as LcEllipse).RadiusX < (ele as LcEllipse).RadiusY?(ele as LcEllipse).RadiusX:(ele as LcEllipse).RadiusY;
                    },
                    Setter=(LcElement ele,object value)=>{
                        var ra = Convert.ToDouble(value);
                        if((ele as LcEllipse).RadiusX < (ele as LcEllipse).RadiusY)
                        {
                            (ele as LcEllipse).SetProps((PN_RadiusX, ra));
                        }
                        else
                        {
                            (ele as LcEllipse).SetProps((PN_RadiusY, ra));
                        }
                    }
                },
                new PropertyObserver()
                {
                    Name="RadiusProportion",
                    DisplayName="半径比例",
                    Getter=(LcElement ele)=>
                    {
                        // The ratio is RadiusX over RadiusY. The setter keeps RadiusX and sets
                        // RadiusY = RadiusX / ratio. Example: RadiusX 6 and ratio 2 give RadiusY
                        // 3.
                        return (ele as LcEllipse).RadiusX / (ele as LcEllipse).RadiusY;
                    },
                    Setter=(LcElement ele,object value)=>{
                        var ra = Convert.ToDouble(value);

                        (ele as LcEllipse).SetProps((PN_RadiusY, (ele as LcEllipse).RadiusX / ra));
                    }
                },
                new PropertyObserver()
                {
                    Name="StartAngle",
                    DisplayName="起点角度",
                    Getter=(LcElement ele)=>
                    {
                       // Radians are shown as whole degrees after % 360. Example: 7.0 rad is
                       // 401.07°, which gives 41. The setter converts degrees back to radians.
                       return Math.Round((ele as LcEllipse).StartAngle * 180/Math.PI %360,0);
                    },
                    Setter=(LcElement ele,object value)=>{
                        var ma=(ele as LcEllipse);
                        var ra = Convert.ToDouble(value)*Math.PI / 180.0;
                        ma.SetProps((PN_StartAngle, ra));
                    }
                },
                new PropertyObserver()
                {
                    Name="EndAngle",
                    DisplayName="终点角度",
                    Getter=(LcElement ele)=>
                    {
                       // Same degree conversion and rounding as the start angle.
                       return Math.Round((ele as LcEllipse).EndAngle * 180/Math.PI %360,0);
                    },
                    Setter=(LcElement ele,object value)=>{
                        var ma=(ele as LcEllipse);
                        var ra = Convert.ToDouble(value)*Math.PI / 180.0;
                        ma.SetProps((PN_EndAngle, ra));
                    }
                },
                                new PropertyObserver()
                {
                    Name="MaxX",
                    DisplayName="长轴矢量 X 坐标",
                    Getter=(LcElement ele)=>
                    {
                        // Vector of the major axis: along AxisX scaled by RadiusX, or along its
                        // perpendicular (−sin, cos) scaled by RadiusY when RadiusY is larger.
                        // Example: AxisX (0,1), RadiusX 2 and RadiusY 5 give θ 90°, MaxX −5 and
                        // MaxY 0.
                        var eleR = ele as LcEllipse;
                        // The direction is taken from atan2 of AxisX, which is a direction vector.
                        var Rotation_well=  Math.Atan2(eleR.AxisX.Y, eleR.AxisX.X) * 180 / Math.PI;
                        if(eleR.RadiusY >eleR.RadiusX)
                        {
                            return -Math.Sin(Rotation_well*Math.PI/ 180) *eleR.RadiusY;
                        }
                        return Math.Cos(Rotation_well* Math.PI / 180) * eleR.RadiusX;
                    }
                },
                new PropertyObserver()
                {
                    Name="MaxY",
                    DisplayName="长轴矢量 Y 坐标",
                    Getter=(LcElement ele)=>
                    {
                        var eleR = ele as LcEllipse;

                        // The Y component of the same major-axis vector, using the same comparison
                        // of the radii.
                        var Rotation_well=  Math.Atan2(eleR.AxisX.Y, eleR.AxisX.X) * 180 / Math.PI;
                        if(eleR.RadiusY >eleR.RadiusX)
                        {
                            return Math.Cos(Rotation_well*Math.PI/ 180) *eleR.RadiusY;
                        }
                        return Math.Sin(Rotation_well* Math.PI / 180) * eleR.RadiusX;
                    }
                },
                                new PropertyObserver()
                {
                    Name="MaxZ",
                    DisplayName="长轴矢量 Z 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return 0;
                    }
                },
                  new PropertyObserver()
                {
                    Name="MinX",
                    DisplayName="短轴矢量 X 坐标",
                    Getter=(LcElement ele)=>
                    {
                        // Vector of the minor axis, the mirror case of the major one: the
                        // perpendicular scaled by RadiusY when RadiusY is smaller, otherwise AxisX
                        // scaled by RadiusX. Example: AxisX (1,0), RadiusX 4 and RadiusY 2 give
                        // MinX 0 and MinY 2.
                        var eleR = ele as LcEllipse;

                        var Rotation_well= Math.Atan2(eleR.AxisX.Y, eleR.AxisX.X)*180 /Math.PI;
                        if(eleR.RadiusY <eleR.RadiusX)
                        {

                            return -Math.Sin(Rotation_well*Math.PI/ 180) *eleR.RadiusY;
                        }
                        return Math.Cos(Rotation_well* Math.PI / 180) * eleR.RadiusX;
                    }
                },
                new PropertyObserver()
                {
                    Name="MinY",
                    DisplayName="短轴矢量 Y 坐标",
                    Getter=(LcElement ele)=>
                    {
                        var eleR = ele as LcEllipse;
                        // The Y component of the minor-axis vector, using the same comparison of
                        // the radii.
                        var Rotation_well= Math.Atan2(eleR.AxisX.Y, eleR.AxisX.X)*180 / Math.PI;
                        if(eleR.RadiusY <eleR.RadiusX)
                        {
                            return Math.Cos(Rotation_well*Math.PI/ 180) *eleR.RadiusY;
                        }
                        return Math.Sin(Rotation_well* Math.PI / 180) * eleR.RadiusX;
                    }
                },
                                new PropertyObserver()
                {
                    Name="MinZ",
                    DisplayName="短轴矢量 Z 坐标",
                    Getter=(LcElement ele)=>
                    {
                        return 0;
                    }
                },
                new PropertyObserver()
                {
                    Name="Area",
                    DisplayName="面积",
                    Getter=(LcElement ele)=>
                    {
                        // The full ellipse area π·RadiusX·RadiusY, whatever the arc angles,
                        // rounded to 4 decimals. Example: radii 2 and 1 give 6.2832.
                        return Math.Round(Math.PI*(ele as LcEllipse).RadiusX*(ele as LcEllipse).RadiusY,4);
                    }
                },
            };
        }
    }
}
