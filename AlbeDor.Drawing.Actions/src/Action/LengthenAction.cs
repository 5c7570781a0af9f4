/*
 * Runs an interactive lengthen command that changes lines, arcs, ellipses and polylines by one of
 * several rules: a length or angle increment, a percentage, a total, or a dragged new endpoint.
 * LengthenTransform walks the prompts with labelled loops. Step 0 measures picked objects until a
 * mode keyword arrives, a mode section collects the value, and the modify loop at step5_1 picks
 * elements and hands them to the static helpers DELLengthen, DEALengthen or DYLengthen, which
 * reshape the element they receive. While a prompt waits, the viewport calls DrawTrans, which
 * chooses a preview by CurrentCMDName and runs the same helpers on clones of elements near the
 * mouse. Values entered in one step reach the later steps, the previews and the helpers through
 * fields, several of them static, and StartAction has to register this object as the transform
 * drawer before any preview can show.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// Interactive LEN command. It runs its prompt steps as an async state machine joined by goto
    /// labels, and draws a live preview through ITransformDrawer while each step waits for input.
    /// </summary>
    public class LengthenAction : ViewPortRtAction, ITransformDrawer
    {
        public static string CommandName;

        /// <summary>
        /// The single method "LEN" holds twelve prompts that LengthenTransform reads by position: 0
        /// for the mode choice, 1 to 4 for increments, 5 for the percentage, 6 to 9 for totals, and
        /// 10 and 11 for picking and the dynamic endpoint. Reordering the array changes which text
        /// each stage shows, and index 10 is shared by the dynamic loop and the modify loop.
        /// </summary>
        public static LcCreateMethod[] CreateMethods = new LcCreateMethod[]
        {
            new LcCreateMethod()
            {
                Name = "LEN",
                Description = "拉长",

                Steps = new LcCreateStep[]
                {
                    new LcCreateStep(){ Name = "Step0", Options="LENGTHEN 选择要测量的对象或 [增量(DE) 百分比(P) 总计(T) 动态(DY)]: " },
                    new LcCreateStep(){ Name = "Step1-1", Options="LENGTHEN 输入长度增量或[角度(A)]: " },
                    new LcCreateStep(){ Name = "Step1-2", Options="LENGTHEN 输入长度增量或[角度(A)]: 指定第二点: " },
                    new LcCreateStep(){ Name = "Step1-3", Options="LENGTHEN 输入角度增量: " },
                    new LcCreateStep(){ Name = "Step1-4", Options="LENGTHEN 输入角度增量: 指定第二点: " },
                    new LcCreateStep(){ Name = "Step2", Options="LENGTHEN 输入长度百分数:" },
                    new LcCreateStep(){ Name = "Step3-1", Options="LENGTHEN 指定总长度或 [角度(A)]: " },
                    new LcCreateStep(){ Name = "Step3-2", Options="LENGTHEN 指定总长度或 [角度(A)]: 指定第二点: " },
                    new LcCreateStep(){ Name = "Step3-3", Options="LENGTHEN 指定总角度: " },
                    new LcCreateStep(){ Name = "Step3-4", Options="LENGTHEN 指定总角度: 指定第二点: " },
                    new LcCreateStep(){ Name = "Step4-1", Options="LENGTHEN 选择要修改的对象或 [放弃(U)]:"},
                    new LcCreateStep(){ Name = "Step4-2", Options="LENGTHEN 指定新端点:"},
                }
            },
        };
        /// <summary>
        /// Set while a two-point length entry waits for its second point, in both increment and
        /// total mode. While it is set, the previews draw a rubber line from the stored first point
        /// instead of a changed element.
        /// </summary>
        private bool DELengthTempLine = false;//DE方式 线性是否执行拖拽线段
        private bool DEAngleTempLine = false;//DE方式 弧线是否执行拖拽线段
        /// <summary>
        /// Chooses where DrawTrans reads the preview's mouse position: false reads PointInputer,
        /// true reads ElementInputerOnce.
        /// </summary>
        private bool ElePointOrPointInputer = false;
        private double Length { get; set; }
        private double Angle { get; set; }
        private double Lpercentage { get; set; }
        /// <summary>
        /// Shared out target of every int.TryParse in the prompt loops, so it always holds the last
        /// integer parsed in any step.
        /// </summary>
        private int number;//输入的数字
        /// <summary>
        /// Signed length change handed to DELLengthen. Besides the entry steps, the percent and
        /// total branches of the modify loop and the DrawPLength and DrawTLength previews overwrite
        /// it for each element, so its value depends on whatever ran last.
        /// </summary>
        private double incrementLength;//图形长度增量
        Vector2 incrementLengthSP;//线性方式起点 
        Vector2 incrementLengthEP;//线性方式终点
        /// <summary>
        /// Holds radians when it comes from the increment prompts. The percent and total ellipse
        /// branches of the modify loop store degrees in it before they call DEALengthen.
        /// </summary>
        private double incrementAngle;//图形角度增量
        Vector2 incrementAngleSP;//弧线方式起点
        Vector2 incrementAngleEP;//弧线方式终点
        /// <summary>
        /// Target length for total mode. Typed values of zero or below are refused, a typed value
        /// after a first point is made absolute, and a two-point value is a distance, so it is
        /// never negative.
        /// </summary>
        private double overallLength;//总长度
        Vector2 overallLengthSP;//线性方式起点
        Vector2 overallLengthEP;//线性方式终点
        /// <summary>
        /// Static, so the value is shared by every instance and outlives a single run of the
        /// command. EllipseLengthen reads it.
        /// </summary>
        private static double overallAngle;//总角度
        Vector2 overallAngleSP;//弧线方式起点
        Vector2 overallAngleEP;//弧线方式终点
        /// <summary>
        /// For a percent shrink of a polyline this holds L × p. The segment walk removes segments
        /// until the summed length passes it.
        /// </summary>
        private double polylinePerLength;//一条多段线输入百分比的分界
        /// <summary>
        /// Static for the same reason: the static EllipseLengthen reads it in percent mode. It
        /// holds a fraction, e.g. 150% is 1.5.
        /// </summary>
        private static double percentNumber;//输入的百分比数字
        /// <summary>
        /// Element chosen in dynamic mode. DrawDYLength previews on a clone of it, and the dynamic
        /// loop changes it directly.
        /// </summary>
        private LcElement dySelectLcElement;//动态要被选元素
        /// <summary>
        /// Where that element was picked. It is compared with the element's two ends to decide
        /// which end follows the mouse.
        /// </summary>
        Vector2 dySelPoint = new Vector2(0, 0);//动态要被选点
        /// <summary>
        /// Second point entered in dynamic mode, the place the chosen end is moved to.
        /// </summary>
        Vector2 dyNewSelPoint = new Vector2(0, 0);//动态选择后的点
        /// <summary>
        /// The mode flags below are static so the static helpers can branch on them. They are not
        /// reset on cancel, so each step clears the other modes on entry.
        /// </summary>
        private static bool DETempDraw = false;//增量方式是否执行拖拽线段
        private static bool angleTempDraw = false;//角度方式是否执行拖拽线段
        private static bool PTempDraw = false;//百分比方式是否执行拖拽线段
        private static bool TTempDraw = false;//总长度方式是否执行拖拽线段
        private bool DYempDraw = false;//动态方式是否执行拖拽线段
        /// <summary>
        /// Switch key for DrawTrans: "LEN", "DE", "P", "T" or "DY". Null or any other value makes
        /// the preview draw nothing.
        /// </summary>
        private string CurrentCMDName;

        /// <summary>
        /// The inputers are created anew on each LengthenTransform call. DrawTrans reads InputP
        /// from PointInputer and ElementInputerOnce, so those two must exist before the viewport
        /// draws a preview.
        /// </summary>
        private ElementSetInputer ElementInputers { get; set; }
        private ElementInputerOnce ElementInputerOnce { get; set; }
        private PointInputer PointInputer { get; set; }
        private CmdTextInputer CmdTextInputer { get; set; }

        /// <summary>
        /// Writes the command name to the command line as soon as the action is built. The
        /// parameterless constructor below writes nothing and sets nothing.
        /// </summary>
        public LengthenAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令 ：LEN");
        }

        public LengthenAction() { }
        /// <summary>
        /// Returns the same instance so construction and viewport setup can be chained. vportRt has
        /// to be set before LengthenTransform runs, because StartAction and every preview read it.
        /// </summary>
        public LengthenAction SetViewport(ViewportRuntime vportRt)
        {
            this.vportRt = vportRt;

            return this;
        }
        /// <summary>
        /// 拉长
        /// </summary>
        public async void LengthenTransform(string[] args = null)
        {
            this.currExcuteName = "LengthenTransform";
            // StartAction comes first so that any action already running is cancelled and this
            // object is the transform drawer before the first prompt appears.
            this.StartAction();
            // "LEN" makes DrawTrans highlight the elements under the mouse while step 0 waits.
            this.CurrentCMDName = "LEN";
            // angleTempDraw is static and can still be true from an earlier run that chose an
            // angle option. Clearing it here keeps this run in length mode until "A" is typed.
            angleTempDraw = false;
            LcCreateMethod method = CreateMethods[0];
            ElementInputers = new ElementSetInputer(this.docEditor);
            ElementInputerOnce = new ElementInputerOnce(docEditor);
            PointInputer = new PointInputer(this.docEditor);
            CmdTextInputer = new CmdTextInputer(this.docEditor);

            // Step 0 repeats until a mode keyword is given. Picking an object only reports its
            // length (and angle for arcs) and prompts again.
            while (true)
            {
                LcCreateStep step1 = method.Steps[0];

                // Element picks use SetInputUnState; value prompts use SetInputEditValue so typed
                // numbers reach Option.
                ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState(); ;
                // As used here, the result carries a typed keyword in Option, the picked element
                // in ValueX and the pick point in Extent.
                var res1 = await ElementInputerOnce.Execute(step1.Options);

                if (ElementInputers.isCancelled) { Cancel(); return; }
                // A null result cancels and then jumps to end, so EndAction also runs. The
                // isCancelled test just above returns without reaching EndAction.
                if (res1 == null) { Cancel(); goto end; }

                if (res1.Option != null || res1.ValueX != null)
                {
                    if (res1.Option == "DE")
                    {
                        // DE sets the preview key, and the break falls straight into the section
                        // labelled loop, which collects the increment.
                        this.CurrentCMDName = "DE";
                        break;
                    }
                    else if (res1.Option == "P")
                    {
                        this.CurrentCMDName = "P";

                        // Percent mode jumps past the increment and angle sections to the
                        // percentage prompt.
                        goto step2_1;
                    }
                    else if (res1.Option == "T")
                    {
                        this.CurrentCMDName = "T";
                        goto step2_2;
                    }
                    else if (res1.Option == "DY")
                    {
                        // Dynamic mode leaves CurrentCMDName at "LEN", so the preview keeps
                        // highlighting nearby elements until an element is picked and the key
                        // becomes "DY".
                        goto step2_5;
                    }
                    // Anything other than a keyword is treated as a picked element. It is only
                    // measured and reported, not changed, and the loop asks again.
                    var el = (LcElement)res1.ValueX;
                    if (el != null)
                    {

                        if (el is LcArc arc)
                        {
                            // The length is rounded to four decimal places for display only.
                            double lenth = Math.Round(el.GetCurve().Length, 4);
                            // Arc sweep in degrees. A negative value wraps by +360; for example,
                            // start 350 and end 10 give -340 + 360 = 20.
                            double angle = (arc.EndAngle * 180 / Math.PI) - (arc.StartAngle * 180 / Math.PI);
                            if (angle < 0) { angle = angle + 360; }
                            // The sweep is shown in whole degrees; for example, 19.6 shows as 20.
                            double angle2 = Math.Round(angle, 0);
                            PointInputer.WriteInfo("当前长度" + lenth.ToString(), "\t夹角" + angle2.ToString(), "");
                        }
                        else
                        {
                            // Elements other than arcs report their length only, rounded the same
                            // way.
                            double lenth = Math.Round(el.GetCurve().Length, 4);
                            PointInputer.WriteInfo("当前长度" + lenth.ToString(), "", "");
                        }
                    }
                }
                else
                {
                    // An empty result with neither keyword nor element repeats the prompt text as
                    // a message and loops.
                    PointInputer.WriteInfo("LENGTHEN 选择要测量的对象或 [增量(DE) 百分比(P) 总计(T) 动态(DY)]: ", "", "");
                }
            }

        // Reached only by falling out of the step 0 loop after "DE"; no goto targets this label.
        loop:
            while (true)
            {
                // The percent and total flags are static and can remain set from an earlier run.
                // Clearing them on each pass leaves increment mode as the only one of the three
                // that the modify loop can take.
                PTempDraw = false;
                TTempDraw = false;
                DYempDraw = false;
                LcCreateStep step2 = method.Steps[1];
                PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var res2 = await PointInputer.Execute(step2.Options);

                if (PointInputer.isCancelled) { Cancel(); return; }
                if (res2 == null) { Cancel(); goto end; }
                // No point was picked, so the reply is typed text: an integer length, "A" for
                // angle mode, or anything else, which gives an error message and a repeat.
                if (res2.ValueX == null)
                {
                    // Only whole numbers parse here. Text such as "2.5" falls through to the
                    // keyword checks and then the error prompt.
                    if (int.TryParse(res2.Option, out number))
                    {
                        // int.TryParse accepts a sign, so "-5" gives an increment of -5 here.
                        incrementLength = (double)number;
                        //逐步增大长度依添加增量长度
                        DETempDraw = true;
                        // DETempDraw selects the increment branch of the modify loop.
                        // angleTempDraw is still false from the start of the run, so that loop
                        // takes its length paths.
                        goto step5_1;//执行操作1
                    }
                    else if (res2.Option != null && res2.Option.ToUpper() == "A")
                    {
                        // "A" in either case switches to the angle increment prompts. From here
                        // the modify loop and DrawDELength use the angle helpers.
                        angleTempDraw = true;
                        goto step2_3;

                    }
                    else
                    {
                        PointInputer.WriteInfo("需要数值距离、两点或选项关键字。", "", "");

                    }
                }
                else
                {
                    // A picked point starts a two-point entry. The cast assumes ValueX holds a
                    // Vector2 whenever it is not null.
                    incrementLengthSP = (Vector2)res2.ValueX;
                    //绘制起始点线段
                    DELengthTempLine = true;

                    LcCreateStep step3 = method.Steps[2];
                    ElePointOrPointInputer = false;
                    PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                    // The second prompt accepts a point, a typed integer or "A". An unrecognised
                    // reply only prints a message, and the outer loop then begins again at the
                    // first prompt.
                    var res3 = await PointInputer.Execute(step3.Options);

                    if (PointInputer.isCancelled) { Cancel(); return; }
                    if (res3 == null) { Cancel(); goto end; }
                    if (res3.ValueX != null)
                    {
                        incrementLengthEP = (Vector2)res3.ValueX;
                        //取消绘制起始点线段
                        DELengthTempLine = false;

                        // Two picked points give the increment as their distance, so it is never
                        // negative.
                        incrementLength = Vector2.Distance(incrementLengthSP, incrementLengthEP);
                        DETempDraw = true;
                        goto step5_1;//执行操作1
                    }
                    else
                    {
                        // Typing a number after the first point drops that point and uses the
                        // number, as in the single-prompt case.
                        if (int.TryParse(res3.Option, out number))
                        {
                            incrementLength = (double)number;
                            //逐步增大长度依添加增量长度
                            DETempDraw = true;
                            goto step5_1;//执行操作1
                        }
                        else if (res3.Option != null && res3.Option.ToUpper() == "A")
                        {
                            //取消绘制起始点线段
                            DELengthTempLine = false;
                            angleTempDraw = true;
                            goto step2_3;//执行操作3

                        }
                        else
                        {
                            PointInputer.WriteInfo("需要数值距离、两点或选项关键字。", "", "");
                        }
                    }
                }

            }

        // Collects an angle increment as typed whole degrees or as two points. Each success leaves
        // the value in incrementAngle and reaches the modify loop with both DETempDraw and
        // angleTempDraw set.
        step2_3:
            while (true)
            {
                LcCreateStep step4 = method.Steps[3];
                // Point prompts in this section read the preview mouse from PointInputer.
                ElePointOrPointInputer = false;
                PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var res4 = await PointInputer.Execute(step4.Options);


                if (PointInputer.isCancelled) { Cancel(); return; }
                if (res4 == null) { Cancel(); goto end; }
                if (res4.ValueX == null)
                {
                    if (int.TryParse(res4.Option, out number))
                    {
                        // Typed degrees are stored as radians. For example, 30 becomes about
                        // 0.5236.
                        incrementAngle = (double)number * (Math.PI / 180);
                        DETempDraw = true;
                        goto step5_1;//执行操作1
                    }
                    else
                    {
                        // Only whole-number input is accepted here; anything else repeats the
                        // prompt.
                        PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                    }
                }
                else
                {
                    incrementAngleSP = (Vector2)res4.ValueX;
                    // Starts the rubber line from the first angle point while the second point is
                    // awaited.
                    DEAngleTempLine = true;

                    LcCreateStep step5 = method.Steps[4];
                    ElePointOrPointInputer = false;
                    PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                    var res5 = await PointInputer.Execute(step5.Options);

                    if (PointInputer.isCancelled) { Cancel(); return; }
                    if (res5 == null) { Cancel(); goto end; }
                    if (res5.ValueX != null)
                    {
                        incrementAngleEP = (Vector2)res5.ValueX;
                        DEAngleTempLine = false;

                        // Angle between the two picked points, used directly as the increment.
                        incrementAngle = Vector2.GetAngle(incrementAngleSP, incrementAngleEP);
                        DETempDraw = true;
                        goto step5_1;//执行操作1
                    }
                    else
                    {
                        // A typed number after the first point replaces that point and is
                        // converted from degrees in the same way as at the first prompt.
                        if (int.TryParse(res5.Option, out number))
                        {
                            incrementAngle = (double)number * (Math.PI / 180);
                            DETempDraw = true;
                            goto step5_1;//执行操作1
                        }
                        else
                        {
                            PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                        }
                    }
                }
            }

        // Percent entry goes through the text inputer, so the typed text arrives in ValueX rather
        // than Option. The modify loop checks DETempDraw before PTempDraw, so clearing the static
        // increment flag here keeps a leftover increment run from taking over.
        step2_1:
            while (true)
            {
                TTempDraw = false;
                DETempDraw = false;
                DYempDraw = false;
                LcCreateStep step6 = method.Steps[5];
                CmdTextInputer.InputSystem.DynamicInput.SetInputEditValue();
                var res6 = await CmdTextInputer.Execute(step6.Options);
                if (CmdTextInputer.isCancelled) { Cancel(); return; }
                if (res6 == null) { Cancel(); goto end; }
                // Integer only: "12.5" or "abc" prints a message and asks again.
                if (int.TryParse(res6.ValueX, out number))
                {
                    // Zero or negative percentages are refused and the prompt repeats.
                    if (number <= 0)
                    {
                        PointInputer.WriteInfo("值必须为 正且非零。", "", "");
                        continue;
                    }
                    else
                    {
                        // Percentage turned into a factor. For example, 150 becomes 1.5.
                        percentNumber = (double)number / 100;
                        // PTempDraw makes both the modify loop and EllipseLengthen work from
                        // percentNumber.
                        PTempDraw = true;

                        goto step5_1;
                    }

                }
                else
                {
                    PointInputer.WriteInfo("需要数值。", "", "");

                }
            }
        // Total-length entry. DETempDraw is tested before TTempDraw in the modify loop, so the
        // increment flag and the percent flag are cleared on each pass.
        step2_2:
            while (true)
            {
                PTempDraw = false;
                DETempDraw = false;
                DYempDraw = false;
                LcCreateStep step7 = method.Steps[6];
                PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var res7 = await PointInputer.Execute(step7.Options);
                if (PointInputer.isCancelled) { Cancel(); return; }
                if (res7 == null) { Cancel(); goto end; }
                // With no point, the reply is a typed positive integer, "A" for the total angle,
                // or anything else, which gives an error message.
                if (res7.ValueX == null)
                {
                    if (int.TryParse(res7.Option, out number))
                    {
                        if (number <= 0)
                        {
                            PointInputer.WriteInfo("值必须为 正且非零。", "", "");
                            continue;
                        }
                        else
                        {
                            overallLength = number;
                            TTempDraw = true;
                            goto step5_1;
                        }

                    }
                    else if (res7.Option != null && res7.Option.ToUpper() == "A")
                    {
                        // "A" moves to the total-angle prompts. TTempDraw together with
                        // angleTempDraw later sends arcs and ellipses to DEALengthen.
                        angleTempDraw = true;
                        goto step2_4;

                    }
                    else
                    {
                        PointInputer.WriteInfo("需要数值距离、两点或选项关键字。", "", "");

                    }
                }
                else
                {
                    // First point of a two-point total. The rubber line uses the same flag as
                    // increment mode, but DrawTLength draws it from overallLengthSP.
                    overallLengthSP = (Vector2)res7.ValueX;
                    DELengthTempLine = true;

                    LcCreateStep step8 = method.Steps[7];
                    PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                    var res8 = await PointInputer.Execute(step8.Options);
                    if (PointInputer.isCancelled) { Cancel(); return; }
                    if (res8 == null) { Cancel(); goto end; }
                    if (res8.ValueX != null)
                    {
                        overallLengthEP = (Vector2)res8.ValueX;
                        DELengthTempLine = false;

                        // The distance between the two points becomes the total; for example,
                        // (0,0) and (30,40) give 50.
                        overallLength = Vector2.Distance(overallLengthSP, overallLengthEP);
                        TTempDraw = true;
                        goto step5_1;
                    }
                    else
                    {
                        if (int.TryParse(res8.Option, out number))
                        {
                            // Typed total lengths lose their sign here, so -50 and 50 give the
                            // same target.
                            overallLength = Math.Abs(number);
                            DELengthTempLine = false;
                            TTempDraw = true;
                            goto step5_1;
                        }
                        else if (res8.Option != null && res8.Option.ToUpper() == "A")
                        {
                            DELengthTempLine = false;
                            angleTempDraw = true;
                            goto step2_4;

                        }
                        else
                        {
                            PointInputer.WriteInfo("需要数值距离、两点或选项关键字。", "", "");

                        }
                    }

                }
            }

        // Total-angle entry. Typed whole degrees are stored in radians in the static overallAngle,
        // which EllipseLengthen reads; two points give the value through Vector2.GetAngle.
        step2_4:
            while (true)
            {
                LcCreateStep step9 = method.Steps[8];
                PointInputer.InputSystem.DynamicInput.SetInputEditValue();
                var res9 = await PointInputer.Execute(step9.Options);
                if (PointInputer.isCancelled) { Cancel(); return; }
                if (res9 == null) { Cancel(); goto end; }
                if (res9.ValueX == null)
                {
                    if (int.TryParse(res9.Option, out number))
                    {
                        // For example, 90 becomes about 1.5708 rad.
                        overallAngle = (double)number * (Math.PI / 180);
                        TTempDraw = true;
                        goto step5_1;
                    }
                    else
                    {
                        PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                    }
                }
                else
                {
                    overallAngleSP = (Vector2)res9.ValueX;
                    // Rubber line from the first total-angle point while the second point is
                    // awaited.
                    DEAngleTempLine = true;

                    LcCreateStep step10 = method.Steps[9];
                    var res10 = await PointInputer.Execute(step10.Options);
                    if (PointInputer.isCancelled) { Cancel(); return; }
                    if (res10 == null) { Cancel(); goto end; }
                    if (res10.ValueX != null)
                    {
                        overallAngleEP = (Vector2)res10.ValueX;
                        DEAngleTempLine = false;

                        overallAngle = Vector2.GetAngle(overallAngleSP, overallAngleEP);
                        TTempDraw = true;
                        goto step5_1;
                    }
                    else
                    {
                        // A typed number after the first point replaces that point, converted from
                        // degrees as above.
                        if (int.TryParse(res10.Option, out number))
                        {
                            overallAngle = (double)number * (Math.PI / 180);
                            TTempDraw = true;
                            goto step5_1;
                        }
                        else
                        {
                            PointInputer.WriteInfo("需要有效的数值角度 或两点。", "", "");
                        }
                    }
                }
            }

        // Dynamic mode. Each pass picks an element and then a new endpoint, applies the change and
        // starts over. Only a cancel or a null result leaves this loop.
        step2_5:
            while (true)
            {
                LcCreateStep step11 = method.Steps[10];
                ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var res11 = await ElementInputerOnce.Execute(step11.Options);
                if (ElementInputerOnce.isCancelled) { Cancel(); return; }
                if (res11 == null) { Cancel(); goto end; }

                // Extent is the pick point. It later decides which end of the element moves.
                dySelectLcElement = (LcElement)res11.ValueX;
                // The cast assumes the pick supplied an extent point.
                dySelPoint = (Vector2)res11.Extent;

                // Only now does the preview switch to DrawDYLength, with dySelectLcElement and
                // dySelPoint already set for it.
                this.CurrentCMDName = "DY";
                LcCreateStep step12 = method.Steps[11];
                // The element picker is used again for the endpoint. Only the Extent of this
                // result is read, so whatever element it returns is ignored.
                var res12 = await ElementInputerOnce.Execute(step12.Options);
                if (ElementInputerOnce.isCancelled) { Cancel(); return; }
                if (res12 == null) { Cancel(); goto end; }

                dyNewSelPoint = (Vector2)res12.Extent;
                // This applies the dynamic change to the picked element itself, then clears the
                // mode so the preview stops.
                DYLengthen(dySelectLcElement,dyNewSelPoint,dySelPoint);
                this.CurrentCMDName = null;
            }

          // Modify loop shared by the increment, percent and total modes. The mode flags are
          // tested in that order and the first true one decides the branch. If none is true, the
          // loop ends.
          step5_1:
            while (true)
            {
                // Repeats picking objects to change with the chosen mode and value. An empty pick
                // (Extent null) ends the loop.
                LcCreateStep step12 = method.Steps[10];
                // From here the preview reads the mouse from the element picker instead of the
                // point picker.
                ElePointOrPointInputer = true;
                ElementInputerOnce.InputSystem.DynamicInput.SetInputUnState();
                var res12 = await ElementInputerOnce.Execute(step12.Options);
                if (ElementInputerOnce.isCancelled) { Cancel(); return; }
                // Unlike the other steps, a null result here breaks out instead of jumping. It
                // still reaches end, so EndAction runs after Cancel.
                if (res12 == null) { Cancel(); break; }
                if (res12.Extent == null) { break; }
                // A pick with a point but no element changes nothing, and the prompt repeats.
                LcElement el = (LcElement)res12.ValueX;


                if (el != null)
                {
                    if (DETempDraw == true)
                    {
                        // Arcs are checked using a clone's angles before the real arc is changed.
                        if (el is LcArc arc)
                        {
                            LcArc cur = el.Clone() as LcArc;
                            double arc1 = cur.StartAngle;
                            double arc2 = cur.EndAngle;
                            double arc3 = Math.Abs(arc1 - arc2);

                            // Same length-to-angle step as DELLengthen, so the check here rejects
                            // the input before the arc is touched.
                            double arc4 = (incrementLength / (2 * Math.PI * cur.Radius)) * (2 * Math.PI);
                            // The sweep must be at least the angle increment and at least the
                            // length increment turned into an angle. For example, radius 10 and a
                            // length of 5 give arc4 = 0.5 rad, so an arc sweeping 0.4 rad is
                            // refused.
                            if (arc3 < incrementAngle || arc3 < arc4)
                            {
                                PointInputer.WriteInfo("角度无效。", "", "");
                            }
                            else
                            {
                                if (angleTempDraw == true)
                                {
                                    // The static helpers change el itself, so the drawing element
                                    // is edited directly here, unlike the previews, which pass
                                    // clones.
                                    LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        // Only a non-null result is marked with DirtyType.Change.
                                        // A refused change leaves the element unmarked.
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                                else
                                {
                                    LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                            }
                        }
                        else if (el is LcEllipse el2)
                        {
                            LcEllipse cur = el.Clone() as LcEllipse;
                            // Ellipse sweep in degrees, wrapping through 0. For example, 300→60
                            // gives 120. An increment larger than 360 minus the sweep would carry
                            // the end past the other end.
                            double arc1 = (cur.StartAngle * (180 / Math.PI)) % 360;
                            double arc2 = (cur.EndAngle * (180 / Math.PI)) % 360;
                            double Angle = 0;
                            if (arc2 > arc1)
                            {
                                Angle = arc2 - arc1;
                            }
                            else
                            {
                                Angle = 360 - (arc1 - arc2);
                            }

                            // incrementAngle is in radians here and is turned into degrees for the
                            // test. With a 300° sweep up to 60° can be added, so 30° (0.5236 rad)
                            // passes and 90° is refused.
                            if (incrementAngle * 180 / Math.PI > (360 - Angle))
                            {
                                PointInputer.WriteInfo("角度无效。", "", "");
                            }
                            else
                            {
                                if (angleTempDraw == true)
                                {
                                    LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Lines and polylines go through DELLengthen. Any other type makes it
                            // return null, and nothing is marked.
                            LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                            if (el1 != null)
                            {
                                el1.DirtyType = DirtyType.Change;
                            }
                        }

                    }
                    else if (PTempDraw == true)
                    {
                        if (el is LcArc arc)
                        {
                            LcArc cur = el.Clone() as LcArc;
                            // Signed length change. For example, length 20 at 50% gives 20 × (0.5
                            // - 1) = -10, and at 150% gives +10.
                            incrementLength = (el.GetCurve().Length) * (percentNumber - 1);

                            double arc1 = cur.StartAngle;
                            double arc2 = cur.EndAngle;
                            double arc3 = Math.Abs(arc1 - arc2);

                            // For p below 1 the increment, and so arc4, is negative and cannot
                            // trip the second test. For p above 1 the added angle must not exceed
                            // the current sweep.
                            double arc4 = (incrementLength / (2 * Math.PI * cur.Radius)) * (2 * Math.PI);
                            if (arc3 < incrementAngle || arc3 < arc4)
                            {
                                PointInputer.WriteInfo("生成零长度几何图形。", "", "");
                            }
                            else
                            {
                                // A negative increment becomes a negative angle in ArcLengthen,
                                // which moves the chosen end the opposite way to a growing change.
                                LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                                if (el1 != null)
                                {
                                    el1.DirtyType = DirtyType.Change;
                                }
                            }
                        }
                        else if (el is LcEllipse)
                        {
                            LcEllipse cur = el.Clone() as LcEllipse;

                            double arc1 = (cur.StartAngle * (180 / Math.PI)) % 360;
                            double arc2 = (cur.EndAngle * (180 / Math.PI)) % 360;
                            double Angle = 0;
                            if (arc2 > arc1)
                            {
                                Angle = arc2 - arc1;
                            }
                            else
                            {
                                Angle = 360 - (arc1 - arc2);
                            }
                            // Ellipse percent change as an angle in degrees: sweep × (1 - p). It
                            // is positive when shrinking.
                            incrementAngle = Angle * (1 - percentNumber);
                            // Growing (p above 1) gives a negative incrementAngle. Shrinking, or
                            // exactly 100%, goes straight to DEALengthen.
                            if (percentNumber > 1)
                            {
                                if ((incrementAngle - Angle) > (360 - Angle))
                                {
                                    PointInputer.WriteInfo("生成零长度几何图形。", "", "");
                                }
                                else
                                {
                                    // Because PTempDraw is set, EllipseLengthen recomputes this
                                    // value itself from percentNumber, so the argument passed here
                                    // does not change the result.
                                    LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                            }
                            else
                            {


                                LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                if (el1 != null)
                                {
                                    el1.DirtyType = DirtyType.Change;
                                }

                            }
                        }
                        else if (el is LcPolyLine el3)
                        {
                            // el4 is the picked element itself, not a clone. The segment cuts
                            // below therefore change the drawing element before DELLengthen moves
                            // the kept end.
                            LcPolyLine el4 = el as LcPolyLine;
                            List<Curve2d> el4Curves = el4.PolyLine.Curve2ds;
                            // Shrinking removes whole segments and passes on only the overshoot.
                            // Growing passes the full difference to one end.
                            if (percentNumber < 1)
                            {
                                // Target length after scaling, which is L × p. For example, L 100
                                // and 40% give 40.
                                polylinePerLength = el.GetCurve().Length + ((el.GetCurve().Length) * (percentNumber - 1));
                                double length1 = 0;
                                int number1 = 0;
                                // True when the pick is nearer the first point, so that side is
                                // cut and the segments are counted from the last one.
                                if (PolyLinePLength(el4Curves, (Vector2)res12.Extent) == true)
                                {
                                    // Walks segments from the last one back toward index 0, adding
                                    // lengths until they pass the target. The segments from
                                    // number1 onward are kept. The overshoot (sum minus target)
                                    // becomes incrementLength for DELLengthen. For example, last
                                    // segments 30 + 25 against 40 stop with an overshoot of 15.
                                    for (int i = el4Curves.Count - 1; i >= 0; i--)
                                    {
                                        length1 += el4Curves[i].Length;
                                        number1 = i;
                                        if (length1 > polylinePerLength)
                                        {
                                            incrementLength = length1 - polylinePerLength;
                                            // GetRange builds a new list and assigns it to the
                                            // polyline, which drops the leading segments from the
                                            // element being edited.
                                            el4.PolyLine.Curve2ds = el4Curves.GetRange(number1, el4Curves.Count - number1);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // Same walk from the front. RemoveRange below shortens the
                                    // existing list in place, dropping every segment after
                                    // number1.
                                    for (int i = 0; i < el4Curves.Count; i++)
                                    {
                                        length1 += el4Curves[i].Length;
                                        number1 = i;
                                        if (length1 > polylinePerLength)
                                        {

                                            incrementLength = length1 - polylinePerLength;
                                            // Keeps indexes 0 to number1. For example, with four
                                            // segments and number1 = 1, the two segments from
                                            // index 2 are removed.
                                            el4Curves.RemoveRange(number1 + 1, el4Curves.Count - (number1 + 1));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // For p of 1 or more the whole difference goes to one end: 100 at
                                // 120% gives 20, and 100% gives 0.
                                incrementLength = (el.GetCurve().Length) * (percentNumber - 1);
                            }

                            // DELLengthen then picks the nearer end of the trimmed polyline and
                            // moves it by incrementLength.
                            LcElement el5 = DELLengthen(incrementLength, el4, (Vector2)res12.Extent);
                            if (el5 != null)
                            {
                                el5.DirtyType = DirtyType.Change;
                            }
                        }
                        else
                        {
                            // Other types use the same formula; for example, a line of 40 at 75%
                            // gives 40 × (0.75 − 1) = −10.
                            incrementLength = (el.GetCurve().Length) * (percentNumber - 1);
                            LcElement el2 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                            if (el2 != null)
                            {
                                el2.DirtyType = DirtyType.Change;
                            }
                        }

                    }
                    else if (TTempDraw == true)
                    {
                        if (el is LcArc arc)
                        {
                            LcArc cur = el.Clone() as LcArc;

                            // For example, a target of 30 on an arc of length 20 gives +10.
                            incrementLength = overallLength - cur.Arc.Length;

                            double arc1 = cur.StartAngle;
                            double arc2 = cur.EndAngle;
                            double arc3 = Math.Abs(arc1 - arc2);

                            double arc4 = (incrementLength / (2 * Math.PI * cur.Radius)) * (2 * Math.PI);
                            if (arc3 < incrementAngle || arc3 < arc4)
                            {
                                PointInputer.WriteInfo("角度无效。", "", "");
                            }
                            else
                            {
                                if (angleTempDraw == true)
                                {
                                    // Total-angle mode: the increment is the target sweep minus
                                    // the current sweep, both in radians. For example, a 1.5
                                    // target on a 1.0 sweep gives 0.5.
                                    incrementAngle = overallAngle - Math.Abs(cur.EndAngle - cur.StartAngle);
                                    LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                                else
                                {
                                    LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                            }
                        }
                        else if (el is LcEllipse el2)
                        {
                            // Ellipse totals are handled in degrees.
                            LcEllipse cur = el.Clone() as LcEllipse;
                            double arc1 = (cur.StartAngle * (180 / Math.PI)) % 360;
                            double arc2 = (cur.EndAngle * (180 / Math.PI)) % 360;
                            double Angle = 0;
                            if (arc2 > arc1)
                            {
                                Angle = arc2 - arc1;
                            }
                            else
                            {
                                Angle = 360 - (arc1 - arc2);
                            }

                            // The target is turned into degrees before the current degree sweep is
                            // subtracted.
                            incrementAngle = overallAngle * 180 / Math.PI - Angle;

                            // With a 120° sweep at most 240° can be added, so a 300° target
                            // (increment 180) passes and any target over 360° is refused.
                            if (incrementAngle > (360 - Angle))
                            {
                                PointInputer.WriteInfo("角度无效。", "", "");
                            }
                            else
                            {
                                if (angleTempDraw == true)
                                {
                                    // TTempDraw is set, so EllipseLengthen recomputes the
                                    // increment from overallAngle on its own.
                                    LcElement el1 = LengthenAction.DEALengthen(incrementAngle, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                                else
                                {
                                    // DELLengthen has no ellipse case, so this call returns null
                                    // and nothing is marked.
                                    LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                                    if (el1 != null)
                                    {
                                        el1.DirtyType = DirtyType.Change;
                                    }
                                }
                            }
                        }
                        else if (el is LcPolyLine el3)
                        {
                            // As in percent mode, el4 is the drawing element itself and is trimmed
                            // in place.
                            LcPolyLine el4 = el as LcPolyLine;
                            List<Curve2d> el4Curves = el4.PolyLine.Curve2ds;
                            if (overallLength > el.GetCurve().Length)
                            {
                                // Longer target: the whole difference is added at the chosen end.
                                // Shorter target: segments are cut first, and the overshoot is
                                // passed on.
                                incrementLength = overallLength - el.GetCurve().Length;
                            }
                            else
                            {
                                // For a shorter target this is the same segment walk as a percent
                                // shrink, with overallLength as the length to keep.
                                double length1 = 0;
                                int number1 = 0;
                                if (PolyLinePLength(el4Curves, (Vector2)res12.Extent) == true)
                                {
                                    for (int i = el4Curves.Count - 1; i >= 0; i--)
                                    {
                                        length1 += el4Curves[i].Length;
                                        number1 = i;
                                        if (length1 > overallLength)
                                        {
                                            incrementLength = length1 - overallLength;
                                            el4.PolyLine.Curve2ds = el4Curves.GetRange(number1, el4Curves.Count - number1);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < el4Curves.Count; i++)
                                    {
                                        length1 += el4Curves[i].Length;
                                        number1 = i;
                                        if (length1 > overallLength)
                                        {
                                            incrementLength = length1 - overallLength;
                                            el4Curves.RemoveRange(number1 + 1, el4Curves.Count - (number1 + 1));
                                            break;
                                        }
                                    }
                                }
                            }

                            // The nearer end of the resulting polyline is moved by
                            // incrementLength, whether that value is the full difference or the
                            // overshoot.
                            LcElement el5 = DELLengthen(incrementLength, el4, (Vector2)res12.Extent);
                            if (el5 != null)
                            {
                                el5.DirtyType = DirtyType.Change;
                            }


                        }
                        else
                        {
                            // For example, a line of 40 with a target of 50 gives +10, and a
                            // target of 30 gives −10.
                            incrementLength = overallLength - el.GetCurve().Length;
                            LcElement el1 = LengthenAction.DELLengthen(incrementLength, el, (Vector2)res12.Extent);
                            if (el1 != null)
                            {
                                el1.DirtyType = DirtyType.Change;
                            }
                        }

                    }
                    else
                    {
                        // With no mode flag set, the loop stops and the action ends.
                        break;
                    }



                }

            }

        // Reached by the null-result and empty-pick exits. The isCancelled exits return earlier
        // and skip EndAction.
        end:;
            EndAction();

        }

        /// <summary>
        /// DetachEvents is empty, so cancelling removes the prompt and then runs the base cancel.
        /// </summary>
        public override void Cancel()
        {

            DetachEvents();

            commandCtrl.DeletePrompt();
            base.Cancel();
        }
        /// <summary>
        /// Called for each preview frame. The mouse position comes from whichever inputer is
        /// active, and CurrentCMDName selects the preview. It always returns null.
        /// </summary>
        public virtual Matrix3 DrawTrans(LcCanvas2d canvas)
        {
            Vector2 mousePoint = new Vector2(0, 0);


            mousePoint = this.PointInputer.InputP;
            if (ElePointOrPointInputer == true)
            {
                mousePoint = this.ElementInputerOnce.InputP;
            }

            switch (this.CurrentCMDName)
            {
                case "LEN":
                    DrawLength(canvas, mousePoint);
                    break;
                case "DE":
                    DrawDELength(canvas, mousePoint);
                    break;
                case "P":
                    DrawPLength(canvas, mousePoint);
                    break;
                case "T":
                    DrawTLength(canvas, mousePoint);
                    break;
                case "DY":
                    DrawDYLength(canvas,mousePoint, dySelPoint);
                    break;
            }
            return null;

        }
        /// <summary>
        /// Neither the cache drawer nor NeedUpdateCache is used by this class's own code.
        /// </summary>
        public void DrawCache(LcCanvas2d canvas) { }
        public bool NeedUpdateCache { get; set; }

        /// <summary>
        /// Highlights every element within 5 units of the mouse, i.e. a 10 × 10 box, before a mode
        /// is chosen.
        /// </summary>
        public void DrawLength(LcCanvas2d canvas, Vector2 mPoint)
        {
            Box2 box = new Box2();
            Vector2 Threshold = new Vector2(5, 5);
            box.Set(mPoint.Clone() + Threshold, mPoint.Clone() - Threshold);
            foreach (var lcElement in vportRt.ActiveElementSet.Elements)
            {
                // Every element in the active set is tested against the box on each preview frame.
                if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                {
                    Curve2d curve = lcElement.GetCurve();

                    LcPaint paint = new LcPaint
                    {
                        Color = new Color(65288, -1, -1, 1),
                        IsStroke = true,
                    };
                    canvas.DrawCurve(paint, curve);
                }
            }

        }

        /// <summary>
        /// While the second point is pending, it draws a rubber-band line from the first point.
        /// Otherwise it previews the change on clones of the elements near the mouse, so the
        /// drawing itself is not changed.
        /// </summary>
        public void DrawDELength(LcCanvas2d canvas, Vector2 mPoint)
        {
            // Until the first point is picked the start field is unset. The return skips drawing a
            // line from it.
            if (incrementLengthSP == null)
            {
                if (DELengthTempLine == true)
                {
                    return;
                }

            }
            if (incrementAngleSP == null)
            {
                if (DEAngleTempLine == true)

                    return;

            }
            // Drawing order: a pending rubber line wins over any element preview, then comes angle
            // mode, then length mode.
            if (DELengthTempLine == true)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, incrementLengthSP, mPoint);
            }
            else if (DEAngleTempLine == true)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, incrementAngleSP, mPoint);
            }
            else if (angleTempDraw == true)
            {
                Box2 box = new Box2();
                Vector2 Threshold = new Vector2(5, 5);
                box.Set(mPoint.Clone() + Threshold, mPoint.Clone() - Threshold);
                foreach (var lcElement in vportRt.ActiveElementSet.Elements)
                {
                    if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                    {
                        if (lcElement is LcArc)
                        {
                            // The mouse position stands in for the pick point, so the end nearest
                            // the mouse is the one previewed as moving.
                            LcElement el6 = DEALengthen(incrementAngle, lcElement.Clone(), mPoint);
                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (el6 != null)
                            {
                                canvas.DrawCurve(paint, el6.GetCurve());
                            }

                        }
                        else if (lcElement is LcEllipse)
                        {
                            LcElement el6 = DEALengthen(incrementAngle, lcElement.Clone(), mPoint);
                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (el6 != null)
                            {
                                canvas.DrawCurve(paint, el6.GetCurve());
                            }

                        }
                        else
                        {
                            // This message is written on each frame for each unsupported element
                            // inside the box.
                            PointInputer.WriteInfo("无法以角度方式拉长此对象。", "", "");
                        }

                    }
                }
            }
            else
            {
                Box2 box = new Box2();
                Vector2 Threshold = new Vector2(5, 5);
                // Same 5-unit box as the angle preview.
                box.Set(mPoint + Threshold, mPoint - Threshold);
                foreach (var lcElement in vportRt.ActiveElementSet.Elements)
                {
                    if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                    {
                        if (lcElement is LcPolyLine)
                        {
                            // Polylines are drawn through their PolyLine curve. A null result from
                            // DELLengthen, for unsupported end segments, draws nothing.
                            LcPolyLine lcpolyline = DELLengthen(incrementLength, lcElement.Clone(), mPoint) as LcPolyLine;
                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (lcpolyline != null)
                            {
                                canvas.DrawCurve(paint, lcpolyline.PolyLine);
                            }

                        }

                        else
                        {
                            // Lines and arcs preview through GetCurve. DELLengthen returns null
                            // for other types and for arcs whose sweep is smaller than the change,
                            // so those draw nothing.
                            LcElement el6 = DELLengthen(incrementLength, lcElement.Clone(), mPoint);
                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (el6 != null)
                            {
                                canvas.DrawCurve(paint, el6.GetCurve());
                            }


                        }

                    }
                }
            }
        }

        /// <summary>
        /// True when mPoint is nearer the polyline's first point than its last point. False for any
        /// mix of end segments other than Line2d/Arc2d, so those polylines are always trimmed from
        /// the end.
        /// </summary>
        public bool PolyLinePLength(List<Curve2d> oldLcPolyLineCurve2Ds, Vector2 mPoint)
        {
            // First() and Last() throw on an empty segment list.
            Curve2d firstCurve = oldLcPolyLineCurve2Ds.First();
            Curve2d lastCurve = oldLcPolyLineCurve2Ds.Last();

            // Only Line2d and Arc2d ends are compared: Start or Startp at the first segment, and
            // End or Endp at the last.
            if (firstCurve is Line2d)
            {
                if (lastCurve is Line2d)
                {
                    Line2d line2dFirst = firstCurve as Line2d;

                    Line2d line2dLast = lastCurve as Line2d;
                    double distance = Vector2.Distance(mPoint, line2dFirst.Start);
                    double distance2 = Vector2.Distance(mPoint, line2dLast.End);
                    // A tie counts as the end side.
                    if (distance < distance2)
                    {
                        return true;
                    }
                    else { return false; }
                }
                else if (lastCurve is Arc2d)
                {
                    Line2d line2dFirst = firstCurve as Line2d;

                    Arc2d arc2dLast = lastCurve as Arc2d;
                    double distance = Vector2.Distance(mPoint, line2dFirst.Start);
                    double distance2 = Vector2.Distance(mPoint, arc2dLast.Endp);
                    if (distance < distance2)
                    {
                        return true;
                    }
                    else { return false; }
                }
                else
                {
                    return false;
                }
            }
            else if (firstCurve is Arc2d)
            {
                if (lastCurve is Arc2d)
                {
                    Arc2d arc2dFirst = firstCurve as Arc2d;
                    Arc2d arc2dLast = lastCurve as Arc2d;
                    double distance = Vector2.Distance(mPoint, arc2dFirst.Startp);
                    double distance2 = Vector2.Distance(mPoint, arc2dLast.Endp);
                    if (distance < distance2)
                    {
                        return true;
                    }
                    else { return false; }
                }
                else if (lastCurve is Line2d)
                {
                    Arc2d arc2dFirst = firstCurve as Arc2d;
                    Line2d line2dLast = lastCurve as Line2d;
                    double distance = Vector2.Distance(mPoint, arc2dFirst.Startp);
                    double distance2 = Vector2.Distance(mPoint, line2dLast.End);
                    if (distance < distance2)
                    {
                        return true;
                    }
                    else { return false; }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }
        /// <summary>
        /// Percent-mode preview. It mirrors the percent branch of the modify loop on clones and,
        /// like that branch, writes incrementLength and polylinePerLength, so these fields change
        /// on every frame the mouse is near an element.
        /// </summary>
        public void DrawPLength(LcCanvas2d canvas, Vector2 mPoint)
        {
            Box2 box = new Box2();
            Vector2 Threshold = new Vector2(5, 5);
            box.Set(mPoint + Threshold, mPoint - Threshold);
            foreach (var lcElement in vportRt.ActiveElementSet.Elements)
            {
                if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                {
                    if (lcElement is LcPolyLine)
                    {
                        // The clone's segment list is the one trimmed below, so the cuts apply to
                        // the copy being previewed.
                        LcPolyLine el4 = lcElement.Clone() as LcPolyLine;
                        List<Curve2d> el4Curves = el4.PolyLine.Curve2ds;
                        if (percentNumber < 1)
                        {
                            polylinePerLength = lcElement.GetCurve().Length + ((lcElement.GetCurve().Length) * (percentNumber - 1));
                            double length1 = 0;
                            int number1 = 0;
                            if (PolyLinePLength(el4Curves, mPoint) == true)
                            {
                                for (int i = el4Curves.Count - 1; i >= 0; i--)
                                {
                                    length1 += el4Curves[i].Length;
                                    number1 = i;
                                    if (length1 > polylinePerLength)
                                    {
                                        incrementLength = length1 - polylinePerLength;
                                        el4.PolyLine.Curve2ds = el4Curves.GetRange(number1, el4Curves.Count - number1);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                for (int i = 0; i < el4Curves.Count; i++)
                                {
                                    length1 += el4Curves[i].Length;
                                    number1 = i;
                                    if (length1 > polylinePerLength)
                                    {
                                        incrementLength = length1 - polylinePerLength;
                                        el4Curves.RemoveRange(number1 + 1, el4Curves.Count - (number1 + 1));
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            incrementLength = (lcElement.GetCurve().Length) * (percentNumber - 1);
                        }
                        LcPolyLine lcpolyline = DELLengthen(incrementLength, el4, mPoint) as LcPolyLine;

                        LcPaint paint = new LcPaint
                        {
                            Color = new Color(65531, -1, -1, 1),
                            IsStroke = true,
                        };
                        if (lcpolyline != null)
                        {
                            canvas.DrawCurve(paint, lcpolyline.PolyLine);
                        }
                    }
                    else if (lcElement is LcEllipse)
                    {
                        // Once the percentage is entered and PTempDraw is set, EllipseLengthen
                        // replaces the passed incrementAngle with the percent value.
                        LcElement el6 = DEALengthen(incrementAngle, lcElement.Clone(), mPoint);
                        LcPaint paint = new LcPaint
                        {
                            Color = new Color(65531, -1, -1, 1),
                            IsStroke = true,
                        };
                        if (el6 != null)
                        {
                            canvas.DrawCurve(paint, el6.GetCurve());
                        }
                    }
                    else
                    {
                        // Same formula as the modify loop; for example, a length of 40 at 75%
                        // gives −10.
                        incrementLength = (lcElement.GetCurve().Length) * (percentNumber - 1);
                        LcElement el6 = DELLengthen(incrementLength, lcElement.Clone(), mPoint);

                        LcPaint paint = new LcPaint
                        {
                            Color = new Color(65531, -1, -1, 1),
                            IsStroke = true,
                        };
                        if (el6 != null)
                        {
                            canvas.DrawCurve(paint, el6.GetCurve());
                        }



                    }

                }
            }

        }

        /// <summary>
        /// Total-mode preview in the same order as DrawDELength: a pending rubber line first, then
        /// the angle preview, then the length preview, using the total-mode start points.
        /// </summary>
        public void DrawTLength(LcCanvas2d canvas, Vector2 mPoint)
        {
            // Same guards as DrawDELength, applied to the total-mode start points.
            if (overallLengthSP == null)
            {
                if (DELengthTempLine == true)
                {
                    return;
                }

            }
            if (overallAngleSP == null)
            {
                if (DEAngleTempLine == true)

                    return;

            }
            if (DELengthTempLine == true)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, overallLengthSP, mPoint);
            }
            else if (DEAngleTempLine == true)
            {
                canvas.DrawLine(Constants.AuxOrangePaint, overallAngleSP, mPoint);
            }
            else if (angleTempDraw == true)
            {
                Box2 box = new Box2();
                // Total mode uses a 100-unit margin around the mouse, much wider than the 5 used
                // by the other previews.
                Vector2 Threshold = new Vector2(100, 100);
                box.Set(mPoint.Clone() + Threshold, mPoint.Clone() - Threshold);
                foreach (var lcElement in vportRt.ActiveElementSet.Elements)
                {
                    if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                    {
                        // Arcs and ellipses share one call here. When TTempDraw is set,
                        // EllipseLengthen turns overallAngle into the ellipse increment itself.
                        if (lcElement is LcArc || lcElement is LcEllipse)
                        {
                            LcElement el6 = DEALengthen(incrementAngle, lcElement.Clone(), mPoint);
                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (el6 != null)
                            {
                                canvas.DrawCurve(paint, el6.GetCurve());
                            }
                        }
                        else
                        {
                            PointInputer.WriteInfo("无法以角度方式拉长此对象。", "", "");

                        }

                    }
                }
            }

            else
            {
                Box2 box = new Box2();
                Vector2 Threshold = new Vector2(100, 100);
                box.Set(mPoint + Threshold, mPoint - Threshold);
                foreach (var lcElement in vportRt.ActiveElementSet.Elements)
                {
                    if (lcElement.IntersectWithBox(box.ToPolygon(), null))
                    {
                        if (lcElement is LcPolyLine)
                        {
                            // Cloned first so the segment walk and the cuts act on the copy.
                            LcPolyLine lcPolyLine = lcElement.Clone() as LcPolyLine;
                            List<Curve2d> oldLcPolyLineCurve2Ds = lcPolyLine.PolyLine.Curve2ds;

                            double length1 = 0;
                            int number1 = 0;
                            // A longer target adds the whole difference. A shorter target cuts
                            // segments and passes on the overshoot, as in the modify loop.
                            if (overallLength > lcElement.GetCurve().Length)
                            {
                                incrementLength = overallLength - lcElement.GetCurve().Length;
                            }
                            else
                            {
                                if (PolyLinePLength(oldLcPolyLineCurve2Ds, mPoint) == true)
                                {
                                    for (int i = oldLcPolyLineCurve2Ds.Count - 1; i >= 0; i--)
                                    {
                                        length1 += oldLcPolyLineCurve2Ds[i].Length;
                                        number1 = i;
                                        if (length1 > overallLength)
                                        {
                                            incrementLength = length1 - overallLength;
                                            lcPolyLine.PolyLine.Curve2ds = oldLcPolyLineCurve2Ds.GetRange(number1, oldLcPolyLineCurve2Ds.Count - number1);
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    for (int i = 0; i < oldLcPolyLineCurve2Ds.Count; i++)
                                    {
                                        length1 += oldLcPolyLineCurve2Ds[i].Length;
                                        number1 = i;
                                        if (length1 > overallLength)
                                        {
                                            incrementLength = length1 - overallLength;
                                            oldLcPolyLineCurve2Ds.RemoveRange(number1 + 1, oldLcPolyLineCurve2Ds.Count - (number1 + 1));
                                            break;
                                        }
                                    }
                                }
                            }

                            LcPolyLine lcpolyline = DELLengthen(incrementLength, lcPolyLine, mPoint) as LcPolyLine;

                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (lcpolyline != null)
                            {
                                canvas.DrawCurve(paint, lcpolyline.PolyLine);
                            }



                        }
                        else
                        {
                            // Other elements use the difference between the target and the current
                            // length.
                            incrementLength = overallLength - lcElement.GetCurve().Length;
                            LcElement el6 = DELLengthen(incrementLength, lcElement.Clone(), mPoint);

                            LcPaint paint = new LcPaint
                            {
                                Color = new Color(65531, -1, -1, 1),
                                IsStroke = true,
                            };
                            if (el6 != null)
                            {
                                canvas.DrawCurve(paint, el6.GetCurve());
                            }


                        }
                    }
                }
            }
        }
        /// <summary>
        /// Dynamic preview applies DYLengthen to a clone. Only lines, arcs and ellipses are
        /// handled; anything else only writes a message.
        /// </summary>
        public void DrawDYLength(LcCanvas2d canvas, Vector2 mPoint,Vector2 dySelPoint)
        {
            if (dySelectLcElement is LcLine || dySelectLcElement is LcArc || dySelectLcElement is LcEllipse)
            {
                // Runs on a clone so the preview follows the mouse without changing the picked
                // element. The committed change happens in the dynamic loop.
                LcElement el6 = DYLengthen(dySelectLcElement.Clone(), mPoint, dySelPoint);
                LcPaint paint = new LcPaint
                {
                    Color = new Color(65531, -1, -1, 1),
                    IsStroke = true,
                };
                if (el6 != null)
                {
                    canvas.DrawCurve(paint, el6.GetCurve());
                }
            }
            else
            {
                // Other types get only this message, written on each frame.
                PointInputer.WriteInfo("无法以动态点方式拉长此对象。", "", "");
            }

        }
        /// <summary>
        /// An unknown or null name falls back to the first method.
        /// </summary>
        private LcCreateMethod GetMethod(string method)
        {
            if (method == null)
            {
                return CreateMethods[0];
            }

            var rtn = CreateMethods.FirstOrDefault(m => m.Name == method);
            if (rtn == null) return CreateMethods[0];

            return rtn;
        }

        /// <summary>
        /// Empty here; Cancel calls it.
        /// </summary>
        protected void DetachEvents()
        {
        }

        /// <summary>
        /// Any action already running is cancelled first, so only one action holds the viewport.
        /// This action then becomes its transform drawer.
        /// </summary>
        public void StartAction()
        {
            if (vportRt.CheckStatus(ViewportStatus.InAction))
            {
                vportRt.CancelCurrentAction();
            }
            // SetTransformDrawer hands this object to the viewport as its ITransformDrawer, the
            // source of the DrawTrans previews.
            vportRt.SetTransformDrawer(this);
            vportRt.SetStatus(ViewportStatus.InAction, true);
            // Both the viewport status and the command centre are marked as in action.
            vportRt.CommandCenter.InAction = true;
            commandCtrl.DeletePrompt();
        }
        
        //线性方式拉长
        public static Line2d LineLengthen(double incrementLength, Line2d line2d, Vector2 mPoint)
        {
            if (line2d != null)
            {
                Vector2 SP = line2d.Start;
                Vector2 EP = line2d.End;
                double slope = 0;
                // For a vertical line the slope stays 0, so the vertical cases further down test
                // SP.X == EP.X and move Y directly instead of using the slope.
                if (EP.X != SP.X)
                {
                    // For example, (0,0) to (4,3) gives a slope of 0.75.
                    slope = (EP.Y - SP.Y) / (EP.X - SP.X);
                }


                // k is the y-intercept, so that a new X can be turned into a point on the same
                // line.
                double k = SP.Y - slope * SP.X;
                if (Vector2.Distance(mPoint, SP) < Vector2.Distance(mPoint, EP))
                {
                    // When the mouse is left of the start on a sloped or horizontal line, X grows
                    // by incrementLength / sqrt(1 + m²). With slope 0.75 and increment 10,
                    // sqrt(1.5625) is 1.25, so X moves by 8 and Y by 6.
                    if (mPoint.X < SP.X && SP.X != EP.X)
                    {
                        // The X shift for a given length along a line of slope m is length /
                        // sqrt(1 + m²). For example, slope 1 and increment 10 give an X shift of
                        // about 7.07, with Y following through y = m·x + k.
                        double x1 = SP.X + (incrementLength / Math.Sqrt(1 + slope * slope));
                        double y1 = slope * x1 + k;
                        // New coordinates are narrowed to float here, so results carry
                        // single-precision rounding.
                        return new Line2d(new Vector2((float)x1, (float)y1), EP);
                    }
                    else
                    {
                        // Vertical lines move Y by the full increment. For a start at (0,0) with
                        // the mouse below it and an increment of 5, the new start is (0,5); with
                        // the mouse above it, (0,−5).
                        if (SP.X == EP.X)
                        {
                            if (mPoint.Y < SP.Y)
                            {
                                double y2 = SP.Y + incrementLength;

                                return new Line2d(new Vector2((float)SP.X, (float)y2), EP);
                            }
                            else
                            {
                                double y3 = SP.Y - incrementLength;

                                return new Line2d(new Vector2((float)SP.X, (float)y3), EP);
                            }
                        }
                        else
                        {
                            // When the mouse is at or right of the start, X shrinks by the same
                            // amount instead.
                            double x4 = SP.X - (incrementLength / Math.Sqrt(1 + slope * slope));
                            double y4 = slope * x4 + k;

                            return new Line2d(new Vector2((float)x4, (float)y4), EP);

                        }

                    }

                }
                else
                {
                    // The end side follows the same rules, with EP in place of SP.
                    if (mPoint.X < EP.X && SP.X != EP.X)
                    {
                        double x1 = EP.X + (incrementLength / Math.Sqrt(1 + slope * slope));
                        double y1 = slope * x1 + k;
                        Vector2 vec = new Vector2((float)x1, (float)y1);

                        return new Line2d(SP, vec);
                    }
                    else
                    {
                        if (SP.X == EP.X)
                        {
                            if (mPoint.Y < EP.Y)
                            {
                                double y2 = EP.Y + incrementLength;
                                Vector2 vec = new Vector2((float)EP.X, (float)y2);

                                return new Line2d(SP, vec);
                            }
                            else
                            {
                                double y3 = EP.Y - incrementLength;
                                Vector2 vec = new Vector2((float)EP.X, (float)y3);

                                return new Line2d(SP, vec);
                            }
                        }
                        else
                        {
                            double x4 = EP.X - (incrementLength / Math.Sqrt(1 + slope * slope));
                            double y4 = slope * x4 + k;
                            Vector2 vec = new Vector2((float)x4, (float)y4);

                            return new Line2d(SP, vec);

                        }
                    }
                }
            }
            return null;
        }

        //弧线方式弧线拉长
        public static Arc2d ArcLengthen(double incrementAngle, Arc2d arc2d, Vector2 mPoint)
        {
            if (arc2d != null)
            {
                if (Vector2.Distance(mPoint, arc2d.Startp) < Vector2.Distance(mPoint, arc2d.Endp))
                {
                    // The start angle is pulled back by the increment so the sweep grows. The
                    // modulo keeps the value inside (-2π, 2π), and Cos/Sin accept either sign.
                    double Angle = (arc2d.StartAngle - incrementAngle) % (2 * Math.PI);
                    return Arc2d.CreatePCE(new Vector2(arc2d.Center.X + arc2d.Radius * Math.Cos(Angle), arc2d.Center.Y + arc2d.Radius * Math.Sin(Angle)), arc2d.Center, arc2d.Endp, false);
                }
                else
                {
                    // The end angle is pushed forward by the increment; for example, 1.0 rad plus
                    // 0.5 gives 1.5 rad.
                    double Angle = (arc2d.EndAngle + incrementAngle) % (2 * Math.PI);
                    Vector2 end = new Vector2(arc2d.Center.X + arc2d.Radius * Math.Cos(Angle), arc2d.Center.Y + arc2d.Radius * Math.Sin(Angle));
                    return Arc2d.CreatePCE(arc2d.Startp, arc2d.Center, end, false);
                }
            }
            return null;
        }

        //椭圆弧方式
        public static Ellipse2d EllipseLengthen(double incrementAngle, LcEllipse lcellipse, Vector2 mPoint)
        {
            if (lcellipse.Ellipse != null)
            {
                Ellipse2d ellipse2d = lcellipse.Ellipse;
                // SP and EP serve only to decide which end is nearer the mouse.
                Vector2 SP = Ellipse2d.GetEllipseSP(ellipse2d);
                Vector2 EP = Ellipse2d.GetEllipseEP(ellipse2d);
                double arc1 = (ellipse2d.StartAngle * (180 / Math.PI)) % 360;
                double arc2 = (ellipse2d.EndAngle * (180 / Math.PI)) % 360;
                double Angle = 0;
                // Sweep in degrees, wrapping through 0. For example, start 300 and end 60 give 360
                // - (300 - 60) = 120.
                if (arc2 > arc1)
                {
                    Angle = arc2 - arc1;
                }
                else
                {
                    Angle = 360 - (arc1 - arc2);
                }
                // Percent mode moves the start forward to shrink, while the other modes move it
                // backward to grow.
                if (PTempDraw == true)
                {
                    // In percent mode the passed increment is ignored. With a 120° sweep and 50%,
                    // the increment is 120 × (1 - 0.5) = 60, and moving the start forward by it
                    // shrinks the sweep to 60°.
                    incrementAngle = Angle * (1 - percentNumber); ;
                    if (Vector2.Distance(mPoint, SP) < Vector2.Distance(mPoint, EP))
                    {
                        // The start moves forward; for example, a start of 300° with an increment
                        // of 60° gives 360 % 360 = 0, stored as 0 rad.
                        double Angle1 = ((arc1 + incrementAngle) % 360) / 180 * Math.PI;
                        lcellipse.SetProps((LcEllipse.PN_StartAngle, Angle1));
                        lcellipse.SetProps((LcEllipse.PN_StartAngle, Angle1));
                        return lcellipse.Ellipse;

                    }
                    else
                    {
                        // Adding 360 keeps the subtraction from going negative before the modulo.
                        // For example, end 20 and increment 60 give 380 - 60 = 320.
                        if (arc2 < incrementAngle)
                        {
                            arc2 += 360;
                        }
                        double Angle2 = ((arc2 - incrementAngle) % 360) / 180 * Math.PI;
                        lcellipse.SetProps((LcEllipse.PN_EndAngle, Angle2));
                        return lcellipse.Ellipse;
                    }

                }
                else
                {
                    if (TTempDraw == true)
                    {
                        // Total-angle mode: overallAngle is stored in radians, so it is turned
                        // into degrees before the current sweep is subtracted.
                        incrementAngle = overallAngle * 180 / Math.PI - Angle;

                    }
                    if (DETempDraw == true)
                    {
                        // Increments entered in DE mode are stored in radians and are turned into
                        // degrees to match arc1/arc2.
                        incrementAngle = incrementAngle * 180 / Math.PI;
                    }
                    if (Vector2.Distance(mPoint, SP) < Vector2.Distance(mPoint, EP))
                    {
                        // Same wrap guard as the end side. For example, start 10 and increment 30
                        // give 370 - 30 = 340.
                        if (arc1 < incrementAngle)
                        {
                            arc1 += 360;
                        }
                        double Angle1 = ((arc1 - incrementAngle) % 360) / 180 * Math.PI;

                        lcellipse.SetProps((LcEllipse.PN_StartAngle, Angle1));
                        return lcellipse.Ellipse;

                    }
                    else
                    {
                        // The end moves forward: 60° plus 30° gives 90°, stored as about 1.5708
                        // rad.
                        double Angle2 = ((arc2 + incrementAngle) % 360) / 180 * Math.PI;
                        lcellipse.SetProps((LcEllipse.PN_EndAngle, Angle2));
                        return lcellipse.Ellipse;
                    }
                }
            }
            return null;
        }

        //线性方式多段线拉长-PolyLineLine2d
        public static Line2d PolyLineLineLengthen(double incrementLength, Line2d line2dFirst, Line2d line2dLast, Vector2 mPoint)
        {
            if (line2dLast == null)
            {
                Vector2 SP = line2dFirst.Start;
                Vector2 EP = line2dFirst.End;
                double slope = 0;
                if (EP.X != SP.X)
                {
                    slope = (EP.Y - SP.Y) / (EP.X - SP.X);
                }


                double k = SP.Y - slope * SP.X;
                // Same shift as LineLengthen: a mouse left of Start moves X by +incrementLength /
                // sqrt(1 + m²), and any other position moves it by the negative of that.
                if (mPoint.X < SP.X && SP.X != EP.X)
                {
                    double x1 = SP.X + (incrementLength / Math.Sqrt(1 + slope * slope));
                    double y1 = slope * x1 + k;
                    line2dFirst.Start = new Vector2((float)x1, (float)y1);
                    return line2dFirst;
                }
                else
                {
                    if (SP.X == EP.X)
                    {
                        if (mPoint.Y < SP.Y)
                        {
                            double y2 = SP.Y + incrementLength;
                            line2dFirst.Start = new Vector2((float)SP.X, (float)y2);
                            return line2dFirst;

                        }
                        else
                        {
                            double y3 = SP.Y - incrementLength;
                            line2dFirst.Start = new Vector2((float)SP.X, (float)y3);
                            return line2dFirst;

                        }
                    }
                    else
                    {
                        double x4 = SP.X - (incrementLength / Math.Sqrt(1 + slope * slope));
                        double y4 = slope * x4 + k;
                        line2dFirst.Start = new Vector2((float)x4, (float)y4);
                        return line2dFirst;
                    }
                }
            }
            else
            {
                if (line2dFirst == null)
                {
                    Vector2 SP1 = line2dLast.Start;
                    Vector2 EP1 = line2dLast.End;
                    // For a vertical last segment the slope stays 0. The later
                    // SP1.X == EP1.X test handles the vertical case by moving Y instead.
                    double slope1 = EP1.X != SP1.X ? (EP1.Y - SP1.Y) / (EP1.X - SP1.X) : 0;
                    double k1 = SP1.Y - slope1 * SP1.X;
                    if (mPoint.X < EP1.X && SP1.X != EP1.X)
                    {
                        double x2 = EP1.X + (incrementLength / Math.Sqrt(1 + slope1 * slope1));
                        double y2 = slope1 * x2 + k1;
                        line2dLast.End = new Vector2((float)x2, (float)y2);
                        return line2dLast;

                    }
                    else
                    {
                        if (SP1.X == EP1.X)
                        {
                            if (mPoint.Y < EP1.Y)
                            {
                                double y4 = EP1.Y + incrementLength;
                                line2dLast.End = new Vector2((float)EP1.X, (float)y4);
                                return line2dLast;

                            }
                            else
                            {
                                double y5 = EP1.Y - incrementLength;
                                line2dLast.End = new Vector2((float)EP1.X, (float)y5);
                                return line2dLast;

                            }
                        }
                        else
                        {
                            double x3 = EP1.X - (incrementLength / Math.Sqrt(1 + slope1 * slope1));
                            double y3 = slope1 * x3 + k1;
                            line2dLast.End = new Vector2((float)x3, (float)y3);
                            return line2dLast;

                        }
                    }
                }

            }
            return null;
        }

        //弧线方式
        public static Arc2d PolyLineArcLengthen(double incrementLength, Arc2d arc2dFirst, Arc2d arc2dLast, Vector2 mPoint)
        {
            if (arc2dLast == null)
            {
                Vector2 SP = arc2dFirst.Startp.Clone();
                Vector2 EP = arc2dFirst.Endp.Clone();
                Vector2 MP = arc2dFirst.Midp.Clone();

                double angle1;
                // Which way the free end turns is chosen by whether the chord midpoint lies above
                // the arc midpoint, i.e. whether the arc bulges downward or upward.
                if (new Vector2((SP.X + EP.X) / 2, (SP.Y + EP.Y) / 2).Y > MP.Y)
                {
                    // Length to angle: L / (2πr) × 2π equals L / r. For example, 10 on radius 5
                    // gives 2 rad.
                    angle1 = (incrementLength / (2 * Math.PI * arc2dFirst.Radius)) * (2 * Math.PI);
                    // For example, a start of 1.0 rad with an increment of 10 on radius 5 gives 2
                    // rad, so the new start angle is −1.0 rad, which the modulo leaves as it is,
                    // and Startp is recomputed on the circle from it.
                    arc2dFirst.StartAngle = (arc2dFirst.StartAngle - angle1) % (2 * Math.PI);
                    arc2dFirst.Startp = new Vector2(arc2dFirst.Center.X + arc2dFirst.Radius * Math.Cos(arc2dFirst.StartAngle), arc2dFirst.Center.Y + arc2dFirst.Radius * Math.Sin(arc2dFirst.StartAngle));
                    return arc2dFirst;
                }
                else
                {
                    angle1 = (incrementLength / (2 * Math.PI * arc2dFirst.Radius)) * (2 * Math.PI);
                    arc2dFirst.StartAngle = (arc2dFirst.StartAngle + angle1) % (2 * Math.PI);
                    arc2dFirst.Startp = new Vector2(arc2dFirst.Center.X + arc2dFirst.Radius * Math.Cos(arc2dFirst.StartAngle), arc2dFirst.Center.Y + arc2dFirst.Radius * Math.Sin(arc2dFirst.StartAngle));

                    return arc2dFirst;
                }
            }
            else
            {
                if (arc2dFirst == null)
                {
                    Vector2 SP = arc2dLast.Startp.Clone();
                    Vector2 EP = arc2dLast.Endp.Clone();
                    Vector2 MP = arc2dLast.Midp.Clone();

                    double angle2;

                    // Same bulge test for the last arc. Each branch pushes EndAngle the opposite
                    // way to the matching first-arc case.
                    if (new Vector2((SP.X + EP.X) / 2, (SP.Y + EP.Y) / 2).Y > MP.Y)
                    {
                        angle2 = (incrementLength / (2 * Math.PI * arc2dLast.Radius)) * (2 * Math.PI);
                        arc2dLast.EndAngle = (arc2dLast.EndAngle + angle2) % (2 * Math.PI);
                        arc2dLast.Endp = new Vector2(arc2dLast.Center.X + arc2dLast.Radius * Math.Cos(arc2dLast.EndAngle), arc2dLast.Center.Y + arc2dLast.Radius * Math.Sin(arc2dLast.EndAngle));
                        return arc2dLast;
                    }
                    else
                    {
                        angle2 = (incrementLength / (2 * Math.PI * arc2dLast.Radius)) * (2 * Math.PI);

                        arc2dLast.EndAngle = (arc2dLast.EndAngle - angle2) % (2 * Math.PI);
                        arc2dLast.Endp = new Vector2(arc2dLast.Center.X + arc2dLast.Radius * Math.Cos(arc2dLast.EndAngle), arc2dLast.Center.Y + arc2dLast.Radius * Math.Sin(arc2dLast.EndAngle));
                        return arc2dLast;
                    }
                }
            }
            return null;
        }

        //线性方式-长度拉长
        public static LcElement DELLengthen(double incrementLength, LcElement lcElement, Vector2 mPoint)
        {

            if (lcElement != null)
            {
                if (lcElement is LcLine)
                {
                    LcLine lcline = (LcLine)lcElement;
                    Line2d line2d = LineLengthen(incrementLength, lcline.Line, mPoint);
                    // The new line from LineLengthen replaces the curve, and the bounding box is
                    // reset after the geometry changes.
                    lcline.SetCurve(line2d);
                    lcline.ResetBoundingBox();
                    return lcline;
                }
                else if (lcElement is LcArc)
                {
                    //弧形拉长
                    LcArc lcarc = (LcArc)lcElement;

                    double arc1 = lcarc.StartAngle;
                    double arc2 = lcarc.EndAngle;
                    double arc3 = Math.Abs(arc1 - arc2);

                    // Length turned into a sweep angle (increment / radius). If it exceeds the
                    // arc's current sweep, null is returned and the arc is left as it was.
                    double arc4 = (incrementLength / (2 * Math.PI * lcarc.Radius)) * (2 * Math.PI);
                    if (arc3 < arc4)
                    {
                        return null;
                    }
                    else
                    {
                        // For example, radius 10 and a length of 5 give 0.5 rad, which is passed
                        // to ArcLengthen.
                        Arc2d arc2d = LengthenAction.ArcLengthen(arc4, lcarc.Arc, mPoint);
                        lcarc.SetProps((LcArc.PN_Curve, arc2d));
                        lcarc.ResetBoundingBox();
                        return lcarc;
                    }
                }
                else if (lcElement is LcPolyLine)
                {
                    //多段线拉长
                    LcPolyLine lcpolyline = (LcPolyLine)lcElement;
                    List<Curve2d> oldLcPolyLineCurve2Ds = lcpolyline.PolyLine.Curve2ds;
                    // Only the first and last segments can move. Whichever of the polyline's start
                    // or end lies nearer to mPoint is extended.
                    Curve2d firstCurve = oldLcPolyLineCurve2Ds.First();
                    Curve2d lastCurve = oldLcPolyLineCurve2Ds.Last();

                    if (firstCurve is Line2d)
                    {
                        if (lastCurve is Line2d)
                        {
                            Line2d line2dFirst = firstCurve as Line2d;

                            Line2d line2dLast = lastCurve as Line2d;
                            double distance = Vector2.Distance(mPoint, line2dFirst.Start);
                            double distance2 = Vector2.Distance(mPoint, line2dLast.End);
                            // A tie goes to the last segment.
                            if (distance < distance2)
                            {
                                PolyLineLineLengthen(incrementLength, line2dFirst, null, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;
                            }
                            else
                            {
                                PolyLineLineLengthen(incrementLength, null, line2dLast, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;
                            }
                        }
                        else if (lastCurve is Arc2d)
                        {
                            Line2d line2dFirst = firstCurve as Line2d;

                            Arc2d arc2dLast = lastCurve as Arc2d;
                            double distance = Vector2.Distance(mPoint, line2dFirst.Start);
                            double distance2 = Vector2.Distance(mPoint, arc2dLast.Endp);
                            if (distance < distance2)
                            {
                                PolyLineLineLengthen(incrementLength, line2dFirst, null, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;
                            }
                            else
                            {
                                PolyLineArcLengthen(incrementLength, null, arc2dLast, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;
                            }
                        }
                        else
                        {
                            // Polylines whose last segment is neither Line2d nor Arc2d return null
                            // unchanged; the other null returns below cover the same case for the
                            // first segment.
                            return null;
                        }
                    }
                    else if (firstCurve is Arc2d)
                    {
                        if (lastCurve is Arc2d)
                        {
                            Arc2d arc2dFirst = firstCurve as Arc2d;
                            Arc2d arc2dLast = lastCurve as Arc2d;
                            double distance = Vector2.Distance(mPoint, arc2dFirst.Startp);
                            double distance2 = Vector2.Distance(mPoint, arc2dLast.Endp);
                            if (distance < distance2)
                            {
                                PolyLineArcLengthen(incrementLength, arc2dFirst, null, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;


                            }
                            else
                            {
                                PolyLineArcLengthen(incrementLength, null, arc2dLast, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;


                            }
                        }
                        else if (lastCurve is Line2d)
                        {
                            Arc2d arc2dFirst = firstCurve as Arc2d;
                            Line2d line2dLast = lastCurve as Line2d;
                            double distance = Vector2.Distance(mPoint, arc2dFirst.Startp);
                            double distance2 = Vector2.Distance(mPoint, line2dLast.End);
                            if (distance < distance2)
                            {
                                PolyLineArcLengthen(incrementLength, arc2dFirst, null, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;


                            }
                            else
                            {
                                PolyLineLineLengthen(incrementLength, null, line2dLast, mPoint);
                                lcpolyline.ResetBoundingBox();
                                return lcpolyline;

                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        return null;
                    }

                }

            }

            return null;
        }

        //弧线方式-角度拉长
        public static LcElement DEALengthen(double incrementAngle, LcElement lcElement, Vector2 mPoint)
        {

            if (lcElement != null)
            {
                if (lcElement is LcLine || lcElement is LcPolyLine || lcElement is LcCircle)
                {
                    return null;
                }
                else if (lcElement is LcArc)
                {
                    LcArc lcArc = (LcArc)lcElement;
                    double arc1 = lcArc.StartAngle;
                    double arc2 = lcArc.EndAngle;
                    // For example, a sweep of 1.0 rad with an increment of 1.2 rad returns null
                    // and leaves the arc unchanged.
                    if (Math.Abs(arc1 - arc2) < incrementAngle)
                    {
                        return null;

                    }
                    else
                    {
                        Arc2d arc2d = LengthenAction.ArcLengthen(incrementAngle, lcArc.Arc, mPoint);
                        // The new Arc2d replaces the arc's curve through the PN_Curve property.
                        lcArc.SetProps((LcArc.PN_Curve, arc2d));

                        lcArc.ResetBoundingBox();
                        return lcArc;
                    }

                }
                else if (lcElement is LcEllipse)
                {
                    LcEllipse lcEllipse = (LcEllipse)lcElement;

                    // Ellipse handling goes through EllipseLengthen, which reads the static mode
                    // flags, so the result depends on which mode set them.
                    Ellipse2d ellipse2d = LengthenAction.EllipseLengthen(incrementAngle, lcEllipse, mPoint);
                    // EllipseLengthen has already changed this ellipse in place; its returned
                    // curve is set back on the element here.
                    lcEllipse.SetCurve(ellipse2d);

                    lcEllipse.ResetBoundingBox();
                    return lcEllipse;
                }
                else
                {
                    return null;
                }

            }
            return null;
        }
        #region 动态拉长核心算法
        /// <summary>
        /// Dynamic lengthen. dySelPoint decides which end moves: whichever end is nearer to where
        /// the element was picked. mPoint decides where that end goes. The element passed in is
        /// changed in place. The preview passes a clone; the commit in step2_5 passes the picked
        /// element itself.
        /// </summary>
        public static LcElement DYLengthen(LcElement lcElement, Vector2 mPoint, Vector2 dySelPoint)
        {
            if (lcElement != null)
            {
                if (lcElement is LcLine)
                {
                    LcLine lcLine = lcElement as LcLine;
                    Vector2 SP = lcLine.Start;
                    Vector2 EP = lcLine.End;
                    double slope = 0;
                    if (EP.X != SP.X)
                    {
                        slope = (EP.Y - SP.Y) / (EP.X - SP.X);
                    }


                    double k = SP.Y - slope * SP.X;
                    // dySelPoint, not mPoint, decides which end moves; a tie moves the end.
                    if (Vector2.Distance(dySelPoint, SP) < Vector2.Distance(dySelPoint, EP))
                    {
                        if (mPoint == null)
                        {
                            return null;

                        }
                        else
                        {
                            double distance = lcLine.Line.DistanceTo(mPoint);
                            // The distance along the line from the moving end is found with
                            // Pythagoras, from the straight distance and the perpendicular
                            // distance. For example, mPoint 5 from SP and 3 off the line gives an
                            // increment of 4.
                            double incrementLength = Math.Sqrt(Math.Pow(Vector2.Distance(mPoint, SP), 2) - Math.Pow(distance, 2));
                            if (mPoint.X < SP.X && SP.X != EP.X)
                            {
                                double x1 = SP.X - (incrementLength / Math.Sqrt(1 + slope * slope));
                                double y1 = slope * x1 + k;
                                Vector2 vec = new Vector2((float)x1, (float)y1);
                                lcLine.SetProps((LcLine.PN_Start, vec));

                                lcLine.ResetBoundingBox();
                                return lcLine;
                            }
                            else
                            {
                                if (SP.X == EP.X)
                                {
                                    if (mPoint.Y < SP.Y)
                                    {
                                        double y2 = SP.Y - incrementLength;
                                        Vector2 vec = new Vector2((float)SP.X, (float)y2);
                                        lcLine.SetProps((LcLine.PN_Start, vec));

                                        lcLine.ResetBoundingBox();
                                        return lcLine;


                                    }
                                    else
                                    {
                                        double y3 = SP.Y + incrementLength;
                                        Vector2 vec = new Vector2((float)SP.X, (float)y3);
                                        lcLine.SetProps((LcLine.PN_Start, vec));

                                        lcLine.ResetBoundingBox();
                                        return lcLine;


                                    }
                                }
                                else if (SP.Y == EP.Y)
                                {
                                    if (mPoint.X < SP.X)
                                    {
                                        Vector2 vec = new Vector2((float)(SP.X - incrementLength), (float)SP.Y);
                                        lcLine.SetProps((LcLine.PN_Start, vec));

                                        lcLine.ResetBoundingBox();
                                        return lcLine;
                                    }
                                    else
                                    {
                                        // For a horizontal line from (0,0) to (10,0) with the
                                        // mouse at (3,2): the mouse is √13 from the start and 2
                                        // off the line, giving 3, so the start moves to (3,0).
                                        Vector2 vec = new Vector2((float)(SP.X + incrementLength), (float)SP.Y);
                                        lcLine.SetProps((LcLine.PN_Start, vec));

                                        lcLine.ResetBoundingBox();
                                        return lcLine;
                                    }
                                }
                                else
                                {
                                    // On a sloped line with the mouse at or right of the start, X
                                    // grows by the increment over sqrt(1 + m²).
                                    double x4 = SP.X + (incrementLength / Math.Sqrt(1 + slope * slope));
                                    double y4 = slope * x4 + k;
                                    Vector2 vec = new Vector2((float)x4, (float)y4);
                                    lcLine.SetProps((LcLine.PN_Start, vec));

                                    lcLine.ResetBoundingBox();
                                    return lcLine;
                                }

                            }
                        }


                    }
                    else
                    {
                        // End side: the same construction, measured from EP.
                        double distance = lcLine.Line.DistanceTo(mPoint);
                        double incrementLength = Math.Sqrt(Math.Pow(Vector2.Distance(mPoint, EP), 2) - Math.Pow(distance, 2));
                        if (mPoint.X < EP.X && SP.X != EP.X)
                        {
                            // For a line from (0,0) to (10,0) with the mouse at (7,4): the mouse
                            // is 5 from the end and 4 off the line, giving 3, so the end moves to
                            // (7,0).
                            double x1 = EP.X - (incrementLength / Math.Sqrt(1 + slope * slope));
                            double y1 = slope * x1 + k;
                            Vector2 vec = new Vector2((float)x1, (float)y1);
                            lcLine.SetProps((LcLine.PN_End, vec));

                            lcLine.ResetBoundingBox();
                            return lcLine;
                        }
                        else
                        {
                            // For a vertical line the end moves down by the increment when the
                            // mouse is below it, and up otherwise.
                            if (SP.X == EP.X)
                            {
                                if (mPoint.Y < EP.Y)
                                {
                                    double y2 = EP.Y - incrementLength;
                                    Vector2 vec = new Vector2((float)EP.X, (float)y2);
                                    lcLine.SetProps((LcLine.PN_End, vec));

                                    lcLine.ResetBoundingBox();                                     
                                    return lcLine;


                                }
                                else
                                {
                                    double y3 = EP.Y + incrementLength;
                                    Vector2 vec = new Vector2((float)EP.X, (float)y3);
                                    lcLine.SetProps((LcLine.PN_End, vec));

                                    lcLine.ResetBoundingBox();
                                    return lcLine;


                                }
                            }
                            else if (SP.Y == EP.Y)
                            {
                                if (mPoint.X < EP.X)
                                {
                                    double y4 = EP.X - incrementLength;
                                    Vector2 vec = new Vector2((float)EP.X, (float)y4);
                                    lcLine.SetProps((LcLine.PN_End, vec));

                                    lcLine.ResetBoundingBox();
                                    return lcLine;
                                }
                                else
                                {
                                    Vector2 vec = new Vector2((float)(EP.X + incrementLength), (float)EP.Y);
                                    lcLine.SetProps((LcLine.PN_End, vec));

                                    lcLine.ResetBoundingBox();
                                    return lcLine;
                                }
                            }
                            else
                            {
                                // On a sloped line with the mouse at or right of the end, X grows
                                // by the increment over sqrt(1 + m²).
                                double x4 = EP.X + (incrementLength / Math.Sqrt(1 + slope * slope));
                                double y4 = slope * x4 + k;
                                Vector2 vec = new Vector2((float)x4, (float)y4);
                                lcLine.SetProps((LcLine.PN_End, vec));

                                lcLine.ResetBoundingBox();
                                return lcLine;
                            }

                        }


                    }
                }
                else if (lcElement is LcArc)
                {
                    //弧线拉长
                    LcArc lcArc = (LcArc)lcElement;
                    // A ray from the arc centre through the mouse meets the full circle.
                    // intersections[0] is that hit and is read with no count check, so the ray is
                    // expected always to hit.
                    Circle2d circle2D = Circle2d.CreateCR(lcArc.Center, lcArc.Radius);
                    Ray2d ray2D = new Ray2d(circle2D.Center, mPoint - circle2D.Center);
                    List<Vector2> intersections = Intersect2d.CircleWithRay(circle2D, ray2D);
                    // Which end moves is decided by comparing dySelPoint with the arc's start and
                    // end points.
                    if (Vector2.Distance(dySelPoint, lcArc.Startp) < Vector2.Distance(dySelPoint, lcArc.Endp))
                    {
                        // Line2d.AngleTo is scaled by PI/180 here, so its result is taken as
                        // degrees and turned into radians before it is added to the arc angles.
                        double incrementAngle = Line2d.AngleTo(lcArc.Center, mPoint, lcArc.Center, lcArc.Startp) * (Math.PI / 180);
                        // If the hit point already lies on the arc, the start moves forward (the
                        // arc shrinks). Otherwise it moves backward (the arc grows).
                        if (lcArc.Arc.IsPointOn(intersections[0]))
                        {
                            double Angle = (lcArc.StartAngle + incrementAngle) % (2 * Math.PI);
                            Vector2 vec = new Vector2(lcArc.Center.X + lcArc.Radius * Math.Cos(Angle), lcArc.Center.Y + lcArc.Radius * Math.Sin(Angle));
                            lcArc.SetProps((LcArc.PN_Start, vec));
                            lcArc.ResetBoundingBox();
                            return lcArc;

                        }
                        else
                        {
                            double Angle = (lcArc.StartAngle - incrementAngle) % (2 * Math.PI);
                            Vector2 vec = new Vector2(lcArc.Center.X + lcArc.Radius * Math.Cos(Angle), lcArc.Center.Y + lcArc.Radius * Math.Sin(Angle));
                            lcArc.SetProps((LcArc.PN_Start, vec));

                            lcArc.ResetBoundingBox();
                            return lcArc;
                        }
                    }
                    else
                    {
                        double incrementAngle = Line2d.AngleTo(lcArc.Center, mPoint, lcArc.Center, lcArc.Endp) * (Math.PI / 180);
                        if (lcArc.Arc.IsPointOn(intersections[0]))
                        {
                            // The end side mirrors the start: if the hit point lies on the arc,
                            // the end angle moves back and the arc shrinks; otherwise it moves
                            // forward and the arc grows.
                            double Angle = (lcArc.EndAngle - incrementAngle) % (2 * Math.PI);
                            Vector2 vec = new Vector2(lcArc.Center.X + lcArc.Radius * Math.Cos(Angle), lcArc.Center.Y + lcArc.Radius * Math.Sin(Angle));
                            lcArc.SetProps((LcArc.PN_End, vec));

                            lcArc.ResetBoundingBox();
                            return lcArc;

                        }
                        else
                        {
                            double Angle = (lcArc.EndAngle + incrementAngle) % (2 * Math.PI);
                            Vector2 vec = new Vector2(lcArc.Center.X + lcArc.Radius * Math.Cos(Angle), lcArc.Center.Y + lcArc.Radius * Math.Sin(Angle));
                            lcArc.SetProps((LcArc.PN_End, vec));

                            lcArc.ResetBoundingBox();
                            return lcArc;

                        }
                    }
                }
                else if (lcElement is LcEllipse)
                {
                    LcEllipse lcellipse = (LcEllipse)lcElement;
                    // A full 0–360 ellipse with the same centre, rotation and radii is built, so
                    // the ray meets the curve wherever the mouse is, not only along the existing
                    // arc.
                    Ellipse2d ellipse2D = Ellipse2d.CreateEl(lcellipse.Center, lcellipse.Rotation, lcellipse.RadiusX, lcellipse.RadiusY, 0, 360);
                    Ray2d ray2D = new Ray2d(ellipse2D.Center, mPoint - ellipse2D.Center);
                    List<Vector2> intersections = Intersect2d.EllipseWithRay(ellipse2D, ray2D);
                    // SP and EP of the current elliptical arc are used only to choose the end
                    // nearer dySelPoint.
                    Vector2 SP = Ellipse2d.GetEllipseSP(lcellipse.Ellipse);
                    Vector2 EP = Ellipse2d.GetEllipseEP(lcellipse.Ellipse);
                    if (Vector2.Distance(dySelPoint, SP) < Vector2.Distance(dySelPoint, EP))
                    {
                        // Angle of the hit point measured from the ellipse's own axis. Adding 2π
                        // before the modulo keeps it in [0, 2π). For example, -0.5 rad becomes
                        // about 5.78 rad.
                        double Angle = (((intersections[0] - lcellipse.Center).Angle() - lcellipse.Rotation) + 2 * Math.PI) % (2 * Math.PI);
                        lcellipse.SetProps((LcEllipse.PN_StartAngle, Angle));

                        lcellipse.ResetBoundingBox();
                        return lcellipse;

                    }
                    else
                    {
                        double Angle = (((intersections[0] - lcellipse.Center).Angle() - lcellipse.Rotation) + 2 * Math.PI) % (2 * Math.PI);
                        // The same angle of the hit point is stored as the new end angle.
                        lcellipse.SetProps((LcEllipse.PN_EndAngle, Angle));

                        lcellipse.ResetBoundingBox();
                        return lcellipse;

                    }
                }
                {
                    return null;
                }
            }
            return null;
        }
        #endregion

    }

}
